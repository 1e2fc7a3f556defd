namespace PrivoTra;

/// <summary>
/// 触发切歌的信号来源。
/// </summary>
internal enum CutTriggerSource
{
    /// <summary>
    /// Silence is the zero default; members number 0 to 3 in order.
    /// </summary>
    Silence,
    MediaChange,
    Timeline,
    PauseStop,
}
