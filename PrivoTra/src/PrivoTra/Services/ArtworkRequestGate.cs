/*
 * Records which tracks have a claimed artwork request per session object. A caller claims a
 * (session, track) pair with TryEnter, checks it with Contains and releases it with Exit. Sessions
 * are keyed by reference identity and track strings compared ordinally, and every method runs
 * under one shared lock.
 */
using System;
using System.Collections.Generic;

namespace PrivoTra;

internal sealed class ArtworkRequestGate
{
    private readonly object _gate = new();
    private readonly Dictionary<object, HashSet<string>> _requests =
        new(ReferenceEqualityComparer.Instance);

    public bool TryEnter(object session, string track)
    {
        lock (_gate)
        {
            if (!_requests.TryGetValue(session, out var tracks))
            {
                tracks = new HashSet<string>(StringComparer.Ordinal);
                _requests.Add(session, tracks);
            }

            // Returns false when the pair is already claimed, which lets only the first caller
            // proceed.
            return tracks.Add(track);
        }
    }

    public bool Contains(object session, string track)
    {
        lock (_gate)
        {
            return _requests.TryGetValue(session, out var tracks) && tracks.Contains(track);
        }
    }

    public void Exit(object session, string track)
    {
        lock (_gate)
        {
            if (!_requests.TryGetValue(session, out var tracks))
                return;

            tracks.Remove(track);
            // Dropping a session's set once it empties keeps the dictionary from holding
            // references to sessions with nothing pending.
            if (tracks.Count == 0)
                _requests.Remove(session);
        }
    }
}
