/*
 * Adapts an NAudio WasapiRecorder to IAudioCaptureBackend. The recorder's span-based callback
 * becomes AudioCaptureBlock events that carry a copied buffer and are numbered by
 * CaptureFrameSequence. The public constructor records loopback from one render device; the
 * protected one accepts any prebuilt recorder, which ProcessLoopbackBackend uses for per-process
 * capture.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
namespace PrivoTra;
/// <summary>WASAPI loopback capture of one render device, delivered as owned, gap-free blocks.</summary>
public class WasapiLoopbackBackend : IAudioCaptureBackend
{
    private readonly WasapiRecorder _recorder;
    private readonly CaptureFrameSequence _sequence;
    public WasapiLoopbackBackend(MMDevice device)
        : this(new WasapiRecorderBuilder().WithDevice(device).WithLoopbackCapture().Build())
    {
    }
    protected WasapiLoopbackBackend(WasapiRecorder recorder)
    {
        _recorder = recorder;
        // The sequence is created from the recorder's wave format and provides the id exposed as
        // SessionId.
        _sequence = new CaptureFrameSequence(_recorder.WaveFormat);
        _recorder.DataAvailable += OnDataAvailable;
        _recorder.RecordingStopped += (_, e) => RecordingStopped?.Invoke(this, e);
    }
    public WaveFormat WaveFormat => _recorder.WaveFormat;
    public Guid SessionId => _sequence.SessionId;
    public event EventHandler<AudioCaptureBlock>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public void StartRecording() => _recorder.StartRecording();
    public void StopRecording() => _recorder.StopRecording();
    public void Dispose() => _recorder.Dispose();
    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition,
        long qpcPosition)
    {
        // Empty callbacks produce no block, so no zero-length block is numbered by the sequence.
        if (buffer.IsEmpty)
        {
            return;
        }
        //-- The span is only valid during the callback; the block owns a copy.
        var owned = buffer.ToArray();
        // The timestamp is the Stopwatch tick taken at delivery, not the device or QPC position
        // passed to the callback.
        DataAvailable?.Invoke(this, _sequence.Next(owned, owned.Length, Stopwatch.GetTimestamp()));
    }
}
