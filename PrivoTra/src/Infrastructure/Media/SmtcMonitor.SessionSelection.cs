/*
 * Chooses which Windows media session the monitor follows (the effective session) and keeps its
 * event handlers bound to that one session. Each selection pass runs under _sessionSelectionLock:
 * it enumerates sessions, prunes tracking state, builds scored SessionCandidate snapshots, and
 * narrows them to a stable audible hint when one exists. It then decides by recording lock, then
 * filter, then best active session, and in unlocked mode delays switches with cooldown, residence
 * and stability windows. Only after that does it detach from the old session and attach to the new
 * one. While a locked session has been missing for at least 30 seconds, a background probe can
 * send Next, Previous and PlayPause commands once to try to move the lock to the audible source.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows.Media; // For PixelFormats
using System.Security.Cryptography;
using Windows.Media.Control;
using Windows.Storage.Streams;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>
    /// SMTC (System Media Transport Controls) 监听器 - 带优先级和过滤功能
    /// </summary>
    public partial class SmtcMonitor
    {
        /// <summary>
        /// Used by the selection pass: the one-time rebind probe is only considered once the locked
        /// session has been absent for at least this long.
        /// </summary>
        private static readonly TimeSpan RecordingLockRebindMissingThreshold = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan RecordingLockRebindCandidateStableWindow = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan CurrentSessionUserSwitchBoostWindow = TimeSpan.FromSeconds(2);

        // 🔥 Timeline-based SMTC active detection (for Spotify Connect and other sources with delayed Playing state)
        private sealed class TimelineSignal
        {
            public TimeSpan LastPosition;
            public DateTimeOffset LastUpdated;
            public DateTime LastSeenUtc;
            public DateTime LastMoveUtc;
            public bool HasEverMoved;
        }

        /// <summary>
        /// Snapshot of one session for a single selection pass, produced by BuildCandidates; the
        /// properties are init-only, so a candidate does not change after it is built, and the pass
        /// filters lists of these by IsLocked, MatchesFilter and AppId.
        /// </summary>
        private sealed class SessionCandidate
        {
            public string AppId { get; init; } = "";
            /// <summary>
            /// default! only silences the nullable warning; a candidate is expected to be built
            /// with a real session.
            /// </summary>
            public GlobalSystemMediaTransportControlsSession Session { get; init; } = default!;
            public bool IsCurrent { get; init; }
            public bool MatchesFilter { get; init; }
            public bool IsLocked { get; init; }
            public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; init; }
            public bool IsPlaying { get; init; }
            public bool TimelineActive { get; init; }
            public double TimelineRecentMs { get; init; }
            public bool TimelineEverMoved { get; init; }
            public bool ActivityRecent { get; init; }
            public double ActivityRecentMs { get; init; }
            public int Score { get; init; }
        }

        /// <summary>
        /// Treats two session wrappers as equal only when they are the same object, and hashes by
        /// object identity via RuntimeHelpers.GetHashCode, so any Equals or GetHashCode override on
        /// the session type is ignored.
        /// </summary>
        private sealed class SessionRefComparer : System.Collections.Generic.IEqualityComparer<GlobalSystemMediaTransportControlsSession>
        {
            public bool Equals(GlobalSystemMediaTransportControlsSession? x, GlobalSystemMediaTransportControlsSession? y) => ReferenceEquals(x, y);
            public int GetHashCode(GlobalSystemMediaTransportControlsSession obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Runs one full selection pass and applies the result; the order is lock handling, then
        /// filter pinning, then best active, then hysteresis (unlocked only), then apply, and each
        /// step acts only while next is still null or, for hysteresis, when a change is proposed.
        /// </summary>
        private void SelectEffectiveSession()
        {
            // Without a session manager there is nothing to enumerate, so the current effective
            // session and its bindings stay as they are.
            if (_sessionManager is null) return;

            // Every read and write of the selection state (effective session, switch candidate,
            // cooldown and lock fields) happens inside this lock;
            // TryFindRunningConsistentHintCandidate takes the same lock before building
            // candidates.
            lock (_sessionSelectionLock)
            {
            string? audibleHint = null;
            DateTime audibleHintUtc = DateTime.MinValue;

            // One timestamp serves every age comparison in the pass, so all windows are measured
            // against the same instant.
            var now = DateTime.UtcNow;

            // 1. Get current filter (what user WANTS to see, NOT what is recording)
            var filter = NormalizeFilter();

            // 2. Enumerate sessions once for this policy pass.
            var currentSessions = _sessionManager.GetSessions()
                                ?? Array.Empty<GlobalSystemMediaTransportControlsSession>();
            // Counted before any hint or filter narrowing, so it reflects every session Windows
            // returned.
            _visibleSessionCount = currentSessions.Count;
            // Both prunes run before BuildCandidates and are called while _sessionSelectionLock is
            // held, as their NoLock suffix expects.
            PruneTimelineSignalsNoLock(currentSessions);
            PruneSessionActivityNoLock(currentSessions);

            var candidates = BuildCandidates(currentSessions, filter, now);

            // If an audible hint is available and stable, prefer sessions that match it.
            if (TryGetAudibleHintSnapshot(out audibleHint, out audibleHintUtc)
                && !string.IsNullOrWhiteSpace(audibleHint))
            {
                // The hint only narrows candidates once it is at least CandidateStableMs old; with
                // 1000 ms, for example, a hint recorded 400 ms ago is ignored on this pass and the
                // full list is used.
                var age = now - audibleHintUtc;
                if (age.TotalMilliseconds >= _switchPolicy.CandidateStableMs)
                {
                    // If the matcher throws, the catch leaves the full candidate list in place.
                    try
                    {
                        var narrowed = candidates
                            .Where(c => AppIdMatcher.IsMatch(c.AppId, audibleHint!))
                            .ToList();

                        // Narrowing is applied only when it leaves at least one candidate, so a
                        // hint naming an app with no session cannot empty the list.
                        if (narrowed.Count > 0)
                        {
                            candidates = narrowed;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // previous is the session decisions compare against, while previousForBinding keeps
            // the session whose handlers are actually attached.
            var previous = _effectiveSession;
            var previousForBinding = previous;
            // A previous session that no longer passes SourcePredicate is treated as absent by
            // every hold branch below, but previousForBinding still points at it so step 5
            // detaches it.
            if (previous is not null && SourcePredicate is not null && !SourcePredicate(previous.SourceAppUserModelId ?? ""))
            {
                previous = null;
            }

            // next null means no decision yet; nextPinned null means leave _isPinned unchanged
            // when the session stays the same and use false when it changes.
            GlobalSystemMediaTransportControlsSession? next = null;
            bool? nextPinned = null;
            string selectionReason = "None";

            // 3. Determine EffectiveSession using scoring
            if (_isRecordingSessionLocked && !string.IsNullOrEmpty(_recordingLockedSourceAppId))
            {
                // Only consulted when a recording lock names an app; locked stays null when no
                // candidate carries IsLocked.
                SessionCandidate? locked = null;
                try
                {
                    var lockedCandidates = candidates.Where(c => c.IsLocked).ToList();
                    if (lockedCandidates.Count > 0)
                    {
                        // An active locked candidate wins; otherwise the best locked candidate by
                        // any measure.
                        locked = PickBestActiveCandidate(lockedCandidates) ?? PickBestCandidate(lockedCandidates);
                    }
                }
                catch
                {
                    // If picking throws, the first locked candidate in list order is used instead.
                    locked = candidates.FirstOrDefault(c => c.IsLocked);
                }

                // DEFENSIVE LOCK: Recording session lock must NOT degrade to unrelated sessions.
                // If the locked session disappears (e.g., Spotify clears SMTC tile on track end),
                // do not switch EffectiveSession to a new random app. Keep the last attached session.
                if (locked is null)
                {
                    // ??= keeps the time of the first pass that missed the session, so missingFor
                    // grows across passes until the session returns and the else branch clears it.
                    _recordingLockedSessionMissingSinceUtc ??= now;
                    var missingFor = now - _recordingLockedSessionMissingSinceUtc.Value;
                    // Logged once per missing episode; the flag is reset when the locked session
                    // is found again.
                    if (!_recordingLockedSessionMissingGraceLogged)
                    {
                        _recordingLockedSessionMissingGraceLogged = true;
                        LogService.Info($"[SMTC] Recording session lock active: locked session missing: '{_recordingLockedSourceAppId}' (missingFor={missingFor.TotalSeconds:F1}s)");
                    }

                    // Past LockedMissingAutoReleaseMs, a present audible hint releases the lock
                    // and leaves next null, so the filter and best-active steps below pick the
                    // session on this same pass.
                    if (missingFor.TotalMilliseconds >= _switchPolicy.LockedMissingAutoReleaseMs)
                    {
                        string? audibleHint2;
                        DateTime audibleHintUtc2;
                        if (TryGetAudibleHintSnapshot(out audibleHint2, out audibleHintUtc2) && !string.IsNullOrWhiteSpace(audibleHint2))
                        {
                            // The hysteresis block re-reads _isRecordingSessionLocked, so its
                            // outcome depends on what AutoReleaseRecordingSessionLock leaves in
                            // that field.
                            AutoReleaseRecordingSessionLock($"Locked session '{_recordingLockedSourceAppId}' missing for {missingFor.TotalSeconds:F1}s");
                        }
                        else if (previous is not null)
                        {
                            // Device is silent: a stalled/dead lock is worse than an occasional wrong-source transition.
                            next = previous;
                            // With no hint, the previous session is kept and its pin flag carried
                            // over.
                            nextPinned = _isPinned;
                            selectionReason = "LockedMissingHoldSilentDevice";
                        }
                        else
                        {
                            // Returning inside the lock skips hysteresis and the apply step
                            // entirely, so no detach, attach or empty-media event happens on this
                            // pass.
                            return;
                        }
                    }
                    else
                    {
                        // Auto-follow is only tried between LockedMissingAutoFollowStartMs and
                        // LockedMissingAutoReleaseMs; with 5000 and 60000 ms, for example, a
                        // session missing for 12 s may be followed while one missing for 70 s
                        // takes the release branch instead.
                        if (missingFor.TotalMilliseconds >= _switchPolicy.LockedMissingAutoFollowStartMs
                            && TryAutoFollowWhenLockedMissing(candidates, now, out var fallback)
                            && fallback is not null)
                        {
                            LogService.Info($"[SMTC] Recording lock missing auto-follow: '{_recordingLockedSourceAppId}' -> '{fallback.AppId}' (missingFor={missingFor.TotalSeconds:F1}s)");
                            // The lock is retargeted to the fallback's app and session object, so
                            // later passes and the remote actions treat the fallback as the locked
                            // session.
                            _recordingLockedSourceAppId = fallback.AppId;
                            _recordingLockedSession = fallback.Session;
                            next = fallback.Session;
                            nextPinned = _isPinned;
                            selectionReason = "LockedMissingAutoFollow";
                        }
                        else
                        {
                            // The probe is considered only after 30 s missing and only while no
                            // earlier probe has succeeded; MaybeStartRecordingLockRebindProbe also
                            // refuses to start a second concurrent run.
                            if (!_recordingLockRebindUsed && missingFor >= RecordingLockRebindMissingThreshold)
                            {
                                MaybeStartRecordingLockRebindProbe(filter);
                            }

                            // When nothing is followed, the previous session is held rather than
                            // switching to an unrelated app; with no previous session the pass
                            // ends unchanged.
                            if (previous is not null)
                            {
                                next = previous;
                                nextPinned = _isPinned;
                                selectionReason = "LockedMissingHold";
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // The locked session is present again, so the missing-episode timer and its
                    // one-shot log flag are reset for the next episode.
                    _recordingLockedSessionMissingSinceUtc = null;
                    _recordingLockedSessionMissingGraceLogged = false;

                    // Guarded SMTC rebind: when the audible hint is stable and differs from the locked session,
                    // prefer switching the locked lane to a policy-matching hinted session (prevents false hold/idle).
                    string? lockHint;
                    DateTime lockHintUtc;
                    // A stable hint naming a different app than the locked one moves the lock to
                    // the best hinted candidate; if no candidate matches the hint, next stays null
                    // and the normal locked logic runs.
                    if (TryGetAudibleHintSnapshot(out lockHint, out lockHintUtc) && !string.IsNullOrWhiteSpace(lockHint))
                    {
                        var age = now - lockHintUtc;
                        // The same stability rule as the narrowing step applies: the hint must be
                        // at least CandidateStableMs old.
                        if (age.TotalMilliseconds >= _switchPolicy.CandidateStableMs && !AppIdMatcher.IsMatch(locked!.AppId, lockHint!))
                        {
                            var hinted = candidates
                                .Where(c => AppIdMatcher.IsMatch(c.AppId, lockHint!))
                                .ToList();
                            // An active hinted candidate wins; otherwise the best hinted candidate
                            // of any state.
                            var hintBest = PickBestActiveCandidate(hinted) ?? PickBestCandidate(hinted);
                            if (hintBest is not null)
                            {
                                LogService.Info($"[SMTC] Recording lock rebind to audible hint: '{locked!.AppId}' -> '{hintBest.AppId}'");
                                // The lock's app id and session are both rewritten, so the next
                                // pass will see the hinted session as the locked one.
                                _recordingLockedSourceAppId = hintBest.AppId;
                                _recordingLockedSession = hintBest.Session;
                                next = hintBest.Session;
                                nextPinned = _isPinned;
                                selectionReason = "LockedHintRebind";
                            }
                        }
                    }

                    // Reached when no hint rebind happened.
                    if (next is null)
                    {
                        // An active locked session is kept as is.
                        if (IsSessionActiveForRecordingLock(locked!))
                        {
                            next = locked!.Session;
                            nextPinned = _isPinned;
                            selectionReason = "LockedActive";
                        }
                        else
                        {
                            // An inactive locked session may hand over to an active fallback
                            // chosen by TryAutoFollowLockedSession; otherwise the locked session
                            // is held.
                            if (TryAutoFollowLockedSession(candidates, locked!, now, out var fallback) && fallback is not null)
                            {
                                LogService.Info($"[SMTC] Recording lock auto-follow: '{locked!.AppId}' -> '{fallback.AppId}'");
                                _recordingLockedSourceAppId = fallback.AppId;
                                _recordingLockedSession = fallback.Session;
                                next = fallback.Session;
                                nextPinned = _isPinned;
                                selectionReason = "LockedAutoFollow";
                            }
                            else
                            {
                                // Hold the locked lane steady to avoid oscillating sources during quiet gaps.
                                next = locked!.Session;
                                nextPinned = _isPinned;
                                selectionReason = "LockedHold";
                            }
                        }
                    }
                }
            }

            // (A) Filter-based pinning
            if (next is null && !string.IsNullOrEmpty(filter))
            {
                try
                {
                    // Filter pinning: the chosen session is marked pinned only when some candidate
                    // matches the filter.
                    var matching = candidates.Where(c => c.MatchesFilter).ToList();
                    var best = PickBestActiveCandidate(matching) ?? PickBestCandidate(matching);
                    next = best?.Session;
                    // When nothing matches, next stays null and nextPinned becomes false, so step
                    // (B) runs and its ??= leaves the result unpinned.
                    nextPinned = best is not null;

                    if (nextPinned == true)
                    {
                        selectionReason = "FilterMatch";
                    }

                    if (nextPinned == true)
                    {
                        LogService.Info($"[SMTC] 🎯 Pin success: Filter='{filter}', Source='{next.SourceAppUserModelId}'");
                    }
                    else
                    {
                        LogService.Info($"[SMTC] Pin failed: No session matches filter '{filter}', falling back to CurrentSession");
                    }
                }
                catch (Exception ex)
                {
                    // On an exception next and nextPinned stay as they were, so step (B) still
                    // runs when next is null.
                    LogService.Error($"[SMTC] Error finding session for filter '{filter}'", ex);
                }
            }

            // (B) No filter or filter didn't match: pick best active session on this pass.
            if (next is null)
            {
                try
                {
                    // The best active candidate is used first; Windows' own current session is
                    // only consulted when no candidate is active.
                    var bestActive = PickBestActiveCandidate(candidates);
                    if (bestActive is not null)
                    {
                        next = bestActive.Session;
                        selectionReason = "BestActive";
                    }
                    else
                    {
                        // GetCurrentSession is Windows' choice of current session, and it is used
                        // only if it maps to a candidate.
                        var current = _sessionManager.GetCurrentSession();

                        // Do NOT use candidates.Last() fallback. Prefer Windows current session if it is active/content-capable.
                        SessionCandidate? candidate = null;
                        if (current is not null)
                        {
                            // Matching is by object identity first; if no candidate holds the very
                            // same object, the candidate flagged IsCurrent is used.
                            candidate = candidates.FirstOrDefault(c => ReferenceEquals(c.Session, current));
                            candidate ??= candidates.FirstOrDefault(c => c.IsCurrent);
                        }

                        // The audible-hint override is checked before the plain activity check, so
                        // it wins when both would choose the current session.
                        if (current is not null && candidate is not null && ShouldPreferCurrentSessionForAudibleHint(candidate, now))
                        {
                            // If current/current processable is clearly different from the audible device hint
                            // (and has recently usable non-current activity), keep timeline visible by switching to current session.
                            next = current;
                            selectionReason = "CurrentSessionHintOverride";
                        }
                        else if (current is not null && candidate is not null && IsSessionActive(candidate))
                        {
                            // Current session is active (PP and recently updated): treat as candidate.
                            next = current;
                            selectionReason = "CurrentSessionFallback";
                        }
                        else
                        {
                            // No active candidate and no usable current session yields null, which
                            // the grace step below may still replace with the previous session.
                            next = null;
                            selectionReason = "NoActiveSession";
                        }
                    }
                    // (B) selections are unpinned unless a pin value was already set.
                    nextPinned ??= false;
                }
                catch
                {
                    // Any exception in (B) results in no session for this step; the hysteresis and
                    // grace steps can still restore the previous one.
                    next = null;
                    selectionReason = "NoActiveSession";
                    nextPinned ??= false;
                }
            }

            // 4. Anti-flap Hysteresis: For unlocked mode, throttle rapid switching.
            if (!_isRecordingSessionLocked)
            {
                // Hysteresis applies only in unlocked mode and only when a previous session exists
                // and the proposal differs from it, including a proposed change to null.
                if (previous != null && next != previous)
                {
                    // Global effective cooldown: after an actual switch, hold visible/effective session briefly.
                    if (now < _effectiveSwitchCooldownUntilUtc)
                    {
                        // Inside the cooldown that follows an actual switch, any proposed change
                        // is refused and the previous session kept.
                        next = previous;
                        nextPinned = _isPinned;
                        selectionReason = "EffectiveCooldownHold";
                    }
                    else
                    {
                        // Hard residence time for effective session.
                        if (_effectiveLastSwitchedUtc != DateTime.MinValue)
                        {
                            // Minimum residence: with EffectiveMinResidenceMs at 3000, for
                            // example, a session switched in 1200 ms ago is held.
                            var sinceSwitch = now - _effectiveLastSwitchedUtc;
                            if (sinceSwitch.TotalMilliseconds < _switchPolicy.EffectiveMinResidenceMs)
                            {
                                next = previous;
                                nextPinned = _isPinned;
                                selectionReason = "EffectiveMinResidenceHold";
                            }
                        }

                        // Re-checked because the residence hold may already have restored next to
                        // previous.
                        if (next != previous)
                        {
                            // Candidate must survive a stability window before effective switch.
                            if (!ReferenceEquals(_effectiveSwitchCandidateSession, next))
                            {
                                // A new proposal starts the stability timer and is not applied
                                // yet; a proposed null reaches the else branch on its first pass,
                                // because ReferenceEquals(null, null) is true, and starts its
                                // timer there.
                                _effectiveSwitchCandidateSession = next;
                                _effectiveSwitchCandidateFirstSeenUtc = now;

                                // Keep previous until candidate matures.
                                next = previous;
                                nextPinned = _isPinned;
                                selectionReason = "EffectiveCandidateStart";
                                try
                                {
                                    LogService.Info($"[SMTC] EffectiveSession candidate observed: '{_effectiveSwitchCandidateSession?.SourceAppUserModelId ?? "(null)"}' (stable>={_switchPolicy.CandidateStableMs}ms required)");
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                // If no first-seen time was recorded, the timer starts now, which
                                // makes aged zero and forces a hold on this pass.
                                var firstSeen = _effectiveSwitchCandidateFirstSeenUtc ?? now;
                                _effectiveSwitchCandidateFirstSeenUtc = firstSeen;
                                var aged = now - firstSeen;
                                // With CandidateStableMs at 2000 and a first sighting at T, a pass
                                // at T+1500 ms holds the previous session and one at T+2100 ms
                                // lets the switch through.
                                if (aged.TotalMilliseconds < _switchPolicy.CandidateStableMs)
                                {
                                    next = previous;
                                    nextPinned = _isPinned;
                                    selectionReason = "EffectiveCandidateHold";
                                }
                                else
                                {
                                    // The matured switch goes ahead: the cooldown starts now and
                                    // the candidate is cleared, so a later change must again
                                    // survive the full window.
                                    _effectiveSwitchCooldownUntilUtc = now.AddMilliseconds(_switchPolicy.EffectiveSwitchCooldownMs);
                                    _effectiveSwitchCandidateSession = null;
                                    _effectiveSwitchCandidateFirstSeenUtc = null;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Nothing changes on this pass, so any pending candidate is dropped and a
                    // later proposal restarts its stability window from zero.
                    _effectiveSwitchCandidateSession = null;
                    _effectiveSwitchCandidateFirstSeenUtc = null;
                }

                // Don't drop to null immediately, give temporary handover grace
                if (next is null && previous != null && _effectiveLastSwitchedUtc != DateTime.MinValue)
                {
                    var sinceSwitch = now - _effectiveLastSwitchedUtc;
                    if (sinceSwitch.TotalMilliseconds < _switchPolicy.SwitchingGraceWindowMs)
                    {
                        next = previous;
                        nextPinned = _isPinned;
                        selectionReason = "EffectiveGraceHold";
                    }
                }
            }

            // 5. Apply and log
            if (next != previousForBinding)
            {
                // Keep active-app binding aligned with next session content (for B/C startup role alignment).
                DetachFromSession(previousForBinding);

                _effectiveSession = next;
                // On a change, a pin value left undecided becomes false.
                _isPinned = nextPinned ?? false;
                // Every applied change, including a change to null, restarts the residence and
                // grace timers measured from this time.
                _effectiveLastSwitchedUtc = now;

                // event-driven cache reset for effective session switch
                _lastPlaybackStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
                _lastTrackIdentifier = "";

                if (next != null)
                {
                    AttachToSession(next);
                    LogService.Info($"[SMTC] EffectiveSession switched to: {next.SourceAppUserModelId ?? ""} (Pinned: {_isPinned}, Reason: {selectionReason})");
                }
                else
                {
                    LogService.Info("[SMTC] No EffectiveSession available");
                    // Subscribers receive an all-empty MediaInfo flagged as a boundary pulse when
                    // no session remains.
                    MediaInfo emptyInfo = new()
                    {
                        Title = "",
                        Artist = "",
                        Album = "",
                        AlbumArtist = "",
                        TrackNumber = 0,
                        CoverData = null,
                        SourceAppId = null
                    };
                    MediaChanged?.Invoke(this, new MediaChangedEventArgs(emptyInfo, null, MediaChangeKind.BoundaryPulse));
                }
            }
            else
            {
                // Same session as before: the reference is reassigned, and the pin flag only
                // changes when this pass decided one.
                _effectiveSession = next;
                _isPinned = nextPinned ?? _isPinned;
            }
            }
        }

        /// <summary>
        /// Starts at most one background probe: it returns if a probe is running, a rebind already
        /// succeeded, there is no manager, or the monitor is disposed.
        /// </summary>
        private void MaybeStartRecordingLockRebindProbe(string filter)
        {
            if (_recordingLockRebindProbeRunning) return;
            if (_recordingLockRebindUsed) return;
            if (_sessionManager is null) return;
            if (_disposed) return;

            // The flag is set before Task.Run, so a selection pass that runs meanwhile cannot
            // start a second probe.
            _recordingLockRebindProbeRunning = true;

            // The probe runs in the background and any exception it throws is discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    await TryRecordingLockRebindAsync(filter);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Tries three remote actions in order (Next, Previous, a brief pause and play) against the
        /// locked session. Each one refreshes, acts, waits 8 s, refreshes again, then checks for a
        /// running, hint-consistent candidate from a different app while the lock still holds. It
        /// stops at the first success and marks the rebind used, so the full sequence takes at
        /// least 24 s.
        /// </summary>
        private async Task TryRecordingLockRebindAsync(string filter)
        {
            if (_sessionManager is null) return;

            LogService.Info("[SMTC] Recording lock rebind probe: remote actions BEGIN");

            // NOTE: These probes are intended to be invoked only after the locked session is MISSING for >=30s.

            // 1) Next (Windows SMTC action)
            try
            {
                LogService.Info("[SMTC] Recording lock rebind probe: try=NEXT");
                await RefreshAndPollEffectiveSessionAsync(filter);
                await TryInvokeNextPreviousAsync(isNext: true);
                // The second refresh and the candidate check run 8 s after the action.
                await Task.Delay(8000);
                await RefreshAndPollEffectiveSessionAsync(filter);

                // Success requires the lock to still be active and the found candidate to belong
                // to an app other than the one the lock currently names.
                var best = TryFindRunningConsistentHintCandidate(out _);
                if (best is not null
                    && _isRecordingSessionLocked
                    && !string.IsNullOrEmpty(_recordingLockedSourceAppId)
                    && !AppIdMatcher.IsMatch(best.AppId, _recordingLockedSourceAppId!)
                    && IsSessionActiveForRecordingLock(best))
                {
                    LogService.Info($"[SMTC] Recording lock rebind OK: action=NEXT '{_recordingLockedSourceAppId}' -> '{best.AppId}'");
                    // Set only on success, so later missing episodes will not start another probe.
                    _recordingLockRebindUsed = true;
                    return;
                }

                LogService.Info("[SMTC] Recording lock rebind fail: action=NEXT");
            }
            catch
            {
                // An exception in one attempt is logged as a failure and the next action is still
                // tried.
                LogService.Info("[SMTC] Recording lock rebind fail: action=NEXT");
            }

            // 2) Previous (Windows SMTC action)
            try
            {
                LogService.Info("[SMTC] Recording lock rebind probe: try=PREVIOUS");
                // Same refresh, act, wait, check sequence as NEXT, using skip-previous.
                await RefreshAndPollEffectiveSessionAsync(filter);
                await TryInvokeNextPreviousAsync(isNext: false);
                await Task.Delay(8000);
                await RefreshAndPollEffectiveSessionAsync(filter);

                var best = TryFindRunningConsistentHintCandidate(out _);
                if (best is not null
                    && _isRecordingSessionLocked
                    && !string.IsNullOrEmpty(_recordingLockedSourceAppId)
                    && !AppIdMatcher.IsMatch(best.AppId, _recordingLockedSourceAppId!)
                    && IsSessionActiveForRecordingLock(best))
                {
                    LogService.Info($"[SMTC] Recording lock rebind OK: action=PREVIOUS '{_recordingLockedSourceAppId}' -> '{best.AppId}'");
                    _recordingLockRebindUsed = true;
                    return;
                }

                LogService.Info("[SMTC] Recording lock rebind fail: action=PREVIOUS");
            }
            catch
            {
                LogService.Info("[SMTC] Recording lock rebind fail: action=PREVIOUS");
            }

            // 3) TogglePause (Windows SMTC action)
            // Brief toggle: Pause (250ms) → Play. Long intervals can be interpreted as "stop" by players/SMTC,
            // potentially collapsing the session into a one-shot Stop and removing timeline.
            try
            {
                LogService.Info("[SMTC] Recording lock rebind probe: try=TOGGLEPAUSE");
                // Same sequence again, with two play/pause toggles 250 ms apart as the action.
                await RefreshAndPollEffectiveSessionAsync(filter);
                await TryInvokePlayPauseAsync();
                await Task.Delay(250);
                await TryInvokePlayPauseAsync();
                await Task.Delay(8000);
                await RefreshAndPollEffectiveSessionAsync(filter);

                var best = TryFindRunningConsistentHintCandidate(out _);
                if (best is not null
                    && _isRecordingSessionLocked
                    && !string.IsNullOrEmpty(_recordingLockedSourceAppId)
                    && !AppIdMatcher.IsMatch(best.AppId, _recordingLockedSourceAppId!)
                    && IsSessionActiveForRecordingLock(best))
                {
                    LogService.Info($"[SMTC] Recording lock rebind OK: action=TOGGLEPAUSE '{_recordingLockedSourceAppId}' -> '{best.AppId}'");
                    _recordingLockRebindUsed = true;
                    return;
                }

                LogService.Info("[SMTC] Recording lock rebind fail: action=TOGGLEPAUSE");
            }
            catch
            {
                LogService.Info("[SMTC] Recording lock rebind fail: action=TOGGLEPAUSE");
            }

            // Reached only when all three attempts failed or threw.
            LogService.Info("[SMTC] Recording lock rebind probe: remote actions END (no rebind)");
        }

        /// <summary>
        /// 重绑探测：刷新有效会话，并轮询一次非录音会话（稳定且唯一的候选会被重绑为录音锁）。
        /// </summary>
        private async Task RefreshAndPollEffectiveSessionAsync(string filter)
        {
            // A fresh selection pass runs first, then a poll of sessions other than the recording
            // one.
            RefreshEffectiveSession();
            await EvaluateNonRecordingSessionsAsync(filter);
        }

        /// <summary>
        /// 重绑探测：找出与稳定的音频提示一致、通过过滤且仍在运行的最佳候选会话。
        /// </summary>
        private SessionCandidate? TryFindRunningConsistentHintCandidate(out string reason)
        {
            var now = DateTime.UtcNow;
            // No result without a hint, or with one younger than CandidateStableMs; reason reports
            // which case applied.
            if (!TryGetAudibleHintSnapshot(out var hint, out var hintUtc) || string.IsNullOrWhiteSpace(hint))
            {
                reason = "no_audible_hint";
                return null;
            }

            if ((now - hintUtc).TotalMilliseconds < _switchPolicy.CandidateStableMs)
            {
                reason = "hint_not_stable";
                return null;
            }

            // Candidates are built under the same lock as the selection pass.
            lock (_sessionSelectionLock)
            {
                var sessions = _sessionManager?.GetSessions();
                if (sessions is null)
                {
                    reason = "no_sessions";
                    return null;
                }

                var filter = NormalizeFilter();
                // A candidate must match the hint, match the filter when one is set, and be active
                // for the recording lock; the best of those survivors is returned, or null with
                // reason no_running_hint_candidate.
                var best = PickBestActiveCandidate(BuildCandidates(sessions, filter, now)
                    .Where(c => AppIdMatcher.IsMatch(c.AppId, hint))
                    .Where(c => string.IsNullOrEmpty(filter) || AppIdMatcher.IsMatch(c.AppId, filter))
                    .Where(IsSessionActiveForRecordingLock));
                reason = best is null ? "no_running_hint_candidate" : "ok";
                return best;
            }
        }

        /// <summary>
        /// 向录音锁定的会话（否则有效会话）发送 下一首/上一首。
        /// </summary>
        private async Task<bool> TryInvokeNextPreviousAsync(bool isNext)
        {
            // The locked session takes priority; with neither session set the call returns false
            // without acting.
            var session = _recordingLockedSession ?? _effectiveSession;
            if (session is null) return false;

            try
            {
                // Returns whatever the player reports; an exception is logged as a warning and
                // turned into false.
                var ok = isNext ? await session.TrySkipNextAsync() : await session.TrySkipPreviousAsync();
                LogService.Info($"[SMTC] Remote action {(isNext ? "NEXT" : "PREVIOUS")} -> '{session.SourceAppUserModelId}': {ok}");
                return ok;
            }
            catch (Exception ex)
            {
                LogService.Warning($"[SMTC] Remote action {(isNext ? "NEXT" : "PREVIOUS")} failed", ex);
                return false;
            }
        }

        /// <summary>
        /// 向录音锁定的会话（否则有效会话）发送 播放/暂停 切换。
        /// </summary>
        private async Task<bool> TryInvokePlayPauseAsync()
        {
            // Same target choice as TryInvokeNextPreviousAsync; two calls in a row toggle twice.
            var session = _recordingLockedSession ?? _effectiveSession;
            if (session is null) return false;

            try
            {
                var ok = await session.TryTogglePlayPauseAsync();
                LogService.Info($"[SMTC] Remote action TOGGLEPAUSE -> '{session.SourceAppUserModelId}': {ok}");
                return ok;
            }
            catch (Exception ex)
            {
                LogService.Warning("[SMTC] Remote action TOGGLEPAUSE failed", ex);
                return false;
            }
        }

        /// <summary>
        /// 时间轴变化：记录快照，供活跃判断（Spotify Connect 等 Playing 状态滞后的来源）。
        /// </summary>
        private void OnTimelinePropertiesChanged(
            GlobalSystemMediaTransportControlsSession sender,
            TimelinePropertiesChangedEventArgs args)
        {
            // Events arriving after disposal are ignored.
            if (_disposed) return;

            try
            {
                // Position and the session's own update time are passed on together with the local
                // UTC receive time; a failing read is logged at Debug level and dropped.
                var tl = sender.GetTimelineProperties();
                ReportTimelineSnapshot(sender, tl.Position, tl.LastUpdatedTime, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                LogService.Debug($"[SMTC] Timeline update failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the same three handlers AttachToSession adds; a null session is a no-op, and
        /// failures are logged rather than thrown.
        /// </summary>
        private void DetachFromSession(GlobalSystemMediaTransportControlsSession? session)
        {
            if (session is null) return;

            try
            {
                session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
                session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;

                LogService.Info($"[SMTC] Detached from session: {session.SourceAppUserModelId}");
            }
            catch (Exception ex)
            {
                LogService.Error("[SMTC] Error detaching from session", ex);
            }
        }

        /// <summary>
        /// Subscribes the three handlers, seeds _lastPlaybackStatus from the session, and schedules
        /// background metadata polls against this same session object.
        /// </summary>
        private void AttachToSession(GlobalSystemMediaTransportControlsSession session)
        {
            try
            {
                session.MediaPropertiesChanged += OnMediaPropertiesChanged;
                session.PlaybackInfoChanged += OnPlaybackInfoChanged;
                session.TimelinePropertiesChanged += OnTimelinePropertiesChanged;

                var playbackInfo = session.GetPlaybackInfo();
                if (playbackInfo is not null)
                {
                    _lastPlaybackStatus = playbackInfo.PlaybackStatus;
                    // Only a Playing status sets SmtcConfirmed; nothing here ever resets it to
                    // false.
                    if (_lastPlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                    {
                        SmtcConfirmed = true;
                    }
                    LogService.Info($"[SMTC] Attached to session. Initial Status: {_lastPlaybackStatus}, Confirmed: {SmtcConfirmed}");
                }
                
                LogService.Info($"[SMTC] Event handlers attached");
                
                // Polls run at 5, 15 and 30 s after attaching; the log lines name the current
                // effective session, which may no longer be the session being polled if a switch
                // happened meanwhile.
                _ = Task.Run(async () =>
                {
                    LogService.Info($"[SMTC-Bg] Poll[0] scheduled (0s) session={GetSessionSourceAppName()}");
                    await Task.Delay(5000);
                    LogService.Info($"[SMTC-Bg] Poll[1] (5s) session={GetSessionSourceAppName()}");
                    // Each poll swallows its own exception, so a failing round does not cancel the
                    // later ones.
                    try { await TryPollMetadataAsync(session, 10, 500); } catch { }

                    LogService.Info($"[SMTC-Bg] Poll[2] scheduled (+10s) session={GetSessionSourceAppName()}");
                    await Task.Delay(10000);
                    LogService.Info($"[SMTC-Bg] Poll[2] (15s) session={GetSessionSourceAppName()}");
                    try { await TryPollMetadataAsync(session, 10, 500); } catch { }

                    LogService.Info($"[SMTC-Bg] Poll[3] scheduled (+15s) session={GetSessionSourceAppName()}");
                    await Task.Delay(15000);
                    LogService.Info($"[SMTC-Bg] Poll[3] (30s) session={GetSessionSourceAppName()}");
                    try { await TryPollMetadataAsync(session, 10, 500); } catch { }

                    LogService.Info($"[SMTC-Bg] Background polling COMPLETE session={GetSessionSourceAppName()}");
                });
            }
            catch (Exception ex)
            {
                LogService.Error("[SMTC] Failed to attach to session", ex);
            }
        }

        /// <summary>
        /// Returns Unknown when there is no effective session or reading its id throws.
        /// </summary>
        private string GetSessionSourceAppName()
        {
            try 
            {
                return _effectiveSession?.SourceAppUserModelId ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Compares only the HResult against HResultStgMediumFull, so any other COMException
        /// returns false.
        /// </summary>
        private static bool IsTransientMediaPropertiesUnavailable(COMException ex)
        {
            // This can happen when the underlying session is in a transient state.
            return ex.HResult == HResultStgMediumFull;
        }
    }
}
