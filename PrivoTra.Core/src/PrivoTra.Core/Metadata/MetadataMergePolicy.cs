/*
 * Decides whether recognition and lookup results lack year, genre, track or disc data, and fills
 * those gaps between AcrRecognitionResult, MbEnrichmentResult and RecordedTrack without
 * overwriting values that are already present. Each merge first needs
 * MetadataCandidatePolicy.MatchesTrack to accept the pair. It then copies a field only when the
 * target counts as missing and the source does not. Album artist, year, track and disc also need
 * CanMergeReleaseFields to accept both albums. Artist lists grow only through ExpandArtists, and
 * each merge returns whether it changed anything.
 */
namespace PrivoTra;

/// <summary>
/// Single, conservative rules for filling in missing AcoustID/MusicBrainz/iTunes metadata.
/// Acoustic and lookup evidence may add fields, but it must not overwrite a real value with a
/// placeholder or substitute a weak fallback.
/// </summary>
public static class MetadataMergePolicy
{
    /// <summary>
    /// Null, zero and negative all count as absent, so track 0 is treated exactly like no track
    /// number; the disc check below uses the same rule.
    /// </summary>
    public static bool HasPositiveTrackNumber(int? value)
        => value.HasValue && value.Value > 0;

    public static bool HasPositiveDiscNumber(int? value)
        => value.HasValue && value.Value > 0;

    public static bool IsMissingText(string? value)
        => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// A placeholder "Unknown Artist" in any letter case counts as missing, just like blank or
    /// whitespace-only text, so a real artist may replace it.
    /// </summary>
    public static bool IsMissingArtist(string? value)
        => IsMissingText(value) || string.Equals(value, "Unknown Artist", StringComparison.OrdinalIgnoreCase);

