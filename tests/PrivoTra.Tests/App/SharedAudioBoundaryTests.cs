/*
 * Covers SegmentStorageQueue, which runs segment jobs one at a time in order and is saturated at
 * eight pending, and SharedBoundaryFinder.Find, which moves a cut back into a confirmed gap or
 * keeps it at the buffer end with a reason.
 */
using Xunit;

namespace PrivoTra.Tests.App;

public class SharedAudioBoundaryTests
{
    private const int Rate = 8000;

    [Fact]
    public async Task Storage_queue_finishes_segments_in_order_even_after_a_failure()
    {
        var queue = new SegmentStorageQueue();
        var release = new TaskCompletionSource();
        var order = new List<int>();

        // The second job does not start until the first has finished, even though the first
        // throws; the exception reaches only the first task.
        var first = queue.Enqueue(async () => { await release.Task; order.Add(1); throw new IOException("disk"); });
        var second = queue.Enqueue(() => { order.Add(2); return Task.FromResult(true); });
        Assert.False(second.IsCompleted);

        release.SetResult();
        await Assert.ThrowsAsync<IOException>(() => first);
        Assert.True(await second);
        Assert.Equal(new[] { 1, 2 }, order);
    }

    [Fact]
    public async Task Storage_queue_is_saturated_at_eight_pending_segments()
    {
        var queue = new SegmentStorageQueue();
        var release = new TaskCompletionSource<bool>();
        // Seven blocked jobs are not saturation, the eighth is, and draining the queue clears it.
        for (var i = 0; i < 7; i++) queue.Enqueue(() => release.Task);
        Assert.False(queue.IsSaturated);

        queue.Enqueue(() => release.Task);
        Assert.True(queue.IsSaturated);

        release.SetResult(true);
        await queue.Completion;
        Assert.False(queue.IsSaturated);
    }

    [Theory]
    [InlineData("0.5*1600 0*400 0.5*480", "silence")]
    [InlineData("0.5*1600 0.01*400 0.5*480", "relative_dip")]
    public void Cut_moves_back_to_the_end_of_the_gap_before_the_new_sound(string pcm, string reason)
    {
        var result = SharedBoundaryFinder.Find(TestPcm.Mono(pcm), Rate, 1);

        Assert.Equal(reason, result.Reason);
        // At 8000 Hz the gap runs from frame 1600 to 2000. The cut lands inside it, at least 8
        // frames (1 ms) before the new sound.
        Assert.InRange(result.Frame, 1600, 2000 - Rate / 1000);
    }

    [Theory]
    [InlineData("0.5*2000 0*480", "notice_in_quiet")]
    [InlineData("0.5*2480", "no_confirmed_valley")]
    [InlineData("0.5*1600 0.0018*400 0.0056*480", "no_new_sound")]
    [InlineData("0.5*1000 NaN*1 0.5*1479", "non_finite_pcm")]
    [InlineData("0.5*399", "keep_notice")]
    public void Cut_stays_at_the_notice_without_a_confirmed_gap(string pcm, string reason)
    {
        var bytes = TestPcm.Mono(pcm);

        var result = SharedBoundaryFinder.Find(bytes, Rate, 1);

        // Frame equals the buffer length in frames (4 bytes each, mono), which is the notice at
        // its end.
        Assert.Equal((bytes.Length / sizeof(float), reason), (result.Frame, result.Reason));
    }
}
