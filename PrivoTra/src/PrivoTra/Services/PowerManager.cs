/*
 * Keeps Windows from sleeping while recording by calling SetThreadExecutionState. PreventSleep
 * sets the continuous system-required state, and AllowSleep sets continuous alone, which clears
 * it. The state belongs to the calling thread, so Apply reposts itself to the WPF dispatcher
 * thread when it is called from elsewhere.
 */
using System.Runtime.InteropServices;

namespace PrivoTra;

/// <summary>
/// 录音期间阻止 Windows 进入睡眠（SetThreadExecutionState）。
/// 状态属于调用线程，所以两次调用都放到 UI 线程上执行。
/// </summary>
public static class PowerManager
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static void PreventSleep() => Apply(ES_CONTINUOUS | ES_SYSTEM_REQUIRED, "prevent sleep");

    public static void AllowSleep() => Apply(ES_CONTINUOUS, "allow sleep");

    private static void Apply(uint flags, string action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // BeginInvoke does not wait, so the caller returns before the state is applied. With no
        // Application there is no dispatcher, and the call runs on the current thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Apply(flags, action));
            return;
        }

        try
        {
            // A return of 0 means the call failed; any other value is the previous state and means
            // success.
            if (SetThreadExecutionState(flags) == 0)
                LogService.Warning($"[Power] SetThreadExecutionState failed ({action}), error {Marshal.GetLastWin32Error()}");
            else
                LogService.Info($"[Power] {action}");
        }
        catch (Exception ex)
        {
            LogService.Warning($"[Power] Failed to {action}", ex);
        }
    }
}
