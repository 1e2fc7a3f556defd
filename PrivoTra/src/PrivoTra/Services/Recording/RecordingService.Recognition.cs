/*
 * Identifies recorded segments, converts them, saves them into the library, and re-identifies
 * saved tracks when the user asks. ConvertAndRecognizeAsync settles a segment's identity in a
 * fixed order: a stored final identity, then the SMTC player identity (verified by enrichment or
 * replaced by audio recognition), then an early recognition result, and otherwise a recognition
 * task started before the ffmpeg conversion is awaited. Early results are kept in per-WAV-path
 * dictionaries and are removed when read, so each is taken once. Both shown recognition callers
 * hold _recognitionLock, stamp _lastRecognitionUtc, and wait out the minimum gap before calling
 * IdentifyWithShazamAndAcrAsync. That call tries S on a primary clip, then on an alternate clip,
 * then A for recordings of 75 s or more. Library refresh requests from all these steps are
 * coalesced by one debounce timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
            // The lock covers both the lazy creation of the shared timer and its re-arming, so
            // concurrent callers never create two timers or race on Change.
            lock (_libraryRefreshDebounceLock)
            {
                // The timer is created disarmed, with an infinite due time and period, and is
                // reused for the life of the service. Each call re-arms it below for a single
                // shot, so a burst of requests collapses into one callback. For example, three
                // calls 50 ms apart fire once, one debounce interval after the third call.
                _libraryRefreshDebounceTimer ??= new Timer(_ =>
                {
                    // The callback runs on a thread-pool thread, so the event is posted to the WPF
                    // dispatcher to reach handlers on the UI thread. When there is no current
                    // Application, the conditional access skips the post and no event is raised.
                    try
                    {
                        (System.Windows.Application.Current)?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LibraryShouldRefresh?.Invoke(this, EventArgs.Empty);
                        }));
                    }
                    catch
                    {
                        // This is reached only if posting to the dispatcher throws. The event is
                        // then raised directly on the timer thread.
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

                // Change restarts the countdown from now. Each new request therefore pushes the
                // single refresh back until requests stop arriving for the whole debounce
                // interval.
                try
                {
                    // Wait until recognition metadata events settle before refreshing the UI.
                    _libraryRefreshDebounceTimer.Change(LIBRARY_REFRESH_DEBOUNCE_MS, Timeout.Infinite);
                }
                catch
                {
                    // Ignore timer update races
                }
            }
        }

        /// <summary>
        /// Raised synchronously on the caller's thread, unlike the debounced library refresh.
        /// </summary>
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
            // A negative setting is clamped to 0, and a gap of 0 turns the throttle off entirely.
            var minGap = Math.Max(0, _appSettings.MinSecondsBetweenRecognitions);
            if (minGap <= 0)
            {
                return;
            }

            // This method only reads _lastRecognitionUtc. The callers set it right after this
            // returns, while still holding _recognitionLock, so the gap is measured from the start
            // of the previous request.
            var now = DateTime.UtcNow;
            var nextAllowed = _lastRecognitionUtc.AddSeconds(minGap);

            if (now >= nextAllowed)
            {
                return; // slot already free — proceed immediately
            }

            // Worked example: a gap of 10 s, a last request at 12:00:00, and now 12:00:04 give a 6
            // s delay. The jitter on the next line adds 100–299 ms, because Next excludes its
            // upper bound.
            var delay = nextAllowed - now;

            // Extra jitter so consecutive calls are spread out
            var jitter = _rng.Next(100, 300);
            
            // Cancellation makes Task.Delay throw. Callers run this inside try/finally, so
            // _recognitionLock is still released.
            await Task.Delay(delay + TimeSpan.FromMilliseconds(jitter), cancellationToken);
        }

        /// <summary>
        /// These two overloads are thin pass-throughs to MetadataMergePolicy. One takes a
        /// recognition result and the other an enrichment result, so verification can test either
        /// object.
        /// </summary>
        private static bool HasUsefulEnrichmentEvidence(AcrRecognitionResult result)
        {
            return MetadataMergePolicy.HasUsefulEnrichmentEvidence(result);
        }

        private static bool HasUsefulEnrichmentEvidence(MbEnrichmentResult enrichment)
        {
            return MetadataMergePolicy.HasUsefulEnrichmentEvidence(enrichment);
        }

        /// <summary>
        /// Take-once lookup: a successful entry is removed, so only one save can consume it. A
        /// stored entry whose result failed stays in the dictionary and the method reports false.
        /// </summary>
        private bool TryTakeEarlyRecognitionForWav(string wavFilePath, out AcrRecognitionResult result, out string coverPath)
        {
            // The out values are set to a failed result and an empty cover before any check.
            // Callers can read them without null checks even when the method returns false.
            result = new AcrRecognitionResult { Success = false };
            coverPath = "";
            if (string.IsNullOrWhiteSpace(wavFilePath))
            {
                return false;
            }

            lock (_earlyRecognitionResultLock)
            {
                // Each entry is a tuple of the recognition result and its downloaded cover path; a
                // null cover becomes "" below.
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

        /// <summary>
        /// Null text fields become "", while the cover value is passed through unchanged and may be
        /// a local file path. The status is "Pending" because the file has not been saved yet.
        /// </summary>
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

        /// <summary>
        /// Handles two outcomes. An SMTC-sourced final identity is copied into smtcInfo and leaves
        /// recognitionTask null, so the caller continues down its SMTC path. Any other source
        /// becomes an already-completed recognition task. ConvertAndRecognizeAsync tells the
        /// outcomes apart only by whether recognitionTask is null, so both branches must keep
        /// setting it this way.
        /// </summary>
        private bool TryApplyFinalIdentityForConverting(string wavFilePath, string correlationId, ref MediaInfo smtcInfo, out string localCoverPath, out AcrRecognitionResult result, out Task<AcrRecognitionResult> recognitionTask)
        {
            localCoverPath = "";
            result = new AcrRecognitionResult { Success = false };
            recognitionTask = null;

            // A final identity without both title and artist is ignored. The outs keep their
            // defaults, including a null task.
            if (!TryGetFinalIdentityForWav(wavFilePath, out var finalIdentity) || !finalIdentity.HasTitleArtist)
            {
                return false;
            }

            localCoverPath = finalIdentity.CoverPath ?? "";

            if (string.Equals(finalIdentity.Source, "SMTC", StringComparison.OrdinalIgnoreCase))
            {
                // A MediaInfo is created when the caller passed null, so the caller's later
                // SMTC-identity check sees the title and artist copied here.
                smtcInfo = smtcInfo ?? new MediaInfo();
                smtcInfo.Title = finalIdentity.Title;
                smtcInfo.Artist = finalIdentity.Artist;
                smtcInfo.Album = finalIdentity.Album;
                smtcInfo.AlbumArtist = finalIdentity.AlbumArtist;
                // Missing numbers are stored as 0, and BuildSmtcRecognitionCandidate maps values
                // of 0 or less back to null.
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
            // Wrapping the result in a completed task lets the caller await every identity source
            // the same way, after conversion.
            recognitionTask = Task.FromResult(result); // final source already confirmed
            return true;
        }

        /// <summary>
        /// Detects an SMTC artist field that also contains the title or extra text after an em dash
        /// (—). Plain hyphens are not searched for. Example: artist "Band — Song Live" with title
        /// "Song" contains the title, so the clean artist is "Band". Example: artist "Band — Remix"
        /// with no album has 5 characters after the dash, at least 4, so the clean artist is also
        /// "Band". When nothing matches, the artist is returned unchanged, possibly null.
        /// </summary>
        private static (bool IsDirty, string CleanArtist) InspectSmtcArtistForDirtyCandidate(MediaInfo smtcInfo)
        {
            var isDirty = false;
            var cleanArtist = smtcInfo?.Artist;

            if (!string.IsNullOrWhiteSpace(smtcInfo?.Artist) && !string.IsNullOrWhiteSpace(smtcInfo?.Title))
            {
                var artist = smtcInfo.Artist;
                var title = smtcInfo.Title;
                var albumMissing = string.IsNullOrWhiteSpace(smtcInfo.Album);
                // Requiring dashIndex > 0 rules out a leading dash, and the second IndexOf on the
                // next line rejects fields with more than one dash.
                var dashIndex = artist.IndexOf("—", StringComparison.OrdinalIgnoreCase);

                // A single dash separating the artist from appended title/extra text marks a combined artist field.
                if (dashIndex > 0 && artist.IndexOf("—", dashIndex + 1, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // The title check ignores case. A shorter trailing text counts only through
                    // the album-missing branch below.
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

        /// <summary>
        /// Take-once lookup that, unlike the early recognition lookup, returns the entry whatever
        /// it holds. Both the result and the cover may be null, which
        /// ApplyEarlySmtcEnrichmentSnapshot and the `?? ""` at its call site handle.
        /// </summary>
        private bool TryTakeEarlySmtcEnrichmentForWav(string wavFilePath, out AcrRecognitionResult result, out string coverPath)
        {
            // On a miss, result is null rather than a failed result, so callers must null-check
            // it.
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

        /// <summary>
        /// Cover precedence: player CoverData, saved to a file, comes first. Next, the early
        /// snapshot cover is used, but only when the current path is not a valid cover file and the
        /// snapshot is. Otherwise the current path stays.
        /// </summary>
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

        /// <summary>
        /// Builds a successful candidate from the player metadata, preferring the cleaned artist.
        /// Album is recorded twice, once as PlayerCoverAlbum, so the player's album survives even
        /// if enrichment later changes Album.
        /// </summary>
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
            // Performers are derived from the same cleaned artist text, so an artist field that
            // carried title text does not produce a bogus extra performer.
            candidate.Artists = ArtistMetadata.GetTagPerformers(smtcArtistClean ?? smtcInfo.Artist, null);
            // Players report 0 for an unknown track or disc number, so values of 0 or less become
            // null (unknown).
            candidate.TrackNumber = smtcInfo.TrackNumber <= 0 ? null : smtcInfo.TrackNumber;
            candidate.DiscNumber = smtcInfo.DiscNumber <= 0 ? null : smtcInfo.DiscNumber;
            candidate.Source = "SMTC";
            // The cover URL is empty because no recognition service supplied this identity.
            candidate.AcrCoverUrl = "";
            return candidate;
        }

        /// <summary>
        /// Merges an early enrichment snapshot into result only when the snapshot matches the same
        /// song by title and artist. A snapshot for a different song is ignored, and its trigger
        /// entry is then kept.
        /// </summary>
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

            // ApplyMissingFields fills gaps from the snapshot, going by its name; the log line
            // below shows year, genre, track and disc afterwards.
            MetadataMergePolicy.ApplyMissingFields(result, earlySmtcEnrichedSnapshot);
            // The snapshot cover is taken in three cases. The first is when the current cover is
            // invalid but the snapshot's is valid. The second is when both already point to the
            // same valid file, which only relabels the source as Online. The third is when the
            // cover policy accepts it as a replacement for this title, artist and album.
            if ((!CoverUpgradePolicy.IsValidCoverFile(localCoverPath) && CoverUpgradePolicy.IsValidCoverFile(earlySmtcCoverSnapshot)) ||
                (string.Equals(localCoverPath, earlySmtcCoverSnapshot, StringComparison.OrdinalIgnoreCase) && CoverUpgradePolicy.IsValidCoverFile(earlySmtcCoverSnapshot)) ||
                CoverUpgradePolicy.IsAcceptedReplacement(localCoverPath, earlySmtcCoverSnapshot, earlySmtcEnrichedSnapshot.CoverReplacement, result.Title, result.Artist, result.Album))
            {
                localCoverPath = earlySmtcCoverSnapshot;
                result.CoverSource = "Online";
                result.CoverReplacement = earlySmtcEnrichedSnapshot.CoverReplacement;
            }

            LogService.Info($"[Recognition] Applied early enrichment fields: year='{result.Year}', genre='{result.Genre}', track={result.TrackNumber}, disc={result.DiscNumber}");
            // The WAV path's trigger entry is removed once its snapshot has been applied.
            // TryRemove is a no-op when no entry exists.
            _smtcEnrichmentTriggeredByWavPath.TryRemove(wavFilePath, out _);
        }

        /// <summary>
        /// Returns whether catalogue evidence backs the SMTC identity, plus the cover path to use.
        /// Enrichment runs only when result does not already carry evidence, for example from an
        /// applied early snapshot. After it runs, both result and the returned enrichment are
        /// checked for evidence.
        /// </summary>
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

                // An enrichment cover only fills an empty path here; it never replaces a player or
                // snapshot cover.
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

        /// <summary>
        /// Returns the early audio recognition for this WAV when one exists, with its cover.
        /// Otherwise it runs a fresh serialized recognition, and the cover path stays "".
        /// </summary>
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
                    // The timestamp is set before the network call, so the next caller's gap is
                    // measured from when this request started.
                    _lastRecognitionUtc = DateTime.UtcNow;
                    // false marks the request as automatic, so the disable setting can still stop
                    // it part way through.
                    result = await IdentifyWithShazamAndAcrAsync(wavFilePath, durationSeconds, cancellationToken, false);
                }
                finally
                {
                    // Releasing in finally keeps a failed or cancelled recognition from blocking
                    // every later one.
                    _recognitionLock.Release();
                }
            }

            return (result, onlineCoverPath);
        }

        /// <summary>
        /// Enriches an identity that replaced SMTC. Unlike the verification path, an enrichment
        /// cover here replaces any existing cover path, not just an empty one.
        /// </summary>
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

        /// <summary>
        /// Save path of a closed segment: settle its identity (final identity, SMTC, or a recognition that
        /// runs while ffmpeg converts), convert it, and put the tagged file and its row into the library.
        /// </summary>
        internal async Task ConvertAndRecognizeAsync(
            string wavFilePath,
            string correlationId,
            TimeSpan duration,
            MediaInfo? smtcInfo,
            DateTime? segmentStartUtc,
            DateTime segmentEndUtc,
            Core.Models.RecordingProfile exportProfile,
            CancellationToken cancellationToken)
        {
            // The disable setting is read once, so toggling it mid-save does not change which path
            // this segment takes.
            double durationSeconds = duration.TotalSeconds;
            bool recognitionEnabled = !_appSettings.DisableAutomaticSongRecognition;
            string? clipPath = null;
            string? convertedPath = null;
            try
            {
                // The final-identity result out is discarded, because when one is found it is
                // carried by recognitionTask or copied into smtcInfo.
                TryApplyFinalIdentityForConverting(wavFilePath, correlationId, ref smtcInfo, out string localCoverPath,
                    out _, out Task<AcrRecognitionResult> recognitionTask);
                // A null task with usable SMTC title and artist selects the SMTC path. That
                // includes an SMTC-sourced final identity, because that case left the task null
                // and filled smtcInfo.
                bool hasSmtcIdentity = recognitionTask == null && smtcInfo != null
                    && !string.IsNullOrWhiteSpace(smtcInfo.Title) && !string.IsNullOrWhiteSpace(smtcInfo.Artist);

                AcrRecognitionResult result = new AcrRecognitionResult { Success = false };
                // The SMTC path, including any enrichment or audio recognition, is awaited before
                // conversion starts.
                if (hasSmtcIdentity)
                {
                    (result, localCoverPath) = await ResolveSmtcIdentityForSaveAsync(wavFilePath, durationSeconds, smtcInfo!, localCoverPath, cancellationToken);
                }
                else if (recognitionTask == null && TryTakeEarlyRecognitionForWav(wavFilePath, out var earlyResult, out var earlyCover))
                {
                    // An early audio result becomes a completed task, so the code after conversion
                    // handles every source the same way.
                    localCoverPath = earlyCover;
                    PublishConvertingPreview(earlyResult.Title, earlyResult.Artist, earlyResult.Album, earlyCover, correlationId, wavFilePath, earlyResult.Source);
                    recognitionTask = Task.FromResult(earlyResult);
                }
                else if (recognitionTask == null && recognitionEnabled)
                {
                    // The clip is cut before conversion so recognition runs beside ffmpeg.
                    clipPath = await CreateShazamWavClipAsync(wavFilePath, durationSeconds, null, "primary");
                    // If the clip cannot be cut, no task is started and recognitionAttempted stays
                    // false. The segment may then get recognition after saving.
                    if (clipPath != null)
                    {
                        recognitionTask = RecognizeClipUnderLockAsync(clipPath, duration, wavFilePath, correlationId, cancellationToken);
                    }
                }

                // A recognition task started above can be running while this conversion is
                // awaited. A null return means conversion failed.
                convertedPath = await ConvertWavToOutputFormatAsync(wavFilePath, durationSeconds, exportProfile, cancellationToken);
                // An early result or a final identity also counts as an attempt, not only a
                // network recognition.
                bool recognitionAttempted = recognitionTask != null;
                if (recognitionTask != null)
                {
                    // The task is awaited before the conversion check, so recognition has finished
                    // before the clip is deleted in finally.
                    result = await recognitionTask;
                }

                if (convertedPath == null)
                {
                    // Returning here keeps the WAV, and CompleteNormalRecognitionServiceSession
                    // below is not reached.
                    LogService.Error($"[Save] Conversion failed; WAV kept for recovery: '{wavFilePath}'");
                    SaveFailed?.Invoke(this, new SaveFailedEventArgs { TempFilePath = wavFilePath, TargetPath = "", ErrorType = "IOException" });
                    return;
                }

                // The sequence is consumed only after a successful conversion. It feeds the
                // placeholder title, for example 7 becomes "Track 07", and the filename.
                int recordingSequence = ConsumeReservedRecordingSequenceForSave(correlationId);
                bool identified = result.Success && !string.IsNullOrWhiteSpace(result.Title) && !string.IsNullOrWhiteSpace(result.Artist);
                if (identified)
                {
                    // A cover is downloaded here only when no identity source supplied one.
                    if (string.IsNullOrWhiteSpace(localCoverPath) && recognitionEnabled)
                    {
                        (localCoverPath, _) = await EnrichAndDownloadCoverAsync(result);
                    }
                    // Example: artist "A" with title "Song (feat. B & C)" becomes artist text
                    // built from A, B and C.
                    result.Artist = MergeFeaturedArtistsFromTitle(result.Artist, result.Title);
                }
                else
                {
                    result = new AcrRecognitionResult
                    {
                        Success = false,
                        Title = $"Track {recordingSequence:D2}",
                        Artist = "",
                        Album = ""
                    };
                }

                // Recognition that could not run before saving is tried on the saved files.
                bool postSaveRecognition = !identified && recognitionEnabled && !recognitionAttempted;
                // Status selection: identified gives Identified. Unidentified with recognition
                // enabled and no attempt gives Pending. An attempted recognition that found
                // nothing gives Failed. Disabled recognition with no attempt gives Unidentified.
                string status = identified ? "Identified"
                    : postSaveRecognition ? "Pending"
                    : recognitionAttempted ? "Failed" : "Unidentified";
                // The file date comes from the segment start in local time, falling back to now.
                string baseName = GenerateFilename(result.Artist, result.Title, result.Album, result.Year, result.Genre,
                    ResolveFilenameTrackNumber(result.Title, result.TrackNumber, identified), result.DiscNumber,
                    segmentStartUtc?.ToLocalTime() ?? DateTime.Now, recordingSequence);

                var track = await SaveTrackToLibraryAsync(convertedPath, wavFilePath, baseName, result, identified, status,
                    localCoverPath, recordingSequence, durationSeconds, segmentStartUtc, segmentEndUtc, correlationId);
                // The converted file is handed over, so clearing the variable stops the finally
                // block from deleting a file that was saved or reported through SaveFailed.
                convertedPath = null; // saved, or kept where SaveFailed reported it
                if (track == null)
                {
                    return;
                }

                // When a segment merges into the previous one, the previous track stays the
                // anchor, so a further segment can merge into it as well.
                bool merged = await TrackMergeService.MergeIntoPreviousAsync(_lastSavedSessionTrack, track, cancellationToken) != null;
                _lastSavedSessionTrack = merged ? _lastSavedSessionTrack : track;
                if (merged)
                {
                    RaiseLibraryShouldRefresh();
                }
                else if (identified && recognitionEnabled)
                {
                    // Not awaited; DownloadLyricsAsync catches its own exceptions.
                    _ = DownloadLyricsAsync(track.Id, result.Artist, result.Title, result.Album);
                    AsyncDownloadCoverForTrack(track.Id, result, false, false);
                }
                else if (postSaveRecognition)
                {
                    // Awaited, so the session completion at the end of the method happens only
                    // after this attempt.
                    await TryIdentifyAfterSaveFallbackAsync(track.Id, cancellationToken);
                }
            }
            finally
            {
                // The clip is deleted on every exit path. The converted file is deleted only if it
                // was never handed to the save.
                if (!string.IsNullOrEmpty(clipPath) && File.Exists(clipPath))
                {
                    try { File.Delete(clipPath); } catch (Exception ex) { LogService.Error("Failed to delete temp recognition clip", ex); }
                }
                if (!string.IsNullOrEmpty(convertedPath) && File.Exists(convertedPath))
                {
                    try { File.Delete(convertedPath); } catch (Exception ex) { LogService.Error("Failed to delete temp converted file", ex); }
                }
            }

            // Reached only when the try block finishes without returning early or throwing.
            CompleteNormalRecognitionServiceSession(wavFilePath);
        }

        /// <summary>
        /// SMTC identity of a segment before saving: cleaned artist, player cover and early enrichment;
        /// an identity no catalogue confirms gives way to audio recognition when that finds the song.
        /// </summary>
        private async Task<(AcrRecognitionResult Result, string CoverPath)> ResolveSmtcIdentityForSaveAsync(
            string wavFilePath,
            double durationSeconds,
            MediaInfo smtcInfo,
            string localCoverPath,
            CancellationToken cancellationToken)
        {
            // Example: SMTC artist "Band — Song Live" with title "Song" yields "Band", which is
            // used for both the candidate artist and the performers.
            var (isDirty, cleanArtist) = InspectSmtcArtistForDirtyCandidate(smtcInfo);
            if (isDirty)
            {
                LogService.Info($"[Recognition] SMTC artist carries extra text; using '{cleanArtist}'");
            }

            // The early enrichment entry is consumed here even when it later turns out not to
            // match.
            TryTakeEarlySmtcEnrichmentForWav(wavFilePath, out var earlySnapshot, out var earlyCover);
            // The cover is recomputed only when the player or the early enrichment offers one.
            // Otherwise any final-identity cover passed in stays.
            if (smtcInfo.HasCover || !string.IsNullOrWhiteSpace(earlyCover))
            {
                localCoverPath = ResolveInitialSmtcCoverPath(localCoverPath, smtcInfo.HasCover, smtcInfo, earlyCover ?? "", wavFilePath);
            }

            var result = BuildSmtcRecognitionCandidate(smtcInfo, cleanArtist);
            // Player is the starting cover source. Applying the early snapshot can relabel it
            // Online.
            if (smtcInfo.HasCover && !string.IsNullOrWhiteSpace(localCoverPath))
            {
                result.CoverSource = "Player";
            }
            ApplyEarlySmtcEnrichmentSnapshot(result, earlySnapshot, earlyCover ?? "", ref localCoverPath, wavFilePath);
            // With automatic recognition disabled, the SMTC identity is saved without any network
            // verification.
            if (_appSettings.DisableAutomaticSongRecognition)
            {
                return (result, localCoverPath);
            }

            var (verified, verifiedCoverPath) = await VerifySmtcMetadataByEnrichmentAsync(result, localCoverPath);
            if (verified)
            {
                return (result, verifiedCoverPath);
            }

            // Audio recognition runs only when enrichment could not confirm the player's metadata.
            var (audioResult, onlineCoverPath) = await RecognizeAudioForSmtcOverrideAsync(wavFilePath, durationSeconds, cancellationToken);
            if (!audioResult.Success)
            {
                // A failed audio recognition leaves the unverified SMTC identity and its cover in
                // place.
                return (result, verifiedCoverPath);
            }

            LogService.Info($"[Recognition] Unverified SMTC identity replaced by audio recognition: '{audioResult.Artist} - {audioResult.Title}'");
            // The audio identity wins. Its cover starts from the early recognition cover, not the
            // player cover, and enrichment can replace it.
            return (audioResult, await EnrichAudioOverrideIdentityAsync(audioResult, onlineCoverPath));
        }

        /// <summary>
        /// Manual re-identification of a saved track. The row is marked Pending and the library
        /// refreshed, then recognition runs on the saved file with manualRequest set, so the
        /// disable setting does not block it. A match is enriched, tagged and renamed, followed by
        /// lyrics and cover downloads. A miss falls back to catalogue enrichment from the row's
        /// existing artist and title, and otherwise the status is restored or set to Failed.
        /// </summary>
        public async Task ReIdentifyTrackAsync(int trackId, CancellationToken cancellationToken = default)
        {
            string finalFilePath = null;
            AcrRecognitionResult result = new AcrRecognitionResult { Success = false };
            var hadExistingInfo = false;
            var prevStatus = "";
            RecordedTrack track;
            // A short-lived context is used, so no database context stays open during the slow
            // recognition.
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
                // The track counts as already known if it has a real artist or its previous status
                // starts with Identified. This decides both the message and the status restored on
                // failure.
                hadExistingInfo = (!string.IsNullOrWhiteSpace(track.Artist) && !track.Artist.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(prevStatus) && prevStatus.StartsWith("Identified", StringComparison.OrdinalIgnoreCase));

                // Pending is saved right away, so the UI shows the re-identification in progress.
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
                    // DurationSeconds comes from the entity read above; its context is already
                    // disposed.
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
                    // No cover and no evidence path are passed. The cover arrives later through
                    // AsyncDownloadCoverForTrack.
                    await UpdateTagsAndRenameAsync(trackId, result, "", "");
                    RaiseLibraryShouldRefresh();
                    LogService.Info($"[Recognition] Track {trackId} info saved, UI refreshed (no cover yet)");
                    // Not awaited; lyrics lookup runs in the background and catches its own
                    // errors.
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
                        // A known artist and title are presented as a successful identity, so
                        // enrichment can search catalogues without an audio match.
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

                        // Tags are rewritten only when enrichment found real evidence, so a
                        // fruitless lookup does not mark the track Identified.
                        if (HasUsefulEnrichmentEvidence(catalogEnrichment) || HasUsefulEnrichmentEvidence(catalogResult))
                        {
                            await UpdateTagsAndRenameAsync(trackId, catalogResult, "", "");
                            LogService.Info($"[Recognition] Manual catalog enrichment recovered existing identity for Track {trackId}: source='{catalogEnrichment?.Source ?? "none"}', disc={(catalogResult.DiscNumber?.ToString() ?? "null")} ");
                            RaiseLibraryShouldRefresh();
                            // This return skips the final refresh, which is why the refresh is
                            // raised just before it.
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
                            // With existing info, a non-empty previous status is restored; an
                            // empty one leaves the stored status unchanged. Without existing info,
                            // the track becomes Failed.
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
                // Every exception, cancellation included, is logged and reported as a status
                // message, and the final refresh below still runs.
                LogService.Error("ReIdentifyTrackAsync Failed", ex);
                RaiseStatusMessage(new StatusMessageEventArgs(
                    RF("MsgProcessFailedFmt", ex.Message),
                    StatusMessageType.Normal));
            }
            RaiseLibraryShouldRefresh();
        }

        /// <summary>
        /// Writes a recognized identity into a saved track: database row, file tags (and cover),
        /// then renames the file after the filename pattern.
        /// </summary>
        private async Task<bool> UpdateTagsAndRenameAsync(int trackId, AcrRecognitionResult result, string? localCoverPath, string? evidencePath)
        {
            // The per-track lock is held until the method returns, covering the database edit, tag
            // write and rename. Concurrent changes to the same track therefore run one after
            // another.
            using var trackLock = await TrackMutationCoordinator.EnterAsync(trackId);
            await using var db = new MusicDbContext();
            var track = await db.Tracks.FindAsync(trackId);
            if (track == null || !File.Exists(track.FilePath))
            {
                LogService.Info($"[Recognition] Track {trackId} or its file is gone; identity not applied");
                return false;
            }

            // Another song's lyrics go with it (row and tag); the new song's are looked up afterwards.
            bool dropOldLyrics = !string.IsNullOrWhiteSpace(track.Lyrics)
                && !MetadataCandidatePolicy.MatchesTrack(result.Title, result.Artist, track.Title, track.Artist, track.Artists);
            if (dropOldLyrics) track.Lyrics = null;
            // `??` replaces only on null, so an empty title or artist in result does overwrite the
            // stored value.
            track.Title = result.Title ?? track.Title;
            track.Artist = result.Artist ?? track.Artist;
            track.Artists = ArtistMetadata.GetTagPerformers(result.Artist, result.Artists);
            // The remaining fields are overwritten only with non-blank or present values, so a
            // sparse result never clears existing data.
            if (!string.IsNullOrWhiteSpace(result.Album)) track.Album = result.Album;
            if (!string.IsNullOrWhiteSpace(result.AlbumArtist)) track.AlbumArtist = result.AlbumArtist;
            if (!string.IsNullOrWhiteSpace(result.Year)) track.Year = result.Year;
            if (!string.IsNullOrWhiteSpace(result.Genre)) track.Genre = result.Genre;
            if (result.TrackNumber.HasValue) track.TrackNumber = result.TrackNumber;
            if (result.DiscNumber.HasValue) track.DiscNumber = result.DiscNumber;

            // A cover counts only if the file exists, and only then are CoverArtUrl and
            // CoverSource changed.
            bool hasCover = !string.IsNullOrWhiteSpace(localCoverPath) && File.Exists(localCoverPath);
            if (hasCover)
            {
                track.CoverArtUrl = localCoverPath!;
                track.CoverSource = string.IsNullOrWhiteSpace(result.CoverSource) ? "Online" : result.CoverSource;
            }
            track.RecognitionStatus = "Identified";

            // Tags are written at the current path before renaming, and the row is saved last so
            // it records the renamed path. An empty rename result keeps the old path.
            WriteTag(track.FilePath, result, hasCover ? localCoverPath! : "");
            if (dropOldLyrics) MetadataWriter.WriteLyrics(track.FilePath, "");
            var renamedPath = RenameTrackFile(track);
            if (!string.IsNullOrEmpty(renamedPath))
            {
                track.FilePath = renamedPath;
            }

            await db.SaveChangesAsync();
            LogService.Info($"[Recognition] Track {trackId} identified: '{track.Artist} - {track.Title}', source='{result.Source}', evidence='{evidencePath}'");
            return true;
        }

        /// <summary>
        /// Recognizes audio and returns result without saving to database.
        /// Internal helper to keep recognition logic reusable.
        /// </summary>
        // ReSharper disable IdentifierTypo
        private async Task<AcrRecognitionResult> IdentifyWithShazamAndAcrAsync(string rawWavPath, double durationSeconds, CancellationToken cancellationToken = default, bool manualRequest = false)
        {
            // Cuts a primary clip from the recording, recognizes it, and deletes the clip. Any
            // exception, cancellation included, is logged and turns into a failed result. Both
            // callers in this file call it while holding _recognitionLock.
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
                // A null start places the clip a quarter into the recording.
                recognitionClip = await CreateShazamWavClipAsync(rawWavPath, durationSeconds, null, "primary");
                if (recognitionClip is null)
                {
                    LogService.Error($"[Recognition] Failed to create recognition clip; skipping recognition. rawWav='{rawWavPath}', duration={durationSeconds:F1}s", null);
                    return result;
                }

                // The raw recording is passed as the source for the alternate-offset clip, and
                // status messages are enabled.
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
            // Order of attempts: S on the shared clip, then S on an alternate clip from the source
            // recording, then A on the shared clip. The disable setting is checked again after
            // every awaited network step, so automatic recognition stops as soon as it is turned
            // off.
            AcrRecognitionResult result = new AcrRecognitionResult { Success = false };

            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
            {
                return result;
            }

            if (string.IsNullOrEmpty(clipPath) || !File.Exists(clipPath))
            {
                return result;
            }

            LogService.Info($"[Recognition] Using shared clip: {Path.GetFileName(clipPath)}");

            (AcrRecognitionResult ShazamResult, bool NetworkFailure, string ShazamError) shazamAttempt = await RecognizeWithShazamWithNetworkRetryAsync(clipPath, "primary", cancellationToken, manualRequest);
            // A network failure is tracked apart from a plain no-match, so the alternate clip is
            // skipped when the network, not the audio window, was the problem.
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
                    // The alternate start depends only on the duration and the clip length, so it
                    // never overlaps the primary window that CreateShazamWavClipAsync chose.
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
                // The 75 s limit applies to the recording's duration, not the clip's. For example,
                // a 60 s segment that S misses on every window returns a failure without touching
                // A.
                LogService.Info($"[Recognition] S failed, but audio too short ({durationSeconds:F1}s < 75s). Skipping A to save quota. LastS={shazamError ?? "no_match"}");
                return result;
            }

            // Priority 2: A (AcrCloud) - Paid, use only when free fails. Reuse same clip.
            LogService.Info("[Recognition] S failed, trying A fallback with same clip...");
            if (emitStatusMessages)
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("MsgIdentifyingA"), StatusMessageType.Normal));

            // Without an A service, result is still the initial failure from above, so the S error
            // is only logged.
            if (_acrService != null)
            {
                // Third disable flag gate to prevent any remaining acoustic/network activity.
                if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                {
                    return result;
                }

                result = await _acrService.RecognizeAsync(clipPath);

                // An A answer that arrives after recognition was disabled is discarded.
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

        /// <summary>
        /// Cuts a mono 16 kHz recognition clip of ONLINE_RECOGNITION_CLIP_SECONDS from the recording with ffmpeg.
        /// Without a start the clip sits a quarter into the song, past most intros.
        /// </summary>
        private async Task<string?> CreateShazamWavClipAsync(string rawWavPath, double durationSeconds, double? startSeconds, string label)
        {
            // Returns the clip path, or null when the source is missing or ffmpeg fails. The
            // caller owns the clip and must delete it.
            if (string.IsNullOrWhiteSpace(rawWavPath) || !File.Exists(rawWavPath))
            {
                return null;
            }

            // The clip length is the configured length, shortened to the recording's duration (at
            // least 1 s). When the recording is no longer than the clip, start is 0 and the clip
            // covers all of it. Example: for a 200 s recording and any clip length up to 150 s,
            // start is min(200 − clip, 50) = 50 s.
            double clipSeconds = Math.Min(ONLINE_RECOGNITION_CLIP_SECONDS, Math.Max(1, durationSeconds));
            double start = startSeconds ?? (durationSeconds <= clipSeconds ? 0 : Math.Min(durationSeconds - clipSeconds, durationSeconds * 0.25));
            string directory = Path.Combine(Path.GetTempPath(), "PrivoTra");
            Directory.CreateDirectory(directory);
            // A GUID in the name keeps concurrent primary and alternate clips apart in the shared
            // temp folder.
            string clipPath = Path.Combine(directory, $"clip_{label}_{Guid.NewGuid():N}.wav");
            // Invariant formatting keeps '.' as the decimal separator in any culture. -ss before
            // -i seeks the input, and the output is mono 16 kHz 16-bit PCM.
            string args = FormattableString.Invariant(
                $"-y -nostdin -ss {start:0.###} -t {clipSeconds:0.###} -i \"{rawWavPath}\" -ac 1 -ar 16000 -c:a pcm_s16le \"{clipPath}\"");
            // ffmpeg gets a 30 s timeout and the service-wide token, not the caller's token.
            var (exitCode, stderr) = await RunFfmpegAsync(ResolveFfmpegPath(), args, 30_000, _cancellationTokenSource.Token);
            if (exitCode != 0 || !File.Exists(clipPath))
            {
                LogService.Warning($"[Recognition] Clip '{label}' could not be cut (rc={exitCode}): {stderr}");
                // Any partial output is removed before returning null; a failed delete is ignored.
                try { if (File.Exists(clipPath)) File.Delete(clipPath); } catch (Exception) { }
                return null;
            }

            return clipPath;
        }

        /// <summary>Start of a second clip that does not overlap the primary one, or null when the song is too short.</summary>
        private static double? CalculateAlternateSliceStartTime(double durationSeconds, double clipSeconds)
        {
            // Example with a 10 s clip: a 200 s song gives a primary start of min(190, 50) = 50
            // and an alternate start of min(190, 120) = 120. They are 70 s apart, so 120 is
            // returned. A 25 s song gives 6.25 and 15, which are 8.75 s apart, less than one clip,
            // so it returns null.
            if (durationSeconds <= clipSeconds * 2)
            {
                return null;
            }

            double primaryStart = Math.Min(durationSeconds - clipSeconds, durationSeconds * 0.25);
            double alternateStart = Math.Min(durationSeconds - clipSeconds, durationSeconds * 0.6);
            return Math.Abs(alternateStart - primaryStart) >= clipSeconds ? alternateStart : null;
        }

        private static string MergeFeaturedArtistsFromTitle(string? artist, string? title)
        {
            // Only the first bracketed feat./ft./featuring group in the title is used, and the
            // title itself is left unchanged.
            var match = Regex.Match(title ?? "", @"[\(\[]\s*(?:feat\.?|ft\.?|featuring)\s+([^\)\]]+)[\)\]]", RegexOptions.IgnoreCase);
            if (!match.Success || string.IsNullOrWhiteSpace(artist))
            {
                return artist ?? "";
            }

            // The artist splits on commas, ampersands and semicolons. Featured names also split on
            // the word "and", and a name already present by identity is not added twice.
            var artists = Regex.Split(artist, @"\s*(?:,|&|;)\s*").ToList();
            foreach (var featured in Regex.Split(match.Groups[1].Value, @"\s*(?:,|&|\band\b)\s*"))
            {
                if (!string.IsNullOrWhiteSpace(featured) && !artists.Any(existing => ArtistMetadata.AreSameIdentity(existing, featured)))
                {
                    artists.Add(featured.Trim());
                }
            }

            // Example: artist "A & B" with title "Song (ft. B, C)" keeps A and B and adds only C.
            return ArtistMetadata.ToDisplayText(artists);
        }

        /// <summary>
        /// Never throws, so callers can start it without awaiting. overwrite: false leaves lyrics
        /// that are already stored untouched, and the library refreshes only when lyrics were
        /// actually saved.
        /// </summary>
        private async Task DownloadLyricsAsync(int trackId, string? artist, string? title, string? album)
        {
            try
            {
                var (lyricsResult, status) = await LyricsService.GetLyricsWithStatusAsync(artist ?? "", title ?? "", album ?? "");
                string? lyrics = lyricsResult?.GetEmbeddedLyrics();
                if (string.IsNullOrWhiteSpace(lyrics))
                {
                    LogService.Info($"[Lyrics] No lyrics for Track {trackId} ({status})");
                    return;
                }

                if (await TrackLyricsPersistence.ApplyAsync(trackId, artist ?? "", title ?? "", album ?? "", lyrics, overwrite: false))
                {
                    LogService.Info($"[Lyrics] Lyrics saved for Track {trackId}");
                    RaiseLibraryShouldRefresh();
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[Lyrics] Download failed for Track {trackId}: {ex.Message}");
            }
        }

        /// <summary>S attempt with one retry after a short random pause when the first attempt fails on the network.</summary>
        private async Task<(AcrRecognitionResult ShazamResult, bool NetworkFailure, string ShazamError)> RecognizeWithShazamWithNetworkRetryAsync(
            string pathForRecognition,
            string attemptLabel,
            CancellationToken cancellationToken,
            bool manualRequest = false)
        {
            // When disabled, the error slot is null rather than a message.
            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                return (new AcrRecognitionResult { Success = false }, false, null!);

            var first = await RecognizeWithShazamAsync(pathForRecognition);
            var result = first.Item1;
            var networkFailure = first.Item2;
            var shazamError = first.Item3;
            // Only a network failure is retried. Success or a plain no-match returns at once.
            if (result.Success || !networkFailure)
                return (result, networkFailure, shazamError);

            // Next excludes its upper bound, so the pause is 500–1500 ms inclusive.
            var backoffMs = Random.Shared.Next(500, 1501);
            LogService.Warning($"[Recognition] S {attemptLabel} network failure, retrying once after {backoffMs}ms. Error={shazamError}", null);
            // Cancellation during the pause throws out of this method.
            await Task.Delay(backoffMs, cancellationToken);

            if (_appSettings.DisableAutomaticSongRecognition && !manualRequest)
                return (new AcrRecognitionResult { Success = false }, false, null!);

            // The second attempt's outcome is returned as is, with no further retry.
            var second = await RecognizeWithShazamAsync(pathForRecognition);
            return (second.Item1, second.Item2, second.Item3);
        }
    }
}
