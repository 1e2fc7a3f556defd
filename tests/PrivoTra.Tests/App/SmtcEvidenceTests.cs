/*
 * Tests SmtcSegmentationEvidence, which watches media-session timeline samples per segment and
 * session. It signals a fall back to audio once five seconds pass without a credible, progressing
 * timeline, and HasReliableEvidenceFor reports the opposite.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class SmtcEvidenceTests
{
    private static readonly DateTime T0 = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly object _segment = new();
    private readonly object _session = new();

    /// <summary>
    /// Samples are taken at T0 plus atSeconds, with the update stamp updateAgeSeconds older and
    /// endSeconds passed for both end values.
    /// </summary>
    private bool Observe(SmtcSegmentationEvidence evidence, object segment, double atSeconds, double positionSeconds,
        bool completeIdentity = false, double updateAgeSeconds = 0, double endSeconds = 200)
    {
        var now = T0.AddSeconds(atSeconds);
        return evidence.Observe(segment, _session, now, completeIdentity, TimeSpan.FromSeconds(positionSeconds),
            TimeSpan.FromSeconds(endSeconds), TimeSpan.FromSeconds(endSeconds), new DateTimeOffset(now.AddSeconds(-updateAgeSeconds)));
    }

    [Theory]
    [InlineData(1.0, 0.0, 200.0, false)]
    [InlineData(0.0, 0.0, 200.0, true)]
    [InlineData(5.0, 0.0, 200.0, true)]
    [InlineData(1.0, 11.0, 200.0, true)]
    [InlineData(1.0, 0.0, 5.0, true)]
    public void Segmentation_falls_back_to_audio_after_five_seconds_without_a_progressing_timeline(
        double stepSeconds, double updateAgeSeconds, double endSeconds, bool fallback)
    {
        var evidence = new SmtcSegmentationEvidence();
        // Five samples one second apart never decide. The sixth, at 5 s, falls back when the
        // position is stuck, jumps 5 s per second, has an 11 s old update, or lies past a 5 s end.
        for (var i = 0; i < 5; i++)
            Assert.False(Observe(evidence, _segment, i, 10 + i * stepSeconds, updateAgeSeconds: updateAgeSeconds, endSeconds: endSeconds));

        Assert.Equal(fallback, Observe(evidence, _segment, 5, 10 + 5 * stepSeconds, updateAgeSeconds: updateAgeSeconds, endSeconds: endSeconds));
        Assert.Equal(!fallback, evidence.HasReliableEvidenceFor(_segment, _session));
    }

    [Fact]
    public void Complete_identity_is_reliable_at_once_but_only_for_its_own_segment()
    {
        var evidence = new SmtcSegmentationEvidence();
        // A complete identity is reliable at once and does not ask for fallback.
        Assert.False(Observe(evidence, _segment, 0, 10, completeIdentity: true));
        Assert.True(evidence.HasReliableEvidenceFor(_segment, _session));

        var next = new object();
        Assert.False(Observe(evidence, next, 1, 10));
        Assert.False(evidence.HasReliableEvidenceFor(next, _session));
        // For the next segment the five seconds count from its own first sample at 1 s, so 5.9 s
        // is too early and 6 s falls back.
        Assert.False(Observe(evidence, next, 3.5, 10));
        Assert.False(Observe(evidence, next, 5.9, 10));
        Assert.True(Observe(evidence, next, 6, 10));
    }

    [Fact]
    public void A_gap_of_more_than_three_seconds_restarts_the_observation_window()
    {
        var evidence = new SmtcSegmentationEvidence();
        for (var i = 0; i < 5; i++) Observe(evidence, _segment, i, 10);

        // A 4 s pause restarts the window at 8 s, so fallback comes only at 13 s.
        Assert.False(Observe(evidence, _segment, 8, 10));
        Assert.False(Observe(evidence, _segment, 10, 10));
        Assert.True(Observe(evidence, _segment, 13, 10));
    }
}
