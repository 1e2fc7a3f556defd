/*
 * Follows one media session's timeline samples to decide whether playback began at a known opening
 * and is still advancing, then uses that to classify a newly reported track identity. Observe is
 * fed successive position samples. It fixes an origin, the wall-clock time of position zero, and
 * records progress. A reset, a backward jump, an origin drift or a second session clears the
 * origin for good, sometimes flagging that a new origin was seen. The query methods and
 * ResolveFirstIdentity read this shared state, so their answers depend on which samples Observe
 * has accepted so far.
 */
using PrivoTra.Core;

namespace PrivoTra;

/// <summary>Keeps an ordinary pause on the current track and creates a successor from real metadata.</summary>
internal sealed class SmtcSegmentOwnership
{
    /// <summary>
    /// Largest drift between the opened time and an origin, or between successive origins, still
    /// treated as one timeline; also the highest position at which an origin may be fixed.
    /// </summary>
    private static readonly TimeSpan OriginTolerance = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SampleFreshness = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StartupSampleGap = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StartupClockTolerance = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan StartNoticeTolerance = TimeSpan.FromMilliseconds(900);
    private DateTime _openingSampleUtc;
    /// <summary>
    /// Set and never cleared here once a sample arrives over 500 ms after the previous one or moves
    /// the origin by more than 250 ms; it blocks correcting a tentative startup.
    /// </summary>
    private bool _startupClockDiscontinuous;
    private object? _session;
    private DateTime _sampleUtc;
    private TimeSpan _position;
    private DateTime? _origin;
    private bool _progressed;
    /// <summary>
    /// Sticky once Invalidate runs, so no origin can be fixed again in this instance.
    /// </summary>
    private bool _contradicted;
    /// <summary>
    /// Sticky flag that makes ResolveFirstIdentity answer Successor for the tracked session.
    /// </summary>
    private bool _newOrigin;
    private DateTime _lastProgressUtc;
    public object? TentativeStartupSession { get; private set; }
    public void MarkTentativeStartup(object? session) => TentativeStartupSession = session;
    public void ClearTentativeStartup() => TentativeStartupSession = null;
    /// <summary>
    /// Needs the tentative session to be the tracked one, an unbroken startup clock, an origin more
    /// than 250 ms before the signal, progress at or after the signal, and fresh continuing
    /// playback.
    /// </summary>
    public bool CanCorrectTentativeStartup(object? session, DateTime signalUtc) =>
        session != null && TentativeStartupSession == session && !_startupClockDiscontinuous &&
        _openingSampleUtc < signalUtc && _origin is { } origin &&
        signalUtc - origin > StartupClockTolerance && !_newOrigin && _lastProgressUtc >= signalUtc &&
        HasContinuingPlayback(session, signalUtc);
    public SmtcSessionIdentity? ReservedSuccessor { get; private set; }
    public void ReserveSuccessor(MediaInfo info, object? session) =>
        ReservedSuccessor = new SmtcSessionIdentity(info, session);
    public void ClearSuccessor() => ReservedSuccessor = null;
    /// <summary>
    /// True when a new origin was seen or a sample taken at or after the signal is already held, so
    /// the timeline covers that moment.
    /// </summary>
    public bool HasObservedIdentityTime(object? session, DateTime signalUtc) =>
        _session == session && (_newOrigin || _sampleUtc >= signalUtc);
    /// <summary>
    /// Freshness is checked both ways: a signal 2 s before or after the last sample passes, 4 s
    /// does not.
    /// </summary>
    public bool HasContinuingPlayback(object? session, DateTime signalUtc) =>
        _session == session && _origin is { } origin && signalUtc >= origin && _progressed &&
        (signalUtc - _sampleUtc).Duration() <= SampleFreshness;

