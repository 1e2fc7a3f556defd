/*
 * Holds the most recent captured float PCM, about holdMs of it, and passes older frames to a
 * caller-supplied write callback as new data arrives. StartFrame counts frames already written out
 * and EndFrame counts frames appended, and the queued chunks hold exactly the frames between the
 * two. SplitAt writes everything before a chosen frame and hands back the rest, leaving the window
 * empty.
 */
namespace PrivoTra;

/// <summary>
/// PCM window retained in capture order across one capture-boundary transition.
///
/// Not thread-safe; the owner must serialise access.
/// </summary>
internal sealed class DeferredPcmTail
{
    /// <summary>
    /// Offset marks how many bytes of this chunk have already been passed to the write callback.
    /// </summary>
    private sealed class Chunk
    {
        public Chunk(byte[] data) => Data = data;
        public byte[] Data { get; }
        public int Offset { get; set; }
    }

    private readonly Queue<Chunk> _chunks = new();
    private readonly int _blockAlign;
    private readonly long _holdFrames;

    public long StartFrame { get; private set; }
    public long EndFrame { get; private set; }
    public int BufferedBytes => checked((int)((EndFrame - StartFrame) * _blockAlign));

    public DeferredPcmTail(int sampleRate, int channels, int holdMs = 1300)
    {
        if (sampleRate <= 0 || channels <= 0 || holdMs <= 0)
            throw new ArgumentOutOfRangeException();
        // Frames are sized as 4-byte float samples per channel.
        _blockAlign = checked(channels * sizeof(float));
        // Example: 48000 Hz and the default 1300 ms give 62400 retained frames.
        _holdFrames = sampleRate * (long)holdMs / 1000;
    }

    public void Append(byte[] data, int offset, int count, Action<byte[], int, int> write)
    {
        if (count % _blockAlign != 0)
            throw new ArgumentException("Partial PCM frame.");
        if (count == 0) return;
        // Copying lets the caller reuse its buffer right after Append returns.
        var owned = data.AsSpan(offset, count).ToArray();
        _chunks.Enqueue(new Chunk(owned));
        EndFrame += count / _blockAlign;
        // Writes out the oldest frames so no more than _holdFrames stay buffered.
        DrainTo(Math.Max(StartFrame, EndFrame - _holdFrames), write);
    }

    public byte[] Snapshot()
    {
        var result = new byte[BufferedBytes];
        int offset = 0;
        foreach (var chunk in _chunks)
        {
            var count = chunk.Data.Length - chunk.Offset;
            chunk.Data.AsSpan(chunk.Offset, count).CopyTo(result.AsSpan(offset));
            offset += count;
        }
        return result;
    }

    public void DrainTo(long frame, Action<byte[], int, int> write)
    {
        if (frame < StartFrame || frame > EndFrame)
            throw new ArgumentOutOfRangeException(nameof(frame));
        while (StartFrame < frame)
        {
            var chunk = _chunks.Peek();
            // Bounded by the bytes left in the head chunk. Chunk lengths and offsets stay whole
            // frames, so StartFrame advances by exact frames.
            var count = (int)Math.Min((frame - StartFrame) * _blockAlign, chunk.Data.Length - chunk.Offset);
            write(chunk.Data, chunk.Offset, count);
            chunk.Offset += count;
            StartFrame += count / _blockAlign;
            if (chunk.Offset == chunk.Data.Length)
                _chunks.Dequeue();
        }
    }

    /// <summary>Writes the frames before the split point and returns the retained remainder, possibly empty.</summary>
    public byte[] SplitAt(long frame, Action<byte[], int, int> write)
    {
        DrainTo(frame, write);
        var remainder = Snapshot();
        _chunks.Clear();
        // The window is empty afterwards, but the frame counters keep counting from EndFrame.
        StartFrame = EndFrame;
        return remainder;
    }
}
