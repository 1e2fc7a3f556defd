/*
 * Decides whether cover art found in a catalog lookup belongs to a track. Matches checks the
 * candidate against both the requested and the current title, artist and album. When the request
 * named no album, a second catalog source must agree. CoverReplacementEvidence pairs that evidence
 * with an optional content hash.
 */
using System.Text.RegularExpressions;

namespace PrivoTra;

public sealed record CoverCatalogIdentity(string Title, string Artist, string Album, string Source, string Url)
{
    public static CoverCatalogIdentity From(MbEnrichmentResult result)
        => new(result.Title, result.Artist, result.Album, result.Source, result.CoverUrl);
}

public sealed record CoverIdentityEvidence(
    string RequestedTitle,
    string RequestedArtist,
    string RequestedAlbum,
    CoverCatalogIdentity Candidate,
    CoverCatalogIdentity? Corroboration = null)
{
    public bool Matches(string title, string artist, string album)
    {
        // The candidate must match both the requested and the current title and artist, name an
        // album, come from one of the listed catalogs and carry a cover URL.
        if (!MatchesTrack(RequestedTitle, RequestedArtist, Candidate) ||
            !MatchesTrack(title, artist, Candidate) ||
            MetadataMergePolicy.IsMissingAlbum(Candidate.Album) ||
            !IsCatalog(Candidate.Source) ||
            string.IsNullOrWhiteSpace(Candidate.Url))
            return false;

        // A known current album must agree with the candidate album.
        if (!MetadataMergePolicy.IsMissingAlbum(album) &&
            !ArtistMetadata.AreSameIdentity(album, Candidate.Album))
            return false;

        // A requested album, when present, decides the result on its own.
        if (!MetadataMergePolicy.IsMissingAlbum(RequestedAlbum))
            return ArtistMetadata.AreSameIdentity(RequestedAlbum, Candidate.Album);

        // Without a requested album, a matching corroboration from a different catalog must
        // confirm the same album.
        return Corroboration is not null
            && IsCatalog(Corroboration.Source)
            && !string.Equals(Candidate.Source, Corroboration.Source, StringComparison.OrdinalIgnoreCase)
            && MatchesTrack(RequestedTitle, RequestedArtist, Corroboration)
            && ArtistMetadata.AreSameIdentity(Candidate.Album, Corroboration.Album);
    }

    /// <summary>
    /// Removes bracketed tags such as "(Official Music Video)" or "[HD]". For example, "Song
    /// (Official Music Video)" becomes "Song".
    /// </summary>
    public static string NormalizeTitle(string? title)
        => Regex.Replace(
            title ?? "",
            @"\s*(?:[\(\[]\s*(?:official\s+(?:music\s+)?(?:video|audio)|music\s+video|lyric\s+video|lyrics|hd|4k)\s*[\)\]])\s*",
            " ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();

    private static bool MatchesTrack(
        string? title,
        string? artist,
        CoverCatalogIdentity candidate)
        => !MetadataMergePolicy.IsMissingArtist(artist)
            && ArtistMetadata.AreSameIdentity(artist, candidate.Artist)
            && ArtistMetadata.AreCompatibleTrackTitles(NormalizeTitle(title), NormalizeTitle(candidate.Title));

    /// <summary>
    /// Source names are compared exactly, including case.
    /// </summary>
    private static bool IsCatalog(string? source)
        => source is "iTunes" or "Deezer" or "MusicBrainz";
}

public sealed record CoverReplacementEvidence(
    CoverIdentityEvidence Identity,
    string? ContentHash);
