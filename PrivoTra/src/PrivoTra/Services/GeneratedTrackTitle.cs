/*
 * Recognises generated titles such as "Track 7" or "Track7 Part 2" and extracts their number.
 */
using System.Globalization;

namespace PrivoTra.Services;

internal static class GeneratedTrackTitle
{
    /// <summary>
    /// Digits must follow "Track" directly or after one space, and only a " Part ..." suffix may
    /// trail them. For example, "Track 12 Part 1" gives 12, while "Track", "Tracker" and "Track
    /// 12b" give null. NumberStyles.None rejects signs, and a number too large for int also yields
    /// null.
    /// </summary>
    public static int? TryParseNumber(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var normalizedTitle = title.Trim();
        if (!normalizedTitle.StartsWith("Track", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var digitsStart = "Track".Length;
        if (digitsStart < normalizedTitle.Length && normalizedTitle[digitsStart] == ' ')
        {
            digitsStart++;
        }

        var digitsEnd = digitsStart;
        while (digitsEnd < normalizedTitle.Length && char.IsDigit(normalizedTitle[digitsEnd]))
        {
            digitsEnd++;
        }

        var remainder = normalizedTitle[digitsEnd..];
        if (remainder.Length > 0 && !remainder.StartsWith(" Part ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return digitsEnd > digitsStart
            && int.TryParse(
                normalizedTitle[digitsStart..digitsEnd],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var trackNumber)
                ? trackNumber
                : null;
    }
}
