/*
 * Records where a capture packet ends and when it arrived, and compares the newest delivered
 * packet with the newest processed one to report, as one diagnostic text line, how much captured
 * audio is still waiting. Describe reports the comparison as unavailable when either side is
 * missing, belongs to another session or uses a different sample rate. It reports a snapshot race
 * when the processed side appears to be ahead of the delivered side.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PrivoTra;

internal sealed record CaptureBoundaryObservation(
    Guid SessionId, long Sequence, long EndFrame, int PacketFrames,
    int SampleRate, long ArrivalTicks)
{
    /// <summary>
    /// EndFrame is the frame just past the packet, and the checked addition throws on overflow
    /// instead of wrapping.
    /// </summary>
    public static CaptureBoundaryObservation From(AudioCaptureBlock block)
        => new(block.SessionId, block.SequenceNumber,
            checked(block.StartFrame + block.FrameCount), block.FrameCount,
            block.Format.SampleRate, block.ArrivalTimestamp);

    public static string Describe(
        Guid activeSession, CaptureBoundaryObservation? delivered,
        CaptureBoundaryObservation? processed, long nowTicks)
    {
        if (delivered is null || processed is null || delivered.SessionId != activeSession
            || processed.SessionId != activeSession || delivered.SampleRate != processed.SampleRate)
            return "available=False, reason=session_or_format_unavailable, hardwareClockMapped=False";
        if (delivered.Sequence < processed.Sequence || delivered.EndFrame < processed.EndFrame)
            return "available=False, reason=snapshot_race, hardwareClockMapped=False";

        // Example: delivered EndFrame 96000 and processed EndFrame 48000 at 48000 Hz gives 48000
        // frames, shown as 1000.000 ms; Math.Max keeps a zero rate from dividing by zero.
        var unprocessed = delivered.EndFrame - processed.EndFrame;
        // Ages convert Stopwatch tick differences to milliseconds.
        var deliveredAgeMs = (nowTicks - delivered.ArrivalTicks) * 1000.0 / Stopwatch.Frequency;
        var processedAgeMs = (nowTicks - processed.ArrivalTicks) * 1000.0 / Stopwatch.Frequency;
        return FormattableString.Invariant(
            $"available=True, captureSession={activeSession:N}, deliveredSeq={delivered.Sequence}, processedSeq={processed.Sequence}, deliveredFrame={delivered.EndFrame}, processedFrame={processed.EndFrame}, unprocessedDeliveredFrames={unprocessed}, unprocessedAudioMs={unprocessed * 1000.0 / Math.Max(1, delivered.SampleRate):F3}, lastPacketFrames={delivered.PacketFrames}, arrivalAgeMs={deliveredAgeMs:F3}, processedArrivalAgeMs={processedAgeMs:F3}, hardwareClockMapped=False");
    }
}
