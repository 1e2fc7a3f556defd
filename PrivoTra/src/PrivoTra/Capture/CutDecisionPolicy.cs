/*
 * Holds the fixed timings and small decision helpers used for cut decisions: cooldown, retry
 * limits and delays, segment-age gating, and whether a weak media-change notice should be ignored.
 */
namespace PrivoTra;

internal static class CutDecisionPolicy
{
    public const int CutArbiterCooldownMs = 2000;

    public const int ForceStartAfterMediaChangeMs = 800;

    public const int PendingSplitMaxRetries = 4;

    public const int TimelineRangeChangeConfirmMs = 700;

    public const int TimelineMinSegmentAgeMs = 900;

    public const int PauseStopStartGateMs = 1500;

    public static bool IsSegmentTooYoung(double segmentAgeMs, int minSegmentAgeMs = TimelineMinSegmentAgeMs)
    {
        // A negative age is never too young, so unknown or invalid ages do not block a cut.
        return segmentAgeMs >= 0 && segmentAgeMs < minSegmentAgeMs;
    }

    public static bool ShouldRetryPendingSplit(int attempts, int maxAttempts = PendingSplitMaxRetries)
    {
        // Attempts up to and including the maximum are retried. With the default of 4, the fifth
        // attempt returns false.
        return attempts <= maxAttempts;
    }

    public static int GetPendingSplitRetryDelayMs(int attempts)
    {
        // The backoff grows with attempts: 80, 180, 320, then 450 ms for the fourth attempt and
        // later ones. Zero or negative counts get 80.
        return attempts switch
        {
            <= 1 => 80,
            2 => 180,
            3 => 320,
            _ => 450,
        };
    }

    public static bool ShouldSuppressWeakMediaChange(MediaInfo? baseline, MediaInfo? incoming, MetadataStrength strength)
    {
        if (baseline == null || incoming == null)
        {
            return false;
        }

        // Strong metadata that has an artist and is complete is never suppressed.
        if (strength == MetadataStrength.Strong
            && !string.IsNullOrWhiteSpace(incoming.Artist) && incoming.IsComplete)
        {
            return false;
        }

        // The second test needs only matching titles, ignoring case. Because of this, any title
        // match suppresses the change whether or not the artists agree.
        var sameTrack = IsSameTrackForSuppression(baseline, incoming);
        var sameTitleWithUsableArtist = !string.IsNullOrWhiteSpace(baseline.Title)
            && !string.IsNullOrWhiteSpace(incoming.Title)
            && string.Equals(baseline.Title, incoming.Title, StringComparison.OrdinalIgnoreCase);
        return sameTrack || sameTitleWithUsableArtist;
    }

    private static bool IsSameTrackForSuppression(MediaInfo a, MediaInfo b)
    {
        return !string.IsNullOrWhiteSpace(a.Title)
            && !string.IsNullOrWhiteSpace(a.Artist)
            && !string.IsNullOrWhiteSpace(b.Title)
            && !string.IsNullOrWhiteSpace(b.Artist)
            && string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Artist, b.Artist, StringComparison.OrdinalIgnoreCase);
    }
}
