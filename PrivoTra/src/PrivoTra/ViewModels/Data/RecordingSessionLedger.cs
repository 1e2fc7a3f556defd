namespace PrivoTra;

/// <summary>Tracks saved in the current recording session, counted once each, for the session counters.</summary>
public sealed class RecordingSessionLedger
{
    private readonly Dictionary<int, (double DurationSeconds, long SizeBytes)> _tracks = new();

    public int Count => _tracks.Count;

    public TimeSpan TotalDuration => TimeSpan.FromSeconds(_tracks.Values.Sum(track => track.DurationSeconds));

    public long TotalSizeBytes => _tracks.Values.Sum(track => track.SizeBytes);

    /// <summary>Returns false when the track is already counted.</summary>
    public bool Add(int trackId, double durationSeconds, long sizeBytes)
    {
        return _tracks.TryAdd(trackId, (durationSeconds, sizeBytes));
    }

    /// <summary>Returns how many of the tracks were counted.</summary>
    public int Remove(IEnumerable<int> trackIds)
    {
        return trackIds.Count(trackId => _tracks.Remove(trackId));
    }

    public void Clear()
    {
        _tracks.Clear();
    }
}
