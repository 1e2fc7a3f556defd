/*
 * Polls the system media transport controls timeline every 250 ms on a thread-pool timer, spots
 * position jumps that mark a track boundary, turns them into cut requests, and keeps the
 * auto-follow status in step. OnTimelinePollTick lets only one poll run at a time, using
 * _timelinePollInProgress under _timelinePollLock. Its background task reads the effective
 * session's timeline and updates the last-seen position and range fields under that lock. Then,
 * under _audioEventGate, it checks that the session and writer are unchanged before it feeds the
 * playback observers and, on a jump, TryHandleTimelineBoundary. ShouldSuppressSecondarySplit drops
 * a cut from one of the Timeline/MediaChange sources when it arrives shortly after a split from
 * the other. Each tick ends by reporting background sessions' timelines, reselecting an inactive
 * effective session no more than once per 800 ms, and raising Waiting, Confirming, Locked or
 * Switched through RaiseAutoFollowUi.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Assembly = System.Reflection.Assembly;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;

namespace PrivoTra {
    public partial class RecordingService {
        /// <summary>
        /// Matches case-insensitively; these two sources are the pair that the split guard weighs
        /// against each other.
        /// </summary>
        private static bool IsTimelineOrMediaChange(string source) {
            return source.Equals("Timeline", System.StringComparison.OrdinalIgnoreCase) || source.Equals("MediaChange", System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Raises only on change: if both the state and the app id (compared case-insensitively)
        /// equal the last raised pair, nothing is logged or fired, so the 250 ms poll can call this
        /// on every tick. Listeners run on the caller's thread, which for the poll tick is a
        /// thread-pool thread.
        /// </summary>
        private void RaiseAutoFollowUi(AutoFollowUiState state, string appId) {
            if (_autoFollowLastUiState == state && string.Equals(_autoFollowLastUiAppId, appId, System.StringComparison.OrdinalIgnoreCase))
                return;
            _autoFollowLastUiState = state;
            _autoFollowLastUiAppId = appId;
            LogService.Info($"[SMTC][AutoFollow] State='{state}', SourceAppId='{appId ?? "(none)"}'");
            AutoFollowStatusChanged?.Invoke(this, new AutoFollowStatusEventArgs(state, appId));
        }
        /// <summary>
        /// Applies the same priority ladder as the end of the poll tick, minus Switched. With no
        /// effective app the state is Waiting with a null id. With a source filter set while the
        /// monitor is not pinned it is Confirming. In every other case it is Locked.
        /// </summary>
        private void RefreshAutoFollowUiAfterUnlock() {
            // Immediately reflect the new monitor snapshot so pin/unpin updates UI on next status poll.
            if (_appSettings == null) return;
            if (_smtcMonitor == null)
                return;
            string effectiveAppId = _smtcMonitor.EffectiveSourceAppId;
            if (string.IsNullOrWhiteSpace(effectiveAppId)) {
                RaiseAutoFollowUi(AutoFollowUiState.Waiting, null);
                return;
            }
            bool hasSourceFilter = !string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter);
            if (hasSourceFilter && !_smtcMonitor.IsPinned) {
                RaiseAutoFollowUi(AutoFollowUiState.Confirming, effectiveAppId);
                return;
            }
            RaiseAutoFollowUi(AutoFollowUiState.Locked, effectiveAppId);
        }
        /// <summary>
        /// Returns true only when every check passes: the incoming source is Timeline or
        /// MediaChange, a split has been recorded, that split also came from one of these two but
        /// from the other one, and it happened no more than SECONDARY_TRIGGER_SUPPRESS_MS ago. For
        /// example, a MediaChange split followed 300 ms later by Timeline is suppressed if the
        /// limit is at least 300. Timeline followed by Timeline is never suppressed here.
        /// </summary>
        private bool ShouldSuppressSecondarySplit(string incomingSource) {
            if (!IsTimelineOrMediaChange(incomingSource)) {
                return false;
            }
            var lastAt = _lastPrimarySplitUtc;
            if (lastAt == System.DateTime.MinValue) {
                return false;
            }
            if (!IsTimelineOrMediaChange(_lastPrimarySplitSource)) {
                return false;
            }
            if (_lastPrimarySplitSource.Equals(incomingSource, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            double sinceLastSplitMs = (DateTime.UtcNow - lastAt).TotalMilliseconds;
            // A negative gap, where the clock has moved backwards since the last split, counts as
            // not recent and lets the split through.
            if (sinceLastSplitMs < 0 || sinceLastSplitMs > SECONDARY_TRIGGER_SUPPRESS_MS) {
                return false;
            }
            LogService.Info($"[SplitGuard] Suppressed secondary split. incoming={incomingSource}, last={_lastPrimarySplitSource}, dtMs={sinceLastSplitMs:F0}");
            return true;
        }
        /// <summary>
        /// Resets every baseline, so the first tick treats whatever session it sees as new. The
        /// nested lock taken by StopTimelinePollTimer is re-entered on the same thread, which C#
        /// Monitor locks allow.
        /// </summary>
        private void StartTimelinePollTimer() {
            lock (_timelinePollLock) {
                StopTimelinePollTimer();
                _lastTimelinePosition = TimeSpan.Zero;
                _lastTimelineUpdatedTime = DateTimeOffset.MinValue;
                _lastTimelineEndTime = TimeSpan.Zero;
                _lastTimelineMaxSeekTime = TimeSpan.Zero;
                _timelineSession = null;
                _timelinePollInProgress = false;
                // Both the due time and the period are 250 ms. Callbacks run on thread-pool
                // threads and can overlap, which is why the tick keeps its own in-progress flag.
                _timelinePollTimer = new System.Threading.Timer(OnTimelinePollTick, null, 250, 250);
                LogService.Info("[Timeline] Poll timer started (250ms)");
            }
        }
        /// <summary>
        /// A range counts as changed only when both the old and the new value are positive and
        /// differ by at least 700 ms. A zero on either side, as on the first tick after a reset,
        /// never counts. For example, an end of 200.0 s becoming 245.3 s is a change, while 200.0 s
        /// becoming 200.5 s is not.
        /// </summary>
        private static bool HasMaterialTimelineRangeChange(TimeSpan lastEnd, TimeSpan nowEnd, TimeSpan lastMaxSeek, TimeSpan nowMaxSeek) {
            bool endChanged = lastEnd > TimeSpan.Zero && nowEnd > TimeSpan.Zero && Math.Abs((nowEnd - lastEnd).TotalMilliseconds) >= 700;
            bool maxSeekChanged = lastMaxSeek > TimeSpan.Zero && nowMaxSeek > TimeSpan.Zero && Math.Abs((nowMaxSeek - lastMaxSeek).TotalMilliseconds) >= 700;
            return endChanged || maxSeekChanged;
        }
        /// <summary>
        /// Runs with _audioEventGate already held by the poll tick; C# lets the same thread
        /// re-enter the lock. Without SMTC segmentation it makes no cut. A pending transport
        /// boundary is cut straight away, skipping the suppression and age checks. Otherwise a
        /// secondary split is suppressed, and a segment that CutDecisionPolicy deems too young at
        /// 900 ms is not cut. A successful cut is then marked as SMTC keep-alive.
        /// </summary>
        private bool TryHandleTimelineBoundary(RecordingService.BoundarySignalTiming boundarySignal) {
            lock (_audioEventGate) {
                if (!_currentSegmentationIsSmtc) {
                    return false;
                }
                if (_pendingTransportBoundary != null) {
                    return RequestCutWithBoundarySignal(CutTriggerSource.Timeline, boundarySignal: boundarySignal);
                }
                if (ShouldSuppressSecondarySplit("Timeline")) {
                    return false;
                }
                if (CutDecisionPolicy.IsSegmentTooYoung(GetCurrentSegmentAgeMs(), 900)) {
                    return false;
                }
                bool cut = RequestCutWithBoundarySignal(CutTriggerSource.Timeline, boundarySignal: boundarySignal);
                if (cut) {
                    MarkSmtcKeepAlive(DateTime.UtcNow, "Cut:TimelineReset");
                }
                return cut;
            }
        }
        /// <summary>
        /// Any exception from Dispose is swallowed so that the field is still nulled and the stop
        /// is logged. Calling this when no timer exists does nothing.
        /// </summary>
        private void StopTimelinePollTimer() {
            lock (_timelinePollLock) {
                if (_timelinePollTimer != null) {
                    try {
                        _timelinePollTimer.Dispose();
                    }
                    catch (Exception) {
                    }
                    _timelinePollTimer = null;
                    LogService.Info("[Timeline] Poll timer stopped");
                }
            }
        }
        /// <summary>
        /// Skips the tick when there is no monitor or while capture is silent. The flag is set
        /// under the lock and cleared in the task's finally block, so a tick that arrives during a
        /// running poll is dropped rather than queued.
        /// </summary>
        private void OnTimelinePollTick(object state) {
            if (_smtcMonitor == null) {
                return;
            }
            if (isSilent) {
                return;
            }
            lock (_timelinePollLock) {
                if (_timelinePollInProgress) {
                    return;
                }
                _timelinePollInProgress = true;
            }
            // The task is not awaited. Any exception inside it is swallowed by the catch below,
            // while the finally block still clears the in-progress flag.
            _ = Task.Run(async () => {
                var pollStartedUtc = DateTime.UtcNow;
                var pollStartedTicks = Stopwatch.GetTimestamp();
                try {
                    var session = await GetCurrentSessionAsync();
                    // With no current session, the effective session is reselected (at most once
                    // per 800 ms) and the lookup is retried once before the tick gives up.
                    if (session == null) {
                        var now = DateTime.UtcNow;
                        if (_smtcMonitor != null && (now - _lastTimelineReselectUtc).TotalMilliseconds >= 800) {
                            _lastTimelineReselectUtc = now;
                            _smtcMonitor.RefreshEffectiveSession();
                        }
                        session = await GetCurrentSessionAsync();
                        if (session == null) {
                            return;
                        }
                    }
                    // The writer reference is taken before any work, so the check under
                    // _audioEventGate can tell whether a new segment writer replaced it in the
                    // meantime.
                    var writerSnapshot = writer;
                    var timeline = session.GetTimelineProperties();
                    // The timestamp is taken right after the timeline read; it measures the poll's
                    // elapsed time and dates the boundary signal.
                    long timelineMeasuredTicks = Stopwatch.GetTimestamp();
                    var pos = timeline.Position;
                    var updatedAt = timeline.LastUpdatedTime;
                    var modelNowUtc = DateTime.UtcNow;
                    _smtcMonitor?.ReportTimelineSnapshot(session, pos, updatedAt, modelNowUtc);
                    bool likelyJump = false;
                    bool likelyNaturalAdv = false;
                    bool rangeChanged = false;
                    TimeSpan lastPosSnapshot = TimeSpan.Zero;
                    TimeSpan timelineEndTimeSnapshot = TimeSpan.Zero;
                    TimeSpan timelineMaxSeekSnapshot = TimeSpan.Zero;
                    lock (_timelinePollLock) {
                        // A different session object resets every baseline, so the first reading
                        // from a new session is not compared with the previous session's position
                        // or range.
                        if (!ReferenceEquals(_timelineSession, session)) {
                            _timelineSession = session;
                            _lastTimelinePosition = TimeSpan.Zero;
                            _lastTimelineUpdatedTime = DateTimeOffset.MinValue;
                            _lastTimelineEndTime = TimeSpan.Zero;
                            _lastTimelineMaxSeekTime = TimeSpan.Zero;
                        }

                        lastPosSnapshot = _lastTimelinePosition;
                        var lastEnd = _lastTimelineEndTime;
                        var lastMaxSeek = _lastTimelineMaxSeekTime;

                        var deltaSinceLast = pos - _lastTimelinePosition;
                        var updatedChanged = updatedAt != default && updatedAt != _lastTimelineUpdatedTime;
                        // Playback counts as naturally advancing when the position moved forward
                        // by more than 50 ms and less than 3 s since the last tick, or when a
                        // non-default LastUpdatedTime changed. For example, 10.00 s becoming 10.25
                        // s gives 250 ms and counts as advancing, while a reset to 0 gives a
                        // negative delta.
                        likelyNaturalAdv = (deltaSinceLast > TimeSpan.FromMilliseconds(50) && deltaSinceLast < TimeSpan.FromSeconds(3)) || updatedChanged;

                        timelineEndTimeSnapshot = timeline.EndTime;
                        timelineMaxSeekSnapshot = timeline.MaxSeekTime;
                        rangeChanged = HasMaterialTimelineRangeChange(lastEnd, timelineEndTimeSnapshot, lastMaxSeek, timelineMaxSeekSnapshot);
                        // The jump decision is made by TimelineJumpPolicy, which receives the old
                        // baselines before they are overwritten below.
                        likelyJump = TimelineJumpPolicy.IsBoundaryCandidate(
                            _lastTimelinePosition,
                            pos,
                            rangeChanged,
                            _lastTimelineUpdatedTime,
                            updatedAt,
                            new DateTimeOffset(modelNowUtc));

                        if (likelyNaturalAdv) {
                            _lastTimelineAdvancingUtc = DateTime.UtcNow;
                        }
                        // The baselines are overwritten on every tick, but LastUpdatedTime only
                        // when the new reading is non-default, so a missing stamp does not erase
                        // the last known one.
                        _lastTimelinePosition = pos;
                        _lastTimelineEndTime = timelineEndTimeSnapshot;
                        _lastTimelineMaxSeekTime = timelineMaxSeekSnapshot;
                        if (updatedAt != default) {
                            _lastTimelineUpdatedTime = updatedAt;
                        }
                    }
                    // The result is discarded if the session is no longer the effective one or the
                    // writer changed while the poll was awaiting, because the reading then belongs
                    // to another session or segment.
                    lock (_audioEventGate) {
                        if (_smtcMonitor?.IsEffectiveSession(session) != true ||
                            !ReferenceEquals(writer, writerSnapshot)) {
                            return;
                        }

                        // Captured before ObserveSmtcPlayback runs, so that
                        // ResolveObservedSmtcFirstIdentity can compare the context before and
                        // after the observation.
                        var contextBeforeObserve = _currentSegmentContext;
                        bool openingReset = ObserveSmtcPlayback(
                            session,
                            pos,
                            updatedAt.UtcDateTime,
                            modelNowUtc,
                            likelyJump);
                        // Boundary timing is fed on ordinary ticks and on opening resets. A
                        // discontinuity is flagged when the range changed or the position moved
                        // backwards, but never for an opening reset.
                        if (!likelyJump || openingReset) {
                            ObserveBoundaryPlaybackTiming(
                                writerSnapshot,
                                pos,
                                timeline.StartTime,
                                timeline.EndTime,
                                updatedAt,
                                modelNowUtc,
                                discontinuity: !openingReset && (rangeChanged || pos < lastPosSnapshot));
                        }

                        if (likelyJump) {
                            // The boundary is dated by the session's own LastUpdatedTime, falling
                            // back to the poll time when that stamp is default.
                            var boundaryUtc = updatedAt == default ? modelNowUtc : updatedAt.UtcDateTime;
                            var boundarySignal = RecordBoundarySignal(
                                CutTriggerSource.Timeline,
                                boundaryUtc,
                                0,
                                modelNowUtc,
                                timelineMeasuredTicks,
                                "SMTC.Timeline.LastUpdatedTime",
                                $"pollStartedUtc={pollStartedUtc:O}, pollElapsedMs={StopwatchElapsedMs(pollStartedTicks, timelineMeasuredTicks):F3}, position={pos.TotalSeconds:F3}s, previousPosition={lastPosSnapshot.TotalSeconds:F3}s, updatedAt={updatedAt:O}, rangeChanged={rangeChanged}, openingReset={openingReset}") with {
                                MediaSession = session
                            };
                            LogService.Info($"[Timeline] Position jump detected: last={lastPosSnapshot.TotalSeconds:F2}s -> now={pos.TotalSeconds:F2}s, rangeChanged={rangeChanged}, openingReset={openingReset}");
                            // An opening reset is logged and recorded as a signal but does not
                            // request a cut.
                            if (!openingReset) {
                                TryHandleTimelineBoundary(boundarySignal);
                            }
                        }
                        ResolveObservedSmtcFirstIdentity(session, contextBeforeObserve);
                    }
                    // Strong evidence is refreshed only while no non-strong period has started and
                    // the timeline is advancing naturally.
                    if (_currentSegmentationIsSmtc && _smtcStrongKey != null && IsPlayingAndSessionOk()) {
                        if (_nonStrongSinceUtc == null && likelyNaturalAdv) {
                            _lastStrongEvidenceUtc = modelNowUtc;
                        }
                    }
                    TryDowngradeToTraditionalIfStrongLost(modelNowUtc, "TimelinePoll");
                    ObserveSmtcSegmentationEvidenceAsync(session, writerSnapshot);
                    if (_smtcMonitor == null) {
                        return;
                    }

                    // Background sessions' timelines are reported so that the monitor can judge
                    // their activity; an error on one session is ignored and the loop moves on to
                    // the next.
                    foreach (var backgroundSession in _smtcMonitor.GetSessionsSnapshot()) {
                        if (backgroundSession == null) continue;
                        try {
                            var bgTimeline = backgroundSession.GetTimelineProperties();
                            _smtcMonitor.ReportTimelineSnapshot(
                                backgroundSession,
                                bgTimeline.Position,
                                bgTimeline.LastUpdatedTime,
                                modelNowUtc);
                        } catch { }
                    }

                    // This throttle shares _lastTimelineReselectUtc with the null-session path
                    // above, so the two paths together reselect at most once per 800 ms.
                    if (!_smtcMonitor.IsEffectiveSessionActive(modelNowUtc)) {
                        var reselectGap = modelNowUtc - _lastTimelineReselectUtc;
                        if (reselectGap.TotalMilliseconds >= 800) {
                            _lastTimelineReselectUtc = modelNowUtc;
                            _smtcMonitor.RefreshEffectiveSession();
                        }
                    }
                    // While the recording session is not locked, only the status is reported.
                    // Otherwise the session is refreshed and the app ids before and after are
                    // compared: a case-insensitive difference reports Switched unless the Waiting
                    // or Confirming state takes precedence.
                    if (!_smtcMonitor.IsRecordingSessionLocked) {
                        string effectiveAppId = _smtcMonitor.EffectiveSourceAppId;
                        if (string.IsNullOrWhiteSpace(effectiveAppId)) {
                            RaiseAutoFollowUi(AutoFollowUiState.Waiting, null);
                        } else if (!string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter) && !_smtcMonitor.IsPinned) {
                            RaiseAutoFollowUi(AutoFollowUiState.Confirming, effectiveAppId);
                        } else {
                            RaiseAutoFollowUi(AutoFollowUiState.Locked, effectiveAppId);
                        }
                        return;
                    }
                    string switchPreEffectiveAppId = _smtcMonitor.EffectiveSourceAppId;
                    _smtcMonitor.RefreshEffectiveSession();
                    string switchPostEffectiveAppId = _smtcMonitor.EffectiveSourceAppId;
                    bool hasSourceFilter = !string.IsNullOrWhiteSpace(_appSettings.SmtcSourceFilter);
                    if (string.IsNullOrWhiteSpace(switchPostEffectiveAppId)) {
                        RaiseAutoFollowUi(AutoFollowUiState.Waiting, null);
                    } else if (hasSourceFilter && !_smtcMonitor.IsPinned) {
                        RaiseAutoFollowUi(AutoFollowUiState.Confirming, switchPostEffectiveAppId);
                    } else if (!string.IsNullOrWhiteSpace(switchPostEffectiveAppId) &&
                               !string.Equals(switchPreEffectiveAppId, switchPostEffectiveAppId, StringComparison.OrdinalIgnoreCase)) {
                        RaiseAutoFollowUi(AutoFollowUiState.Switched, switchPostEffectiveAppId);
                    } else {
                        RaiseAutoFollowUi(AutoFollowUiState.Locked, switchPostEffectiveAppId);
                    }
                }
                catch {
                    return;
                }
                finally {
                    // Cleared in every outcome, including early returns and swallowed exceptions,
                    // so a later tick can start the next poll.
                    lock (_timelinePollLock) {
                        _timelinePollInProgress = false;
                    }
                }
            });
        }
        /// <summary>
        /// Uses the switch policy's grace period, or 3000 ms when there is no monitor.
        /// DateTime.MinValue means playback has not been seen advancing since the last reset, which
        /// yields false.
        /// </summary>
        private bool IsTimelineRecentlyAdvancing() {
            int graceMs = _smtcMonitor?.SwitchPolicy.TimelineActiveGraceMs ?? 3000;
            lock (_timelinePollLock) {
                return _lastTimelineAdvancingUtc != DateTime.MinValue
                    && (DateTime.UtcNow - _lastTimelineAdvancingUtc).TotalMilliseconds <= graceMs;
            }
        }
    }
}
