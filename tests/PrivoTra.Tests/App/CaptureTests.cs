/*
 * Checks that DeferredPcmTail passes only audio older than its hold to the write callback, and
 * that IsAudioHost accepts a process only by its name together with a normalized path inside the
 * system folder.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace PrivoTra.Tests.App;

public class CaptureTests
{
    /// <summary>
    /// Sample values equal frame numbers, so the bytes show which frames went where.
    /// </summary>
    private static byte[] Frames(int from, int count)
        => MemoryMarshal.AsBytes(Enumerable.Range(from, count).Select(i => (float)i).ToArray().AsSpan()).ToArray();

    private static float[] Floats(IEnumerable<byte> bytes) => MemoryMarshal.Cast<byte, float>(bytes.ToArray()).ToArray();

    [Fact]
    public void Deferred_tail_holds_back_the_newest_audio_and_writes_what_is_older()
    {
        var written = new List<byte>();
        void Write(byte[] data, int offset, int count) => written.AddRange(data.AsSpan(offset, count).ToArray());
        // At 1000 Hz mono, 100 ms is 100 frames (400 bytes). The first 60 frames are all held.
        // Adding frames 60 to 139 makes 140, so frames 0 to 39 are written.
        var tail = new DeferredPcmTail(sampleRate: 1000, channels: 1, holdMs: 100);

        tail.Append(Frames(0, 60), 0, 60 * 4, Write);
        Assert.Empty(written);
        var second = Frames(50, 90);
        tail.Append(second, 10 * 4, 80 * 4, Write);

        Assert.Equal(Enumerable.Range(0, 40).Select(i => (float)i), Floats(written));
        Assert.Equal((40L, 140L, 400), (tail.StartFrame, tail.EndFrame, tail.BufferedBytes));
        Assert.Equal(Enumerable.Range(40, 100).Select(i => (float)i), Floats(tail.Snapshot()));
    }

    [Theory]
    [InlineData("AudioDG", "/SYS32/sub/../AUDIODG.EXE", true)]
    [InlineData("audiodg", "/tmp/audiodg.exe", false)]
    [InlineData("svchost", "/sys32/audiodg.exe", false)]
    [InlineData("audiodg", null, false)]
    public void Only_audiodg_from_the_system_folder_counts_as_the_audio_host(string name, string? path, bool host)
    {
        // Name and path compare ignoring case after ".." is resolved; a blank system folder
        // rejects every row.
        Assert.Equal(host, WindowsAudioHostIdentity.IsAudioHost(name, path, "/sys32"));
        Assert.False(WindowsAudioHostIdentity.IsAudioHost(name, path, " "));
    }
}