    public bool Observe(
        object? session, DateTime openedUtc, DateTime? cutUtc,
        TimeSpan position, DateTime sampleUtc, DateTime observedUtc, bool reset)
    {
        // _session is not replaced here, so every later sample from another session also lands in
        // this branch.
        if (_session != null && _session != session)
        {
            Invalidate(newOrigin: false);
            return false;
        }
        // Drops negative positions, samples more than 3 s old when observed, and any sample not
        // strictly newer than the last accepted one.
        if (position < TimeSpan.Zero || sampleUtc < DateTime.UnixEpoch ||
            observedUtc < sampleUtc || observedUtc - sampleUtc > SampleFreshness ||
            sampleUtc <= _sampleUtc)
            return false;

        _session = session;
        // A sample at 10.000 s with position 1.500 s gives an opening of 8.500 s; MinValue covers
        // positions larger than the time since the epoch.
        var openingSample = position <= sampleUtc - DateTime.UnixEpoch
            ? sampleUtc - position
            : DateTime.MinValue;
        // && binds tighter than ||, so the opening is audible if it lies from 2 s before to 0.9 s
        // after openedUtc (opened at 9.000 s accepts 7.000 to 9.900 s), or if a cut lies within
        // 0.9 s of it.
        var openedAudible = openingSample >= openedUtc - OriginTolerance &&
            openingSample <= openedUtc + StartNoticeTolerance ||
            cutUtc is { } cut && (cut - openingSample).Duration() <= StartNoticeTolerance;
        var correctTentativeStartup = false;
        if (_origin is { } origin)
        {
            var sampleGap = sampleUtc - _sampleUtc;
            var originShift = (openingSample - origin).Duration();
            if (sampleGap > StartupSampleGap || originShift > StartupClockTolerance)
                _startupClockDiscontinuous = true;
            // A reset, a backward move or an origin drift over 2 s ends the timeline; an equal
            // position leaves progress untouched.
            if (reset || position < _position || (openingSample - origin).Duration() > OriginTolerance)
                Invalidate(reset);
            else if (position > _position)
            {
                _progressed = true;
                _lastProgressUtc = sampleUtc;
            }
        }
        else if (!_contradicted && openedAudible && position <= OriginTolerance)
        {
            _origin = openingSample;
            _openingSampleUtc = sampleUtc;
            correctTentativeStartup = reset;
        }
        else if (reset && !openedAudible)
            Invalidate(newOrigin: true);

        // Stored even after invalidation, so later samples must still be newer than this one.
        _sampleUtc = sampleUtc;
        _position = position;
        return correctTentativeStartup;
    }

    private void Invalidate(bool newOrigin)
    {
        _origin = null;
        _progressed = false;
        _contradicted = true;
        _newOrigin |= newOrigin;
    }

    /// <summary>
    /// Timeline state decides only for the tracked non-null session; otherwise, or when it decides
    /// nothing, the written-audio fallback applies.
    /// </summary>
    public SmtcIdentityDisposition ResolveFirstIdentity(
        object? session, DateTime signalUtc, bool matchesPrevious,
        bool allowContinuity, double writtenSeconds, double legacyWindowSeconds)
    {
        if (session != null && _session == session)
        {
            if (_newOrigin)
                return SmtcIdentityDisposition.Successor;
            if (_origin is { } origin)
            {
                // A signal before the origin predates this playback and is ignored.
                if (signalUtc < origin)
                    return SmtcIdentityDisposition.Ignore;
                if (allowContinuity && HasContinuingPlayback(session, signalUtc))
                    return matchesPrevious
                        ? SmtcIdentityDisposition.Ignore
                        : SmtcIdentityDisposition.Current;
            }
        }
        return ResolveWithoutTimeline(writtenSeconds, legacyWindowSeconds);
    }

    /// <summary>
    /// For example, 12 s written against an 8 s window gives Successor, while exactly 8 s stays
    /// Current.
    /// </summary>
    public static SmtcIdentityDisposition ResolveWithoutTimeline(
        double writtenSeconds, double legacyWindowSeconds) =>
        writtenSeconds > legacyWindowSeconds
            ? SmtcIdentityDisposition.Successor
            : SmtcIdentityDisposition.Current;
}
