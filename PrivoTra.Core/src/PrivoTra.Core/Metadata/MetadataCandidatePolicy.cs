namespace PrivoTra;

/// <summary>
/// Decides whether a looked-up candidate is the same track, and whether its
/// release fields (album artist, track and disc number) belong to the same release.
/// </summary>
public static class MetadataCandidatePolicy
{
    /// <summary>
    /// Titles are compared in normalized form. The artist may match either the main credit or any
    /// entry in the candidate's artist list.
    /// </summary>
    public static bool MatchesTrack(
        string? expectedTitle,
        string? expectedArtist,
        string? candidateTitle,
        string? candidateArtist,
        IEnumerable<string>? candidateArtists)
    {
        if (!ArtistMetadata.AreCompatibleTrackTitles(
                CoverIdentityEvidence.NormalizeTitle(expectedTitle),
                CoverIdentityEvidence.NormalizeTitle(candidateTitle)))
            return false;

        return ArtistMetadata.AreSameIdentity(expectedArtist, candidateArtist)
            || ArtistMetadata.Normalize(candidateArtists)
                .Any(artist => ArtistMetadata.AreSameIdentity(expectedArtist, artist));
    }

    /// <summary>
    /// An unknown current album accepts any release fields. A known one needs a non-missing
    /// candidate album with the same sanitized identity.
    /// </summary>
    public static bool CanMergeReleaseFields(string? currentAlbum, string? candidateAlbum)
    {
        if (MetadataMergePolicy.IsMissingAlbum(currentAlbum))
            return true;

        return !MetadataMergePolicy.IsMissingAlbum(candidateAlbum)
            && ArtistMetadata.AreSameIdentity(
                AlbumCoverHelper.SanitizeTitleForCover(currentAlbum),
                AlbumCoverHelper.SanitizeTitleForCover(candidateAlbum));
    }
}
