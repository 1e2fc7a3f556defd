/*
 * Entity Framework Core context for the SQLite music library, stored in a PrivoTraUltimate folder
 * under the user's ApplicationData. OnConfiguring creates that folder and points SQLite at
 * MusicLibrary.db whenever a context is configured. OnModelCreating marks the track text columns
 * as optional. EnsureInitialized runs once per process behind a static flag and lock. It creates
 * the database if absent, then brings an older file up to date with raw SQL whose errors are
 * swallowed. Call it before other contexts query, because the model maps columns that older files
 * only gain here.
 */
using Microsoft.EntityFrameworkCore;
using PrivoTra.Core.Interfaces;
using System;
using System.Data.Common;
using System.IO;

namespace PrivoTra.Core.Data
{
    public class MusicDbContext : DbContext
    {
        /// <summary>
        /// Static, so the schema pass runs at most once per process, not once per context instance.
        /// </summary>
        private static bool _migrationDone = false;
        private static readonly object _migrationLock = new object();

        /// <summary>
        /// Optional sink; while it is null, added-column messages are simply not logged.
        /// </summary>
        public static ILogService? Logger { get; set; }

        public DbSet<RecordedTrack> Tracks { get; set; }
        public DbSet<MetadataEnrichmentTask> MetadataEnrichmentTasks { get; set; }

        public static string GetDatabaseDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PrivoTraUltimate");
        }

        public static string GetDatabasePath()
        {
            return Path.Combine(GetDatabaseDirectory(), "MusicLibrary.db");
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var dir = GetDatabaseDirectory();
            Directory.CreateDirectory(dir);
            var dbPath = GetDatabasePath();
            
            // Cache=Shared allows connection pooling and reduces lock contention
            optionsBuilder.UseSqlite($"Data Source={dbPath};Cache=Shared;Mode=ReadWriteCreate");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // These optional flags let the columns hold NULL even though most matching properties
            // have non-null defaults in RecordedTrack.
            modelBuilder.HasAnnotation("Sqlite:Journal", "WAL");
            
            modelBuilder.Entity<RecordedTrack>(entity =>
            {
                entity.Property(x => x.Title).IsRequired(false);
                entity.Property(x => x.Artist).IsRequired(false);
                entity.Property(x => x.AlbumArtist).IsRequired(false);
                entity.Property(x => x.ArtistsJson).IsRequired(false);
                entity.Property(x => x.CoverSource).IsRequired(false);
                entity.Property(x => x.Album).IsRequired(false);
                entity.Property(x => x.Year).IsRequired(false);
                entity.Property(x => x.Genre).IsRequired(false);
                entity.Property(x => x.CorrelationId).IsRequired(false);
                entity.Property(x => x.FilePath).IsRequired(false);
                entity.Property(x => x.Format).IsRequired(false);
                entity.Property(x => x.RecognitionStatus).IsRequired(false);
                entity.Property(x => x.CoverArtUrl).IsRequired(false);
                entity.Property(x => x.Lyrics).IsRequired(false);
            });
        }

        public static void EnsureInitialized()
        {
            // Double-checked locking: the unlocked test skips the lock after the first run, and
            // the second test inside stops a thread that waited on the lock from repeating the
            // work.
            if (_migrationDone) return;
            lock (_migrationLock)
            {
                if (_migrationDone) return;
                using var db = new MusicDbContext();
                // EnsureCreated builds the full current schema only when no database exists, so an
                // existing file gets nothing from it and relies on the steps below.
                db.Database.EnsureCreated();
                
                // Each add fails when the column already exists, including on a freshly created
                // database, and that failure is ignored; this makes the list safe to rerun.
                TryAddColumn(db, "Lyrics", "TEXT");
                TryAddColumn(db, "AlbumArtist", "TEXT");
                TryAddColumn(db, "ArtistsJson", "TEXT");
                TryAddColumn(db, "CoverSource", "TEXT");
                TryAddColumn(db, "SegmentStartUtc", "TEXT");
                TryAddColumn(db, "SegmentEndUtc", "TEXT");
                TryAddColumn(db, "RecordingSequence", "INTEGER");
                TryAddColumn(db, "TrackNumber", "INTEGER");
                TryAddColumn(db, "DiscNumber", "INTEGER");
                TryAddColumn(db, "CorrelationId", "TEXT");
                
                // Backfill for rows predating RecordingSequence: a row with TrackNumber 3 and
                // RecordingSequence NULL gets 3, while rows with TrackNumber 0 or NULL stay NULL.
                TryExecuteSql(db, "UPDATE Tracks SET RecordingSequence = TrackNumber WHERE RecordingSequence IS NULL AND TrackNumber IS NOT NULL AND TrackNumber > 0");
                TryExecuteSql(db, "CREATE INDEX IF NOT EXISTS IX_Tracks_CorrelationId ON Tracks(CorrelationId)");
                // Raw SQL is needed because EnsureCreated does nothing on an existing file; IF NOT
                // EXISTS keeps this harmless when EnsureCreated already made the table.
                TryExecuteSql(db, "CREATE TABLE IF NOT EXISTS MetadataEnrichmentTasks (Id INTEGER PRIMARY KEY AUTOINCREMENT, TrackId INTEGER NOT NULL, MissingFields TEXT NOT NULL, AttemptCount INTEGER NOT NULL, NextAttemptUtc TEXT NOT NULL, CreatedUtc TEXT NOT NULL, LastAttemptUtc TEXT NULL)");
                // Unique, so each track has at most one enrichment task; a second insert for the
                // same TrackId fails.
                TryExecuteSql(db, "CREATE UNIQUE INDEX IF NOT EXISTS IX_MetadataEnrichmentTasks_TrackId ON MetadataEnrichmentTasks(TrackId)");
                TryExecuteSql(db, "CREATE INDEX IF NOT EXISTS IX_MetadataEnrichmentTasks_NextAttemptUtc ON MetadataEnrichmentTasks(NextAttemptUtc)");

                // Set even if some statements failed, since both helpers swallow errors; a failed
                // step is not retried until the process restarts.
                _migrationDone = true;
            }
        }

        private static void TryAddColumn(MusicDbContext db, string columnName, string columnType)
        {
            try
            {
                using var connection = db.Database.GetDbConnection();
                connection.Open();
                using var cmd = connection.CreateCommand();
                // The column name and type are spliced into the SQL text, so callers pass only
                // fixed literals, as EnsureInitialized does.
                cmd.CommandText = $"ALTER TABLE Tracks ADD COLUMN {columnName} {columnType}";
                cmd.ExecuteNonQuery();
                // Reached only when the ALTER succeeded, so existing columns produce no log line.
                Logger?.Info($"[DB] Added {columnName} column to Tracks table");
            }
            catch { }
        }

        private static void TryExecuteSql(MusicDbContext db, string sql)
        {
            try
            {
                using var connection = db.Database.GetDbConnection();
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch { }
        }
    }
}
