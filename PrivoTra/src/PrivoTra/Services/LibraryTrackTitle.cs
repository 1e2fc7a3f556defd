/*
 * Chooses the title shown for a library track, substituting the file name for placeholder or
 * generated titles of unidentified tracks.
 */
using System.IO;
using PrivoTra.Core.Data;

namespace PrivoTra.Services;

internal static class LibraryTrackTitle
{
    /// <summary>
    /// Tracks that are recording, pending, identified or imported keep their stored title, as do
    /// tracks with a known artist. Otherwise a blank, "Unknown", "Unknown Title" or "Track" title,
    /// or "Track N" with TrackNumber null or equal to N, shows the file name without extension. For
    /// example, "Track 3" with FilePath "C:\rec\Morning.mp3" shows "Morning".
    /// </summary>
    public static string GetDisplayTitle(RecordedTrack track)
    {
        var title = track.Title ?? string.Empty;
        // The status prefixes match ignoring case, but "Imported" must match exactly.
        if (track.IsRecording
            || track.RecognitionStatus?.StartsWith("Pending", StringComparison.OrdinalIgnoreCase) == true
            || track.RecognitionStatus?.StartsWith("Identified", StringComparison.OrdinalIgnoreCase) == true
            || string.Equals(track.RecognitionStatus, "Imported", StringComparison.Ordinal))
        {
            return title;
        }

        var hasUnknownArtist = string.IsNullOrWhiteSpace(track.Artist)
            || track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase)
            || track.Artist.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
        if (!hasUnknownArtist)
        {
            return title;
        }

        var normalizedTitle = title.Trim();
        var useFilename = normalizedTitle.Length == 0
            || normalizedTitle.Equals("Unknown Title", StringComparison.OrdinalIgnoreCase)
            || normalizedTitle.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || normalizedTitle.Equals("Track", StringComparison.OrdinalIgnoreCase);
        if (!useFilename)
        {
            var generatedTrackNumber = GeneratedTrackTitle.TryParseNumber(normalizedTitle);
            useFilename = generatedTrackNumber != null
                && (!track.TrackNumber.HasValue || track.TrackNumber.Value == generatedTrackNumber.Value);
        }

        // Paths with invalid characters are rejected here, and ArgumentException is still caught
        // below, so a bad path falls back to the stored title.
        if (!useFilename || string.IsNullOrWhiteSpace(track.FilePath)
            || track.FilePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return title;
        }

        try
        {
            var filenameTitle = Path.GetFileNameWithoutExtension(track.FilePath);
            return string.IsNullOrWhiteSpace(filenameTitle) ? title : filenameTitle;
        }
        catch (ArgumentException)
        {
            return title;
        }
    }
}
