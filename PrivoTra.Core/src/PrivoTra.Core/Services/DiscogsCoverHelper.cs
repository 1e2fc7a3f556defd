/*
 * Searches the Discogs database for releases, but only after a personal Token is set: HasToken
 * gates both public methods and logs the missing token a single time. Each search asks for at most
 * ten release results filtered by artist and by album or track title. Each result's combined
 * "Artist - Album" title is split so that artist and album can be checked with the shared identity
 * rules, and the first result that passes wins. Metadata lookups go through MetadataSourcePolicy
 * with a per-query key and record success or failure, while cover lookups only log failures and
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>Discogs database search; inactive until a personal access <see cref="Token"/> is set.</summary>
    public static class DiscogsCoverHelper
    {
        private const string SourceName = "Discogs";
        private static readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// This flag is 0 until the missing-token message has been logged and 1 afterwards. Nothing
        /// resets it, so the message appears at most once per process.
        /// </summary>
        private static int _missingTokenLogged;

        static DiscogsCoverHelper()
        {
            try { _client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)"); _client.Timeout = TimeSpan.FromSeconds(5); } catch (Exception ex) { CoreLog.Warning("[Discogs] Failed to initialize HttpClient headers", ex); }
        }

        /// <summary>
        /// The token is read on every call, so setting it later activates lookups right away. A
        /// whitespace-only token counts as missing.
        /// </summary>
        public static string Token { get; set; } = string.Empty;

        /// <remarks><paramref name="size"/> is not used beyond preferring cover_image over thumb.</remarks>
        public static async Task<string?> GetAlbumCoverAsync(string artist, string album, int size)
        {
            // HasToken is checked last, so blank input never triggers the missing-token log.
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album) || !HasToken()) return null;
            try
            {
                // Each argument string starts with "&" because SearchAsync appends it to a URL
                // that already has a query.
                using var doc = await SearchAsync("&artist=" + Uri.EscapeDataString(artist) + "&release_title=" + Uri.EscapeDataString(album));
                foreach (var it in Results(doc))
                {
                    // The split gives the release's artist and album for the identity checks.
                    var (resArtist, resAlbum) = SplitTitle(Str(it, "title"));
                    // Cover returns null when both image fields are blank or point to spacer.gif,
                    // and then the result is skipped.
                    var cover = Cover(it);
                    if (ArtistMetadata.AreSameIdentity(artist, resArtist)
                        && MetadataCandidatePolicy.CanMergeReleaseFields(album, resAlbum)
                        && cover != null)
                        return cover;
                }
            }
            catch (Exception ex) { CoreLog.Warning("[Discogs] Album cover lookup failed", ex); }
            return null;
        }

        public static async Task<MbEnrichmentResult> GetMetadataAsync(string artist, string title, string? album, int coverSize)
        {
            var res = new MbEnrichmentResult { Found = false, Source = SourceName };
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title) || !HasToken()) return res;
            var queryKey = $"{artist}|{title}|{album}";
            if (!MetadataSourcePolicy.TryEnter(SourceName, queryKey, out _)) return res;
            try
            {
                // The release_title filter is added only when the caller's album is not missing,
                // so a lookup without an album searches every release carrying the track.
                var args = "&artist=" + Uri.EscapeDataString(artist) + "&track=" + Uri.EscapeDataString(title)
                    + (MetadataMergePolicy.IsMissingAlbum(album) ? "" : "&release_title=" + Uri.EscapeDataString(album!));
                using var doc = await SearchAsync(args);
                foreach (var it in Results(doc))
                {
                    // Release results carry no track title: the server-side "track" filter is the title match.
                    var (resArtist, resAlbum) = SplitTitle(Str(it, "title"));
                    if (!ArtistMetadata.AreSameIdentity(artist, resArtist)
                        || !MetadataCandidatePolicy.CanMergeReleaseFields(album, resAlbum))
                        continue;

                    res.Found = true;
                    // The caller's title is echoed back because release results carry no track
                    // title.
                    res.Title = title;
                    res.Artist = resArtist;
                    res.Album = resAlbum;
                    // The year may arrive as a string or as a number; other kinds are ignored.
                    if (it.TryGetProperty("year", out var y) && y.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    {
                        // For a number, GetRawText gives its JSON text, so 1999 becomes "1999".
                        // Only four-character values are kept, so "" or "0" leave Year unset.
                        var year = y.ValueKind == JsonValueKind.String ? y.GetString() ?? "" : y.GetRawText();
                        if (year.Length == 4) res.Year = year;
                    }
                    // The first genre is used, otherwise the first style, otherwise "".
                    res.Genre = First(it, "genre") ?? First(it, "style") ?? "";
                    res.CoverUrl = Cover(it) ?? "";
                    CoreLog.Info($"[Discogs] Metadata found: Album='{res.Album}', Year='{res.Year}', Genre='{res.Genre}'");
                    MetadataSourcePolicy.RecordSuccess(SourceName, queryKey);
                    return res;
                }
                CoreLog.Info("[Discogs] No matching release");
            }
            catch (Exception ex) { MetadataSourcePolicy.RecordFailure(SourceName, queryKey, ex); CoreLog.Warning("[Discogs] Metadata lookup failed", ex); }
            return res;
        }

        private static bool HasToken()
        {
            if (!string.IsNullOrWhiteSpace(Token)) return true;
            // Interlocked.Exchange returns the previous value, so among concurrent callers only
            // the first one sees 0 and logs.
            if (Interlocked.Exchange(ref _missingTokenLogged, 1) == 0) CoreLog.Debug("[Discogs] No personal token configured; Discogs lookups are skipped");
            return false;
        }

        private static async Task<JsonDocument> SearchAsync(string args)
        {
            // Every search is restricted to releases and to ten results per page.
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.discogs.com/database/search?type=release&per_page=10" + args);
            // TryAddWithoutValidation stores the value without parsing it against the
            // Authorization header's scheme syntax.
            request.Headers.TryAddWithoutValidation("Authorization", "Discogs token=" + Token);
            using var response = await _client.SendAsync(request);
            // A non-success status throws HttpRequestException; the public methods catch it.
            response.EnsureSuccessStatusCode();
            // The caller disposes the returned document.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        }

        private static IEnumerable<JsonElement> Results(JsonDocument doc)
            => doc.RootElement.TryGetProperty("results", out var r) && r.ValueKind == JsonValueKind.Array ? r.EnumerateArray() : Enumerable.Empty<JsonElement>();

        // "Artist (2) - Album" -> ("Artist", "Album"); strips Discogs' disambiguation number and ANV asterisk.
        private static (string Artist, string Album) SplitTitle(string title)
        {
            // Splitting happens at the first " - ", so an album title that itself contains " - "
            // stays whole.
            var i = title.IndexOf(" - ", StringComparison.Ordinal);
            // Without a separator the artist is empty and the whole title is treated as the album.
            if (i < 0) return ("", title.Trim());
            // Every "(digits)" group and every asterisk in the artist part is removed, so "Artist
            // (2)* - Album" gives artist "Artist".
            var artist = Regex.Replace(title.Substring(0, i), @"\s*\(\d+\)|\*", "").Trim();
            return (artist, title.Substring(i + 3).Trim());
        }

        private static string? Cover(JsonElement e)
        {
            // cover_image is tried before thumb.
            foreach (var name in new[] { "cover_image", "thumb" })
            {
                var url = Str(e, name);
                if (!string.IsNullOrWhiteSpace(url) && !url.EndsWith("spacer.gif", StringComparison.OrdinalIgnoreCase)) return url;
            }
            return null;
        }

        /// <summary>
        /// First is null when the array is missing or empty, or when its first element is not a
        /// string.
        /// </summary>
        private static string? First(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0 && v[0].ValueKind == JsonValueKind.String ? v[0].GetString() : null;

        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }
}
