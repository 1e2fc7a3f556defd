/*
 * Holds the state of the SMTC monitor: the selected (effective) session, the pin and
 * switch-candidate data, per-session timeline and activity tracking, a recording lock that holds
 * one source app id during recording, and caches of the last track and artwork. The per-session
 * maps change under _sessionSelectionLock through the public Report and Mark methods; the NoLock
 * helpers expect the caller to hold that lock already. LockEffectiveSession,
 * UnlockEffectiveSession, AutoReleaseRecordingSessionLock and TryApplyRecordingLockRebind set or
 * reset the recording-lock fields as one group. Dispose sets _disposed first, so the entry points
 * that check it return early, and then detaches events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.Media.Control;
using Windows.Media;
using Windows.Storage.Streams;

namespace PrivoTra
{
    public partial class SmtcMonitor
    {
        /// <summary>
        /// A position gain counts as playback only if it is more than 120 ms and less than 3 s
        /// since the previous snapshot. Larger jumps are not counted as movement.
        /// </summary>
        private const int TimelineMoveDeltaMs = 120;
        private const int TimelineMoveMaxSeconds = 3;

        private readonly AppSettings? _appSettings;
        /// <summary>
        /// Fixed to DefaultStable by the constructor; it supplies the grace windows and stability
        /// times used below.
        /// </summary>
        private readonly SmtcSwitchPolicy _switchPolicy;
        private GlobalSystemMediaTransportControlsSessionManager? _sessionManager;
        private GlobalSystemMediaTransportControlsSession? _currentSession;
        private string? _lastCurrentSessionChangedAppId;
        /// <summary>
        /// Both per-session maps use SessionRefComparer. Keys for sessions that have gone away are
        /// removed only when the Prune methods receive the current session list.
        /// </summary>
        private readonly Dictionary<GlobalSystemMediaTransportControlsSession, TimelineSignal> _timelineSignals = new Dictionary<GlobalSystemMediaTransportControlsSession, TimelineSignal>(new SessionRefComparer());
        private readonly Dictionary<GlobalSystemMediaTransportControlsSession, DateTime> _sessionActivityUtc = new Dictionary<GlobalSystemMediaTransportControlsSession, DateTime>(new SessionRefComparer());
        private DateTime _lastCurrentSessionChangedUtc = DateTime.MinValue;

        /// <summary>
        /// Guards the selection state, the timeline and activity maps, the audible hint and the
        /// rebind updates made by TryApplyRecordingLockRebind.
        /// </summary>
        private readonly object _sessionSelectionLock = new object();
        /// <summary>
        /// The session whose media is reported; HasActiveSession, EffectiveSourceAppId and
        /// IsEffectiveSessionActive all read it.
        /// </summary>
        private GlobalSystemMediaTransportControlsSession? _effectiveSession;
        private bool _isPinned;
        private GlobalSystemMediaTransportControlsSession? _effectiveSwitchCandidateSession;
        private DateTime? _effectiveSwitchCandidateFirstSeenUtc;
        private DateTime _effectiveLastSwitchedUtc = DateTime.MinValue;
        private DateTime _effectiveSwitchCooldownUntilUtc = DateTime.MinValue;

        // 录音锁定状态
        private bool _isRecordingSessionLocked;

        /// <summary>
        /// 可靠的「当前在响」提示：来自后台 loopback 的会话进程名（如 spotify / msedge）。
        /// 这不是断言“当前输出一定来自这个进程”，但在混音场景下比依赖 SMTC current 更稳。
        /// </summary>
        private string? _audibleAppHint;
        /// <summary>
        /// Changes only when the hint value changes. LockEffectiveSession uses its age to decide
        /// whether the hint has been stable long enough to block a lock.
        /// </summary>
        private DateTime _audibleAppHintLastChangedUtc = DateTime.MinValue;
        /// <summary>
        /// Recording-lock fields. Every lock, unlock, auto-release and rebind path resets them
        /// together.
        /// </summary>
        private string? _recordingLockedSourceAppId;
        private GlobalSystemMediaTransportControlsSession? _recordingLockedSession;
        /// <summary>
        /// Set when the locked session is first found missing. Every lock reset and every rebind
        /// clears it.
        /// </summary>
        private DateTime? _recordingLockedSessionMissingSinceUtc;
        private bool _recordingLockedSessionMissingGraceLogged;
        /// <summary>
        /// TryApplyRecordingLockRebind sets this back to false, so one more controlled rebind may
        /// follow.
        /// </summary>
        private bool _recordingLockRebindUsed;
        private bool _recordingLockRebindProbeRunning;
        private string? _recordingLockRebindCandidateKey;
        private DateTime? _recordingLockRebindCandidateFirstSeenUtc;

        // 状态缓存
        private string _lastTrackTitle = "";
        private string _lastTrackIdentifier = "";
        private DateTime _lastEmptyTitlePulseTime = DateTime.MinValue;
        // 最近一次推送的新歌信息（切歌时更新）
        private MediaInfo? _lastSentInfo;
        /// <summary>
        /// Starts as Closed, so until a status is stored, IsEffectiveSessionActive has only the
        /// timeline to go on.
        /// </summary>
        private GlobalSystemMediaTransportControlsSessionPlaybackStatus _lastPlaybackStatus = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed;
        // 浏览器诊断快照节流（避免每次变更都触发 TaskManager）
        private DateTime _lastBrowserDiagSnapshotTime = DateTime.MinValue;
        private string _lastCoverAlbum = "";
        private string _lastCoverAlbumArtist = "";
        private readonly ArtworkRequestGate _coverRequests = new();

        private bool _disposed;

        // 封面缓存字节（用于作为歌曲本地嵌入式封面）
        private byte[]? _lastCoverBytes;
        private int _visibleSessionCount;

        /// <summary>
        /// 自动跟随时锁定会话考核阶段记录的观察信息（用于会话锁定/丢失等日志）。
        /// </summary>
        private DateTime? _autoFollowLockedStallSinceUtc;

        private GlobalSystemMediaTransportControlsSession? _autoFollowCandidateSession;
        private DateTime? _autoFollowCandidateFirstSeenUtc;
        private DateTime _autoFollowCooldownUntilUtc = DateTime.MinValue;
        private DateTime _autoFollowMissingRejectLogCooldownUntilUtc = DateTime.MinValue;
        private string _autoFollowMissingLastRejectReason = "";

        /// <summary>
        /// Settings may be null, and the switch policy is not taken from them.
        /// </summary>
        public SmtcMonitor(AppSettings? appSettings = null)
        {
            _appSettings = appSettings;
            _switchPolicy = SmtcSwitchPolicy.DefaultStable;
        }

        /// <summary>
        /// 会话来源过滤（返回 false 的 SourceAppUserModelId 不被采用）
        /// </summary>
        public Func<string, bool>? SourcePredicate { get; set; }

        /// <summary>
        /// Drops timeline entries for sessions that are not in the given list; the caller must hold
        /// _sessionSelectionLock. Stale keys are collected first because a Dictionary cannot be
        /// modified while its keys are being enumerated.
        /// </summary>
        void PruneTimelineSignalsNoLock(IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions)
        {
            if (_timelineSignals.Count == 0)
            {
                return;
            }

            var sessionSet = new HashSet<GlobalSystemMediaTransportControlsSession>(sessions, new SessionRefComparer());
            var remove = new List<GlobalSystemMediaTransportControlsSession>();
            foreach (var s in _timelineSignals.Keys)
            {
                if (!sessionSet.Contains(s))
                {
                    remove.Add(s);
                }
            }

            if (remove.Count == 0)
            {
                return;
            }

            foreach (var s in remove)
            {
                _timelineSignals.Remove(s);
            }
        }

        /// <summary>
        /// Same pruning for the activity map; an empty map, or one with no stale keys, is left
        /// untouched.
        /// </summary>
        void PruneSessionActivityNoLock(IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions)
        {
            if (_sessionActivityUtc.Count == 0)
            {
                return;
            }

            var sessionSet = new HashSet<GlobalSystemMediaTransportControlsSession>(sessions, new SessionRefComparer());
            var remove = new List<GlobalSystemMediaTransportControlsSession>();
            foreach (var s in _sessionActivityUtc.Keys)
            {
                if (!sessionSet.Contains(s))
                {
                    remove.Add(s);
                }
            }

            if (remove.Count == 0)
            {
                return;
            }

            foreach (var s in remove)
            {
                _sessionActivityUtc.Remove(s);
            }
        }

        /// <summary>
        /// _disposed is checked both before and after taking the lock, so a call that races with
        /// Dispose returns without touching state.
        /// </summary>
        public void ReportTimelineSnapshot(
            GlobalSystemMediaTransportControlsSession? session,
            TimeSpan position,
            DateTimeOffset updatedAt,
            DateTime utcNow)
        {
            if (_disposed)
            {
                return;
            }

            if (session is null)
            {
                return;
            }

            lock (_sessionSelectionLock)
            {
                if (_disposed)
                {
                    return;
                }
                ReportTimelineSnapshotNoLock(session, position, updatedAt, utcNow);
            }
        }

        void ReportTimelineSnapshotNoLock(
            GlobalSystemMediaTransportControlsSession session,
            TimeSpan position,
            DateTimeOffset updatedAt,
            DateTime utcNow)
        {
            // The first snapshot for a session only records a baseline; movement can be inferred
            // only from a second snapshot.
            if (!_timelineSignals.TryGetValue(session, out var signal))
            {
                signal = new TimelineSignal
                {
                    LastPosition = position,
                    LastUpdated = updatedAt,
                    LastSeenUtc = utcNow,
                    LastMoveUtc = DateTime.MinValue,
                    HasEverMoved = false
                };
                _timelineSignals[session] = signal;
                return;
            }

            bool movedReasonable = false;
            // Example: the last position was 10.0 s and the new one is 10.5 s. The 500 ms delta
            // lies between 120 ms and 3 s, so it counts. At 10.05 s (50 ms) or 20 s (10 s),
            // position alone would not count.
            var deltaFromLast = position - signal.LastPosition;

            // 条件 A: Position 正向增加，且增量合理(<3秒) -> "播放在前进"
            if (deltaFromLast > TimeSpan.FromMilliseconds(TimelineMoveDeltaMs) &&
                deltaFromLast < TimeSpan.FromSeconds(TimelineMoveMaxSeconds))
            {
                movedReasonable = true;
            }

            // 条件 B: LastUpdated 更新了（toast 明确推送了时间戳）
            if (updatedAt != default && updatedAt != signal.LastUpdated)
            {
                movedReasonable = true;
            }

            // Movement sets HasEverMoved permanently and refreshes both the signal's move time and
            // the session's activity time.
            if (movedReasonable)
            {
                signal.HasEverMoved = true;
                signal.LastMoveUtc = utcNow;
                _sessionActivityUtc[session] = utcNow;
            }

            // Position and seen time are updated on every snapshot, so the next delta is measured
            // from this one. A default updatedAt keeps the previous timestamp, so condition B
            // still compares against the last real value.
            signal.LastPosition = position;
            if (updatedAt != default)
            {
                signal.LastUpdated = updatedAt;
            }
            signal.LastSeenUtc = utcNow;
        }

        void MarkSessionActivityNoLock(GlobalSystemMediaTransportControlsSession session, DateTime utcNow)
        {
            _sessionActivityUtc[session] = utcNow;
        }

        /// <summary>
        /// recentMs stays MaxValue when the session has no activity record. Otherwise it is the age
        /// in ms, and the session counts as recent while that age is within SessionActivityGraceMs.
        /// </summary>
        bool IsSessionRecentlyActiveNoLock(GlobalSystemMediaTransportControlsSession session, DateTime utcNow, out double recentMs)
        {
            recentMs = double.MaxValue;
            if (!_sessionActivityUtc.TryGetValue(session, out var lastActivity))
            {
                return false;
            }
            recentMs = (utcNow - lastActivity).TotalMilliseconds;
            return recentMs <= _switchPolicy.SessionActivityGraceMs;
        }

        bool TryGetTimelineSignalNoLock(
            GlobalSystemMediaTransportControlsSession session,
            out TimelineSignal signal)
        {
            if (_timelineSignals.TryGetValue(session, out var s) && s != null)
            {
                signal = s;
                return true;
            }
            signal = null!;
            return false;
        }

        /// <summary>
        /// A session is active once it has moved at least once and either its last observed move or
        /// its reported LastUpdated is within TimelineActiveGraceMs. Math.Abs lets a LastUpdated
        /// slightly ahead of now still count. Example: move 5000 ms ago, LastUpdated 800 ms ago
        /// gives recentMs 800.
        /// </summary>
        bool IsTimelineActiveNoLock(
            GlobalSystemMediaTransportControlsSession session,
            DateTime utcNow,
            out double recentMs)
        {
            recentMs = double.MaxValue;
            if (!TryGetTimelineSignalNoLock(session, out var sig))
            {
                return false;
            }
            if (!sig.HasEverMoved)
            {
                return false;
            }

            double msSinceMove = (utcNow - sig.LastMoveUtc).TotalMilliseconds;
            double msSinceUpdate = sig.LastUpdated != default
                ? Math.Abs((utcNow - sig.LastUpdated.UtcDateTime).TotalMilliseconds)
                : double.MaxValue;

            recentMs = Math.Min(msSinceMove, msSinceUpdate);
            return recentMs <= _switchPolicy.TimelineActiveGraceMs;
        }
        /// <summary>
        /// Unlike IsTimelineActiveNoLock, only the locally observed move time counts here, so a
        /// fresh LastUpdated alone does not make the session moving.
        /// </summary>
        bool IsTimelineMovingNoLock(
            GlobalSystemMediaTransportControlsSession session,
            DateTime utcNow,
            out double recentMs)
        {
            recentMs = double.MaxValue;
            if (!TryGetTimelineSignalNoLock(session, out var sig))
            {
                return false;
            }
            if (!sig.HasEverMoved)
            {
                return false;
            }
            var msSinceMove = (utcNow - sig.LastMoveUtc).TotalMilliseconds;
            recentMs = msSinceMove;
            return msSinceMove <= _switchPolicy.TimelineActiveGraceMs;
        }

        /// <summary>
        /// Records activity without a timeline snapshot, with the same disposal and lock handling
        /// as ReportTimelineSnapshot.
        /// </summary>
        public void MarkSessionActivity(
            GlobalSystemMediaTransportControlsSession? session,
            DateTime utcNow)
        {
            if (_disposed)
            {
                return;
            }

            if (session is null)
            {
                return;
            }

            lock (_sessionSelectionLock)
            {
                if (_disposed)
                {
                    return;
                }
                MarkSessionActivityNoLock(session, utcNow);
            }
        }

        /// <summary>
        /// If either side has both title and artist blank, the result is false, so two unknown
        /// tracks never match. Otherwise the trimmed title and the trimmed artist must both be
        /// equal, ignoring case; for example ' Song ' by 'A' equals 'song' by 'a'.
        /// </summary>
        static bool IsSameTrackIdentity(string? leftTitle, string? leftArtist, string? rightTitle, string? rightArtist)
        {
            var lt = (leftTitle ?? "").Trim();
            var la = (leftArtist ?? "").Trim();
            var rt = (rightTitle ?? "").Trim();
            var ra = (rightArtist ?? "").Trim();

            if (string.IsNullOrWhiteSpace(lt) && string.IsNullOrWhiteSpace(la))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(rt) && string.IsNullOrWhiteSpace(ra))
            {
                return false;
            }

            return string.Equals(lt, rt, StringComparison.OrdinalIgnoreCase)
                && string.Equals(la, ra, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both the album and the album artist must match under ArtistMetadata.AreSameIdentity.
        /// </summary>
        static bool IsSameAlbumArtwork(string? previousAlbum, string? previousArtist, string? album, string? albumArtist)
        {
            return ArtistMetadata.AreSameIdentity(previousAlbum, album)
                && ArtistMetadata.AreSameIdentity(previousArtist, albumArtist);
        }

        /// <summary>
        /// 媒体信息变更事件，推送给前端
        /// </summary>
        public event EventHandler<MediaChangedEventArgs>? MediaChanged;

        /// <summary>
        /// 播放状态变更事件（例如由 SMTC 推送 playing=true/false）
        /// </summary>
        public event EventHandler<GlobalSystemMediaTransportControlsSessionPlaybackStatus>? PlaybackStatusChanged;

        /// <summary>
        /// 当前播放状态
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus => _lastPlaybackStatus;

        /// <summary>
        /// 是否有可用的 SMTC 会话（用于 Toast 播放状态兜底）
        /// </summary>
        public bool HasActiveSession => _effectiveSession is not null;
        
        /// <summary>
        /// SMTC 是否已被 CurrentSessionChanged 事件确认可用。
        /// 一旦为 true，应该信任 SMTC 作为唯一状态源。
        /// </summary>
        public bool SmtcConfirmed { get; private set; }

        /// <summary>
        /// 🚨 重置 SMTC 确认状态（用于 virgin state，如其他应用所有者突然播放媒体）
        /// </summary>
        public void ResetConfirmation()
        {
            SmtcConfirmed = false;
            LogService.Info("[SMTC] Confirmation reset (virgin state)");
        }

        /// <summary>
        /// 锁定当前选定的会话（录音期间）。
        /// </summary>
        public void LockEffectiveSession()
        {
            // Any exception is swallowed and the lock fields keep the values set so far, so a
            // failed lock never reaches the caller.
            try
            {
                var selectedSource = _effectiveSession?.SourceAppUserModelId;
                // Nothing is locked unless the effective session has a source app id.
                if (string.IsNullOrEmpty(selectedSource)) return;

                if (TryGetAudibleHintSnapshot(out var hint, out var hintChangedUtc) &&
                    !string.IsNullOrWhiteSpace(hint))
                {
                    // The hint can block the lock only after it has been unchanged for at least
                    // CandidateStableMs and does not match the effective app id. For example, if
                    // CandidateStableMs were 1000, a mismatching hint that changed 200 ms ago
                    // would be ignored and the lock would go ahead.
                    var hintAgeMs = (DateTime.UtcNow - hintChangedUtc).TotalMilliseconds;
                    if (hintAgeMs >= _switchPolicy.CandidateStableMs && !AppIdMatcher.IsMatch(selectedSource, hint))
                    {
                        LogService.Info($"[SMTC] Recording session lock skipped (audible hint mismatch). Effective='{selectedSource}', Hint='{hint}'");
                        return;
                    }
                }

                var nowUtcForLock = DateTime.UtcNow;
                // Either a Playing status or a timeline that moved recently is enough; a paused
                // session whose timeline has gone stale is not locked.
                bool isPlayingLikeForLock =
                    _lastPlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ||
                    IsEffectiveSessionActive(nowUtcForLock);
                if (!isPlayingLikeForLock)
                {
                    LogService.Info($"[SMTC] Recording session lock skipped (not PlayingLike). Status='{_lastPlaybackStatus}', Source='{selectedSource}'");
                    return;
                }

                // All missing-session and rebind bookkeeping starts fresh for the new lock.
                _isRecordingSessionLocked = true;
                _recordingLockedSourceAppId = selectedSource;
                _recordingLockedSession = _effectiveSession;
                _recordingLockedSessionMissingSinceUtc = null;
                _recordingLockedSessionMissingGraceLogged = false;
                _recordingLockRebindUsed = false;
                _recordingLockRebindProbeRunning = false;
                _recordingLockRebindCandidateKey = null;
                _recordingLockRebindCandidateFirstSeenUtc = null;
                LogService.Info($"[SMTC] Recording session locked: '{selectedSource}'");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 解开录音锁定（不影响已选会话）
        /// </summary>
        public void UnlockEffectiveSession()
        {
            // Only the lock fields are cleared; _effectiveSession and the pin stay as they are.
            _isRecordingSessionLocked = false;
            _recordingLockedSourceAppId = null;
            _recordingLockedSession = null;
            _recordingLockedSessionMissingSinceUtc = null;
            _recordingLockedSessionMissingGraceLogged = false;
            _recordingLockRebindUsed = false;
            _recordingLockRebindProbeRunning = false;
            _recordingLockRebindCandidateKey = null;
            _recordingLockRebindCandidateFirstSeenUtc = null;
            LogService.Info("[SMTC] Recording session unlocked");
        }

        /// <summary>
        /// The same reset as UnlockEffectiveSession, logged with the reason passed by the caller.
        /// </summary>
        private void AutoReleaseRecordingSessionLock(string reason)
        {
            _isRecordingSessionLocked = false;
            _recordingLockedSourceAppId = null;
            _recordingLockedSession = null;
            _recordingLockedSessionMissingSinceUtc = null;
            _recordingLockedSessionMissingGraceLogged = false;
            _recordingLockRebindUsed = false;
            _recordingLockRebindProbeRunning = false;
            _recordingLockRebindCandidateKey = null;
            _recordingLockRebindCandidateFirstSeenUtc = null;
            LogService.Info($"[SMTC] Recording session lock auto-released. Reason='{reason}'");
        }

        /// <summary>
        /// 是否已被固定
        /// </summary>
        public bool IsPinned => _isPinned;

        public bool IsRecordingSessionLocked => _isRecordingSessionLocked;

        public string? RecordingLockedSourceAppId => _recordingLockedSourceAppId;

        public GlobalSystemMediaTransportControlsSession? RecordingLockedSession => _recordingLockedSession;

        public string? EffectiveSourceAppId => _effectiveSession?.SourceAppUserModelId;

        /// <summary>
        /// Compares references, not values through SessionRefComparer.
        /// </summary>
        internal bool IsEffectiveSession(object session) =>
            ReferenceEquals(_effectiveSession, session);

        /// <summary>
        /// 有效会话是否活跃：Playing，或时间轴在宽限期内仍在推进（与候选评估的 IsSessionActive 同一规则）。
        /// </summary>
        public bool IsEffectiveSessionActive(DateTime utcNow)
        {
            // The field is read once into a local, so it cannot change between the null check and
            // the timeline lookup.
            var session = _effectiveSession;
            if (_disposed || session is null)
            {
                return false;
            }

            // Uses the last status stored by the monitor; the session itself is not queried.
            if (_lastPlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
            {
                return true;
            }

            // 不取 _sessionSelectionLock：调用方常持有自己的锁，而选会话时会在该锁内触发 MediaChanged（避免死锁）。
            try
            {
                return IsTimelineMovingNoLock(session, utcNow, out _);
            }
            catch
            {
                return false;
            }
        }

        public int VisibleSessionCount => _visibleSessionCount;

        public SmtcSwitchPolicy SwitchPolicy => _switchPolicy;

        /// <summary>
        /// Whitespace becomes null. The change time moves only when the trimmed hint differs,
        /// ignoring case, so a repeated identical hint keeps its age.
        /// </summary>
        public void SetAudibleAppHint(string? appHint)
        {
            if (_disposed)
            {
                return;
            }

            lock (_sessionSelectionLock)
            {
                var trimmed = string.IsNullOrWhiteSpace(appHint) ? null : appHint.Trim();
                if (!string.Equals(_audibleAppHint, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    _audibleAppHint = trimmed;
                    _audibleAppHintLastChangedUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Returns false only after disposal. Otherwise both values are copied under the lock, and
        /// the hint itself may be null.
        /// </summary>
        bool TryGetAudibleHintSnapshot(out string? hint, out DateTime lastChangedUtc)
        {
            hint = null;
            lastChangedUtc = DateTime.MinValue;

            if (_disposed)
            {
                return false;
            }

            lock (_sessionSelectionLock)
            {
                hint = _audibleAppHint;
                lastChangedUtc = _audibleAppHintLastChangedUtc;
                return true;
            }
        }

        /// <summary>
        /// 手动获取当前会话
        /// </summary>
        public Task<GlobalSystemMediaTransportControlsSession?> GetCurrentSessionAsync()
        {
            // SourcePredicate is applied on read, so an effective session from an app the
            // predicate rejects is reported as no session.
            var effective = _effectiveSession;
            if (effective is not null && SourcePredicate is not null && !SourcePredicate(effective.SourceAppUserModelId ?? ""))
            {
                return Task.FromResult<GlobalSystemMediaTransportControlsSession?>(null);
            }

            return Task.FromResult<GlobalSystemMediaTransportControlsSession?>(effective);
        }

        /// <summary>
        /// 获取当前所有 SMTC 会话的快照（失败时返回空列表）
        /// </summary>
        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessionsSnapshot()
        {
            if (_disposed)
            {
                return Array.Empty<GlobalSystemMediaTransportControlsSession>();
            }

            try
            {
                // A missing session manager and a GetSessions call that throws both yield an empty
                // list.
                var sessions = _sessionManager?.GetSessions();
                if (sessions is null)
                {
                    return Array.Empty<GlobalSystemMediaTransportControlsSession>();
                }
                return sessions;
            }
            catch
            {
                return Array.Empty<GlobalSystemMediaTransportControlsSession>();
            }
        }

        /// <summary>
        /// 锁定会话录音时重绑定到新的 SMTC 会话引用，避免 SessionsChanged 重建导致
        /// _recordingLockedSession 变成旧引用（虽然值等价，但仍需要可控的重绑）。
        /// </summary>
        public bool TryApplyRecordingLockRebind(string newSourceAppId)
        {
            if (_disposed)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(newSourceAppId))
            {
                return false;
            }

            // 只允许在允许的白名单/过滤范围内重绑（避免被杂音 source 误导）。
            if (SourcePredicate != null && !SourcePredicate(newSourceAppId))
            {
                return false;
            }

            // The change is detected under the lock but acted on after it is released, so
            // RefreshEffectiveSession runs outside _sessionSelectionLock.
            bool sourceChanged = false;
            lock (_sessionSelectionLock)
            {
                // Outside an active recording lock the rebind is refused and nothing changes.
                if (!_isRecordingSessionLocked)
                {
                    return false;
                }

                // Example: with 'AppA' locked, a call with 'appa' is not a source change. The
                // session reference is still rebound and the counters are reset, but the method
                // returns false.
                if (!string.Equals(_recordingLockedSourceAppId, newSourceAppId, StringComparison.OrdinalIgnoreCase))
                {
                    _recordingLockedSourceAppId = newSourceAppId;
                    sourceChanged = true;
                }

                try
                {
                    var sessions = _sessionManager?.GetSessions();
                    if (sessions is not null)
                    {
                        // The first session whose app id matches is taken. If none matches, the
                        // previous session reference stays while the locked id may already have
                        // changed.
                        foreach (var s in sessions)
                        {
                            if (s?.SourceAppUserModelId != null &&
                                s.SourceAppUserModelId.Equals(newSourceAppId, StringComparison.OrdinalIgnoreCase))
                            {
                                _recordingLockedSession = s;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                // 恢复验证窗口由调用方统一控制；这里只做状态重置。
                _recordingLockedSessionMissingSinceUtc = null;
                _recordingLockedSessionMissingGraceLogged = false;

                // 允许再触发一次受控重绑机会。
                _recordingLockRebindUsed = false;
                _recordingLockRebindCandidateKey = null;
                _recordingLockRebindCandidateFirstSeenUtc = null;
            }

            if (sourceChanged)
            {
                try
                {
                    // A failed refresh is only logged; the rebind stays applied and true is still
                    // returned.
                    RefreshEffectiveSession();
                }
                catch (Exception ex)
                {
                    LogService.Warning("[SMTC] Failed to refresh effective session", ex);
                }
            }

            // True only when the locked app id actually changed.
            return sourceChanged;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                LogService.Info("[SMTC] Disposing...");
                // Set before the teardown, so entry points that check _disposed stop early from
                // here on.
                _disposed = true;

                // 取消订阅事件
                try
                {
                    // Session events and manager events are detached in separate try blocks, so a
                    // failure in one still lets the other run.
                    DetachFromSession(_effectiveSession);
                    _effectiveSession = null;
                    _currentSession = null;
                }
                catch (Exception ex)
                {
                    LogService.Error("[SMTC] Error detaching session events", ex);
                }

                try
                {
                    if (_sessionManager is not null)
                    {
                        _sessionManager.CurrentSessionChanged -= OnCurrentSessionChanged;
                        _sessionManager.SessionsChanged -= OnSessionsChanged;
                        _sessionManager = null;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[SMTC] Error detaching manager events", ex);
                }

                // Drops all current subscribers of both events.
                MediaChanged = null;
                PlaybackStatusChanged = null;

                LogService.Info("[SMTC] Disposed successfully");
            }
            catch (Exception ex)
            {
                LogService.Error("[SMTC] Error during disposal", ex);
            }
        }

        const int HResultStgMediumFull = unchecked((int)0x80030070);

        async System.Threading.Tasks.Task<byte[]?> ReadThumbnailBytesWithDispatcherAsync(
            IRandomAccessStreamReference thumbnail)
        {
            // With no WPF application, or when already on its UI thread, the read runs directly.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                return await ReadThumbnailBytesCoreAsync(thumbnail);
            }

            // WinRT thumbnail streaming can marshal back to WPF UI thread continuations.
            // Background work must not wait indefinitely for that thread, or a blocking
            // WPF dispatcher call can deadlock with the thumbnail continuation.
            return await await dispatcher.InvokeAsync(async () =>
                await ReadThumbnailBytesCoreAsync(thumbnail));
        }

        /// <summary>
        /// Reads the whole thumbnail stream into one array; a stream of size zero yields null.
        /// </summary>
        static async System.Threading.Tasks.Task<byte[]?> ReadThumbnailBytesCoreAsync(
            IRandomAccessStreamReference thumbnail)
        {
            using var stream = await thumbnail.OpenReadAsync().AsTask().ConfigureAwait(false);
            var size = (int)stream.Size;
            if (size <= 0)
            {
                return null;
            }

            // Reading starts at offset 0, and LoadAsync buffers exactly size bytes before
            // ReadBytes fills the array.
            var inputStream = stream.GetInputStreamAt(0);
            using var reader = new DataReader(inputStream);
            await reader.LoadAsync((uint)size).AsTask().ConfigureAwait(false);
            var bytes = new byte[size];
            reader.ReadBytes(bytes);
            return bytes;
        }
    }
}
