using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivoTra
{
    /// <summary>Lyrics found for a track, with the identity of the entry they came from.</summary>
    public sealed class LyricsResult
    {
        /// <summary>
        /// Removes one or more leading line tags: "[00:12.34][01:02]Hello" becomes "Hello".
        /// </summary>
        private static readonly Regex LineTimeTags = new(@"^(?:\s*\[\d{1,3}:\d{2}(?:[.:]\d{1,3})?\])+\s*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Word-level tags such as "&lt;00:12.34&gt;" are removed wherever they appear in a line.
        /// </summary>
        private static readonly Regex WordTimeTags = new(@"<\d{1,3}:\d{2}(?:[.:]\d{1,3})?>", RegexOptions.CultureInvariant);
        /// <summary>
        /// Whole header lines such as "[ar:...]" or "[offset:+100]" are dropped, not just emptied.
        /// </summary>
        private static readonly Regex MetadataTagLine = new(@"^\s*\[(?:ar|ti|al|au|by|re|ve|length|offset)\s*:.*\]\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Album { get; set; } = string.Empty;
        public string PlainLyrics { get; set; } = string.Empty;
        public string SyncedLyrics { get; set; } = string.Empty;

        /// <summary>Plain text to store and embed (the synced text without its time tags when no plain text exists).</summary>
        public string GetEmbeddedLyrics()
            => NormalizeLyricsForEmbedding(string.IsNullOrWhiteSpace(PlainLyrics) ? SyncedLyrics : PlainLyrics);

        /// <summary>
        /// Unsynchronised lyrics text: "\n" line breaks, LRC time and header tags removed,
        /// trailing spaces and runs of blank lines dropped.
        /// </summary>
        public static string NormalizeLyricsForEmbedding(string? lyrics)
        {
            if (string.IsNullOrWhiteSpace(lyrics))
                return string.Empty;

            // "\r\n" is replaced before lone "\r", so a Windows line break becomes one break, not
            // two.
            var lines = lyrics.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Where(line => !MetadataTagLine.IsMatch(line))
                .Select(line => WordTimeTags.Replace(LineTimeTags.Replace(line, string.Empty), string.Empty).TrimEnd());
            var text = string.Join("\n", lines);
            // Three or more newlines collapse to one blank line, and blank lines at either end are
            // trimmed.
            return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
        }
    }
}
