using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using Xunit;

namespace PrivoTra.Tests.App;

public class CaptureTests
{
    private static byte[] Frames(int from, int count)
        => MemoryMarshal.AsBytes(Enumerable.Range(from, count).Select(i => (float)i).ToArray().AsSpan()).ToArray();

    private static float[] Floats(IEnumerable<byte> bytes) => MemoryMarshal.Cast<byte, float>(bytes.ToArray()).ToArray();

    [Fact]
    public void Deferred_tail_holds_back_the_newest_audio_and_splits_it_without_loss()
    {
        var written = new List<byte>();
        void Write(byte[] data, int offset, int count) => written.AddRange(data.AsSpan(offset, count).ToArray());
        var tail = new DeferredPcmTail(sampleRate: 1000, channels: 1, holdMs: 100);

        tail.Append(Frames(0, 60), 0, 60 * 4, Write);
        Assert.Empty(written);
        var second = Frames(50, 90);
        tail.Append(second, 10 * 4, 80 * 4, Write);

        Assert.Equal(Enumerable.Range(0, 40).Select(i => (float)i), Floats(written));
        Assert.Equal((40L, 140L, 400), (tail.StartFrame, tail.EndFrame, tail.BufferedBytes));
        Assert.Equal(Enumerable.Range(40, 100).Select(i => (float)i), Floats(tail.Snapshot()));

        var rest = tail.SplitAt(100, Write);

        Assert.Equal(Enumerable.Range(0, 100).Select(i => (float)i), Floats(written));
        Assert.Equal(Enumerable.Range(100, 40).Select(i => (float)i), Floats(rest));
        Assert.Equal((140L, 140L, 0), (tail.StartFrame, tail.EndFrame, tail.BufferedBytes));
    }

    [Fact]
    public void Deferred_tail_rejects_partial_frames_and_split_points_outside_its_window()
    {
        Action<byte[], int, int> none = (_, _, _) => { };
        var tail = new DeferredPcmTail(1000, 2);
        tail.Append(new byte[80], 0, 80, none);

        Assert.Throws<ArgumentException>(() => tail.Append(new byte[12], 0, 12, none));
        Assert.Throws<ArgumentOutOfRangeException>(() => tail.DrainTo(11, none));
        Assert.Throws<ArgumentOutOfRangeException>(() => tail.DrainTo(-1, none));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DeferredPcmTail(0, 2));
    }

    [Fact]
    public void Capture_blocks_are_numbered_gap_free_and_must_hold_whole_frames()
    {
        var sequence = new CaptureFrameSequence(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));

        var first = sequence.Next(new byte[80], 80, 100);
        var second = sequence.Next(new byte[800], 400, 200);

        Assert.Equal((0L, 0L, 10), (first.SequenceNumber, first.StartFrame, first.FrameCount));
        Assert.Equal((1L, 10L, 50, sequence.SessionId), (second.SequenceNumber, second.StartFrame, second.FrameCount, second.SessionId));
        Assert.Throws<ArgumentOutOfRangeException>(() => sequence.Next(new byte[80], 12, 300));
        Assert.Throws<ArgumentOutOfRangeException>(() => sequence.Next(new byte[80], 88, 300));
    }

    [Fact]
    public void Boundary_observation_reports_audio_delivered_but_not_yet_processed()
    {
        var sequence = new CaptureFrameSequence(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        var processed = CaptureBoundaryObservation.From(sequence.Next(new byte[80], 80, 100));
        var delivered = CaptureBoundaryObservation.From(sequence.Next(new byte[400], 400, 200));
        var now = 200 + Stopwatch.Frequency;

        var text = CaptureBoundaryObservation.Describe(sequence.SessionId, delivered, processed, now);

        Assert.StartsWith("available=True", text);
        Assert.Contains("deliveredFrame=60, processedFrame=10, unprocessedDeliveredFrames=50, unprocessedAudioMs=1.042", text);
        Assert.Contains("arrivalAgeMs=1000.000", text);
        Assert.Contains("reason=snapshot_race", CaptureBoundaryObservation.Describe(sequence.SessionId, processed, delivered, now));
        Assert.Contains("reason=session_or_format_unavailable", CaptureBoundaryObservation.Describe(Guid.NewGuid(), delivered, processed, now));
        Assert.Contains("reason=session_or_format_unavailable", CaptureBoundaryObservation.Describe(sequence.SessionId, delivered, null, now));
    }

    [Theory]
    [InlineData("AudioDG", "/SYS32/sub/../AUDIODG.EXE", true)]
    [InlineData("audiodg", "/tmp/audiodg.exe", false)]
    [InlineData("svchost", "/sys32/audiodg.exe", false)]
    [InlineData("audiodg", null, false)]
    public void Only_audiodg_from_the_system_folder_counts_as_the_audio_host(string name, string? path, bool host)
    {
        Assert.Equal(host, WindowsAudioHostIdentity.IsAudioHost(name, path, "/sys32"));
        Assert.False(WindowsAudioHostIdentity.IsAudioHost(name, path, " "));
    }
}
