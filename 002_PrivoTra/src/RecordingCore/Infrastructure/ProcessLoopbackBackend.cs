using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.Threading.Tasks;
namespace PrivoTra;
/// <summary>WASAPI process loopback: the audio of one application (and its child processes) only.</summary>
public sealed class ProcessLoopbackBackend : IAudioCaptureBackend
{
    private readonly WasapiRecorder _recorder;
    private readonly CaptureFrameSequence _sequence;
    /// <summary>Process loopback needs Windows 10 version 2004 (build 19041) or later.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);
    public ProcessLoopbackBackend(int processId, long startTicks)
    {
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException("Process loopback capture needs Windows 10 version 2004 or later.");
        }
        using var target = Process.GetProcessById(processId);
        if (ApplicationAudioSources.StartTicksOf(target) != startTicks)
        {
            throw new InvalidOperationException($"Process {processId} is no longer the selected application.");
        }
        //-- Activation completes asynchronously; wait for it off the UI synchronization context.
        _recorder = Task.Run(() => new WasapiRecorderBuilder()
            .WithProcessLoopback((uint)processId, ProcessLoopbackMode.IncludeTargetProcessTree)
            .BuildAsync()).GetAwaiter().GetResult();
        _sequence = new CaptureFrameSequence(_recorder.WaveFormat);
        _recorder.DataAvailable += OnDataAvailable;
        _recorder.RecordingStopped += OnRecorderStopped;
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
        if (buffer.IsEmpty)
        {
            return;
        }
        //-- The span is only valid during the callback; the block owns a copy.
        var owned = buffer.ToArray();
        DataAvailable?.Invoke(this, _sequence.Next(owned, owned.Length, Stopwatch.GetTimestamp()));
    }
    private void OnRecorderStopped(object? sender, StoppedEventArgs e) => RecordingStopped?.Invoke(this, e);
}
