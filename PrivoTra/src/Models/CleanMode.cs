namespace PrivoTra;

/// <summary>
/// 清理模式。
/// </summary>
public enum CleanMode
{
    /// <summary>
    /// ShortAudio is the zero default, held by any unassigned field.
    /// </summary>
    ShortAudio,
    AllTracks,
}
