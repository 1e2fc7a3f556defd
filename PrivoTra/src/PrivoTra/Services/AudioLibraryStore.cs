using Microsoft.EntityFrameworkCore;
using PrivoTra.Core.Data;

namespace PrivoTra.Services;

/// <summary>
/// 音乐库的存储规则：有效录音序号的上限，以及启动后对库的检查清理。
/// </summary>
internal static class AudioLibraryStore
{
    /// <summary>Highest recording sequence that still counts as a valid sequence.</summary>
    public const int MaxRecordingSequence = int.MaxValue;

    /// <summary>
    /// Removes rows whose audio file is confirmed missing. Rows still recording or being processed
    /// are left alone. Returns true when rows were removed (the library view must refresh).
    /// </summary>
    public static bool CheckAndCleanLibrary()
    {
        try
        {
            using var db = new MusicDbContext();
            // Only three columns are loaded. The status and file checks run in memory after
            // AsEnumerable because they are plain C# calls that cannot become SQL.
            var missing = db.Tracks
                .AsNoTracking()
                .Select(track => new { track.Id, track.FilePath, track.RecognitionStatus })
                .AsEnumerable()
                .Where(track => Known.Status.IsCleanupTerminal(track.RecognitionStatus)
                    && LibraryFileAvailability.IsConfirmedMissing(track.FilePath))
                .Select(track => track.Id)
                .ToList();
            if (missing.Count == 0)
                return false;

            // One DELETE with an IN list, bypassing change tracking. The count can be lower if
            // rows vanished in between.
            int removed = db.Tracks.Where(track => missing.Contains(track.Id)).ExecuteDelete();
            LogService.Info($"[Cleanup] Removed {removed} library rows whose files are missing");
            return removed > 0;
        }
        catch (Exception ex)
        {
            // Any database or file failure leaves the library untouched and reports no change.
            LogService.Warning("[Cleanup] Library check failed", ex);
            return false;
        }
    }
}
