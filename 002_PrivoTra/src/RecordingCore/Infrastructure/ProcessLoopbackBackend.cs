using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace PrivoTra;
/// <summary>WASAPI process loopback: the audio of one application (and its child processes) only.
/// The backend watches the target process and stops with an error once it exits.</summary>
public sealed class ProcessLoopbackBackend : IAudioCaptureBackend
{
    private readonly WasapiRecorder _recorder;
    private readonly CaptureFrameSequence _sequence;
    private readonly Process _target;
    private Exception? _failure;
    /// <summary>Process loopback needs Windows 10 version 2004 (build 19041) or later.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);
    public ProcessLoopbackBackend(int processId, long startTicks)
    {
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException("Process loopback capture needs Windows 10 version 2004 or later.");
        }
        _target = Process.GetProcessById(processId);
        try
        {
            if (ApplicationAudioSources.StartTicksOf(_target) != startTicks)
            {
                throw new InvalidOperationException($"Process {processId} is no longer the selected application.");
            }
            //-- Activation completes asynchronously; wait for it off the UI synchronization context.
            _recorder = Task.Run(() => new WasapiRecorderBuilder()
                .WithProcessLoopback((uint)processId, ProcessLoopbackMode.IncludeTargetProcessTree)
                .BuildAsync()).GetAwaiter().GetResult();
        }
        catch
        {
            _target.Dispose();
            throw;
        }
        _sequence = new CaptureFrameSequence(_recorder.WaveFormat);
        _recorder.DataAvailable += OnDataAvailable;
        _recorder.RecordingStopped += OnRecorderStopped;
        _target.Exited += OnTargetExited;
        _target.EnableRaisingEvents = true;
    }
    public WaveFormat WaveFormat => _recorder.WaveFormat;
    public Guid SessionId => _sequence.SessionId;
    public event EventHandler<AudioCaptureBlock>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public void StartRecording()
    {
        if (_target.HasExited)
        {
            throw new InvalidOperationException("The recorded application has exited.");
        }
        _recorder.StartRecording();
    }
    public void StopRecording() => _recorder.StopRecording();
    public void Dispose()
    {
        _target.Exited -= OnTargetExited;
        _target.Dispose();
        _recorder.Dispose();
    }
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
    private void OnTargetExited(object? sender, EventArgs e)
    {
        Interlocked.CompareExchange(ref _failure,
            new InvalidOperationException("The recorded application has exited."), null);
        try
        {
            _recorder.StopRecording();
        }
        catch (Exception ex)
        {
            LogService.Warning("[ProcessLoopback] Stop after target exit failed", ex);
        }
    }
    private void OnRecorderStopped(object? sender, StoppedEventArgs e)
        => RecordingStopped?.Invoke(this,
            e.Exception is null && Volatile.Read(ref _failure) is { } failure ? new StoppedEventArgs(failure) : e);
}
