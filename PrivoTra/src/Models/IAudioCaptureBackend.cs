using NAudio.Wave;

namespace PrivoTra;

/// <summary>
/// 音频采集后端接口，抽象 WASAPI 等底层音频采集实现。
/// <para>定义音频采集会话的启动、停止以及数据可用/停止事件协议。</para>
/// </summary>
public interface IAudioCaptureBackend : IDisposable
{
    /// <summary>采集后端使用的波形格式。</summary>
    WaveFormat WaveFormat { get; }

    /// <summary>音频采集会话的唯一标识。</summary>
    Guid SessionId { get; }

    /// <summary>音频数据块到达时触发的事件。</summary>
    event EventHandler<AudioCaptureBlock>? DataAvailable;

    /// <summary>音频采集会话停止时触发的事件，包含停止原因。</summary>
    event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>开始音频采集。</summary>
    void StartRecording();

    /// <summary>停止音频采集。</summary>
    void StopRecording();
}
