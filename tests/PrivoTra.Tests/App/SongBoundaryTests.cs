/*
 * Tests SpytifyBoundaryFinder and SongBoundaryEvidence. CreatePlan builds a search window around a
 * notice or a known track end, Resolve picks the cut frame within a plan, and SongBoundaryEvidence
 * narrows a media-change plan with timeline evidence. A Plan holds the notice, window low and
 * high, expected frame, natural flag and skip range.
 */
using Xunit;
using Plan = PrivoTra.SpytifyBoundaryFinder.Plan;

namespace PrivoTra.Tests.App;

public class SongBoundaryTests
{
    private const int Rate = 8000;
    private const long Start = 10_000;

    /// <summary>
    /// Gaps lie at 1000–1400 and 2800–3200. A notice at 2000 is 600 frames from the first gap and
    /// 800 from the second, so the cut is 1320, 80 frames (10 ms) inside the first gap on the
    /// notice's side. At 2400 the second gap is nearer and the cut is 2880.
    /// </summary>
    [Theory]
    [InlineData("0.5*1000 0*400 0.5*1400 0*400 0.5*800", 2000, 2000, false, "silence", 1320)]
    [InlineData("0.5*1000 0*400 0.5*1400 0*400 0.5*800", 2400, 2400, false, "silence", 2880)]
    [InlineData("0.5*1000 0*400 0.5*2600", 1200, 1200, false, "notice_in_quiet", 1200)]
    [InlineData("0.5*1000 0.02*400 0.5*2600", 2400, 2400, false, "dip", 1000)]
    [InlineData("0.5*2000 0*16 0.5*1984", 2400, 2400, false, "edge", 2000)]
    [InlineData("0.5*4000", 2400, 3000, true, "length", 3000)]
    [InlineData("0.5*4000", 2400, 2400, false, "notice", 2400)]
    [InlineData("0.5*2000 NaN*1 0.5*1999", 2400, 2400, false, "non_finite_pcm", 2400)]
    public void Finder_cuts_at_the_nearest_quiet_point_else_at_the_best_evidence(
        string pcm, long notice, long expected, bool natural, string reason, int frame)
    {
        // The buffer starts at absolute frame Start and the window spans all 4000 frames;
        // result.Frame counts from the buffer start.
        var plan = new Plan(Start + notice, Start, Start + 4000, Start + expected, natural);

        var result = SpytifyBoundaryFinder.Resolve(TestPcm.Mono(pcm), Rate, 1, Start, plan);

        Assert.Equal((reason, frame), (result.Reason, result.Frame));
    }

    /// <summary>
    /// At 8000 Hz, 20000 gives 12000–22400, one second before to 300 ms after. Paused starts at the
    /// notice, the floor raises the low end, and a length centres on it; a notice at 75000 keeps
    /// 67000–77400 as skip range.
    /// </summary>
    [Theory]
    [InlineData(20000, 0, 0, false, 12000, 22400, 20000, false, 0, 0)]
    [InlineData(20000, 0, 0, true, 20000, 22400, 20000, false, 0, 0)]
    [InlineData(20000, 15000, 0, false, 15000, 22400, 20000, false, 0, 0)]
    [InlineData(79000, 0, 80000, false, 77600, 82400, 80000, true, 0, 0)]
    [InlineData(75000, 0, 80000, false, 77600, 82400, 80000, true, 67000, 77400)]
    public void Plan_searches_around_the_notice_or_the_known_track_end(
        long notice, long floor, long length, bool paused,
        long lo, long hi, long expected, bool natural, long skipLo, long skipHi)
    {
        var plan = SpytifyBoundaryFinder.CreatePlan(Rate, notice, floor, length: length, paused: paused);

        Assert.Equal(new Plan(notice, lo, hi, expected, natural, skipLo, skipHi), plan);
    }

