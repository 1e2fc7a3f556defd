/*
 * Checks MetadataMergePolicy.ApplyMissingFields, which fills empty fields of a recognition result
 * from a candidate only when both describe the same track. Album-level fields are copied only when
 * the albums agree or the target's album is a placeholder. The return value tells whether anything
 * was filled.
 */
using Xunit;

namespace PrivoTra.Tests.Core;

public class MetadataMergePolicyTests
{
    /// <summary>
    /// The target has a title, artist and album, but empty album artist, year and genre for the
    /// merge to fill.
    /// </summary>
    private static AcrRecognitionResult Recognized(string album = "Greatest Hits") => new()
    {
        Title = "Song (Remastered)",
        Artist = "Artist",
        Album = album,
        AlbumArtist = "",
        Year = "",
        Genre = ""
    };

    /// <summary>
    /// The year carries padding so that trimming can be checked. The default album differs from the
    /// target's only by an edition suffix and is still treated as the same album.
    /// </summary>
    private static MbEnrichmentResult Candidate(string album = "Greatest Hits (Deluxe Edition)") => new()
    {
        Found = true,
        Source = "MusicBrainz",
        Title = "Song (Remastered)",
        Artist = "Artist",
        Artists = new[] { "Artist", "Guest" },
        Album = album,
        AlbumArtist = "Artist",
        Year = " 1999 ",
        Genre = "Rock",
        TrackNumber = 4,
        DiscNumber = 1
    };

    [Fact]
    public void Matching_candidate_fills_missing_fields_with_their_source_and_expands_artists()
    {
        var target = Recognized();

        // " 1999 " is stored trimmed with its source recorded. The candidate's artist list
        // replaces the single artist, and Artist becomes the list joined with ", ".
        Assert.True(MetadataMergePolicy.ApplyMissingFields(target, Candidate()));

        Assert.Equal("1999", target.Year);
        Assert.Equal("MusicBrainz", target.YearSource);
        Assert.Equal("Rock", target.Genre);
        Assert.Equal(4, target.TrackNumber);
        Assert.Equal(1, target.DiscNumber);
        Assert.Equal("Artist", target.AlbumArtist);
        Assert.Equal(new[] { "Artist", "Guest" }, target.Artists);
        Assert.Equal("Artist, Guest", target.Artist);
    }

    [Fact]
    public void Existing_real_values_are_never_replaced()
    {
        var target = Recognized();
        target.Year = "2005";
        target.Genre = "Pop";
        target.TrackNumber = 9;

        MetadataMergePolicy.ApplyMissingFields(target, Candidate());

        // DiscNumber was empty, so it still takes the candidate's 1, while the three preset values
        // stay as they were.
        Assert.Equal(("2005", "Pop", 9, 1), (target.Year, target.Genre, target.TrackNumber, target.DiscNumber));
        // YearSource stays empty because the year was not filled.
        Assert.Equal("", target.YearSource);
    }

    [Fact]
    public void Placeholder_values_of_another_result_do_not_fill_anything()
    {
        var target = Recognized(album: "");
        // "Unknown Album" is a placeholder, so it is not copied into the empty album and the call
        // reports false.
        var source = new AcrRecognitionResult { Title = target.Title, Artist = "Artist", Album = "Unknown Album", Source = "ACR" };

        Assert.False(MetadataMergePolicy.ApplyMissingFields(target, source));

        Assert.Equal("", target.Album);
    }

    [Fact]
    public void Candidate_from_another_album_adds_only_track_level_fields()
    {
        var target = Recognized();

        // "Live in Berlin" does not match "Greatest Hits", so only genre is taken. Year, album
        // artist, and track and disc numbers belong to the other release.
        Assert.True(MetadataMergePolicy.ApplyMissingFields(target, Candidate(album: "Live in Berlin")));

        Assert.Equal("Rock", target.Genre);
        Assert.Equal("", target.Year);
        Assert.Equal("", target.AlbumArtist);
        Assert.Null(target.TrackNumber);
        Assert.Null(target.DiscNumber);
    }

    /// <summary>
    /// The cases are: a different title, a different artist, and two empty titles. None of them
    /// counts as the same track.
    /// </summary>
    [Theory]
    [InlineData("Song (Remastered)", "Other Song", "Artist")]
    [InlineData("Song (Remastered)", "Song (Remastered)", "Someone Else")]
    [InlineData("", "", "Artist")]
    public void Candidate_for_another_track_is_refused(string title, string candidateTitle, string artist)
    {
        var target = Recognized();
        target.Title = title;
        var candidate = Candidate();
        candidate.Title = candidateTitle;
        candidate.Artist = artist;
        candidate.Artists = new[] { artist };

        Assert.False(MetadataMergePolicy.ApplyMissingFields(target, candidate));

        Assert.Equal("", target.Genre);
        Assert.Null(target.TrackNumber);
    }

    [Fact]
    public void Candidate_crediting_the_artist_among_others_is_the_same_track()
    {
        var target = Recognized();
        var candidate = Candidate();
        candidate.Artist = "Band";
        // The target's artist appears anywhere in the candidate's artist list, which is enough to
        // accept the candidate.
        candidate.Artists = new[] { "Band", "Artist" };

        Assert.True(MetadataMergePolicy.ApplyMissingFields(target, candidate));

        Assert.Equal("Rock", target.Genre);
    }

    [Fact]
    public void Unknown_album_takes_the_release_fields_of_the_candidate_album()
    {
        // With a placeholder album, the candidate's album, year and track number are all taken.
        var target = Recognized(album: "Unknown Album");

        Assert.True(MetadataMergePolicy.ApplyMissingFields(target, Candidate(album: "Live in Berlin")));

        Assert.Equal(("Live in Berlin", "1999", 4), (target.Album, target.Year, target.TrackNumber));
    }

    [Fact]
    public void Disjoint_artist_list_does_not_replace_the_current_artist()
    {
        var target = Recognized();
        var candidate = Candidate();
        // Artist still matches, so the track is accepted. The list does not contain "Artist",
        // however, so it neither replaces Artist nor sets ArtistsSource.
        candidate.Artists = new[] { "Cover Band", "Guest" };

        MetadataMergePolicy.ApplyMissingFields(target, candidate);

        Assert.Equal("Artist", target.Artist);
        Assert.Empty(target.ArtistsSource);
    }
}
