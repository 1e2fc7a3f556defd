/*
 * Stamps each captured packet with a session id, a running sequence number and the frame where it
 * starts, so that blocks from one CaptureFrameSequence follow each other without gaps.
 * CaptureFrameSequence checks the format once. Each Next call then rejects partial frames, builds
 * a block from the current counters and advances them.
 */
using NAudio.Wave;
namespace PrivoTra;
/// <summary>An owned capture block plus its gap-free audio coordinate.</summary>
public sealed class AudioCaptureBlock : EventArgs
{
    public Guid SessionId { get; }
    public long SequenceNumber { get; }
    public long StartFrame { get; }
    public int FrameCount { get; }
    public long ArrivalTimestamp { get; }
    public WaveFormat Format { get; }
    public byte[] Buffer { get; }
    public int BytesRecorded { get; }
    internal AudioCaptureBlock(Guid sessionId, long sequenceNumber, long startFrame, long arrivalTimestamp,
        WaveFormat format, byte[] buffer, int count)
    {
        SessionId = sessionId;
        SequenceNumber = sequenceNumber;
        StartFrame = startFrame;
        // The frame count comes from whole frames, so 3840 bytes at BlockAlign 8 gives 480 frames.
        FrameCount = count / format.BlockAlign;
        ArrivalTimestamp = arrivalTimestamp;
        Format = format;
        // The caller's array is kept as it is, with no copy made.
        Buffer = buffer;
        BytesRecorded = count;
    }
}
internal sealed class CaptureFrameSequence
{
    private readonly NAudio.Wave.WaveFormat _format;
    private long _nextSequence;
    private long _nextFrame;
    public Guid SessionId { get; } = Guid.NewGuid();
    public CaptureFrameSequence(WaveFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (format.BlockAlign <= 0)
        {
            throw new ArgumentException("Invalid block alignment.", nameof(format));
        }
        _format = format;
    }
    public AudioCaptureBlock Next(byte[] buffer, int count, long arrivalTimestamp)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (count < 0 || count > buffer.Length || count % _format.BlockAlign != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count),
                "Capture packets must contain complete frames.");
        }
        // The block takes the counters before they advance, so after two 480-frame blocks the
        // third starts at frame 960.
        var block = new AudioCaptureBlock(SessionId, _nextSequence, _nextFrame, arrivalTimestamp, _format,
            buffer, count);
        // The checked arithmetic throws on overflow instead of wrapping the sequence or frame
        // position.
        _nextSequence = checked(_nextSequence + 1);
        _nextFrame = checked(_nextFrame + block.FrameCount);
        return block;
    }
}
