/*
 * Tests SmtcSegmentOwnership, which follows a session's playback position since the file opened
 * and decides whether the first reported identity belongs to the current file, to its successor,
 * or is ignored. Without a trusted timeline, a window on the seconds already written decides.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class SmtcSegmentOwnershipTests
{
    private static readonly DateTime Opened = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly object _session = new();
    private readonly SmtcSegmentOwnership _ownership = new();

    /// <summary>
    /// Each sample is observed 50 ms after it is taken.
    /// </summary>
    private bool Sample(double positionSeconds, double atSeconds, bool reset = false, object? session = null)
    {
        var sampleUtc = Opened.AddSeconds(atSeconds);
        return _ownership.Observe(session ?? _session, Opened, null, TimeSpan.FromSeconds(positionSeconds),
            sampleUtc, sampleUtc.AddMilliseconds(50), reset);
    }

    private SmtcIdentityDisposition First(double signalSeconds, bool matchesPrevious = false, bool allowContinuity = true,
        double writtenSeconds = 30)
        => _ownership.ResolveFirstIdentity(_session, Opened.AddSeconds(signalSeconds), matchesPrevious, allowContinuity,
            writtenSeconds, legacyWindowSeconds: 10);

    [Fact]
    public void Identity_of_playback_continuing_since_the_file_opened_belongs_to_the_current_file()
    {
        // Positions that match the time since opening (0.2 at 0.2 s, 0.6 at 0.6 s) show playback
        // continuing from the start of the file.
        Sample(0.2, 0.2);
        Sample(0.6, 0.6);

        Assert.True(_ownership.HasContinuingPlayback(_session, Opened.AddSeconds(1)));
        Assert.Equal(SmtcIdentityDisposition.Current, First(1));
        // An identity that matches the previous track, or is signalled before the file opened, is
        // ignored; refusing continuity makes it a successor.
        Assert.Equal(SmtcIdentityDisposition.Ignore, First(1, matchesPrevious: true));
        Assert.Equal(SmtcIdentityDisposition.Ignore, First(-0.5));
        Assert.Equal(SmtcIdentityDisposition.Successor, First(1, allowContinuity: false));
    }

    [Fact]
    public void Track_restarting_inside_the_file_makes_the_identity_a_successor()
    {
        Sample(0.2, 0.2);
        Sample(0.6, 0.6);

        // A reset back to 0.1 s at 5 s marks a restart inside the file, so an identity at 5.1 s
        // belongs to the next track.
        Sample(0.1, 5, reset: true);

        Assert.True(_ownership.HasObservedIdentityTime(_session, Opened.AddSeconds(100)));
        Assert.Equal(SmtcIdentityDisposition.Successor, First(5.1, writtenSeconds: 2));
    }

    [Theory]
    [InlineData(10, nameof(SmtcIdentityDisposition.Current))]
    [InlineData(10.5, nameof(SmtcIdentityDisposition.Successor))]
    public void Without_a_trusted_timeline_the_legacy_window_decides(double writtenSeconds, string expected)
    {
        Sample(0.2, 0.2);
        Sample(0.6, 0.6);
        // A sample from another session is refused and leaves no trusted timeline.
        Assert.False(Sample(0.7, 0.7, session: new object()));

        Assert.False(_ownership.HasContinuingPlayback(_session, Opened.AddSeconds(1)));
        // With a 10 s window, 10 s written is still Current and 10.5 s is a Successor, the same as
        // ResolveWithoutTimeline.
        Assert.Equal(expected, First(1, writtenSeconds: writtenSeconds).ToString());
        Assert.Equal(expected, SmtcSegmentOwnership.ResolveWithoutTimeline(writtenSeconds, 10).ToString());
    }
}
