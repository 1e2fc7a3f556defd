using NAudio.CoreAudioApi;

namespace PrivoTra;

/// <summary>
/// 音频设备管理器接口，定义音频渲染设备的查询和获取方法。
/// </summary>
public interface IAudioDeviceManager
{
    /// <summary>
    /// 获取当前系统中所有可用的音频渲染设备。
    /// </summary>
    /// <returns>音频渲染设备信息集合。</returns>
    IEnumerable<AudioDeviceInfo> GetRenderDevices();

    /// <summary>
    /// 根据设备 ID 获取音频渲染设备；如果未找到指定设备，则返回默认设备。
    /// </summary>
    /// <param name="deviceId">目标设备 ID；为空时直接返回默认设备。</param>
    /// <returns>匹配的 NAudio MMDevice 实例；无设备可用时返回 <c>null</c>。</returns>
    MMDevice? GetDeviceByIdOrDefault(string? deviceId);
}
