namespace PrivoTra;

/// <summary>
/// 媒体元数据的强度级别。
/// </summary>
public enum MetadataStrength
{
    /// <summary>强媒体信号。</summary>
    Strong,

    /// <summary>弱媒体信号。</summary>
    Weak,
}

/// <summary>
/// 媒体变更事件种类。
/// </summary>
public enum MediaChangeKind
{
    /// <summary>媒体会话中的曲目发生变化。</summary>
    TrackChanged,

    /// <summary>媒体会话的封面图更新。</summary>
    CoverUpdated,

    /// <summary>边界脉冲。</summary>
    BoundaryPulse,

    /// <summary>媒体元数据更新。</summary>
    MetadataUpdated,
}
