/*
 * Serializes cut requests from the timeline, media-change and silence sources behind one lock.
 * Only the first request outside a cooldown window wins. TryAccept judges a request against the
 * time last passed to MarkCutCommitted, but it does not move that time itself. Each call updates
 * per-source request and win counters, which are returned as immutable snapshots for diagnostics.
 */
namespace PrivoTra;


/// <summary>
/// Immutable copy of the arbiter counters, taken under its lock so that all fields are consistent
/// with each other.
/// </summary>
internal readonly struct CutArbiterStats
{
    public long ReqTimeline { get; init; }

    public long ReqMediaChange { get; init; }

    public long ReqSilence { get; init; }

    public long WinTimeline { get; init; }

    public long WinMediaChange { get; init; }

    public long WinSilence { get; init; }

    public long CooldownReject { get; init; }

    public long LoserCompensation { get; init; }
}

/// <summary>
/// 切割决策的全局仲裁闸：串行化各来源的切割申请，按冷却窗口判定胜负，并计数供诊断。
/// </summary>
internal sealed class CutDecisionArbiter
{
    private readonly object _lockObj = new object();
    /// <summary>
    /// Starts at MinValue, so the first request is always far outside any cooldown and wins.
    /// </summary>
    private DateTime _lastCutUtc = DateTime.MinValue;

    private long _reqTimeline, _reqMediaChange, _reqSilence;
    private long _winTimeline, _winMediaChange, _winSilence;
    private long _cooldownReject;
    private long _loserCompensation;

    /// <summary>
    /// 候选切割申请按冷却窗口判定（冷却起点为最近一次 MarkCutCommitted 的时刻）。
    /// 0≤dt&lt;cooldown：败者返回 false；其余情况胜者返回 true。
    /// </summary>
    public bool TryAccept(CutTriggerSource source, DateTime nowUtc, int cooldownMs, out double dtMs, out CutArbiterStats stats)
    {
        lock (_lockObj)
        {
            IncrementRequest(source);
            // The request is counted before the cooldown check, so requests always equal wins plus
            // cooldown rejections. A negative dt, where now is before the last committed cut, is
            // not treated as cooldown and wins.
            dtMs = (nowUtc - _lastCutUtc).TotalMilliseconds;
            if (dtMs >= 0 && dtMs < cooldownMs)
            {
                _cooldownReject++;
                stats = Snapshot();
                return false;
            }

            IncrementWin(source);
            stats = Snapshot();
            return true;
        }
    }

    /// <summary>
    /// Counts compensations for losing requests; only the caller decides when one occurred.
    /// </summary>
    public void RecordLoserCompensation()
    {
        lock (_lockObj)
        {
            _loserCompensation++;
        }
    }

    /// <summary>
    /// 记录已提交的切割边界时刻，作为下一次冷却窗口的起点；受 arbiter 锁保护。
    /// </summary>
    public void MarkCutCommitted(DateTime utc)
    {
        lock (_lockObj)
        {
            _lastCutUtc = utc;
        }
    }

    public CutArbiterStats GetStats()
    {
        lock (_lockObj)
        {
            return Snapshot();
        }
    }

    /// <summary>
    /// Any source value outside the three named ones is counted as a media change; IncrementWin
    /// follows the same rule.
    /// </summary>
    private void IncrementRequest(CutTriggerSource source)
    {
        switch (source)
        {
            case CutTriggerSource.Silence:
                _reqSilence++;
                break;
            case CutTriggerSource.MediaChange:
            default:
                _reqMediaChange++;
                break;
            case CutTriggerSource.Timeline:
                _reqTimeline++;
                break;
        }
    }

    private void IncrementWin(CutTriggerSource source)
    {
        switch (source)
        {
            case CutTriggerSource.Silence:
                _winSilence++;
                break;
            case CutTriggerSource.MediaChange:
            default:
                _winMediaChange++;
                break;
            case CutTriggerSource.Timeline:
                _winTimeline++;
                break;
        }
    }

    private CutArbiterStats Snapshot()
    {
        return new CutArbiterStats
        {
            ReqTimeline = _reqTimeline,
            ReqMediaChange = _reqMediaChange,
            ReqSilence = _reqSilence,
            WinTimeline = _winTimeline,
            WinMediaChange = _winMediaChange,
            WinSilence = _winSilence,
            CooldownReject = _cooldownReject,
            LoserCompensation = _loserCompensation,
        };
    }
}
