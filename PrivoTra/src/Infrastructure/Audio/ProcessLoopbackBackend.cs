using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.Threading.Tasks;
namespace PrivoTra;
/// <summary>WASAPI process loopback: the audio of one application (and its child processes) only.</summary>
public sealed class ProcessLoopbackBackend : WasapiLoopbackBackend
{
    /// <summary>Process loopback needs Windows 10 version 2004 (build 19041) or later.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);
    /// <summary>
    /// The process id and start ticks together identify the chosen application. The recorder is
    /// built before the base constructor attaches its handlers.
    /// </summary>
    public ProcessLoopbackBackend(int processId, long startTicks)
        : base(CreateRecorder(processId, startTicks))
    {
    }
    private static WasapiRecorder CreateRecorder(int processId, long startTicks)
    {
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException("Process loopback capture needs Windows 10 version 2004 or later.");
        }
        // Process.GetProcessById throws ArgumentException when no process has this id.
        using var target = Process.GetProcessById(processId);
        // A reused process id carries different start ticks. A mismatch means the selected
        // application has exited.
        if (ApplicationAudioSources.StartTicksOf(target) != startTicks)
        {
            throw new InvalidOperationException($"Process {processId} is no longer the selected application.");
        }
        //-- Activation completes asynchronously; wait for it off the UI synchronization context.
        return Task.Run(() => new WasapiRecorderBuilder()
            .WithProcessLoopback((uint)processId, ProcessLoopbackMode.IncludeTargetProcessTree)
            .BuildAsync()).GetAwaiter().GetResult();
    }
}
