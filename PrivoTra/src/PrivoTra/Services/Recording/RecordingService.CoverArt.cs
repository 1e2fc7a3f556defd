/*
 * Finds and applies cover art and fills missing track metadata. It tries the recognition URL, then
 * a per-artist/album URL cache, then iTunes/Deezer, MusicBrainz and Discogs, then Cover Art
 * Archive candidates, then a smart fallback lookup. RefreshCoverArtAsync is the user-facing entry
 * point: it loads a track, builds a recognition-like request and checks the found album against
 * the track before saving. EnrichAndDownloadCoverAsync runs the work through _singleFlightTasks
 * and merges a metadata snapshot back into each caller's result. _coverCache, _negativeCache and
 * the rate-limit timestamp are shared by every lookup in the service.
 */
using PrivoTra.Core.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService
    {
        /// <summary>
        /// Returns true only while an unexpired block exists for the key. Expired entries are
        /// removed lazily here rather than by a timer. remainingTtl stays zero for a null or empty
        /// key. For an expired entry it is left negative, so callers should read it only when the
        /// method returns true.
        /// </summary>
        private bool ShouldSkipQuery(string cacheKey, out TimeSpan remainingTtl)
        {
            remainingTtl = TimeSpan.Zero;
            if (string.IsNullOrEmpty(cacheKey)) return false;
            if (_negativeCache.TryGetValue(cacheKey, out var blockUntil))
            {
                remainingTtl = blockUntil - DateTime.UtcNow;
                if (remainingTtl > TimeSpan.Zero)
                {
                    LogService.Info($"[NegativeCache] Skipping query for '{cacheKey}', TTL: {remainingTtl.TotalMinutes:F1}min");
                    return true;
                }
                _negativeCache.TryRemove(cacheKey, out _);
            }
            return false;
        }

        /// <summary>
        /// Overwrites any existing block, so a later failure can shorten or extend the block.
        /// Example: a 404 at 12:00 blocks the key until 12:00 the next day.
        /// </summary>
        private void AddToNegativeCache(string cacheKey, TimeSpan ttl)
        {
            if (string.IsNullOrEmpty(cacheKey)) return;
            _negativeCache[cacheKey] = DateTime.UtcNow + ttl;
            LogService.Info($"[NegativeCache] Added '{cacheKey}' with TTL: {ttl.TotalMinutes:F1}min");
        }

        /// <summary>
        /// Maps a failure to a block length. HTTP 403 gives 1 hour, 404 gives 24 hours, 429 gives
        /// 30 minutes, and any other HTTP status gives 10 minutes. Cancellation or timeout gives 5
        /// minutes. A message containing "placeholder" or "too small" gives 2 hours, and anything
        /// else gives 10 minutes.
        /// </summary>
        private TimeSpan GetNegativeCacheTtl(Exception ex)
        {
            // The HTTP branch is checked first, so an HttpRequestException whose message mentions
            // "placeholder" still gets an HTTP-based duration.
            if (ex is HttpRequestException httpEx)
            {
                if (httpEx.StatusCode == HttpStatusCode.Forbidden) return TimeSpan.FromHours(1);
                if (httpEx.StatusCode == HttpStatusCode.NotFound) return TimeSpan.FromHours(24);
                if (httpEx.StatusCode == HttpStatusCode.TooManyRequests) return TimeSpan.FromMinutes(30);
                return TimeSpan.FromMinutes(10);
            }
            if (ex is System.Threading.Tasks.TaskCanceledException || ex is OperationCanceledException)
            {
                return TimeSpan.FromMinutes(5);
            }
            if (ex.Message?.Contains("placeholder") == true || ex.Message?.Contains("too small") == true)
            {
                return TimeSpan.FromHours(2);
            }
            return TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Returns true only when a cover was downloaded, passed the album checks and was saved by
        /// UpdateCoverOnlyAsync. Every failure path sets the track status to "Cover ✗" before
        /// returning false. The changed-field flags decide whether the stored album is part of the
        /// lookup.
        /// </summary>
        public async Task<bool> RefreshCoverArtAsync(int trackId, bool titleChanged = false, bool artistChanged = false, bool albumChanged = false, bool suppressCompletionStatus = false, bool strictIdentityMatch = false)
        {
            RecordedTrack? track;
            // The context is disposed before any network work, so the track read here is a
            // detached snapshot. It is later passed as expectedTrack to UpdateCoverOnlyAsync.
            using (var db = new MusicDbContext())
            {
                track = await db.Tracks.FindAsync(trackId);
            }

            if (track == null || !System.IO.File.Exists(track.FilePath))
            {
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("ErrFileNotFound")));
                await UpdateTrackStatusAsync(trackId, "Cover ✗");
                return false;
            }

            // Literal "Unknown …" values and the configured placeholder title are treated as
            // absent, so they never reach the external lookups as search terms.
            bool hasArtist = !string.IsNullOrWhiteSpace(track.Artist)
                && !track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase);
            var placeholderTitle = _appSettings.PlaceholderUnknownTitle;
            bool hasTitle = !string.IsNullOrWhiteSpace(track.Title)
                && !track.Title.Equals(placeholderTitle, StringComparison.OrdinalIgnoreCase)
                && !track.Title.Equals("Unknown Title", StringComparison.OrdinalIgnoreCase);
            bool hasAlbum = !string.IsNullOrWhiteSpace(track.Album)
                && !track.Album.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);

            // Because && binds tighter than ||, this rejects the track when there is no artist,
            // when both title and album are missing, or when strict mode lacks an album. Example:
            // artist present, title "Unknown Title", album "Hits" passes in both modes.
            if (!hasArtist || (!hasTitle && !hasAlbum || (strictIdentityMatch && !hasAlbum)))
            {
                LogService.Info($"[Cover][ManualRefresh] Not enough metadata to refresh. Track={trackId}, hasArtist={hasArtist}, hasTitle={hasTitle}, hasAlbum={hasAlbum}, strictIdentityMatch={strictIdentityMatch}");
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgRunReIDFirst")));
                await UpdateTrackStatusAsync(trackId, "Cover ✗");
                return false;
            }

            StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(RF("MsgRefreshingCoverFmt", track.Title)));

            // The stored album is kept when strict, when the album itself changed, or when nothing
            // changed. Example: with titleChanged=true and the other flags false, the album is
            // blanked. The search then keys on artist and title instead of an album that may
            // belong to the old title.
            string lookupAlbum = strictIdentityMatch || albumChanged || (!titleChanged && !artistChanged)
                ? track.Album
                : string.Empty;
            LogService.Info($"[Cover][ManualRefresh] Starting. Track={trackId}, artist='{track.Artist}', title='{track.Title}', album='{track.Album}', lookupAlbum='{lookupAlbum}', strictIdentityMatch={strictIdentityMatch}");
            // No AcrCoverUrl is set, so the recognition-URL branch in
            // EnrichAndDownloadCoverCoreAsync is skipped for manual refreshes.
            var recognitionLikeResult = new AcrRecognitionResult
            {
                Artist = track.Artist,
                Artists = track.Artists,
                Album = lookupAlbum,
                AlbumArtist = track.AlbumArtist,
                Title = track.Title
            };

            // bypassCoverCache skips both the URL cache and the negative cache, so a user refresh
            // always performs a fresh lookup. Smart artist fallback is disabled so that no cover
            // from a different release of the artist is picked.
            var (localCoverPath, enrichment) = await EnrichAndDownloadCoverAsync(recognitionLikeResult, skipCoverDownload: false, bypassCoverCache: true, strictIdentityMatch: strictIdentityMatch, allowSmartArtistFallback: false, verifyCoverIdentity: false);

            // Strict mode requires a found enrichment whose artist and album both match. The title
            // is not compared.
            if (strictIdentityMatch && !IsStrictEditedCoverMatch(track, enrichment))
            {
                LogService.Info($"[Cover][ManualRefresh] Result=RejectedStrictIdentityMismatch. Track={trackId}, requested='{track.Artist} - {track.Title}' album='{track.Album}', found='{enrichment?.Artist} - {enrichment?.Title}' album='{enrichment?.Album}', source='{enrichment?.Source}'");
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgNoCoverFound")));
                await UpdateTrackStatusAsync(trackId, "Cover ✗");
                return false;
            }

            // This runs even without strict mode. It only rejects a found result whose non-blank
            // album differs from the track's album.
            if (!IsUserCoverRefreshMatch(track, enrichment))
            {
                LogService.Info($"[Cover][ManualRefresh] Result=RejectedAlbumMismatch. Track={trackId}, requestedAlbum='{track.Album}', foundAlbum='{enrichment?.Album}', source='{enrichment?.Source}'");
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgNoCoverFound")));
                await UpdateTrackStatusAsync(trackId, "Cover ✗");
                return false;
            }

            // A metadata match with no downloadable cover ends here, after both album checks have
            // passed.
            if (string.IsNullOrEmpty(localCoverPath))
            {
                LogService.Info($"[Cover][ManualRefresh] Result=NoReliableCoverFound. Track={trackId}, source='{enrichment?.Source}', found={enrichment?.Found}");
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgNoCoverFound")));
                await UpdateTrackStatusAsync(trackId, "Cover ✗");
                return false;
            }

            bool success = await UpdateCoverOnlyAsync(trackId, localCoverPath, enrichment, allowCoverOverride: true, expectedTrack: track);
            await UpdateTrackStatusAsync(trackId, success ? "Cover ✓" : "Cover ✗");
            LogService.Info($"[Cover][ManualRefresh] Result={(success ? "Applied" : "UpdateFailed")}. Track={trackId}, coverPath='{localCoverPath}', source='{enrichment?.Source}', foundAlbum='{enrichment?.Album}'");
            // The library refresh is raised on success even when the status message is suppressed.
            // Suppression only affects the text shown to the user.
            if (success)
            {
                if (!suppressCompletionStatus)
                {
                    StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgCoverRefreshed")));
                }
                RaiseLibraryShouldRefresh();
            }
            else if (!suppressCompletionStatus)
            {
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgCoverUpdateFailed")));
            }
            return success;
        }

        /// <summary>
        /// A missing or not-found enrichment fails, unlike IsUserCoverRefreshMatch, which accepts
        /// it.
        /// </summary>
        private static bool IsStrictEditedCoverMatch(RecordedTrack requestedTrack, MbEnrichmentResult? enrichment)
        {
            if (enrichment is not { Found: true }) return false;

            bool artistMatches = IsIdentityPartMatch(requestedTrack.Artist, enrichment.Artist);
            bool albumMatches = IsIdentityPartMatch(requestedTrack.Album, enrichment.Album);
            return artistMatches && albumMatches;
        }

        /// <summary>
        /// This check is lenient. It accepts when nothing was found, because the cover may still
        /// have come from a fallback source, and when either album is blank. It rejects only two
        /// present albums that differ under IsIdentityPartMatch.
        /// </summary>
        private static bool IsUserCoverRefreshMatch(RecordedTrack requestedTrack, MbEnrichmentResult? enrichment)
        {
            if (enrichment is not { Found: true }) return true;

            var requestedAlbum = requestedTrack.Album ?? string.Empty;
            var foundAlbum = enrichment.Album ?? string.Empty;
            if (string.IsNullOrWhiteSpace(requestedAlbum) || string.IsNullOrWhiteSpace(foundAlbum))
            {
                return true;
            }

            return IsIdentityPartMatch(requestedAlbum, foundAlbum);
        }

        /// <summary>
        /// Compares two names after keyifying, in this order: exact match, then number-word alias,
        /// then substring. An empty key on either side always fails. Substring matches need both
        /// keys at least 5 characters and a length ratio of at least 0.75. Example: "Greatest Hits"
        /// vs "The Greatest Hits" gives keys of 12 and 15 characters, ratio 0.8, containment holds,
        /// so they match. "Abbey Road" vs "Abbey Road Remastered" gives 9/19, about 0.47, so they
        /// do not match.
        /// </summary>
        private static bool IsIdentityPartMatch(string? expected, string? actual)
        {
            var expectedKey = KeyifyIdentity(expected);
            var actualKey = KeyifyIdentity(actual);
            if (string.IsNullOrEmpty(expectedKey) || string.IsNullOrEmpty(actualKey)) return false;
            if (string.Equals(expectedKey, actualKey, StringComparison.Ordinal)) return true;
            // Lets whole-key numerals match across spellings. Example: "II" keys to "ii" and "2"
            // keys to "2", and both map to "2".
            if (string.Equals(NormalizeShortNumberAlias(expectedKey), NormalizeShortNumberAlias(actualKey), StringComparison.Ordinal)) return true;

            int shorter = Math.Min(expectedKey.Length, actualKey.Length);
            int longer = Math.Max(expectedKey.Length, actualKey.Length);
            // The longer==0 test cannot succeed after the empty-key check above. The shorter<5
            // test stops short keys such as "one" from matching inside unrelated longer names.
            if (shorter < 5 || longer == 0) return false;

            return (double)shorter / longer >= 0.75
                && (expectedKey.Contains(actualKey, StringComparison.Ordinal) || actualKey.Contains(expectedKey, StringComparison.Ordinal));
        }

        /// <summary>
        /// Only the entire key is mapped, and only for 1 to 10. A key such as "part2" is returned
        /// unchanged.
        /// </summary>
        private static string NormalizeShortNumberAlias(string key)
        {
            return key switch
            {
                "1" or "one" or "i" => "1",
                "2" or "two" or "ii" => "2",
                "3" or "three" or "iii" => "3",
                "4" or "four" or "iv" => "4",
                "5" or "five" or "v" => "5",
                "6" or "six" or "vi" => "6",
                "7" or "seven" or "vii" => "7",
                "8" or "eight" or "viii" => "8",
                "9" or "nine" or "ix" => "9",
                "10" or "ten" or "x" => "10",
                _ => key
            };
        }

        private static string KeyifyIdentity(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Keeps only letters and digits, lower-cased invariantly. Example: "AC/DC (Live)"
            // becomes "acdclive". Punctuation, spaces and symbols never affect identity
            // comparisons.
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        private async Task<(string LocalCoverPath, MbEnrichmentResult? Enrichment)> EnrichAndDownloadCoverAsync(AcrRecognitionResult result, bool skipCoverDownload = false, bool bypassCoverCache = false, bool strictIdentityMatch = false, bool allowSmartArtistFallback = true, bool verifyCoverIdentity = false)
        {
            // The key serializes every input field and all four flags. Calls that differ in any of
            // them therefore get separate runs in _singleFlightTasks.
            string taskKey = System.Text.Json.JsonSerializer.Serialize(new 
            { 
                a = result.Artist, 
                t = result.Title, 
                al = result.Album, 
                aa = result.AlbumArtist, 
                acr = result.AcrCoverUrl, 
                ps = result.Source,
                pca = result.PlayerCoverAlbum,
                y = result.Year,
                g = result.Genre,
                tn = result.TrackNumber,
                dn = result.DiscNumber,
                arts = result.Artists,
                ys = result.YearSource,
                gs = result.GenreSource,
                als = result.ArtistsSource,
                tns = result.TrackNumberSource,
                dns = result.DiscNumberSource,
                sd = skipCoverDownload,
                bc = bypassCoverCache,
                sim = strictIdentityMatch,
                asaf = allowSmartArtistFallback,
                vci = verifyCoverIdentity
            });

            // The work runs with the first caller's result object, which
            // EnrichAndDownloadCoverCoreAsync fills in place. The snapshot below copies the
            // enriched fields so the result can be handed to other callers.
            var sharedResult = await _singleFlightTasks.RunAsync(taskKey, async () => {
                var (coverPath, enrichment) = await EnrichAndDownloadCoverCoreAsync(result, skipCoverDownload, bypassCoverCache, strictIdentityMatch, allowSmartArtistFallback, verifyCoverIdentity);
                // AcrCoverUrl and PlayerCoverAlbum are not part of the snapshot, so they are never
                // copied to callers. Artists is copied with ToArray so the snapshot does not hold
                // the same array as the mutated result.
                var cloneMeta = new AcrRecognitionResult
                {
                    Title = result.Title,
                    Artist = result.Artist,
                    Album = result.Album,
                    AlbumArtist = result.AlbumArtist,
                    Year = result.Year,
                    Genre = result.Genre,
                    Artists = result.Artists.ToArray(),
                    TrackNumber = result.TrackNumber,
                    DiscNumber = result.DiscNumber,
                    Source = result.Source,
                    YearSource = result.YearSource,
                    GenreSource = result.GenreSource,
                    ArtistsSource = result.ArtistsSource,
                    TrackNumberSource = result.TrackNumberSource,
                    DiscNumberSource = result.DiscNumberSource
                };
                return (coverPath, enrichment, cloneMeta);
            });

            // Always safe-apply per-caller
            MetadataMergePolicy.ApplyMissingFields(result, sharedResult.Metadata);

            // The cover path and enrichment object are returned as produced by the shared run.
            // Only the metadata is merged per caller.
            return (sharedResult.LocalCoverPath, sharedResult.Enrichment);
        }

        /// <summary>
        /// Handles the cache stages before the network lookup. A cover found here is kept as a
        /// fallback, and any cover found by the internal lookup replaces it. The catch records a
        /// negative-cache entry sized by GetNegativeCacheTtl, unless the caches are bypassed. After
        /// a failure it returns whatever cover was already obtained.
        /// </summary>
        private async Task<(string LocalCoverPath, MbEnrichmentResult? Enrichment)> EnrichAndDownloadCoverCoreAsync(AcrRecognitionResult result, bool skipCoverDownload, bool bypassCoverCache, bool strictIdentityMatch, bool allowSmartArtistFallback, bool verifyCoverIdentity)
        {
            string localCoverPath = "";
            MbEnrichmentResult? mbEnrichment = null;
            string cacheKey = "";

            try
            {
                // ===== 缓存检查：避免重复查询 =====
                if (!string.IsNullOrEmpty(result.Artist) && !string.IsNullOrEmpty(result.Album))
                {
                    // The key is built only when both artist and album are non-empty, for example
                    // "artist|album" lower-cased. Otherwise it stays empty, and every later cache
                    // read and write is skipped for it.
                    cacheKey = (result.Artist + "|" + result.Album).ToLowerInvariant();

                    if (!skipCoverDownload && !string.IsNullOrWhiteSpace(result.AcrCoverUrl))
                    {
                        LogService.Info("Cover source=" + result.Source + " recognition url=" + result.AcrCoverUrl);
                        var recognitionCoverPath = await TryDownloadCoverAsync(result.AcrCoverUrl, result);
                        if (!string.IsNullOrEmpty(recognitionCoverPath))
                        {
                            // The recognition URL is cached under the album key only after a
                            // successful download, so a bad URL never enters the cache.
                            if (!bypassCoverCache) _coverCache[cacheKey] = result.AcrCoverUrl;
                            localCoverPath = recognitionCoverPath;
                            LogService.Info("[Enrich] Recognition cover acquired; continuing metadata enrichment");
                        }
                    }

                    // This runs even when the recognition cover succeeded. A cache hit can replace
                    // that path, including with the URL just written above.
                    if (!bypassCoverCache && _coverCache.TryGetValue(cacheKey, out var cachedUrl))
                    {
                        LogService.Info("[Cover] Cache hit for album '" + result.Album + "': " + cachedUrl);
                        if (!skipCoverDownload)
                        {
                            var cachedCoverPath = await TryDownloadCoverAsync(cachedUrl, result);
                            if (!string.IsNullOrEmpty(cachedCoverPath))
                            {
                                localCoverPath = cachedCoverPath;
                                LogService.Info("[Enrich] Cached cover acquired; continuing metadata enrichment");
                            }
                            else
                            {
                                // A cached URL that no longer downloads is evicted, so the next
                                // lookup goes back to the providers.
                                _coverCache.TryRemove(cacheKey, out _);
                                LogService.Info("[Cover] Cached URL failed, removed from cache");
                            }
                        }
                    }

                    // The negative cache is checked after the cover stages, so a blocked key can
                    // still return a cover from the recognition URL or the URL cache. Only the
                    // metadata query is skipped.
                    if (!bypassCoverCache && ShouldSkipQuery(cacheKey, out var remainingTtl))
                    {
                        LogService.Info($"[Enrich] Skipping due to negative cache, will retry in {remainingTtl.TotalMinutes:F1} minutes");
                        return (localCoverPath, mbEnrichment);
                    }
                }

                var internalResult = await EnrichAndDownloadCoverInternalAsync(result, skipCoverDownload, cacheKey, allowCoverCacheWrites: !bypassCoverCache, strictIdentityMatch: strictIdentityMatch, allowSmartArtistFallback: allowSmartArtistFallback, verifyCoverIdentity: verifyCoverIdentity);
                // A cover from the internal lookup takes priority. The cache-stage cover is used
                // only when that lookup returns an empty path.
                return (string.IsNullOrEmpty(internalResult.Item1) ? localCoverPath : internalResult.Item1, internalResult.Item2);
            }
            catch (System.Exception ex)
            {
                LogService.Error("EnrichAndDownloadCoverAsync failed", ex);
                if (!bypassCoverCache && !string.IsNullOrEmpty(cacheKey))
                {
                    AddToNegativeCache(cacheKey, GetNegativeCacheTtl(ex));
                }
            }
            return (localCoverPath, mbEnrichment);
        }

        /// <summary>
        /// Tries providers in a fixed order: iTunes/Deezer, then MusicBrainz or Discogs for
        /// metadata, then the MusicBrainz cover, then Cover Art Archive candidates, then the smart
        /// fallback. result is enriched in place along the way, and the first successful download
        /// wins. Exceptions are logged and the best path gathered so far is returned.
        /// </summary>
        private async Task<(string LocalCoverPath, MbEnrichmentResult? Enrichment)> EnrichAndDownloadCoverInternalAsync(AcrRecognitionResult result, bool skipCoverDownload, string cacheKey, bool allowCoverCacheWrites = true, bool strictIdentityMatch = false, bool allowSmartArtistFallback = true, bool verifyCoverIdentity = false)
        {
            string localCoverPath = "";
            MbEnrichmentResult? mbEnrichment = null;

            try
            {
                // One rate-limit slot covers the iTunes/Deezer request. Each helper that calls a
                // further service waits for its own slot.
                await RateLimitAsync();

                MbEnrichmentResult? enrichment = null;
                MbEnrichmentResult? preliminaryMusicBrainz = null;
                LogService.Info("[Enrich] Step 1: Trying iTunes/Deezer...");
                // The normalized title is used only when cover identity is verified. It is also
                // the title used for the MusicBrainz query below.
                var lookupTitle = verifyCoverIdentity
                    ? CoverIdentityEvidence.NormalizeTitle(result.Title)
                    : result.Title ?? "";
                var iTunesResult = await AlbumCoverHelper.GetMetadataAsync(result.Artist ?? "", lookupTitle, result.Album ?? "", 500);
                if (iTunesResult.Found)
                {
                    if (verifyCoverIdentity)
                    {
                        await CaptureCoverIdentityAsync(result, iTunesResult);
                    }
                    enrichment = iTunesResult;
                    LogService.Info($"[{iTunesResult.Source}] Enrich success: Album='{iTunesResult.Album}', Year='{iTunesResult.Year}', Genre='{iTunesResult.Genre}'");
                    // Fields are merged in order: iTunes/Deezer first, then a Deezer artist
                    // expansion, MusicBrainz and Discogs fill only what is still missing.
                    // SynchronizeEnrichmentResult then writes the merged values back into
                    // iTunesResult.
                    MetadataMergePolicy.ApplyMissingFields(result, iTunesResult);
                    await TryExpandArtistsWithDeezerAsync(result);
                    preliminaryMusicBrainz = await TryFillMissingFieldsWithMusicBrainzAsync(result);
                    await TryFillMissingFieldsWithDiscogsAsync(result);
                    MetadataMergePolicy.SynchronizeEnrichmentResult(result, iTunesResult);
                    LogMetadataMerge(result, iTunesResult.Source);
                    // A found iTunes/Deezer result becomes the returned enrichment even when its
                    // cover download fails and the lookup continues.
                    mbEnrichment = enrichment;
                    if (!skipCoverDownload && !string.IsNullOrEmpty(iTunesResult.CoverUrl))
                    {
                        LogService.Info("Cover source=" + iTunesResult.Source + " url=" + iTunesResult.CoverUrl);
                        var itCoverPath = await TryDownloadCoverAsync(iTunesResult.CoverUrl, result);
                        if (!string.IsNullOrEmpty(itCoverPath))
                        {
                            if (allowCoverCacheWrites && !string.IsNullOrEmpty(cacheKey)) _coverCache[cacheKey] = iTunesResult.CoverUrl;
                            return (itCoverPath, enrichment);
                        }
                    }
                    else if (skipCoverDownload)
                    {
                        LogService.Info("[Enrich] Skipping cover download, only returning enrichment data");
                        return (localCoverPath, enrichment);
                    }
                }
                else
                {
                    LogService.Info("[Enrich] iTunes/Deezer not found, falling back to MusicBrainz...");
                }

                // The early smart fallback runs before MusicBrainz cover sources so that a cover
                // exists even if later steps fail. It is only a fallback, because MusicBrainz and
                // Cover Art Archive covers found below are returned in its place.
                if (!skipCoverDownload && !strictIdentityMatch)
                {
                    var earlyCoverPath = await TrySmartFallbackCoverLookupAsync(
                        result,
                        cacheKey,
                        "early",
                        allowCoverCacheWrites,
                        allowSmartArtistFallback);
                    if (!string.IsNullOrEmpty(earlyCoverPath))
                    {
                        localCoverPath = earlyCoverPath;
                        LogService.Info("[Enrich] Early cover fallback succeeded; continuing metadata enrichment");
                    }
                }

                LogService.Info("[Enrich] Step 2: Trying MusicBrainz...");
                // Reuses the MusicBrainz result already fetched in step 1, even when that result
                // was not found. A second query is made only when none was fetched.
                var mb = preliminaryMusicBrainz
                    ?? await MusicBrainzHelper.EnrichAsync(result.Artist ?? "", lookupTitle, result.Album ?? "", 500);
                if (mb.Found)
                {
                    if (verifyCoverIdentity)
                    {
                        await CaptureCoverIdentityAsync(result, mb);
                    }
                    enrichment = mb;
                    mbEnrichment = mb;
                    MetadataMergePolicy.ApplyMissingFields(result, mb);
                    await TryFillMissingFieldsWithDiscogsAsync(result);
                    MetadataMergePolicy.SynchronizeEnrichmentResult(result, mb);
                    LogService.Info($"MB enrich success recId={mb.RecordingId} relId={mb.ReleaseId} cover='{mb.CoverUrl}' album='{mb.Album}'");
                    LogMetadataMerge(result, mb.Source);
                }
                else
                {
                    // Discogs is tried as the metadata source only when MusicBrainz found nothing.
                    // It needs an album and returns null otherwise.
                    var discogs = await TryFillMissingFieldsWithDiscogsAsync(result);
                    if (discogs != null)
                    {
                        enrichment = discogs;
                        mbEnrichment = discogs;
                        MetadataMergePolicy.SynchronizeEnrichmentResult(result, discogs);
                        LogMetadataMerge(result, discogs.Source);
                    }
                }

                // Only enrichment, skip cover download
                if (skipCoverDownload)
                {
                    LogService.Info("[Enrich] Skipping cover download, only returning enrichment data");
                    return (localCoverPath, mbEnrichment);
                }

                if (mb.Found && !string.IsNullOrEmpty(mb.CoverUrl))
                {
                    LogService.Info("Cover source=MB release url=" + mb.CoverUrl);
                    var mbCoverPath = await TryDownloadCoverAsync(mb.CoverUrl, result);
                    if (!string.IsNullOrEmpty(mbCoverPath))
                    {
                        if (allowCoverCacheWrites && !string.IsNullOrEmpty(cacheKey)) _coverCache[cacheKey] = mb.CoverUrl;
                        return (mbCoverPath, mbEnrichment);
                    }
                }

                LogService.Info("[Cover] Starting parallel search for MusicBrainz fallback sources...");
                
                // The two Cover Art Archive lookups run in parallel. The release-group URL is
                // built directly when MusicBrainz supplied a release-group ID, and otherwise
                // searched by artist and album.
                var searchTasks = new List<Task<(string? Source, string? Url)>>
                {
                    System.Threading.Tasks.Task.Run(async () => {
                        var url = await MusicBrainzHelper.GetCoverUrlFromCoverArtArchiveAsync(result.Artist ?? "", result.Album ?? "", 500);
                        return ((string?)"MB-CAA", url);
                    }),
                    System.Threading.Tasks.Task.Run(async () => {
                        string? url = null;
                        if (!string.IsNullOrEmpty(mb.ReleaseGroupId))
                            url = MusicBrainzHelper.BuildCaaReleaseGroupUrl(mb.ReleaseGroupId, 500);
                        else
                            url = await MusicBrainzHelper.GetCoverUrlFromReleaseGroupByArtistAlbumAsync(result.Artist ?? "", result.Album ?? "", 500);
                        return ((string?)"MB-RG", url);
                    })
                };

                var parallelResults = await System.Threading.Tasks.Task.WhenAll(searchTasks);
                
                // Empty URLs are dropped and the CAA candidate is tried before the release-group
                // one. Example: if both return URLs and the CAA download fails, the release-group
                // URL is tried next.
                var candidates = parallelResults
                    .Where(r => !string.IsNullOrEmpty(r.Url))
                    .OrderByDescending(r => r.Source == "MB-CAA" ? 2 : 1)
                    .ToList();

                if (candidates.Count > 0)
                {
                    LogService.Info($"[Cover] Parallel search found {candidates.Count} candidates. Top: {candidates[0].Source}");
                    foreach (var cand in candidates)
                    {
                        string source = cand.Source!;
                        string url = cand.Url!;
                        LogService.Info("Cover candidate source=" + source + " url=" + url);
                        var candPath = await TryDownloadCoverAsync(url, result);
                        if (!string.IsNullOrEmpty(candPath))
                        {
                            if (allowCoverCacheWrites && !string.IsNullOrEmpty(cacheKey)) _coverCache[cacheKey] = url;
                            return (candPath, mbEnrichment);
                        }
                    }
                }
                else
                {
                    LogService.Info("[Cover] Parallel search returned no results.");
                }

                // The early smart-fallback cover, or an empty path, is used only after every
                // MusicBrainz source has failed.
                if (!string.IsNullOrEmpty(localCoverPath))
                {
                    return (localCoverPath, mbEnrichment);
                }

                // The late fallback runs only when it was not excluded by strict mode or by the
                // caller. The early pass may already have made the same request.
                if (!strictIdentityMatch && allowSmartArtistFallback)
                {
                    var fallbackCoverPath = await TrySmartFallbackCoverLookupAsync(
                        result,
                        cacheKey,
                        "late",
                        allowCoverCacheWrites,
                        allowSmartArtistFallback);
                    if (!string.IsNullOrEmpty(fallbackCoverPath))
                    {
                        return (fallbackCoverPath, mbEnrichment);
                    }
                }
                else if (!allowSmartArtistFallback)
                {
                    LogService.Info("[Cover] Skipping duplicate late smart fallback for strict cover refresh");
                }
            }
            catch (System.Exception ex)
            {
                LogService.Error("EnrichAndDownloadCoverAsync failed", ex);
            }
            return (localCoverPath, mbEnrichment);
        }

        /// <summary>
        /// Returns null only when it skipped the query, which happens when nothing is missing or
        /// the artist or title is blank. A not-found result is returned as is. The caller then
        /// reuses it instead of querying MusicBrainz again.
        /// </summary>
        private async Task<MbEnrichmentResult?> TryFillMissingFieldsWithMusicBrainzAsync(AcrRecognitionResult result)
        {
            if (!MetadataMergePolicy.HasMissingEnrichmentFields(result) ||
                string.IsNullOrWhiteSpace(result.Artist) ||
                string.IsNullOrWhiteSpace(result.Title))
            {
                return null;
            }

            await RateLimitAsync();
            // The title is passed unnormalized here, even when verifyCoverIdentity normalizes it
            // for the other lookups.
            var metadata = await MusicBrainzHelper.EnrichAsync(result.Artist!, result.Title!, result.Album, 500);
            if (metadata.Found)
            {
                MetadataMergePolicy.ApplyMissingFields(result, metadata);
                LogService.Info($"[MetadataMerge] title='{result.Title}', year='{result.Year}', genre='{result.Genre}', track={result.TrackNumber}, disc={result.DiscNumber}");
            }
            return metadata;
        }

        /// <summary>
        /// Runs only when exactly one performer is known and a title exists. Failures are logged as
        /// warnings and never propagate, so artist expansion cannot abort enrichment.
        /// </summary>
        private async Task TryExpandArtistsWithDeezerAsync(AcrRecognitionResult result)
        {
            string[] currentArtists = ArtistMetadata.GetTagPerformers(result.Artist, result.Artists);
            if (currentArtists.Length != 1 || string.IsNullOrWhiteSpace(result.Title))
            {
                return;
            }

            try
            {
                await RateLimitAsync();
                var metadata = await DeezerCoverHelper.GetTrackMetadataAsync(currentArtists[0], result.Title!);
                // Rejects Deezer credits that ArtistMetadata.IsCompatibleExpansion does not accept
                // for the single known artist and title.
                if (!metadata.Found || !ArtistMetadata.IsCompatibleExpansion(currentArtists[0], result.Title!, metadata.Title, metadata.Artists))
                {
                    LogService.Info("[ArtistEnrich] Deezer had no compatible multi-artist credit for '" + result.Title + "'");
                    return;
                }

                if (MetadataMergePolicy.ExpandArtists(result, metadata.Artists, "Deezer"))
                {
                    LogService.Info("[ArtistEnrich] Expanded '" + result.Title + "' from Deezer: " + string.Join("; ", result.Artists));
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("[ArtistEnrich] Deezer lookup failed for '" + result.Title + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when skipped or when Discogs found nothing. A non-null result is a found
        /// match, even when it added no new fields. The caller can then use it as the enrichment
        /// source.
        /// </summary>
        private async Task<MbEnrichmentResult?> TryFillMissingFieldsWithDiscogsAsync(AcrRecognitionResult result)
        {
            if (!MetadataMergePolicy.HasMissingEnrichmentFields(result) ||
                string.IsNullOrWhiteSpace(result.Artist) ||
                string.IsNullOrWhiteSpace(result.Title) ||
                MetadataMergePolicy.IsMissingAlbum(result.Album))
            {
                return null;
            }

            await RateLimitAsync();
            var metadata = await DiscogsCoverHelper.GetMetadataAsync(result.Artist!, result.Title!, result.Album, 500);
            if (!metadata.Found)
            {
                return null;
            }

            var applied = MetadataMergePolicy.ApplyMissingFields(result, metadata);
            LogService.Info($"[Discogs] Supplemental metadata {(applied ? "applied" : "matched without new fields")}: title='{result.Title}', year='{result.Year}', genre='{result.Genre}', track={result.TrackNumber}, disc={result.DiscNumber}");
            return metadata;
        }

        private static void LogMetadataMerge(AcrRecognitionResult result, string source)
        {
            var artists = string.Join("; ", ArtistMetadata.Normalize(result.Artists));
            LogService.Info($"[MetadataMerge] source={source}, title='{result.Title}', year='{result.Year}'({result.YearSource}), genre='{result.Genre}'({result.GenreSource}), track={result.TrackNumber}({result.TrackNumberSource}), disc={result.DiscNumber}({result.DiscNumberSource}), artist='{result.Artist}', artists=[{artists}]({result.ArtistsSource})");
        }

        /// <summary>
        /// Returns an empty string when no URL is found, and otherwise the download result. The URL
        /// is cached only after a successful download, and only when cache writes are allowed and a
        /// key exists.
        /// </summary>
        private async Task<string> TrySmartFallbackCoverLookupAsync(AcrRecognitionResult result, string cacheKey, string phase, bool allowCoverCacheWrites = true, bool allowArtistFallback = true)
        {
            LogService.Info("[Cover] Trying smart fallback cover lookup (" + phase + ")...");
            string? fallbackUrl = await AlbumCoverHelper.GetCoverUrlSmartAsync(result.Artist ?? "", result.Album ?? "", result.Title ?? "", 500, allowArtistFallback: allowArtistFallback);
            if (string.IsNullOrWhiteSpace(fallbackUrl))
            {
                return "";
            }

            LogService.Info("Cover source=SmartFallback url=" + fallbackUrl);
            var fallbackCoverPath = await TryDownloadCoverAsync(fallbackUrl, result);
            if (allowCoverCacheWrites && !string.IsNullOrEmpty(fallbackCoverPath) && !string.IsNullOrEmpty(cacheKey))
            {
                _coverCache[cacheKey] = fallbackUrl;
            }
            return fallbackCoverPath;
        }

        /// <summary>Spaces metadata/cover API requests by ApiRateLimitSeconds across all callers.</summary>
        private async Task RateLimitAsync()
        {
            // Negative settings are clamped to zero, which disables waiting.
            TimeSpan gap = TimeSpan.FromSeconds(Math.Max(0, _appSettings.ApiRateLimitSeconds));
            TimeSpan wait;
            lock (_rateLimitLock)
            {
                DateTime now = DateTime.UtcNow;
                DateTime next = _lastApiRequestTime + gap;
                wait = next > now ? next - now : TimeSpan.Zero;
                _lastApiRequestTime = wait > TimeSpan.Zero ? next : now;
            }

            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait);
            }
        }
    }
}
