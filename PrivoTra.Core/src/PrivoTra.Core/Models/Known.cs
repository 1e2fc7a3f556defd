/*
 * Shared string constants for recognition sources, track status values and placeholder metadata,
 * plus a test for statuses after which a track needs no further processing.
 */
using System;

namespace PrivoTra
{
    public static class Known
    {
        public static class Source
        {
            public const string Shazam = "Shazam";
            public const string ACRCloud = "ACRCloud";
        }

        public static class Status
        {
            public const string Pending = "Pending";
            public const string Failed = "Failed";
            public const string Identified = "Identified";
            public const string Recording = "Recording";
            public const string Imported = "Imported";
            public const string Unidentified = "Unidentified";
            /// <summary>
            /// These contain check and cross marks and match only exact text, ignoring case.
            /// </summary>
            public const string LyricsSuccess = "Lyrics ✓";
            public const string LyricsFailed = "Lyrics ✗";
            public const string CoverSuccess = "Cover ✓";
            public const string CoverFailed = "Cover ✗";

            public static bool IsCleanupTerminal(string? status)
            {
                if (string.IsNullOrWhiteSpace(status)) return false;
                // Identified and Failed match as prefixes, so any status beginning with those
                // words counts; the rest must be equal, ignoring case. Null or blank gives false,
                // and Pending and Recording never match.
                return status.StartsWith(Identified, StringComparison.OrdinalIgnoreCase) ||
                       status.StartsWith(Failed, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(Imported, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(Unidentified, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(CoverSuccess, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(CoverFailed, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(LyricsSuccess, StringComparison.OrdinalIgnoreCase) ||
                       status.Equals(LyricsFailed, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static class Placeholder
        {
            /// <summary>
            /// Same text as the AppSettingsBase placeholder fallbacks and the RecordedTrack Artist
            /// and Album defaults.
            /// </summary>
            public const string UnknownArtist = "Unknown Artist";
            public const string UnknownAlbum = "Unknown Album";
            public const string UnknownTitle = "Unknown Title";
        }
    }
}
