/*
 * Exercises cut arbitration. CutDecisionArbiter accepts one trigger and rejects others until a
 * cooldown after the committed cut has passed, and it counts requests, wins, rejects and loser
 * compensations per source. CutDecisionPolicy supplies the segment-age check, the pending-split
 * retry schedule and weak media-change suppression.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class CutDecisionTests
{
    private static readonly DateTime T0 = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Arbiter_lets_one_cut_win_and_rejects_others_inside_the_cooldown()
    {
        var arbiter = new CutDecisionArbiter();
        Assert.True(arbiter.TryAccept(CutTriggerSource.MediaChange, T0, CutDecisionPolicy.CutArbiterCooldownMs, out _, out _));
        arbiter.MarkCutCommitted(T0);

        // With the cut committed at T0, a Timeline request 500 ms later falls inside the 2000 ms
        // cooldown and is rejected with dtMs 500; Silence at 2500 ms is past it and wins.
        Assert.False(arbiter.TryAccept(CutTriggerSource.Timeline, T0.AddMilliseconds(500), 2000, out var dtMs, out var stats));
        arbiter.RecordLoserCompensation();
        Assert.True(arbiter.TryAccept(CutTriggerSource.Silence, T0.AddMilliseconds(2500), 2000, out _, out _));

        Assert.Equal(500, dtMs);
        Assert.Equal((1L, 0L, 1L), (stats.ReqTimeline, stats.WinTimeline, stats.CooldownReject));
        // Each source was requested once. MediaChange and Silence won, Timeline lost once to the
        // cooldown, and one compensation was recorded.
        var total = arbiter.GetStats();
        Assert.Equal((1L, 1L, 1L, 0L, 1L, 1L, 1L, 1L),
            (total.ReqMediaChange, total.ReqTimeline, total.ReqSilence, total.WinTimeline, total.WinMediaChange,
             total.WinSilence, total.CooldownReject, total.LoserCompensation));
    }

    [Fact]
    public void Cooldown_counts_from_the_committed_cut_and_ignores_a_clock_behind_it()
    {
        var arbiter = new CutDecisionArbiter();
        arbiter.MarkCutCommitted(T0);

        // A request 1 ms before the committed cut gives a negative elapsed time, which is accepted
        // rather than treated as inside the cooldown.
        Assert.True(arbiter.TryAccept(CutTriggerSource.PauseStop, T0.AddMilliseconds(-1), 2000, out _, out _));
    }

    /// <summary>
    /// The threshold is 900 ms, exclusive; a negative age does not count as too young.
    /// </summary>
    [Theory]
    [InlineData(-1, false)]
    [InlineData(899, true)]
    [InlineData(900, false)]
    public void Timeline_cut_waits_until_the_segment_is_old_enough(double ageMs, bool tooYoung)
        => Assert.Equal(tooYoung, CutDecisionPolicy.IsSegmentTooYoung(ageMs));

    /// <summary>
    /// Delays grow through 80, 180, 320 and 450 ms; the fifth attempt is refused and its delay
    /// stays at 450.
    /// </summary>
    [Theory]
    [InlineData(1, true, 80)]
    [InlineData(2, true, 180)]
    [InlineData(3, true, 320)]
    [InlineData(4, true, 450)]
    [InlineData(5, false, 450)]
    public void Pending_split_is_retried_four_times_with_growing_delays(int attempts, bool retry, int delayMs)
    {
        Assert.Equal(retry, CutDecisionPolicy.ShouldRetryPendingSplit(attempts));
        Assert.Equal(delayMs, CutDecisionPolicy.GetPendingSplitRetryDelayMs(attempts));
    }

    /// <summary>
    /// Rows suppress only the same non-empty title, ignoring case, with a matching or empty
    /// incoming artist; the empty-artist row is suppressed even when passed Strong, and a different
    /// title or a null baseline never is.
    /// </summary>
    [Theory]
    [InlineData("Song", "Band", "Other", "Band", MetadataStrength.Strong, false)]
    [InlineData("Song", "Band", "song", "BAND", MetadataStrength.Weak, true)]
    [InlineData("Song", "Band", "Song", "", MetadataStrength.Strong, true)]
    [InlineData("Song", "Band", "Other", "Band", MetadataStrength.Weak, false)]
    [InlineData("", "Band", "", "Band", MetadataStrength.Weak, false)]
    public void Weak_media_change_naming_the_current_title_is_suppressed(
        string baseTitle, string baseArtist, string title, string artist, MetadataStrength strength, bool suppress)
    {
        var baseline = new MediaInfo { Title = baseTitle, Artist = baseArtist };
        var incoming = new MediaInfo { Title = title, Artist = artist };

        Assert.Equal(suppress, CutDecisionPolicy.ShouldSuppressWeakMediaChange(baseline, incoming, strength));
        Assert.False(CutDecisionPolicy.ShouldSuppressWeakMediaChange(null, incoming, strength));
    }
}
