/*
 * Decides how media-change events from the Windows global system media transport controls (SMTC)
 * attach a track identity to the WAV segment being written. It also collects the evidence used to
 * choose between SMTC segmentation and traditional silence segmentation. Incoming events pass
 * through guards for empty or disconnected sessions, source mismatches, cross-session events and
 * not-playing sessions, and then either bind a first identity or merge a same-track update. A
 * bound identity is stored as segment metadata, its cover is saved beside the WAV, the
 * wav-to-identity mapping is remembered, a preview is published and enrichment is started. The
 * helpers share the writer, isSilent, _currentSegmentationIsSmtc, the current segment context, the
 * _latestSmtcMetadata cache and the strong/non-strong evidence timestamps. Deferred first-identity
 * observations are replayed after a delay under _audioEventGate.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        #region SMTC Helper Methods

        /// <summary>
        /// Returns true when the event is consumed here: bound, ignored, deferred as a stale
        /// Pause/Stop identity, or rejected by TrySetCurrentSegmentMetadata. Returns false when the
        /// event is not a first live binding, or when it was reserved as the successor, so the
        /// caller keeps processing it.
        /// </summary>
        private bool TryHandleFirstSmtcIdentityBinding(
            MediaInfo info,
            MediaInfo baselineIdentity,
            MetadataStrength strength,
            object session,
            DateTime signalUtc,
            bool allowContinuity
        )
        {
            // A first live binding needs all five: SMTC segmentation is active, a writer is open,
            // audio is not silent, no baseline identity exists yet, and the metadata is Strong.
            bool isFirstLiveBinding =
                _currentSegmentationIsSmtc
                && writer != null
                && !isSilent
                && baselineIdentity == null
                && strength == MetadataStrength.Strong;

            if (!isFirstLiveBinding)
            {
                return false;
            }

            // The audio length already written goes to the ownership resolver, together with
            // LegacyFirstBindingWindowSeconds, to decide whether this identity still belongs to
            // the current file.
            double writtenSeconds = GetCurrentWriterSeconds();
            // A just-finalized Pause/Stop identity arriving inside the confirmation window is
            // swallowed (true) so it cannot be bound to the new file.
            if (ShouldDeferPreviousStartupIdentity(info, DateTime.UtcNow))
            {
                // System media keys are player-global. A Pause/Stop recovery can
                // temporarily query the old session and return its final identity
                // even when the selected foreground session is unchanged.
                // No writer, metadata, timeline candidate, cover, or enrichment
                // may use a delayed identity from the just-finalized file.
                return true;
            }

            MediaInfo previousFinalizedIdentity =
                _lastFinalizedSegmentContext?.Identity;
            // Compares full track keys, source included, so the resolver can tell a re-report of
            // the finalized track from a genuinely new one.
            bool isPreviousIdentity =
                previousFinalizedIdentity != null
                && IsSameSmtcTrackKey(previousFinalizedIdentity, info);

            // Without a segment context there is no playback timeline, so ownership falls back to
            // a decision based only on written seconds and the window.
            SmtcIdentityDisposition disposition =
                _currentSegmentContext?.Playback.ResolveFirstIdentity(
                    session,
                    signalUtc,
                    isPreviousIdentity,
                    allowContinuity,
                    writtenSeconds,
                    LegacyFirstBindingWindowSeconds
                ) ?? SmtcSegmentOwnership.ResolveWithoutTimeline(
                    writtenSeconds,
                    LegacyFirstBindingWindowSeconds
                );

            LogService.Info(
                $"[SmtcOwnership] firstIdentity={disposition}, " +
                $"written={writtenSeconds:F1}s, {GetCurrentSegmentDebugTag()}");

            // Ignore consumes the event without binding anything.
            if (disposition == SmtcIdentityDisposition.Ignore)
            {
                return true;
            }

            // Successor keeps the identity for the next segment. Returning false lets the caller
            // carry on, for example toward boundary handling.
            if (disposition == SmtcIdentityDisposition.Successor)
            {
                _currentSegmentContext?.Playback.ReserveSuccessor(info, session);
                return false;
            }

            // If the metadata could not be set, the event is still consumed, but no cover,
            // mapping, preview or enrichment is produced.
            if (!TrySetCurrentSegmentMetadata(info, "FirstBinding", false, true, true))
            {
                return true;
            }
            // After a successful bind, any reserved successor is dropped so it cannot later
            // override this identity.
            _currentSegmentContext?.Playback.ClearSuccessor();
            if (IsSmtcCacheWriteEnabled)
                CacheSmtcMetadataSample(info, true);

            LogService.Info($"[Recording] First identity bound: '{info.Title}' by '{info.Artist}' (Session-based binding)");

            // Returns an empty string when there is no cover, so the mapping and the preview below
            // get an empty cover path.
            string localCoverPath = SaveSmtcCoverForCurrentWavIfAvailable(info);
            // The WAV may still be open by the writer; record the wav->identity mapping.
            TryRememberFinalIdentityFromSmtc(currentWavPath, info, localCoverPath, "FirstBinding");
            PublishSmtcRecordingPreview(info, localCoverPath);

            // Start SMTC enrichment for the current recording.
            TryStartSmtcEnrichmentForRecording(currentWavPath, info);

            return true;
        }

        /// <summary>
        /// Delays a non-transport first identity briefly.
        /// Paused-at-open can re-observe the just-finalized track, while a real
        /// continuation keeps writing audio and therefore cancels this observation.
        /// </summary>
        private bool TryAwaitSmtcFirstIdentityObservation(MediaChangedEventArgs change)
        {
            // Only a Strong TrackChanged from a known session, during live SMTC recording with no
            // pending transport boundary, qualifies for delayed observation. Everything else is
            // handled at once (false).
            if (change.SourceSession == null
                || change.Kind != MediaChangeKind.TrackChanged
                || change.Strength != MetadataStrength.Strong
                || !_currentSegmentationIsSmtc
                || writer == null
                || isSilent
                || _pendingTransportBoundary != null)
            {
                return false;
            }

            SegmentContext segment = _currentSegmentContext;
            // A delay applies only while the segment has no identity yet and playback from this
            // session is continuing at the signal time.
            if (segment == null
                || segment.Identity != null
                || !segment.Playback.HasContinuingPlayback(
                    change.SourceSession,
                    change.SignalUtc))
            {
                return false;
            }

            // The identity time for this signal has already been observed, so the caller processes
            // the event immediately.
            if (segment.Playback.HasObservedIdentityTime(
                change.SourceSession,
                change.SignalUtc))
            {
                // This is the follow-up metadata part of the same event.
                return false;
            }

            MediaChangedEventArgs existing =
                segment.PendingIdentityObservation;
            // Only one observation is pending per segment. The same track key keeps waiting
            // (true). A different key drops the pending one, and the caller processes the new
            // change directly without storing it.
            if (existing != null)
            {
                if (IsSameSmtcTrackKey(existing.Info, change.Info))
                {
                    // Wait for the observation. A command/audible event may
                    // resolve it early; the delay below remains the fallback.
                    return true;
                }

                segment.PendingIdentityObservation = null;
                return false;
            }

            segment.PendingIdentityObservation = change;
            // Deliberately not awaited. The expiry runs in the background, and this method returns
            // true so the caller does not process the change now.
            ExpireSmtcFirstIdentityObservationAsync(segment, change);
            return true;
        }

        /// <summary>
        /// After AUDIBLE_BURST_DURATION_MS, replays the pending change unless it was already
        /// resolved or replaced. The ReferenceEquals checks make sure a new segment or a different
        /// pending object is never replayed.
        /// </summary>
        private async Task ExpireSmtcFirstIdentityObservationAsync(
            SegmentContext segment,
            MediaChangedEventArgs change)
        {
            await Task.Delay(AUDIBLE_BURST_DURATION_MS)
                .ConfigureAwait(false);

            // The check, the clear and the replay run under _audioEventGate, so they do not
            // interleave with other code holding that lock.
            lock (_audioEventGate)
            {
                if (!ReferenceEquals(segment, _currentSegmentContext)
                    || !ReferenceEquals(
                        segment.PendingIdentityObservation,
                        change))
                {
                    return;
                }

                segment.PendingIdentityObservation = null;
                // Passes false here, whereas the early-resolution path in
                // ResolveObservedSmtcFirstIdentity passes true.
                ProcessSmtcMediaChanged(change, false);
            }
        }

        /// <summary>
        /// Early resolution of the pending observation. It replays immediately once the same
        /// session object reports an observed identity time at the pending signal time. A null
        /// segment yields a null pending value and does nothing.
        /// </summary>
        private void ResolveObservedSmtcFirstIdentity(
            object session,
            SegmentContext segment)
        {
            MediaChangedEventArgs pending =
                segment?.PendingIdentityObservation;
            if (pending == null
                || !ReferenceEquals(pending.SourceSession, session)
                || !segment.Playback.HasObservedIdentityTime(
                    session,
                    pending.SignalUtc))
            {
                return;
            }

            // Clearing before replaying keeps the delayed expiry task from replaying the same
            // change a second time.
            segment.PendingIdentityObservation = null;
            ProcessSmtcMediaChanged(pending, true);
        }

        /// <summary>
        /// Handles a Strong event for the track already bound, compared by artist and title. Only
        /// fields missing from the current metadata are merged in, and an event that adds nothing
        /// is dropped as a duplicate (still returning true).
        /// </summary>
        private bool TryHandleSameTrackSmtcUpdate(
            MediaInfo info,
            MediaInfo baselineIdentity,
            MetadataStrength strength)
        {
            bool isSameTrackUpdate =
                _currentSegmentationIsSmtc
                && writer != null
                && !isSilent
                && strength == MetadataStrength.Strong
                && baselineIdentity != null
                && IsSameTrack(baselineIdentity, info);
            if (!isSameTrackUpdate)
            {
                return false;
            }

            // The baseline may come from a persisted final identity rather than live metadata, so
            // it is written to the segment first, giving the merge a current record to fill.
            if (_currentRecordingMetadata == null)
            {
                TrySetCurrentSegmentMetadata(
                    baselineIdentity,
                    "BaselineSync",
                    false,
                    true,
                    true);
            }

            MediaInfo mergedSameTrackMetadata =
                SmtcMetadataRefresh.MergeMissing(
                    _currentRecordingMetadata ?? baselineIdentity,
                    info
                );
            // MergeMissing returns null when the incoming info supplies nothing new.
            if (mergedSameTrackMetadata == null)
            {
                LogService.Info("[Recording] Duplicate SMTC event ignored (same track, no new data)");
                return true;
            }

            info = mergedSameTrackMetadata;
            TrySetCurrentSegmentMetadata(
                info,
                "SameTrackMetadataUpdate",
                false,
                true,
                true
            );

            if (IsSmtcCacheWriteEnabled)
                CacheSmtcMetadataSample(info, false);

            LogService.Info("[Recording] Optional metadata updated for current track: " + info.Summary);

            // The cover, mapping, preview and enrichment are refreshed with the merged info, so a
            // cover arriving after the title still reaches the file.
            string localCoverPath = SaveSmtcCoverForCurrentWavIfAvailable(info);
            TryRememberFinalIdentityFromSmtc(currentWavPath, info, localCoverPath, "SameTrackMetadataUpdate");
            PublishSmtcRecordingPreview(info, localCoverPath);
            TryStartSmtcEnrichmentForRecording(currentWavPath, info);
            return true;
        }

        /// <summary>
        /// When a secondary media-change split is suppressed, the event may still hand metadata to
        /// the just-split segment. It is always consumed (true).
        /// </summary>
        private bool TryHandleSuppressedSecondaryMediaChangeSplit(
            MediaInfo info,
            MetadataStrength strength,
            bool isLockedSession,
            bool isPlayingForLock)
        {
            if (!ShouldSuppressSecondarySplit("MediaChange"))
            {
                return false;
            }

            TryHandoffMetadataForSuppressedTimelineSplit(info);
            // The sample is cached unless all three hold: the session is locked, playing for the
            // lock, and the metadata is Weak. For example, a Weak event on a locked playing
            // session is not cached, but a Strong one is.
            if (IsSmtcCacheWriteEnabled && (!isLockedSession || !isPlayingForLock || strength != MetadataStrength.Weak))
                CacheSmtcMetadataSample(info, false);
            return true;
        }

        private void TryHandoffMetadataForSuppressedTimelineSplit(MediaInfo info)
        {
            // Only applies when the last primary split came from the timeline, whose identity may
            // arrive slightly after the cut.
            if (!_lastPrimarySplitSource.Equals("Timeline", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (IsEmptySmtcInfo(info))
            {
                return;
            }

            double writtenSeconds = GetCurrentWriterSeconds();
            // Hands off only within the first 3.0 s of the new file. For example, 1.4 s written
            // passes, but 3.2 s is treated as too late to belong to the split.
            if (writtenSeconds < 0 || writtenSeconds > 3.0)
            {
                return;
            }

            // Already bound to this artist and title, so there is nothing to hand off.
            if (_currentRecordingMetadata != null
                && IsSameTrack(_currentRecordingMetadata, info))
            {
                return;
            }

            ApplySmtcIdentityHandoff(info, "SplitGuardHandoff");
        }

        /// <summary>
        /// Converts accepted segment bytes into seconds under _writerIoLock and returns 0 when no
        /// writer is open. For example, 352,800 bytes at 176,400 bytes per second (44.1 kHz, 16-bit
        /// stereo) gives 2.0 s.
        /// </summary>
        private double GetCurrentWriterSeconds()
        {
            double seconds = 0;
            lock (_writerIoLock)
            {
                IAudioFileWriter currentWriter = writer;
                if (currentWriter != null)
                {
                    seconds = (double)GetAcceptedSegmentBytes(currentWriter)
                        / currentWriter.WaveFormat.AverageBytesPerSecond;
                }
            }

            return seconds;
        }

        /// <summary>
        /// Saves only when cover bytes are present and a current WAV path exists, and returns an
        /// empty string otherwise.
        /// </summary>
        private string SaveSmtcCoverForCurrentWavIfAvailable(MediaInfo info)
        {
            return info.HasCover
                && info.CoverData != null
                && info.CoverData.Length > 0
                && !string.IsNullOrWhiteSpace(currentWavPath)
                ? SaveSmtcCover(info.CoverData, currentWavPath)
                : "";
        }

        private void PublishSmtcRecordingPreview(MediaInfo info, string localCoverPath)
        {
            // Raised synchronously on the calling thread. Null text fields become empty strings,
            // and the preview is tied to the current WAV by correlation id and path.
            ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
            {
                Title = info.Title ?? "",
                Artist = info.Artist ?? "",
                Album = info.Album ?? "",
                CoverArtUrl = localCoverPath,
                Target = PlaceholderTarget.Recording,
                CorrelationId = GetCorrelationIdForWavPath(currentWavPath),
                CorrelationWavPath = currentWavPath,
                Source = "SMTC",
                RecognitionStatus = "Pending"
            });
        }

        private Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus GetSmtcPlaybackStatusOrClosed()
        {
            // Reports Closed both when there is no monitor and when the monitor has no status.
            return _smtcMonitor?.PlaybackStatus
                ?? Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
        }

        /// <summary>
        /// Only a missing title together with a missing artist counts as empty. Title-only or
        /// artist-only info is not empty.
        /// </summary>
        private static bool IsEmptySmtcInfo(MediaInfo info)
        {
            return info == null
                || (string.IsNullOrWhiteSpace(info.Title) && string.IsNullOrWhiteSpace(info.Artist));
        }

        /// <summary>
        /// Resets the latest-event cache. DateTime.MinValue stands for no update yet.
        /// </summary>
        private void ClearLatestSmtcEventCache()
        {
            _latestSmtcMetadata = null;
            _lastSmtcUpdateTime = DateTime.MinValue;
            _lastSmtcUpdateSourceAppId = null;
        }

        private void RefreshWaitingForAudioStatusIfCurrentSmtcSegment()
        {
            if (_currentSegmentationIsSmtc && writer != null && !isSilent)
            {
                // Status text is raised on the WPF dispatcher asynchronously and is skipped when
                // there is no Application.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                        R("StatusWaitingForAudio"), StatusMessageType.Normal));
                });
            }
        }

        /// <summary>
        /// Consumes an empty event only when the session is really gone: there is no active session
        /// with a source id and a non-Closed status, and sessionActive is false. The current
        /// recording metadata is kept; only the latest-event cache is cleared.
        /// </summary>
        private bool TryHandleEmptyDisconnectedSmtcEvent(
            DateTime nowUtc,
            bool infoEmpty,
            bool hasActiveSession,
            string effectiveSourceAppId,
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus currentStatus,
            bool sessionActive)
        {
            if (!infoEmpty)
            {
                return false;
            }

            if (hasActiveSession && !string.IsNullOrWhiteSpace(effectiveSourceAppId)
                && currentStatus != Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed)
            {
                return false;
            }

            if (sessionActive)
            {
                return false;
            }

            // The event is recorded as non-strong evidence first, so a strong-loss downgrade can
            // be evaluated before the cache is cleared.
            NoteNonStrongEvidence(nowUtc);
            TryDowngradeToTraditionalIfStrongLost(nowUtc, "SmtcInfoNull");
            // If an early downgrade was applied, the remaining disconnect handling is skipped.
            if (TryApplyEarlySmtcDowngrade())
            {
                return true;
            }

            ClearLatestSmtcEventCache();

            LogService.Info("[Recording] SMTC session disconnected, cache cleared (keeping current recording metadata)");
            _smtcMonitor?.RefreshEffectiveSession();

            RefreshWaitingForAudioStatusIfCurrentSmtcSegment();
            return true;
        }

        /// <summary>
        /// Common handling for an empty event while the session is still active: note non-strong
        /// evidence, possibly downgrade, log, and consume. It does nothing when condition is false.
        /// </summary>
        private bool TrySuppressActiveEmptySmtcEvent(
            DateTime nowUtc,
            bool condition,
            string downgradeReason,
            string logMessage)
        {
            if (!condition)
            {
                return false;
            }

            NoteNonStrongEvidence(nowUtc);
            TryDowngradeToTraditionalIfStrongLost(nowUtc, downgradeReason);
            LogService.Info(logMessage);
            return true;
        }

        private bool TryRejectSmtcEventBySourceGuard(DateTime nowUtc, MediaInfo info)
        {
            // Aligned events pass. For unaligned ones, only a hard mismatch rejects the event, and
            // a soft mismatch continues with fallback handling.
            if (IsSmtcSourceAlignedWithAudible(nowUtc, info, out string mismatchReason))
            {
                return false;
            }

            if (IsHardMismatchReason(mismatchReason))
            {
                NoteNonStrongEvidence(nowUtc);
                TryDowngradeToTraditionalIfStrongLost(nowUtc, "SmtcSourceGuard_Hard");
                var audibleName = _latestAudibleSource?.ProcessName ?? "(none)";
                string smtc = ResolveSmtcSourceForBoundary(info);
                LogService.Info($"[Recording] SMTC event rejected by hard mismatch. reason='{mismatchReason}', smtc='{smtc}', audible='{audibleName}', title='{info.Title}'");
                return true;
            }

            LogService.Info($"[Recording] SMTC event soft unaligned, continuing with fallback. reason='{mismatchReason}', title='{info.Title}'");
            return false;
        }

        /// <summary>
        /// Applies only when the title is null or exactly empty; a whitespace title falls through
        /// to later handling. While really playing, the event is consumed without a split, because
        /// a split must come from Timeline, PauseStop or Silence.
        /// </summary>
        private bool TryHandleEmptyTitleSmtcEvent(
            MediaInfo info,
            bool isBoundaryPulseEvent,
            bool sessionActive,
            bool isLockedSession,
            bool isPlayingForLock,
            DateTime nowUtc)
        {
            if (!string.IsNullOrEmpty(info.Title))
            {
                return false;
            }

            var status = GetSmtcPlaybackStatusOrClosed();
            // Counts as playing only if the monitor has an active session and its status is
            // exactly Playing.
            bool actuallyPlaying = (_smtcMonitor?.HasActiveSession ?? false)
                && status == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

            if (actuallyPlaying)
            {
                if (isBoundaryPulseEvent)
                {
                    LogService.Info("[Recording] BoundaryPulse ignored for split. Waiting for Timeline/Silence. " + GetCurrentSegmentDebugTag());
                    return true;
                }

                LogService.Info("[CutDecision] Empty-title SMTC media change treated as weak boundary candidate. Waiting for Timeline/PauseStop/Silence confirmation. " + GetCurrentSegmentDebugTag());
                return true;
            }

            // Session still active: keep the current state and just log.
            if (TrySuppressActiveEmptySmtcEvent(nowUtc, sessionActive, "SmtcTitleEmptyActive",
                "[Recording] SMTC title empty but session active; suppressing downgrade."))
            {
                return true;
            }

            // Session not active: same path as a disconnect. Note non-strong evidence, try a
            // downgrade, then clear the cache and ask the monitor to reselect.
            NoteNonStrongEvidence(nowUtc);
            TryDowngradeToTraditionalIfStrongLost(nowUtc, "SmtcTitleEmpty");
            if (TryApplyEarlySmtcDowngrade())
            {
                return true;
            }

            ClearLatestSmtcEventCache();

            LogService.Info("[Recording] SMTC session disconnected, cache cleared (keeping current recording metadata)");

            LogService.Info("[Recording] SMTC title empty and session not active; waiting for reselection (no forced downgrade).");
            _smtcMonitor?.RefreshEffectiveSession();

            RefreshWaitingForAudioStatusIfCurrentSmtcSegment();
            return true;
        }

        /// <summary>
        /// When a title-only signal (title present, artist blank) arrives while nothing is being
        /// written, a cached entry with a different title, compared case-insensitively, is cleared.
        /// This keeps the next file from inheriting the cached artist or cover.
        /// </summary>
        private void ClearLatestSmtcCacheOnTitleOnlyTrackSignal(MediaInfo info)
        {
            bool titleExists = !string.IsNullOrWhiteSpace(info.Title)
                && string.IsNullOrWhiteSpace(info.Artist);

            if (titleExists && (writer == null || isSilent))
            {
                if (_latestSmtcMetadata != null
                    && !string.Equals(
                        _latestSmtcMetadata.Title,
                        info.Title,
                        StringComparison.OrdinalIgnoreCase)
                )
                {
                    LogService.Info(
                        $"[Recording] Title-only SMTC track signal received ('{info.Title}'). " +
                        $"Clearing cached latest metadata to prevent inheritance: " +
                        $"'{_latestSmtcMetadata.Summary}'"
                    );

                    ClearLatestSmtcEventCache();
                }
            }
        }

        /// <summary>
        /// Prefers live recording metadata. While recording without it, falls back to the final
        /// identity persisted for the current WAV. Any exception there leaves the baseline null.
        /// </summary>
        private MediaInfo ResolveCurrentSmtcBaselineIdentity()
        {
            var baselineIdentity = _currentRecordingMetadata;

            if (baselineIdentity == null
                && writer != null
                && !isSilent)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(currentWavPath)
                        && TryGetFinalIdentityAsMediaInfo(currentWavPath, out var persistedBaseline))
                    {
                        baselineIdentity = persistedBaseline;
                    }
                }
                catch
                {
                }
            }

            return baselineIdentity;
        }

        private bool TryRejectNotPlayingLikeFirstBind(
            bool playingLikeEvidence,
            MediaInfo baselineIdentity,
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus currentStatus,
            MediaInfo info)
        {
            // Rejects only a first bind with no playing-like evidence. Once a baseline exists,
            // updates pass regardless of status.
            if (playingLikeEvidence || baselineIdentity != null)
            {
                return false;
            }

            LogService.Info($"[Recording] SMTC event ignored (session status is '{currentStatus}', not PlayingLike): '{info.Title}'");
            return true;
        }

        private bool TryRejectCrossSessionDuringBind(MediaInfo info)
        {
            // ===== Cross-session guard (during SMTC binding decision) =====
            // If event's source is different from staged ownership source, ignore it.
            // This prevents an old session from being bound to the current recording.
            try
            {
                // Uses the locked source while the recording session is locked, and the effective
                // source otherwise.
                var sourceFilter = _smtcMonitor?.IsRecordingSessionLocked == true
                    ? _smtcMonitor?.RecordingLockedSourceAppId
                    : _smtcMonitor?.EffectiveSourceAppId;
                var metaSource = info.SourceAppId;
                // Rejects only when both ids are present and do not match. A missing id on either
                // side lets the event through, and so does any exception.
                if (!string.IsNullOrWhiteSpace(sourceFilter)
                    && !string.IsNullOrWhiteSpace(metaSource)
                    && !AppIdMatcher.IsMatch(sourceFilter, metaSource))
                {
                    LogService.Info($"[Recording] SMTC event ignored (cross-session during bind). expectedSource='{sourceFilter}', metaSource='{metaSource}', title='{info.Title}'");
                    return true;
                }
            }
            catch { }

            return false;
        }

        private void CacheSmtcMetadataSample(MediaInfo info, bool updateSourceAppId = true)
        {
            // Reject a cover that is not the current track at its capture time.
            // Anchor to the accepted identity only—over-stripping unrelated
            // artwork is an acceptable failure mode.
            info = WithValidatedSmtcCover(info);

            // The update time, last identity and source app id change only when the track key
            // changes. Repeated events for one track refresh the cached info and add samples
            // without moving _lastSmtcUpdateTime.
            bool sameTrackAsCached = IsSameSmtcTrackKey(_latestSmtcMetadata, info);
            _latestSmtcMetadata = info;
            if (!sameTrackAsCached)
            {
                _lastSmtcUpdateTime = DateTime.Now;
                RememberLastSmtcIdentity(info, DateTime.UtcNow);
                if (updateSourceAppId)
                    _lastSmtcUpdateSourceAppId = info.SourceAppId ?? _smtcMonitor?.EffectiveSourceAppId;
            }
            AddSmtcMetadataSample(info, DateTime.UtcNow);
        }

        /// <summary>
        /// Stored as an int flag (1 or 0) through Volatile and Interlocked, so threads see writes
        /// without taking a lock.
        /// </summary>
        private bool IsSmtcCacheWriteEnabled =>
            Volatile.Read(ref _smtcCacheWriteEnabled) == 1;

        private void EnableSmtcCacheWrites()
        {
            Interlocked.Exchange(ref _smtcCacheWriteEnabled, 1);
        }

        private void DisableSmtcCacheWrites()
        {
            Interlocked.Exchange(ref _smtcCacheWriteEnabled, 0);
            // Disabling writes also drops the validated cover, so a stale cover cannot be reused
            // when writes are enabled again.
            lock (_validatedSmtcCoverLock)
            {
                _validatedSmtcCover = null;
            }
        }

        private void RememberLastSmtcIdentity(MediaInfo info, DateTime utc)
        {
            if (info == null)
                return;

            // A blank key leaves the previous key in place, but the time is always updated.
            string key = BuildSmtcTrackKey(info);
            if (!string.IsNullOrWhiteSpace(key))
                _lastSmtcIdentityTrackKey = key;
            _lastSmtcIdentityUtc = utc;
        }

        private string BuildSmtcTrackKey(MediaInfo info)
        {
            if (info == null)
                return string.Empty;

            // The monitor's effective source takes priority over the info's own source id, so with
            // a monitor present, infos from different apps get the same source field.
            string source = _smtcMonitor?.EffectiveSourceAppId
                ?? info.SourceAppId
                ?? string.Empty;
            string artist = (info.Artist ?? string.Empty).Trim();
            string title = (info.Title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(artist) && string.IsNullOrWhiteSpace(title))
                return string.Empty;

            // Fields are joined with the U+001F unit separator, giving source, artist and title
            // trimmed. It is empty only when all three are blank.
            return $"{source.Trim()}\u001F{artist}\u001F{title}";
        }

        private bool IsSameSmtcTrackKey(MediaInfo a, MediaInfo b)
        {
            if (a == null || b == null)
                return false;

            string ak = BuildSmtcTrackKey(a);
            string bk = BuildSmtcTrackKey(b);
            // A blank key on either side never matches, so two empty infos are not the same track.
            if (string.IsNullOrWhiteSpace(ak) || string.IsNullOrWhiteSpace(bk))
                return false;

            return string.Equals(ak, bk, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or a blank title counts as a placeholder, whatever the artist.
        /// </summary>
        private static bool IsSmtcPlaceholderIdentity(MediaInfo info)
        {
            if (info == null)
                return true;

            string title = (info.Title ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(title);
        }

        private static bool HasUsableSmtcTrackIdentity(MediaInfo info)
        {
            // Also requires IsComplete in addition to a real title.
            return info != null
                && info.IsComplete
                && !IsSmtcPlaceholderIdentity(info);
        }

        private void RememberLastBoundTrack(MediaInfo info, string reason)
        {
            string key = BuildSmtcTrackKey(info);
            if (string.IsNullOrWhiteSpace(key))
                return;

            // Logs only on a change of key, compared case-insensitively, so repeated binds of one
            // track stay quiet.
            if (!string.Equals(_lastBoundSmtcTrackKey, key, StringComparison.OrdinalIgnoreCase))
            {
                _lastBoundSmtcTrackKey = key;
                LogService.Info($"[Recording] Bound SMTC TrackKey updated. reason='{reason}', key='{key}'");
            }
        }

        private async Task<GlobalSystemMediaTransportControlsSession> GetCurrentSessionAsync()
        {
            if (_smtcMonitor == null)
            {
                // No monitor means no session, so callers must handle null.
                return null;
            }

            return await _smtcMonitor.GetCurrentSessionAsync();
        }

        /// <summary>
        /// Compares artist and title only, case-insensitively, ignoring the source. Two null
        /// artists compare equal. IsSameSmtcTrackKey also includes the source.
        /// </summary>
        private bool IsSameTrack(MediaInfo a, MediaInfo b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            return string.Equals(a.Artist, b.Artist, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
        }

        // =================================================================
        // Startup behavioral evidence (no metadata/source text dependency)
        // =================================================================

        private async Task ObserveSmtcSegmentationEvidenceAsync(
            GlobalSystemMediaTransportControlsSession session,
            IAudioFileWriter expectedWriter)
        {
            // Only one SMTC evidence read runs at a time; a later boundary
            // will re-evaluate the same segment.
            if (Interlocked.CompareExchange(ref _segmentationEvidenceReadInProgress, 1, 0) != 0)
            {
                // Another evidence read holds the flag, so this call is skipped and a later
                // boundary will re-evaluate the segment.
                return;
            }

            try
            {
                // The writer is passed through so the result can be applied only to the file it
                // was read for.
                await ReadSmtcSegmentationEvidenceAsync(session, expectedWriter);
            }
            catch (Exception)
            {
                // Do not fall back from a failed SMTC query. The next
                // stable audio or timeline boundary will re-evaluate it.
                return;
            }
            finally
            {
                // Releasing the flag in finally frees it after success, after a failure and after
                // the catch's return alike.
                Volatile.Write(
                    ref _segmentationEvidenceReadInProgress,
                    0);
            }
        }

        /// <summary>
        /// Applies the evidence result only to the writer it was read for,
        /// and only while that writer is recording audio.
        /// </summary>
        private void ApplySmtcEvidenceProfile(
            IAudioFileWriter expectedWriter,
            bool fallback)
        {
            // A result for a replaced writer, or one arriving during silence, is discarded.
            if (!ReferenceEquals(writer, expectedWriter) || isSilent)
            {
                return;
            }

            // Fallback marks this writer as the silence-fallback writer and switches to a copy of
            // the traditional profile, so later changes to the settings object do not alter the
            // active profile.
            if (fallback && _currentSegmentationIsSmtc)
            {
                _silenceFallbackWriter = expectedWriter;
                _currentSegmentationIsSmtc = false;
                _currentSegmentationProfile =
                    CloneRecordingProfile(_appSettings.TraditionalProfile);
            }
            else if (!fallback
                && ReferenceEquals(
                    _silenceFallbackWriter,
                    expectedWriter))
            {
                // Positive evidence for a writer that had fallen back tries to upgrade again. The
                // marker is cleared only if the upgrade succeeded, so a later read can retry.
                TryUpgradeToSmtcProfileAfterConfirmation(
                    "reliable segmentation evidence became available");
                if (_currentSegmentationIsSmtc)
                {
                    _silenceFallbackWriter = null;
                }
                return;
            }
            else
            {
                // Any other combination, such as fallback while already traditional, changes
                // nothing.
                return;
            }

            // Reached only from the fallback branch. The timer is reset so the new silence
            // duration applies immediately.
            ResetSilenceDeadlineTimer();
            NotifyActiveSegmentationProfileIfChanged();
            LogService.Info(
                $"[Recording] No reliable SMTC identity/timeline after observation; using Traditional silence segmentation ({_currentSegmentationProfile.SilenceDurationMs}ms). {GetCurrentSegmentDebugTag()}");
        }

        /// <summary>
        /// True when the current segment holds a tentative startup identity and
        /// this media change carries a different SMTC identity. System-global
        /// media keys and session-selection timing can make that first identity
        /// belong to a different song.
        /// </summary>
        private bool IsTentativeStartupBoundary(
            CutTriggerSource source,
            MediaInfo incoming)
        {
            // Only media-change triggers with an incoming identity can be a tentative-startup
            // boundary.
            if (source != CutTriggerSource.MediaChange || incoming == null)
            {
                return false;
            }

            SegmentContext segment = _currentSegmentContext;
            if (segment == null)
            {
                return false;
            }

            MediaInfo currentIdentity = segment.Identity;
            // True when the current identity came from a tentative startup bind and the incoming
            // track key differs.
            return currentIdentity != null
                && segment.Playback.TentativeStartupSession != null
                && !IsSameSmtcTrackKey(currentIdentity, incoming);
        }

        private bool ShouldProtectStartupPrefix(
            CutTriggerSource source,
            MediaInfo identity,
            BoundarySignalTiming signal,
            SongBoundaryEvidence evidence)
        {
            // For a timeline cut, the prefix is protected when a tentative startup session exists
            // and the signal's session is a different object or is missing.
            if (source == CutTriggerSource.Timeline)
            {
                object tentativeSession =
                    _currentSegmentContext?.Playback.TentativeStartupSession;
                return tentativeSession != null
                    && !ReferenceEquals(tentativeSession, signal?.MediaSession);
            }

            // For other triggers, the prefix is protected on a tentative-startup mismatch unless
            // the evidence includes a timeline.
            return IsTentativeStartupBoundary(source, identity)
                && evidence?.HasTimeline != true;
        }

        private void BindTentativeStartupIdentity(
            MediaInfo info,
            object session)
        {
            // Nothing is marked tentative if the metadata could not be set.
            if (!TrySetCurrentSegmentMetadata(
                    info,
                    "StartNewFilePull",
                    false,
                    true,
                    true))
            {
                return;
            }

            _currentSegmentContext?.Playback.MarkTentativeStartup(session);
            // The cover, mapping, preview and enrichment use the stored _currentRecordingMetadata
            // rather than the info argument.
            MediaInfo liveIdentity = _currentRecordingMetadata;

            string localCoverPath =
                SaveSmtcCoverForCurrentWavIfAvailable(liveIdentity);
            TryRememberFinalIdentityFromSmtc(
                currentWavPath,
                liveIdentity,
                localCoverPath,
                "StartNewFilePull");
            PublishSmtcRecordingPreview(liveIdentity, localCoverPath);
            TryStartSmtcEnrichmentForRecording(
                currentWavPath,
                liveIdentity);
        }

        private bool HasFreshSmtcIdentityForBoundary(
            MediaInfo info,
            DateTime metadataBoundaryUtc)
        {
            string trackKey = BuildSmtcTrackKey(info);
            // Fresh means the last identity was seen no more than 200 ms before the boundary and
            // has the same track key. For a boundary at T, an identity at T−150 ms counts, but one
            // at T−250 ms does not.
            return _lastSmtcIdentityUtc != DateTime.MinValue
                && _lastSmtcIdentityUtc >= metadataBoundaryUtc.AddMilliseconds(-200)
                && !string.IsNullOrWhiteSpace(trackKey)
                && string.Equals(trackKey, _lastSmtcIdentityTrackKey, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsPreviousPauseStopIdentity(MediaInfo info)
        {
            MediaInfo last = _lastFinalizedSegmentContext?.Identity;
            // Matches only after a PauseStop boundary, with the same artist and title and the same
            // non-blank source app id as the finalized segment.
            return string.Equals(_currentSegmentBoundarySource, "PauseStop", StringComparison.OrdinalIgnoreCase)
                && last != null
                && IsSameTrack(last, info)
                && !string.IsNullOrWhiteSpace(last.SourceAppId)
                && string.Equals(last.SourceAppId, info.SourceAppId, StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldDeferPreviousStartupIdentity(MediaInfo info, DateTime nowUtc)
        {
            if (!IsPreviousPauseStopIdentity(info))
            {
                return false;
            }

            if (_currentSegmentStartUtc.HasValue)
            {
                // Defers while the segment is younger than PreviousTrackConfirmationMs. With no
                // recorded start time, it always defers.
                return (nowUtc - _currentSegmentStartUtc.Value).TotalMilliseconds < PreviousTrackConfirmationMs;
            }

            return true;
        }

        private async Task<SmtcSessionIdentity> ReadStartupIdentityObservationAsync(
            long segmentId,
            string wavPath)
        {
            // Polls until a usable startup identity arrives. It returns null as soon as the
            // segment, WAV path or writer changes, metadata gets bound, no session exists, the
            // fetch is slow, or the session stops being effective.
            while (true)
            {
                if (writer == null
                    || _currentRecordingMetadata != null
                    || _currentSegmentId != segmentId
                    || !string.Equals(currentWavPath, wavPath, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var startupSession = await GetCurrentSessionAsync();
                if (startupSession == null) return null;
                var fetch = GetCurrentSmtcInfoAsync(startupSession);
                // A fetch slower than 800 ms gives up instead of blocking the startup bind.
                if (await Task.WhenAny(fetch, Task.Delay(800)) != fetch)
                    return null;
                MediaInfo observed = await fetch;
                if (observed == null
                    || _smtcMonitor?.IsEffectiveSession(startupSession) != true)
                {
                    return null;
                }

                // The pair is returned with its session so the caller can tie the identity to the
                // session that produced it.
                if (!ShouldDeferPreviousStartupIdentity(observed, DateTime.UtcNow))
                {
                    return new SmtcSessionIdentity(observed, startupSession);
                }

                // The selected session can still return the just-finalized
                // Pause/Stop identity immediately after the new file opens.
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// A keep-alive restarts the non-strong timestamps at utcNow and cancels any strong-loss
        /// observation already underway.
        /// </summary>
        private void MarkSmtcKeepAlive(DateTime utcNow, string reason)
        {
            _lastSmtcKeepAliveUtc = utcNow;

            // Role: suppresses immediate disconnect before the full strong-loss
            // observation window. Real disconnect evidence is still expected.
            _lastNonStrongEvidenceUtc = utcNow;
            _nonStrongSinceUtc = utcNow;
            if (_strongLossSuspectSinceUtc.HasValue)
            {
                _strongLossSuspectSinceUtc = null;
                LogService.Info($"[Recording] SMTC keep-alive received. Cancelling observation. reason='{reason}'");
            }
        }

        private void MarkSmtcStrongLossSuspect(DateTime utcNow, string reason)
        {
            // The first suspicion fixes the window start, and later calls do not extend it.
            if (_strongLossSuspectSinceUtc.HasValue)
            {
                return;
            }

            _strongLossSuspectSinceUtc = utcNow;
            LogService.Info($"[Recording] SMTC inactivity suspect. Entering observation window ({StrongLossObservationWindow.TotalSeconds:F0}s). Reason='{reason}'");
        }

        /// <summary>
        /// Upgrades only during live, non-silent recording that is not already SMTC, and only when
        /// IsPlayingAndSessionOk agrees.
        /// </summary>
        private void TryUpgradeToSmtcProfileAfterConfirmation(string reason)
        {
            if (writer == null || isSilent)
            {
                return;
            }

            if (_currentSegmentationIsSmtc)
            {
                return;
            }

            if (!IsPlayingAndSessionOk())
            {
                return;
            }

            _currentSegmentationIsSmtc = true;
            // A copy is used so that editing the settings object does not change the running
            // profile.
            _currentSegmentationProfile = CloneRecordingProfile(_appSettings.SmtcProfile);
            // The reset makes the SMTC profile's silence duration apply from now.
            ResetSilenceDeadlineTimer();

            // Upgrade re-enables SMTC strictness: lock the effective session so
            // the same source guards apply as for the initial SMTC bind.
            _smtcMonitor?.LockEffectiveSession();

            // Inform listeners about the profile change.
            NotifyActiveSegmentationProfileIfChanged();
            LogService.Info($"[Recording] Profile upgraded to SMTC ({_currentSegmentationProfile.SilenceDurationMs}ms) {reason}");
        }

        /// <summary>
        /// The checks run in order: SMTC enabled, an active session, no audible mismatch, and no
        /// hard source mismatch. Exact Playing status then passes. Otherwise the session must have
        /// no configured source filter and be SMTC-confirmed, and it must show one of three
        /// playing-like behaviors.
        /// </summary>
        private bool IsPlayingAndSessionOk()
        {
            if (!_appSettings.EnableSmtc)
            {
                return false;
            }

            if (_smtcMonitor?.HasActiveSession != true)
            {
                return false;
            }

            DateTime utcNow = DateTime.UtcNow;
            if (IsAudibleMismatchActive(utcNow))
            {
                return false;
            }

            if (!IsSmtcSourceAlignedWithAudible(utcNow, null, out string mismatchReason) && IsHardMismatchReason(mismatchReason))
            {
                return false;
            }

            // Hard PlaybackStatus=Playing proves the selected session is active.
            if (_smtcMonitor.PlaybackStatus
                == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
            {
                return true;
            }

            // With a configured source filter, only a real Playing status is accepted.
            if (!string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter))
            {
                return false;
            }

            if (_smtcMonitor?.SmtcConfirmed != true)
            {
                return false;
            }

            // PlaybackStatus is not Playing. Accept the session when its
            // behavior is equivalent to a playing session.
            if (_smtcMonitor?.IsEffectiveSessionActive(utcNow) == true)
            {
                return true;
            }

            if (HasAudiblePlayingLikeEvidence(utcNow))
            {
                return true;
            }

            if (IsTimelineRecentlyAdvancing())
            {
                return true;
            }

            return false;
        }

        private static bool IsStrongComplete(MediaInfo info)
        {
            if (info == null)
            {
                return false;
            }

            // Requires both a non-blank title and a non-blank artist. IsEmptySmtcInfo needs both
            // to be blank.
            return !string.IsNullOrWhiteSpace(info.Title)
                && !string.IsNullOrWhiteSpace(info.Artist);
        }

        private string BuildStrongKey(MediaInfo info)
        {
            string source = _smtcMonitor?.EffectiveSourceAppId ?? string.Empty;
            // Uses title before artist, takes the source only from the monitor, and does no
            // trimming, so these keys cannot be compared with BuildSmtcTrackKey keys.
            return $"{source}\u001F{info.Title}\u001F{info.Artist}";
        }

        private void NoteNonStrongEvidence(DateTime utcNow)
        {
            _lastNonStrongEvidenceUtc = utcNow;
            // The start of a non-strong run is kept from its first note, so the length of the run
            // can be measured.
            if (!_nonStrongSinceUtc.HasValue)
            {
                _nonStrongSinceUtc = utcNow;
            }
        }

        private void NoteStrongEvidence(DateTime utcNow)
        {
            _lastStrongEvidenceUtc = utcNow;
            _nonStrongSinceUtc = null;
            // Strong evidence also counts as a keep-alive, which cancels any strong-loss
            // suspicion.
            MarkSmtcKeepAlive(utcNow, "StrongEvidence");
        }

        #endregion
    }
}
