/*
 * Follows one Windows media session and reacts to its playback changes. Status changes from the
 * effective session are passed on through PlaybackStatusChanged. A resume from Paused, Stopped or
 * Closed starts a background two-pass metadata read that ends with an empty BoundaryPulse on
 * MediaChanged. BuildCandidates scores each session from playback status, timeline movement,
 * recent activity, filter, recording lock and audible-app hint, and the pick and auto-follow
 * helpers choose among those candidates. The two auto-follow methods share cooldown and
 * candidate-tracking fields across calls, so a switch happens only after repeated calls see the
 * same winner for CandidateStableMs.
 */
using Windows.Media.Control;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace PrivoTra;

public partial class SmtcMonitor
{
    // --- 事件处理 ---

    private void EmitMetadataDelayedBoundaryPulse(string reason)
    {
        // Throttles on the local clock, counting from the last pulse actually sent: pulses asked
        // for at 0 ms and 500 ms give one event, and a third at 900 ms goes out.
        var now = DateTime.Now;
        if ((now - _lastEmptyTitlePulseTime).TotalMilliseconds < 800)
        {
            return;
        }

        _lastEmptyTitlePulseTime = now;
        // Every metadata field is blanked and only the source name is kept, so subscribers get a
        // pulse with no song identity.
        MediaChanged?.Invoke(this, new MediaChangedEventArgs(
            new MediaInfo()
            {
                Title = "",
                Artist = "",
                Album = "",
                AlbumArtist = "",
                TrackNumber = 0,
                CoverData = null,
                SourceAppId = GetSessionSourceAppName(),
            },
            kind: MediaChangeKind.BoundaryPulse));

        LogService.Info($"[SMTC] Empty-title boundary pulse emitted ({reason})");
    }

