namespace PrivoTra;

/// <summary>
/// 自动跟随的界面状态。
/// </summary>
public enum AutoFollowUiState
{
    /// <summary>
    /// Locked is the zero default, held by any unassigned field.
    /// </summary>
    Locked,
    Waiting,
    Confirming,
    Switched,
}
