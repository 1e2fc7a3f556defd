/*
 * Cleans artist name lists and compares names and titles by a key that ignores accents,
 * punctuation, spacing and case. Normalize is the shared cleaning step behind reading stored
 * artists, building display text and picking tag performers. ComparisonKey underlies
 * AreSameIdentity and AreCompatibleTrackTitles, which IsCompatibleExpansion combines.
 */
using System.Globalization;
using System.Text.Json;
using System.Text;

namespace PrivoTra;

public static class ArtistMetadata
{
    public static string[] ReadStoredArtists(string? displayArtist, string? json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                string[] stored = Normalize(JsonSerializer.Deserialize<string[]>(json));
                // The stored list is kept only while its joined text still equals the display
                // artist, ignoring case. For example, ["Ann","Bo"] gives "Ann, Bo", which matches
                // "ann, bo". Otherwise the display artist is returned as a single entry, even if
                // it contains commas.
                if (string.Equals(ToDisplayText(stored), displayArtist?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return stored;
            }
            catch (JsonException)
            {
                // Bad provenance falls back to the current display artist.
            }
        }

        return Normalize(new[] { displayArtist });
    }

    /// <summary>
    /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
    /// first spelling in its original order. For example, [" Ann", "ann", ""] becomes ["Ann"].
    /// </summary>
    public static string[] Normalize(IEnumerable<string>? artists)
        => (artists ?? Array.Empty<string>())
            .Where(artist => !string.IsNullOrWhiteSpace(artist))
            .Select(artist => artist.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static string ToDisplayText(IEnumerable<string>? artists)
        => string.Join(", ", Normalize(artists));

    public static string[] GetTagPerformers(string? displayArtist, IEnumerable<string>? structuredArtists)
    {
        string[] structured = Normalize(structuredArtists);
        return structured.Length > 0 ? structured : Normalize(new[] { displayArtist });
    }

    /// <summary>
    /// Accepts a candidate only if it lists at least two artists, one of them the current artist by
    /// identity key, and its title has the same key as the expected title.
    /// </summary>
    public static bool IsCompatibleExpansion(
        string? currentArtist,
        string? expectedTitle,
        string? candidateTitle,
        IEnumerable<string>? candidateArtists)
    {
        string[] candidate = Normalize(candidateArtists);
        return !string.IsNullOrWhiteSpace(currentArtist)
            && candidate.Length >= 2
            && candidate.Any(name => AreSameIdentity(name, currentArtist))
            && AreCompatibleTrackTitles(expectedTitle, candidateTitle);
    }

    public static bool AreCompatibleTrackTitles(string? expectedTitle, string? candidateTitle)
    {
        string expected = ComparisonKey(expectedTitle);
        string candidate = ComparisonKey(candidateTitle);
        return expected.Length > 0
            && candidate.Length > 0
            && expected == candidate;
    }

    public static bool AreSameIdentity(string? left, string? right)
    {
        string leftKey = ComparisonKey(left);
        // An empty key never matches, so two blank or punctuation-only names are not treated as
        // the same.
        return leftKey.Length > 0
            && string.Equals(leftKey, ComparisonKey(right), StringComparison.Ordinal);
    }

    private static string ComparisonKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormD splits accented letters into a base letter plus combining marks, which are then
        // skipped. For example, "Beyoncé!" becomes "beyonce".
        string decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark
                || !char.IsLetterOrDigit(c))
                continue;

            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
}
