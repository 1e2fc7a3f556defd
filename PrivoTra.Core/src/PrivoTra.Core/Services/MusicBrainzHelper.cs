/*
 * Looks up track metadata on the MusicBrainz web service and builds Cover Art Archive image URLs.
 * EnrichAsync searches recordings, widening the search with a sanitized title and then a primary
 * artist when nothing comes back. It scores the candidates with SimilarityScore, fetches the
 * chosen recording's details, and then fetches its release for the release group, album artist and
 * track position. The two cover lookups search releases or release groups directly and pass the ID
 * to the URL builders. Every request goes through one shared HttpClient whose User-Agent
 * EnsureHeaders sets before the first call.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PrivoTra;

public static class MusicBrainzHelper
{
    /// <summary>
    /// 確保 _http 擁有含可聯絡 email 的 User-Agent（MusicBrainz 規範）。
    /// </summary>
    private static void EnsureHeaders()
    {
        try
        {
            // Only the first call adds the User-Agent, because the shared client keeps its default
            // headers. Later calls find it present and skip it. A parse failure is logged and
            // requests go out without the header.
            if (!_http.DefaultRequestHeaders.UserAgent.Any())
            {
                // Falls back to a fixed version string when the assembly carries no version.
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.1.0";
                _http.DefaultRequestHeaders.UserAgent.ParseAdd($"PrivoTra/{ver} (support@mailbox.example)");
            }
        }
        catch (Exception ex)
        {
            CoreLog.Warning("[MusicBrainz] Failed to set User-Agent header", ex);
        }
    }

    /// <summary>
    /// Shared by every method for the life of the process, so headers set once on it apply to all
    /// later requests.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient();

    /// <summary>
    /// Returns a result with Found false in these cases: a blank artist or title, a query key the
    /// source policy refuses, no recording or release surviving the match policies, or any request
    /// or parse that throws. Only a complete pass sets Found true and records success.
    /// </summary>
    public static async Task<MbEnrichmentResult> EnrichAsync(string? artist, string? title, string? album = null, int coverSize = 500)
    {
        var res = new MbEnrichmentResult { Found = false };
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title)) return res;
        EnsureHeaders();
        // The key joins the raw inputs before artist normalization, so TryEnter, RecordSuccess and
        // RecordFailure all see the same key. A null album leaves an empty last part, e.g.
        // "A|Song|".
        var queryKey = $"{artist}|{title}|{album}";
        if (!MetadataSourcePolicy.TryEnter("MusicBrainz", queryKey, out _)) return res;

        // origArtist and requestedTitle keep the caller's values for the match checks further
        // down. artist and title may be replaced by normalized or retry values.
        string origArtist = artist;
        string requestedTitle = title;
        artist = NormalizeArtistName(artist);
        if (!artist.Equals(origArtist, StringComparison.Ordinal))
            CoreLog.Debug($"MB normalized artist: '{origArtist}' → '{artist}'");

        try
        {
            // Title and artist go inside quoted phrases joined by AND, and the whole query is
            // escaped. limit=5 caps how many candidates get scored below.
            string query = Uri.EscapeDataString($"recording:\"{title}\" AND artist:\"{artist}\"");
            string mbUrl = $"https://musicbrainz.org/ws/2/recording?query={query}&fmt=json&limit=5";

            string resp = await _http.GetStringAsync(mbUrl);
            var root = JObject.Parse(resp);
            var recs = root["recordings"] as JArray;
            if (recs == null || recs.Count == 0)
            {
                // === 標題清理後重試 ===
                string origTitle = title;
                // The sanitized retry runs only when sanitizing changes the title other than by
                // letter case. A non-empty answer replaces both title and recs.
                string sanitized = AlbumCoverHelper.SanitizeTitleForCover(title);
                bool triedSanitized = false;
                if (!string.IsNullOrWhiteSpace(sanitized) &&
                    !sanitized.Equals(title, StringComparison.OrdinalIgnoreCase))
                {
                    triedSanitized = true;
                    CoreLog.Info($"MB no results, retry with sanitized title='{sanitized}' artist='{artist}'");
                    var query2 = Uri.EscapeDataString($"recording:\"{sanitized}\" AND artist:\"{artist}\"");
                    var mbUrl2 = $"https://musicbrainz.org/ws/2/recording?query={query2}&fmt=json&limit=5";
                    resp = await _http.GetStringAsync(mbUrl2);
                    root = JObject.Parse(resp);
                    if (root["recordings"] is JArray recs2 && recs2.Count > 0)
                    {
                        title = sanitized;
                        recs = recs2;
                    }
                }

                if (recs == null || recs.Count == 0)
                {
                    // === Artist 分割重試：逗號/feat/with 前取第一藝人 ===
                    var primarySplit = System.Text.RegularExpressions.Regex.Split(
                        artist, @"\s*(?:,|&|/|\sx\s|\sX\s|feat\.?|featuring|ft\.?|with)\s+",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Splits at a separator such as a comma, ampersand, slash, " x ", feat, ft,
                    // featuring or with followed by whitespace, and keeps the first non-blank
                    // part, e.g. "Alice feat. Bob" gives "Alice". With no separator the whole name
                    // comes back, equals artist, and this retry is skipped.
                    var primaryArtist = primarySplit.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p))?.Trim() ?? artist;
                    if (!string.IsNullOrWhiteSpace(primaryArtist) &&
                        !primaryArtist.Equals(artist, StringComparison.OrdinalIgnoreCase))
                    {
                        // Uses the sanitized title whenever that retry ran, even if it found
                        // nothing, otherwise the original title.
                        var titleForRetry = (triedSanitized && !string.IsNullOrWhiteSpace(sanitized)) ? sanitized : origTitle;
                        CoreLog.Info($"MB still no results, retry with primary artist='{primaryArtist}', title='{titleForRetry}'");
                        var query3 = Uri.EscapeDataString($"recording:\"{titleForRetry}\" AND artist:\"{primaryArtist}\"");
                        var mbUrl3 = $"https://musicbrainz.org/ws/2/recording?query={query3}&fmt=json&limit=5";
                        resp = await _http.GetStringAsync(mbUrl3);
                        root = JObject.Parse(resp);
                        if (root["recordings"] is JArray recs3 && recs3.Count > 0)
                        {
                            artist = primaryArtist;
                            title = titleForRetry;
                            recs = recs3;
                        }
                    }
                }

                // Reached with no recordings only after every applicable retry; the log says which
                // ones were tried.
                if (recs == null || recs.Count == 0)
                {
                    if (triedSanitized)
                        CoreLog.Info($"MB no results after sanitized and artist split. artist='{artist}', orig='{origTitle}'");
                    else
                        CoreLog.Info($"MB no results for artist='{artist}', title='{origTitle}'");
                    return res;
                }
            }

            // === 1. 選最佳 recording（智能匹配）===
            JObject? selected = null;
            // Starting at int.MinValue means the first compatible recording is always taken. Later
            // ones replace it only with a strictly higher score, so ties keep the earlier search
            // hit.
            int bestScore = int.MinValue;

            foreach (JObject rec in recs)
            {
                // Candidate artists come from the recording's artist credit. Both the title
                // compatibility check and the track policy must pass before scoring, and both
                // compare against the caller's original title and artist, not the retry values.
                var artistObj = rec["artist-credit"]?.Select(a => a["name"]?.ToString());
                var candidateArtists = ArtistMetadata.Normalize(artistObj);
                if (ArtistMetadata.AreCompatibleTrackTitles(requestedTitle, rec.Value<string>("title")) &&
                    MetadataCandidatePolicy.MatchesTrack(
                        requestedTitle,
                        origArtist,
                        rec.Value<string>("title"),
                        ArtistMetadata.ToDisplayText(candidateArtists),
                        candidateArtists))
                {
                        // The score adds the service's own match score, twice the title similarity
                        // against the searched title, and, when an album was given, three times
                        // the best release-title similarity. For example, 90 + 100*2 + 70*3 = 500.
                        int score = rec.Value<int?>("score") ?? 0;
                        score += SimilarityScore(rec.Value<string>("title"), title) * 2;
                        var recReleases = rec["releases"] as JArray;
                        if (!string.IsNullOrWhiteSpace(album) && recReleases != null)
                        {
                            // DefaultIfEmpty keeps MaxBy from failing on a recording without
                            // releases; the empty title then scores 0.
                            var bestRelease = recReleases.Select(x => x.Value<string>("title")).DefaultIfEmpty("")
                                .MaxBy(t => SimilarityScore(t, album));
                            score += SimilarityScore(bestRelease, album) * 3;
                        }
                        if (score > bestScore) { bestScore = score; selected = rec; }
                }
            }

            if (selected == null) return res;
            string recId = selected.Value<string>("id") ?? "";
            if (string.IsNullOrEmpty(recId)) return res;

            // The final title, artists, releases and genres come from this detail lookup of the
            // chosen recording, not from the search hit.
            string detailUrl = $"https://musicbrainz.org/ws/2/recording/{recId}?inc=artists+releases+genres&fmt=json";
            var full = JObject.Parse(await _http.GetStringAsync(detailUrl));

            string mbTitle = full.Value<string>("title") ?? title;
            var artistCredit = full["artist-credit"]?.Select(x => x["name"]?.ToString());
            var mbArtists = ArtistMetadata.Normalize(artistCredit);
            string mbArtist = ArtistMetadata.ToDisplayText(mbArtists);
            // An empty artist credit falls back to the artist actually searched, which may be the
            // split primary artist.
            if (string.IsNullOrWhiteSpace(mbArtist)) mbArtist = artist;
            string releaseId = "";
            // Without any releases the caller's album is kept as the album name.
            string releaseTitle = album ?? "";
            string releaseDate = "";
            var releases = full["releases"] as JArray;
            if (releases != null && releases.Count > 0)
            {
                // Only releases the merge policy accepts for the requested album are ranked.
                // Ranking goes by highest album similarity, then official status, then earliest
                // date. A missing date becomes "9999-99-99", so it sorts after real dates.
                var scored = releases
                    .Where(x => MetadataCandidatePolicy.CanMergeReleaseFields(album, x.Value<string>("title")))
                    .Select(x => new
                    {
                        R = (JObject)x,
                        AlbumScore = SimilarityScore(x.Value<string>("title"), album),
                        StatusScore = string.Equals(x.Value<string>("status"), "official", StringComparison.OrdinalIgnoreCase) ? 2 : 0,
                        Date = x.Value<string>("date") ?? "9999-99-99"
                    }).OrderByDescending(x => x.AlbumScore).ThenByDescending(x => x.StatusScore).ThenBy(x => x.Date).ToList();

                // When releases exist but none may be merged, the whole result is returned as not
                // found rather than keeping the recording without an album.
                if (scored.Count == 0) return res;
                var chosen = scored.First().R;
                releaseId = chosen.Value<string>("id") ?? "";
                releaseTitle = chosen.Value<string>("title") ?? releaseTitle;
                releaseDate = chosen.Value<string>("date") ?? "";
                CoreLog.Info($"[MusicBrainz] Selected release: '{releaseTitle}', score={scored.First().AlbumScore}, status='{chosen.Value<string>("status") ?? ""}', date='{releaseDate}'");
            }

            // Genre names are joined with ", " after blanks are dropped. If none remain, up to
            // three tags with the highest counts are used instead.
            string genre = string.Join(", ", (full["genres"] as JArray ?? new JArray())
                .Select(g => g["name"]?.ToString() ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (string.IsNullOrWhiteSpace(genre))
            {
                var tags = full["tags"] as JArray;
                if (tags != null && tags.Count > 0)
                    genre = string.Join(", ", tags.OrderByDescending(t => t.Value<int?>("count") ?? 0).Take(3).Select(t => t.Value<string>("name") ?? ""));
            }

            // Release-group ID for Cover Art Archive release-group fallback
            string releaseGroupId = "";
            // The release lookup supplies the release group ID, album artist and track position.
            // Any failure here is swallowed, so enrichment still succeeds without those fields.
            if (!string.IsNullOrEmpty(releaseId))
            {
                try
                {
                    var rUrl = $"https://musicbrainz.org/ws/2/release/{releaseId}?inc=release-groups+media+recordings+artist-credits&fmt=json";
                    var rRoot = JObject.Parse(await _http.GetStringAsync(rUrl));
                    releaseGroupId = rRoot["release-group"]?.Value<string>("id") ?? "";
                    res.AlbumArtist = ArtistMetadata.ToDisplayText(rRoot["artist-credit"]?.Select(a => a["name"]?.ToString()));
                    ApplyReleaseTrackPosition(rRoot, recId, mbTitle, res);
                }
                catch { }
            }

            // Cover URL
            string cover = "";
            // A cover URL is built only from a chosen release; without one CoverUrl stays empty.
            if (!string.IsNullOrEmpty(releaseId))
            {
                cover = BuildCaaReleaseUrl(releaseId, coverSize);
            }

            // final out
            res.Found = true;
            res.Title = mbTitle;
            res.Artist = mbArtist;
            res.Artists = mbArtists;
            res.Album = releaseTitle;
            // Keeps the first four characters as the year, e.g. "2019-05-01" gives "2019". A
            // shorter date is kept whole.
            res.Year = string.IsNullOrWhiteSpace(releaseDate) ? "" : (releaseDate.Length >= 4 ? releaseDate.Substring(0, 4) : releaseDate);
            res.Genre = genre;
            res.CoverUrl = cover;
            res.RecordingId = recId;
            res.ReleaseId = releaseId;
            res.ReleaseGroupId = releaseGroupId;
            res.Source = "MusicBrainz";
            MetadataSourcePolicy.RecordSuccess("MusicBrainz", queryKey);
        }
        catch (Exception ex)
        {
            // A failure from any request or parse is recorded against the same query key, and the
            // result goes back with Found false.
            MetadataSourcePolicy.RecordFailure("MusicBrainz", queryKey, ex);
            CoreLog.Error("MusicBrainz enrichment failed", ex);
        }

        return res;
    }


    /// <summary>
    /// Finds the chosen recording in the release's media and copies its track and disc number into
    /// result. A track matches on the recording ID, taken from the nested recording or else the
    /// track's own ID. It also matches on a title equal after NormalizeTitle. The first match in
    /// media order ends the search. The track number comes from position, or from parsing number
    /// when position is missing. The disc number comes from the medium position. Zero or negative
    /// values leave the fields unchanged.
    /// </summary>
    private static void ApplyReleaseTrackPosition(JObject release, string recordingId, string title, MbEnrichmentResult result)
    {
        if (release["media"] is not JArray media || string.IsNullOrWhiteSpace(recordingId)) return;
        foreach (var medium in media.OfType<JObject>())
        {
            // Accepts either a "track" or a "tracks" array per medium; a medium with neither is
            // skipped.
            var source = (medium["track"] as JArray) ?? (medium["tracks"] as JArray);
            if (source == null) continue;
            foreach (var track in source.OfType<JObject>())
            {
                var trackRecordingId = (track["recording"]?.Value<string>("id")) ?? track.Value<string>("id") ?? "";
                var trackTitle = track.Value<string>("title") ?? "";
                bool sameRecording = string.Equals(trackRecordingId, recordingId, StringComparison.OrdinalIgnoreCase);
                bool sameTitle = !string.IsNullOrWhiteSpace(title) &&
                    string.Equals(NormalizeTitle(trackTitle), NormalizeTitle(title), StringComparison.OrdinalIgnoreCase);
                if (!sameRecording && !sameTitle) continue;

                var position = track.Value<int?>("position");
                if (!position.HasValue && int.TryParse(track.Value<string>("number"), out var parsed))
                    position = parsed;
                var disc = medium.Value<int?>("position");
                if (position.HasValue && position.Value > 0) result.TrackNumber = position;
                if (disc.HasValue && disc.Value > 0) result.DiscNumber = disc;
                CoreLog.Info($"[MusicBrainz] Release track position: disc={result.DiscNumber}, track={result.TrackNumber}");
                return;
            }
        }
    }

    /// <summary>
    /// Drops every character that is not a letter or digit and lowercases the rest, e.g. "Don't
    /// Stop!" becomes "dontstop", so punctuation and spacing differences compare equal.
    /// </summary>
    private static string NormalizeTitle(string value)
        => Regex.Replace(value ?? "", @"[^\p{L}\p{N}]", "").ToLowerInvariant();

    /// <summary>
    /// Returns 0 to 100. It gives 0 when either side has no letters or digits, and 100 for equal
    /// normalized text. It gives 70 when one side contains the other, e.g. "Blue Sky (Live)"
    /// against "Blue Sky". Otherwise it gives the shared word tokens over the larger token set,
    /// e.g. "Road Home Long" against "Long Road" shares 2 of 3 and gives 67.
    /// </summary>
    private static int SimilarityScore(string? candidate, string expected)
    {
        var a = NormalizeTitle(candidate ?? "");
        var b = NormalizeTitle(expected ?? "");
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
        if (string.Equals(a, b, StringComparison.Ordinal)) return 100;
        if (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal)) return 70;
        // Tokens are split from the raw strings so word boundaries survive. Single-character
        // tokens are ignored, and duplicates collapse in the sets.
        var aTokens = Regex.Split(candidate ?? "", @"[^\p{L}\p{N}]+").Where(t => t.Length > 1).Select(t => t.ToLowerInvariant()).ToHashSet();
        var bTokens = Regex.Split(expected ?? "", @"[^\p{L}\p{N}]+").Where(t => t.Length > 1).Select(t => t.ToLowerInvariant()).ToHashSet();
        if (aTokens.Count == 0 || bTokens.Count == 0) return 0;
        var shared = aTokens.Intersect(bTokens).Count();
        return (int)Math.Round(100.0 * shared / Math.Max(aTokens.Count, bTokens.Count));
    }

    /// <summary>
    /// Searches releases by album and artist and builds the cover URL for the release with the
    /// earliest date, treating a missing date as latest. Returns null for blank input, no hits, a
    /// missing ID or any failure.
    /// </summary>
    public static async Task<string?> GetCoverUrlFromCoverArtArchiveAsync(string artist, string album, int coverSize = 500)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album)) return null;
        EnsureHeaders();

        try
        {
            string query = Uri.EscapeDataString($"release:\"{album}\" AND artist:\"{artist}\"");
            string mbUrl = $"https://musicbrainz.org/ws/2/release?query={query}&fmt=json&limit=5";

            var resp = await _http.GetStringAsync(mbUrl);
            var root = JObject.Parse(resp);
            var releases = root["releases"] as JArray;
            if (releases == null || releases.Count == 0) return null;

            string releaseId = releases.Select(r => new { R = (JObject)r, Date = r.Value<string>("date") ?? "9999-99-99" })
                                       .OrderBy(x => x.Date)
                                       .First().R.Value<string>("id") ?? "";

            if (string.IsNullOrEmpty(releaseId)) return null;

            // Cover Art Archive front image; size is one of 250, 500 or 1200.
            return BuildCaaReleaseUrl(releaseId, coverSize);
        }
        catch (Exception ex)
        {
            CoreLog.Error("GetCoverUrlFromCoverArtArchiveAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Takes the first release group returned by the search, with no further scoring. Returns null
    /// for blank input, no hits, a missing ID or any failure.
    /// </summary>
    public static async Task<string?> GetCoverUrlFromReleaseGroupByArtistAlbumAsync(string artist, string album, int coverSize = 500)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album)) return null;
        EnsureHeaders();

        try
        {
            var query = Uri.EscapeDataString($"release-group:\"{album}\" AND artist:\"{artist}\"");
            var mbUrl = $"https://musicbrainz.org/ws/2/release-group?query={query}&fmt=json&limit=5";
            var resp = await _http.GetStringAsync(mbUrl);
            var root = JObject.Parse(resp);
            if (root["release-groups"] is not JArray groups || groups.Count == 0) return null;

            var id = (groups.First as JObject)?.Value<string>("id") ?? "";
            if (string.IsNullOrEmpty(id)) return null;

            return BuildCaaReleaseGroupUrl(id, coverSize);
        }
        catch (Exception ex)
        {
            CoreLog.Error("GetCoverUrlFromReleaseGroupByArtistAlbumAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Maps any requested size into three buckets. 1000 and up gives 1200, 500 to 999 gives 500,
    /// and anything smaller, including zero or negative, gives 250.
    /// </summary>
    public static string BuildCaaReleaseUrl(string releaseId, int coverSize)
    {
        int size = coverSize >= 1000 ? 1200 : (coverSize >= 500 ? 500 : 250);
        return $"https://coverartarchive.org/release/{releaseId}/front?size={size}";
    }

    /// <summary>
    /// Uses the same buckets as the release URL, e.g. 800 gives 500.
    /// </summary>
    public static string BuildCaaReleaseGroupUrl(string releaseGroupId, int coverSize)
    {
        int size = coverSize >= 1000 ? 1200 : (coverSize >= 500 ? 500 : 250);
        return $"https://coverartarchive.org/release-group/{releaseGroupId}/front?size={size}";
    }

    /// <summary>
    /// 將常見的多藝人分隔符（日文 Comma 等）正規化為半形逗號加空格，
    /// MusicBrainz 對此類格式的容忍度不足，直接搜尋可能返回零結果。
    /// </summary>
    private static string NormalizeArtistName(string? artist)
    {
        // Blank input is returned as is. EnrichAsync rejects blank artists before calling this.
        if (string.IsNullOrWhiteSpace(artist)) return artist!;
        // The double-space replacement runs once, e.g. "A、 B" becomes "A,  B" and then "A, B".
        return artist
            .Replace("、", ", ")      // 日文 Comma → 半形逗號
            .Replace("，", ", ")      // 中文逗號 → 半形逗號
            .Replace("；", "; ")      // 中文分號 → 半形分號
            .Replace("  ", " ")       // 消除雙空格
            .Trim();
    }
}
