/*
 * Checks that SegmentStateMachine finalizes only from Recording and holds Finalizing while further
 * state changes arrive. On completion it goes to Listening or Idle depending on active capture,
 * unless a stop has already made it Idle.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class SegmentStateMachineTests
{
    [Theory]
    [InlineData(true, nameof(SegmentLifecycleState.Listening))]
    [InlineData(false, nameof(SegmentLifecycleState.Idle))]
    public void Only_a_recording_segment_is_finalized_and_state_changes_wait_until_it_completes(
        bool hasActiveCapture, string after)
    {
        var machine = new SegmentStateMachine();
        machine.OnRecordingStateChanged(RecordingState.Listening);
        // From Listening nothing is finalized; previous reports the state that was found.
        Assert.False(machine.TryBeginFinalize(out var previous));
        Assert.Equal(SegmentLifecycleState.Listening, previous);

        machine.OnRecordingStateChanged(RecordingState.Recording);
        Assert.True(machine.TryBeginFinalize(out previous));
        Assert.Equal(SegmentLifecycleState.Recording, previous);
        // A second attempt while Finalizing fails.
        Assert.False(machine.TryBeginFinalize(out _));

        // A Recording notification during finalize does not leave Finalizing.
        machine.OnRecordingStateChanged(RecordingState.Recording);
        Assert.Equal(SegmentLifecycleState.Finalizing, machine.CurrentState);

        machine.CompleteFinalize(hasActiveCapture);
        Assert.Equal(after, machine.CurrentState.ToString());
    }

    [Fact]
    public void Stopping_during_finalize_goes_idle_and_the_late_completion_changes_nothing()
    {
        var machine = new SegmentStateMachine();
        machine.OnRecordingStateChanged(RecordingState.Recording);
        machine.TryBeginFinalize(out _);

        machine.OnRecordingStateChanged(RecordingState.Idle);
        // A completion arriving after the stop keeps Idle, even though capture is reported active.
        machine.CompleteFinalize(hasActiveCapture: true);

        Assert.Equal(SegmentLifecycleState.Idle, machine.CurrentState);
    }
}
