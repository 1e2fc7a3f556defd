using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrivoTra.Core.Data;
using Microsoft.EntityFrameworkCore;
using NAudio.Wave;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Avoid spamming UI-wide refresh on every track mutation (enrichment streaming + save + rename notify).
        /// Coalesces refresh requests into a single dispatcher-backed callback.
        /// </summary>
        private void RaiseLibraryShouldRefresh()
        {
            lock (_libraryRefreshDebounceLock)
            {
                _libraryRefreshDebounceTimer ??= new Timer(_ =>
                {
                    try
                    {
                        (System.Windows.Application.Current)?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LibraryShouldRefresh?.Invoke(this, EventArgs.Empty);
                        }));
                    }
                    catch
                    {
                        try
                        {
                            LibraryShouldRefresh?.Invoke(this, EventArgs.Empty);
                        }
                        catch
                        {
                            // Never let refresh marshalling throw into recording callbacks.
                        }
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);

                try
                {
                    // Wait until recognition metadata events settle before refreshing the UI.
                    _libraryRefreshDebounceTimer.Change(200, Timeout.Infinite);
                }
                catch
                {
                    // Ignore timer update races
                }
            }
        }

        private void RaiseStatusMessage(StatusMessageEventArgs args)
        {
            StatusMessageChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Throttles outgoing recognition requests to avoid rate-limit bans.
        /// Inserts a randomized delay so calls are naturally spread out.
        /// Never uses HTTP status codes as hard throttling triggers.
        /// </summary>
        private async Task WaitForRecognitionSlotAsync(CancellationToken cancellationToken = default)
        {
            var minGap = Math.Max(0, _appSettings.MinSecondsBetweenRecognitions);
            if (minGap <= 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var nextAllowed = _lastRecognitionUtc.AddSeconds(minGap);

            if (now >= nextAllowed)
            {
                return; // slot already free — proceed immediately
            }

            var delay = nextAllowed - now;

            // Extra jitter so consecutive calls are spread out
            var jitter = _rng.Next(100, AUDIBLE_BURST_FAST_HINT_STABLE_MS);
            
            await Task.Delay(delay + TimeSpan.FromMilliseconds(jitter), cancellationToken);
        }

        private static bool HasUsefulEnrichmentEvidence(AcrRecognitionResult result)
        {
            return MetadataMergePolicy.HasUsefulEnrichmentEvidence(result);
        }

        private static bool HasUsefulEnrichmentEvidence(MbEnrichmentResult enrichment)
        {
            return MetadataMergePolicy.HasUsefulEnrichmentEvidence(enrichment);
        }

        private bool TryTakeEarlyRecognitionForWav(string wavFilePath, out AcrRecognitionResult result, out string coverPath)
        {
            result = new AcrRecognitionResult { Success = false };
            coverPath = "";
            if (string.IsNullOrWhiteSpace(wavFilePath))
            {
                return false;
            }

            lock (_earlyRecognitionResultLock)
            {
                if (!_earlyRecognitionByWavPath.TryGetValue(wavFilePath, out var entry) || !entry.Item1.Success)
                {
                    return false;
                }

                _earlyRecognitionByWavPath.Remove(wavFilePath);
                result = entry.Item1;
                coverPath = entry.Item2 ?? "";
                return true;
            }
        }

        private void PublishConvertingPreview(string title, string artist, string album, string coverArtUrl, string correlationId, string wavFilePath, string source)
        {
            ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
            {
                Title = title ?? "",
                Artist = artist ?? "",
                Album = album ?? "",
                CoverArtUrl = coverArtUrl,
                Target = PlaceholderTarget.Converting,
                CorrelationId = correlationId,
                CorrelationWavPath = wavFilePath,
                Source = source,
                RecognitionStatus = "Pending"
            });
        }

        private bool TryApplyFinalIdentityForConverting(string wavFilePath, string correlationId, ref MediaInfo smtcInfo, out string localCoverPath, out AcrRecognitionResult result, out Task<AcrRecognitionResult> recognitionTask)
        {
            localCoverPath = "";
            result = new AcrRecognitionResult { Success = false };
            recognitionTask = null;

            if (!TryGetFinalIdentityForWav(wavFilePath, out var finalIdentity) || !finalIdentity.HasTitleArtist)
            {
                return false;
            }

            localCoverPath = finalIdentity.CoverPath ?? "";

            if (string.Equals(finalIdentity.Source, "SMTC", StringComparison.OrdinalIgnoreCase))
            {
                smtcInfo = smtcInfo ?? new MediaInfo();
                smtcInfo.Title = finalIdentity.Title;
                smtcInfo.Artist = finalIdentity.Artist;
                smtcInfo.Album = finalIdentity.Album;
                smtcInfo.AlbumArtist = finalIdentity.AlbumArtist;
                smtcInfo.TrackNumber = finalIdentity.TrackNumber ?? 0;
                smtcInfo.DiscNumber = finalIdentity.DiscNumber ?? 0;
                PublishConvertingPreview(
                    smtcInfo.Title ?? "",
                    smtcInfo.Artist ?? "",
                    smtcInfo.Album ?? "",
                    localCoverPath,
                    correlationId,
                    wavFilePath,
                    "SMTC");
                return true;
            }

            result = new AcrRecognitionResult
            {
                Success = true,
                Title = finalIdentity.Title,
                Artist = finalIdentity.Artist,
                Album = finalIdentity.Album,
                AlbumArtist = finalIdentity.AlbumArtist,
                Artists = finalIdentity.Artists,
                TrackNumber = finalIdentity.TrackNumber,
                Year = finalIdentity.Year,
                Genre = finalIdentity.Genre,
                DiscNumber = finalIdentity.DiscNumber,
                Source = finalIdentity.Source,
                AcrCoverUrl = finalIdentity.RecognitionCoverUrl
            };
            PublishConvertingPreview(
                result.Title ?? "",
                result.Artist ?? "",
                result.Album ?? "",
                localCoverPath,
                correlationId,
                wavFilePath,
                result.Source);
            recognitionTask = Task.FromResult(result); // final source already confirmed
            return true;
        }

        private static (bool IsDirty, string CleanArtist) InspectSmtcArtistForDirtyCandidate(MediaInfo smtcInfo)
        {
            var isDirty = false;
            var cleanArtist = smtcInfo?.Artist;

            if (!string.IsNullOrWhiteSpace(smtcInfo?.Artist) && !string.IsNullOrWhiteSpace(smtcInfo?.Title))
            {
                var artist = smtcInfo.Artist;
                var title = smtcInfo.Title;
                var albumMissing = string.IsNullOrWhiteSpace(smtcInfo.Album);
                var dashIndex = artist.IndexOf("—", StringComparison.OrdinalIgnoreCase);

                // A single dash separating the artist from appended title/extra text marks a combined artist field.
                if (dashIndex > 0 && artist.IndexOf("—", dashIndex + 1, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (artist.Contains(title, StringComparison.OrdinalIgnoreCase))
                    {
                        isDirty = true;
                        cleanArtist = artist.Substring(0, dashIndex).Trim();
                    }
                    else if (albumMissing && artist.Substring(dashIndex + 1).Trim().Length >= 4)
                    {
                        isDirty = true;
                        cleanArtist = artist.Substring(0, dashIndex).Trim();
                    }
                }
            }

            return (isDirty, cleanArtist);
        }

        private bool TryTakeEarlySmtcEnrichmentForWav(string wavFilePath, out AcrRecognitionResult result, out string coverPath)
        {
            result = null;
            coverPath = "";

            lock (_earlySmtcEnrichmentLock)
            {
                if (!_earlySmtcEnrichmentByWavPath.TryGetValue(wavFilePath, out var entry))
                {
                    return false;
                }

                result = entry.Item1;
                coverPath = entry.Item2;
                _earlySmtcEnrichmentByWavPath.Remove(wavFilePath);
                return true;
            }
        }

        private string ResolveInitialSmtcCoverPath(string currentCoverPath, bool hasSmtcCover, MediaInfo smtcInfo, string earlySmtcCoverSnapshot, string wavFilePath)
        {
            if (hasSmtcCover)
            {
                var savedCoverPath = SaveSmtcCover(smtcInfo.CoverData, wavFilePath);
                LogService.Info($"[Recognition] Pre-saved SMTC cover (from CoverData): {savedCoverPath} ({smtcInfo.CoverData.Length} bytes)");
                return savedCoverPath;
            }

            if (!CoverUpgradePolicy.IsValidCoverFile(currentCoverPath) && CoverUpgradePolicy.IsValidCoverFile(earlySmtcCoverSnapshot))
            {
                return earlySmtcCoverSnapshot;
            }

            return currentCoverPath;
        }

        private static AcrRecognitionResult BuildSmtcRecognitionCandidate(MediaInfo smtcInfo, string smtcArtistClean)
        {
            var candidate = new AcrRecognitionResult { Success = true };
            candidate.Title = smtcInfo.Title ?? string.Empty;
            candidate.Artist = smtcArtistClean ?? smtcInfo.Artist ?? string.Empty;
            candidate.Album = smtcInfo.Album ?? "";
            candidate.PlayerCoverAlbum = smtcInfo.Album ?? "";
            candidate.AlbumArtist = smtcInfo.AlbumArtist ?? "";
            // Year/Genre always come from online enrichment, never from SMTC.
            candidate.Year = "";
            candidate.Genre = "";
            candidate.Artists = ArtistMetadata.GetTagPerformers(smtcArtistClean ?? smtcInfo.Artist, null);
            candidate.TrackNumber = smtcInfo.TrackNumber <= 0 ? (int?)null : smtcInfo.TrackNumber;
            candidate.DiscNumber = smtcInfo.DiscNumber <= 0 ? (int?)null : smtcInfo.DiscNumber;
            candidate.Source = "SMTC";
            candidate.AcrCoverUrl = "";
            return candidate;
        }

        private void ApplyEarlySmtcEnrichmentSnapshot(AcrRecognitionResult result, AcrRecognitionResult earlySmtcEnrichedSnapshot, string earlySmtcCoverSnapshot, ref string localCoverPath, string wavFilePath)
        {
            if (earlySmtcEnrichedSnapshot == null || !MetadataCandidatePolicy.MatchesTrack(
                    result.Title,
                    result.Artist,
                    earlySmtcEnrichedSnapshot.Title,
                    earlySmtcEnrichedSnapshot.Artist,
                    earlySmtcEnrichedSnapshot.Artists))
            {
                return;
            }

            MetadataMergePolicy.ApplyMissingFields(result, earlySmtcEnrichedSnapshot);
            if ((!CoverUpgradePolicy.IsValidCoverFile(localCoverPath) && CoverUpgradePolicy.IsValidCoverFile(earlySmtcCoverSnapshot)) ||
                (string.Equals(localCoverPath, earlySmtcCoverSnapshot, StringComparison.OrdinalIgnoreCase) && CoverUpgradePolicy.IsValidCoverFile(earlySmtcCoverSnapshot)) ||
                CoverUpgradePolicy.IsAcceptedReplacement(localCoverPath, earlySmtcCoverSnapshot, earlySmtcEnrichedSnapshot.CoverReplacement, result.Title, result.Artist, result.Album))
            {
                localCoverPath = earlySmtcCoverSnapshot;
                result.CoverSource = "Online";
                result.CoverReplacement = earlySmtcEnrichedSnapshot.CoverReplacement;
            }

            LogService.Info($"[Recognition] Applied early enrichment fields: year='{result.Year}', genre='{result.Genre}', track={result.TrackNumber}, disc={result.DiscNumber}");
            _smtcEnrichmentTriggeredByWavPath.TryRemove(wavFilePath, out _);
        }

        private async Task<(bool Verified, string CoverPath)> VerifySmtcMetadataByEnrichmentAsync(AcrRecognitionResult result, string localCoverPath)
        {
            bool hasUsefulSmtcEvidence = HasUsefulEnrichmentEvidence(result);
            if (!hasUsefulSmtcEvidence)
            {
                LogService.Info("[Recognition] Verifying SMTC metadata via enrichment before final save: " + result.Artist + " - " + result.Title);
                var (enrichedCoverPath, enrichment) = await EnrichAndDownloadCoverAsync(
                    result,
                    true,
                    false,
                    false,
                    true,
                    false);

                if (!string.IsNullOrWhiteSpace(enrichedCoverPath) && string.IsNullOrWhiteSpace(localCoverPath))
                {
                    localCoverPath = enrichedCoverPath;
                }
                hasUsefulSmtcEvidence = HasUsefulEnrichmentEvidence(result) || HasUsefulEnrichmentEvidence(enrichment);

                if (hasUsefulSmtcEvidence)
                {
                    LogService.Info("[Recognition] SMTC metadata verified by enrichment: " + result.Artist + " - " + result.Title);
                }
            }

            return (hasUsefulSmtcEvidence, localCoverPath);
        }

        private async Task<(AcrRecognitionResult Result, string OnlineCoverPath)> RecognizeAudioForSmtcOverrideAsync(string wavFilePath, double durationSeconds, CancellationToken cancellationToken)
        {
            string onlineCoverPath = "";
            AcrRecognitionResult result;

            if (TryTakeEarlyRecognitionForWav(wavFilePath, out result, out onlineCoverPath))
            {
                LogService.Info("[Recognition] Using early audio recognition to override unverified SMTC: " + result.Artist + " - " + result.Title);
            }
            else
            {
                // Queue recognition (serialized)
                await _recognitionLock.WaitAsync(cancellationToken);
                try
                {
                    await WaitForRecognitionSlotAsync(cancellationToken);
                    _lastRecognitionUtc = DateTime.UtcNow;
                    result = await IdentifyWithShazamAndAcrAsync(wavFilePath, durationSeconds, cancellationToken, false);
                }
                finally
                {
                    _recognitionLock.Release();
                }
            }

            return (result, onlineCoverPath);
        }

        private async Task<string> EnrichAudioOverrideIdentityAsync(AcrRecognitionResult result, string localCoverPath)
        {
            var (enrichedCoverPath, enrichment) = await EnrichAndDownloadCoverAsync(
                result,
                false,
                false,
                false,
                true,
                false);

            if (!string.IsNullOrWhiteSpace(enrichedCoverPath))
            {
                localCoverPath = enrichedCoverPath;
            }

            if (HasUsefulEnrichmentEvidence(enrichment))
            {
                LogService.Info($"[Recognition] Audio-recognized metadata enriched after SMTC override: Album='{result.Album}', Year='{result.Year}', Genre='{result.Genre}'");
            }

            return localCoverPath;
        }

        public async Task ReIdentifyTrackAsync(int trackId, CancellationToken cancellationToken = default)
        {
            string finalFilePath = null;
            AcrRecognitionResult result = new AcrRecognitionResult { Success = false };
            var hadExistingInfo = false;
            var prevStatus = "";
            RecordedTrack track;
            await using (var readContext = new MusicDbContext())
            {
                track = await readContext.Tracks.FindAsync(trackId);
                if (track == null || !File.Exists(track.FilePath))
                {
                    RaiseStatusMessage(new StatusMessageEventArgs(
                        R("ErrFileNotFound"),
                        StatusMessageType.Normal));
                    return;
                }
                finalFilePath = track.FilePath;
                prevStatus = track.RecognitionStatus ?? "";
                hadExistingInfo = (!string.IsNullOrWhiteSpace(track.Artist) && !track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(prevStatus) && prevStatus.StartsWith("Identified", StringComparison.OrdinalIgnoreCase));

                track.RecognitionStatus = "Pending";
                await readContext.SaveChangesAsync();
            }
            RaiseLibraryShouldRefresh();

            try
            {
                await _recognitionLock.WaitAsync(cancellationToken);
                try
                {
                    await WaitForRecognitionSlotAsync(cancellationToken);
                    _lastRecognitionUtc = DateTime.UtcNow;
                    result = await IdentifyWithShazamAndAcrAsync(finalFilePath, track.DurationSeconds, cancellationToken, true);
                }
                finally
                {
                    _recognitionLock.Release();
                }

                if (result.Success)
                {
                    var enrichResult = await EnrichAndDownloadCoverAsync(
                        result,
                        true,
                        false,
                        false,
                        true,
                        false);
                    var mbMetaResult = enrichResult.Item2;
                    result.Artist = MergeFeaturedArtistsFromTitle(result.Artist, result.Title);
                    LogService.Info($"[Recognition] Manual enrichment completed for Track {trackId}: source='{mbMetaResult?.Source ?? "none"}', disc={(result.DiscNumber?.ToString() ?? "null")}, track={(result.TrackNumber?.ToString() ?? "null")}");
                    await UpdateTagsAndRenameAsync(trackId, result, "", "");
                    RaiseLibraryShouldRefresh();
                    LogService.Info($"[Recognition] Track {trackId} info saved, UI refreshed (no cover yet)");
                    DownloadLyricsAsync(trackId, result.Artist, result.Title, result.Album);
                    AsyncDownloadCoverForTrack(trackId, result, false, false);
                }
                else
                {
                    // Even if audio fingerprint failed, run catalog enrichment from existing metadata.
                    // MusicBrainz/Wikipedia frequently contain complete release data for already-known tracks.
                    if (track != null &&
                        !string.IsNullOrWhiteSpace(track.Artist) &&
                        !track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(track.Title) &&
                        !track.Title.Equals(_appSettings.PlaceholderUnknownTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        var catalogResult = new AcrRecognitionResult
                        {
                            Success = true,
                            Artist = track.Artist,
                            Artists = track.Artists,
                            Title = track.Title,
                            Album = track.Album,
                            AlbumArtist = track.AlbumArtist
                        };
                        var catalogEnrichResult = await EnrichAndDownloadCoverAsync(
                            catalogResult,
                            true,
                            false,
                            false,
                            true,
                            false);
                        var catalogEnrichment = catalogEnrichResult.Item2;
                        catalogResult.Artist = MergeFeaturedArtistsFromTitle(catalogResult.Artist, catalogResult.Title);

                        if (HasUsefulEnrichmentEvidence(catalogEnrichment) || HasUsefulEnrichmentEvidence(catalogResult))
                        {
                            await UpdateTagsAndRenameAsync(trackId, catalogResult, "", "");
                            LogService.Info($"[Recognition] Manual catalog enrichment recovered existing identity for Track {trackId}: source='{catalogEnrichment?.Source ?? "none"}', disc={(catalogResult.DiscNumber?.ToString() ?? "null")} ");
                            RaiseLibraryShouldRefresh();
                            return;
                        }
                    }

                    RaiseStatusMessage(new StatusMessageEventArgs(
                        hadExistingInfo ? R("MsgNoNewMetadata") : R("MsgNoMetadata"),
                        StatusMessageType.Normal));
                    await using (var failContext = new MusicDbContext())
                    {
                        var failedTrack = await failContext.Tracks.FindAsync(trackId);
                        if (failedTrack != null)
                        {
                            failedTrack.RecognitionStatus = hadExistingInfo
                                ? (string.IsNullOrWhiteSpace(prevStatus) ? failedTrack.RecognitionStatus : prevStatus)
                                : "Failed";
                            await failContext.SaveChangesAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error("ReIdentifyTrackAsync Failed", ex);
                RaiseStatusMessage(new StatusMessageEventArgs(
                    RF("MsgProcessFailedFmt", ex.Message),
                    StatusMessageType.Normal));
            }
            RaiseLibraryShouldRefresh();
        }

        /// <summary>
        /// Recognizes audio and returns result without saving to database.
        /// Internal helper to keep recognition logic reusable.
        /// </summary>
        // ReSharper disable IdentifierTypo
        private async Task<AcrRecognitionResult> IdentifyWithShazamAndAcrAsync(string rawWavPath, double durationSeconds, CancellationToken cancellationToken = default, bool manualRequest = false)
        {
            AcrRecognitionResult result = new AcrRecognitionResult { Success = false };
            
            // Global killswitch for *automatic* song recognition only.
            // Manual recognition should still be allowed via explicit command/user decision,
            // without automatic retrigger logic looping on failures.
            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
            {
                return result;
            }
            
            string? recognitionClip = null;
            try
            {
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgIdentifyingS"), StatusMessageType.Normal));
                recognitionClip = await CreateShazamWavClipAsync(rawWavPath, durationSeconds, null, "primary");
                if (recognitionClip is null)
                {
                    LogService.Error($"[Recognition] Failed to create recognition clip; skipping recognition. rawWav='{rawWavPath}', duration={durationSeconds:F1}s", null);
                    return result;
                }

                result = await IdentifyWithShazamAndAcrFromClipAsync(recognitionClip, durationSeconds, true, cancellationToken, rawWavPath, manualRequest);
            }
            catch (Exception ex)
            {
                LogService.Error("IdentifyWithSAndAAsync exception", ex);
            }
            finally
            {
                if (!string.IsNullOrEmpty(recognitionClip) && File.Exists(recognitionClip))
                {
                    try { File.Delete(recognitionClip); } catch (Exception ex) { LogService.Error("Failed to delete temp recognition clip", ex); }
                }
            }

            return result;
        }

        private async Task<AcrRecognitionResult> IdentifyWithShazamAndAcrFromClipAsync(string? clipPath, double durationSeconds, bool emitStatusMessages, CancellationToken cancellationToken = default, string? sourcePathForAlternateShazam = null, bool manualRequest = false)
        {
            AcrRecognitionResult result = new AcrRecognitionResult { Success = false };

            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
            {
                return result;
            }

            if (string.IsNullOrEmpty(clipPath) || !File.Exists(clipPath))
            {
                return result;
            }

            string pathForRecognition = clipPath;
            LogService.Info($"[Recognition] Using shared clip: {Path.GetFileName(clipPath)}");

            (AcrRecognitionResult ShazamResult, bool NetworkFailure, string ShazamError) shazamAttempt = await RecognizeWithShazamWithNetworkRetryAsync(pathForRecognition, "primary", cancellationToken, manualRequest);
            var shazamResult = shazamAttempt.ShazamResult;
            bool shazamNetworkFailure = shazamAttempt.NetworkFailure;
            string shazamError = shazamAttempt.ShazamError;

            // Respect disable flag even after the awaited Shazam attempt.
            // If it was disabled mid-call, avoid continuing into fallback/alternate paths.
            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
            {
                return result;
            }

            // Priority 1: S (Shazam) - Always Free
            if (shazamResult.Success)
            {
                LogService.Info("[Recognition] S succeeded (Free). Skipping A.");
                return shazamResult;
            }

            // Optional second S attempt at a distinct offset before spending A quota.
            string? alternateClipPath = null;
            try
            {
                // Some tracks fail at one window (quiet opening/silence). Retry once at an
                // alternate offset while reusing the same recording; no extra recording or SMTC state changes.
                if (!shazamNetworkFailure &&
                    !string.IsNullOrWhiteSpace(sourcePathForAlternateShazam) &&
                    File.Exists(sourcePathForAlternateShazam))
                {
                    var alternateStart = CalculateAlternateSliceStartTime(durationSeconds, ONLINE_RECOGNITION_CLIP_SECONDS);
                    if (alternateStart.HasValue)
                    {
                        alternateClipPath = await CreateShazamWavClipAsync(
                            sourcePathForAlternateShazam,
                            durationSeconds,
                            alternateStart.Value,
                            "alternate");

                        if (!string.IsNullOrWhiteSpace(alternateClipPath) && File.Exists(alternateClipPath))
                        {
                            LogService.Info($"[Recognition] S primary no-match; trying alternate clip at {alternateStart.Value:F1}s.");
                            shazamAttempt = await RecognizeWithShazamWithNetworkRetryAsync(alternateClipPath, "alternate", cancellationToken, manualRequest);
                            shazamResult = shazamAttempt.ShazamResult;
                            shazamNetworkFailure = shazamAttempt.NetworkFailure;
                            shazamError = shazamAttempt.ShazamError;

                            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                                return result;

                            if (shazamResult.Success)
                            {
                                LogService.Info("[Recognition] S alternate succeeded (Free). Skipping A.");
                                return shazamResult;
                            }
                        }
                    }
                    else
                    {
                        LogService.Info("[Recognition] S alternate retry skipped: no distinct alternate window.");
                    }
                }
            }
            finally
            {
                if (!string.IsNullOrEmpty(alternateClipPath) && File.Exists(alternateClipPath))
                {
                    try { File.Delete(alternateClipPath); } catch (Exception ex) { LogService.Error("Failed to delete temp alternate recognition clip", ex); }
                }
            }

            // Quota protection: skip the paid fallback for short recordings.
            if (durationSeconds < 75d)
            {
                LogService.Info($"[Recognition] S failed, but audio too short ({durationSeconds:F1}s < 75s). Skipping A to save quota. LastS={shazamError ?? "no_match"}");
                return result;
            }

            // Priority 2: A (AcrCloud) - Paid, use only when free fails. Reuse same clip.
            LogService.Info("[Recognition] S failed, trying A fallback with same clip...");
            if (emitStatusMessages)
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgIdentifyingA"), StatusMessageType.Normal));

            if (_acrService != null)
            {
                // Third disable flag gate to prevent any remaining acoustic/network activity.
                if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                {
                    return result;
                }

                result = await _acrService.RecognizeAsync(pathForRecognition);

                if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                {
                    return new AcrRecognitionResult { Success = false };
                }
            }

            if (result.Success)
                LogService.Info("[Recognition] A succeeded (Paid).");
            else
                LogService.Warning("[Recognition] Both S and A failed.", null);

            return result;
        }
        // ReSharper restore IdentifierTypo

        /// <summary>S attempt with one retry after a short random pause when the first attempt fails on the network.</summary>
        private async Task<(AcrRecognitionResult ShazamResult, bool NetworkFailure, string ShazamError)> RecognizeWithShazamWithNetworkRetryAsync(
            string pathForRecognition,
            string attemptLabel,
            CancellationToken cancellationToken,
            bool manualRequest = false)
        {
            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                return (new AcrRecognitionResult { Success = false }, false, null!);

            var first = await RecognizeWithShazamAsync(pathForRecognition);
            var result = first.Item1;
            var networkFailure = first.Item2;
            var shazamError = first.Item3;
            if (result.Success || !networkFailure)
                return (result, networkFailure, shazamError);

            var backoffMs = Random.Shared.Next(WRITER_BUSY_BACKOFF_MS, 1501);
            LogService.Warning($"[Recognition] S {attemptLabel} network failure, retrying once after {backoffMs}ms. Error={shazamError}", null);
            await Task.Delay(backoffMs, cancellationToken);

            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                return (new AcrRecognitionResult { Success = false }, false, null!);

            var second = await RecognizeWithShazamAsync(pathForRecognition);
            return (second.Item1, second.Item2, second.Item3);
        }
    }
}
