/*
 * Ranks audio sources for display. The category comes from the executable's bare file name,
 * matched ignoring case against two fixed name sets. Within a category, sources are ordered by
 * display name using current-culture comparison that ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoTra
{
    /// <summary>
    /// Orders application sources: music players first, then browsers, then everything else.
    /// </summary>
    internal static class ApplicationSourceOrdering
    {
        private static readonly HashSet<string> MusicPlayers = new(StringComparer.OrdinalIgnoreCase)
        {
            "spotify", "itunes", "applemusic", "music.ui", "microsoft.media.player", "wmplayer",
            "amazon music", "tidal", "deezer", "qobuz", "youtube music", "foobar2000", "musicbee",
            "aimp", "winamp", "vlc", "mediamonkey"
        };

        private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "chromium", "iexplore",
            "waterfox", "librewolf", "floorp", "arc"
        };

        /// <summary>0 = music player, 1 = browser, 2 = other.</summary>
        public static int GetCategory(ApplicationAudioSource source)
        {
            // Directory and extension are stripped first, so only the bare file name is looked up.
            // Set entries containing spaces match only files whose names contain those spaces.
            var executable = Path.GetFileNameWithoutExtension(source.ExecutablePath);
            if (MusicPlayers.Contains(executable))
            {
                return 0;
            }

            return Browsers.Contains(executable) ? 1 : 2;
        }

        public static ApplicationAudioSource[] Sort(IEnumerable<ApplicationAudioSource> sources)
        {
            // Example: category 0 sources come first, then category 1, then category 2. Ties
            // inside a category are ordered alphabetically by DisplayName.
            return sources
                .OrderBy(GetCategory)
                .ThenBy(source => source.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
    }
}
