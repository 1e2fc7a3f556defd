/*
 * Decides loosely whether an app identifier and a process name or hint refer to the same program.
 * Both inputs are normalized first, then compared whole for containment in either direction, then
 * token by token. Any null, blank or all-symbol input yields false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrivoTra;

internal static class AppIdMatcher
{
    public static bool IsMatch(string? appId, string? processOrHint)
    {
        var normalizedAppId = Normalize(appId);
        var normalizedHint = Normalize(processOrHint);

        if (string.IsNullOrWhiteSpace(normalizedAppId) || string.IsNullOrWhiteSpace(normalizedHint))
            return false;

        // Whole-string containment in either direction comes first. For example, "Spotify.exe" and
        // "spotify" both normalize to "spotify" and match here.
        if (normalizedAppId.Contains(normalizedHint, StringComparison.OrdinalIgnoreCase))
            return true;

        if (normalizedHint.Contains(normalizedAppId, StringComparison.OrdinalIgnoreCase))
            return true;

        var appIdTokens = SplitTokens(normalizedAppId);
        var hintTokens = SplitTokens(normalizedHint);

        foreach (var token in appIdTokens)
        {
            // Tokens shorter than three characters are skipped, so short fragments cannot produce
            // a match on their own. For example, "com music player" against "music app" matches on
            // "music", never on "com".
            if (token.Length < 3)
                continue;

            if (hintTokens.Contains(token, StringComparer.OrdinalIgnoreCase))
                return true;

            // Also accepts a token found inside a longer hint word. For example, "player" matches
            // a hint of "playerx".
            if (normalizedHint.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        // A trailing ".exe" is cut off, so "App.exe" and "app" normalize alike.
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];

        var builder = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            // Any symbol becomes a space, so "com.music" becomes "com music". Runs of spaces are
            // dropped later, when SplitTokens splits with RemoveEmptyEntries.
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                builder.Append(' ');
            }
        }

        return builder.ToString().Trim();
    }

    private static HashSet<string> SplitTokens(string? value)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(value))
            return tokens;

        foreach (var token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            tokens.Add(token);
        }

        return tokens;
    }
}
