/*
 * Post overwrites the slot atomically, so a reader that falls behind sees only the newest peak.
 * Take and Clear both empty the slot, and Take also returns what was there.
 */
using PrivoTra.Core.Models;

namespace PrivoTra;

/// <summary>
/// 音量峰值通知邮箱：采集线程投递最新值，UI 定时器取走；只保留最新一条。
/// </summary>
internal sealed class RecordingVolumeNotification
{
    private VolumeChangedEventArgs? _latest;

    public void Post(VolumeChangedEventArgs e) => Interlocked.Exchange(ref _latest, e);

    /// <summary>取走最新通知；没有新通知时返回 <c>null</c>。</summary>
    public VolumeChangedEventArgs? Take() => Interlocked.Exchange(ref _latest, null);

    public void Clear() => Interlocked.Exchange(ref _latest, null);
}
