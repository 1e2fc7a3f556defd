using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.Wave;
using Xunit;

namespace PrivoTra.Tests.Recording;

/// <summary>
/// A song change that SMTC reports late: the service holds the newest PCM back, cuts the old file at
/// the quiet point before the notice and carries the new song's start into the next file.
/// </summary>
[Collection(AppDataCollection.Name)]
public sealed class SegmentBoundaryTests : IDisposable
{
    private const int Rate = 48000;
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly RecordingTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Late_media_change_cuts_at_the_silent_gap_and_carries_the_new_song()
    {
        using var service = _host.CreateService();
        string wavPath = Path.Combine(_host.Root, "segment.wav");
        var writer = new DirectAudioFileWriter(wavPath, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        StartSmtcSegment(service, writer, wavPath);

        Feed(service, writer, Tone(2.0) .Concat(Silence(0.2)).Concat(Tone(0.3)).ToArray()); // notice comes 0.3 s late
        bool deferred = Call<bool>(service, "RequestCutWithBoundarySignal", CutTriggerSource.MediaChange,
            new MediaInfo { Title = "Next", Artist = "Band" }, null, null);
        for (int block = 0; block < 10 && Get(service, "writer") != null; block++)
        {
            Feed(service, writer, Tone(0.1));
            Call<object>(service, "CompletePendingTransportBoundary");
        }

        Assert.True(deferred);
        Assert.Null(Get(service, "writer"));
        var carry = (byte[])Get(service, "_sharedBoundaryCarry")!;
        double carriedSeconds = carry.Length / (Rate * 8.0);
        Assert.InRange(carriedSeconds, 1.0, 1.2); // the new song from its start (0.3 s before the notice, 0.7 s after), at most part of the gap
        var track = await SavedTrackAsync();
        Assert.InRange(track.DurationSeconds, 2.0, 2.2); // the old song and at most the gap
    }

    private static void StartSmtcSegment(RecordingService service, IAudioFileWriter writer, string wavPath)
    {
        Set(service, "writer", writer);
        Set(service, "currentWavPath", wavPath);
        Set(service, "isSilent", false);
        Set(service, "_currentSegmentationIsSmtc", true);
        Set(service, "_currentSegmentId", 1L);
        Call<object>(service, "RegisterCorrelationForWavPath", wavPath, "corr-boundary");
        Call<object>(service, "SetState", RecordingState.Recording);
    }

    private static void Feed(RecordingService service, IAudioFileWriter writer, float[] samples)
    {
        byte[] pcm = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        Call<object>(service, "BufferOrPersistAudio", writer, pcm, 0, pcm.Length);
    }

    private static float[] Tone(double seconds) => Enumerable.Range(0, (int)(seconds * Rate))
        .SelectMany(i => Enumerable.Repeat(0.4f * MathF.Sin(2 * MathF.PI * 330 * i / Rate), 2)).ToArray();

    private static float[] Silence(double seconds) => new float[(int)(seconds * Rate) * 2];

    private static async Task<PrivoTra.Core.Data.RecordedTrack> SavedTrackAsync()
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            var tracks = RecordingTestHost.Tracks();
            if (tracks.Length > 0)
                return Assert.Single(tracks);
            await Task.Delay(100);
        }
        throw new TimeoutException("The closed segment was not saved.");
    }

    private static object? Get(RecordingService service, string field) => typeof(RecordingService).GetField(field, Members)!.GetValue(service);

    private static void Set(RecordingService service, string field, object value) => typeof(RecordingService).GetField(field, Members)!.SetValue(service, value);

    private static T Call<T>(RecordingService service, string method, params object?[] args)
        => (T)typeof(RecordingService).GetMethod(method, Members)!.Invoke(service, args)!;
}
