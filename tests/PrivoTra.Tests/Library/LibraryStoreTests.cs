using System.Reflection;
using Microsoft.Data.Sqlite;
using PrivoTra.Core.Data;
using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.Library;

// Each test points XDG_CONFIG_HOME (where MusicDbContext keeps the library on Linux) at its own folder.
[Collection(AppDataCollection.Name)]
public sealed class LibraryStoreTests : IDisposable
{
    private static readonly FieldInfo MigrationDone =
        typeof(MusicDbContext).GetField("_migrationDone", BindingFlags.NonPublic | BindingFlags.Static)!;

    private readonly string _root = Path.Combine(Path.GetTempPath(), "privotra-clean-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LibraryStoreTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "music"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        MigrationDone.SetValue(null, false);
        MusicDbContext.EnsureInitialized();
    }

    public void Dispose()
    {
        MigrationDone.SetValue(null, false);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousXdg);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Only_finished_rows_whose_file_is_confirmed_missing_are_removed()
    {
        string music = Path.Combine(_root, "music");
        File.WriteAllText(Path.Combine(music, "present.mp3"), "x");
        using (var db = new MusicDbContext())
        {
            db.Tracks.AddRange(
                new RecordedTrack { Title = "gone", FilePath = Path.Combine(music, "gone.mp3"), RecognitionStatus = "Identified" },
                new RecordedTrack { Title = "present", FilePath = Path.Combine(music, "present.mp3"), RecognitionStatus = "Lyrics ✓" },
                new RecordedTrack { Title = "converting", FilePath = Path.Combine(music, "converting.mp3"), RecognitionStatus = "Pending" },
                new RecordedTrack { Title = "offline drive", FilePath = Path.Combine(_root, "unplugged", "song.mp3"), RecognitionStatus = "Imported" });
            db.SaveChanges();
        }

        Assert.True(AudioLibraryStore.CheckAndCleanLibrary());
        Assert.False(AudioLibraryStore.CheckAndCleanLibrary());

        using var reread = new MusicDbContext();
        Assert.Equal(new[] { "converting", "offline drive", "present" }, reread.Tracks.Select(t => t.Title).OrderBy(t => t).ToArray());
    }

    [Fact]
    public async Task Lyrics_are_saved_with_their_track_unless_it_was_reidentified_meanwhile()
    {
        var track = new RecordedTrack { Title = "Song", Artist = "Band", Album = "LP", FilePath = Path.Combine(_root, "music", "song.mp3"), RecognitionStatus = "Identified", Lyrics = "old" };
        using (var db = new MusicDbContext())
        {
            db.Tracks.Add(track);
            db.SaveChanges();
        }

        Assert.False(await TrackLyricsPersistence.ApplyAsync(track.Id, "Band", "Song", "LP", "new", overwrite: false));
        Assert.False(await TrackLyricsPersistence.ApplyAsync(track.Id, "Other Band", "Song", "LP", "wrong", overwrite: true));
        Assert.True(await TrackLyricsPersistence.ApplyAsync(track.Id, "band", "Song", "LP", "la la", overwrite: true));

        using var reread = new MusicDbContext();
        var stored = Assert.Single(reread.Tracks);
        Assert.Equal(("la la", "Lyrics ✓"), (stored.Lyrics, stored.RecognitionStatus));
    }
}
