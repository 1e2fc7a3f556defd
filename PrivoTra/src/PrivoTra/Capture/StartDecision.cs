namespace PrivoTra;

/// <summary>
/// Outcome of the start policy: trigger names and force-window state are encoded
/// as strings/bools.
/// </summary>
/// <param name="ShouldStartCandidate">True when the segment detector asked the recorder to enter Recording.</param>
/// <param name="Trigger">"threshold", "forceWindow", or "none".</param>
/// <param name="IsForceWindow">Set when the decision originated from the force window.</param>
/// <param name="EvidencePeak">Peak used as evidence for the start.</param>
/// <param name="DebounceHoldMs">Hold-timer position used by debounce.</param>
/// <param name="ForceWindowRemainingMs">Remaining force window at decision time, if applicable.</param>
internal readonly record struct StartDecision(
    bool ShouldStartCandidate,
    string Trigger,
    bool IsForceWindow,
    float EvidencePeak,
    int DebounceHoldMs,
    long ForceWindowRemainingMs)
{
    /// <summary>
    /// Waiting carries no evidence peak, and is never marked as a force-window decision even when
    /// time remains on it.
    /// </summary>
    public static StartDecision Wait(int debounceHoldMs, long forceWindowRemainingMs = 0) =>
        new(false, "none", false, 0f, debounceHoldMs, forceWindowRemainingMs);

    /// <summary>
    /// Threshold starts always report zero force-window time. Only StartByForceWindow sets
    /// IsForceWindow.
    /// </summary>
    public static StartDecision StartByThreshold(float evidencePeak, int debounceHoldMs) =>
        new(true, "threshold", false, evidencePeak, debounceHoldMs, 0);

    public static StartDecision StartByForceWindow(float evidencePeak, int debounceHoldMs, long forceWindowRemainingMs) =>
        new(true, "forceWindow", true, evidencePeak, debounceHoldMs, forceWindowRemainingMs);
}