    public static bool IsMissingAlbum(string? value)
        => IsMissingText(value) || string.Equals(value, "Unknown Album", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null counts as missing everything. Album is not part of this check, unlike the evidence
    /// checks below.
    /// </summary>
    public static bool HasMissingEnrichmentFields(AcrRecognitionResult? result)
    {
        if (result == null)
            return true;

        return IsMissingText(result.Year)
            || IsMissingText(result.Genre)
            || !HasPositiveTrackNumber(result.TrackNumber)
            || !HasPositiveDiscNumber(result.DiscNumber);
    }

    /// <summary>
    /// True when at least one of album, year, genre, or a positive track or disc number is present;
    /// null yields false.
    /// </summary>
    public static bool HasUsefulEnrichmentEvidence(AcrRecognitionResult? result)
    {
        if (result == null)
            return false;

        return !IsMissingAlbum(result.Album)
            || !IsMissingText(result.Year)
            || !IsMissingText(result.Genre)
            || HasPositiveTrackNumber(result.TrackNumber)
            || HasPositiveDiscNumber(result.DiscNumber);
    }

    /// <summary>
    /// A null lookup, or one whose Found is false, carries no evidence whatever its field values
    /// hold.
    /// </summary>
    public static bool HasUsefulEnrichmentEvidence(MbEnrichmentResult? result)
    {
        if (result?.Found != true)
            return false;

        return !IsMissingAlbum(result.Album)
            || !IsMissingText(result.Year)
            || !IsMissingText(result.Genre)
            || HasPositiveTrackNumber(result.TrackNumber)
            || HasPositiveDiscNumber(result.DiscNumber);
    }

    /// <summary>
    /// Names come back in the fixed order Year, Genre, TrackNumber, DiscNumber. For example, a
    /// track with a year, no genre, track 3 and disc 0 gives ["Genre", "DiscNumber"].
    /// </summary>
    public static string[] GetMissingFields(Core.Data.RecordedTrack track)
    {
        var missing = new List<string>(4);
        if (IsMissingText(track.Year))
            missing.Add("Year");
        if (IsMissingText(track.Genre))
            missing.Add("Genre");
        if (!HasPositiveTrackNumber(track.TrackNumber))
            missing.Add("TrackNumber");
        if (!HasPositiveDiscNumber(track.DiscNumber))
            missing.Add("DiscNumber");
        return missing.ToArray();
    }

    public static bool IsEnrichmentComplete(Core.Data.RecordedTrack track)
        => GetMissingFields(track).Length == 0;

    /// <summary>
    /// Copies only fields that are currently unknown. Existing numbers are never replaced
    /// by iTunes/MusicBrainz data; AcoustID may only fill still-missing local values.
    /// </summary>
    public static bool ApplyMissingFields(AcrRecognitionResult target, MbEnrichmentResult source)
    {
        // A not-found lookup, or one whose title and artists MatchesTrack rejects, leaves the
        // target untouched and returns false.
        if (!source.Found)
            return false;

        if (!MetadataCandidatePolicy.MatchesTrack(
            target.Title,
            target.Artist,
            source.Title,
            source.Artist,
            source.Artists))
        {
            return false;
        }

        // This is computed from the target's album before the album gap below is filled, so the
        // album is compared as it was. Title, artist, album and genre are copied regardless of
        // this flag; album artist, year, track and disc need it.
        var canMergeReleaseFields = MetadataCandidatePolicy.CanMergeReleaseFields(target.Album, source.Album);
        bool changed = false;
        // This name is written into YearSource, GenreSource, TrackNumberSource, DiscNumberSource
        // and ArtistsSource for each value taken from this lookup. A blank Source becomes
        // "Unknown".
        var source_name = string.IsNullOrWhiteSpace(source.Source) ? "Unknown" : source.Source;

        if (IsMissingText(target.Title) && !IsMissingText(source.Title))
        {
            target.Title = source.Title.Trim();
            changed = true;
        }

        // A blank or placeholder target artist is replaced, and only the trimmed source value is
        // stored.
        if (IsMissingArtist(target.Artist) && !IsMissingText(source.Artist))
        {
            target.Artist = source.Artist.Trim();
            changed = true;
        }

        if (IsMissingAlbum(target.Album) && !IsMissingText(source.Album))
        {
            target.Album = source.Album.Trim();
            changed = true;
        }

        if (canMergeReleaseFields
            && IsMissingText(target.AlbumArtist)
            && !IsMissingText(source.AlbumArtist))
        {
            target.AlbumArtist = source.AlbumArtist.Trim();
            changed = true;
        }

        if (canMergeReleaseFields && IsMissingText(target.Year) && !IsMissingText(source.Year))
        {
            target.Year = source.Year.Trim();
            target.YearSource = source_name;
            changed = true;
        }

        if (IsMissingText(target.Genre) && !IsMissingText(source.Genre))
        {
            target.Genre = source.Genre.Trim();
            target.GenreSource = source_name;
            changed = true;
        }

        // A target number of 0 or less gets filled. For example, target track 0 and source track 5
        // with mergeable albums gives track 5, tagged with the source name.
        if (canMergeReleaseFields
            && !HasPositiveTrackNumber(target.TrackNumber)
            && HasPositiveTrackNumber(source.TrackNumber))
        {
            target.TrackNumber = source.TrackNumber;
            target.TrackNumberSource = source_name;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveDiscNumber(target.DiscNumber)
            && HasPositiveDiscNumber(source.DiscNumber))
        {
            target.DiscNumber = source.DiscNumber;
            target.DiscNumberSource = source_name;
            changed = true;
        }

        // Lets a later, more complete enrichment candidate preserve all credited
        // artists even when the previous source only supplied the primary artist.
        changed |= ExpandArtists(target, source.Artists, source_name);

        return changed;
    }

    public static bool ApplyMissingFields(AcrRecognitionResult target, AcrRecognitionResult source)
    {
        // Unlike the lookup overload, this one carries over the source's own per-field source tags
        // and falls back to its overall Source when a tag is blank. It also never copies
        // placeholder artist or album text.
        if (source == null) return false;

        if (!MetadataCandidatePolicy.MatchesTrack(
            target.Title,
            target.Artist,
            source.Title,
            source.Artist,
            source.Artists))
        {
            return false;
        }

        var canMergeReleaseFields = MetadataCandidatePolicy.CanMergeReleaseFields(target.Album, source.Album);
        bool changed = false;

        if (IsMissingText(target.Title) && !IsMissingText(source.Title))
        {
            target.Title = source.Title.Trim();
            changed = true;
        }

        if (IsMissingArtist(target.Artist) && !IsMissingArtist(source.Artist))
        {
            target.Artist = source.Artist.Trim();
            changed = true;
        }

        if (IsMissingAlbum(target.Album) && !IsMissingAlbum(source.Album))
        {
            target.Album = source.Album.Trim();
            changed = true;
        }

        if (canMergeReleaseFields
            && IsMissingText(target.AlbumArtist)
            && !IsMissingText(source.AlbumArtist))
        {
            target.AlbumArtist = source.AlbumArtist.Trim();
            changed = true;
        }

        if (canMergeReleaseFields && IsMissingText(target.Year) && !IsMissingText(source.Year))
        {
            target.Year = source.Year.Trim();
            target.YearSource = string.IsNullOrWhiteSpace(source.YearSource) ? source.Source : source.YearSource;
            changed = true;
        }

        if (IsMissingText(target.Genre) && !IsMissingText(source.Genre))
        {
            target.Genre = source.Genre.Trim();
            target.GenreSource = string.IsNullOrWhiteSpace(source.GenreSource) ? source.Source : source.GenreSource;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveTrackNumber(target.TrackNumber)
            && HasPositiveTrackNumber(source.TrackNumber))
        {
            target.TrackNumber = source.TrackNumber;
            target.TrackNumberSource = string.IsNullOrWhiteSpace(source.TrackNumberSource)
                ? source.Source
                : source.TrackNumberSource;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveDiscNumber(target.DiscNumber)
            && HasPositiveDiscNumber(source.DiscNumber))
        {
            target.DiscNumber = source.DiscNumber;
            target.DiscNumberSource = string.IsNullOrWhiteSpace(source.DiscNumberSource)
                ? source.Source
                : source.DiscNumberSource;
            changed = true;
        }

        changed |= ExpandArtists(
            target,
            source.Artists,
            string.IsNullOrWhiteSpace(source.ArtistsSource) ? source.Source : source.ArtistsSource);

        return changed;
    }

    /// <summary>
    /// Adds additional credited artists when each existing artist is represented by the
    /// incoming metadata. This deliberately does not replace a disjoint artist list, because
    /// a changed primary artist is a much stronger identity statement than an expanded list.
    /// </summary>
    public static bool ExpandArtists(
        AcrRecognitionResult target,
        IEnumerable<string>? incomingArtists,
        string source)
    {
        // An incoming list that normalizes to empty gives nothing to expand with.
        var incoming = ArtistMetadata.Normalize(incomingArtists);
        if (incoming.Length == 0)
            return false;

        // When the target has no artist list, its single display artist stands in as the current
        // list, unless that artist is a placeholder.
        var currentArtists = ArtistMetadata.Normalize(target.Artists);
        if (currentArtists.Length == 0 && !IsMissingArtist(target.Artist))
            currentArtists = ArtistMetadata.Normalize(new[] { target.Artist });

        // With no current artists, the incoming list is taken as is. Otherwise it must be strictly
        // longer and contain every current artist, compared case-insensitively. For example,
        // current ["A"] with incoming ["A","B"] is accepted, but ["B","C"] or ["A"] is not.
        if (currentArtists.Length > 0)
        {
            if (incoming.Length <= currentArtists.Length)
                return false;

            bool containsExistingArtists = currentArtists.All(currentArtist =>
                incoming.Any(incomingArtist =>
                    string.Equals(incomingArtist, currentArtist, StringComparison.OrdinalIgnoreCase)));
            if (!containsExistingArtists)
                return false;
        }

        // Artist is rebuilt from the full list so the display text and the list agree.
        target.Artists = incoming;
        target.Artist = ArtistMetadata.ToDisplayText(incoming);
        target.ArtistsSource = source;
        return true;
    }

    /// <summary>Copies a locally merged UI result into the lookup cache.</summary>
    public static void SynchronizeEnrichmentResult(AcrRecognitionResult source, MbEnrichmentResult target)
    {
        // Every listed field is copied unconditionally, blanks included, so the target mirrors the
        // merged result. Found, Source, cover and ID fields are left as they were.
        target.Title = source.Title;
        target.Artist = source.Artist;
        target.Album = source.Album;
        target.AlbumArtist = source.AlbumArtist;
        target.Year = source.Year;
        target.Genre = source.Genre;
        target.Artists = ArtistMetadata.Normalize(source.Artists);
        // A non-positive number becomes null, so this copy stores only positive track and disc
        // numbers.
        target.TrackNumber = HasPositiveTrackNumber(source.TrackNumber) ? source.TrackNumber : null;
        target.DiscNumber = HasPositiveDiscNumber(source.DiscNumber) ? source.DiscNumber : null;
    }

    /// <summary>
    /// Fills gaps in a newly recognized result from the stored track, the reverse of the other
    /// merges. Unlike them, it records no source names and does not trim copied values.
    /// </summary>
    public static bool PreserveExistingOptionalFields(
        AcrRecognitionResult incoming,
        Core.Data.RecordedTrack existing)
    {
        if (!MetadataCandidatePolicy.MatchesTrack(
            incoming.Title,
            incoming.Artist,
            existing.Title,
            existing.Artist,
            existing.Artists))
        {
            return false;
        }

        bool changed = false;

        if (IsMissingAlbum(incoming.Album) && !IsMissingAlbum(existing.Album))
        {
            incoming.Album = existing.Album;
            changed = true;
        }

        // This is evaluated after the album gap is filled, so when the album was just copied from
        // the stored track, both sides carry the same album.
        var canMergeReleaseFields = MetadataCandidatePolicy.CanMergeReleaseFields(
            incoming.Album,
            existing.Album);

        if (canMergeReleaseFields && IsMissingText(incoming.AlbumArtist) && !IsMissingText(existing.AlbumArtist))
        {
            incoming.AlbumArtist = existing.AlbumArtist;
            changed = true;
        }

        // Keeps a stored multi-artist credit when the display artists match case-insensitively and
        // the new result lists at most one artist. For example, incoming Artist "X" with ["X"] and
        // stored Artist "x" with ["P","Q"] takes ["P","Q"].
        if (string.Equals(incoming.Artist, existing.Artist, StringComparison.OrdinalIgnoreCase)
            && incoming.Artists.Length <= 1
            && existing.Artists.Length > 1)
        {
            incoming.Artists = existing.Artists;
            changed = true;
        }

        if (canMergeReleaseFields && IsMissingText(incoming.Year) && !IsMissingText(existing.Year))
        {
            incoming.Year = existing.Year;
            changed = true;
        }

        if (IsMissingText(incoming.Genre) && !IsMissingText(existing.Genre))
        {
            incoming.Genre = existing.Genre;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveTrackNumber(incoming.TrackNumber)
            && HasPositiveTrackNumber(existing.TrackNumber))
        {
            incoming.TrackNumber = existing.TrackNumber;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveDiscNumber(incoming.DiscNumber)
            && HasPositiveDiscNumber(existing.DiscNumber))
        {
            incoming.DiscNumber = existing.DiscNumber;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Here title and artist are never replaced directly. Only album and release data, genre and an
    /// artist-list expansion are merged into the stored track, and no source names are kept.
    /// </summary>
    public static bool ApplyMissingFields(Core.Data.RecordedTrack target, MbEnrichmentResult source)
    {
        if (!source.Found)
            return false;

        if (!MetadataCandidatePolicy.MatchesTrack(
            target.Title,
            target.Artist,
            source.Title,
            source.Artist,
            source.Artists))
        {
            return false;
        }

        var canMergeReleaseFields = MetadataCandidatePolicy.CanMergeReleaseFields(
            target.Album,
            source.Album);
        bool changed = false;
        if (IsMissingAlbum(target.Album) && !IsMissingText(source.Album))
        {
            target.Album = source.Album.Trim();
            changed = true;
        }

        if (canMergeReleaseFields
            && IsMissingText(target.AlbumArtist)
            && !IsMissingText(source.AlbumArtist))
        {
            target.AlbumArtist = source.AlbumArtist.Trim();
            changed = true;
        }

        if (canMergeReleaseFields && IsMissingText(target.Year) && !IsMissingText(source.Year))
        {
            target.Year = source.Year.Trim();
            changed = true;
        }

        if (IsMissingText(target.Genre) && !IsMissingText(source.Genre))
        {
            target.Genre = source.Genre.Trim();
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveTrackNumber(target.TrackNumber)
            && HasPositiveTrackNumber(source.TrackNumber))
        {
            target.TrackNumber = source.TrackNumber;
            changed = true;
        }

        if (canMergeReleaseFields
            && !HasPositiveDiscNumber(target.DiscNumber)
            && HasPositiveDiscNumber(source.DiscNumber))
        {
            target.DiscNumber = source.DiscNumber;
            changed = true;
        }

        // Reuse the same artist expansion rule as for recognition results.
        var scratch = new AcrRecognitionResult
        {
            Artist = target.Artist,
            Artists = target.Artists,
            Title = target.Title
        };
        // ExpandArtists works on AcrRecognitionResult, so the track's artists pass through a
        // temporary copy. They are written back only when it reports a change, and the
        // ArtistsSource it sets is dropped.
        if (ExpandArtists(scratch, source.Artists, source.Source))
        {
            target.Artist = scratch.Artist;
            target.Artists = scratch.Artists;
            changed = true;
        }

        return changed;
    }
}
