using System.Text.RegularExpressions;

namespace PrivoTra;

/// <summary>
/// Scores a lyrics candidate against the track it is meant for: negative when title or artist
/// belong to another song, higher the closer title, artist and album agree.
/// </summary>
public static class LyricsCandidateMatcher
{
    /// <summary>
    /// Splits joint credits such as "A feat. B" or "A &amp; B" into single names; word boundaries
    /// keep "x", "with" and "ft" inside longer words from splitting a name.
    /// </summary>
    private static readonly Regex ArtistSeparators = new(
        @"\s*(?:,|&|/|;|\bx\b|\bfeat\.?|\bfeaturing\b|\bft\.?|\bwith\b)\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static int Score(
        string? expectedArtist,
        string? expectedTitle,
        string? expectedAlbum,
        string? candidateArtist,
        string? candidateTitle,
        string? candidateAlbum)
    {
        // A title that matches as given scores 40. If only the bracket- and keyword-stripped forms
        // match, it scores 25. Anything else rejects the candidate.
        int titleScore = ArtistMetadata.AreCompatibleTrackTitles(expectedTitle, candidateTitle) ? 40
            : ArtistMetadata.AreCompatibleTrackTitles(
                AlbumCoverHelper.SanitizeTitleForCover(expectedTitle),
                AlbumCoverHelper.SanitizeTitleForCover(candidateTitle)) ? 25
            : -1;
        if (titleScore < 0)
            return -1;

        // The whole credit matching scores 40, and sharing any one split name scores 20. Accepted
        // scores run from 45 (25+20+0) to 100 (40+40+20).
        int artistScore = ArtistMetadata.AreSameIdentity(expectedArtist, candidateArtist) ? 40
            : SplitArtists(expectedArtist).Any(e => SplitArtists(candidateArtist).Any(c => ArtistMetadata.AreSameIdentity(e, c))) ? 20
            : -1;
        if (artistScore < 0)
            return -1;

        // Another album (compilation, single) is still the same song; a matching one is preferred.
        bool sameAlbum = !MetadataMergePolicy.IsMissingAlbum(expectedAlbum)
            && !MetadataMergePolicy.IsMissingAlbum(candidateAlbum)
            && ArtistMetadata.AreSameIdentity(
                AlbumCoverHelper.SanitizeTitleForCover(expectedAlbum),
                AlbumCoverHelper.SanitizeTitleForCover(candidateAlbum));
        return titleScore + artistScore + (sameAlbum ? 20 : 0);
    }

    /// <summary>
    /// A null or blank credit yields no parts, so the shared-name test fails.
    /// </summary>
    private static IEnumerable<string> SplitArtists(string? artist)
        => string.IsNullOrWhiteSpace(artist)
            ? Enumerable.Empty<string>()
            : ArtistSeparators.Split(artist).Where(part => !string.IsNullOrWhiteSpace(part));
}
