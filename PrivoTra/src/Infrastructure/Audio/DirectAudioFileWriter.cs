/*
 * Writes audio straight to a WAV file through NAudio's WaveFileWriter, exposing its format, length
 * and duration and forwarding write, flush and dispose unchanged.
 */
using NAudio.Wave;

namespace PrivoTra;

public sealed class DirectAudioFileWriter : IAudioFileWriter, IDisposable
{
    private readonly WaveFileWriter _writer;

    public DirectAudioFileWriter(string path, WaveFormat format)
    {
        _writer = new WaveFileWriter(path, format);
    }

    public WaveFormat WaveFormat => _writer.WaveFormat;
    public long Length => _writer.Length;
    public TimeSpan TotalTime => _writer.TotalTime;
    public void Write(byte[] buffer, int offset, int count) => _writer.Write(buffer, offset, count);
    public void Flush() => _writer.Flush();
    public void Dispose() => _writer.Dispose();
}
