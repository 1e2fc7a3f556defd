/*
 * Decides from SMTC playback telemetry whether a segment has reliable track evidence or should
 * fall back to audio alone. Each Observe call compares the new segment, session and position with
 * the ones stored by the previous call, so calls for one segment must arrive in time order.
 */
namespace PrivoTra;

/// <summary>
/// Advisory SMTC evidence with one session instance and positive previous/current positions.
/// Audio silence remains the boundary; this only gates a media-track change.
/// </summary>
internal sealed class SmtcSegmentationEvidence
{
    // How long to wait for reliable telemetry before falling back to audio-only evidence.
    private const double ReliableWindowSeconds = 5;
    private static readonly TimeSpan ObservationWindow = TimeSpan.FromSeconds(ReliableWindowSeconds);
    private object? _segment;
    private object? _session;
    private DateTime _startedUtc;
    private DateTime _lastObservedUtc;
    private TimeSpan _position;
    private bool _hasReliableEvidence;

    public bool HasReliableEvidenceFor(object segment, object session) =>
        ReferenceEquals(segment, _segment) && ReferenceEquals(session, _session) && _hasReliableEvidence;

    /// <summary>True when insufficient telemetry should fall back to audio-only evidence.</summary>
    public bool Observe(
        object segment,
        object session,
        DateTime nowUtc,
        bool completeIdentity,
        TimeSpan position,
        TimeSpan end,
        TimeSpan maxSeek,
        DateTimeOffset updatedAt)
    {
        bool segmentOrSessionChanged = !ReferenceEquals(segment, _segment) || !ReferenceEquals(session, _session);
        // The first call also counts as a jump, because the last observed time is still its
        // default; gaps over 3 s restart the 5 s window but keep evidence already gathered.
        bool clockJumped = nowUtc < _lastObservedUtc || nowUtc - _lastObservedUtc > TimeSpan.FromSeconds(3);
        if (segmentOrSessionChanged || clockJumped)
        {
            _startedUtc = nowUtc;
            if (segmentOrSessionChanged) _hasReliableEvidence = false;
        }

        var age = nowUtc - updatedAt.UtcDateTime;
        var delta = position - _position;
        // For example, positions of 10 s and then 11 s one second apart, with a fresh timestamp
        // and a later end, count as progress.
        bool movedProgressively = !segmentOrSessionChanged &&
                                  !clockJumped &&
                                  updatedAt >= DateTimeOffset.UnixEpoch &&
                                  age >= TimeSpan.FromSeconds(-1) &&
                                  age <= TimeSpan.FromSeconds(ReliableWindowSeconds * 2) &&
                                  position >= TimeSpan.Zero && (end > position || maxSeek > position) &&
                                  delta > TimeSpan.Zero && delta <= TimeSpan.FromSeconds(3);
        // Evidence stays set until the segment or session changes.
        _hasReliableEvidence |= completeIdentity || movedProgressively;
        _segment = segment;
        _session = session;
        _position = position;
        _lastObservedUtc = nowUtc;
        // Falls back only after 5 s have passed since the window start without evidence.
        return !_hasReliableEvidence && nowUtc - _startedUtc >= ObservationWindow;
    }
}

internal sealed record SmtcSessionIdentity(MediaInfo Info, object Session);
