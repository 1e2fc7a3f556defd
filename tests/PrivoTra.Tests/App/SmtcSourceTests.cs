/*
 * Covers several media-session helpers: matching a session app id to the audible process, an
 * artwork gate keyed by session and track, filling missing metadata from a repeat report of the
 * same track, and rating media-change strength.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class SmtcSourceTests
{
    /// <summary>
    /// A shared word such as Spotify or Firefox matches across case and the .exe suffix. The short
    /// shared token "ab" does not, and a null id or a bare ".exe" never does.
    /// </summary>
    [Theory]
    [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify.exe", true)]
    [InlineData("Mozilla.Firefox.Nightly", "firefox nightly private", true)]
    [InlineData("my.ab.app", "ab player", false)]
    [InlineData(null, "Spotify.exe", false)]
    [InlineData("Spotify", " .exe ", false)]
    public void Media_session_app_id_matches_the_audible_process(string? appId, string? process, bool match)
        => Assert.Equal(match, AppIdMatcher.IsMatch(appId, process));

    [Fact]
    public void Cover_download_runs_once_per_track_and_session_until_it_exits()
    {
        var gate = new ArtworkRequestGate();
        var session = Tuple.Create("player");
        // The two tuples are equal but distinct, and the gate tells them apart by reference, so
        // equalSession gets its own entry.
        var equalSession = Tuple.Create("player");

        Assert.True(gate.TryEnter(session, "Band|Song"));
        Assert.False(gate.TryEnter(session, "Band|Song"));
        Assert.True(gate.TryEnter(session, "Band|Other"));
        Assert.True(gate.TryEnter(equalSession, "Band|Song"));

        gate.Exit(session, "Band|Song");
        // Exit with an unknown session removes nothing; Exit for the real pair frees only that
        // track.
        gate.Exit(new object(), "Band|Song");

        Assert.False(gate.Contains(session, "Band|Song"));
        Assert.True(gate.Contains(session, "Band|Other"));
        Assert.True(gate.TryEnter(session, "Band|Song"));
    }

    [Fact]
    public void Same_track_update_fills_only_the_missing_fields()
    {
        var current = new MediaInfo { Title = "Song", Artist = "Band", Album = "", SourceAppId = "Spotify" };
        var incoming = new MediaInfo
        {
            Title = "SONG", Artist = "band", Album = "Record", AlbumArtist = "Band", TrackNumber = 4, DiscNumber = 1,
            CoverData = new byte[] { 1 }, SourceAppId = "Other"
        };

        // Title and artist match ignoring case. The empty album, unset release fields and cover
        // (the same array) are filled, while the current title, artist and app id are kept.
        var merged = SmtcMetadataRefresh.MergeMissing(current, incoming)!;

        Assert.Equal(("Song", "Band", "Record", "Band", 4, 1, "Spotify"),
            (merged.Title, merged.Artist, merged.Album, merged.AlbumArtist, merged.TrackNumber, merged.DiscNumber, merged.SourceAppId));
        Assert.Same(incoming.CoverData, merged.CoverData);
        // Null means nothing would be added, either because merging is repeated or because the
        // title differs.
        Assert.Null(SmtcMetadataRefresh.MergeMissing(merged, incoming));
        Assert.Null(SmtcMetadataRefresh.MergeMissing(current, new MediaInfo { Title = "Other", Artist = "Band", Album = "Record" }));
    }

    [Fact]
    public void Release_fields_of_another_album_are_not_merged_but_its_cover_is()
    {
        var current = new MediaInfo { Title = "Song", Artist = "Band", Album = "Live" };
        var incoming = new MediaInfo
        {
            Title = "Song", Artist = "Band", Album = "Studio", AlbumArtist = "Band", TrackNumber = 4, CoverData = new byte[] { 1 }
        };

        var merged = SmtcMetadataRefresh.MergeMissing(current, incoming)!;

        // For another album, AlbumArtist stays empty and TrackNumber stays 0, yet the cover is
        // taken; without a cover there is nothing to merge.
        Assert.Equal(("Live", "", 0, true), (merged.Album, merged.AlbumArtist, merged.TrackNumber, merged.HasCover));
        incoming.CoverData = null;
        Assert.Null(SmtcMetadataRefresh.MergeMissing(current, incoming));
    }

    [Theory]
    [InlineData("Song", "Band", MetadataStrength.Strong)]
    [InlineData("Song", " ", MetadataStrength.Weak)]
    [InlineData("B", "Band", MetadataStrength.Weak)]
    [InlineData("pandora", "Band", MetadataStrength.Weak)]
    [InlineData("Song - Pandora", "Band", MetadataStrength.Weak)]
    public void Media_change_is_weak_for_empty_short_or_placeholder_titles(string title, string artist, MetadataStrength strength)
    {
        var info = new MediaInfo { Title = title, Artist = artist };

        Assert.Equal(strength, new MediaChangedEventArgs(info).Strength);
    }
}
