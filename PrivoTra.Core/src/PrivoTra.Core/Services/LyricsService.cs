/*
 * Fetches lyrics from LRCLIB's search endpoint and returns the entry that LyricsCandidateMatcher
 * scores highest, paired with a status of found, not found, request failed or blocked. The first
 * search uses the title as given. Only when it finds nothing and the sanitized title differs does
 * a second search run with the sanitized title, still scored against the original title. Calls go
 * through MetadataSourcePolicy with a per-query key; a search that answers counts as a success
 * even with no match, 403 and 429 responses count as blocked, and transport, timeout or parse
 * errors count as failed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>Lyrics from LRCLIB's public search API (no key needed), matched to the requested track.</summary>
    public static class LyricsService
    {
        /// <summary>
        /// GetLyricsWithStatusAsync returns Found, NotFound, RequestFailed or ProviderBlocked.
        /// </summary>
        public enum LyricsFetchStatus
        {
            Found,
            NotFound,
            RequestFailed,
            ProviderBlocked,
            ReplayGainHandoffFailed
        }

        private const string SourceName = "LRCLIB";
        /// <summary>
        /// The trailing slash in the base address makes the relative "search?..." resolve under
        /// /api/; without it, "api" would be replaced.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { BaseAddress = new Uri("https://lrclib.net/api/") };

        static LyricsService()
        {
            // Both settings share one try, so if the header parse throws, the 10-second timeout is
            // never set.
            try { _client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)"); _client.Timeout = TimeSpan.FromSeconds(10); } catch (Exception ex) { CoreLog.Warning("[Lyrics] Failed to initialize HttpClient headers", ex); }
        }

        public static async Task<(LyricsResult? Result, LyricsFetchStatus Status)> GetLyricsWithStatusAsync(string artist, string title, string? album = null)
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
                return (null, LyricsFetchStatus.NotFound);
            var queryKey = $"{artist}|{title}|{album}";
            if (!MetadataSourcePolicy.TryEnter(SourceName, queryKey, out _))
                return (null, LyricsFetchStatus.ProviderBlocked);

            try
            {
                var best = await SearchAsync(artist, title, title, album);
                var sanitized = AlbumCoverHelper.SanitizeTitleForCover(title);
                // The comparison ignores case, so a sanitize step that changes only letter case
                // does not trigger a second search.
                if (best == null && sanitized.Length > 0 && !sanitized.Equals(title, StringComparison.OrdinalIgnoreCase))
                    best = await SearchAsync(artist, sanitized, title, album);
                // Success is recorded once both searches have answered, whether or not any lyrics
                // matched.
                MetadataSourcePolicy.RecordSuccess(SourceName, queryKey);

                if (best == null)
                {
                    CoreLog.Info($"[Lyrics] No matching lyrics for '{artist} - {title}'");
                    return (null, LyricsFetchStatus.NotFound);
                }
                CoreLog.Info($"[Lyrics] Found: '{best.Artist} - {best.Title}' ({best.Album})");
                return (best, LyricsFetchStatus.Found);
            }
            catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            {
                // Only 403 and 429 statuses land here; other HttpRequestExceptions fall through to
                // the next filter.
                MetadataSourcePolicy.RecordFailure(SourceName, queryKey, ex);
                return (null, LyricsFetchStatus.ProviderBlocked);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                // TaskCanceledException covers the client timeout, and InvalidOperationException
                // covers a reply whose root is not an array, where EnumerateArray throws. Any
                // other exception type propagates to the caller.
                MetadataSourcePolicy.RecordFailure(SourceName, queryKey, ex);
                return (null, LyricsFetchStatus.RequestFailed);
            }
        }

        /// <summary>Best-scoring entry with lyrics among the search results for <paramref name="queryTitle"/>.</summary>
        private static async Task<LyricsResult?> SearchAsync(string artist, string queryTitle, string expectedTitle, string? album)
        {
            // Both title and artist are escaped separately into LRCLIB's query parameters.
            using var response = await _client.GetAsync("search?track_name=" + Uri.EscapeDataString(queryTitle)
                + "&artist_name=" + Uri.EscapeDataString(artist));
            // A non-success status throws HttpRequestException carrying the status, which the
            // caller's filters inspect.
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

            LyricsResult? best = null;
            int bestScore = -1;
            foreach (var it in doc.RootElement.EnumerateArray())
            {
                var candidate = new LyricsResult
                {
                    Artist = Str(it, "artistName"),
                    Title = Str(it, "trackName"),
                    Album = Str(it, "albumName"),
                    PlainLyrics = Str(it, "plainLyrics"),
                    SyncedLyrics = Str(it, "syncedLyrics")
                };
                // Entries whose lyrics are empty after normalization, such as ones holding only
                // time tags, are skipped.
                if (candidate.GetEmbeddedLyrics().Length == 0)
                    continue;

                // Score returns -1 for a wrong title or artist and otherwise 45 to 100. For
                // example, a title that matches as given (40), an artist found among several
                // credited names (20) and the same album (20) give 80.
                int score = LyricsCandidateMatcher.Score(artist, expectedTitle, album, candidate.Artist, candidate.Title, candidate.Album);
                // The strict comparison means a -1 candidate is never taken and, on a tie, the
                // earlier search result stays.
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }
            return best;
        }

        private static string Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }
}
