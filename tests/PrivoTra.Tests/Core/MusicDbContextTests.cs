/*
 * Checks that MusicDbContext creates its SQLite library under ApplicationData and round-trips
 * tracks and enrichment tasks. It also checks that EnsureInitialized upgrades a library built with
 * an older, narrower Tracks table.
 */
using Microsoft.Data.Sqlite;
using PrivoTra.Core.Data;
using PrivoTra.Tests.Recording;
using Xunit;

namespace PrivoTra.Tests.Core;

[Collection(AppDataCollection.Name)]
public sealed class MusicDbContextTests : IDisposable
{
    // MusicDbContext finds its folder through ApplicationData, which on Linux is $XDG_CONFIG_HOME: the host points it at its own folder.
    private readonly RecordingTestHost _host = new();
    /// <summary>
    /// ApplicationData is expected to resolve to the host's "config" subfolder.
    /// </summary>
    private string AppData => Path.Combine(_host.Root, "config");

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Library_is_created_in_application_data_and_keeps_tracks_and_enrichment_tasks()
    {
        MusicDbContext.EnsureInitialized();
        using (var db = new MusicDbContext())
        {
            var track = new RecordedTrack { Title = "Song", Artist = "A, B", Artists = new[] { "A", "B" }, TrackNumber = 2, Lyrics = "la" };
            db.Tracks.Add(track);
            // The first SaveChanges assigns track.Id, which the enrichment task needs as its
            // TrackId.
            db.SaveChanges();
            db.MetadataEnrichmentTasks.Add(new MetadataEnrichmentTask { TrackId = track.Id, MissingFields = "Year" });
            db.SaveChanges();
        }

        // Expected path: config/PrivoTraUltimate/MusicLibrary.db.
        Assert.Equal(Path.Combine(AppData, "PrivoTraUltimate", "MusicLibrary.db"), MusicDbContext.GetDatabasePath());
        using var reread = new MusicDbContext();
        var stored = Assert.Single(reread.Tracks);
        // Artists is an array and must read back with the same items in the same order.
        Assert.Equal(new[] { "A", "B" }, stored.Artists);
        Assert.Equal(("la", 2), (stored.Lyrics, stored.TrackNumber));
        Assert.Equal(stored.Id, Assert.Single(reread.MetadataEnrichmentTasks).TrackId);
    }

    [Fact]
    public void Library_of_an_older_version_gets_the_new_columns_and_enrichment_table()
    {
        var dir = Path.Combine(AppData, "PrivoTraUltimate");
        Directory.CreateDirectory(dir);
        // Pooling=False closes the file when the connection is disposed, so no pooled connection
        // stays open on the database before EnsureInitialized runs.
        using (var legacy = new SqliteConnection($"Data Source={Path.Combine(dir, "MusicLibrary.db")};Pooling=False"))
        {
            legacy.Open();
            using var cmd = legacy.CreateCommand();
            // This schema lacks columns the current model reads, such as Lyrics and
            // RecordingSequence, and has no enrichment table.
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
        // After the upgrade, the old TrackNumber 7 reads back as RecordingSequence, and the new
        // Lyrics column is null.
        Assert.Equal(("Old", 7), (track.Title, track.RecordingSequence));
        Assert.Null(track.Lyrics);
        // Saving a task proves that the enrichment table now exists.
        db.MetadataEnrichmentTasks.Add(new MetadataEnrichmentTask { TrackId = track.Id, MissingFields = "Genre" });
        db.SaveChanges();
    }
}
