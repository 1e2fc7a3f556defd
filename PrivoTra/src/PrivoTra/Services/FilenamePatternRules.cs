/*
 * Decides whether a track's artist or title counts as unknown, and holds the default filename
 * pattern for unidentified recordings.
 */
namespace PrivoTra.Services;

internal static class FilenamePatternRules
{
    public const string DefaultUnidentifiedPattern = "Recording%RecordingNumber%";

    /// <summary>
    /// True when either field is unknown: blank, or after trimming equal, ignoring case, to
    /// "Unknown" or "Unknown Artist" for artists, or to "Unknown", "Unknown Title" or the given
    /// localized placeholder for titles.
    /// </summary>
    public static bool ShouldUseUnidentifiedPattern(string? artist, string? title, string? localizedUnknownTitle)
    {
        if (IsUnknownArtist(artist))
        {
            return true;
        }

        if (IsUnknownTitle(title, localizedUnknownTitle))
        {
            return true;
        }

        return false;
    }

    private static bool IsUnknownArtist(string? artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return true;
        }

        var normalized = artist.Trim();
        return normalized.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnknownTitle(string? title, string? localizedUnknownTitle)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return true;
        }

        var normalized = title.Trim();
        if (normalized.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Unknown Title", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The localized placeholder is checked only when it is non-blank, so passing null limits
        // matching to the English strings.
        if (!string.IsNullOrWhiteSpace(localizedUnknownTitle)
            && normalized.Equals(localizedUnknownTitle.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
