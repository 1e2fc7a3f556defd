/*
 * Feeds numbered capture packets from CaptureFrameSequence into an OrderedAudioStream. The
 * stream's callback writes each event's audio to a WAV writer, and the WAV's bytes show whether
 * packets arrived in order. A second test skips one sequence number to check that a gap stops the
 * stream.
 */
using NAudio.Wave;
using PrivoTra;
using Xunit;

namespace PrivoTra.Tests.Audio;

public sealed class CaptureStreamTests : IDisposable
{
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private readonly string _dir = Directory.CreateTempSubdirectory("privotra-stream-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Capture_blocks_pass_the_ordered_stream_into_the_writer_in_order()
    {
        var path = Path.Combine(_dir, "capture.wav");
        var sequence = new CaptureFrameSequence(Format);
        var writer = new AudioRecordingFactory().CreateWriter(path, Format);
        // The stream is bound to the sequence's SessionId, and its callback receives each posted
        // event in order.
        var stream = new OrderedAudioStream(sequence.SessionId, e => writer.Write(e.Audio!.Buffer, 0, e.Audio.BytesRecorded));
        // Twenty packets of 480 frames × 8 bytes = 3840 bytes each, filled with their index 1 to
        // 20 so that order is visible in the output file.
        var packets = Enumerable.Range(1, 20).Select(i => Enumerable.Repeat((byte)i, 480 * 8).ToArray()).ToList();

        foreach (var packet in packets)
        {
            Assert.True(stream.TryPostAudio(sequence.Next(packet, packet.Length, 0)));
            Array.Clear(packet); // the stream owns a copy, as the capture buffer is reused
        }
        // Completion is awaited before the writer is disposed, so every posted packet has been
        // written before the file is closed.
        await stream.CompleteAsync();
        writer.Dispose();

        using var reader = new WaveFileReader(path);
        var data = new byte[reader.Length];
        Assert.Equal(data.Length, reader.Read(data));
        Assert.Equal(Enumerable.Range(1, 20).SelectMany(i => Enumerable.Repeat((byte)i, 480 * 8)), data);
    }

    [Fact]
    public async Task A_gap_in_the_capture_sequence_stops_the_stream()
    {
        var sequence = new CaptureFrameSequence(Format);
        var stream = new OrderedAudioStream(sequence.SessionId, _ => { });
        var packet = new byte[480 * 8];

        Assert.True(stream.TryPostAudio(sequence.Next(packet, packet.Length, 0)));
        // The sequence number advances without the packet being posted. The next post then sees a
        // gap: it is refused, and Completion faults with InvalidOperationException.
        sequence.Next(packet, packet.Length, 0); // lost packet
        Assert.False(stream.TryPostAudio(sequence.Next(packet, packet.Length, 0)));

        await Assert.ThrowsAsync<InvalidOperationException>(() => stream.Completion);
    }
}
