/*
 * Carries an entitlement status reply deserialized with Newtonsoft.Json, each property bound to
 * its snake_case JSON key through JsonProperty. Remaining, Limit, Email and License stay null when
 * their key is absent or null, while ResetEpoch, TrialConsumptionProtocol and Success fall back to
 * 0 or false. State, Message and Code start as "" so they are never null unless the JSON sets them
 * to null. EntitlementLicensePolicy is the nested "license" object.
 */
using Newtonsoft.Json;

namespace PrivoTra;

public class EntitlementStatusResult : ILicenseApiResult
{
    [JsonProperty("success")] public bool Success { get; set; }
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("email")] public string? Email { get; set; }
    [JsonProperty("remaining")] public int? Remaining { get; set; }
    [JsonProperty("limit")] public int? Limit { get; set; }
    [JsonProperty("reset_epoch")] public long ResetEpoch { get; set; }
    [JsonProperty("trial_consumption_protocol")] public int TrialConsumptionProtocol { get; set; }
    [JsonProperty("license")] public EntitlementLicensePolicy? License { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("code")] public string Code { get; set; } = "";
}

public class EntitlementLicensePolicy
{
    [JsonProperty("email")] public string? Email { get; set; }
    [JsonProperty("license_key")] public string? LicenseKey { get; set; }
    [JsonProperty("allow_updates")] public bool AllowUpdates { get; set; }
    [JsonProperty("max_devices")] public int MaxDevices { get; set; }
    [JsonProperty("allow_transfer")] public bool AllowTransfer { get; set; }
    [JsonProperty("version_cap")] public string? VersionCap { get; set; }
}
