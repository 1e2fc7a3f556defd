/*
 * Builds a licensed entitlement result from loose fields, or returns null when they do not show a
 * paid license. It accepts a successful reply whose state is licensed (ignoring case and spacing)
 * and whose licensed flag is not false. It also accepts an empty state with licensed true. For
 * example, state trial with licensed true gives null.
 */
using System;

namespace PrivoTra;

public static class LicenseEntitlementCompatibility
{
    public static EntitlementStatusResult? Paid(
        bool success,
        bool? licensed,
        string? state,
        EntitlementLicensePolicy license,
        string? message,
        string? code)
    {
        var normalizedState = state?.Trim().ToLowerInvariant() ??
            string.Empty;
        if (!success
            || licensed == false
            || (!string.Equals(
                    normalizedState,
                    "licensed",
                    StringComparison.Ordinal)
                && !(licensed == true
                    && normalizedState.Length == 0)))
        {
            return null;
        }

        return new EntitlementStatusResult
        {
            Success = true,
            State = "licensed",
            License = license,
            Message = message ?? string.Empty,
            Code = code ?? string.Empty
        };
    }
}
