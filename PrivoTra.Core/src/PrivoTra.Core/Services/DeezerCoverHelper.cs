/*
 * Looks up album covers, track covers, artist pictures and track metadata through Deezer's keyless
 * search API. Each public method sends one fielded query, walks the reply's "data" array in
 * Deezer's order and returns the first entry whose artist, plus title or album, passes the shared
 * ArtistMetadata and MetadataCandidatePolicy checks and whose image is not a placeholder. Metadata
 * lookups are also gated by MetadataSourcePolicy under a per-query key, and on a match they make a
 * second request by track id for contributors, positions and year. GetJsonAsync turns Deezer's
 * in-body error objects into HttpRequestException, so every caller's catch block handles them like
 * network failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>Deezer public search API (no key needed) for covers, artist pictures and track metadata.</summary>
    public static class DeezerCoverHelper
    {
        private const string SourceName = "Deezer";
        /// <summary>
        /// One static client serves every request; its headers and timeout are set once in the
        /// static constructor.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        static DeezerCoverHelper()
        {
            // Both settings share one try, so if the header parse throws, the timeout line never
            // runs and HttpClient's default of 100 seconds stays in force.
            try { _client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)"); _client.Timeout = TimeSpan.FromSeconds(5); } catch (Exception ex) { CoreLog.Warning("[Deezer] Failed to initialize HttpClient headers", ex); }
        }

        /// <summary>True for empty URLs and Deezer's generic images (empty md5 segment, e.g. ".../images/cover//...").</summary>
        public static bool IsPlaceholderUrl(string? url)
            => string.IsNullOrWhiteSpace(url)
               || url.Contains("/images/cover//", StringComparison.OrdinalIgnoreCase)
               || url.Contains("/images/artist//", StringComparison.OrdinalIgnoreCase);

        public static async Task<string?> GetAlbumCoverAsync(string artist, string album)
        {
            // Blank input returns null before any request is made.
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album)) return null;
            try
            {
                // Quote turns double quotes into spaces so a value cannot close its quoted field
                // early; for example, say "hi" becomes say  hi. The whole query is then escaped as
                // one data string.
                using var doc = await GetJsonAsync("search/album?q=" + Uri.EscapeDataString($"artist:\"{Quote(artist)}\" album:\"{Quote(album)}\""));
                foreach (var it in Data(doc))
                {
                    var cover = Str(it, "cover_xl");
                    // Because the album argument is non-blank here, CanMergeReleaseFields requires
                    // the result's album to be present and to match after sanitizing. A result
                    // with the right artist on another album is skipped.
                    if (ArtistMetadata.AreSameIdentity(artist, Nested(it, "artist", "name"))
                        && MetadataCandidatePolicy.CanMergeReleaseFields(album, Str(it, "title"))
                        && !IsPlaceholderUrl(cover))
                        return cover;
                }
            }
            catch (Exception ex) { CoreLog.Warning("[Deezer] Album cover lookup failed", ex); }
            return null;
        }

        public static async Task<string?> GetTrackCoverAsync(string artist, string title)
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title)) return null;
            try
            {
                using var doc = await GetJsonAsync(TrackSearchPath(artist, title));
                foreach (var it in Data(doc))
                {
                    // A track's cover is the cover_xl of the album object nested in the track
                    // result.
                    var cover = Nested(it, "album", "cover_xl");
                    if (ArtistMetadata.AreSameIdentity(artist, Nested(it, "artist", "name"))
                        && ArtistMetadata.AreCompatibleTrackTitles(title, Str(it, "title"))
                        && !IsPlaceholderUrl(cover))
                        return cover;
                }
            }
            catch (Exception ex) { CoreLog.Warning("[Deezer] Track cover lookup failed", ex); }
            return null;
        }

        public static async Task<string?> GetArtistPictureAsync(string artist)
        {
            if (string.IsNullOrWhiteSpace(artist)) return null;
            try
            {
                // The artist search is free text rather than fielded, so the identity check below
                // does all the filtering.
                using var doc = await GetJsonAsync("search/artist?q=" + Uri.EscapeDataString(artist));
                foreach (var it in Data(doc))
                {
                    var picture = Str(it, "picture_xl");
                    if (ArtistMetadata.AreSameIdentity(artist, Str(it, "name")) && !IsPlaceholderUrl(picture))
                        return picture;
                }
            }
            catch (Exception ex) { CoreLog.Warning("[Deezer] Artist picture lookup failed", ex); }
            return null;
        }

        public static async Task<MbEnrichmentResult> GetTrackMetadataAsync(string artist, string title, string? album = null)
        {
            // The result is returned on every path; Found stays false for blank input, a blocked
            // source, no match or an error.
            var res = new MbEnrichmentResult { Found = false, Source = SourceName };
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title)) return res;
            // An interpolated null album adds nothing, so artist A, title T and no album give the
            // key "A|T|".
            var queryKey = $"{artist}|{title}|{album}";
            // A refusal returns before any request and records neither success nor failure.
            if (!MetadataSourcePolicy.TryEnter(SourceName, queryKey, out _)) return res;
            try
            {
                using var doc = await GetJsonAsync(TrackSearchPath(artist, title));
                foreach (var it in Data(doc))
                {
                    var resArtist = Nested(it, "artist", "name");
                    var resTitle = Str(it, "title");
                    var resAlbum = Nested(it, "album", "title");
                    // When the caller's album counts as missing under
                    // MetadataMergePolicy.IsMissingAlbum, CanMergeReleaseFields accepts any result
                    // album, so only artist and title decide.
                    if (!ArtistMetadata.AreSameIdentity(artist, resArtist)
                        || !ArtistMetadata.AreCompatibleTrackTitles(title, resTitle)
                        || !MetadataCandidatePolicy.CanMergeReleaseFields(album, resAlbum))
                        continue;

                    res.Found = true;
                    res.Title = resTitle;
                    res.Artist = resArtist;
                    res.Album = resAlbum;
                    // This is a one-name list until FillTrackDetailsAsync replaces it with the
                    // contributor list.
                    res.Artists = new[] { resArtist };
                    var cover = Nested(it, "album", "cover_xl");
                    if (!IsPlaceholderUrl(cover)) res.CoverUrl = cover;
                    // The details request needs a numeric id; without one, the search fields alone
                    // are returned.
                    if (it.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
                        await FillTrackDetailsAsync(res, id.GetInt64());
                    CoreLog.Info($"[Deezer] Metadata found: Album='{res.Album}', Year='{res.Year}', Artists='{string.Join("; ", res.Artists)}'");
                    // Success is recorded only for a match. The no-match path below records
                    // nothing with the policy.
                    MetadataSourcePolicy.RecordSuccess(SourceName, queryKey);
                    return res;
                }
                CoreLog.Info("[Deezer] No matching track in search results");
            }
            catch (Exception ex) { MetadataSourcePolicy.RecordFailure(SourceName, queryKey, ex); CoreLog.Warning("[Deezer] Metadata lookup failed", ex); }
            return res;
        }

        // One extra request for contributors, track/disc position and release date; failure keeps the search result.
        private static async Task FillTrackDetailsAsync(MbEnrichmentResult res, long trackId)
        {
            // Any failure here is logged at debug level only, and res keeps the fields the search
            // already set.
            try
            {
                using var doc = await GetJsonAsync("track/" + trackId);
                var t = doc.RootElement;
                var contributors = t.TryGetProperty("contributors", out var c) && c.ValueKind == JsonValueKind.Array
                    ? ArtistMetadata.Normalize(c.EnumerateArray().Select(x => Str(x, "name")))
                    : Array.Empty<string>();
                // An empty or absent contributors array leaves the search artist in place.
                if (contributors.Length > 0) res.Artists = contributors;
                // PositiveInt gives null for missing, non-numeric, fractional, out-of-range, zero
                // or negative values, and that null is assigned as is.
                res.TrackNumber = PositiveInt(t, "track_position");
                res.DiscNumber = PositiveInt(t, "disk_number");
                var date = Str(t, "release_date");
                // A track date shorter than four characters or starting with "0000" falls back to
                // the album's release_date. For example, "0000-00-00" is replaced, while
                // "2001-05-14" is kept.
                if (date.Length < 4 || date.StartsWith("0000")) date = Nested(t, "album", "release_date");
                // The test repeats because the album date may be empty or zeroed as well, in which
                // case Year stays unset. Otherwise the first four characters become the year, so
                // "2001-05-14" gives "2001".
                if (date.Length >= 4 && !date.StartsWith("0000")) res.Year = date.Substring(0, 4);
            }
            catch (Exception ex) { CoreLog.Debug($"[Deezer] Track details unavailable for id {trackId}", ex); }
        }

        private static async Task<JsonDocument> GetJsonAsync(string path)
        {
            // GetStringAsync throws HttpRequestException on a non-success HTTP status, so only
            // 200-style bodies reach the error check.
            var doc = JsonDocument.Parse(await _client.GetStringAsync("https://api.deezer.com/" + path));
            // When there is no error, the caller owns the returned document and disposes it with
            // its using declaration.
            if (!doc.RootElement.TryGetProperty("error", out var error)) return doc;
            // Deezer reports quota/API errors with HTTP 200; code 4 is "Quota limit exceeded".
            var code = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out var cd) && cd.ValueKind == JsonValueKind.Number ? cd.GetInt32() : 0;
            // The caller never receives this document, so it is released here before the throw.
            doc.Dispose();
            // Only code 4 carries a status code (429). All other Deezer error codes produce an
            // exception with a null StatusCode.
            throw new HttpRequestException($"Deezer API error {code}", null, code == 4 ? HttpStatusCode.TooManyRequests : null);
        }

        private static string TrackSearchPath(string artist, string title)
            => "search/track?q=" + Uri.EscapeDataString($"artist:\"{Quote(artist)}\" track:\"{Quote(title)}\"");

        /// <summary>
        /// Quote is also applied to the title in TrackSearchPath.
        /// </summary>
        private static string Quote(string s) => s.Replace("\"", " ").Trim();

        /// <summary>
        /// A reply without a "data" array gives an empty sequence, so the lookup loops fall through
        /// to their no-match return.
        /// </summary>
        private static IEnumerable<JsonElement> Data(JsonDocument doc)
            => doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array
                ? d.EnumerateArray() : Enumerable.Empty<JsonElement>();

        /// <summary>
        /// Str never returns null. A non-object element, a missing key or a non-string value all
        /// give "".
        /// </summary>
        private static string Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        private static string Nested(JsonElement e, string obj, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(obj, out var o) ? Str(o, name) : "";

        /// <summary>
        /// The Number kind check comes before TryGetInt32 because TryGetInt32 throws on a
        /// non-number element.
        /// </summary>
        private static int? PositiveInt(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n > 0 ? n : null;
    }
}
