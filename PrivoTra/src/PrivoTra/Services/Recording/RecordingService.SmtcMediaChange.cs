/*
 * Handles the system media transport control (SMTC) signals that drive song splitting:
 * media-change events, playback-status changes and background metadata enrichment for each
 * recorded WAV. ProcessSmtcMediaChanged runs an event through a fixed chain of guard helpers under
 * _audioEventGate, and any of them can consume it. Only an event that gets past all of them on an
 * open, non-silent file reaches a cut request. Pause, Stop and Closed statuses request an
 * immediate cut, and ApplyPauseStopAfterCut then clears strong-evidence state and sets start-gate
 * and cooldown deadlines. Enrichment runs on a background task that re-checks a per-path identity
 * key after each await, so a result for a superseded track is dropped.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Windows.Media.Control;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using PrivoTra.Services;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// allowContinuity is not read here; it is only forwarded to
        /// TryHandleFirstSmtcIdentityBinding near the end of the guard chain.
        /// </summary>
        private void ProcessSmtcMediaChanged(MediaChangedEventArgs e, bool allowContinuity)
        {
            // The source app falls back from the event's own id to the monitor's effective id and
            // then to an empty string, so the allow check always receives a non-null value.
            var app = e.Info?.SourceAppId ?? _smtcMonitor?.EffectiveSourceAppId ?? "";
            if (!IsSessionMetadataSourceAllowed(app))
            {
                return;
            }
            // A metadata-only update never cuts and never reaches the guard chain below. While
            // recording, and if the source guard does not reject it, it is treated as a same-track
            // refresh against the current baseline. It returns whether or not anything was
            // applied.
            if (e.Kind == MediaChangeKind.MetadataUpdated)
            {
                lock (_audioEventGate)
                {
                    if (IsRecording
                        && e.Info != null
                        && !TryRejectSmtcEventBySourceGuard(DateTime.UtcNow, e.Info))
                    {
                        TryHandleSameTrackSmtcUpdate(e.Info, ResolveCurrentSmtcBaselineIdentity(), e.Strength);
                    }
                }
                return;
            }

            // Both receive stamps are taken before _audioEventGate is locked, so the recorded
            // receive time does not include any wait for the lock.
            var receivedUtc = DateTime.UtcNow;
            var receivedTicks = Stopwatch.GetTimestamp();
            // The boundary signal is built for every non-metadata event, including ones rejected
            // later. The with-expression attaches the originating session so that a later cut can
            // tell which session produced the boundary.
            var boundarySignal = RecordBoundarySignal(
                CutTriggerSource.MediaChange,
                e.SignalUtc,
                e.SignalTicks,
                receivedUtc,
                receivedTicks,
                "SmtcMonitor.MediaChangedEventArgs",
                $"kind={e.Kind}, strength={e.Strength}, titlePresent={!string.IsNullOrWhiteSpace(e.Info?.Title)}, artistPresent={!string.IsNullOrWhiteSpace(e.Info?.Artist)}") with
            {
                MediaSession = e.SourceSession
            };

            lock (_audioEventGate)
            {
                try
                {
                    var nowUtc = DateTime.UtcNow;
                    // An event from a session that is not the monitor's effective session is
                    // dropped. An event with a null SourceSession passes this check.
                    if (e.SourceSession != null && _smtcMonitor?.IsEffectiveSession(e.SourceSession) != true)
                    {
                        return;
                    }
                    // A validated cover is preserved before the pending-transport branch, so a
                    // cover that arrives while a pause/stop boundary is pending is still kept.
                    if (e.Kind == MediaChangeKind.CoverUpdated && e.Info != null && IsSmtcCacheWriteEnabled)
                    {
                        PreserveValidatedSmtcCover(e.Info);
                    }
                    // While a transport boundary is pending, this event never cuts on its own. A
                    // track change or pulse is merged into the pending boundary, with its identity
                    // passed only when it is Strong. Strong non-cover metadata is cached, and then
                    // processing ends here.
                    if (_pendingTransportBoundary != null)
                    {
                        if (e.Info != null
                            && (e.Kind == MediaChangeKind.TrackChanged || e.Kind == MediaChangeKind.BoundaryPulse)
                            && !TryRejectSmtcEventBySourceGuard(nowUtc, e.Info))
                        {
                            TryMergePendingSongBoundary(
                                CutTriggerSource.MediaChange,
                                e.Strength == MetadataStrength.Strong ? e.Info : null,
                                e.SourceSession);
                        }
                        if (e.Info != null
                            && e.Kind != MediaChangeKind.CoverUpdated
                            && e.Strength == MetadataStrength.Strong
                            && IsSmtcCacheWriteEnabled
                            && !IsEmptySmtcInfo(e.Info)
                            && !TryRejectSmtcEventBySourceGuard(nowUtc, e.Info))
                        {
                            CacheSmtcMetadataSample(e.Info);
                        }
                        return;
                    }

                    // These values are read once and handed to later helpers, which decide using
                    // this snapshot rather than re-reading the monitor.
                    var wasLocked = _smtcMonitor?.IsRecordingSessionLocked ?? false;
                    var status = GetSmtcPlaybackStatusOrClosed();
                    var wasPlaying = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    var hadActiveSession = _smtcMonitor?.HasActiveSession ?? false;
                    var sourceAppId = _smtcMonitor?.EffectiveSourceAppId ?? string.Empty;
                    var emptyInfo = IsEmptySmtcInfo(e.Info);
                    var recentlyActive = _smtcMonitor?.IsEffectiveSessionActive(nowUtc) ?? false;

                    // Empty payloads are tested twice. First comes the disconnected case. Then, if
                    // the session was recently active, the event is suppressed so that an empty
                    // payload is not taken as lost metadata.
                    if (TryHandleEmptyDisconnectedSmtcEvent(nowUtc, emptyInfo, hadActiveSession, sourceAppId, status, recentlyActive))
                    {
                        return;
                    }

                    if (TrySuppressActiveEmptySmtcEvent(
                        nowUtc,
                        emptyInfo && recentlyActive,
                        "SmtcInfoEmptyActive",
                        "[Recording] SMTC metadata empty but session active; suppressing downgrade."))
                    {
                        return;
                    }

                    // The empty-payload checks above still see a null e.Info through
                    // IsEmptySmtcInfo; only after them does a null payload end processing.
                    var info = e.Info;
                    if (info == null)
                        return;

                    // A cover-only event is routed to its own handler and is never treated as a
                    // track boundary.
                    if (e.Kind == MediaChangeKind.CoverUpdated)
                    {
                        HandleCoverUpdatedEvent(info);
                        return;
                    }

                    // The cover is validated before the source guard and evidence update, so every
                    // step below sees the validated copy.
                    info = WithValidatedSmtcCover(info);
                    var boundaryPulse = e.Kind == MediaChangeKind.BoundaryPulse;

                    if (TryRejectSmtcEventBySourceGuard(nowUtc, info))
                    {
                        return;
                    }

                    // Strong evidence is refreshed from this event before the strong-lost
                    // downgrade check, so the current event counts when deciding whether strong
                    // metadata disappeared.
                    UpdateStrongEvidenceFromSmtcInfo(info, nowUtc);

                    TryDowngradeToTraditionalIfStrongLost(nowUtc, "SmtcMediaChanged");

                    if (TryHandleEmptyTitleSmtcEvent(info, boundaryPulse, recentlyActive, wasLocked, wasPlaying, nowUtc))
                    {
                        return;
                    }

                    ClearLatestSmtcCacheOnTitleOnlyTrackSignal(info);
                    // In Traditional mode a strong sample is cached here, before the Traditional
                    // recovery handler below can consume the event. In SMTC mode caching waits
                    // until after first binding.
                    if (!_currentSegmentationIsSmtc
                        && IsSmtcCacheWriteEnabled
                        && e.Strength == MetadataStrength.Strong)
                    {
                        CacheSmtcMetadataSample(info);
                    }

                    TryUpgradeToSmtcProfileAfterConfirmation("after SMTC confirmation (was Traditional 500ms)");

                    // While a cut is waiting to be finalized, every media change that gets this
                    // far is only logged.
                    if (_cutPendingFinalize)
                    {
                        LogService.Info($"[CutDecision] SMTC media change ignored (cut pending). {GetCurrentSegmentDebugTag()}, incoming='{info.Title}'");
                        return;
                    }
                    var updateNowUtc = DateTime.UtcNow;
                    var currentStatus = _smtcMonitor?.PlaybackStatus ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
                    // A session counts as playing-like when it reports Playing, or its timeline is
                    // moving, or there is audible playing evidence. This means a player that
                    // reports Paused while still audibly playing is treated as playing.
                    var isPlayingLikePlaybackState = currentStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                                                 || IsTimelineRecentlyAdvancing()
                                                 || HasAudiblePlayingLikeEvidence(updateNowUtc);
                    var baselineIdentity = ResolveCurrentSmtcBaselineIdentity();

                    if (TryRejectNotPlayingLikeFirstBind(isPlayingLikePlaybackState, baselineIdentity, currentStatus, info))
                    {
                        return;
                    }

                    if (TryRejectCrossSessionDuringBind(info))
                    {
                        return;
                    }

                    // In Traditional mode with an open, non-silent writer this helper always
                    // returns true, so everything below runs only in SMTC mode or when no file is
                    // being written.
                    if (TryHandleTraditionalSmtcRecoveryOrEarlyUpgrade(info, baselineIdentity, e.Strength, boundarySignal))
                    {
                        return;
                    }

                    if (TryHandleFirstSmtcIdentityBinding(info, baselineIdentity, e.Strength, e.SourceSession, e.SignalUtc, allowContinuity))
                    {
                        return;
                    }

                    if (IsSmtcCacheWriteEnabled && e.Strength == MetadataStrength.Strong)
                    {
                        CacheSmtcMetadataSample(info);
                    }

                    // An update that belongs to the same track as the baseline is consumed here
                    // and never becomes a cut.
                    if (TryHandleSameTrackSmtcUpdate(info, baselineIdentity, e.Strength))
                    {
                        return;
                    }

                    // Weak changes that the policy judges to be the baseline track under a
                    // different rendering are dropped, with both identities logged.
                    if (baselineIdentity != null
                        && CutDecisionPolicy.ShouldSuppressWeakMediaChange(baselineIdentity, info, e.Strength))
                    {
                        LogService.Info($"[CutDecision] MediaChange suppressed by same-track identity guard. baseline='{baselineIdentity.Artist} - {baselineIdentity.Title}', incoming='{info.Artist} - {info.Title}', strength={e.Strength}");
                        return;
                    }

                    var updateStatus = _smtcMonitor?.PlaybackStatus ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
                    // The split is deferred only when the session is not playing-like and the
                    // event has neither title nor artist. For example, with status Paused, title
                    // "" and artist "", the split is armed. With title "X", processing goes on to
                    // the immediate-split path.
                    var shouldTryEarlySplit = !string.IsNullOrWhiteSpace(info.Title) || !string.IsNullOrWhiteSpace(info.Artist);

                    if (!IsPlayingAndSessionOk() && !shouldTryEarlySplit)
                    {
                         ArmPendingSplit(info, "MediaChangeNotPlayingLike", boundarySignal);
                         LogService.Info($"[Recording] SMTC split armed (not PlayingLike). {GetCurrentSegmentDebugTag()}, status='{updateStatus}', title='{info.Title}'");
                         return;
                    }

                    if (info.IsComplete)
                    {
                        LogService.Info($"[SMTC] New track: {info.Artist} - {info.Title} (Album: {info.Album}, Cover: {(info.HasCover ? "Yes" : "No")})");
                    }
                    else
                    {
                        LogService.Info($"[SMTC] MediaChange received with incomplete song identity. title='{info.Title}', artist='{info.Artist}'. Boundary handling continues; metadata will use recognition if needed.");
                    }

                    // An immediate cut needs an open writer that is not in silence. Otherwise
                    // nothing further happens, beyond the logging and caching already done.
                    if (writer != null && !isSilent)
                    {
                        var currentSeconds = GetCurrentWriterSeconds();

                        // Startup identity correction and secondary-split suppression are tried
                        // only when the segment has no tentative startup session. Either one can
                        // re-identify or hold the segment instead of cutting it.
                        if (_currentSegmentContext?.Playback.TentativeStartupSession == null
                            && TryHandleStartupIdentityCorrection(info, currentSeconds))
                        {
                            return;
                        }

                        if (_currentSegmentContext?.Playback.TentativeStartupSession == null
                            && TryHandleSuppressedSecondaryMediaChangeSplit(info, e.Strength, wasLocked, wasPlaying))
                        {
                            return;
                        }

                        // Incomplete identity does not block the cut; the SMTC boundary still
                        // decides, and the gap is only logged.
                        if (!CanUseSmtcInfoAsMediaChangeBoundary(info, e.Strength))
                        {
                            LogService.Info($"[CutDecision] MediaChange accepted with incomplete identity; SMTC boundary remains authoritative. strength={e.Strength}, title='{info.Title}', artist='{info.Artist}'");
                        }

                        LogService.Info($"[Recording] Split requested by MediaChange boundary: {GetCurrentSegmentDebugTag()}, previousIdentity='{baselineIdentity?.Title ?? _currentRecordingMetadata?.Title ?? "Unknown"}', incomingIdentityComplete={info.IsComplete}, incomingTitle='{info.Title}', incomingArtist='{info.Artist}', duration={currentSeconds:F1}s");
                        // Any armed deferred split is cancelled first, so it cannot fire a second
                        // cut for the same boundary.
                        CancelPendingSplit("ImmediateSplit");
                        // The keep-alive is marked only when the cut request was accepted.
                        if (RequestCutWithBoundarySignal(CutTriggerSource.MediaChange, info, info, boundarySignal))
                        {
                            MarkSmtcKeepAlive(DateTime.UtcNow, "Cut:MediaChange");
                        }
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    // Exceptions are logged and swallowed, and the lock is released by the lock
                    // statement, so later events are still processed.
                    LogService.Error("[Recording] Error handling SMTC media change", ex);
                }
            }
        }

        /// <summary>
        /// Status changes take the same _audioEventGate as media changes, so the two kinds of event
        /// never interleave their state updates.
        /// </summary>
        private void OnSmtcPlaybackStatusChanged(object? sender, GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            lock (_audioEventGate)
            {
                HandleSmtcPlaybackStatusChanged(status);
            }
        }

        private void HandleSmtcPlaybackStatusChanged(GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            // The allow check uses the monitor's effective app, because a status event carries no
            // app id of its own.
            if (!IsSessionMetadataSourceAllowed(_smtcMonitor?.EffectiveSourceAppId ?? ""))
            {
                return;
            }
            try
            {
                // Every allowed status, Playing included, updates the transport buffer state
                // before the filter below.
                ObserveTransportBufferStatus(status);

                // Only Stopped, Paused and Closed can cut. Other statuses stop after the buffer
                // observation.
                if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped || 
                    status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ||
                    status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed)
                {
                    // A pause/stop cut needs the recording session to be locked and a non-silent
                    // file to be open.
                    if ((_smtcMonitor?.IsRecordingSessionLocked ?? false) && writer != null && !isSilent)
                    {
                        var locked = _smtcMonitor?.RecordingLockedSourceAppId ?? "";
                        var effective = _smtcMonitor?.EffectiveSourceAppId ?? "";
                        // The status is ignored only when both ids are non-empty and differ
                        // without regard to case. If either id is empty, the check is passed.
                        if (!string.IsNullOrEmpty(locked)
                            && !string.IsNullOrEmpty(effective)
                            && !string.Equals(locked, effective, StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Info($"[Recording] SMTC {status} ignored: effective session '{effective}' != locked '{locked}'");
                            return;
                        }
                        var sourceIdentity = _currentRecordingMetadata ?? _latestSmtcMetadata;
                        if (!CanAcceptSmtcBoundary(CutTriggerSource.PauseStop, sourceIdentity, out var guardReason))
                        {
                            LogService.Info($"[Recording] SMTC {status} ignored by source guard. reason='{guardReason}'");
                            return;
                        }
                        // A pending transport boundary's identity takes precedence; otherwise the
                        // current segment metadata is used, then the latest cached SMTC metadata.
                        var incomingIdentity = _pendingTransportBoundary != null
                            ? _pendingTransportBoundary.Identity
                            : _currentRecordingMetadata ?? _latestSmtcMetadata;

                        // A Closed status may be deferred instead of cutting at once; a deferred
                        // Closed status leaves _pendingTransportBoundary untouched.
                        if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
                            && TryDeferClosedBoundary(incomingIdentity))
                        {
                            return;
                        }

                        LogService.Info($"[Recording] SMTC {status} signal received. Immediate split (Pause-to-Cut).");
                        var cut = RequestCut(CutTriggerSource.PauseStop, incomingIdentity);
                        // The pending boundary is cleared whether or not the cut was accepted, so
                        // it is never merged into a later event.
                        _pendingTransportBoundary = null;
                        if (cut)
                        {
                            // The flag records whether this cut came from Closed rather than
                            // Pause/Stop, and it is set only on an accepted cut.
                            _bufferClosedTransportAudio = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
                            MarkSmtcKeepAlive(DateTime.UtcNow, "Cut:PauseStop");
                            // Reset SMTC state and set cooldown
                            ApplyPauseStopAfterCut();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogService.Error("[Recording] Error handling SMTC status change", ex);
            }
        }

        /// <summary>
        /// Runs only after an accepted pause/stop cut. Both deadlines use local DateTime.Now, so
        /// any check against them must compare with local time as well.
        /// </summary>
        private void ApplyPauseStopAfterCut()
        {
            // Force reset SMTC confirmation state so we bind to the new track immediately
            _smtcMonitor?.ResetConfirmation();

            // Enable start gate to ignore residual old-track audio
            _pauseStopStartGateUntil = DateTime.Now.AddMilliseconds(1500);

            // Set Cooldown as safety net
            _pauseCooldownUntil = DateTime.Now.AddMilliseconds(PAUSE_COOLDOWN_MS);
            LogService.Info($"[Recording] Cooldown set for {PAUSE_COOLDOWN_MS}ms (ignore residual audio)");

            // Avoid force start so cooldown/start-gate rules can apply
            Interlocked.Exchange(ref _forceStartNewFileUntilTicks, 0);
            
            // Clear SMTC strong state so next track is clean
            _smtcStrongKey = null;
            // Strong-evidence time goes to MinValue while the non-strong timestamps go to now, so
            // the state reads as having no strong evidence since this cut.
            _strongCandidateKey = null;
            _strongCandidateFirstSeenUtc = null;
            _lastStrongEvidenceUtc = DateTime.MinValue;
            _lastNonStrongEvidenceUtc = DateTime.UtcNow;
            _nonStrongSinceUtc = DateTime.UtcNow;
            LogService.Info($"[Recording] SMTC state cleared (Pause-Reset-Start mode, keeping latest metadata for finalize)");

            // The effective session is released for auto-follow only when no recording source lock
            // is active; otherwise the lock stays in place.
            if (!_recordingSmtcSourceLockActive)
            {
                _smtcMonitor?.UnlockEffectiveSession();
                RefreshAutoFollowUiAfterUnlock();
            }
            else
            {
                LogService.Info("[Recording] Pause-Reset-Start: source lock (A) active; keeping recording session lock.");
            }
            isSilent = true; // Force start new file on audio
        }

        /// <summary>
        /// The downgrade happens at most once per file and only within 20 s of the early upgrade,
        /// with an open, non-silent writer. For example, an upgrade at t followed by a call at t+25
        /// s returns false and changes nothing.
        /// </summary>
        private bool TryApplyEarlySmtcDowngrade()
        {
            if (!_earlySmtcUpgradeAppliedForCurrentFile || _earlySmtcDowngradeAppliedForCurrentFile || !_earlySmtcUpgradedAtUtc.HasValue || (DateTime.UtcNow - _earlySmtcUpgradedAtUtc.Value).TotalSeconds > 20 || writer == null || isSilent)
            {
                return false;
            }

            _earlySmtcDowngradeAppliedForCurrentFile = true;
            // The file is switched back to Traditional segmentation with the settings' Traditional
            // profile, and the silence timer is restarted under that profile.
            _currentSegmentationIsSmtc = false;
            _currentSegmentationProfile = CloneRecordingProfile(_appSettings.TraditionalProfile);
            ResetSilenceDeadlineTimer();
            NotifyActiveSegmentationProfileIfChanged();
            if (!_recordingSmtcSourceLockActive)
            {
                _smtcMonitor?.UnlockEffectiveSession();
                RefreshAutoFollowUiAfterUnlock();
            }
            else
            {
                LogService.Info("[Recording] Early SMTC disconnected after upgrade, but source lock (A) is active; keeping recording session lock.");
            }

            // Segment metadata and the latest SMTC cache are both cleared, so later events cannot
            // rebind this file to the disconnected identity.
            ClearCurrentSegmentMetadata("EarlySmtcDowngrade");
            LogService.Info("[Recording] Early SMTC disconnected after upgrade. Downgrading to Traditional for this file.");
            _latestSmtcMetadata = null;
            _lastSmtcUpdateTime = DateTime.MinValue;
            _lastSmtcUpdateSourceAppId = null;
            return true;
        }

        // 提前增强的状态：已触发 / 已补专辑信息 / 已补封面
        private const int EarlySmtcEnrichStateTriggered = 1;
        /// <summary>
        /// A state of Album means enrichment finished while the player had no cover, and Cover
        /// means it finished with one. Only Album allows the same key to run again, when a cover
        /// later appears.
        /// </summary>
        private const int EarlySmtcEnrichStateAlbum = 2;
        private const int EarlySmtcEnrichStateCover = 3;

        /// <summary>
        /// Returns true only when both arguments are non-blank and the stored key for the path
        /// equals the expected key, ignoring case. The background task uses it to detect that it
        /// was superseded.
        /// </summary>
        private bool IsSmtcEnrichmentKeyCurrent(string wavPath, string expectedKey)
        {
            if (string.IsNullOrWhiteSpace(wavPath) || string.IsNullOrWhiteSpace(expectedKey))
            {
                return false;
            }

            return _smtcEnrichmentKeyByWavPath.TryGetValue(wavPath, out var current)
                && string.Equals(current, expectedKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the trigger state, the key and the stored result for the path. The result map is
        /// touched only under _earlySmtcEnrichmentLock, as everywhere in this file.
        /// </summary>
        private void ResetSmtcEnrichmentForWavPath(string wavPath, string reason)
        {
            if (string.IsNullOrWhiteSpace(wavPath))
            {
                return;
            }

            _smtcEnrichmentTriggeredByWavPath.TryRemove(wavPath, out _);
            _smtcEnrichmentKeyByWavPath.TryRemove(wavPath, out _);
            lock (_earlySmtcEnrichmentLock)
            {
                _earlySmtcEnrichmentByWavPath.Remove(wavPath);
            }
            LogService.Info($"[SMTC] Early enrichment reset for wavPath: {wavPath} (reason='{reason}')");
        }

        private void TryStartSmtcEnrichmentForRecording(string currentWavPath, MediaInfo info)
        {
            if (_appSettings.DisableAutomaticSongRecognition)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(currentWavPath))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(info.Title) || string.IsNullOrWhiteSpace(info.Artist))
            {
                return;
            }

            var expectedKey = BuildSmtcTrackKey(info);
            if (string.IsNullOrWhiteSpace(expectedKey))
            {
                expectedKey = (info.Artist ?? "").Trim() + "\u001F" + (info.Title ?? "").Trim();
            }

            // The new key is stored before the early-return check, so a task already running for
            // this path sees its snapshot key as stale as soon as the identity changes.
            _smtcEnrichmentKeyByWavPath.TryGetValue(currentWavPath, out var previousKey);
            _smtcEnrichmentKeyByWavPath[currentWavPath] = expectedKey;

            // An existing state blocks a re-run unless the key changed or was blank, or a cover
            // has arrived after a run that finished without one. For example, state Album with
            // HasCover true re-runs; state Triggered with the same key returns.
            if (_smtcEnrichmentTriggeredByWavPath.TryGetValue(currentWavPath, out var prevState))
            {
                var keyChanged = string.IsNullOrWhiteSpace(previousKey) || !string.Equals(previousKey, expectedKey, StringComparison.OrdinalIgnoreCase);
                var coverUpgradeRequested = info.HasCover && prevState == EarlySmtcEnrichStateAlbum;
                if (!keyChanged && !coverUpgradeRequested)
                {
                    return;
                }

                // Supersede the in-flight enrichment instead of skipping it, and release the
                // one-shot slot early (the latest identity already arrived, so nothing would cancel
                // a stale enrichment anyway). The old task's final writes are key-guarded below.
                _smtcEnrichmentTriggeredByWavPath[currentWavPath] = EarlySmtcEnrichStateTriggered;
                LogService.Info($"[SMTC] Early enrichment key changed, superseding previous state. wavPath='{currentWavPath}', prevState={prevState}");
            }
            else
            {
                _smtcEnrichmentTriggeredByWavPath[currentWavPath] = EarlySmtcEnrichStateTriggered;
            }

            // The token comes from the service's cancellation source, and the snapshots pin the
            // path, info and key that this run is checked against.
            var token = _cancellationTokenSource.Token;
            var wavPathSnapshot = currentWavPath;
            var infoSnapshot = info;
            var keySnapshot = expectedKey;

            var task = Task.Run(async () =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // The SMTC fields are wrapped in a successful recognition result with source
                    // "SMTC", so the shared enrichment path can treat them like a recognition hit.
                    var rec = new AcrRecognitionResult
                    {
                        Success = true,
                        Title = infoSnapshot.Title ?? "",
                        Artist = infoSnapshot.Artist ?? "",
                        Album = infoSnapshot.Album ?? "",
                        PlayerCoverAlbum = infoSnapshot.Album ?? "",
                        AlbumArtist = infoSnapshot.AlbumArtist ?? "",
                        Year = "",
                        Genre = "",
                        Artists = ArtistMetadata.GetTagPerformers(infoSnapshot.Artist, null),
                        TrackNumber = infoSnapshot.TrackNumber > 0 ? infoSnapshot.TrackNumber : null,
                        Source = "SMTC",
                        AcrCoverUrl = ""
                    };

                    // The setting is checked again after the task starts and again after
                    // enrichment, so disabling recognition mid-run discards the result.
                    if (_appSettings.DisableAutomaticSongRecognition)
                    {
                        return;
                    }

                    var playerInfo = WithValidatedSmtcCover(infoSnapshot);
                    var enriched = await EnrichAndDownloadCoverAsync(
                        rec,
                        playerInfo.HasCover,
                        false,
                        false,
                        true,
                        playerInfo.HasCover);
                    // Item1 is used as the cover path and Item2 as the object whose CoverUrl and
                    // CoverIdentity feed the cover search below.
                    var path = enriched.Item1;
                    var mb = enriched.Item2;

                    if (_appSettings.DisableAutomaticSongRecognition)
                    {
                        return;
                    }

                    // 请求可能因切歌而过时：wavPath 被改写，或 identity key 已变化
                    if (!IsSmtcEnrichmentKeyCurrent(wavPathSnapshot, keySnapshot))
                    {
                        return;
                    }

                    // 若当前封面已被本次 MediaChange 强制覆写，优先使用当前内存中的封面数据，
                    // 避免把旧封面写到本次录音文件上（当前内存已经是更强证据，不能被回退）。
                    var cur = _currentRecordingMetadata;
                    // The in-memory segment cover replaces the snapshot only when it is the same
                    // WAV, same track and same source app, and it actually has a cover.
                    if (string.Equals(this.currentWavPath, wavPathSnapshot, StringComparison.OrdinalIgnoreCase) 
                        && (cur?.HasCover ?? false) 
                        && IsSameTrack(cur, infoSnapshot) 
                        && string.Equals(cur.SourceAppId, infoSnapshot.SourceAppId, StringComparison.OrdinalIgnoreCase))
                    {
                        playerInfo = cur;
                    }
                    playerInfo = WithValidatedSmtcCover(playerInfo);

                    // With a player cover, the cover is saved first and then a verified
                    // replacement is searched for. path is overwritten with the search result's
                    // Path whatever it holds, and CoverSource and CoverReplacement are set only
                    // when that path is non-blank.
                    if (playerInfo.HasCover)
                    {
                        var sourceCover = SaveSmtcCover(playerInfo.CoverData!, wavPathSnapshot);
                        var replacementCover = await CoverUpgradeSearch.FindVerifiedAsync(
                            _httpClient,
                            sourceCover,
                            new[] { mb?.CoverUrl, rec.AcrCoverUrl },
                            GetCoversPath(),
                            mb?.CoverIdentity,
                            cancellationToken: token);
                        path = replacementCover.Path;
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            rec.CoverSource = "Online";
                            rec.CoverReplacement = replacementCover.Evidence;
                        }
                    }

                    // The key is checked again after the second await, because the identity may
                    // have changed during the cover search.
                    if (!IsSmtcEnrichmentKeyCurrent(wavPathSnapshot, keySnapshot))
                    {
                        return;
                    }

                    // 无法增强则允许后续重试
                    if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(rec.Album) && string.IsNullOrWhiteSpace(rec.Year) && string.IsNullOrWhiteSpace(rec.Genre))
                    {
                        if (IsSmtcEnrichmentKeyCurrent(wavPathSnapshot, keySnapshot))
                            _smtcEnrichmentTriggeredByWavPath.TryRemove(wavPathSnapshot, out _);
                        return;
                    }

                    // AddOrUpdate overwrites any state, recording whether this run finished with
                    // or without a player cover.
                    var completedState = playerInfo.HasCover ? EarlySmtcEnrichStateCover : EarlySmtcEnrichStateAlbum;
                    _smtcEnrichmentTriggeredByWavPath.AddOrUpdate(wavPathSnapshot, completedState, (_, __) => completedState);

                    lock (_earlySmtcEnrichmentLock)
                    {
                        _earlySmtcEnrichmentByWavPath[wavPathSnapshot] = (rec, path);
                    }

                    // The handler is copied to a local so that it cannot become null between the
                    // check and the call.
                    var handler = ConvertingMetadataPreview;
                    if (handler != null)
                    {
                        handler(this, new ConvertingMetadataEventArgs
                        {
                            Title = rec.Title ?? "",
                            Artist = rec.Artist ?? "",
                            Album = rec.Album ?? "",
                            CoverArtUrl = path,
                            Target = PlaceholderTarget.Recording,
                            CorrelationId = GetCorrelationIdForWavPath(wavPathSnapshot),
                            CorrelationWavPath = wavPathSnapshot,
                            Source = rec.Source,
                            RecognitionStatus = "Pending"
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogService.Warning("[SMTC] Early enrichment failed: " + ex.Message);
                    // On failure the state is removed only if this run's key is still current, so
                    // it never clears the state of a newer run that superseded it.
                    if (IsSmtcEnrichmentKeyCurrent(wavPathSnapshot, keySnapshot))
                    {
                        _smtcEnrichmentTriggeredByWavPath.TryRemove(wavPathSnapshot, out _);
                    }
                }
            }, token);
            RegisterBackgroundTask(task);
        }

        /// <summary>
        /// Offers two windows in which a media change re-identifies the segment instead of cutting
        /// it. The first is a fresh segment, under 500 ms old and short of
        /// StartupIdentitySettleSeconds. The second is a PauseStop segment shorter than the discard
        /// threshold; for example, with a 10 s threshold a PauseStop segment at 4 s is handed off.
        /// Returning true makes the caller return without cutting.
        /// </summary>
        private bool TryHandleStartupIdentityCorrection(MediaInfo info, double currentSeconds)
        {
            var discardThreshold = Math.Max(0, _currentSegmentationProfile?.DiscardShortSeconds ?? 0);
            var segmentAgeMs = GetCurrentSegmentAgeMs();
            var freshPauseStop = segmentAgeMs >= 0d
                && segmentAgeMs < 500d
                && currentSeconds >= 0d
                && currentSeconds < StartupIdentitySettleSeconds;
            var shortPauseStop = string.Equals(_currentSegmentBoundarySource, "PauseStop", StringComparison.OrdinalIgnoreCase)
                && discardThreshold > 0
                && currentSeconds >= 0d
                && currentSeconds < discardThreshold;
            if (writer == null || isSilent || (!freshPauseStop && !shortPauseStop) || IsEmptySmtcInfo(info))
            {
                return false;
            }

            ApplySmtcIdentityHandoff(info, "EarlyMediaChangeHandoff");
            return true;
        }

        /// <summary>
        /// Re-identifies the current segment from fresh SMTC metadata without cutting.
        /// </summary>
        private void ApplySmtcIdentityHandoff(MediaInfo info, string reason)
        {
            // Capture predecessor before teardown for logging.
            var predecessorInfo = _currentRecordingMetadata;
            // The final identity recorded for this WAV is invalidated and any armed split is
            // cancelled before the new metadata is bound, so neither can act on the old track.
            InvalidateSmtcFinalIdentityForWav(currentWavPath, info, reason);
            CancelPendingSplit(reason);
            TrySetCurrentSegmentMetadata(
                info,
                reason,
                forceNew: true,
                allowCoverOnlyMerge: true,
                allowStrongMerge: true);
            _currentSegmentContext?.Playback.ClearTentativeStartup();
            // info is re-read from the segment after binding, so the cover, final identity and
            // preview all use the metadata that was actually stored.
            info = _currentRecordingMetadata;
            var sourceCover = SaveSmtcCoverForCurrentWavIfAvailable(info);
            // Enrichment state is reset before being restarted, so the restart finds no earlier
            // state for the path and always launches a new run.
            ResetSmtcEnrichmentForWavPath(currentWavPath, reason);
            TryRememberFinalIdentityFromSmtc(currentWavPath, info, sourceCover, reason);
            PublishSmtcRecordingPreview(info, sourceCover);
            TryStartSmtcEnrichmentForRecording(currentWavPath, info);
            MarkSmtcKeepAlive(DateTime.UtcNow, "Handoff:EarlyMediaChange");
            LogService.Info($"[SplitGuard] Corrected identity without cutting. reason='{reason}', previous='{predecessorInfo?.Summary}', current='{info.Summary}', segmentSeconds={GetCurrentWriterSeconds():F3}");
        }

        /// <summary>
        /// Returns true for every Traditional-mode event with an open, non-silent writer, whether
        /// it caused a recovery split or only an early-upgrade attempt.
        /// </summary>
        private bool TryHandleTraditionalSmtcRecoveryOrEarlyUpgrade(
            MediaInfo info,
            MediaInfo? baselineIdentity,
            MetadataStrength strength,
            BoundarySignalTiming? boundarySignal = null)
        {
            if (_currentSegmentationIsSmtc || writer == null || isSilent)
            {
                return false;
            }

            if (TryRequestTraditionalModeSmtcRecoverySplit(info, baselineIdentity, strength, boundarySignal))
            {
                return true;
            }

            TryApplyEarlySmtcUpgradeForCurrentTraditionalFile(info, strength);
            return true;
        }

        private bool TryRequestTraditionalModeSmtcRecoverySplit(
            MediaInfo info,
            MediaInfo? baselineIdentity,
            MetadataStrength strength,
            BoundarySignalTiming? boundarySignal = null)
        {
            // A recovery split needs info usable as a boundary, a known baseline, and a different
            // track from that baseline.
            if (!CanUseSmtcInfoAsMediaChangeBoundary(info, strength) || baselineIdentity == null || IsSameTrack(baselineIdentity, info))
            {
                return false;
            }

            if (!CanAcceptSmtcBoundary(CutTriggerSource.MediaChange, info, out var recoverGuardReason))
            {
                LogService.Info($"[Recording] SMTC recovery ignored by source guard. reason='{recoverGuardReason}', incoming='{info.Title}'");
                // A source-guard rejection still reports the event as handled, so the caller does
                // not go on to treat it as an early upgrade.
                return true;
            }

            LogService.Info($"[Recording] SMTC recovery detected during Traditional mode. Triggering recovery split. '{baselineIdentity.Title}' -> '{info.Title}'");
            // boundaryGuardMeta is passed as null here. Only an accepted cut marks the keep-alive
            // and tries the SMTC profile upgrade.
            if (RequestCutWithBoundarySignal(CutTriggerSource.MediaChange, info, boundaryGuardMeta: null, boundarySignal))
            {
                MarkSmtcKeepAlive(DateTime.UtcNow, "Cut:MediaChangeRecovery");
                TryUpgradeToSmtcProfileAfterConfirmation("after SMTC recovery split");
            }
            return true;
        }

        /// <summary>
        /// The upgrade runs at most once per file. It needs a file at most 5 s old, an active,
        /// confirmed and Playing session, and Strong metadata.
        /// </summary>
        private void TryApplyEarlySmtcUpgradeForCurrentTraditionalFile(MediaInfo info, MetadataStrength strength)
        {
            if (_earlySmtcUpgradeAppliedForCurrentFile)
            {
                return;
            }

            var ageSec = (DateTime.UtcNow - _currentRecordingStartTime).TotalSeconds;
            if (ageSec > 5 || _smtcMonitor?.HasActiveSession != true || _smtcMonitor?.SmtcConfirmed != true || _smtcMonitor.PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing || strength != MetadataStrength.Strong)
            {
                return;
            }

            // The candidate is the artist and title joined with a pipe and compared with regard to
            // case. A first sighting only records it, and the same candidate seen again within 2 s
            // applies the upgrade. For example, first seen at 1.0 s and seen again at 2.5 s, it
            // applies.
            var candidateId = info.Artist + "|" + info.Title;
            if (_earlySmtcUpgradeCandidateId == candidateId && _earlySmtcUpgradeCandidateFirstSeenUtc.HasValue)
            {
                // A repeat of the same candidate more than 2 s after its first sighting does
                // nothing, and the first-seen time is not refreshed.
                if ((DateTime.UtcNow - _earlySmtcUpgradeCandidateFirstSeenUtc.Value).TotalSeconds <= 2)
                {
                    _earlySmtcUpgradeAppliedForCurrentFile = true;
                    _earlySmtcUpgradedAtUtc = DateTime.UtcNow;
                    TryUpgradeToSmtcProfileAfterConfirmation($"early upgrade applied for current file (within {ageSec:F1}s). Track='{info.Title}'");
                    var previousIdentity = _currentRecordingMetadata;
                    TrySetCurrentSegmentMetadata(
                        info,
                        "EarlyUpgradeBind",
                        forceNew: true,
                        allowCoverOnlyMerge: true,
                        allowStrongMerge: true);
                    // The preview correction runs only when the segment already had an identity
                    // before this bind.
                    if (previousIdentity != null)
                    {
                        TryApplyEarlyRecordingPreviewCorrection(this.currentWavPath, info, ageSec, "EarlyUpgradeBind", previousIdentity);
                    }
                }
                return;
            }

            _earlySmtcUpgradeCandidateId = candidateId;
            _earlySmtcUpgradeCandidateFirstSeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Playback samples are fed to the segment only in SMTC mode with an active segment. The
        /// epoch boundary is passed as null while the epoch is empty.
        /// </summary>
        private bool ObserveSmtcPlayback(
            object session,
            TimeSpan position,
            DateTime sampleUtc,
            DateTime observedUtc,
            bool reset)
        {
            var segment = _currentSegmentContext;
            return _currentSegmentationIsSmtc
                && segment != null
                && segment.Playback.Observe(
                    session,
                    segment.StartUtc,
                    _currentSegmentEpoch.IsEmpty ? null : _currentSegmentEpoch.BoundaryUtc,
                    position,
                    sampleUtc,
                    observedUtc,
                    reset);
        }

        /// <summary>
        /// True when the incoming track key matches the segment's reserved successor or its pending
        /// identity observation.
        /// </summary>
        private bool IsSmtcIdentityReservedOutsideCurrentSegment(MediaInfo info)
        {
            var segment = _currentSegmentContext;
            return IsSameSmtcTrackKey(segment?.Playback.ReservedSuccessor?.Info, info)
                || IsSameSmtcTrackKey(segment?.PendingIdentityObservation?.Info, info);
        }

    }
}
