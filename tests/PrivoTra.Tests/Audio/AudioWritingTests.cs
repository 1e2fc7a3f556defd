using NAudio.Wave;
using PrivoTra;
using Xunit;

namespace PrivoTra.Tests.Audio;

public sealed class AudioWritingTests : IDisposable
{
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private readonly string _dir = Directory.CreateTempSubdirectory("privotra-audio-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    [InlineData(false, true)]
    public void Factory_writers_turn_pcm_blocks_into_a_wav_of_the_right_length_and_format(bool buffered, bool segment)
    {
        var factory = new AudioRecordingFactory(buffered);
        var path = Path.Combine(_dir, "segments", "track.wav");
        if (!segment) Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var blocks = Enumerable.Range(0, 5).Select(i => Frames(4800, i)).ToArray();

        using (var writer = segment ? factory.CreateSegmentWriter(path, Format) : factory.CreateWriter(path, Format))
        {
            foreach (var block in blocks) writer.Write(block, 0, block.Length);
            Assert.Equal(blocks.Sum(b => b.Length), writer.Length);
        }

        using var reader = new WaveFileReader(path);
        Assert.Equal(Format, reader.WaveFormat);
        Assert.Equal(TimeSpan.FromMilliseconds(500), reader.TotalTime);
        Assert.Equal(blocks.SelectMany(b => b), ReadAll(reader));
    }

    [Fact]
    public void Boundary_tail_writer_hands_the_shared_prefix_to_its_successor()
    {
        var format = new WaveFormatExtensible(48000, 32, 2); // WASAPI mix format
        var audio = Frames(1000, 1);
        using (var old = new BoundaryTailAudioFileWriter(new DirectAudioFileWriter(Path.Combine(_dir, "old.wav"), format), 400))
        using (var next = new BoundaryTailAudioFileWriter(new DirectAudioFileWriter(Path.Combine(_dir, "next.wav"), format), 400))
        {
            old.Write(audio, 0, audio.Length);
            Assert.Equal(600, old.EarliestRetainedFrame);

            Assert.True(old.TryTransferTailTo(next, 700, out var reason), reason);
            Assert.Throws<InvalidOperationException>(() => old.Write(audio, 0, 8));
            next.Write(audio, 0, 8);
        }

        Assert.Equal(audio.Take(700 * 8), ReadAll(new WaveFileReader(Path.Combine(_dir, "old.wav"))));
        Assert.Equal(audio.Skip(700 * 8).Concat(audio.Take(8)), ReadAll(new WaveFileReader(Path.Combine(_dir, "next.wav"))));
    }

    [Theory]
    [InlineData(500, false, "boundary_outside_retained_audio")]
    [InlineData(700, true, "format_mismatch")]
    public void Boundary_tail_transfer_is_refused_and_the_old_segment_keeps_recording(long boundaryFrame,
        bool otherFormat, string expected)
    {
        var audio = Frames(1000, 1);
        using var old = new BoundaryTailAudioFileWriter(new DirectAudioFileWriter(Path.Combine(_dir, "old.wav"), Format), 400);
        using var next = new BoundaryTailAudioFileWriter(new DirectAudioFileWriter(Path.Combine(_dir, "next.wav"),
            otherFormat ? WaveFormat.CreateIeeeFloatWaveFormat(44100, 2) : Format), 400);
        old.Write(audio, 0, audio.Length);

        Assert.False(old.TryTransferTailTo(next, boundaryFrame, out var reason));
        Assert.Equal(expected, reason);
        old.Write(audio, 0, audio.Length);
        Assert.Equal(2 * audio.Length, old.Length);
    }

    /// <summary>Float stereo frames whose values are distinct per block.</summary>
    private static byte[] Frames(int frames, int seed)
    {
        var samples = Enumerable.Range(0, frames * 2).Select(i => (float)Math.Sin(seed + i * 0.01) * 0.5f).ToArray();
        var bytes = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static byte[] ReadAll(WaveFileReader reader)
    {
        using (reader)
        {
            var data = new byte[reader.Length];
            Assert.Equal(data.Length, reader.Read(data));
            return data;
        }
    }
}
