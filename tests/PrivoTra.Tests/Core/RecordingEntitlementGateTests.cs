/*
 * Drives RecordingEntitlementGate through trial counts to check when a session may begin and when
 * a track may be reserved. It also checks that a failed persistence callback leaves the remaining
 * count untouched.
 */
using PrivoTra.Core.Services;
using Xunit;

namespace PrivoTra.Tests.Core;

public class RecordingEntitlementGateTests
{
    [Fact]
    public void Trial_reserves_one_track_per_remaining_recording_and_then_refuses()
    {
        var gate = new RecordingEntitlementGate();
        // One remaining trial recording allows exactly one reserved and completed track.
        gate.Apply(licensed: false, remaining: 1);

        Assert.True(gate.TryBeginSession());
        Assert.True(gate.TryReserveTrack(() => true));
        gate.CompleteTrack();

        Assert.False(gate.CanBeginSegment);
        Assert.False(gate.TryReserveTrack(() => true));

        gate.Apply(licensed: false, remaining: 5); // a server count during the session never raises the local remaining
        Assert.False(gate.CanBeginSegment);
    }

    [Fact]
    public void Unlicensed_without_a_known_remaining_count_cannot_start()
    {
        var gate = new RecordingEntitlementGate();
        // An unlicensed state with an unknown remaining count is treated as no permission to
        // start.
        gate.Apply(licensed: false, remaining: null);

        Assert.False(gate.TryBeginSession());
    }

    [Fact]
    public void Failed_reservation_persistence_does_not_consume_a_trial_recording()
    {
        var gate = new RecordingEntitlementGate();
        gate.Apply(licensed: false, remaining: 1);
        Assert.True(gate.TryBeginSession());

        // The callback reports that persisting the reservation failed. The reservation is refused,
        // and the one remaining recording stays available.
        Assert.False(gate.TryReserveTrack(() => false));
        Assert.True(gate.CanBeginSegment);
    }
}
