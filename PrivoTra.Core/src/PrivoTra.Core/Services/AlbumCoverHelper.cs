/*
 * Finds album-art URLs and track metadata by querying the iTunes Search API first, then falling
 * back through the Deezer, Last.fm and Discogs helpers, and returns the first non-empty hit, or
 * null or a not-found result. Every iTunes request passes through one throttle. It spaces request
 * starts at least 3.2 seconds apart and pauses all iTunes traffic for two minutes after a 403,
 * using static fields shared by every caller. Search terms and iTunes results are compared as
 * lowercase letter-and-digit keys, after stripping brackets, featuring credits, version words and
 * accents. GetCoverUrlSmartAsync runs the whole provider chain with the original title and, if
 * that fails, again with a sanitized title.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoTra
{
    public static class AlbumCoverHelper
    {
        /// <summary>
        /// Static field initializers run before this body, so _client already exists here, and the
        /// body runs before any request is sent, which HttpClient requires before Timeout can be
        /// set. A failure is only logged, leaving the client with its default headers and timeout.
        /// </summary>
        static AlbumCoverHelper()
        {
            try { _client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoTra/1.0 (Windows)"); _client.Timeout = TimeSpan.FromSeconds(5); } catch (Exception ex) { CoreLog.Warning("[iTunes] Failed to initialize HttpClient headers", ex); }
        }

        /// <summary>
        /// Shared by every iTunes call in this class, so the user agent and the 5-second timeout
        /// apply to all of them.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// Single-slot gate that serializes only the scheduling of iTunes requests (backoff check,
        /// wait, slot reservation), not the HTTP calls themselves.
        /// </summary>
        private static readonly SemaphoreSlim _itunesRequestGate = new(1, 1);

        private const int ItunesMinRequestIntervalMs = 3200;
        private const int ItunesForbiddenBackoffSeconds = 120;
        /// <summary>
        /// Both times are UTC; MinValue means the first call neither waits nor sees a backoff.
        /// </summary>
        private static DateTime _nextItunesRequestUtc = DateTime.MinValue;
        private static DateTime _itunesBackoffUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Returns the response body, or null when a backoff is active, on a 403, or on any other
        /// HttpRequestException. Other exceptions propagate to the caller, such as the
        /// TaskCanceledException raised when the 5-second client timeout expires.
        /// </summary>
        private static async Task<string?> TryGetItunesStringAsync(string requestUrl, string operation)
        {
            await _itunesRequestGate.WaitAsync();
            try
            {
                var now = DateTime.UtcNow;
                // During a backoff the call returns at once without waiting or reserving a slot.
                // Remaining time is rounded up, so 30.2 s remaining is logged as 31s.
                if (now < _itunesBackoffUntilUtc)
                {
                    var waitSeconds = (int)Math.Ceiling((_itunesBackoffUntilUtc - now).TotalSeconds);
                    CoreLog.Info($"[iTunes] Skipped {operation}: 403 backoff active ({waitSeconds}s remaining)");
                    return null;
                }

                // Example: the first call at t=0 does not wait and reserves t=3.2s; a call
                // arriving at t=1s waits 2.2 s and then reserves t≈5.4s.
                if (_nextItunesRequestUtc > now)
                {
                    // The delay happens while the gate is held, so queued callers take their turns
                    // one after another instead of all waking at the same slot.
                    await Task.Delay(_nextItunesRequestUtc - now);
                }

                // The slot is measured from the time after the delay, so starts stay at least 3200
                // ms apart even if a delay overran.
                _nextItunesRequestUtc = DateTime.UtcNow.AddMilliseconds(ItunesMinRequestIntervalMs);
            }
            finally
            {
                // Released before the HTTP call so a slow response does not hold up scheduling.
                // Requests can therefore overlap while in flight, but their start times remain
                // spaced.
                _itunesRequestGate.Release();
            }

            try
            {
                return await _client.GetStringAsync(requestUrl);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                // Any 403, from any operation, pauses every later iTunes cover and metadata query
                // for 120 s once they reach the check above. Calls already past that check still
                // go out.
                _itunesBackoffUntilUtc = DateTime.UtcNow.AddSeconds(ItunesForbiddenBackoffSeconds);
                CoreLog.Warning($"[iTunes] {operation} returned 403 Forbidden; backing off {ItunesForbiddenBackoffSeconds}s", ex);
                return null;
            }
            catch (HttpRequestException ex)
            {
                // Other HTTP failures, such as network errors or non-success statuses other than
                // 403, return null without any backoff; the next call only waits the normal
                // interval.
                CoreLog.Warning($"[iTunes] {operation} request failed: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Applied to the caller's artist, title and album before keying. Example: "Café (feat. X)
        /// [Remix]" loses both bracket groups and the accent, giving "Cafe".
        /// </summary>
        private static string Normalize(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // remove parentheses/brackets/braces e.g. (feat...), ("Remix"), [..], {..}
            s = Regex.Replace(s, @"\s*\(.*?\)", "");
            s = Regex.Replace(s, @"\s*\[.*?\]", "");
            s = Regex.Replace(s, @"\s*\{.*?\}", "");
            // remove feat./ft./featuring/with
            s = Regex.Replace(s, @"\b(feat\.|featuring|ft\.|with)\b", "", RegexOptions.IgnoreCase);
            // remove common suffix words
            s = Regex.Replace(s, @"\b(remix|mix|version|edit)\b", "", RegexOptions.IgnoreCase);
            // Joins "Part - Part" strings with a single space so the key built later contains both
            // parts.
            s = s.Replace(" - ", " ");
            // remove diacritics (accents) to improve matching with APIs
            s = RemoveDiacritics(s);
            // trim surrounding whitespace
            return s.Trim();
        }

        /// <summary>
        /// Returns null or empty input unchanged. Example: "Beyoncé" decomposes into "e" plus a
        /// combining accent, the accent is dropped, and the result is "Beyonce".
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // FormD splits precomposed letters into a base letter plus combining marks, which the
            // loop can then filter out.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            // Recomposes whatever remains so that characters which are not accents keep their
            // usual composed form.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        // Strip bracketed suffixes/keywords and unicode brackets used in titles
        public static string SanitizeTitleForCover(string? s)
        {
            // Used for the second lookup pass. Bracket groups are replaced with a space rather
            // than removed so the words on either side don't fuse; runs of spaces are collapsed at
            // the end.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var x = s;

            // Remove bracketed content: (...), [...], {...}, （...）【...】 《...》「...」『...』
            x = Regex.Replace(x, @"\s*\(.*?\)\s*", " ");
            // The full-width and CJK bracket pairs below are handled the same way as ASCII
            // brackets, non-greedily, so "A (x) B (y)" becomes "A B".
            x = Regex.Replace(x, @"\s*\[.*?\]\s*", " ");
            x = Regex.Replace(x, @"\s*\{.*?\}\s*", " ");
            x = Regex.Replace(x, @"\s*（.*?）\s*", " ");
            x = Regex.Replace(x, @"\s*【.*?】\s*", " ");
            x = Regex.Replace(x, @"\s*《.*?》\s*", " ");
            x = Regex.Replace(x, @"\s*「.*?」\s*", " ");
            x = Regex.Replace(x, @"\s*『.*?』\s*", " ");

            // Remove common suffix/keywords
            string[] keywords = new[]
            {
                "live","feat","featuring","ft","remix","remixed","mix","mixed","edit","radio edit","acoustic","demo",
                "remaster","remastered","deluxe","bonus","extended","club mix","version","slowed","reverb","sped","sped up","nightcore","bootleg","rework","vip"
            };
            // Each keyword is removed only as a whole word, case-insensitively, in array order.
            // Regex.Escape makes multi-word entries match literally, space included. Example:
            // "Song Acoustic Demo" becomes "Song".
            foreach (var kw in keywords)
            {
                var pattern = @"\b" + Regex.Escape(kw) + @"\b";
                x = Regex.Replace(x, pattern, " ", RegexOptions.IgnoreCase);
            }

            // Replace separators with space
            x = x.Replace("—", " ").Replace("–", " ").Replace("-", " ");
            // Remove inner colon segments like "Name：Sub" -> keep main title
            x = x.Replace(":", " ").Replace("：", " ");
            
            // Remove diacritics for better matching
            x = RemoveDiacritics(x);

            // Collapse spaces
            x = Regex.Replace(x, @"\s{2,}", " ").Trim();
            return x;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so punctuation and spacing
        /// differences vanish. For example, "AC/DC" and "Ac Dc" both become "acdc".
        /// </summary>
        private static string Keyify(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries, in order: iTunes by track, iTunes by album, Deezer album, Deezer track, Deezer
        /// artist picture (only if allowed), Last.fm album, Last.fm track, then Discogs album.
        /// Returns the first non-empty URL. Each provider group has its own try, so an exception in
        /// one group is logged and lookup moves on to the next group, skipping the rest of the
        /// failing group.
        /// </summary>
        private static async Task<string?> QueryCoverAsync(string artist, string album, string title, int size, string? country, bool allowArtistFallback)
        {
            // 1) Try iTunes track search (artist + title) with fuzzy contains on normalized text
            if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title))
            {
                var term = Uri.EscapeDataString(artist + " " + title);
                // Only the first 10 matches are examined. A null or empty country omits the
                // parameter entirely.
                var url = "https://itunes.apple.com/search?term=" + term + "&media=music&entity=song&limit=10" + (string.IsNullOrEmpty(country) ? "" : "&country=" + country);
                try
                {
                    var s = await TryGetItunesStringAsync(url, "track cover query");
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        using var doc = JsonDocument.Parse(s);
                        if (doc.RootElement.TryGetProperty("results", out var results))
                        {
                            // The caller's values are normalized and then keyed, but the results
                            // below are only keyed, so bracketed decorations in a result stay in
                            // its key.
                            var artistKey = AlbumCoverHelper.Keyify(AlbumCoverHelper.Normalize(artist));
                            var titleKey = AlbumCoverHelper.Keyify(AlbumCoverHelper.Normalize(title));
                            foreach (var it in results.EnumerateArray())
                            {
                                var resArtist = it.TryGetProperty("artistName", out var ra) ? ra.GetString() ?? string.Empty : string.Empty;
                                var resTitle = it.TryGetProperty("trackName", out var rt) ? rt.GetString() ?? string.Empty : string.Empty;
                                // Normalized contains: compare keyified strings to allow variants like "Name：Sub" -> "Name"
                                var resArtistKey = AlbumCoverHelper.Keyify(resArtist);
                                var resTitleKey = AlbumCoverHelper.Keyify(resTitle);
                                // The artist match is one-way: the result's artist key must
                                // contain the caller's key. An empty caller key, for example from
                                // an artist made only of bracketed text, is contained in every
                                // string and matches any result.
                                var artistMatch = resArtistKey.Contains(artistKey);
                                // The title match is two-way, so either side may carry extra
                                // words. Example: "Song" against "Song (Remastered)" compares
                                // "song" with "songremastered" and matches.
                                var titleMatch = resTitleKey.Contains(titleKey) || titleKey.Contains(resTitleKey);
                                if (artistMatch && titleMatch)
                                {
                                    var art = it.TryGetProperty("artworkUrl100", out var a) ? a.GetString() : null;
                                    if (!string.IsNullOrEmpty(art))
                                    {
                                        // Example: with size 600, ".../100x100bb.jpg" becomes
                                        // ".../600x600bb.jpg". If the URL lacks that token, it is
                                        // returned unchanged.
                                        var artUrl = art.Replace("100x100bb", $"{size}x{size}bb");
                                        CoreLog.Info("Cover hit from iTunes(track): " + artUrl);
                                        return artUrl;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { CoreLog.Warning("iTunes track cover parse failed", ex); }
            }
            
            // 2) Try iTunes album+artist search with normalized contains matching
            if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(album))
            {
                var term = Uri.EscapeDataString(artist + " " + album);
                var url = "https://itunes.apple.com/search?term=" + term + "&media=music&entity=album&limit=10" + (string.IsNullOrEmpty(country) ? "" : "&country=" + country);
                try
                {
                    var s = await TryGetItunesStringAsync(url, "album cover query");
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        using var doc = JsonDocument.Parse(s);
                        if (doc.RootElement.TryGetProperty("results", out var results))
                        {
                            var artistKey = AlbumCoverHelper.Keyify(AlbumCoverHelper.Normalize(artist));
                            var albumKey = AlbumCoverHelper.Keyify(AlbumCoverHelper.Normalize(album));
                            foreach (var it in results.EnumerateArray())
                            {
                                var resArtist = it.TryGetProperty("artistName", out var ra) ? ra.GetString() ?? string.Empty : string.Empty;
                                var resAlbum = it.TryGetProperty("collectionName", out var ra2) ? ra2.GetString() ?? string.Empty : string.Empty;
                                var resArtistKey = AlbumCoverHelper.Keyify(resArtist);
                                var resAlbumKey = AlbumCoverHelper.Keyify(resAlbum);
                                var artistMatch = resArtistKey.Contains(artistKey);
                                // Same two-way rule as the title match, applied to collectionName,
                                // so "Album" matches "Album (Deluxe Edition)".
                                var albumMatch = resAlbumKey.Contains(albumKey) || albumKey.Contains(resAlbumKey);
                                if (artistMatch && albumMatch)
                                {
                                    var art = it.TryGetProperty("artworkUrl100", out var a) ? a.GetString() : null;
                                    if (!string.IsNullOrEmpty(art))
                                    {
                                        var artUrl = art.Replace("100x100bb", $"{size}x{size}bb");
                                        CoreLog.Info("Cover hit from iTunes(album): " + artUrl);
                                        return artUrl;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { CoreLog.Warning("iTunes album cover parse failed", ex); }
            }
            // 3) Deezer album fallback
            try
            {
                // The three Deezer steps share one try, so an exception in the album step also
                // skips the track and artist steps.
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(album))
                {
                    var dz = await DeezerCoverHelper.GetAlbumCoverAsync(artist, album);
                    if (!string.IsNullOrEmpty(dz)) { CoreLog.Info("Cover hit from Deezer(album): " + dz); return dz; }
                }
                // 4) Deezer track fallback
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title))
                {
                    var dzt = await DeezerCoverHelper.GetTrackCoverAsync(artist, title);
                    if (!string.IsNullOrEmpty(dzt)) { CoreLog.Info("Cover hit from Deezer(track): " + dzt); return dzt; }
                }
                // 4.5) Deezer artist image fallback
                if (!string.IsNullOrEmpty(artist) && allowArtistFallback)
                {
                    var dza = await DeezerCoverHelper.GetArtistPictureAsync(artist);
                    if (!string.IsNullOrEmpty(dza)) { CoreLog.Info("Cover hit from Deezer(artist): " + dza); return dza; }
                }
                else if (!allowArtistFallback)
                {
                    CoreLog.Info("[Cover] Skipping Deezer artist image fallback for strict cover refresh");
                }
            }
            catch (Exception ex) { CoreLog.Error("Deezer cover lookup failed", ex); }

            // 5) Last.fm album fallback
            try
            {
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(album))
                {
                    // Last.fm and Discogs receive the requested size; the Deezer URLs come back in
                    // whatever size that helper returns.
                    var lf = await LastFmCoverHelper.GetAlbumCoverAsync(artist, album, size);
                    if (!string.IsNullOrEmpty(lf)) { CoreLog.Info("Cover hit from Last.fm(album): " + lf); return lf; }
                }
                // 6) Last.fm track fallback
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title))
                {
                    var lft = await LastFmCoverHelper.GetTrackCoverAsync(artist, title, size);
                    if (!string.IsNullOrEmpty(lft)) { CoreLog.Info("Cover hit from Last.fm(track): " + lft); return lft; }
                }
            }
            catch (Exception ex) { CoreLog.Error("Last.fm cover lookup failed", ex); }

            // 7) Discogs fallback
            try
            {
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(album))
                {
                    var dg = await DiscogsCoverHelper.GetAlbumCoverAsync(artist, album, size);
                    if (!string.IsNullOrEmpty(dg)) { CoreLog.Info("Cover hit from Discogs(album): " + dg); return dg; }
                }
            }
            catch (Exception ex) { CoreLog.Error("Discogs cover lookup failed", ex); }

            // Reached only after every applicable step has missed or failed.
            return null;
        }

        /// <summary>
        /// Example: the title "Song (Live)" first goes through the whole chain unchanged; if
        /// nothing is found, it is retried as "Song".
        /// </summary>
        public static async Task<string?> GetCoverUrlSmartAsync(string artist, string album, string title, int size = 600, string? country = null, bool allowArtistFallback = true)
        {
            CoreLog.Debug($"Cover try#1 (orig): artist='{artist}', album='{album}', title='{title}'");
            var url = await QueryCoverAsync(artist, album, title, size, country, allowArtistFallback);
            if (!string.IsNullOrEmpty(url)) return url;

            var clean = SanitizeTitleForCover(title);
            // The second pass runs only if sanitizing changed more than letter case. It reruns the
            // entire chain, including the album-only steps with the same album, so each of its
            // iTunes requests again waits for a throttle slot.
            if (!string.IsNullOrWhiteSpace(clean) && !clean.Equals(title, StringComparison.OrdinalIgnoreCase))
            {
                CoreLog.Debug($"Cover try#2 (sanitized): artist='{artist}', title='{clean}'");
                url = await QueryCoverAsync(artist, album, clean, size, country, allowArtistFallback);
                if (!string.IsNullOrEmpty(url)) return url;
            }
            return null;
        }

        /// <summary>
        /// Unlike QueryCoverAsync, this asks for a single album result without the music media
        /// filter and takes it without any name matching.
        /// </summary>
        public static async Task<string?> GetAlbumCoverUrlAsync(string artist, string album, int size = 600, string? country = null)
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album)) return null;
            // iTunes Search API
            var term = Uri.EscapeDataString(artist + " " + album);
            var url = "https://itunes.apple.com/search?term=" + term + "&entity=album&limit=1" + (string.IsNullOrEmpty(country) ? "" : "&country=" + country);
            string? s;
            try
            {
                s = await TryGetItunesStringAsync(url, "album cover url query");
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(s))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                // Malformed JSON, a missing results array or a non-integer count throws here, and
                // the catch below turns that into null.
                if (root.TryGetProperty("resultCount", out var rc) && rc.GetInt32() > 0)
                {
                    var first = root.GetProperty("results")[0];
                    // prefer artworkUrl100, fallback to higher res if present
                    if (first.TryGetProperty("artworkUrl100", out var art))
                    {
                        var artUrl = art.GetString();
                        if (string.IsNullOrEmpty(artUrl)) return null;
                        // transform to requested size
                        return artUrl.Replace("100x100bb", $"{size}x{size}bb");
                    }
                }
            }
            catch (Exception) { /* ignore */ }
            return null;
        }

        /// <summary>
        /// Enrich metadata from iTunes API (album, year, genre, track number, disc number, cover).
        /// </summary>
        public static async Task<MbEnrichmentResult> GetMetadataAsync(string artist, string title, string? album = null, int coverSize = 500)
        {
            var res = new MbEnrichmentResult { Found = false, Source = "iTunes" };
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
            {
                CoreLog.Info($"[iTunes] Skipped: artist='{artist}', title='{title}' (empty)");
                return res;
            }
            
            CoreLog.Info($"[iTunes] Searching: artist='{artist}', title='{title}', album='{album}'");
            // A null album is interpolated as empty text, so the key becomes "artist|title|".
            string iTunesQueryKey = $"{artist}|{title}|{album}";
            // MetadataSourcePolicy decides whether iTunes is queried for this key at all; when it
            // refuses, the method goes straight to the fallbacks. The whitespace checks repeat the
            // earlier guard.
            if (MetadataSourcePolicy.TryEnter("iTunes", iTunesQueryKey, out _)
                && !string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title))
            {
                var term = Uri.EscapeDataString(artist + " " + title);
                var url = "https://itunes.apple.com/search?term=" + term + "&media=music&entity=song&limit=10";
                try
                {
                    var s = await TryGetItunesStringAsync(url, "metadata query");
                    if (string.IsNullOrWhiteSpace(s))
                    {
                        CoreLog.Info("[iTunes] Metadata query skipped or unavailable");
                    }
                    else
                    {
                        using var doc = JsonDocument.Parse(s);
                        if (doc.RootElement.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
                        {
                            CoreLog.Info($"[iTunes] Got {results.GetArrayLength()} results, matching...");
                            // 只信任高置信候选，不再因为上游第一条结果存在就覆盖用户原始 metadata。
                            foreach (var it in results.EnumerateArray())
                            {
                                var resArtist = it.TryGetProperty("artistName", out var ra) ? ra.GetString() ?? string.Empty : string.Empty;
                                var resTitle = it.TryGetProperty("trackName", out var rt) ? rt.GetString() ?? string.Empty : string.Empty;
                                var resAlbum = it.TryGetProperty("collectionName", out var ral) ? ral.GetString() ?? string.Empty : string.Empty;
                                // Each result must pass all three checks. The first one that does
                                // wins, and the rest of the list is ignored.
                                if (ArtistMetadata.AreSameIdentity(artist, resArtist)
                                    && ArtistMetadata.AreCompatibleTrackTitles(title, resTitle)
                                    && MetadataCandidatePolicy.CanMergeReleaseFields(album, resAlbum))
                                {
                                    res.Found = true;
                                    res.Artist = resArtist;
                                    res.Title = resTitle;
                                    res.Album = it.TryGetProperty("collectionName", out var rpa) ? rpa.GetString() ?? string.Empty : string.Empty;
                                    if (it.TryGetProperty("releaseDate", out var rd))
                                    {
                                        var d = rd.GetString() ?? "";
                                        // Keeps only the first four characters of the date, so
                                        // "2011-05-17T07:00:00Z" gives "2011"; a shorter string
                                        // gives an empty year.
                                        res.Year = d.Length >= 4 ? d.Substring(0, 4) : "";
                                    }
                                    res.Genre = it.TryGetProperty("primaryGenreName", out var rg) ? rg.GetString() ?? string.Empty : string.Empty;
                                    // GetInt32 throws for a number that is not an integer or does
                                    // not fit in Int32. That is caught and logged, and the field
                                    // keeps its default.
                                    if (it.TryGetProperty("trackNumber", out var rtn) && rtn.ValueKind == JsonValueKind.Number)
                                    {
                                        try { res.TrackNumber = rtn.GetInt32(); } catch(Exception ex){ CoreLog.Debug("[iTunes] Failed to parse track number", ex); }
                                    }
                                    if (it.TryGetProperty("discNumber", out var rdn) && rdn.ValueKind == JsonValueKind.Number)
                                    {
                                        try { res.DiscNumber = rdn.GetInt32(); } catch(Exception ex){ CoreLog.Debug("[iTunes] Failed to parse disc number", ex); }
                                    }
                                    var art = it.TryGetProperty("artworkUrl100", out var a) ? a.GetString() : null;
                                    if (!string.IsNullOrEmpty(art)) res.CoverUrl = art.Replace("100x100bb", $"{coverSize}x{coverSize}bb");
                                    CoreLog.Info($"[iTunes] Metadata found: Album='{res.Album}', Year='{res.Year}', Genre='{res.Genre}'");
                                    // Success is recorded only on a match. An empty response or a
                                    // list with no match records nothing; RecordFailure runs only
                                    // when an exception is thrown.
                                    MetadataSourcePolicy.RecordSuccess("iTunes", iTunesQueryKey);
                                    return res;
                                }
                            }
                            CoreLog.Info($"[iTunes] No matching track in {results.GetArrayLength()} results");
                        }
                        else
                        {
                            CoreLog.Info("[iTunes] No results returned");
                        }
                    }
                }
                catch (Exception ex) { MetadataSourcePolicy.RecordFailure("iTunes", iTunesQueryKey, ex); CoreLog.Warning("iTunes metadata parse failed", ex); }
            }

            // One try covers all three fallbacks, so an exception in Deezer also skips Last.fm and
            // Discogs.
            try
            {
                CoreLog.Info("[Deezer] Trying fallback...");
                // Set before any fallback runs, so a final not-found result reports Deezer as its
                // source. Fallback hits are returned as their own objects, not merged into res.
                res.Source = "Deezer";
                // Always true here, because empty artist or title already returned early.
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title))
                {
                    var dz = await DeezerCoverHelper.GetTrackMetadataAsync(artist, title, album);
                    if (dz.Found)
                    {
                        CoreLog.Info($"[Deezer] Found: Album='{dz.Album}', Year='{dz.Year}'");
                        return dz;
                    }
                    CoreLog.Info($"[Deezer] No match found");
                }
                CoreLog.Info("[Last.fm] Trying fallback...");
                var lf = await LastFmCoverHelper.GetMetadataAsync(artist, title, album, coverSize);
                if (lf.Found)
                {
                    CoreLog.Info($"[Last.fm] Found: Album='{lf.Album}', Genre='{lf.Genre}'");
                    return lf;
                }
                CoreLog.Info("[Discogs] Trying fallback...");
                var dg = await DiscogsCoverHelper.GetMetadataAsync(artist, title, album, coverSize);
                if (dg.Found)
                {
                    CoreLog.Info($"[Discogs] Found: Album='{dg.Album}', Year='{dg.Year}', Genre='{dg.Genre}'");
                    return dg;
                }
            }
            catch (Exception ex) { CoreLog.Error("iTunes/Deezer metadata enrichment failed", ex); }
            
            CoreLog.Info("[Cover] iTunes/Deezer both failed, will try MusicBrainz");
            // Found is still false here, and any fields res holds are defaults.
            return res;
        }
    }
}
