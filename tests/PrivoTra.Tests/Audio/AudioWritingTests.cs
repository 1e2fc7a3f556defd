/*
 * Checks that a segment writer from AudioRecordingFactory turns float stereo PCM blocks into a WAV
 * whose format, duration and sample bytes match what was written. The "segments" subfolder is
 * never created here, so the writer has to create it. Each test instance gets its own temporary
 * folder, deleted on Dispose.
 */
using NAudio.Wave;
using PrivoTra;
using Xunit;

namespace PrivoTra.Tests.Audio;

public sealed class AudioWritingTests : IDisposable
{
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private readonly string _dir = Directory.CreateTempSubdirectory("privotra-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Factory_writers_turn_pcm_blocks_into_a_wav_of_the_right_length_and_format()
    {
        var factory = new AudioRecordingFactory(true);
        var path = Path.Combine(_dir, "segments", "track.wav");
        // Five blocks of 4800 frames each; at 8 bytes per float stereo frame, every block is 38400
        // bytes.
        var blocks = Enumerable.Range(0, 5).Select(i => Frames(4800, i)).ToArray();

        using (var writer = factory.CreateSegmentWriter(path, Format))
        {
            foreach (var block in blocks) writer.Write(block, 0, block.Length);
            // The writer's Length counts the data bytes written so far: 5 × 38400 = 192000.
            Assert.Equal(blocks.Sum(b => b.Length), writer.Length);
        }

        using var reader = new WaveFileReader(path);
        Assert.Equal(Format, reader.WaveFormat);
        // 5 × 4800 = 24000 frames at 48000 Hz gives exactly 0.5 seconds.
        Assert.Equal(TimeSpan.FromMilliseconds(500), reader.TotalTime);
        Assert.Equal(blocks.SelectMany(b => b), ReadAll(reader));
    }

    /// <summary>Float stereo frames whose values are distinct per block.</summary>
    private static byte[] Frames(int frames, int seed)
    {
        // Stereo means two samples per frame. The seed shifts the sine wave so each block holds
        // different bytes, which lets a misordered block show up in the comparison.
        var samples = Enumerable.Range(0, frames * 2).Select(i => (float)Math.Sin(seed + i * 0.01) * 0.5f).ToArray();
        var bytes = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static byte[] ReadAll(WaveFileReader reader)
    {
        // Reads the whole data chunk in one call and asserts that the read returned every byte.
        using (reader)
        {
            var data = new byte[reader.Length];
            Assert.Equal(data.Length, reader.Read(data));
            return data;
        }
    }
}
