/*
 * Decides whether recording may start, based on either a license or a count of remaining
 * unlicensed tracks, with all state guarded by one lock. Callers apply the entitlement, open a
 * session, then reserve and complete each track, and finally end the session. A null remaining
 * count blocks recording just like zero.
 */
using System;

namespace PrivoTra.Core.Services;

public sealed class RecordingEntitlementGate
{
    private readonly object _sync = new();
    private bool _licensed;
    private int? _remaining;
    private bool _sessionActive;
    private bool _trackActive;

    public void Apply(bool licensed, int? remaining)
    {
        lock (_sync)
        {
            bool wasLicensed = _licensed;
            _licensed = licensed;
            if (licensed)
            {
                _remaining = null;
            }
            else if (remaining is not null)
            {
                // During an unlicensed session, a new count can only lower the local one, so
                // decrements made by reservations are not undone. For example, remaining 3 drops
                // to 2 after one reservation, and Apply(false, 3) keeps it at 2; outside a session
                // it would become 3. Negative counts become 0.
                _remaining = wasLicensed || _remaining is null
                        || !_sessionActive
                    ? Math.Max(0, remaining.Value)
                    : Math.Min(_remaining.Value,
                        Math.Max(0, remaining.Value));
            }
            else
            {
                _remaining = 0;
            }
        }
    }

    public bool TryBeginSession()
    {
        lock (_sync)
        {
            if (_sessionActive || !CanBeginSegmentCore())
            {
                return false;
            }
            _sessionActive = true;
            return true;
        }
    }

    public bool CanBeginSegment
    {
        get
        {
            lock (_sync)
                return CanBeginSegmentCore();
        }
    }

    public bool CanContinueTrack
    {
        get
        {
            // A track that is already reserved may continue after the count reaches zero.
            lock (_sync)
                return _licensed || _trackActive;
        }
    }

    public bool TryReserveTrack(Func<bool> persistReservation)
    {
        lock (_sync)
        {
            if (!_sessionActive || _trackActive || !CanBeginSegmentCore())
            {
                return false;
            }

            // The reservation is persisted under the lock before the count drops, and if
            // persisting fails nothing changes. Licensed use skips this step.
            if (!_licensed)
            {
                if (!persistReservation())
                {
                    return false;
                }
                _remaining = _remaining is null ? null : _remaining.Value - 1;
            }

            _trackActive = true;
            return true;
        }
    }

    public void CompleteTrack()
    {
        lock (_sync)
            _trackActive = false;
    }

    public void EndSession()
    {
        lock (_sync)
        {
            _sessionActive = false;
            _trackActive = false;
        }
    }

    private bool CanBeginSegmentCore() =>
        _licensed || _remaining > 0;
}
