/*
 * Runs segment-finishing jobs one after another, and finds a quiet frame in interleaved 32-bit
 * float PCM near a segment boundary. The queue chains each job onto the previous one so jobs run
 * in order, and it counts unfinished jobs so callers can see when eight or more are outstanding.
 * The finder either builds a search span around a candidate frame and passes it to another
 * resolver, or scans the last few hundred milliseconds itself for a quiet valley followed by
 * louder sound.
 */
namespace PrivoTra;

internal sealed class SegmentStorageQueue
{
    private const int MaxPendingSegments = 8;
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;
    private int _pending;

    /// <summary>
    /// Saturation is only reported; Enqueue still accepts jobs past the limit.
    /// </summary>
    public bool IsSaturated => Volatile.Read(ref _pending) >= MaxPendingSegments;

    public Task Completion { get { lock (_gate) return _tail; } }

    public Task<bool> Enqueue(Func<Task<bool>> finish)
    {
        Task previous;
        lock (_gate)
        {
            previous = _tail;
            Interlocked.Increment(ref _pending);
            var next = Task.Run(async () =>
            {
                try
                {
                    // A failed or canceled earlier job does not stop this one, because only the
                    // ordering is taken from it.
                    await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                    return await finish().ConfigureAwait(false);
                }
                finally { Interlocked.Decrement(ref _pending); }
            });
            _tail = next;
            return next;
        }
    }
}

internal static class SharedBoundaryFinder
{
    public static SpytifyBoundaryFinder.Result FindAround(
        ReadOnlySpan<byte> pcm, int sampleRate, int channels, int candidateFrame,
        int beforeMs = 400, int afterMs = 650)
    {
        if (sampleRate <= 0 || channels <= 0 || pcm.Length % (channels * sizeof(float)) != 0)
            throw new ArgumentException("Invalid float PCM layout.");
        int totalFrames = pcm.Length / (channels * sizeof(float));
        if (candidateFrame < 0 || candidateFrame > totalFrames || beforeMs < 0 || afterMs < 0)
            throw new ArgumentOutOfRangeException(nameof(candidateFrame));
        // The span runs beforeMs before and afterMs after the candidate, clamped to the buffer; at
        // 48 kHz the defaults give 19200 frames before and 31200 after.
        var plan = new SpytifyBoundaryFinder.Plan(
            candidateFrame,
            Math.Max(0, candidateFrame - (long)sampleRate * beforeMs / 1000),
            Math.Min(totalFrames, candidateFrame + (long)sampleRate * afterMs / 1000),
            candidateFrame,
            false,
            0,
            0);
        return SpytifyBoundaryFinder.Resolve(pcm, sampleRate, channels, 0, plan);
    }

    /// <summary>Find the quiet point after the song has clearly stopped but before the notice.</summary>
    public static Result Find(ReadOnlySpan<byte> pcm, int sampleRate, int channels,
                              int maximumRewindMs = 300, int minimumRewindMs = 0)
    {
        if (sampleRate <= 0 || channels <= 0 || pcm.Length % (channels * sizeof(float)) != 0)
            throw new ArgumentException("Invalid float PCM layout.");
        if (minimumRewindMs < 0 || maximumRewindMs < minimumRewindMs || maximumRewindMs > 1000)
            throw new ArgumentOutOfRangeException(nameof(maximumRewindMs));

        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm);
        int frames = samples.Length / channels;
        var none = new Result(frames, "keep_notice", 0, 0);
        // At 48 kHz these are 960-frame (20 ms) windows stepped by 240 frames (5 ms), with a
        // 1440-frame (30 ms) tail measured as the notice level.
        int window = Math.Max(1, sampleRate * 20 / 1000);
        int step = Math.Max(1, sampleRate * 5 / 1000);
        int tailWindow = Math.Max(window, sampleRate * 30 / 1000);
        if (frames < window + tailWindow) return none;

        double noticeDb = RmsDb(samples, frames - tailWindow, tailWindow, channels);
        if (noticeDb <= -50.0) return none with { Reason = "notice_in_quiet" };

        // With the default 300 ms rewind at 48 kHz, scanning starts 14400 frames before the end;
        // minimumRewindMs keeps every window at least that far from the end.
        int earliest = Math.Max(0, frames - sampleRate * maximumRewindMs / 1000);
        int latest = frames - sampleRate * minimumRewindMs / 1000;
        int bestFrame = -1;
        double bestDb = double.PositiveInfinity;
        var leveled = new List<double>();
        for (int frame = earliest; frame + window + tailWindow <= frames && frame + window <= latest; frame += step)
        {
            double db = RmsDb(samples, frame, window, channels);
            if (!double.IsFinite(db)) return none with { Reason = "non_finite_pcm" };
            leveled.Add(db);
            // The tolerance makes ties choose the later window.
            if (db <= bestDb + 1e-9)
            {
                bestFrame = frame;
                bestDb = db;
            }
        }
        if (bestFrame < 0) return none;
        leveled.Sort();
        // Contrast is the median window level minus the quietest one; a valley above -50 dB must
        // sit at least 15 dB under the median, and in every case the tail must be 15 dB louder
        // than the valley.
        double contrast = leveled[leveled.Count / 2] - bestDb;
        if (bestDb > -50.0 && contrast < 15.0) return none with { Reason = "no_confirmed_valley" };
        if (noticeDb - bestDb < 15.0) return none with { Reason = "no_new_sound" };

        // Search one analysis window either side of the quietest window
        // and use its lowest 1 ms peak.
        int peakWindow = Math.Max(1, sampleRate / 1000);
        int bestPeakFrame = bestFrame;
        double bestPeak = double.PositiveInfinity;
        int peakStart = Math.Max(earliest, bestFrame - window);
        int peakEnd = Math.Min(Math.Min(frames - tailWindow, latest), bestFrame + window);
        for (int frame = peakStart; frame <= peakEnd; frame++)
        {
            double peak = 0;
            for (int i = frame * channels; i < (frame + peakWindow) * channels; i++)
                peak = Math.Max(peak, Math.Abs(samples[i]));
            if (peak <= bestPeak + 1e-12)
            {
                bestPeak = peak;
                bestPeakFrame = frame;
            }
        }
        // A point within 15 ms of the end (15 one-millisecond peak windows) is treated as already
        // at the boundary.
        if (frames - bestPeakFrame < peakWindow * 15) return none with { Reason = "already_aligned" };

        return new Result(
            bestPeakFrame,
            bestDb <= -50 ? "silence" : "relative_dip",
            bestDb,
            contrast);
    }

    private static double RmsDb(ReadOnlySpan<float> samples, int frame, int count, int channels)
    {
        double sum = 0;
        for (int i = frame * channels; i < (frame + count) * channels; i++)
        {
            if (!float.IsFinite(samples[i])) return double.NaN;
            sum += samples[i] * (double)samples[i];
        }
        // The 1e-8 floor limits the result to -160 dB for digital silence; a non-finite sample
        // yields NaN, which the scan in Find reports as non_finite_pcm.
        return 20 * Math.Log10(Math.Max(1e-8,
            Math.Sqrt(sum / (count * channels))));
    }

    internal readonly record struct Result(int Frame, string Reason, double QuietDb, double ContrastDb);
}