    /// <summary>
    /// 播放信息（Play/Pause）改变事件处理
    /// </summary>
    private void OnPlaybackInfoChanged(
        GlobalSystemMediaTransportControlsSession sender,
        PlaybackInfoChangedEventArgs args)
    {
        // After dispose the handler does nothing, not even logging.
        if (_disposed) return;

        try
        {
            // 【关键】事件约束：仅响应 _effectiveSession 的播放状态变化
            if (!ReferenceEquals(sender, _effectiveSession))
            {
                return;
            }

            // Status is read from sender, which the check above has confirmed is the effective
            // session.
            var info = sender.GetPlaybackInfo();
            var status = info.PlaybackStatus;

            // Only a real transition does work; a repeated event with the same status is ignored.
            if (status != _lastPlaybackStatus)
            {
                // 脉冲事件：任何状态转换都通知上层使缓存失效（避免切歌间隙误用旧歌曲数据）
                if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ||
                    status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ||
                    status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped ||
                    status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed)
                {
                    // Only the four listed statuses get here; any other status, such as Opened or
                    // Changing, raises no event but still updates _lastPlaybackStatus below.
                    LogService.Info($"[SMTC] Playback status changed: {_lastPlaybackStatus} -> {status}");

                    // 状态明确为 Playing/Paused/Stopped/Closed 才确认有媒体会话(见 SmtcConfirmed)。
                    SmtcConfirmed = true;

                    // Raised synchronously on the WinRT event thread, before any resume handling
                    // starts.
                    PlaybackStatusChanged?.Invoke(this, status);
                }

                // 如果从暂停/停止/关闭恢复到播放，进行快速强制刷新
                if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                {
                    // Uses UtcNow, the same clock the candidate helpers below receive as utcNow.
                    MarkSessionActivity(sender, DateTime.UtcNow);

                    // Captured before _lastPlaybackStatus is overwritten further down this
                    // handler.
                    var previousStatus = _lastPlaybackStatus;

                    // Opened or Changing followed by Playing is not treated as a resume, so no
                    // background refresh runs for it.
                    if (previousStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ||
                        previousStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped ||
                        previousStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed)
                    {
                        LogService.Info(
                            $"[SMTC] Resume detected ({previousStatus} -> Playing). Fetching fresh metadata like a new song...");

                        // 以"刚确认播放中"的会话为准，避免异步过程中会话被换掉。
                        var sessionForResume = sender;

                        // Fire-and-forget: the handler carries on and sets _lastPlaybackStatus
                        // while this task is still running.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // 第一轮保持静默：不触发 MediaChanged。
                                // 先把 SMTC 内部元数据尝试对齐到当前会话，并捕获全局 key 快照。
                                EnrichMediaInfoForCurrentSession();
                                // The first enrich pass works on _effectiveSession, but the key is
                                // read from the session that just reported Playing.
                                var preProps = await sessionForResume.TryGetMediaPropertiesAsync();
                                // The key is "artist|title", or empty when both fields are blank.
                                var preKey = BuildIdentityKey(preProps);

                                LogService.Info($"[SMTC] Silent resume refresh captured key='{preKey}'");

                                // 第二轮：延迟再次拉取；只有当关键身份字段仍然相同才允许静默补完更多信息。
                                await Task.Delay(TimeSpan.FromMilliseconds(180));
                                // If the effective session was swapped during the 180 ms wait,
                                // this pass reads the new session, and its key will usually differ
                                // from preKey.
                                var session = _effectiveSession; // 延迟期间会话可能被替换，取当前有效会话
                                if (session != null)
                                {
                                    EnrichMediaInfoForCurrentSession();
                                    var props = await session.TryGetMediaPropertiesAsync();
                                    var refreshedKey = BuildIdentityKey(props);
                                    // Both branches only log; only the enrich calls can change
                                    // _lastSentInfo. For example, pre 'A|X' and refreshed 'A|X' is
                                    // logged as a refresh, 'B|Y' as unstable, and an empty
                                    // refreshed key logs nothing.
                                    if (!string.IsNullOrWhiteSpace(preKey)
                                        && string.Equals(preKey, refreshedKey, StringComparison.Ordinal))
                                    {
                                        LogService.Info($"[SMTC] Resume metadata refresh: Title='{props?.Title}', Artist='{props?.Artist}', Key='{refreshedKey}'");
                                    }
                                    else if (!string.IsNullOrWhiteSpace(refreshedKey))
                                    {
                                        LogService.Info($"[SMTC] Resume metadata unstable, ignoring delayed props: Title='{props?.Title}', Artist='{props?.Artist}', Key='{refreshedKey}'");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors are swallowed here so that the pulse below still fires.
                                LogService.Error("[SMTC] Error in background metadata fetch after resume", ex);
                            }

                            // Sent whether or not the fetches succeeded, at least 180 ms after the
                            // resume. Unlike EmitMetadataDelayedBoundaryPulse it bypasses the 800
                            // ms throttle and uses "System" as its source.
                            MediaChanged?.Invoke(this, new MediaChangedEventArgs(new MediaInfo { Title = "", Artist = "", SourceAppId = "System" }, kind: MediaChangeKind.BoundaryPulse));


                            LogService.Info("[SMTC] Synthesized switch event to notify app");
                        });
                    }
                }

                // Updated on every transition, including statuses that raised no event.
                _lastPlaybackStatus = status;

                // An empty app id never contains "msedge", so no snapshot is taken for it.
                var sourceAppId = sender?.SourceAppUserModelId ?? "";

                // 窗口状态变化时异步采集会话快照（非阻塞）。
                // 限流：每 5 s 至多采集一次，避免 Edge 状态频繁抖动导致日志/快照风暴
                if (sourceAppId.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                {
                    var now = DateTime.Now;
                    // The timestamp is set before the snapshot runs, so a failing snapshot still
                    // uses up its 5 s slot. Changes at 0 s and 3 s give one snapshot; a change at
                    // 6 s gives another.
                    if ((now - _lastBrowserDiagSnapshotTime).TotalSeconds >= 5)
                    {
                        _lastBrowserDiagSnapshotTime = now;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // Passes sender, not a later effective session; the snapshot
                                // itself logs whether the two still match.
                                await AsyncBrowserDiagnosticSnapshot(sender, sourceAppId, "PlaybackStatusChanged");
                            }
                            catch (Exception diagEx)
                            {
                                // Failures are logged at Debug level only, so they stay out of the
                                // Info log.
                                LogService.Debug($"[BrowserDiag] Async playback diagnostic failed: {diagEx.Message}");
                            }
                        });
                    }
                }

            }
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Error in playback info change handler", ex);
        }
    }

    /// <summary>
    /// 静默补全：当前有效会话仍是同一首歌时，把缺失的专辑等字段补进 _lastSentInfo（不触发 MediaChanged）。
    /// </summary>
    private void EnrichMediaInfoForCurrentSession()
    {
        // Fields are copied into locals so that the reference check after the blocking fetch can
        // spot a concurrent replacement.
        var session = _effectiveSession;
        var last = _lastSentInfo;
        // Nothing is enriched until some info has been sent.
        if (_disposed || session == null || last == null) return;

        try
        {
            // Blocks the calling thread for up to 200 ms; callers include the resume task above.
            var props = GetMediaPropertiesWithTimeoutAsync(session, 200).GetAwaiter().GetResult();
            if (props == null) return;

            // Null from MergeMissing leaves _lastSentInfo as it is.
            var merged = SmtcMetadataRefresh.MergeMissing(last, new MediaInfo
            {
                Title = props.Title ?? "",
                Artist = props.Artist ?? "",
                Album = props.AlbumTitle ?? "",
                AlbumArtist = props.AlbumArtist ?? "",
                TrackNumber = props.TrackNumber,
                SourceAppId = session.SourceAppUserModelId
            });
            // If another thread replaced _lastSentInfo during the fetch, the merge was built on
            // stale data and is dropped instead of overwriting newer info.
            if (merged != null && ReferenceEquals(_lastSentInfo, last))
            {
                _lastSentInfo = merged;
                LogService.Info($"[SMTC] Silent metadata enrich: {merged.Summary}");
            }
        }
        catch (Exception ex)
        {
            // This method never raises MediaChanged, and failures are logged at Debug level only.
            LogService.Debug($"[SMTC] Silent metadata enrich failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 歌曲身份键 "artist|title"（与 _lastTrackIdentifier 同格式）；标题和艺术家都为空时返回空串。
    /// </summary>
    private static string BuildIdentityKey(GlobalSystemMediaTransportControlsSessionMediaProperties? props)
    {
        // Whitespace-only counts as blank: Title "  " with Artist null gives "".
        if (string.IsNullOrWhiteSpace(props?.Title) && string.IsNullOrWhiteSpace(props?.Artist))
        {
            return "";
        }

        // Values are used untrimmed, with artist first: Artist "" and Title "Song" give "|Song".
        return $"{props?.Artist ?? ""}|{props?.Title ?? ""}";
    }

    /// <summary>
    /// 浏览器会话诊断快照：记录播放状态、时间轴和元数据（只写日志）。
    /// </summary>
    private async Task AsyncBrowserDiagnosticSnapshot(
        GlobalSystemMediaTransportControlsSession? session,
        string sourceAppId,
        string reason)
    {
        // No snapshot after dispose or for a null session.
        if (_disposed || session == null) return;

        // Status, position and metadata are read separately, so in one log line they may come from
        // slightly different moments.
        var status = session.GetPlaybackInfo()?.PlaybackStatus;
        var timeline = session.GetTimelineProperties();
        var props = await session.TryGetMediaPropertiesAsync();
        LogService.Info(
            $"[BrowserDiag] {reason}: Source='{sourceAppId}', Status={status}, Position={timeline?.Position}, " +
            $"Title='{props?.Title}', Artist='{props?.Artist}', Effective={ReferenceEquals(session, _effectiveSession)}, LastId='{_lastTrackIdentifier}'");
    }

    /// <summary>
    /// Recent activity counts only while the session is playing, the same gate used for the +60
    /// score.
    /// </summary>
    private static bool IsActivityRecentEffective(SessionCandidate c)
        => c.IsPlaying && c.ActivityRecent;

    /// <summary>
    /// A Paused session counts as active here only when its timeline is moving, because the
    /// recent-activity term requires IsPlaying.
    /// </summary>
    private static bool IsSessionActive(SessionCandidate c)
        => c.IsPlaying || c.TimelineActive || IsActivityRecentEffective(c);

    /// <summary>
    /// 录制会话级锁只跳过“明确的 Paused/停滞”。
    /// ActivityRecent 只用于单次 metadata 回填，不能让已进入 Paused 的会话继续被视为活跃歌。
    /// </summary>
    private static bool IsSessionActiveForRecordingLock(SessionCandidate c)
        => c.IsPlaying || c.TimelineActive;

    /// <summary>
    /// Suppresses a log during the 2 s cooldown, and also whenever the reason equals the last
    /// logged one, ignoring case. So "cooldown" logs once until a different reason has been logged:
    /// "cooldown" at 0 s logs, "cooldown" at 5 s does not, "no_audible_hint" at 5 s logs, and
    /// "cooldown" at 8 s logs again.
    /// </summary>
    private void LogAutoFollowMissingRejectThrottled(string reason, DateTime utcNow)
    {
        if (utcNow < _autoFollowMissingRejectLogCooldownUntilUtc)
        {
            return;
        }

        if (string.Equals(_autoFollowMissingLastRejectReason, reason, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _autoFollowMissingLastRejectReason = reason;
        _autoFollowMissingRejectLogCooldownUntilUtc = utcNow.AddMilliseconds(2000);
        // A logging failure must not break the auto-follow decision.
        try
        {
            LogService.Info("[SMTC] LockedMissing auto-follow rejected: " + reason);
        }
        catch { }
    }

    /// <summary>
    /// Returns true only if metadata arrives within 200 ms and IsMetadataComplete accepts it; every
    /// other path logs and returns false. The calling thread blocks for up to 200 ms.
    /// </summary>
    private bool IsCandidateMetadataEligible(GlobalSystemMediaTransportControlsSession session, string context)
    {
        try
        {
            // 使用短超时，避免在选择会话时阻塞过久
            var getPropertiesTask = Task.Run(async () => await session.TryGetMediaPropertiesAsync());
            // On timeout the fetch task keeps running and its result is thrown away.
            if (!getPropertiesTask.Wait(200))  // 200ms 超时
            {
                try
                {
                    LogService.Info($"[SMTC] {context}: metadata check timeout (200ms)");
                }
                catch (Exception) { }
                return false;
            }

            // The task has completed here; a faulted fetch already threw from Wait and lands in
            // the outer catch.
            var props = getPropertiesTask.Result;
            if (!IsMetadataComplete(props))
            {
                var title = "";
                var artist = "";
                // Reading properties is guarded so that a failure here only blanks the logged
                // values.
                try
                {
                    title = props?.Title ?? "";
                    artist = props?.Artist ?? "";
                }
                catch (Exception) { }

                try
                {
                    LogService.Info($"[SMTC] {context}: song identity incomplete (Title='{title}', Artist='{artist}')");
                }
                catch (Exception) { }
                return false;
            }

            return true;
        }
        catch
        {
            try
            {
                LogService.Info($"[SMTC] {context}: metadata check failed");
            }
            catch
            {
            }
            // Any failure counts as ineligible.
            return false;
        }
    }

    /// <summary>
    /// True only when c is the current session, its app id matches the app id recorded at the last
    /// current-session change (ignoring case), and that change is no older than
    /// CurrentSessionUserSwitchBoostWindow.
    /// </summary>
    private bool IsRecentUserSelectedCurrentSession(SessionCandidate c, DateTime utcNow)
    {
        if (!c.IsCurrent)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_lastCurrentSessionChangedAppId))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(c.AppId))
        {
            return false;
        }

        if (!string.Equals(c.AppId, _lastCurrentSessionChangedAppId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // MinValue means no change has been recorded yet.
        if (_lastCurrentSessionChangedUtc == DateTime.MinValue)
        {
            return false;
        }

        var age = utcNow - _lastCurrentSessionChangedUtc;
        // A change time later than utcNow is rejected instead of being treated as recent.
        if (age < TimeSpan.Zero)
        {
            return false;
        }

        return age <= CurrentSessionUserSwitchBoostWindow;
    }

    /// <summary>
    /// Prefers the current session only when the user recently switched to it and a settled audible
    /// hint names the same app.
    /// </summary>
    private bool ShouldPreferCurrentSessionForAudibleHint(
        SessionCandidate? currentCandidate,
        DateTime utcNow)
    {
        if (currentCandidate == null)
        {
            return false;
        }

        if (!IsRecentUserSelectedCurrentSession(currentCandidate, utcNow))
        {
            return false;
        }

        if (!TryGetAudibleHintSnapshot(out var hint, out var hintTimestampUtc) || string.IsNullOrWhiteSpace(hint))
        {
            return false;
        }

        // The hint must be old enough, not fresh: with CandidateStableMs at 1500, a hint set 1000
        // ms ago returns false.
        var hintAge = (utcNow - hintTimestampUtc).TotalMilliseconds;
        if (hintAge < _switchPolicy.CandidateStableMs)
        {
            return false;
        }

        return AppIdMatcher.IsMatch(currentCandidate.AppId, hint);
    }

    /// <summary>
    /// Used to admit candidates that are active or were just chosen by the user.
    /// </summary>
    private bool IsSessionActiveOrRecentUserCurrent(SessionCandidate c, DateTime utcNow)
        => IsSessionActive(c) || IsRecentUserSelectedCurrentSession(c, utcNow);

    private List<SessionCandidate> BuildCandidates(
        IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions,
        string? filter,
        DateTime utcNow)
    {
        // Returns one candidate for each non-null session that passes SourcePredicate, in input
        // order.
        var candidates = new List<SessionCandidate>(sessions.Count);

        foreach (var s in sessions)
        {
            if (s == null) continue;

            var appId = s.SourceAppUserModelId ?? "";
            // Sessions rejected by SourcePredicate are left out entirely, not just scored lower.
            if (SourcePredicate != null && !SourcePredicate(appId)) continue;

            // Force timeline refresh before evaluating activity.
            try
            {
                // Feeds a fresh timeline snapshot before the activity helpers read it; if this
                // fails, the session is still scored on older data.
                var tl = s.GetTimelineProperties();
                ReportTimelineSnapshotNoLock(s, tl.Position, tl.LastUpdatedTime, utcNow);
            }
            catch { }

            GlobalSystemMediaTransportControlsSessionPlaybackStatus status;
            try
            {
                // A null playback info or a throwing call is treated as Closed.
                status = s.GetPlaybackInfo()?.PlaybackStatus
                         ?? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
            }
            catch
            {
                status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
            }

            var isPlaying = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

            // Playing sessions use the active test and others the moving test; both set
            // tlRecentMs.
            var timelineActive = isPlaying
                ? IsTimelineActiveNoLock(s, utcNow, out var tlRecentMs)
                : IsTimelineMovingNoLock(s, utcNow, out tlRecentMs);

            var tlEverMoved = false;
            if (TryGetTimelineSignalNoLock(s, out var sig))
                tlEverMoved = sig.HasEverMoved;

            var isActivityRecent = IsSessionRecentlyActiveNoLock(s, utcNow, out var activityRecentMs);

            // An empty filter or app id never matches, so no candidate gets the +20 in that case.
            var matchesFilter =
                !string.IsNullOrEmpty(filter) &&
                !string.IsNullOrEmpty(appId) &&
                appId.Contains(filter, StringComparison.OrdinalIgnoreCase);

            // Locked by the same session object, or by the same app id, so a new session from the
            // locked app also counts.
            var isLocked =
                _isRecordingSessionLocked &&
                (ReferenceEquals(s, _recordingLockedSession) ||
                 (!string.IsNullOrEmpty(_recordingLockedSourceAppId) &&
                  string.Equals(appId, _recordingLockedSourceAppId, StringComparison.OrdinalIgnoreCase)));

            var isCurrent = ReferenceEquals(s, _currentSession);
            var hintMatch = !string.IsNullOrWhiteSpace(_audibleAppHint) && AppIdMatcher.IsMatch(appId, _audibleAppHint);

            // Worked scores: playing, timeline active, recently active and current gives
            // 100+80+60+10 = 250. A paused session whose moving timeline matches the hint and has
            // moved before gives 80+120+5 = 205. A hint match alone (120) outranks playing alone
            // (100).
            var score = 0;
            if (isPlaying) score += 100;
            if (timelineActive) score += 80;
            if (isPlaying && isActivityRecent) score += 60;
            if (isCurrent) score += 10;
            if (matchesFilter) score += 20;
            if (isLocked) score += 5;
            if (tlEverMoved) score += 5;
            if (hintMatch) score += 120;

            candidates.Add(new SessionCandidate
            {
                Session = s,
                AppId = appId,
                IsCurrent = isCurrent,
                MatchesFilter = matchesFilter,
                IsLocked = isLocked,
                PlaybackStatus = status,
                IsPlaying = isPlaying,
                TimelineActive = timelineActive,
                TimelineRecentMs = tlRecentMs,
                TimelineEverMoved = tlEverMoved,
                ActivityRecent = isActivityRecent,
                ActivityRecentMs = activityRecentMs,
                Score = score
            });
        }

        return candidates;
    }

    /// <summary>
    /// Only active candidates are considered, highest score first; ties go to the smaller
    /// TimelineRecentMs. Returns null when none is active.
    /// </summary>
    private static SessionCandidate? PickBestActiveCandidate(IEnumerable<SessionCandidate> candidates)
    {
        return candidates
            .Where(IsSessionActive)
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.TimelineRecentMs)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same ordering with no activity filter; returns null only for an empty list.
    /// </summary>
    private static SessionCandidate? PickBestCandidate(IEnumerable<SessionCandidate> candidates)
    {
        return candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.TimelineRecentMs)
            .FirstOrDefault();
    }

    private bool TryAutoFollowLockedSession(
        List<SessionCandidate> candidates,
        SessionCandidate lockedCandidate,
        DateTime utcNow,
        out SessionCandidate? newCandidate)
    {
        // newCandidate stays null on every false return.
        newCandidate = null;

        // With the recording lock set, following needs a settled audible hint that names another
        // app and at least one other active candidate matching it. The pool is then narrowed to
        // those candidates.
        if (_isRecordingSessionLocked)
        {
            if (!TryGetAudibleHintSnapshot(out var hint, out var hintTimestampUtc) || string.IsNullOrWhiteSpace(hint))
            {
                return false;
            }

            var hintAge = (utcNow - hintTimestampUtc).TotalMilliseconds;
            if (hintAge < _switchPolicy.CandidateStableMs)
            {
                return false;
            }

            if (AppIdMatcher.IsMatch(lockedCandidate.AppId, hint))
            {
                return false;
            }

            var hintedCandidates = candidates
                .Where(c => !ReferenceEquals(c.Session, lockedCandidate.Session))
                .Where(c => IsSessionActiveOrRecentUserCurrent(c, utcNow))
                .Where(c => AppIdMatcher.IsMatch(c.AppId, hint))
                .ToList();

            if (hintedCandidates.Count == 0)
            {
                return false;
            }

            candidates = hintedCandidates;
        }

        // A successful follow blocks further follows until SwitchCooldownMs has passed.
        if (utcNow < _autoFollowCooldownUntilUtc)
        {
            return false;
        }

        // Any source filter disables this auto-follow entirely.
        var normalizedFilter = NormalizeFilter();
        if (!string.IsNullOrEmpty(normalizedFilter))
        {
            return false;
        }

        var lockedIsPlaying = lockedCandidate.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        var lockedEverMoved = lockedCandidate.TimelineEverMoved;
        var lockedActiveNow = lockedCandidate.TimelineActive;

        var stallMs = lockedIsPlaying
            ? _switchPolicy.LockedStallMsWhenPlaying
            : _switchPolicy.LockedStallMsWhenNotPlaying;

        var stableMs = _switchPolicy.CandidateStableMs;

        // A playing locked session counts as stalled only if its timeline has moved before and is
        // not moving now; a non-playing one always counts.
        var lockedCanStall = lockedIsPlaying
            ? (lockedEverMoved && !lockedActiveNow)
            : true;

        if (!lockedCanStall)
        {
            // A healthy locked session resets all tracking, so a later stall starts its timers
            // again from zero.
            _autoFollowLockedStallSinceUtc = null;
            _autoFollowCandidateSession = null;
            _autoFollowCandidateFirstSeenUtc = null;
            return false;
        }

        // The stall start is kept across calls: first seen stalled at t0, the method returns false
        // until t0 plus stallMs.
        _autoFollowLockedStallSinceUtc ??= utcNow;
        if ((utcNow - _autoFollowLockedStallSinceUtc.Value).TotalMilliseconds < stallMs)
        {
            return false;
        }

        // Candidates are the other sessions that are active or freshly chosen by the user and that
        // also have recent timeline movement or are playing.
        var followCandidates = candidates
            .Where(c => !ReferenceEquals(c.Session, lockedCandidate.Session))
            .Where(c => IsSessionActiveOrRecentUserCurrent(c, utcNow))
            // 只接受同时与 timeline 真实活跃或正在播放的候选；
            // 否则切换会话时 ContinuousReporting 会指向一个 Timeline 未推进的会话，导致重复 SmtcGap。
            .Where(c => c.TimelineRecentMs <= _switchPolicy.TimelineActiveGraceMs || c.IsPlaying)
            .ToList();

        if (followCandidates.Count == 0)
        {
            return false;
        }

        var best = PickBestActiveCandidate(followCandidates);
        if (best == null)
        {
            return false;
        }

        // A new best restarts the stability clock; the same session must win on calls at least
        // stableMs apart.
        if (!ReferenceEquals(_autoFollowCandidateSession, best.Session))
        {
            _autoFollowCandidateSession = best.Session;
            _autoFollowCandidateFirstSeenUtc = utcNow;
            return false;
        }

        if (_autoFollowCandidateFirstSeenUtc == null)
        {
            _autoFollowCandidateFirstSeenUtc = utcNow;
            return false;
        }

        if ((utcNow - _autoFollowCandidateFirstSeenUtc.Value).TotalMilliseconds < stableMs)
        {
            return false;
        }

        // Checked last because it blocks for up to 200 ms.
        if (!IsCandidateMetadataEligible(best.Session, $"LockedStallAutoFollow '{lockedCandidate.AppId}' -> '{best.AppId}'"))
        {
            return false;
        }

        // Success starts the cooldown and clears stall and candidate tracking, including fields
        // shared with the locked-missing path.
        newCandidate = best;
        _autoFollowCooldownUntilUtc = utcNow.AddMilliseconds(_switchPolicy.SwitchCooldownMs);
        _autoFollowLockedStallSinceUtc = null;
        _autoFollowCandidateSession = null;
        _autoFollowCandidateFirstSeenUtc = null;
        return true;
    }

    private bool TryAutoFollowWhenLockedMissing(
        List<SessionCandidate> candidates,
        DateTime utcNow,
        out SessionCandidate? newCandidate)
    {
        newCandidate = null;

        // Unlike the locked path, every rejection here goes through the throttled logger.
        if (utcNow < _autoFollowCooldownUntilUtc)
        {
            LogAutoFollowMissingRejectThrottled("cooldown", utcNow);
            return false;
        }

        var filter = NormalizeFilter();
        // A filter does not block this path; the evidence candidate must match it through
        // AppIdMatcher.
        var hasFilter = !string.IsNullOrEmpty(filter);

        // 收集强证据路径
        var hasEvidence = false;
        SessionCandidate? evidenceCandidate = null;

        // 路径 1：稳定音频提示命中候选
        if (TryGetAudibleHintSnapshot(out var hint, out var hintTimestampUtc) && !string.IsNullOrWhiteSpace(hint))
        {
            var hintAge = (utcNow - hintTimestampUtc).TotalMilliseconds;
            if (hintAge >= _switchPolicy.CandidateStableMs)
            {
                // Takes the first hint match in list order, not the highest-scoring one.
                evidenceCandidate = candidates.FirstOrDefault(c =>
                    AppIdMatcher.IsMatch(c.AppId, hint) && IsSessionActive(c));

                if (evidenceCandidate != null)
                {
                    if (!hasFilter || AppIdMatcher.IsMatch(evidenceCandidate.AppId, filter))
                    {
                        hasEvidence = true;
                    }
                    else
                    {
                        LogAutoFollowMissingRejectThrottled($"filter_mismatch (filter='{filter}', hint='{hint}', candidate='{evidenceCandidate.AppId}')", utcNow);
                    }
                }
                else
                {
                    LogAutoFollowMissingRejectThrottled($"no_candidate_matches_hint (hint='{hint}')", utcNow);
                }
            }
            else
            {
                // The label "stableMs" actually carries the hint's current age.
                LogAutoFollowMissingRejectThrottled($"hint_not_stable (stableMs={hintAge:F0}, requiredMs={_switchPolicy.CandidateStableMs})", utcNow);
            }
        }
        else
        {
            LogAutoFollowMissingRejectThrottled("no_audible_hint", utcNow);
        }

        // 路径 2：用户刚切过栏且该会话当前有 timeline/play 活动
        if (!hasEvidence)
        {
            // Fallback evidence: a candidate the user just selected that is also active.
            var userCurrentCandidate = candidates.FirstOrDefault(c => IsRecentUserSelectedCurrentSession(c, utcNow) && IsSessionActive(c));
            if (userCurrentCandidate != null)
            {
                if (!hasFilter || AppIdMatcher.IsMatch(userCurrentCandidate.AppId, filter))
                {
                    hasEvidence = true;
                    evidenceCandidate = userCurrentCandidate;
                }
                else
                {
                    LogAutoFollowMissingRejectThrottled($"filter_mismatch_user_current (filter='{filter}', current='{userCurrentCandidate.AppId}')", utcNow);
                }
            }
        }

        if (!hasEvidence)
        {
            LogAutoFollowMissingRejectThrottled("no_strong_evidence", utcNow);
            return false;
        }

        // hasEvidence is set only together with a candidate, so this is non-null.
        var candidate = evidenceCandidate!;
        // Same stability rule as the locked path, sharing the same tracking fields.
        if (!ReferenceEquals(_autoFollowCandidateSession, candidate.Session))
        {
            _autoFollowCandidateSession = candidate.Session;
            _autoFollowCandidateFirstSeenUtc = utcNow;
            return false;
        }

        _autoFollowCandidateFirstSeenUtc ??= utcNow;
        if ((utcNow - _autoFollowCandidateFirstSeenUtc.Value).TotalMilliseconds < _switchPolicy.CandidateStableMs)
        {
            return false;
        }

        // Failing this logs twice, once inside the check and once as "metadata_incomplete".
        if (!IsCandidateMetadataEligible(candidate.Session, $"LockedMissingAutoFollow -> '{candidate.AppId}'"))
        {
            LogAutoFollowMissingRejectThrottled("metadata_incomplete", utcNow);
            return false;
        }

        // Leaves _autoFollowLockedStallSinceUtc untouched, unlike the locked path.
        newCandidate = candidate;
        _autoFollowCooldownUntilUtc = utcNow.AddMilliseconds(_switchPolicy.SwitchCooldownMs);
        _autoFollowCandidateSession = null;
        _autoFollowCandidateFirstSeenUtc = null;
        return true;
    }

    /// <summary>
    /// SMTC 会话列表改变 - 重新选择最佳会话
    /// </summary>
    private void OnSessionsChanged(
        GlobalSystemMediaTransportControlsSessionManager sender,
        SessionsChangedEventArgs args)
    {
        if (_disposed) return;

        try
        {
            // Every list change re-runs full selection; exceptions are logged instead of escaping
            // into the WinRT event source.
            LogService.Info("[SMTC] Sessions list changed, re-selecting EffectiveSession...");
            // Re-evaluate targets just in case new PID match appeared
            SelectEffectiveSession();
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] Error in sessions change handler", ex);
        }
    }

    // ----会话过滤策略----

    /// <summary>
    /// 范化Filter: "all"或"" -> 空字符串（不筛选），其他值直接使用
    /// </summary>
    private string NormalizeFilter()
    {
        // Missing settings give "". Values are trimmed, so " All " also gives "", while other
        // values keep their case.
        var filter = _appSettings?.SmtcSourceFilter?.Trim() ?? "";

        if (filter.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            return ""; // all模式不筛选
        }

        return filter;
    }

    public void RefreshEffectiveSession()
    {
        // Public entry that does the same selection without the log line; does nothing after
        // dispose.
        if (_disposed) return;
        try
        {
            SelectEffectiveSession();
        }
        catch (Exception ex)
        {
            LogService.Error("[SMTC] RefreshEffectiveSession failed", ex);
        }
    }
}
