using NAudio.Wave;
using PrivoTra;
using PrivoTra.Services;
using Xunit;

#pragma warning disable CS0618 // SilenceDetector takes NAudio's WaveBuffer

namespace PrivoTra.Tests.Audio;

public class SilenceAndBoundaryTests
{
    private const int Rate = 48000;
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Silence_detector_finds_the_silent_stretch_between_two_songs()
    {
        var pcm = Pcm((1000, true), (2000, false), (1000, true));
        var detector = new SilenceDetector();
        detector.Reset(silent: false);
        var silentAtMs = new List<int>();

        for (int ms = 0, offset = 0; offset < pcm.Length; ms += 10, offset += Rate / 100 * 8)
        {
            var block = pcm.AsSpan(offset, Rate / 100 * 8).ToArray();
            if (detector.Update(new WaveBuffer(block), block.Length, 10, 0.001)) silentAtMs.Add(ms);
        }

        Assert.NotEmpty(silentAtMs);
        Assert.InRange(silentAtMs.First(), 1000, 2000);
        Assert.InRange(silentAtMs.Last(), 2990, 3300);
        Assert.Equal(silentAtMs.Count - 1, (silentAtMs.Last() - silentAtMs.First()) / 10);
    }

    [Fact]
    public void Silence_detector_ignores_a_dropout_shorter_than_its_switch_delay()
    {
        var pcm = Pcm((1000, true), (100, false), (1000, true));
        var detector = new SilenceDetector();
        detector.Reset(silent: false);

        for (int offset = 0; offset < pcm.Length; offset += Rate / 100 * 8)
        {
            var block = pcm.AsSpan(offset, Rate / 100 * 8).ToArray();
            Assert.False(detector.Update(new WaveBuffer(block), block.Length, 10, 0.001));
        }
    }

    [Fact]
    public void Boundary_moves_from_the_candidate_to_just_before_the_onset_after_silence()
    {
        var result = BoundaryAnalyzer.Evaluate(Request(new WaveFormatExtensible(Rate, 32, 2), (400, false), (600, true)));

        Assert.True(result.Applied, result.Reason);
        Assert.Equal("silence_then_onset", result.Strategy);
        Assert.InRange(result.SelectedStartUtc, Start.AddMilliseconds(400 - 260), Start.AddMilliseconds(400));
    }

    [Theory]
    [InlineData(1500, 300, 32, "confirmed_onset_too_far")]
    [InlineData(1000, 0, 32, "no_clear_onset")]
    [InlineData(400, 600, 16, "unsupported_wave_format")]
    public void Boundary_stays_at_the_candidate_when_the_onset_is_not_confirmed(int silenceMs, int toneMs, int bits,
        string reason)
    {
        var format = bits == 32 ? WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2) : new WaveFormat(Rate, bits, 2);

        var result = BoundaryAnalyzer.Evaluate(Request(format, (silenceMs, false), (toneMs, true)));

        Assert.False(result.Applied);
        Assert.Equal(reason, result.Reason);
        Assert.Equal(Start, result.SelectedStartUtc);
    }

    private static BoundaryAnalysisRequest Request(WaveFormat format, params (int Ms, bool Tone)[] parts)
    {
        var pcm = Pcm(parts);
        var chunk = new BufferedAudioChunk(pcm, Start, Start.AddSeconds(pcm.Length / 8.0 / Rate), 1);
        return new BoundaryAnalysisRequest(format, new RecordingProfile { SilenceThreshold = 0.001 },
            new[] { chunk }, Start, "test", IsSmtcMode: true);
    }

    /// <summary>Float stereo PCM: a 440 Hz tone or digital silence per part.</summary>
    private static byte[] Pcm(params (int Ms, bool Tone)[] parts)
    {
        var samples = new List<float>();
        foreach (var (ms, tone) in parts)
        {
            for (int i = 0; i < Rate * ms / 1000; i++)
            {
                float value = tone ? 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / Rate) : 0f;
                samples.Add(value);
                samples.Add(value);
            }
        }
        var bytes = new byte[samples.Count * sizeof(float)];
        Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
