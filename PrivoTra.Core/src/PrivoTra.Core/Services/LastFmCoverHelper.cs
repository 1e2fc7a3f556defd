/*
 * Queries Last.fm's album.getinfo and track.getInfo methods, but only after ApiKey is set: HasKey
 * gates every public method and logs the missing key a single time. Each reply holds a single
 * album or track rather than a candidate list, so a mismatch in artist, title or album is a miss.
 * Images are chosen by PickImage from Last.fm's size-labelled list. GetJsonAsync turns error
 * replies into HttpRequestException, except "not found" (code 6), which comes back as a document
 * without the album or track property. Metadata lookups are gated by MetadataSourcePolicy and
 * record success or failure per query key.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>Last.fm web service (album.getinfo / track.getInfo); inactive until <see cref="ApiKey"/> is set.</summary>
    public static class LastFmCoverHelper
    {
        private const string SourceName = "Last.fm";
        /// <summary>
        /// Images whose URL contains this hash are skipped by PickImage.
        /// </summary>
        private const string PlaceholderImageHash = "2a96cbd8b46e442fc41c2b86b821562f"; // Last.fm's generic "star" image
        private static readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// This flag is 0 until the missing-key message has been logged and 1 afterwards, and
        /// nothing resets it.
        /// </summary>
        private static int _missingKeyLogged;

        static LastFmCoverHelper()
        {
            try { _client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)"); _client.Timeout = TimeSpan.FromSeconds(5); } catch (Exception ex) { CoreLog.Warning("[Last.fm] Failed to initialize HttpClient headers", ex); }
        }

        /// <summary>
        /// The key is read on every request and escaped into the URL; a whitespace-only key counts
        /// as missing.
        /// </summary>
        public static string ApiKey { get; set; } = string.Empty;

        public static async Task<string?> GetAlbumCoverAsync(string artist, string album, int size)
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album) || !HasKey()) return null;
            try
            {
                using var doc = await GetJsonAsync("album.getinfo", "&artist=" + Uri.EscapeDataString(artist) + "&album=" + Uri.EscapeDataString(album));
                // album.getinfo names the album with "name", and its "artist" is a plain string.
                if (doc.RootElement.TryGetProperty("album", out var a)
                    && ArtistMetadata.AreSameIdentity(artist, Str(a, "artist"))
                    && MetadataCandidatePolicy.CanMergeReleaseFields(album, Str(a, "name")))
                    return PickImage(a, size);
            }
            catch (Exception ex) { CoreLog.Warning("[Last.fm] Album cover lookup failed", ex); }
            return null;
        }

        public static async Task<string?> GetTrackCoverAsync(string artist, string title, int size)
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title) || !HasKey()) return null;
            try
            {
                using var doc = await GetJsonAsync("track.getInfo", "&artist=" + Uri.EscapeDataString(artist) + "&track=" + Uri.EscapeDataString(title));
                // track.getInfo nests the artist as an object with "name". A track without an
                // album object yields null even when artist and title match.
                if (doc.RootElement.TryGetProperty("track", out var t)
                    && ArtistMetadata.AreSameIdentity(artist, Nested(t, "artist", "name"))
                    && ArtistMetadata.AreCompatibleTrackTitles(title, Str(t, "name"))
                    && t.TryGetProperty("album", out var a))
                    return PickImage(a, size);
            }
            catch (Exception ex) { CoreLog.Warning("[Last.fm] Track cover lookup failed", ex); }
            return null;
        }

        public static async Task<MbEnrichmentResult> GetMetadataAsync(string artist, string title, string? album, int coverSize)
        {
            var res = new MbEnrichmentResult { Found = false, Source = SourceName };
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title) || !HasKey()) return res;
            var queryKey = $"{artist}|{title}|{album}";
            if (!MetadataSourcePolicy.TryEnter(SourceName, queryKey, out _)) return res;
            try
            {
                using var doc = await GetJsonAsync("track.getInfo", "&artist=" + Uri.EscapeDataString(artist) + "&track=" + Uri.EscapeDataString(title));
                if (doc.RootElement.TryGetProperty("track", out var t))
                {
                    var resArtist = Nested(t, "artist", "name");
                    var resTitle = Str(t, "name");
                    // Inside a track reply the album's name is under "title", unlike
                    // album.getinfo's "name".
                    var resAlbum = Nested(t, "album", "title");
                    if (ArtistMetadata.AreSameIdentity(artist, resArtist)
                        && ArtistMetadata.AreCompatibleTrackTitles(title, resTitle)
                        && MetadataCandidatePolicy.CanMergeReleaseFields(album, resAlbum))
                    {
                        res.Found = true;
                        res.Title = resTitle;
                        res.Artist = resArtist;
                        res.Album = resAlbum;
                        // The genre is the name of the first top tag; a missing or empty tag list
                        // leaves Genre unset.
                        if (t.TryGetProperty("toptags", out var tags) && tags.ValueKind == JsonValueKind.Object
                            && tags.TryGetProperty("tag", out var tagList) && tagList.ValueKind == JsonValueKind.Array && tagList.GetArrayLength() > 0)
                            res.Genre = Str(tagList[0], "name");
                        // CoverUrl becomes "" when the album object has no usable image.
                        if (t.TryGetProperty("album", out var a)) res.CoverUrl = PickImage(a, coverSize) ?? "";
                        CoreLog.Info($"[Last.fm] Metadata found: Album='{res.Album}', Genre='{res.Genre}'");
                        MetadataSourcePolicy.RecordSuccess(SourceName, queryKey);
                        return res;
                    }
                }
                // This line is also reached for code 6 "not found" replies, which have no "track"
                // property.
                CoreLog.Info("[Last.fm] No matching track");
            }
            catch (Exception ex) { MetadataSourcePolicy.RecordFailure(SourceName, queryKey, ex); CoreLog.Warning("[Last.fm] Metadata lookup failed", ex); }
            return res;
        }

        private static bool HasKey()
        {
            if (!string.IsNullOrWhiteSpace(ApiKey)) return true;
            if (Interlocked.Exchange(ref _missingKeyLogged, 1) == 0) CoreLog.Debug("[Last.fm] No API key configured; Last.fm lookups are skipped");
            return false;
        }

        private static async Task<JsonDocument> GetJsonAsync(string method, string args)
        {
            // The method name, key and format come first, and the caller's arguments, each
            // starting with "&", are appended.
            var url = "https://ws.audioscrobbler.com/2.0/?method=" + method + "&api_key=" + Uri.EscapeDataString(ApiKey) + "&format=json" + args;
            using var response = await _client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            // Error replies carry a JSON body ({"error":6,...}) even on non-2xx statuses.
            if (!response.IsSuccessStatusCode && !body.TrimStart().StartsWith('{')) response.EnsureSuccessStatusCode();
            var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("error", out var error)) return doc;
            // A non-numeric error value is treated as code 0.
            var code = error.ValueKind == JsonValueKind.Number ? error.GetInt32() : 0;
            if (code == 6) return doc; // "not found": no album/track property, callers treat as a miss
            doc.Dispose();
            // Code 29 maps to 429 and codes 11 and 16 to 503. Any other code carries the HTTP
            // status only when that status was non-2xx, and null otherwise.
            throw new HttpRequestException($"Last.fm API error {code}", null,
                code == 29 ? HttpStatusCode.TooManyRequests : code is 11 or 16 ? HttpStatusCode.ServiceUnavailable
                    : response.IsSuccessStatusCode ? null : response.StatusCode);
        }

        // Smallest image at least as large as requested, otherwise the largest available.
        private static string? PickImage(JsonElement owner, int size)
        {
            // A missing or non-array "image" property yields null.
            if (!owner.TryGetProperty("image", out var images) || images.ValueKind != JsonValueKind.Array) return null;
            string? best = null;
            // The value -1 is below every mapped size, so the first usable image always becomes
            // the initial best.
            var bestPx = -1;
            foreach (var img in images.EnumerateArray())
            {
                var url = Str(img, "#text");
                // Blank URLs and the placeholder image are never chosen.
                if (string.IsNullOrWhiteSpace(url) || url.Contains(PlaceholderImageHash, StringComparison.OrdinalIgnoreCase)) continue;
                // Unknown size labels count as 0 pixels.
                var px = Str(img, "size") switch { "small" => 34, "medium" => 64, "large" => 174, "extralarge" => 300, "mega" => 600, _ => 0 };
                // An image at least the requested size wins if the current best is too small or
                // larger than it; a smaller image wins only while the best is still too small and
                // it is bigger. With size 200 and the list small, medium, large, extralarge, mega:
                // 34, 64 and 174 each replace the best, 300 replaces 174, and 600 loses to 300, so
                // extralarge is returned.
                var better = best == null || (px >= size ? bestPx < size || px < bestPx : bestPx < size && px > bestPx);
                if (better) { best = url; bestPx = px; }
            }
            return best;
        }

        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        private static string Nested(JsonElement e, string obj, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(obj, out var o) ? Str(o, name) : "";
    }
}
