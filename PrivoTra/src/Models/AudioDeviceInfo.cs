namespace PrivoTra;

/// <summary>
/// 音频渲染设备信息。
/// </summary>
public sealed class AudioDeviceInfo
{
    /// <summary>设备 ID；空字符串表示自动使用默认设备。</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>设备显示名称。</summary>
    public string Name { get; set; } = string.Empty;
}
