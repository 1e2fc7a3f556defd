/*
 * Holds a trial-status JSON response read with Newtonsoft.Json. TrialConsumeResult carries the
 * same fields plus request_id.
 */
using Newtonsoft.Json;

namespace PrivoTra;

public class TrialStatusResult : ILicenseApiResult
{
    /// <summary>
    /// Keeps an absent licensed value as null for ToPaidEntitlement, while the Licensed property
    /// reads it as false.
    /// </summary>
    private bool? _licensed;
    [JsonProperty("success")] public bool Success { get; set; }
    [JsonProperty("licensed")] public bool Licensed { get => _licensed ?? default; set => _licensed = value; }
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("used")] public int Used { get; set; }
    /// <summary>
    /// Ignoring a JSON null leaves Remaining and Limit at 0 instead of failing to fill an int.
    /// </summary>
    [JsonProperty("remaining", NullValueHandling = NullValueHandling.Ignore)] public int Remaining { get; set; }
    [JsonProperty("limit", NullValueHandling = NullValueHandling.Ignore)] public int Limit { get; set; }
    [JsonProperty("reset_epoch")] public long ResetEpoch { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("code")] public string Code { get; set; } = "";
    [JsonProperty("minimum_version")] public string MinimumVersion { get; set; } = "";
    [JsonProperty("license")] public EntitlementLicensePolicy? License { get; set; }

    public EntitlementStatusResult ToPaidEntitlement()
        => LicenseEntitlementCompatibility.Paid(Success, _licensed, State, License, Message, Code);
}

public class TrialConsumeResult : TrialStatusResult
{
    [JsonProperty("request_id")] public string RequestId { get; set; } = "";
}
