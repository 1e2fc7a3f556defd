/*
 * Checks whether the running Windows version meets the build needed for SMTC and describes why
 * when it does not. It also merges two metadata readings of the same track. MergeMissing fills
 * gaps in the current reading from the incoming one. It returns null when the two are different
 * tracks or when nothing would change.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PrivoTra
{
    public static class SmtcCapability
    {
        public const int RequiredWindowsMajor = 10;
        public const int RequiredWindowsMinor = 0;
        public const int RequiredWindowsBuild = 17763; // Windows 10 1809

        /// <summary>
        /// Requires Windows 10.0 build 17763 or later; the major, minor and build parts come from
        /// the constants above.
        /// </summary>
        public static bool IsSupportedByCurrentOs()
        {
            return OperatingSystem.IsWindowsVersionAtLeast(
                RequiredWindowsMajor,
                RequiredWindowsMinor,
                RequiredWindowsBuild);
        }

        public static Version CurrentOsVersion => Environment.OSVersion.Version;

        public static string GetUnsupportedReason()
        {
            // Reports only the build number of the running OS, which is the part compared against
            // the requirement.
            return $"SMTC requires Windows 10 version 1809 / build {RequiredWindowsBuild} or later. Current OS build is {CurrentOsVersion.Build}.";
        }
    }

    internal static class SmtcMetadataRefresh
    {
        public static MediaInfo? MergeMissing(MediaInfo current, MediaInfo incoming)
        {
            // Title and artist must match, ignoring case; any difference means a different track,
            // so nothing is merged.
            if (!string.Equals(current.Title, incoming.Title, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.Artist, incoming.Artist, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The album is replaced only when the current one counts as missing and the incoming
            // one does not.
            var replaceMissingAlbum = MetadataMergePolicy.IsMissingAlbum(current.Album) && !MetadataMergePolicy.IsMissingAlbum(incoming.Album);
            // Album artist, track number and disc number are filled only when the policy allows
            // the two albums to share release fields.
            var allowReleaseFieldEnrichment =
                MetadataCandidatePolicy.CanMergeReleaseFields(current.Album, incoming.Album);
            var fillAlbumArtist = allowReleaseFieldEnrichment &&
                                  string.IsNullOrWhiteSpace(current.AlbumArtist) &&
                                  !string.IsNullOrWhiteSpace(incoming.AlbumArtist);
            // Zero or negative values count as unknown: current track 0 with incoming 5 becomes 5,
            // while current 3 is kept whatever arrives.
            var fillTrackNumber = allowReleaseFieldEnrichment &&
                                  current.TrackNumber <= 0 &&
                                  incoming.TrackNumber > 0;
            var fillDiscNumber = allowReleaseFieldEnrichment &&
                                 current.DiscNumber <= 0 &&
                                 incoming.DiscNumber > 0;
            var fillCover = !current.HasCover && incoming.HasCover;

            // Returns null when no field would change, so callers can treat null as "no update".
            if (!replaceMissingAlbum && !fillAlbumArtist && !fillTrackNumber && !fillDiscNumber && !fillCover)
            {
                return null;
            }

            return new MediaInfo
            {
                Title = current.Title,
                Artist = current.Artist,
                Album = replaceMissingAlbum ? incoming.Album : current.Album,
                AlbumArtist = fillAlbumArtist ? incoming.AlbumArtist : current.AlbumArtist,
                TrackNumber = fillTrackNumber ? incoming.TrackNumber : current.TrackNumber,
                DiscNumber = fillDiscNumber ? incoming.DiscNumber : current.DiscNumber,
                CoverData = fillCover ? incoming.CoverData : current.CoverData,
                SourceAppId = current.SourceAppId ?? incoming.SourceAppId
            };
        }
    }
}
