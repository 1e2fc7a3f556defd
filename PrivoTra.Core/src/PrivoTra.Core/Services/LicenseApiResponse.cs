/*
 * Turns license-service HTTP responses into ILicenseApiResult objects instead of letting
 * JsonException escape. Non-success statuses, malformed JSON and contradictory fields all map to
 * fixed failure codes. ReadDownloadAsync adds one case on top of ReadAsync, for a 403 reply that
 * names a blocked upgrade. Failure and FromException build the same kind of failure result for
 * callers that catch errors themselves, and IsRequestFailure recognises those codes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrivoTra;

public static class LicenseApiResponse
{
    public static async Task<ActivationResult?> ReadDownloadAsync(
        HttpResponseMessage response)
    {
        // ReadAsync would turn a 403 into a generic service_unavailable, so the body is checked
        // first for success false, code license_upgrade_blocked and a string message. Any other
        // 403 body falls through.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            try
            {
                var content =
                    await response.Content.ReadAsStringAsync();
                var root = JObject.Parse(content);
                if (root["success"]?.Type == JTokenType.Boolean
                    && !(bool)root["success"]!
                    && root["code"]?.Type == JTokenType.String
                    && root["code"]!.Value<string>() ==
                        "license_upgrade_blocked"
                    && root["message"]?.Type == JTokenType.String)
                {
                    return new ActivationResult
                    {
                        Code = "license_upgrade_blocked",
                        Message = root["message"]!.Value<string>()
                    };
                }
            }
            catch (JsonException)
            {
            }
        }

        return await ReadAsync<ActivationResult>(response);
    }

    /// <summary>
    /// True for the codes this class builds for transport, status and parse problems, plus
    /// trial_storage_error.
    /// </summary>
    public static bool IsRequestFailure(string? code) =>
        code is "network_error" or "request_timeout"
            or "service_unavailable" or "invalid_response"
            or "rate_limited" or "trial_storage_error";

    public static T Failure<T>(string code,
        string message = "Online request could not be completed.")
        where T : ILicenseApiResult, new() =>
        new()
        {
            Success = false,
            Code = code,
            Message = message
        };

    /// <summary>
    /// Timeouts and cancellation map to request_timeout, HttpRequestException maps to
    /// network_error, and any other exception maps to invalid_response.
    /// </summary>
    public static T FromException<T>(Exception error)
        where T : ILicenseApiResult, new() =>
        Failure<T>(
            error is OperationCanceledException or TimeoutException
                ? "request_timeout"
                : error is HttpRequestException
                    ? "network_error"
                    : "invalid_response");

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        where T : ILicenseApiResult, new()
    {
        // Any non-2xx status fails: 429 gives rate_limited, and anything else gives
        // service_unavailable with a message such as HTTP 503.
        if (!response.IsSuccessStatusCode)
        {
            return Failure<T>(
                response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "rate_limited"
                    : "service_unavailable",
                $"HTTP {(int)response.StatusCode}");
        }

        try
        {
            var content = await response.Content.ReadAsStringAsync();
            var root = JObject.Parse(content);
            // Shape check: success must be a boolean; code, message and state must be absent, null
            // or string; licensed must be absent, null or boolean. For example, success given as
            // the string "true" is rejected.
            if (root["success"]?.Type != JTokenType.Boolean
                || root["code"]?.Type is not
                    null and not JTokenType.Null
                        and not JTokenType.String
                || root["message"]?.Type is not
                    null and not JTokenType.Null
                        and not JTokenType.String
                || root["state"]?.Type is not
                    null and not JTokenType.Null
                        and not JTokenType.String
                || root["licensed"]?.Type is not
                    null and not JTokenType.Null
                        and not JTokenType.Boolean)
            {
                return Failure<T>("invalid_response");
            }

            var rawState = root["state"]?.Value<string>()?.Trim()
                .ToLowerInvariant() ?? string.Empty;
            // A successful reply whose state contradicts licensed is rejected, such as state
            // licensed with licensed false, or trial with licensed true. The state is trimmed and
            // lowercased before the comparison.
            if ((bool)root["success"]!
                && root["licensed"]?.Type == JTokenType.Boolean
                && ((rawState == "licensed"
                        && !(bool)root["licensed"]!)
                    || ((rawState == "trial"
                            || rawState == "trial_expired")
                        && (bool)root["licensed"]!)))
            {
                return Failure<T>("invalid_response");
            }

            // A failure reply must carry a code or a message.
            if (!(bool)root["success"]!
                && string.IsNullOrWhiteSpace(
                    root["code"]?.Value<string>())
                && string.IsNullOrWhiteSpace(
                    root["message"]?.Value<string>()))
            {
                return Failure<T>("invalid_response");
            }

            var result = root.ToObject<T>();
            if (result is null)
            {
                return Failure<T>("invalid_response");
            }
            // A successful entitlement result must end with a normalized state of licensed, trial
            // or trial_expired, so a missing state also fails.
            if (result is EntitlementStatusResult entitlement
                && result.Success)
            {
                entitlement.State = entitlement.State?.Trim()
                    .ToLowerInvariant() ?? string.Empty;
                if (entitlement.State != "licensed"
                    && entitlement.State != "trial"
                    && entitlement.State != "trial_expired")
                {
                    return Failure<T>("invalid_response");
                }
            }

            return result;
        }
        catch (JsonException)
        {
            // Parse and ToObject errors end here, including a body that is valid JSON but not an
            // object.
            return Failure<T>("invalid_response");
        }
    }
}