    [Fact]
    public void Timeline_evidence_narrows_the_media_change_search_window()
    {
        // The windows intersect to 500–2000 and the skip start rises to 500, while the
        // media-change notice and expected frame are kept.
        var evidence = new SongBoundaryEvidence(CutTriggerSource.MediaChange, new Plan(1000, 0, 2000, 1000, false, 100, 1900));

        Assert.Equal("combined", evidence.Merge(CutTriggerSource.Timeline, new Plan(1500, 500, 2500, 1500, false)));

        Assert.True(evidence.HasTimeline);
        Assert.Equal(new Plan(1000, 500, 2000, 1000, false, 500, 1900), evidence.Search);
    }

    [Fact]
    public void Length_cut_of_combined_evidence_stays_inside_the_narrowed_window()
    {
        var evidence = new SongBoundaryEvidence(CutTriggerSource.MediaChange, new Plan(Start + 1000, Start, Start + 4000, Start + 3800, true));
        evidence.Merge(CutTriggerSource.Timeline, new Plan(Start + 1200, Start + 500, Start + 3000, Start + 1200, false));

        // Loud audio has no gap, so the natural length cut lands at the narrowed window's end,
        // 3000, not 3800.
        var result = SpytifyBoundaryFinder.Resolve(TestPcm.Mono("0.5*4000"), Rate, 1, Start, evidence.Search);

        Assert.Equal(("length", 3000), (result.Reason, result.Frame));
    }

    [Theory]
    [InlineData(nameof(CutTriggerSource.MediaChange), 0, 2000, "duplicate")]
    [InlineData(nameof(CutTriggerSource.Silence), 0, 2000, "unsupported")]
    [InlineData(nameof(CutTriggerSource.Timeline), 2000, 3000, "conflict")]
    public void Evidence_that_cannot_be_combined_leaves_the_search_unchanged(
        string source, long lo, long hi, string outcome)
    {
        var search = new Plan(1000, 0, 2000, 1000, false);
        var evidence = new SongBoundaryEvidence(CutTriggerSource.MediaChange, search);

        // A second media change is a duplicate, silence is unsupported, and a timeline window
        // touching only at frame 2000 conflicts.
        Assert.Equal(outcome, evidence.Merge(Enum.Parse<CutTriggerSource>(source), new Plan(1000, lo, hi, 1000, false)));

        Assert.False(evidence.HasTimeline);
        Assert.Equal(search, evidence.Search);
    }

    /// <summary>
    /// From 200 s, jumps to 0.5 s or 5 s count with an advanced stamp observed 0.5 s later, or with
    /// no stamps. A drop to 199 s or 12 s, a missing or unchanged previous stamp, a 3 s late
    /// observation, or one before the update do not.
    /// </summary>
    [Theory]
    [InlineData(200.0, 0.5, 10.0, 11.0, 11.5, true)]
    [InlineData(200.0, 0.5, null, null, 11.5, true)]
    [InlineData(200.0, 5.0, 10.0, 11.0, 11.5, true)]
    [InlineData(200.0, 199.0, 10.0, 11.0, 11.5, false)]
    [InlineData(200.0, 12.0, 10.0, 11.0, 11.5, false)]
    [InlineData(200.0, 5.0, null, 11.0, 11.5, false)]
    [InlineData(200.0, 0.5, 11.0, 11.0, 11.5, false)]
    [InlineData(200.0, 0.5, 10.0, 11.0, 14.0, false)]
    [InlineData(200.0, 0.5, 10.0, 11.0, 10.5, false)]
    public void Backward_timeline_jump_is_a_boundary_only_near_the_start_and_with_a_fresh_update(
        double previousSeconds, double seconds, double? previousUpdatedSeconds, double? updatedSeconds,
        double observedSeconds, bool boundary)
    {
        var epoch = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        DateTimeOffset At(double? s) => s is { } v ? epoch.AddSeconds(v) : default;

        Assert.Equal(boundary, TimelineJumpPolicy.IsBoundaryCandidate(
            TimeSpan.FromSeconds(previousSeconds), TimeSpan.FromSeconds(seconds), rangeChanged: false,
            At(previousUpdatedSeconds), At(updatedSeconds), At(observedSeconds)));
    }
}
