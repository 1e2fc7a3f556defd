/*
 * Closes out recorded segments and prepares state for each new recording file. At finalize time it
 * picks which SMTC metadata to attach, builds the saved-song event and runs conversion and
 * recognition on a background task. When a new file starts it takes the pending cut boundary,
 * chooses the segmentation profile and drops cached SMTC metadata that should not carry over.
 * Capture-health counters are updated without locks from the audio callback path:
 * ResetCaptureHealthSession opens a session, BeginCaptureHealthSegment opens a segment, the
 * Record* calls add to both, and CompleteCaptureHealthSegment plus the two Log*Summary methods
 * close them. Profile cloning and export padding filter strings finish the file.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Media.Control;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Picks the metadata for a segment that already has start metadata. If the latest SMTC
        /// snapshot is the same track, it is used only when it brings a cover the current snapshot
        /// lacks. When the track has changed, the current snapshot is kept, because the latest one
        /// belongs to the next song.
        /// </summary>
        private MediaInfo? ResolveCurrentOrLatestSmtcMetadataForFinalize(MediaInfo? currentRecordingMetadataSnapshot, MediaInfo latestSmtcMetadataSnapshot, double effectiveDuration)
        {
            if (IsSameTrack(latestSmtcMetadataSnapshot, currentRecordingMetadataSnapshot))
            {
                if (latestSmtcMetadataSnapshot.HasCover && !currentRecordingMetadataSnapshot.HasCover)
                {
                    // Copies the update time into the consumed marker to record that this SMTC
                    // update has been used.
                    _lastConsumedSmtcTime = _lastSmtcUpdateTime;
                    return latestSmtcMetadataSnapshot;
                }
                return currentRecordingMetadataSnapshot;
            }

            LogService.Info($"[Finalize] Track changed: '{currentRecordingMetadataSnapshot.Title}' → '{latestSmtcMetadataSnapshot.Title}' ({effectiveDuration:F1}s)");
            return currentRecordingMetadataSnapshot;
        }

        /// <summary>
        /// Used when no metadata was bound at segment start. The latest SMTC snapshot must pass
        /// three checks in order, and any failure returns null so the segment gets no SMTC
        /// metadata. First, a pending transport boundary for a different identity reserves it for
        /// the next segment. Second, the identity must not be reserved outside this segment. Third,
        /// it must be recent enough.
        /// </summary>
        private MediaInfo? ResolveLatestSmtcMetadataForUnboundFinalize(MediaInfo latestSmtcMetadataSnapshot, DateTime? segmentStartUtc, double effectiveDuration)
        {
            var nextBoundary = _pendingTransportBoundary;
            if (nextBoundary != null && !IsSameSmtcTrackKey(nextBoundary.Identity, latestSmtcMetadataSnapshot))
            {
                LogService.Info($"[Finalize] Reserving pending-boundary metadata for next segment: '{latestSmtcMetadataSnapshot.Title}'");
                return null;
            }

            if (IsSmtcIdentityReservedOutsideCurrentSegment(latestSmtcMetadataSnapshot))
            {
                LogService.Info($"[Finalize] Skipping identity not assigned to this segment: '{latestSmtcMetadataSnapshot.Title}' ({effectiveDuration:F1}s)");
                return null;
            }

            bool canUse = true;
            try
            {
                // The timing check runs only when the segment start is known and an identity has
                // been seen (not MinValue); otherwise canUse stays true. Example with the default
                // 3000 ms grace: segment start 12:00:10.000 gives minStart 12:00:07.000, so an
                // identity stamped 12:00:06.500 is rejected.
                if (segmentStartUtc.HasValue && _lastSmtcIdentityUtc != DateTime.MinValue)
                {
                    // The grace falls back to 3000 ms when there is no SMTC monitor.
                    int graceMs = _smtcMonitor?.SwitchPolicy.TimelineActiveGraceMs ?? 3000;
                    var minStart = segmentStartUtc.Value.AddMilliseconds(-graceMs);
                    if (_lastSmtcIdentityUtc < minStart)
                        canUse = false;
                }
            }
            catch { }

            if (canUse)
            {
                _lastConsumedSmtcTime = _lastSmtcUpdateTime;
                LogService.Info($"[Finalize] No start metadata bound, using latest SMTC metadata: '{latestSmtcMetadataSnapshot.Title}' ({effectiveDuration:F1}s)");
                return latestSmtcMetadataSnapshot;
            }

            LogService.Info($"[Finalize] Latest SMTC metadata not accepted for this segment (accept={canUse}, lastIdentityUtc={_lastSmtcIdentityUtc:O}, segStartUtc={(segmentStartUtc.HasValue ? segmentStartUtc.Value.ToString("O") : "(null)")}).");
            return null;
        }

        /// <summary>
        /// Runs conversion and recognition off the calling thread, so finalize does not wait for
        /// it. Cancellation ends the task quietly, and any other exception is logged rather than
        /// rethrown. Because job.Token is also passed to Task.Run, a token already cancelled before
        /// the task starts means the body never runs.
        /// </summary>
        private void StartConvertAndRecognizeForFinalizedSegment(ClosingSegment job)
        {
            var convertTask = Task.Run(async () =>
            {
                try
                {
                    await ConvertAndRecognizeAsync(job.Path, job.CorrelationId, job.Duration, job.Metadata, job.StartUtc, job.EndUtc, job.Profile, job.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogService.Error("[Finalize] Background task crashed", ex);
                }
            }, job.Token);
            // The task is passed to RegisterBackgroundTask instead of being awaited here.
            RegisterBackgroundTask(convertTask);
        }

        /// <summary>
        /// Increments songCount before building the event, so the event carries the new count.
        /// hasMetadata needs both a title and an artist, or else a final identity.
        /// </summary>
        private SongSavedEventArgs CreateFinalizedSongEvent(MediaInfo? metadataToUse, bool hasFinalIdentity, string? finalIdentitySource, TimeSpan duration, string? consumptionId)
        {
            songCount++;
            bool hasMetadata = metadataToUse != null && !string.IsNullOrEmpty(metadataToUse.Title) && !string.IsNullOrEmpty(metadataToUse.Artist);
            if (!hasMetadata && hasFinalIdentity) hasMetadata = true;

            string? metaSource = null;
            if (hasFinalIdentity)
            {
                // With a final identity, the source is "smtc" only for an "SMTC" source
                // (case-insensitive). Any other value, including null, maps to "acr".
                metaSource = string.Equals(finalIdentitySource, "SMTC", StringComparison.OrdinalIgnoreCase) ? "smtc" : "acr";
            }
            else
            {
                // Without a final identity, usable metadata is credited to SMTC, and no metadata
                // gives a null source.
                metaSource = hasMetadata ? "smtc" : null;
            }

            // Duration is cut to whole seconds, so 185.9 s is reported as 185.
            return new SongSavedEventArgs(songCount, hasMetadata, metaSource, (int)duration.TotalSeconds, metadataToUse?.SourceAppId)
            {
                ConsumptionId = consumptionId
            };
        }

        /// <summary>
        /// Takes the boundary recorded for the next file and clears all four pending fields right
        /// away, so each pending boundary applies to at most one new file. The metadata boundary
        /// falls back to the cut time when none was set separately. The returned PendingCutSource
        /// is the explicit source, while CurrentSource may come from the latch.
        /// </summary>
        private (DateTime? PendingCutUtc, string PendingCutSource, string CurrentSource, DateTime? MetadataBoundaryForFile, MediaInfo? ImmediateSuccessorSnapshot) ConsumePendingCutBoundaryForNewFile(DateTime nowUtc)
        {
            var pendingCutUtc = _pendingCutUtcForNextFile;
            var metadataBoundaryForFile = _pendingMetadataBoundaryUtcForNextFile ?? pendingCutUtc;
            var pendingCutSource = _pendingCutSourceForNextFile ?? "";
            var pendingSmtcSuccessor = _pendingSmtcSuccessor;
            _pendingCutUtcForNextFile = null;
            _pendingMetadataBoundaryUtcForNextFile = null;
            _pendingCutSourceForNextFile = null;
            _pendingSmtcSuccessor = null;

            if (pendingCutUtc.HasValue)
            {
                try
                {
                    var dt = (nowUtc - pendingCutUtc.Value).TotalSeconds;
                    // A pending cut older than 20 s is dropped together with its metadata boundary
                    // and source. Example: a cut at 10:00:00 consumed at 10:00:25 gives dt = 25,
                    // so it is ignored.
                    if (dt > 20.0)
                    {
                        LogService.Info($"[Recording] Pending boundary expired (dt={dt:F1}s). Ignoring boundarySource='{pendingCutSource}'.");
                        pendingCutUtc = null;
                        metadataBoundaryForFile = null;
                        pendingCutSource = "";
                    }
                }
                catch { }
            }

            var source = pendingCutSource;

            // [BoundaryMemory] Do not let the latch accidentally override an explicit pending boundary.
            if (string.IsNullOrWhiteSpace(source))
            {
                // Only when no explicit source exists, a boundary latched within the last 5000 ms
                // supplies the source. It is read under _boundaryLatchLock so the time and source
                // are seen together.
                lock (_boundaryLatchLock)
                {
                    if (_lastBoundaryLatchedUtc != DateTime.MinValue)
                    {
                        var dt = (nowUtc - _lastBoundaryLatchedUtc).TotalMilliseconds;
                        if (dt <= 5000)
                        {
                            source = _lastBoundarySourceLatched;
                        }
                    }
                }
            }

            _currentSegmentBoundarySource = source ?? "";

            // The SMTC successor is accepted as the new file's immediate metadata only if all of
            // these hold: a cut is still pending, the successor has no session or its session is
            // the effective one, and its source app is allowed.
            var immediateSuccessorSnapshot = (pendingCutUtc.HasValue
                && pendingSmtcSuccessor != null
                && (pendingSmtcSuccessor.Session == null || (_smtcMonitor?.IsEffectiveSession(pendingSmtcSuccessor.Session) == true))
                && IsSessionMetadataSourceAllowed(pendingSmtcSuccessor.Info.SourceAppId ?? ""))
                ? pendingSmtcSuccessor.Info : null;

            // A successor that was not accepted is kept here only to compare against the cache
            // below.
            var immediateMetadataSnapshot = immediateSuccessorSnapshot != null ? null : pendingSmtcSuccessor?.Info;

            // If the cached latest metadata is the same track as the rejected successor, the cache
            // and its update time are cleared, so the new file does not pick it up through the
            // cache.
            if (IsSameSmtcTrackKey(immediateMetadataSnapshot, _latestSmtcMetadata))
            {
                _latestSmtcMetadata = null;
                _lastSmtcUpdateTime = DateTime.MinValue;
            }

            // When the accepted successor matches the cache, the cached update is marked consumed.
            if (immediateSuccessorSnapshot != null && IsSameSmtcTrackKey(immediateSuccessorSnapshot, _latestSmtcMetadata))
            {
                _lastConsumedSmtcTime = _lastSmtcUpdateTime;
            }

            // With a pending cut but no accepted successor, the SMTC metadata nearest the cut time
            // replaces the cache. This is skipped when it is the rejected successor's track.
            if (pendingCutUtc.HasValue && immediateSuccessorSnapshot == null)
            {
                var nearest = PickSmtcMetadataNearest(pendingCutUtc.Value);
                if (nearest != null && !IsSameSmtcTrackKey(immediateMetadataSnapshot, nearest))
                {
                    _latestSmtcMetadata = nearest;
                }
            }

            return (pendingCutUtc, pendingCutSource, source ?? "", metadataBoundaryForFile, immediateSuccessorSnapshot);
        }

        /// <summary>
        /// Clears the per-file early SMTC upgrade and downgrade state, so decisions made for the
        /// previous file do not carry into the new one.
        /// </summary>
        private void ResetEarlySmtcUpgradeStateForNewFile()
        {
            _earlySmtcUpgradeAppliedForCurrentFile = false;
            _earlySmtcDowngradeAppliedForCurrentFile = false;
            _earlySmtcUpgradedAtUtc = null;
            _earlySmtcUpgradeCandidateId = null;
            _earlySmtcUpgradeCandidateFirstSeenUtc = null;
        }

        /// <summary>
        /// Locks in the segmentation profile for the file that is starting. Only a change in
        /// silence duration, or a silence threshold change above 0.0001, counts as a profile
        /// change; other fields such as MinSong or padding do not reset the timer.
        /// </summary>
        private void ApplySegmentationProfileForNewFile(string boundarySource)
        {
            var (profile, isSmtc, keepLock) = SelectProfileForNewFile(boundarySource ?? "");
            bool profileChanged =
                _currentSegmentationProfile == null ||
                _currentSegmentationProfile.SilenceDurationMs != profile.SilenceDurationMs ||
                Math.Abs(_currentSegmentationProfile.SilenceThreshold - profile.SilenceThreshold) > 0.0001;

            _currentSegmentationProfile = profile;
            _currentSegmentationIsSmtc = isSmtc;
            _keepSmtcSessionLock = keepLock;
            NotifyActiveSegmentationProfileIfChanged();

            // With the Traditional profile, the SMTC session lock is released only when nothing
            // asks to keep it. That means keepLock is false, the session is locked, and no
            // recording source lock is active.
            if (!_currentSegmentationIsSmtc && _smtcMonitor != null)
            {
                if (_keepSmtcSessionLock)
                {
                    LogService.Info("[Recording] Traditional profile selected, but keeping SMTC session lock (session active).");
                }
                else if (_smtcMonitor.IsRecordingSessionLocked &&
                         !_recordingSmtcSourceLockActive)
                {
                    _smtcMonitor.UnlockEffectiveSession();
                    RefreshAutoFollowUiAfterUnlock();
                }

                if (!_keepSmtcSessionLock)
                {
                    if (_recordingSmtcSourceLockActive)
                        LogService.Info("[Recording] Traditional profile selected, but keeping SMTC source lock (A) during recording.");
                    else
                        LogService.Info("[Recording] Segmentation fallback to Traditional. Released SMTC session lock.");
                }
            }

            if (profileChanged)
            {
                // The silence deadline timer restarts only when the profile changed, so it is not
                // measured against the previous profile's timing.
                ResetSilenceDeadlineTimer();
                LogService.Info("[Recording] Profile transition detected, Timer reset to prevent false triggering");
            }

            LogService.Info($"[Recording] Segmentation profile locked for new file: {(_currentSegmentationIsSmtc ? "SMTC" : "Traditional")} (Silence={_currentSegmentationProfile.SilenceDurationMs}ms, Thresh={_currentSegmentationProfile.SilenceThreshold}, MinSong={_currentSegmentationProfile.MinSongDurationSeconds}s, DiscardShort={_currentSegmentationProfile.DiscardShortSeconds}s)");
        }

        /// <summary>
        /// Returns the SMTC profile, with KeepSessionLock true, when a monitor exists and either an
        /// SMTC boundary or IsPlayingAndSessionOk confirms playback. Otherwise it returns the
        /// Traditional profile, or a fresh default, and keeps the lock only if the monitor's
        /// recording session is locked and still active. Both results are clones, so the settings
        /// objects are not shared.
        /// </summary>
        private (Core.Models.RecordingProfile Profile, bool UsedSmtc, bool KeepSessionLock) SelectProfileForNewFile(string boundarySource = "")
        {
            // SMTC segmentation only while a playing session confirms it; an SMTC boundary itself counts as confirmation.
            bool smtcBoundary = (_appSettings?.EnableSmtc ?? false)
                && _smtcMonitor?.HasActiveSession == true
                && IsTimelineOrMediaChange(boundarySource ?? "");
            if (_smtcMonitor != null && (smtcBoundary || IsPlayingAndSessionOk()))
            {
                return (CloneRecordingProfile(_appSettings!.SmtcProfile), true, true);
            }

            bool keepLock = _smtcMonitor?.IsRecordingSessionLocked == true && _smtcMonitor.HasActiveSession;
            return (CloneRecordingProfile(_appSettings?.TraditionalProfile ?? new Core.Models.RecordingProfile()), false, keepLock);
        }

        /// <summary>
        /// Drops cached SMTC metadata that should not be inherited by the new file. It acts only in
        /// SMTC mode and only while something is cached; Traditional mode just logs.
        /// </summary>
        private void GuardCachedSmtcMetadataBeforeNewFileStart(
            DateTime? pendingCutUtc,
            string pendingCutSource)
        {
            if (!_currentSegmentationIsSmtc)
            {
                LogService.Info("[Recording] Traditional mode - SMTC metadata disabled (will use recognition)");
            }

            if (_currentSegmentationIsSmtc && _latestSmtcMetadata != null)
            {
                // After a MediaChange cut, the cached metadata survives only if its identity
                // arrived no earlier than 200 ms before the cut. Example: with a cut at
                // 10:00:05.000, an identity at 10:00:04.900 is kept and one at 10:00:04.700 is
                // dropped.
                if (pendingCutUtc.HasValue &&
                    pendingCutSource.Equals("MediaChange", StringComparison.OrdinalIgnoreCase))
                {
                    var allowedIdentityStartUtc = pendingCutUtc.Value.AddMilliseconds(-200);
                    if (_lastSmtcIdentityUtc == DateTime.MinValue || _lastSmtcIdentityUtc < allowedIdentityStartUtc)
                    {
                        LogService.Info($"[Recording] Prevented metadata inheritance after MediaChange cut. cutUtc={pendingCutUtc:O}, lastIdentityUtc={_lastSmtcIdentityUtc:O}, cached='{_latestSmtcMetadata.Summary}'");
                        _latestSmtcMetadata = null;
                        _lastSmtcUpdateTime = DateTime.MinValue;
                    }
                }

                // A missing monitor is treated as Closed, which counts as paused or stopped.
                var playbackStatus = _smtcMonitor?.PlaybackStatus ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
                bool isPausedOrStopped = playbackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ||
                                       playbackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped ||
                                       playbackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;

                // Age is measured from _lastSmtcUpdateTime to DateTime.Now. If the cache was just
                // cleared above, the time is MinValue and the metadata is never fresh.
                var metadataAgeSec = (DateTime.Now - _lastSmtcUpdateTime).TotalSeconds;
                bool isVeryFreshMetadata = metadataAgeSec < 2.0;

                var cachedMetadata = _latestSmtcMetadata;
                // Metadata at least 2 s old while playback is paused, stopped or closed is
                // discarded as a ghost session.
                if (isPausedOrStopped && !isVeryFreshMetadata && cachedMetadata != null)
                {
                    LogService.Info($"[Recording] Ghost Session detected! Audio detected but SMTC status is '{playbackStatus}'. " +
                                   $"Ignoring metadata: '{cachedMetadata.Title}' (Source: {cachedMetadata.SourceAppId})");
                    _latestSmtcMetadata = null;
                    _lastSmtcUpdateTime = DateTime.MinValue;
                }
                else if (isPausedOrStopped && isVeryFreshMetadata)
                {
                    // Metadata under 2 s old while paused is discarded only when there is no
                    // recording lock or pin, more than one session is visible, and the timeline is
                    // not advancing. In every other case it is kept.
                    bool hasStrongActiveMetadataContext =
                        _smtcMonitor?.IsRecordingSessionLocked == true ||
                        _smtcMonitor?.IsPinned == true;

                    int visibleSessionCount = _smtcMonitor?.VisibleSessionCount ?? 0;
                    bool multiSessionContext = visibleSessionCount > 1;

                    bool timelineStillAdvancing = IsTimelineRecentlyAdvancing();

                    if (!hasStrongActiveMetadataContext &&
                        multiSessionContext &&
                        !timelineStillAdvancing)
                    {
                        var cachedMetadataSummary = _latestSmtcMetadata?.Summary ?? "<null>";
                        LogService.Info($"[Recording] Suspicious fresh SMTC metadata ignored (multi-session paused ghost). " +
                                       $"status='{playbackStatus}', sessions={visibleSessionCount}, metaAge={metadataAgeSec:F1}s, meta='{cachedMetadataSummary}'");
                        _latestSmtcMetadata = null;
                        _lastSmtcUpdateTime = DateTime.MinValue;
                    }
                    else
                    {
                        LogService.Info($"[Recording] Fresh metadata ({metadataAgeSec:F1}s old) - trusting despite '{playbackStatus}' status");
                    }
                }
            }
        }

        /// <summary>
        /// Starts a capture-health session. Both byte rates are stored in bytes per second. The raw
        /// rate is floored at 1, and the processed rate stays 0 until a callback with processed
        /// bytes sets it. The start time is in Stopwatch ticks, and the open segment is cleared as
        /// well.
        /// </summary>
        private void ResetCaptureHealthSession(int rawBytesPerSecond, string? deviceName)
        {
            _captureHealthDeviceName = deviceName ?? "";
            Volatile.Write(ref _captureHealthRawBytesPerSecond, Math.Max(1, rawBytesPerSecond));
            Volatile.Write(ref _captureHealthProcessedBytesPerSecond, 0);
            Interlocked.Exchange(ref _captureHealthSessionStartedTicks, Stopwatch.GetTimestamp());
            Interlocked.Exchange(ref _captureHealthLastCallbackTicks, 0);
            Interlocked.Exchange(ref _captureHealthSessionRawBytes, 0);
            Interlocked.Exchange(ref _captureHealthSessionProcessedBytes, 0);
            Interlocked.Exchange(ref _captureHealthSessionCallbackCount, 0);
            Interlocked.Exchange(ref _captureHealthSessionZeroByteCallbacks, 0);
            Interlocked.Exchange(ref _captureHealthSessionGapCount, 0);
            Interlocked.Exchange(ref _captureHealthSessionGapTicks, 0);
            Interlocked.Exchange(ref _captureHealthSessionMaxGapTicks, 0);
            ResetCaptureHealthSegment();
            // The active flag is written after every counter is zeroed, and
            // RecordCaptureHealthCallback ignores calls while it is 0.
            Volatile.Write(ref _captureHealthSessionActive, 1);
        }

        /// <summary>
        /// Called per capture callback with a Stopwatch timestamp. Session counters are always
        /// updated while a session is active. Segment counters are updated only while a segment id
        /// above 0 is open.
        /// </summary>
        private void RecordCaptureHealthCallback(int rawBytes, int processedBytes, int processedBytesPerSecond, long arrivalTimestamp)
        {
            if (Volatile.Read(ref _captureHealthSessionActive) == 0)
                return;

            // Exchange both stores this arrival and returns the previous one, which the gap
            // calculation needs.
            long previous = Interlocked.Exchange(ref _captureHealthLastCallbackTicks, arrivalTimestamp);
            Interlocked.Increment(ref _captureHealthSessionCallbackCount);

            if (rawBytes <= 0)
                Interlocked.Increment(ref _captureHealthSessionZeroByteCallbacks);
            else
                Interlocked.Add(ref _captureHealthSessionRawBytes, rawBytes);

            if (processedBytes > 0)
            {
                Interlocked.Add(ref _captureHealthSessionProcessedBytes, processedBytes);
                Volatile.Write(ref _captureHealthProcessedBytesPerSecond, Math.Max(1, processedBytesPerSecond));
            }

            // The first callback after a reset has no previous arrival, so its gap is 0. A gap
            // counts as large at or above CaptureHealthGapThresholdMs.
            long gapTicks = previous > 0 ? arrivalTimestamp - previous : 0;
            bool hasLargeGap = CaptureHealthTicksToMilliseconds(gapTicks) >= CaptureHealthGapThresholdMs;
            if (hasLargeGap)
            {
                Interlocked.Increment(ref _captureHealthSessionGapCount);
                Interlocked.Add(ref _captureHealthSessionGapTicks, gapTicks);
                UpdateCaptureHealthMax(ref _captureHealthSessionMaxGapTicks, gapTicks);
            }

            long segmentId = Interlocked.Read(ref _captureHealthSegmentId);
            if (segmentId <= 0)
                return;

            // CompareExchange sets the segment's first callback only while it is still 0. It
            // returns the old value, so 0 means this call set it.
            long firstCallback = Interlocked.CompareExchange(ref _captureHealthSegmentFirstCallbackTicks, arrivalTimestamp, 0);
            if (firstCallback == 0)
                firstCallback = arrivalTimestamp;

            Interlocked.Exchange(ref _captureHealthSegmentLastCallbackTicks, arrivalTimestamp);
            Interlocked.Increment(ref _captureHealthSegmentCallbackCount);

            if (processedBytes > 0)
            {
                Interlocked.Add(ref _captureHealthSegmentProcessedBytes, processedBytes);
                Volatile.Write(ref _captureHealthSegmentProcessedBytesPerSecond, Math.Max(1, processedBytesPerSecond));
            }

            // A gap is charged to the segment only if the previous callback was inside the
            // segment. Example: previous at tick 1000 and this callback at 5000, which becomes
            // firstCallback, gives 1000 < 5000, so the gap counts for the session only.
            if (hasLargeGap && previous >= firstCallback)
            {
                Interlocked.Increment(ref _captureHealthSegmentGapCount);
                Interlocked.Add(ref _captureHealthSegmentGapTicks, gapTicks);
                UpdateCaptureHealthMax(ref _captureHealthSegmentMaxGapTicks, gapTicks);
            }
        }

        /// <summary>
        /// Opens a segment. Fields are reset and filled first, and the id is published last,
        /// because the Record* methods only add to segment counters once they see an id above 0.
        /// The writer rate is floored at 1.
        /// </summary>
        private void BeginCaptureHealthSegment(long segmentId, string? wavPath, string? correlationId, int writerBytesPerSecond)
        {
            ResetCaptureHealthSegment();
            _captureHealthSegmentWavPath = wavPath ?? "";
            _captureHealthSegmentCorrelationId = correlationId ?? "";
            Volatile.Write(ref _captureHealthSegmentWriterBytesPerSecond, Math.Max(1, writerBytesPerSecond));
            Interlocked.Exchange(ref _captureHealthSegmentId, segmentId);
        }

        /// <summary>
        /// Counts bytes written to the segment file. Non-positive counts, and calls made while no
        /// segment is open, are ignored.
        /// </summary>
        private void RecordCaptureHealthWrite(int bytesWritten)
        {
            if (bytesWritten > 0 && Interlocked.Read(ref _captureHealthSegmentId) > 0)
                Interlocked.Add(ref _captureHealthSegmentWrittenBytes, bytesWritten);
        }

        /// <summary>
        /// Counts processed bytes that were filtered as quiet. They are later converted to seconds
        /// at the processed rate.
        /// </summary>
        private void RecordCaptureHealthQuietFiltered(int processedBytes)
        {
            if (processedBytes > 0 && Interlocked.Read(ref _captureHealthSegmentId) > 0)
                Interlocked.Add(ref _captureHealthSegmentQuietFilteredBytes, processedBytes);
        }

        /// <summary>
        /// Counts processed bytes that arrived while no writer was available. Any amount above zero
        /// turns the segment summary into a warning.
        /// </summary>
        private void RecordCaptureHealthWriterUnavailable(int processedBytes)
        {
            if (processedBytes > 0 && Interlocked.Read(ref _captureHealthSegmentId) > 0)
                Interlocked.Add(ref _captureHealthSegmentWriterUnavailableBytes, processedBytes);
        }

        /// <summary>
        /// Closes the segment only if segmentId is still the open one. The id is swapped to 0
        /// atomically, and default is returned otherwise. Once the id reads 0, Record* calls no
        /// longer add to the segment counters that are read below.
        /// </summary>
        private CaptureHealthSegmentSnapshot CompleteCaptureHealthSegment(long segmentId)
        {
            if (Interlocked.CompareExchange(ref _captureHealthSegmentId, 0, segmentId) != segmentId)
                return default;

            return new CaptureHealthSegmentSnapshot(
                segmentId,
                _captureHealthSegmentWavPath,
                _captureHealthSegmentCorrelationId,
                Interlocked.Read(ref _captureHealthSegmentCallbackCount),
                Interlocked.Read(ref _captureHealthSegmentProcessedBytes),
                Interlocked.Read(ref _captureHealthSegmentWrittenBytes),
                Interlocked.Read(ref _captureHealthSegmentQuietFilteredBytes),
                Interlocked.Read(ref _captureHealthSegmentWriterUnavailableBytes),
                Interlocked.Read(ref _captureHealthSegmentFirstCallbackTicks),
                Interlocked.Read(ref _captureHealthSegmentLastCallbackTicks),
                Interlocked.Read(ref _captureHealthSegmentGapCount),
                Interlocked.Read(ref _captureHealthSegmentGapTicks),
                Interlocked.Read(ref _captureHealthSegmentMaxGapTicks),
                Volatile.Read(ref _captureHealthSegmentProcessedBytesPerSecond),
                Volatile.Read(ref _captureHealthSegmentWriterBytesPerSecond));
        }

        /// <summary>
        /// Logs one segment. Callback span is the last callback minus the first. Processed and
        /// written bytes become seconds at their own rates. Example: 192000 processed bytes at
        /// 48000 B/s is 4.0 s and 168000 written bytes is 3.5 s, so unwrittenAudio is 0.5 s, which
        /// gives a warning.
        /// </summary>
        private void LogCaptureHealthSegmentSummary(CaptureHealthSegmentSnapshot snapshot, TimeSpan finalizedDuration, FinalizeReason reason)
        {
            // Skips snapshots whose SegmentId is 0 or less.
            if (snapshot.SegmentId <= 0)
                return;

            double callbackSpanSeconds = snapshot.FirstCallbackTicks > 0 && snapshot.LastCallbackTicks >= snapshot.FirstCallbackTicks
                ? CaptureHealthTicksToSeconds(snapshot.LastCallbackTicks - snapshot.FirstCallbackTicks)
                : 0;
            double processedSeconds = CaptureHealthBytesToSeconds(snapshot.ProcessedBytes, snapshot.ProcessedBytesPerSecond);
            double writtenSeconds = CaptureHealthBytesToSeconds(snapshot.WrittenBytes, snapshot.WriterBytesPerSecond);
            double quietFilteredSeconds = CaptureHealthBytesToSeconds(snapshot.QuietFilteredBytes, snapshot.ProcessedBytesPerSecond);
            double writerUnavailableSeconds = CaptureHealthBytesToSeconds(snapshot.WriterUnavailableBytes, snapshot.ProcessedBytesPerSecond);
            // deliveryDeficitEstimate is the callback span minus the audio actually delivered,
            // clamped at 0.
            double callbackSpanMinusProcessed = Math.Max(0, callbackSpanSeconds - processedSeconds);
            double unwrittenSeconds = Math.Max(0, processedSeconds - writtenSeconds);
            // A warning is raised by at least 0.5 s unwritten, at least 0.5 s quiet-filtered, or
            // any writer-unavailable audio.
            bool hasWarning = unwrittenSeconds >= 0.5 || quietFilteredSeconds >= 0.5 || writerUnavailableSeconds > 0;

            // Formatted with the invariant culture so decimals always use a dot.
            string message = string.Create(CultureInfo.InvariantCulture,
                $"[CaptureHealth][Segment] status={(hasWarning ? "warning" : "ok")}, reason={reason}, segId={snapshot.SegmentId}, corr='{snapshot.CorrelationId}', " +
                $"callbackSpan={callbackSpanSeconds:F3}s, callbackAudio={processedSeconds:F3}s, writtenAudio={writtenSeconds:F3}s, " +
                $"finalized={finalizedDuration.TotalSeconds:F3}s, deliveryDeficitEstimate={callbackSpanMinusProcessed:F3}s, " +
                $"unwrittenAudio={unwrittenSeconds:F3}s, quietFiltered={quietFilteredSeconds:F3}s, " +
                $"writerUnavailable={writerUnavailableSeconds:F3}s, callbacks={snapshot.CallbackCount}, " +
                $"gapsOver{CaptureHealthGapThresholdMs:F0}ms={snapshot.GapCount}, gapTotal={CaptureHealthTicksToSeconds(snapshot.GapTicks):F3}s, " +
                $"maxGap={CaptureHealthTicksToMilliseconds(snapshot.MaxGapTicks):F0}ms, wav='{snapshot.WavPath}'");

            if (hasWarning)
                LogService.Warning(message);
            else
                LogService.Info(message);
        }

        /// <summary>
        /// Exchange clears the active flag and tells whether it was set, so only the first call
        /// after a session starts logs it. Later calls return at once, and callbacks stop counting.
        /// </summary>
        private void LogCaptureHealthSessionSummary(string reason)
        {
            if (System.Threading.Interlocked.Exchange(ref _captureHealthSessionActive, 0) == 0)
                return;

            double elapsedSeconds = CaptureHealthTicksToSeconds(Stopwatch.GetTimestamp() - System.Threading.Interlocked.Read(ref _captureHealthSessionStartedTicks));
            double rawSeconds = CaptureHealthBytesToSeconds(System.Threading.Interlocked.Read(ref _captureHealthSessionRawBytes), Volatile.Read(ref _captureHealthRawBytesPerSecond));
            double processedSeconds = CaptureHealthBytesToSeconds(System.Threading.Interlocked.Read(ref _captureHealthSessionProcessedBytes), Volatile.Read(ref _captureHealthProcessedBytesPerSecond));
            long gapCount = System.Threading.Interlocked.Read(ref _captureHealthSessionGapCount);
            // The deficit compares wall-clock time since the session started with the raw audio
            // received, clamped at 0.
            double deliveryDeficitSeconds = Math.Max(0, elapsedSeconds - rawSeconds);
            double maxGapMs = CaptureHealthTicksToMilliseconds(System.Threading.Interlocked.Read(ref _captureHealthSessionMaxGapTicks));
            // A warning is raised when no callback ever arrived or the longest gap reached 15000
            // ms.
            bool hasWarning = System.Threading.Interlocked.Read(ref _captureHealthSessionCallbackCount) == 0 || maxGapMs >= 15000;

            string message = string.Create(CultureInfo.InvariantCulture,
                $"[CaptureHealth][Session] status={(hasWarning ? "warning" : "ok")}, reason='{reason}', device='{_captureHealthDeviceName}', " +
                $"elapsed={elapsedSeconds:F3}s, rawAudio={rawSeconds:F3}s, processedAudio={processedSeconds:F3}s, " +
                $"deliveryDeficitEstimate={deliveryDeficitSeconds:F3}s, callbacks={System.Threading.Interlocked.Read(ref _captureHealthSessionCallbackCount)}, " +
                $"zeroByteCallbacks={System.Threading.Interlocked.Read(ref _captureHealthSessionZeroByteCallbacks)}, " +
                $"gapsOver{CaptureHealthGapThresholdMs:F0}ms={gapCount}, gapTotal={CaptureHealthTicksToSeconds(System.Threading.Interlocked.Read(ref _captureHealthSessionGapTicks)):F3}s, " +
                $"maxGap={maxGapMs:F0}ms");

            if (hasWarning)
                LogService.Warning(message);
            else
                LogService.Info(message);
        }

        /// <summary>
        /// Clears every segment counter. The id goes to 0 first, so Record* calls stop adding
        /// before the counters are zeroed.
        /// </summary>
        private void ResetCaptureHealthSegment()
        {
            Interlocked.Exchange(ref _captureHealthSegmentId, 0);
            Interlocked.Exchange(ref _captureHealthSegmentFirstCallbackTicks, 0);
            Interlocked.Exchange(ref _captureHealthSegmentLastCallbackTicks, 0);
            Interlocked.Exchange(ref _captureHealthSegmentProcessedBytes, 0);
            Interlocked.Exchange(ref _captureHealthSegmentWrittenBytes, 0);
            Interlocked.Exchange(ref _captureHealthSegmentQuietFilteredBytes, 0);
            Interlocked.Exchange(ref _captureHealthSegmentWriterUnavailableBytes, 0);
            Interlocked.Exchange(ref _captureHealthSegmentCallbackCount, 0);
            Interlocked.Exchange(ref _captureHealthSegmentGapCount, 0);
            Interlocked.Exchange(ref _captureHealthSegmentGapTicks, 0);
            Interlocked.Exchange(ref _captureHealthSegmentMaxGapTicks, 0);
            Volatile.Write(ref _captureHealthSegmentProcessedBytesPerSecond, 0);
            Volatile.Write(ref _captureHealthSegmentWriterBytesPerSecond, 0);
            _captureHealthSegmentWavPath = "";
            _captureHealthSegmentCorrelationId = "";
        }

        /// <summary>
        /// Returns 0 for non-positive bytes or rate instead of dividing. Example: 96000 bytes at
        /// 192000 B/s is 0.5 s.
        /// </summary>
        private static double CaptureHealthBytesToSeconds(long bytes, int bytesPerSecond)
        {
            if (bytes <= 0 || bytesPerSecond <= 0)
                return 0;
            return bytes / (double)bytesPerSecond;
        }

        /// <summary>
        /// Converts Stopwatch ticks using Stopwatch.Frequency. Non-positive spans return 0.
        /// </summary>
        private static double CaptureHealthTicksToSeconds(long ticks)
        {
            if (ticks <= 0)
                return 0;
            return ticks / (double)Stopwatch.Frequency;
        }

        private static double CaptureHealthTicksToMilliseconds(long ticks)
        {
            return CaptureHealthTicksToSeconds(ticks) * 1000.0;
        }

        /// <summary>
        /// Lock-free maximum. If another thread changed the target between the read and the
        /// CompareExchange, the loop retries with the observed value. It stops once the target is
        /// at least the candidate.
        /// </summary>
        private static void UpdateCaptureHealthMax(ref long target, long candidate)
        {
            var original = Interlocked.Read(ref target);
            while (candidate > original)
            {
                var observed = Interlocked.CompareExchange(ref target, candidate, original);
                if (observed == original)
                    break;
                original = observed;
            }
        }

        /// <summary>
        /// Copies the seven profile fields into a new object, or uses defaults when given null.
        /// Callers can then hold the copy without it changing along with the settings object.
        /// </summary>
        private Core.Models.RecordingProfile CloneRecordingProfile(Core.Models.RecordingProfile profile)
        {
            if (profile == null)
                profile = new Core.Models.RecordingProfile();

            return new Core.Models.RecordingProfile
            {
                MinSongDurationSeconds = profile.MinSongDurationSeconds,
                DiscardShortSeconds = profile.DiscardShortSeconds,
                SilenceThreshold = profile.SilenceThreshold,
                SilenceDurationMs = profile.SilenceDurationMs,
                LeadingPaddingMs = profile.LeadingPaddingMs,
                TrailingPaddingMs = profile.TrailingPaddingMs,
                RecordingGainDb = profile.RecordingGainDb
            };
        }

        /// <summary>
        /// An explicit export profile is validated in place, which mutates the caller's object, and
        /// then cloned. Without one, the SMTC or Traditional settings profile is picked by
        /// EnableSmtc, validated in place and cloned.
        /// </summary>
        private Core.Models.RecordingProfile ResolveExportProfileSnapshot(Core.Models.RecordingProfile? exportProfile)
        {
            if (exportProfile != null)
            {
                exportProfile.ValidateAndCorrect();
                exportProfile.ValidatePaddingAndCorrect();
                return CloneRecordingProfile(exportProfile);
            }

            var selectedProfile = _appSettings.EnableSmtc
                ? _appSettings.SmtcProfile
                : _appSettings.TraditionalProfile;

            if (selectedProfile == null)
                selectedProfile = new Core.Models.RecordingProfile();

            selectedProfile.ValidateAndCorrect();
            selectedProfile.ValidatePaddingAndCorrect();
            return CloneRecordingProfile(selectedProfile);
        }

        /// <summary>
        /// Joins the non-blank filters, trimmed, with commas. If every input is blank, the result
        /// is an empty string.
        /// </summary>
        private static string CombineAudioFilters(params string[] filters)
        {
            return string.Join(",", filters
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.Trim()));
        }

        /// <summary>
        /// Builds the padding filter chain from the profile, with each padding clamped to 0–5000
        /// ms. adelay with all=1 delays every channel by the leading milliseconds.
        /// </summary>
        private static string BuildExportPaddingFilterChain(Core.Models.RecordingProfile exportProfile)
        {
            int leading = Math.Clamp(exportProfile.LeadingPaddingMs, 0, 5000);
            int trailing = Math.Clamp(exportProfile.TrailingPaddingMs, 0, 5000);
            var filters = new System.Collections.Generic.List<string>();

            if (leading > 0)
                filters.Add($"adelay={leading}:all=1");

            if (trailing > 0)
            {
                // apad takes seconds, written with up to three decimals in the invariant culture:
                // 1500 ms gives "1.5" and 250 ms gives "0.25".
                string pad = (trailing / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
                filters.Add($"apad=pad_dur={pad}");
            }

            // With no padding on either side, the result is an empty string.
            return string.Join(",", filters);
        }
    }
}
