/*
 * Writes fetched lyrics to a stored track while holding the lease returned by
 * TrackMutationCoordinator.EnterAsync for that track id. The track is re-read and the result
 * discarded if the track is gone or LyricsCandidateMatcher scores its current identity below zero
 * against the identity the lyrics were fetched for. Without overwrite, existing lyrics are kept.
 * The database is saved before the lyrics are embedded into the audio file, and only when that
 * file exists.
 */
using System;
using System.Threading.Tasks;
using PrivoTra.Core.Data;

namespace PrivoTra
{
    internal static class TrackLyricsPersistence
    {
        public static async Task<bool> ApplyAsync(
            int trackId,
            string artist,
            string title,
            string album,
            string lyrics,
            bool overwrite,
            Func<MusicDbContext>? createContext = null)
        {
            using var lease = await TrackMutationCoordinator.EnterAsync(trackId);
            // createContext lets a caller supply the context; otherwise a new MusicDbContext is
            // created and disposed here.
            await using var context = createContext?.Invoke() ?? new MusicDbContext();
            var track = await context.Tracks.FindAsync(new object[] { trackId });
            if (track == null || LyricsCandidateMatcher.Score(
                artist,
                title,
                album,
                track.Artist ?? string.Empty,
                track.Title ?? string.Empty,
                track.Album) < 0)
            {
                LogService.Info($"[Lyrics] Track {trackId} identity changed or was removed; result discarded");
                return false;
            }

            // Returns false without saving when lyrics already exist and overwrite is off.
            if (!overwrite && !string.IsNullOrWhiteSpace(track.Lyrics))
                return false;

            track.Lyrics = lyrics;
            // The recognition status changes only on overwrite; filling empty lyrics leaves it as
            // it was.
            if (overwrite)
                track.RecognitionStatus = "Lyrics ✓";
            await context.SaveChangesAsync();
            if (!string.IsNullOrWhiteSpace(track.FilePath)
                && System.IO.File.Exists(track.FilePath))
            {
                MetadataWriter.WriteLyrics(track.FilePath, lyrics);
            }
            return true;
        }
    }
}
