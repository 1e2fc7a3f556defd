using System;
using TagLib;
using TagFile = TagLib.File;

namespace PrivoTra
{
    /// <summary>
    /// MetadataWriter for embedding lyrics into audio files.
    ///
    /// All write operations use a consistent pattern:
    ///   using (var file = TagFile.Create(path)) { ... file.Save(); }
    /// with retry logic for transient IOException (file still being written).
    ///
    /// Path length guard: skips files with path length &gt; 250 characters.
    /// </summary>
    public static class MetadataWriter
    {
        /// <summary>
        /// Three attempts with two 500 ms waits between them, so a busy file is retried for about
        /// one second before failing.
        /// </summary>
        private const int MaxRetries = 3;
        private const int RetryDelayMs = 500;
        /// <summary>
        /// Paths longer than this are skipped.
        /// </summary>
        private const int MaxPathLength = 250;
        /// <summary>
        /// Lock object to serialize MetadataWriter TagLib writes.
        /// ALL MetadataWriter write methods MUST hold this lock during TagLib.File.Save().
        /// </summary>
        private static readonly object _writeLock = new object();

        /// <summary>
        /// Writes lyrics from raw string to the file.
        /// </summary>
        /// <param name="filePath">Path to the audio file.</param>
        /// <param name="lyrics">Lyrics text to embed.</param>
        /// <returns>True if lyrics were written successfully.</returns>
        public static bool WriteLyrics(string filePath, string lyrics)
        {
            return WriteWithRetry(filePath, file =>
            {
                file.Tag.Lyrics = lyrics;
            }, "Lyrics");
        }

        /// <summary>Single write path with serialization, path guard, and retry.</summary>
        private static bool WriteWithRetry(string filePath, Action<TagFile> writeAction, string operationName)
        {
            // Empty and missing paths fail fast, before any lock or retry.
            if (string.IsNullOrEmpty(filePath))
            {
                LogService.Warning($"[MetadataWriter] {operationName}: File path is empty");
                return false;
            }

            if (!System.IO.File.Exists(filePath))
            {
                LogService.Warning($"[MetadataWriter] {operationName}: File not found: {filePath}");
                return false;
            }

            // Path length guard — skip files with paths too long for TagLib
            if (filePath.Length > MaxPathLength)
            {
                LogService.Warning($"[MetadataWriter] {operationName}: Path too long ({filePath.Length} chars), skipping: {System.IO.Path.GetFileName(filePath)}");
                return false;
            }

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // Only open, edit and save hold the lock; the retry sleep runs outside it so
                    // other writers are not blocked during the wait.
                    lock (_writeLock)
                    {
                        // Disposed before the lock is released, so the next writer never meets
                        // this handle still open.
                        using var file = TagFile.Create(filePath);
                        writeAction(file);
                        file.Save();
                    }
                    return true;
                }
                catch (System.IO.IOException) when (attempt < MaxRetries)
                {
                    // Reached only for an IOException on attempts 1 and 2; on attempt 3 it falls
                    // to the general catch below.
                    LogService.Info($"[MetadataWriter] {operationName}: File busy, retry {attempt}/{MaxRetries}: {System.IO.Path.GetFileName(filePath)}");
                    System.Threading.Thread.Sleep(RetryDelayMs);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure, including one thrown by writeAction, returns false
                    // instead of propagating.
                    LogService.Warning($"[MetadataWriter] {operationName} failed for {System.IO.Path.GetFileName(filePath)}: {ex.Message}");
                    return false;
                }
            }

            LogService.Warning($"[MetadataWriter] {operationName}: Max retries exceeded for {System.IO.Path.GetFileName(filePath)}");
            return false;
        }
    }
}
