/*
 * Downloads cover images, checks them, saves them, then writes accepted covers and filled-in
 * metadata to both the database and the audio file's tags; separately it decides whether a
 * requested song cut is accepted and finalizes the active recording segment. A background task
 * snapshots the track row, gets enrichment and a cover, and can search for a verified upgrade of a
 * player cover. It then passes the snapshot to UpdateCoverOnlyAsync, which holds a per-track lock,
 * discards the result if the track's identity changed, and decides whether the new cover may
 * replace the old one. The cut path serializes on _audioEventGate, then _cutArbiterLock, then
 * _stateLock. Along the way it records SMTC metadata samples, applies a cooldown, may defer the
 * boundary, and sets the pending fields the next file reads. If finalizing fails, it rolls the
 * segment state back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using PrivoTra.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using NAudio.Wave;
using Point = System.Windows.Point;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Try download cover from URL with single verification logic
        /// </summary>
        private async Task<string> TryDownloadCoverAsync(string? url, AcrRecognitionResult result)
        {
            // Placeholder URLs return at once with no network call. An empty string is this
            // method's only failure value on every exit, and callers test the result with
            // IsNullOrEmpty.
            if (DeezerCoverHelper.IsPlaceholderUrl(url))
            {
                LogService.Warning($"[Cover] Skipping placeholder URL: {url}");
                return "";
            }

            // Cover Art Archive responds slower, so it gets a longer budget.
            int timeoutSeconds = url!.Contains("coverartarchive.org") ? 12 : 8;
            // One token bounds both the header wait and the body read, so the 12 or 8 second
            // budget covers the whole download. When it fires, the OperationCanceledException
            // handler below logs a timeout, and the finally block disposes the source.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                // The downloading status is raised before the request, so the UI shows progress
                // even when the download then fails.
                StatusMessageChanged?.Invoke(this,
                    new StatusMessageEventArgs(R("MsgDownloadingCover"), StatusMessageType.Normal));

                // ResponseHeadersRead returns once headers arrive, so the status code is checked
                // before any body bytes are read; the body is read later under the same token and
                // the size cap.
                using var response =
                    await _httpClient!.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    // A 404 is logged at Info and any other non-success status at Warning; both
                    // return an empty string, so the caller treats them alike.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // 404 是常见错误（URL 可能已过期），不记录为 Warning
                        LogService.Info($"[Cover] 404 Not Found (URL may be outdated): {url}");
                    }
                    else
                    {
                        LogService.Warning(
                            $"[Cover] Download failed (HTTP {(int)response.StatusCode}): {url}");
                    }

                    return "";
                }

                if (response.Content == null)
                {
                    return "";
                }

                // 20 MiB cap on the downloaded image.
                const int MAX_COVER_BYTES = 20 * 1024 * 1024;
                // The cap is 20 × 1024 × 1024 = 20,971,520 bytes; what happens to a larger body is
                // decided by CoverContentReader.ReadAsync.
                var imageBytes = await CoverContentReader.ReadAsync(response.Content, cts.Token, MAX_COVER_BYTES);

                // This single check both decodes the image header and enforces the minimum size;
                // the width and height it returns are reused in the success log.
                if (!IsValidDownloadedCover(url, imageBytes, out var width, out var height))
                {
                    return "";
                }

                var safeName = result.Artist + "_" + result.Album;
                // The saved file's name is derived from artist and album; the returned path is
                // what gets stored as the track's CoverArtUrl later.
                var path = ImageHelper.SaveCoverToDisk(imageBytes, GetCoversPath(), safeName, 500);

                // Kilobytes use integer division, so a 150,000-byte image logs as 146KB.
                LogService.Info($"[Cover] Downloaded {imageBytes.Length / 1024}KB ({width}x{height}) from: {url}");
                return path;
            }
            catch (OperationCanceledException)
            {
                // HttpClient cancellations derive from OperationCanceledException, so both this
                // token's timeout and a client-level timeout land here instead of in the generic
                // handler.
                LogService.Warning($"[Cover] Download timeout (>{timeoutSeconds}s): {url}");
                return "";
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error or an exception from saving to disk,
                // is logged and reported as no cover.
                LogService.Error($"[Cover] Unexpected download error: {url}", ex);
                return "";
            }
            finally
            {
                cts?.Dispose();
            }
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so calling this
        /// before every save and every upgrade search is harmless; it is rooted at the configured
        /// output path.
        /// </summary>
        private string GetCoversPath()
        {
            string path = Path.Combine(_appSettings.OutputPath, "Covers");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The dimensions come out through out parameters even on failure, because
        /// TryGetImageDimensions assigns them before either check runs.
        /// </summary>
        private static bool IsValidDownloadedCover(string url, byte[] imageBytes, out int width, out int height)
        {
            if (!ImageHelper.TryGetImageDimensions(imageBytes, out width, out height))
            {
                // The null-conditional length keeps the log from throwing when no bytes were read.
                LogService.Warning($"[Cover] Downloaded data is not a readable image ({imageBytes?.Length ?? 0} bytes): {url}");
                return false;
            }

            // Either side below MinValidCoverDimensionPixels rejects the image, so a wide but
            // short banner fails just like a tiny square.
            if (width < MinValidCoverDimensionPixels || height < MinValidCoverDimensionPixels)
            {
                LogService.Warning($"[Cover] Downloaded image too small ({width}x{height}): {url}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns immediately and does the work on the thread pool; the task is discarded, so
        /// every exception is caught inside the lambda rather than left unobserved.
        /// </summary>
        private void AsyncDownloadCoverForTrack(int trackId, AcrRecognitionResult result,
            bool skipCoverDownload = false, bool allowCoverOverride = false)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Pre-fetch the expected track for the compare done before the update.
                    RecordedTrack? expectedTrack;
                    // The snapshot is read in its own short-lived context and passed on as
                    // expectedTrack, so UpdateCoverOnlyAsync can tell whether the row changed
                    // while the network work ran.
                    await using (var db = new MusicDbContext())
                    {
                        expectedTrack = await db.Tracks.FindAsync(trackId);
                    }

                    // A missing row, for example a track merged away in the meantime, ends the
                    // task quietly without a status update.
                    if (expectedTrack == null)
                    {
                        return;
                    }

                    if (skipCoverDownload)
                    {
                        LogService.Info($"[Enrich] Starting async info enrichment for Track {trackId} (skip cover download)");
                    }
                    else
                    {
                        LogService.Info($"[Cover] Starting async cover download for Track {trackId}");
                    }

                    // playerCover requires both the "Player" source and an existing file.
                    // isUserManualCover is true for any existing cover file whatever its source,
                    // so a player cover also suppresses the plain online download.
                    bool playerCover = expectedTrack.CoverSource == "Player" &&
                                        File.Exists(expectedTrack.CoverArtUrl);
                    bool isUserManualCover = File.Exists(expectedTrack.CoverArtUrl);

                    // Enrichment runs even when the online cover download is skipped. Identity
                    // verification is requested only when a player cover is about to be checked
                    // for an upgrade.
                    var(coverPath, enrichment) = await EnrichAndDownloadCoverAsync(result,
                        skipCoverDownload || isUserManualCover, // Skip online download if a cover file exists
                        false, false,
                        allowSmartArtistFallback: true,
                        verifyCoverIdentity: playerCover && !skipCoverDownload);

                    // Player covers are only a fallback: look for a verified upgrade.
                    CoverReplacementEvidence? coverEvidence = null;
                    if (playerCover && !skipCoverDownload)
                    {
                        // Both candidate URLs may be null. The upgrade result replaces coverPath
                        // outright, so for a player cover only a verified upgrade path, or an
                        // empty one, reaches the update; its evidence feeds the acceptance check
                        // there.
                        var upgrade = await CoverUpgradeSearch.FindVerifiedAsync(_httpClient!, expectedTrack.CoverArtUrl,
                            new[] { enrichment?.CoverUrl, result.AcrCoverUrl },
                            GetCoversPath(), enrichment?.CoverIdentity, _cancellationTokenSource.Token);
                        coverPath = upgrade.Path;
                        coverEvidence = upgrade.Evidence;
                    }


                    // An empty coverPath and a not-found enrichment together mean there is nothing
                    // to write.
                    bool hasCover = !string.IsNullOrEmpty(coverPath);
                    bool hasEnrichment = enrichment?.Found == true;

                    // UpdateCoverOnlyAsync may still refuse, for example when the title, artist or
                    // album changed, and then returns false.
                    if (hasCover || hasEnrichment)
                    {
                        // ⭐ Update to database and file (don't overwrite manual covers)
                        bool ok = await UpdateCoverOnlyAsync(trackId, coverPath, enrichment, false, expectedTrack, coverEvidence: coverEvidence);

                        // ⭐ Send cover update notification to UI (only on successful update)
                        if (ok && hasCover)
                        {
                            await using var updateCoverDb = new MusicDbContext();
                            // The row is re-read because UpdateCoverOnlyAsync can return true
                            // through its info-only path after blanking a rejected cover. Only a
                            // stored path equal to coverPath proves the new file is in use.
                            var currentTrack = await updateCoverDb.Tracks.FindAsync(trackId);
                            if (currentTrack?.CoverArtUrl != coverPath)
                            {
                                // Cover wasn't replaced (e.g. manual cover) — don't emit a misleading event
                                return;
                            }
                            else
                            {
                                // The event carries the new file path only after the database row
                                // was confirmed to point at it.
                                TrackCoverUpdated?.Invoke(this, new TrackCoverUpdatedEventArgs
                                {
                                    TrackId = trackId,
                                    CoverPath = coverPath
                                });

                                LogService.Info($"[Cover] Track {trackId} cover updated successfully");
                            }
                        }

                        // This case arises when enrichment succeeded but no cover was downloaded
                        // at all.
                        if (ok && hasEnrichment && !hasCover)
                        {
                            LogService.Info($"[Enrich] Track {trackId} info enriched successfully (no cover found)");
                        }
                    }
                    else
                    {
                        LogService.Info($"[Cover] No cover or enrichment data found for Track {trackId}");

                        // Even no cover, still notified UI end status (no info found)
                        var statusKey = IsRecording ? "StatusListening" : "StatusStandby";
                        // Resets the status line away from the downloading message, choosing the
                        // listening or standby text from IsRecording at this moment.
                        StatusMessageChanged?.Invoke(this,
                            new StatusMessageEventArgs(R(statusKey), StatusMessageType.Normal));
                    }

                    // Reached after every outcome above except the early returns and exceptions;
                    // the retry decision itself is left to QueueMetadataRetryIfNeededAsync.
                    await QueueMetadataRetryIfNeededAsync(trackId);
                }
                catch (Exception ex)
                {
                    // Even on failure the status message is reset, so the UI is not left showing
                    // that a cover is downloading.
                    LogService.Error($"[Cover] Async cover download failed for Track {trackId}", ex);
                    // Also notified UI end status even if error
                    var statusKey = IsRecording ? "StatusListening" : "StatusStandby";
                    StatusMessageChanged?.Invoke(this,
                        new StatusMessageEventArgs(R(statusKey), StatusMessageType.Normal));
                }
            });
        }

        /// <summary>
        /// 静默更新已存在音轨的封面（异步版本）
        /// </summary>
        /// <param name="coverPath">封面路径</param>
        /// <param name="allowCoverOverride">Whether coverPath should replace an existing cover.
        /// False: an existing or manual cover is only replaced by an accepted upgrade.
        /// True: the cover was chosen by the user and replaces the existing one, unless
        ///       that cover changed since expectedTrack was read.</param>
        private async Task<bool> UpdateCoverOnlyAsync(int trackId, string? coverPath,
            MbEnrichmentResult? enrichment = null, bool allowCoverOverride = false, RecordedTrack? expectedTrack = null,
            Func<MusicDbContext>? createContext = null, CoverReplacementEvidence? coverEvidence = null)
        {
            // The per-track lock serializes every mutation of this track and is held until the
            // method returns, including up to four 3-second retry waits below.
            using var trackLock = await TrackMutationCoordinator.EnterAsync(trackId);

            // Use (or create) DbContext
            var db = createContext?.Invoke() ?? new MusicDbContext();
            // A caller-supplied factory can provide the context; either way the context is
            // disposed in the finally block.
            try
            {
                var track = await db.Tracks.FindAsync(trackId);
                // Without a row or an existing audio file there is nothing to tag, so the result
                // is false and no event follows.
                if (track == null || !File.Exists(track.FilePath))
                {
                    // ⭐ 关键优化：检查音轨是否还存在（可能已被合并删除）
                    LogService.Info($"[Cover] Track {trackId} or file not found, skipping cover update (may have been merged)");
                    return false;
                }

                // ⭐ Compare current database row with the version captured when the
                // download began, before writing the file/database.
                if (expectedTrack != null)
                {
                    // An ordinal change in Artist, Title or Album since the snapshot discards the
                    // whole result, both cover and enrichment, because they were fetched for the
                    // old identity.
                    if (!string.Equals(track.Artist, expectedTrack.Artist, StringComparison.Ordinal) ||
                        !string.Equals(track.Title, expectedTrack.Title, StringComparison.Ordinal) ||
                        !string.Equals(track.Album, expectedTrack.Album, StringComparison.Ordinal))
                    {
                        LogService.Info($"[Cover] Track {trackId} identity changed; result discarded");
                        return false;
                    }
                }

                // ⭐ Existing cover handling.
                bool hasUsableOldCover = !string.IsNullOrWhiteSpace(track.CoverArtUrl) &&
                                         File.Exists(track.CoverArtUrl);
                // Cover paths are compared ignoring case and sources exactly; without a snapshot
                // this is false, which blocks the upgrade branch below.
                bool existingCoverWasRead = expectedTrack != null &&
                                            string.Equals(track.CoverArtUrl, expectedTrack.CoverArtUrl,
                                                StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(track.CoverSource, expectedTrack.CoverSource, StringComparison.Ordinal);
                // With override, the cover is accepted when there is no snapshot or the cover is
                // unchanged since it. Without override, it is accepted when no usable file exists
                // and the source is not "Manual". Otherwise it needs an unchanged cover,
                // CanReplace and IsAcceptedReplacement. Example: an existing "Online" file with no
                // snapshot is rejected.
                bool acceptCover = allowCoverOverride
                    ? expectedTrack == null || existingCoverWasRead
                    : !(hasUsableOldCover || track.CoverSource == "Manual") ||
                      (existingCoverWasRead &&
                       CoverUpgradePolicy.CanReplace(track.CoverSource, track.CoverArtUrl, expectedTrack?.CoverArtUrl, manual: false) &&
                       CoverUpgradePolicy.IsAcceptedReplacement(track.CoverArtUrl, coverPath, coverEvidence, track.Title, track.Artist, track.Album));
                // A rejected cover is blanked rather than returned, so enrichment can still be
                // saved on its own.
                if (!acceptCover)
                {
                    // Keep existing cover - an existing or manual cover is only replaced
                    // by an accepted upgrade.
                    coverPath = "";
                }

                // ⭐ Enrichment only fills blank fields.
                bool infoEnriched = false;
                bool artistEnriched = false;
                if (enrichment != null && enrichment.Found)
                {
                    // This snapshot of the fields before the merge is what the change logs below,
                    // and the Performers decision, compare against.
                    var preEnrichment = new
                    {
                        track.Album,
                        track.Artist,
                        track.Year,
                        track.Genre,
                        track.TrackNumber,
                        track.DiscNumber
                    };

                    // Per the merge policy's role, only blank fields are filled; the return value
                    // says whether anything changed and selects the info-only path below.
                    infoEnriched = MetadataMergePolicy.ApplyMissingFields(track, enrichment);
                    // artistEnriched later forces a rewrite of the Performers tag even when only
                    // one artist is known.
                    artistEnriched = !string.Equals(preEnrichment.Artist, track.Artist, StringComparison.Ordinal);

                    if (artistEnriched)
                    {
                        LogService.Info($"[Enrich] Track {trackId} Artists enriched: '{track.Artist}'");
                    }

                    if (!string.Equals(preEnrichment.Album, track.Album, StringComparison.Ordinal))
                    {
                        LogService.Info($"[Enrich] Track {trackId} Album enriched: '{track.Album}'");
                    }

                    if (!string.Equals(preEnrichment.Year, track.Year, StringComparison.Ordinal))
                    {
                        LogService.Info($"[Enrich] Track {trackId} Year enriched: '{track.Year}'");
                    }

                    if (!string.Equals(preEnrichment.Genre, track.Genre, StringComparison.Ordinal))
                    {
                        LogService.Info($"[Enrich] Track {trackId} Genre enriched: '{track.Genre}'");
                    }

                    if (preEnrichment.TrackNumber != track.TrackNumber)
                    {
                        LogService.Info($"[Enrich] Track {trackId} TrackNumber enriched: '{track.TrackNumber}'");
                    }

                    if (preEnrichment.DiscNumber != track.DiscNumber)
                    {
                        LogService.Info($"[Enrich] Track {trackId} DiscNumber enriched: '{track.DiscNumber}'");
                    }
                }

                // ⭐ A cover is only written when an accepted cover file exists
                bool hasCover = !string.IsNullOrEmpty(coverPath) && File.Exists(coverPath);

                // With neither a cover nor any changed field, nothing is saved and the caller gets
                // false.
                if (!hasCover && !infoEnriched)
                {
                    LogService.Info($"[Cover] No cover to update and no info to enrich for Track {trackId}");
                    return false;
                }

                // ⭐ Info-only-enrichment path (no accepted cover)
                if (infoEnriched && !hasCover)
                {
                    LogService.Info($"[Enrich] Track {trackId} only enriching info (no accepted cover)");

                    try
                    {
                        // For formats IsTagWriteSupported rejects, only the database row is
                        // updated; the tag write is skipped, not failed.
                        if (IsTagWriteSupported(track.FilePath))
                        {
                            // The file is opened, edited and saved inside the using block, so its
                            // handle is closed before any rename below. A throw here skips the
                            // database save and returns false.
                            using (var infoTagFile = TagLib.File.Create(track.FilePath))
                            {
                                // Only write non-empty metadata; avoid clearing existing tags
                                if (!string.IsNullOrEmpty(track.Album))
                                    infoTagFile.Tag.Album = track.Album;
                                if (!string.IsNullOrWhiteSpace(track.AlbumArtist))
                                    infoTagFile.Tag.AlbumArtists = new[] { track.AlbumArtist };
                                // Performers are rewritten when the artist field changed or the
                                // enrichment lists two or more artists, even if the stored Artist
                                // column itself stayed the same.
                                var tagArtists = ArtistMetadata.Normalize(enrichment?.Artists);
                                if (artistEnriched || tagArtists.Length > 1)
                                    infoTagFile.Tag.Performers = ArtistMetadata.GetTagPerformers(track.Artist, tagArtists);
                                // A Year that is not a plain unsigned number fails TryParse and
                                // leaves the tag's year untouched.
                                if (!string.IsNullOrEmpty(track.Year) && uint.TryParse(track.Year, out var yr))
                                    infoTagFile.Tag.Year = yr;
                                if (!string.IsNullOrEmpty(track.Genre))
                                    infoTagFile.Tag.Genres = new[] { track.Genre };
                                // Track and disc numbers are cast straight to uint from the
                                // nullable int values.
                                if (track.TrackNumber.HasValue)
                                    infoTagFile.Tag.Track = (uint)track.TrackNumber.Value;
                                if (track.DiscNumber.HasValue)
                                    infoTagFile.Tag.Disc = (uint)track.DiscNumber.Value;
                                infoTagFile.Save();
                            }
                        }
                        else
                        {
                            LogService.Info(
                                $"[Enrich] Track {trackId} format doesn't support tags, only updating database");
                        }

                        // ⭐ Rename file if filename pattern includes Album and album was enriched
                        if (!string.IsNullOrEmpty(_appSettings.FilenamePattern) &&
                            _appSettings.FilenamePattern.Contains("%Album%"))
                        {
                            // The rename runs whenever the pattern contains %Album%, whether or
                            // not the album changed. An empty result means no rename, and FilePath
                            // is updated before SaveChangesAsync so the row follows the file.
                            var newFilePath = RenameTrackFile(track);
                            if (!string.IsNullOrEmpty(newFilePath))
                            {
                                track.FilePath = newFilePath;
                            }
                        }

                        // Save to database
                        await db.SaveChangesAsync();

                        LogService.Info($"[Enrich] Track {trackId} info enriched successfully");

                        // 通知前端 library 有更新（添加新专辑到列表）
                        RaiseLibraryShouldRefresh();

                        // Returning true here with an empty coverPath is why the caller re-reads
                        // the row before raising TrackCoverUpdated.
                        return true;
                    }
                    catch (Exception enrichEx)
                    {
                        LogService.Error($"[Enrich] Failed to enrich info for Track {trackId}", enrichEx);
                        return false;
                    }
                }

                // 检查格式是否支持标签
                if (!IsTagWriteSupported(track.FilePath))
                {
                    // Reaching here means a cover was accepted, since both no-cover outcomes
                    // returned above. CoverSource becomes "Manual" only for an override, otherwise
                    // "Online".
                    LogService.Info($"[Cover] Track {trackId} format doesn't support tags, only updating database");

                    // 只更新数据库
                    if (hasCover)
                    {
                        track.CoverArtUrl = coverPath;
                        track.CoverSource = allowCoverOverride ? "Manual" : "Online";
                    }

                    await db.SaveChangesAsync();
                    RaiseLibraryShouldRefresh();
                    return true;
                }

                // 🔧 重试机制：文件可能被占用
                int maxRetries = 5;
                // Five attempts with 3000 ms between them give at most four waits, 12 seconds in
                // all, before the last failure is final.
                int retryDelayMs = 3000;

                // Each attempt reopens the file and rewrites every tag. Because the database save
                // is inside the same try, a concurrency conflict is retried along with file locks.
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    try
                    {
                        using (var tagFile = TagLib.File.Create(track.FilePath))
                        {
                            // Set new cover
                            var picture = new TagLib.Picture(coverPath!)
                            {
                                Type = TagLib.PictureType.FrontCover,
                                Description = "Cover"
                            };

                            // Assigning a one-element array replaces every existing picture with
                            // the single front cover.
                            tagFile.Tag.Pictures = new TagLib.IPicture[] { picture };

                            // ⭐ Also update info when updating file
                            if (infoEnriched)
                            {
                                // Only write non-empty metadata; avoid clearing existing tags
                                if (!string.IsNullOrEmpty(track.Album))
                                    tagFile.Tag.Album = track.Album;
                                if (!string.IsNullOrWhiteSpace(track.AlbumArtist))
                                    tagFile.Tag.AlbumArtists = new[] { track.AlbumArtist };
                                var tagArtists = ArtistMetadata.Normalize(enrichment?.Artists);
                                if (artistEnriched || tagArtists.Length > 1)
                                    tagFile.Tag.Performers = ArtistMetadata.GetTagPerformers(track.Artist, tagArtists);
                                if (!string.IsNullOrEmpty(track.Year) && uint.TryParse(track.Year, out var yr))
                                    tagFile.Tag.Year = yr;
                                if (!string.IsNullOrEmpty(track.Genre))
                                    tagFile.Tag.Genres = new[] { track.Genre };
                                if (track.TrackNumber.HasValue)
                                    tagFile.Tag.Track = (uint)track.TrackNumber.Value;
                                if (track.DiscNumber.HasValue)
                                    tagFile.Tag.Disc = (uint)track.DiscNumber.Value;
                            }

                            tagFile.Save();
                        }

                        // Row fields change only after the tag save succeeded, so a failed write
                        // leaves the row pointing at the old cover.
                        track.CoverArtUrl = coverPath;
                        track.CoverSource = allowCoverOverride ? "Manual" : "Online";

                        // ⭐ Rename file if filename pattern includes Album and album was enriched
                        if (infoEnriched && !string.IsNullOrEmpty(_appSettings.FilenamePattern) &&
                            _appSettings.FilenamePattern.Contains("%Album%"))
                        {
                            // Unlike the info-only path, a rename here also requires that fields
                            // were enriched.
                            var newFilePath = RenameTrackFile(track);
                            if (!string.IsNullOrEmpty(newFilePath))
                            {
                                track.FilePath = newFilePath;
                            }
                        }

                        // If this save throws a concurrency conflict, the next attempt rewrites
                        // the tags and fields again before saving.
                        await db.SaveChangesAsync();

                        LogService.Info(
                            $"[Cover] Successfully updated cover for Track {trackId} (retry {retry}){(infoEnriched ? " with enriched info" : "")}");

                        // 如果同时更新了信息，通知UI刷新
                        if (infoEnriched)
                        {
                            // The library refresh is raised only when metadata changed; a
                            // cover-only change relies on the caller's TrackCoverUpdated event.
                            RaiseLibraryShouldRefresh();
                        }

                        return true;
                    }
                    catch (IOException) when (retry < maxRetries - 1)
                    {
                        // 文件被占用，等待后重试
                        LogService.Info($"[Cover] File in use for Track {trackId}, retry {retry + 1}/{maxRetries} in {retryDelayMs}ms");
                        // The filter retry < maxRetries - 1 lets attempts 0 to 3 wait and loop. On
                        // attempt 4 the filter is false and the unfiltered handlers below return
                        // false.
                        await Task.Delay(retryDelayMs);
                    }
                    catch (UnauthorizedAccessException) when (retry < maxRetries - 1)
                    {
                        LogService.Info($"[Cover] Access denied for Track {trackId}, retry {retry + 1}/{maxRetries} in {retryDelayMs}ms");
                        await Task.Delay(retryDelayMs);
                    }
                    catch (DbUpdateConcurrencyException) when (retry < maxRetries - 1)
                    {
                        // On the final attempt a concurrency conflict has no dedicated handler and
                        // falls through to the generic Exception catch.
                        LogService.Info($"[Cover] Concurrency conflict for Track {trackId}, retry {retry + 1}/{maxRetries} in {retryDelayMs}ms");
                        await Task.Delay(retryDelayMs);
                    }
                    catch (IOException)
                    {
                        LogService.Error($"[Cover] File still in use for Track {trackId} after {maxRetries} retries (total wait: {maxRetries * retryDelayMs / 1000}s)", null);
                        return false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        LogService.Error($"[Cover] Access still denied for Track {trackId} after {maxRetries} retries", null);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"[Cover] Fatal error updating cover for Track {trackId}", ex);
                        return false;
                    }
                }

                return false;
            }
            finally
            {
                // The context is disposed whether it came from the factory or was created here.
                if (db != null) await db.DisposeAsync();
            }
        }

        /// <summary>Checks if the audio format supports metadata tags</summary>
        public bool IsTagWriteSupported(string filePath)
        {
            // The extension is lowercased, so "SONG.WAV" is treated as ".wav"; a path without an
            // extension yields "" and counts as supported.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();

            // These formats don't support tags in our implementation
            string[] unsupportedFormats = { ".wav", ".ac3", ".au", ".alac", ".mka" };

            return !unsupportedFormats.Contains(extension);
        }

        // Attaches identity evidence to a cover candidate. When the recognized album is
        // missing, a second catalog is asked to corroborate the candidate's album.
        private static async Task CaptureCoverIdentityAsync(AcrRecognitionResult requested,
            MbEnrichmentResult candidate)
        {
            // Candidates without a result or cover URL leave CoverIdentity unset.
            if (!candidate.Found || string.IsNullOrWhiteSpace(candidate.CoverUrl)) return;
            // For SMTC results the album comes from PlayerCoverAlbum, or "" when that is null,
            // never from requested.Album.
            string? recognizedAlbum = requested.Source == "SMTC"
                ? requested.PlayerCoverAlbum ?? "" : requested.Album;
            var evidence = new CoverIdentityEvidence(requested.Title, requested.Artist,
                recognizedAlbum, CoverCatalogIdentity.From(candidate));
            // Corroboration is sought only when the recognized album is missing and the evidence
            // would match if the candidate's album had been requested; the with expression tests a
            // copy and leaves evidence unchanged.
            if (MetadataMergePolicy.IsMissingAlbum(recognizedAlbum)
                && (evidence with { RequestedAlbum = candidate.Album })
                    .Matches(requested.Title, requested.Artist, candidate.Album))
            {
                try
                {
                    // The cross-check asks the other catalog: a Deezer candidate is checked
                    // against MusicBrainz, any other source against Deezer, using the normalized
                    // title.
                    var catalogCheck = candidate.Source == "Deezer"
                        ? MusicBrainzHelper.EnrichAsync(requested.Artist,
                            CoverIdentityEvidence.NormalizeTitle(requested.Title), null)
                        : DeezerCoverHelper.GetTrackMetadataAsync(requested.Artist,
                            CoverIdentityEvidence.NormalizeTitle(requested.Title), null);
                    // WaitAsync throws TimeoutException after 5 seconds, which the catch turns
                    // into an Info log; the lookup task itself keeps running.
                    var corroboration = await catalogCheck.WaitAsync(TimeSpan.FromSeconds(5));
                    if (corroboration.Found)
                        evidence = evidence with { Corroboration = CoverCatalogIdentity.From(corroboration) };
                }
                catch (Exception ex) { LogService.Info("[CoverUpgrade] Catalog corroboration unavailable: " + ex.Message); }
            }
            // Evidence is attached even when corroboration was skipped or failed; in that case it
            // carries only the requested identity and the candidate's catalog identity.
            candidate.CoverIdentity = evidence;
        }

        public event EventHandler<TrackPersistedEventArgs>? TrackPersisted;

        private static string NewCorrelationId()
        {
            // Format "N" gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        private void RegisterCorrelationForWavPath(string? wavPath, string? correlationId)
        {
            // Blank paths or ids are ignored, and a later registration for the same path
            // overwrites the earlier id.
            if (string.IsNullOrWhiteSpace(wavPath) || string.IsNullOrWhiteSpace(correlationId))
            {
                return;
            }

            lock (_correlationLock)
            {
                _wavPathToCorrelationId[wavPath] = correlationId;
            }
        }

        private string GetCorrelationIdForWavPath(string? wavPath)
        {
            if (string.IsNullOrWhiteSpace(wavPath))
            {
                return "";
            }

            lock (_correlationLock)
            {
                // An unknown or blank path yields "", the same value callers get for "no
                // correlation".
                return _wavPathToCorrelationId.TryGetValue(wavPath, out var correlationId) ? correlationId : "";
            }
        }

        private void AddSmtcMetadataSample(MediaInfo info, DateTime utc)
        {
            // This shares _cutArbiterLock with the cut decisions in RequestCutCore, which already
            // hold it when they record samples.
            lock (_cutArbiterLock)
            {
                _smtcMetadataSamples.Add((utc, info));
                if (_smtcMetadataSamples.Count > SMTC_METADATA_SAMPLE_MAX)
                {
                    // Trimming removes the oldest-inserted entries, so when the list reaches
                    // SMTC_METADATA_SAMPLE_MAX + 1 entries, exactly one entry at index 0 is
                    // dropped.
                    int overflow = _smtcMetadataSamples.Count - SMTC_METADATA_SAMPLE_MAX;
                    _smtcMetadataSamples.RemoveRange(0, overflow);
                }
            }
        }

        /// <summary>Returns the metadata sample closest to utc, if it lies within 3 seconds.</summary>
        private MediaInfo? PickSmtcMetadataNearest(DateTime utc)
        {
            lock (_cutArbiterLock)
            {
                if (_smtcMetadataSamples.Count == 0)
                {
                    return null;
                }

                int nearestIndex = -1;
                long nearestDistance = long.MaxValue;
                // This is a linear scan over every sample, and the strict < keeps the
                // earlier-inserted sample when two are equally close.
                for (int i = 0; i < _smtcMetadataSamples.Count; i++)
                {
                    long distance = Math.Abs((_smtcMetadataSamples[i].Item1 - utc).Ticks);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestIndex = i;
                    }
                }

                if (nearestIndex < 0)
                {
                    return null;
                }

                // The 3-second window is inclusive: a sample 2.5 seconds away is returned, one 3.5
                // seconds away gives null.
                if (Math.Abs((_smtcMetadataSamples[nearestIndex].Item1 - utc).Ticks) > TimeSpan.FromSeconds(3).Ticks)
                {
                    return null;
                }

                return _smtcMetadataSamples[nearestIndex].Item2;
            }
        }

        /// <summary>
        /// Both public entry points take _audioEventGate, so cut requests from media events,
        /// timeline jumps and silence never run RequestCutCore concurrently.
        /// </summary>
        private bool RequestCut(CutTriggerSource triggerSource, MediaInfo? meta, MediaInfo? boundaryGuardMeta = null)
        {
            lock (_audioEventGate)
            {
                return RequestCutCore(triggerSource, meta, boundaryGuardMeta, null);
            }
        }

        private bool RequestCutWithBoundarySignal(CutTriggerSource triggerSource, MediaInfo? meta = null,
            MediaInfo? boundaryGuardMeta = null, BoundarySignalTiming? boundarySignal = null)
        {
            lock (_audioEventGate)
            {
                return RequestCutCore(triggerSource, meta, boundaryGuardMeta, boundarySignal);
            }
        }

        private bool RequestCutCore(CutTriggerSource triggerSource, MediaInfo? meta, MediaInfo? boundaryGuardMeta = null,
            BoundarySignalTiming? boundarySignal = null)
        {
            // Wall-clock and Stopwatch timestamps are both captured at entry; the boundary logs
            // use them to report latency up to acceptance.
            var enteredUtc = DateTime.UtcNow;
            long enteredTimestamp = Stopwatch.GetTimestamp();
            var signalTiming = LogBoundaryCutEntered(triggerSource, enteredUtc, enteredTimestamp, boundarySignal);
            var previousSegmentState = SegmentLifecycleState.Listening;
            string source = triggerSource.ToString();
            var guardMeta = boundaryGuardMeta ?? meta;

            // The SMTC cache is updated before any rejection, so even refused requests record the
            // latest metadata. The update time and remembered identity change only when the track
            // key differs.
            if (meta != null && IsSmtcCacheWriteEnabled)
            {
                bool sameTrack = IsSameSmtcTrackKey(_latestSmtcMetadata, meta);
                _latestSmtcMetadata = meta;
                if (!sameTrack)
                {
                    _lastSmtcUpdateTime = DateTime.Now;
                    RememberLastSmtcIdentity(meta, enteredUtc);
                }

                AddSmtcMetadataSample(meta, enteredUtc);
            }

            // While a transport boundary is pending and not yet completing, every trigger except
            // PauseStop is merged into it and reported as not cut.
            if (_pendingTransportBoundary != null && !_completingTransportBoundary &&
                triggerSource != CutTriggerSource.PauseStop)
            {
                TryMergePendingSongBoundary(triggerSource, guardMeta, boundarySignal?.MediaSession);
                return false;
            }

            // No writer or an already-silent segment means there is nothing to close.
            if (writer == null || isSilent)
            {
                return false;
            }

            if (!IsAutomaticSongSplittingEnabled())
            {
                LogService.Info($"[CutDecision] decision=reject reason=automatic_splitting_disabled src={source} meta={(meta != null ? "Y" : "N")} {GetCurrentSegmentDebugTag()}");
                return false;
            }

            if (!CanAcceptSmtcBoundary(triggerSource, guardMeta, out var guardReason))
            {
                LogService.Info($"[CutDecision] decision=reject reason=smtc_source_guard src={source} guard='{guardReason}' meta={(meta != null ? "Y" : "N")} boundaryMeta={(guardMeta != null ? "Y" : "N")} {GetCurrentSegmentDebugTag()}");
                return false;
            }

            bool protectStartupPrefix;
            lock (_cutArbiterLock)
            {
                // A pending boundary that reserved the arbiter bypasses the cooldown, but only
                // when it is completing now or the trigger is PauseStop.
                bool reservedByPendingBoundary = (_pendingTransportBoundary?.ArbiterReserved ?? false) &&
                                                 (_completingTransportBoundary || triggerSource == CutTriggerSource.PauseStop);
                // The arbiter refuses a request arriving within 2000 ms of the previous accepted
                // cut.
                if (!reservedByPendingBoundary &&
                    !_cutDecisionArbiter.TryAccept(triggerSource, enteredUtc, 2000, out var sinceLastMs, out var rejectStats))
                {
                    // A request that loses the cooldown can still apply its metadata to the
                    // current segment, unless a successor is already reserved for it.
                    if (meta != null && _currentSegmentContext?.Playback.ReservedSuccessor == null &&
                        TrySetCurrentSegmentMetadata(meta, "CutArbiterCooldownLoserComp", false, false, true))
                    {
                        _cutDecisionArbiter.RecordLoserCompensation();
                    }

                    LogService.Info($"[CutArbiter] decision=reject reason=cooldown src={source} meta={(meta != null ? "Y" : "N")} dtMs={sinceLastMs:F0} {FormatCutStats(rejectStats)} {GetCurrentSegmentDebugTag()}");
                    return false;
                }

                // A deferred media or timeline boundary returns true without finalizing; the cut
                // completes later through the pending transport boundary.
                if (!_completingTransportBoundary &&
                    (triggerSource == CutTriggerSource.MediaChange || triggerSource == CutTriggerSource.Timeline) &&
                    TryDeferSongBoundary(triggerSource, guardMeta, boundarySignal))
                {
                    return true;
                }

                // previousSegmentState is kept so every later failure can put the state machine
                // back where it was.
                if (!_segmentStateMachine.TryBeginFinalize(out previousSegmentState))
                {
                    LogService.Info($"[CutDecision] decision=reject reason=segment_state src={source} segState={_segmentStateMachine.CurrentState} {GetCurrentSegmentDebugTag()}");
                    return false;
                }

                var cutUtc = PlanSharedAudioBoundary(enteredUtc, triggerSource, boundarySignal);
                var completingBoundary = _completingTransportBoundary ? _pendingTransportBoundary : null;
                bool tentativeStartup = IsTentativeStartupBoundary(triggerSource, guardMeta);
                protectStartupPrefix = ShouldProtectStartupPrefix(triggerSource, guardMeta, boundarySignal,
                    completingBoundary?.SongEvidence);
                // These pending fields are read when the next file starts. The metadata boundary
                // is the earlier of the entry time, or the pending boundary time, and the cut
                // time: entry at T+0.2 s with the cut at T gives T.
                _pendingCutUtcForNextFile = cutUtc;
                var metadataBoundaryUtc = _completingTransportBoundary && _pendingTransportBoundary != null
                    ? _pendingTransportBoundary.Utc
                    : enteredUtc;
                _pendingMetadataBoundaryUtcForNextFile = metadataBoundaryUtc < cutUtc ? metadataBoundaryUtc : cutUtc;
                _pendingCutSourceForNextFile = source;

                var successor = tentativeStartup && guardMeta != null && HasUsableSmtcTrackIdentity(guardMeta)
                    ? new SmtcSessionIdentity(guardMeta, boundarySignal?.MediaSession)
                    : _currentSegmentContext?.Playback.ReservedSuccessor;
                // A successor is kept only for media or timeline cuts and only when it matches the
                // guard metadata's track key, or there is no guard metadata.
                _pendingSmtcSuccessor =
                    (triggerSource == CutTriggerSource.MediaChange || triggerSource == CutTriggerSource.Timeline) &&
                    successor != null && (guardMeta == null || IsSameSmtcTrackKey(successor.Info, guardMeta))
                        ? successor
                        : null;
                ArmPreReadyBoundaryGuard(cutUtc, triggerSource);

                lock (_boundaryLatchLock)
                {
                    _lastBoundarySourceLatched = source;
                    _lastBoundaryLatchedUtc = enteredUtc;
                }

                if (triggerSource == CutTriggerSource.MediaChange)
                {
                    // A media change forces a new file for the next 800 ms; the deadline is stored
                    // in ticks through Interlocked so other threads read a whole value.
                    Interlocked.Exchange(ref _forceStartNewFileUntilTicks, DateTime.Now.AddMilliseconds(800).Ticks);
                }
            }

            var stats = _cutDecisionArbiter.GetStats();
            LogBoundaryCutAccepted(triggerSource, signalTiming, enteredUtc, enteredTimestamp, DateTime.UtcNow,
                Stopwatch.GetTimestamp());
            LogBoundaryAudioObservation(triggerSource);
            LogService.Info($"[CutArbiter] decision=accept reason=ok src={source} meta={(meta != null ? "Y" : "N")} {FormatCutStats(stats)} {GetCurrentSegmentDebugTag()}");
            // The pending-finalize flag is set before any queued split is cancelled.
            _cutPendingFinalize = true;
            CancelPendingSplit("CutAccepted");

            lock (_stateLock)
            {
                // This re-check under _stateLock matters because writer or isSilent may have
                // changed since the earlier unlocked check; setting isSilent here is what marks
                // the segment as closing.
                if (writer == null || isSilent)
                {
                    _segmentStateMachine.RestoreState(previousSegmentState);
                    return false;
                }

                isSilent = true;
            }

            // Media changes and any source not listed map to SmtcMediaChanged.
            FinalizeReason finalizeReason = triggerSource switch
            {
                CutTriggerSource.PauseStop => FinalizeReason.SmtcPauseStop,
                CutTriggerSource.Timeline => FinalizeReason.TimelineJump,
                CutTriggerSource.Silence => FinalizeReason.SilenceTimer,
                _ => FinalizeReason.SmtcMediaChanged
            };

            bool finalized;
            try
            {
                finalized = FinalizeActiveSegment(finalizeReason, false, false, protectStartupPrefix);
            }
            catch (Exception ex)
            {
                // A crash in the finalizer clears the shared boundary frame, successor and pending
                // flag and rolls the state back, so the next request starts fresh.
                _sharedBoundaryFrame = null;
                _pendingSmtcSuccessor = null;
                _cutPendingFinalize = false;
                _segmentStateMachine.RestoreState(previousSegmentState);
                LogService.Error("[CutArbiter] Synchronous cut handler crashed", ex);
                return false;
            }

            if (!finalized)
            {
                // When finalizing declines, recording resumes only if a writer still exists, and
                // the pending cut fields are cleared.
                if (writer != null)
                {
                    isSilent = false;
                }

                _sharedBoundaryFrame = null;
                _pendingSmtcSuccessor = null;
                _cutPendingFinalize = false;
                _segmentStateMachine.RestoreState(previousSegmentState);
                return false;
            }

            if (triggerSource == CutTriggerSource.MediaChange || triggerSource == CutTriggerSource.Timeline)
            {
                // Only media and timeline cuts update the last primary split time and source.
                _lastPrimarySplitUtc = DateTime.UtcNow;
                _lastPrimarySplitSource = source;
            }

            SetState(RecordingState.Listening);
            ActualRecordingPaused?.Invoke(this, EventArgs.Empty);
            // A silence cut reports that recording completed; every other cut reports waiting for
            // audio.
            if (finalizeReason == FinalizeReason.SilenceTimer)
            {
                StatusMessageChanged?.Invoke(this,
                    new StatusMessageEventArgs(R("MsgRecordingCompleted"), StatusMessageType.Normal));
            }
            else
            {
                StatusMessageChanged?.Invoke(this,
                    new StatusMessageEventArgs(R("StatusWaitingForAudio"), StatusMessageType.Normal));
            }

            StartSharedBoundaryCarryIfNeeded();
            return true;
        }
    }
}
