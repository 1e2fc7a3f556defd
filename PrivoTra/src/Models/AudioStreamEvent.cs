namespace PrivoTra;

/// <summary>
/// 音频流事件类型。
/// </summary>
public enum AudioStreamEventKind
{
    /// <summary>音频采样数据块。</summary>
    Audio,

    /// <summary>边界事件。</summary>
    Boundary
}
