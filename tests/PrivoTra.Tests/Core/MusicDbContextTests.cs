using System.Reflection;
using Microsoft.Data.Sqlite;
using PrivoTra.Core.Data;
using Xunit;

namespace PrivoTra.Tests.Core;

[Collection(AppDataCollection.Name)]
public sealed class MusicDbContextTests : IDisposable
{
    // MusicDbContext finds its folder through ApplicationData, which on Linux is $XDG_CONFIG_HOME;
    // EnsureInitialized runs once per process, so each test resets that flag for its own folder.
    private static readonly FieldInfo MigrationDone =
        typeof(MusicDbContext).GetField("_migrationDone", BindingFlags.NonPublic | BindingFlags.Static)!;

    private readonly string _appData = Path.Combine(Path.GetTempPath(), "privotra-appdata-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public MusicDbContextTests()
    {
        Directory.CreateDirectory(_appData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        MigrationDone.SetValue(null, false);
    }

    public void Dispose()
    {
        MigrationDone.SetValue(null, false);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousXdg);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_appData, recursive: true);
    }

    [Fact]
    public void Library_is_created_in_application_data_and_keeps_tracks_and_enrichment_tasks()
    {
        MusicDbContext.EnsureInitialized();
        using (var db = new MusicDbContext())
        {
            var track = new RecordedTrack { Title = "Song", Artist = "A, B", Artists = new[] { "A", "B" }, TrackNumber = 2, Lyrics = "la" };
            db.Tracks.Add(track);
            db.SaveChanges();
            db.MetadataEnrichmentTasks.Add(new MetadataEnrichmentTask { TrackId = track.Id, MissingFields = "Year" });
            db.SaveChanges();
        }

        Assert.Equal(Path.Combine(_appData, "PrivoTraUltimate", "MusicLibrary.db"), MusicDbContext.GetDatabasePath());
        using var reread = new MusicDbContext();
        var stored = Assert.Single(reread.Tracks);
        Assert.Equal(new[] { "A", "B" }, stored.Artists);
        Assert.Equal(("la", 2), (stored.Lyrics, stored.TrackNumber));
        Assert.Equal(stored.Id, Assert.Single(reread.MetadataEnrichmentTasks).TrackId);
    }

    [Fact]
    public void Library_of_an_older_version_gets_the_new_columns_and_enrichment_table()
    {
        var dir = Path.Combine(_appData, "PrivoTraUltimate");
        Directory.CreateDirectory(dir);
        using (var legacy = new SqliteConnection($"Data Source={Path.Combine(dir, "MusicLibrary.db")};Pooling=False"))
        {
            legacy.Open();
            using var cmd = legacy.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE Tracks (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT, Artist TEXT, Album TEXT, Year TEXT, Genre TEXT, " +
                "DurationSeconds REAL NOT NULL, DateAdded TEXT NOT NULL, SizeBytes INTEGER NOT NULL, FilePath TEXT, Format TEXT, " +
                "Bitrate INTEGER NOT NULL, RecognitionStatus TEXT, CoverArtUrl TEXT, TrackNumber INTEGER);" +
                "INSERT INTO Tracks (Title, Artist, DurationSeconds, DateAdded, SizeBytes, Bitrate, TrackNumber) " +
                "VALUES ('Old', 'Band', 180, '2020-01-01 00:00:00', 1, 320, 7);";
            cmd.ExecuteNonQuery();
        }

        MusicDbContext.EnsureInitialized();

        using var db = new MusicDbContext();
        var track = Assert.Single(db.Tracks);
        Assert.Equal(("Old", 7), (track.Title, track.RecordingSequence));
        Assert.Null(track.Lyrics);
        db.MetadataEnrichmentTasks.Add(new MetadataEnrichmentTask { TrackId = track.Id, MissingFields = "Genre" });
        db.SaveChanges();
    }
}
