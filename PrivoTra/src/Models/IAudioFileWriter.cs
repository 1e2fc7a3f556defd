using NAudio.Wave;

namespace PrivoTra;

/// <summary>
/// 音频文件写入器接口，定义统一的音频写入协议。
/// </summary>
public interface IAudioFileWriter : IDisposable
{
    /// <summary>写入器当前使用的波形格式。</summary>
    WaveFormat WaveFormat { get; }

    /// <summary>已写入的数据总字节数。</summary>
    long Length { get; }

    /// <summary>已写入的音频总时长。</summary>
    TimeSpan TotalTime { get; }

    /// <summary>
    /// 写入一段音频数据。
    /// </summary>
    /// <param name="buffer">待写入的字节缓冲区。</param>
    /// <param name="offset">缓冲区中数据的起始偏移量。</param>
    /// <param name="count">要写入的字节数。</param>
    void Write(byte[] buffer, int offset, int count);

    /// <summary>将缓冲区数据刷新到底层存储。</summary>
    void Flush();
}
