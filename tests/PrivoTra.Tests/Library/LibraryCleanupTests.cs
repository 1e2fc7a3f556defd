using System.Reflection;
using Microsoft.Data.Sqlite;
using PrivoTra.Core.Data;
using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.Library;

// Changes XDG_CONFIG_HOME (where MusicDbContext keeps the library on Linux), so it runs with the other process-state tests.
[Collection("Process-wide state")]
public sealed class LibraryCleanupTests : IDisposable
{
    private static readonly FieldInfo MigrationDone =
        typeof(MusicDbContext).GetField("_migrationDone", BindingFlags.NonPublic | BindingFlags.Static)!;

    private readonly string _root = Path.Combine(Path.GetTempPath(), "privotra-clean-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LibraryCleanupTests()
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
}
