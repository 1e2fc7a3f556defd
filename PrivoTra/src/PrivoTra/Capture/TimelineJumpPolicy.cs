namespace PrivoTra;

/// <summary>Distinguishes a track change from a short ordinary playback seek.</summary>
internal static class TimelineJumpPolicy
{
    public static bool IsBoundaryCandidate(
        TimeSpan previousPosition, TimeSpan position,
        bool rangeChanged, DateTimeOffset previousUpdatedAt,
        DateTimeOffset updatedAt, DateTimeOffset observedAt)
    {
        // Only a backward jump of at least 2 s qualifies, e.g. from 3:10 back to 0:05.
        if (position < TimeSpan.Zero || previousPosition - position < TimeSpan.FromSeconds(2))
            return false;
        // A retained timeline sample is evidence, not a reason to cut. Cut only
        // while its Windows update stamp is fresh: an unchanged stamp means
        // nothing new arrived, and an old jump must not be replayed against
        // whatever current track happens to be nearby.
        var updateAge = observedAt - updatedAt;
        if (previousUpdatedAt != default && updatedAt != default &&
            (updatedAt <= previousUpdatedAt ||
             updateAge < TimeSpan.Zero || updateAge > TimeSpan.FromSeconds(2)))
            return false;
        // Landing within the first 2 s is enough, even when the update stamps are unknown.
        if (position < TimeSpan.FromSeconds(2))
            return true;
        // The range exposed by SMTC for a complete song is often uncertain, so a real
        // skip into the next song can arrive after its SessionChanged event. The
        // timeline jump is the only evidence available in that case.
        return position < TimeSpan.FromSeconds(10) &&
            previousUpdatedAt != default && updatedAt > previousUpdatedAt &&
            updateAge >= TimeSpan.Zero && updateAge <= TimeSpan.FromSeconds(2);
    }
}
