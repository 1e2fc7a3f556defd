/*
 * Holds an activation JSON response read with Newtonsoft.Json. ToPaidEntitlement hands every field
 * to LicenseEntitlementCompatibility.Paid, with Licensed left null when the response omits it and
 * Message defaulting to "Activation Failed".
 */
using Newtonsoft.Json;

namespace PrivoTra;

public class ActivationResult : ILicenseApiResult
{
    [JsonProperty("success")] public bool Success { get; set; }
    [JsonProperty("licensed")] public bool? Licensed { get; set; }
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("license")] public EntitlementLicensePolicy? License { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "Activation Failed";
    [JsonProperty("code")] public string Code { get; set; } = "";

    public EntitlementStatusResult ToPaidEntitlement()
        => LicenseEntitlementCompatibility.Paid(Success, Licensed, State, License, Message, Code);
}
