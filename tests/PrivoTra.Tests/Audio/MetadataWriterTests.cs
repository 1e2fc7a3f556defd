/*
 * Writes one second of silent float stereo audio, embeds lyrics with MetadataWriter.WriteLyrics,
 * and reads them back with TagLib to confirm both the text and the duration.
 */
using NAudio.Wave;
using PrivoTra;
using Xunit;
using TagFile = TagLib.File;

namespace PrivoTra.Tests.Audio;

public sealed class MetadataWriterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("privotra-tags-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Lyrics_are_written_into_the_recording_and_read_back_by_taglib()
    {
        var path = Path.Combine(_dir, "track.wav");
        // 48000 frames × 8 bytes is one second at 48 kHz stereo float.
        using (var writer = new AudioRecordingFactory(bufferedWrites: false).CreateWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
            writer.Write(new byte[48000 * 8], 0, 48000 * 8);
        // A line break and non-ASCII characters check that the text round-trips unchanged.
        const string lyrics = "First line\nSecond line – ü";

        Assert.True(MetadataWriter.WriteLyrics(path, lyrics));

        using var file = TagFile.Create(path);
        Assert.Equal(lyrics, file.Tag.Lyrics);
        // The one-second duration shows that adding the tag left the audio data intact.
        Assert.Equal(TimeSpan.FromSeconds(1), file.Properties.Duration);
    }
}
