namespace PrivoTra;

/// <summary>
/// 采集格式模式。
/// </summary>
public enum CaptureFormatMode
{
    /// <summary>优先使用设备原生格式。</summary>
    NativePreferred,

    /// <summary>统一为 48kHz。</summary>
    ForceUnified48k,
}
