/*
 * Runs AudioLibraryStore cleanup and TrackLyricsPersistence against a fresh library per test.
 * Cleanup removes only finished rows whose file is confirmed missing. Lyrics are saved only for a
 * track whose artist, title and album still match.
 */
using PrivoTra.Core.Data;
using PrivoTra.Services;
using PrivoTra.Tests.Recording;
using Xunit;

namespace PrivoTra.Tests.Library;

// Each test has its own library: the host points XDG_CONFIG_HOME (where MusicDbContext keeps it on Linux) at its own folder.
[Collection(AppDataCollection.Name)]
public sealed class LibraryStoreTests : IDisposable
{
    private readonly RecordingTestHost _host = new();

    public LibraryStoreTests()
    {
        // Each host points to an empty library, so the schema has to be created again for every
        // test instance.
        MusicDbContext.EnsureInitialized();
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Only_finished_rows_whose_file_is_confirmed_missing_are_removed()
    {
        string music = _host.Output;
        File.WriteAllText(Path.Combine(music, "present.mp3"), "x");
        using (var db = new MusicDbContext())
        {
            // Only "gone" has a finished status and a missing file in an existing folder.
            // "converting" is still pending, and the "unplugged" folder of the offline drive does
            // not exist, so its file is not confirmed missing.
            db.Tracks.AddRange(
                new RecordedTrack { Title = "gone", FilePath = Path.Combine(music, "gone.mp3"), RecognitionStatus = "Identified" },
                new RecordedTrack { Title = "present", FilePath = Path.Combine(music, "present.mp3"), RecognitionStatus = "Lyrics ✓" },
                new RecordedTrack { Title = "converting", FilePath = Path.Combine(music, "converting.mp3"), RecognitionStatus = "Pending" },
                new RecordedTrack { Title = "offline drive", FilePath = Path.Combine(_host.Root, "unplugged", "song.mp3"), RecognitionStatus = "Imported" });
            db.SaveChanges();
        }

        // The first pass removes a row and returns true. The second finds nothing to remove and
        // returns false.
        Assert.True(AudioLibraryStore.CheckAndCleanLibrary());
        Assert.False(AudioLibraryStore.CheckAndCleanLibrary());

        using var reread = new MusicDbContext();
        Assert.Equal(new[] { "converting", "offline drive", "present" }, reread.Tracks.Select(t => t.Title).OrderBy(t => t).ToArray());
    }

    [Fact]
    public async Task Lyrics_are_saved_with_their_track_unless_it_was_reidentified_meanwhile()
    {
        var track = new RecordedTrack { Title = "Song", Artist = "Band", Album = "LP", FilePath = Path.Combine(_host.Output, "song.mp3"), RecognitionStatus = "Identified", Lyrics = "old" };
        using (var db = new MusicDbContext())
        {
            db.Tracks.Add(track);
            db.SaveChanges();
        }

        // The first call is refused because lyrics exist and overwrite is false. The second is
        // refused because the artist differs. The third matches "Band" despite letter case, then
        // stores the lyrics and sets the status.
        Assert.False(await TrackLyricsPersistence.ApplyAsync(track.Id, "Band", "Song", "LP", "new", overwrite: false));
        Assert.False(await TrackLyricsPersistence.ApplyAsync(track.Id, "Other Band", "Song", "LP", "wrong", overwrite: true));
        Assert.True(await TrackLyricsPersistence.ApplyAsync(track.Id, "band", "Song", "LP", "la la", overwrite: true));

        using var reread = new MusicDbContext();
        var stored = Assert.Single(reread.Tracks);
        Assert.Equal(("la la", "Lyrics ✓"), (stored.Lyrics, stored.RecognitionStatus));
    }
}
