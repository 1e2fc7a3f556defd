/*
 * Declares shared enums for recording, upsell, sample-rate and segment states, plus string
 * constants for schedule status and recurrence labels.
 */
namespace PrivoTra;

/// <summary>
/// Members take implicit values from declaration order, starting at zero, so Idle is the default
/// and reordering changes the numbers.
/// </summary>
public enum RecordingState
{
    Idle,
    Listening,
    Recording
}

public enum PlaceholderTarget
{
    Recording,
    Converting
}

public enum UpsellAction
{
    None,
    Buy,
    EnterKey,
    Close
}

public enum OutputSampleRateMode
{
    Auto,
    KeepSourceSampleRate,
    Force48000
}

internal enum SegmentLifecycleState
{
    Idle,
    Listening,
    Recording,
    Finalizing,
}

internal enum SmtcIdentityDisposition
{
    Current,
    Successor,
    Ignore
}

/// <summary>
/// Values are readable text with spaces and parentheses, so identifiers differ from stored strings.
/// </summary>
internal static class ScheduleStatusCodes
{
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string StoppedManual = "Stopped (Manual)";
    public const string Done = "Done";
    public const string Expired = "Expired";
    public const string SkippedMissed = "Skipped (Missed)";
    public const string SkippedOverlap = "Skipped (Overlap)";
    public const string SkippedBusy = "Skipped (Busy)";
    public const string FailedToStart = "Failed to Start";
    public const string Disabled = "Disabled";
}

/// <summary>
/// Holds one recurrence label.
/// </summary>
internal static class ScheduleRecurrenceCodes
{
    public const string OnceToday = "Once Today";
}
