/*
 * Locates a song boundary in captured float PCM. CreatePlan turns a change notice, track origin,
 * audible start and length, all in frames, into a Plan of where to search and where the cut is
 * expected. Resolve scans that window in a buffer starting at startFrame and tries, in turn, a
 * silent notice, the nearest silent frame, a clear 20 ms RMS dip, a sharp 1 ms peak edge and the
 * expected length. It reports the chosen buffer-local frame with its reason.
 */
using System.Runtime.InteropServices;

namespace PrivoTra;

static class SpytifyBoundaryFinder
{
    const double SilenceDb = -50;

    public static Plan CreatePlan(
        int rate, long notice, long floor,
        long origin = 0, long sound = 0, long length = 0, bool paused = false)
    {
        // Converts milliseconds to frames; at 48000 Hz, 300 ms is 14400 frames.
        long Ms(int value) => rate * (long)value / 1000;

        // Natural when the notice comes near the track's end: at 1000 Hz with origin 0 and length
        // 180000, any notice from 178700 counts, or from 179700 when paused.
        var natural = length > 0 && notice >= origin + length - Ms(300) - (paused ? 0 : Ms(1000));
        var floorLimit = origin + length - Ms(300);
        var nearExpected = sound + length + Ms(300);
        // Skip range around an early notice runs from 1 s before it, not below floor, to 300 ms
        // after; both stay zero when the notice has reached the end.
        var farDip = notice < floorLimit ? Math.Max(floor, notice - Ms(1000)) : 0;
        var nearDip = notice < floorLimit ? notice + Ms(300) : 0;
        // When the origin-based limit lies before the audible start and the end counted from that
        // start is already reached, the search begins at the audible start.
        if (floorLimit < sound && sound + length <= notice + Ms(300))
            floorLimit = sound;
        // Otherwise the search runs from 1 s before the notice, or from the notice itself when
        // paused, to 300 ms after, and the cut is expected at the notice.
        var window = natural
            ? new Plan(notice, floorLimit, nearExpected, sound + length, true,
                farDip, nearDip)
            : new(notice, paused ? notice : notice - Ms(1000),
                notice + Ms(300), notice, false);
        // Lo never drops below floor, and Hi and Expected are raised to at least Lo, so the window
        // is never inverted.
        var lo = Math.Max(floor, window.Lo);
        return window with { Lo = lo, Hi = Math.Max(lo, window.Hi), Expected = Math.Max(lo, window.Expected) };
    }

    public static Result Resolve(
        ReadOnlySpan<byte> pcm, int rate, int channels, long startFrame, Plan plan)
    {
        // The buffer must hold whole interleaved frames of 32-bit floats.
        if (rate <= 0 || channels <= 0 || pcm.Length % (channels * sizeof(float)) != 0)
            throw new ArgumentException("Invalid float PCM layout.");
        var samples = MemoryMarshal.Cast<byte, float>(pcm);
        var frames = samples.Length / channels;
        // Clamps to 0..frames, so plan values outside the buffer land on an edge.
        int Local(long frame) => (int)Math.Clamp(frame - startFrame, 0, frames);
        var notice = Local(plan.Notice);
        var failed = new Result(notice, "notice", 0, 0);
        // Any NaN or infinity fails the whole resolve, because RMS and peak comparisons on it
        // would be meaningless.
        foreach (var value in samples)
            if (!float.IsFinite(value))
                return failed with { Reason = "non_finite_pcm" };
        var lo = Local(plan.Lo);
        var hi = Local(plan.Hi);
        // At 48000 Hz these are 960, 240 and 48 frames: 20 ms RMS windows, 5 ms hops and 1 ms peak
        // windows.
        var window = Math.Max(1, rate * 20 / 1000);
        var hop = Math.Max(1, rate * 5 / 1000);
        var peakWindow = Math.Max(1, rate / 1000);
        if (hi <= lo || frames < window)
            return failed;

        var half = Math.Max(1, window / 2);
        // min and max keep a half window on each side inside both the buffer and the plan range.
        var min = Math.Max(lo, half);
        var max = Math.Min(hi, frames - half);
        // Both 10 ms halves around the notice must be at or below -50 dB RMS for the notice to be
        // kept.
        if (notice >= min && notice <= max &&
            TryMeasureQuietCut(samples, notice, half, channels, out var noticeDb))
            return new(notice, "notice_in_quiet", noticeDb, 0);
        // Walks outward from the notice in 1 ms steps, taking the nearer side first and the left
        // on ties, and stops at the first silent frame; a side at its limit steps past it to mark
        // itself exhausted.
        if (min <= max)
        {
            var clampedNotice = Math.Clamp(notice, min, max);
            var left = clampedNotice;
            var right = clampedNotice < max
                ? Math.Min(max, clampedNotice + peakWindow)
                : max + 1;
            while (left >= min || right <= max)
            {
                var chooseLeft = left >= min &&
                    (right > max || clampedNotice - left <= right - clampedNotice);
                var candidate = chooseLeft ? left : right;
                if (TryMeasureQuietCut(samples, candidate, half, channels, out var db))
                    return new(candidate, "silence", db, 0);
                if (chooseLeft)
                    left = left == min ? min - 1 : Math.Max(min, left - peakWindow);
                else
                    right = right == max ? max + 1 : Math.Min(max, right + peakWindow);
            }
        }
        int best = lo;
        var quietDb = double.PositiveInfinity;
        // Windows are centred across lo..hi at 5 ms hops; the small epsilon keeps the earliest of
        // equal minima.
        for (var at = lo - window / 2; at + window / 2 <= hi; at += hop)
        {
            if (at < 0 || at + window > frames) continue;
            var db = RmsDb(samples, at, window, channels);
            if (db < quietDb - 0.000000001) { quietDb = db; best = at + window / 2; }
        }
        // Infinity remains only if no window fits in the buffer.
        if (!double.IsFinite(quietDb))
            return failed;
        var values = new List<double>();
        for (var at = lo; at + window <= hi; at += window)
            values.Add(RmsDb(samples, at, window, channels));
        values.Sort();
        // For example, a median 20 ms level of -20 dB and a quietest level of -42 dB give a
        // contrast of 22, enough for a dip.
        var contrast = values.Count == 0 ? 0 : values[values.Count / 2] - quietDb;
        // The dip is refined to the frame whose 1 ms peak is lowest within one window on either
        // side of the quietest centre.
        if (contrast >= 15)
            return new(
                LowestPeak(samples, Math.Max(lo, best - window),
                    Math.Min(hi, Math.Min(frames - peakWindow, best + window)),
                    peakWindow, channels).Frame, "dip", quietDb, contrast);
        // The edge search covers the whole range for non-natural plans, or the skip range when one
        // is set.
        if (!plan.Natural || plan.SkipHi > plan.SkipLo)
        {
            var skipLo = plan.SkipHi > plan.SkipLo ? Local(plan.SkipLo) : lo;
            var skipHi = plan.SkipHi > plan.SkipLo ? Local(plan.SkipHi) : hi;
            if (skipHi - skipLo >= peakWindow)
            {
                var quietest = LowestPeak(samples, skipLo, skipHi - peakWindow,
                    peakWindow, channels);
                var peaks = new List<double>();
                for (var at = skipLo; at + peakWindow <= skipHi; at += peakWindow)
                    peaks.Add(Peak(samples, at, peakWindow, channels));
                peaks.Sort();
                var edgeContrast = Db(peaks[peaks.Count / 2]) - Db(quietest.Peak);
                // An edge needs the median 1 ms peak to be at least 20 dB above the quietest one.
                if (edgeContrast >= 20)
                    return new(quietest.Frame, "edge", Db(quietest.Peak), edgeContrast);
            }
        }
        // Natural plans fall back to the expected length; other plans return the notice along with
        // the measured levels.
        return plan.Natural
            ? new(Local(plan.Expected), "length", quietDb, contrast)
            : failed with { QuietDb = quietDb, ContrastDb = contrast };
    }

    static bool TryMeasureQuietCut(
        ReadOnlySpan<float> samples, int frame, int half, int channels, out double db)
    {
        // Reports the louder of the two halves, so a cut passes only when both sides are silent;
        // the caller keeps both halves inside the buffer.
        db = RmsDb(samples, frame - half, half, channels);
        if (db > SilenceDb)
            return false;
        db = Math.Max(db, RmsDb(samples, frame, half, channels));
        return db <= SilenceDb;
    }

    static (int Frame, double Peak) LowestPeak(
        ReadOnlySpan<float> samples, int lo, int hi, int window, int channels)
    {
        // Tests every start frame in lo..hi inclusive and keeps the earliest lowest peak; if hi is
        // below lo, the result is lo with an infinite peak.
        var frame = lo;
        var quietest = double.PositiveInfinity;
        for (var at = lo; at <= hi; at++)
        {
            var peak = Peak(samples, at, window, channels);
            if (peak < quietest - 0.000000000001)
            {
                quietest = peak;
                frame = at;
            }
        }
        return (frame, quietest);
    }

    static double Peak(ReadOnlySpan<float> samples, int at, int count, int channels)
    {
        var value = 0.0;
        for (var i = at * channels; i < (at + count) * channels; i++)
            value = Math.Max(value, Math.Abs(samples[i]));
        return value;
    }

    static double RmsDb(ReadOnlySpan<float> samples, int at, int count, int channels)
    {
        double energy = 0;
        for (var i = at * channels; i < (at + count) * channels; i++)
            energy += (double)samples[i] * samples[i];
        // Mean square over every channel sample of count frames, converted to dB.
        return Db(Math.Sqrt(energy / (count * channels)));
    }

    /// <summary>
    /// The 1e-8 clamp puts digital silence at -160 dB instead of negative infinity.
    /// </summary>
    static double Db(double value) => 20 * Math.Log10(Math.Max(0.00000001, value));

    /// <summary>
    /// Frames are absolute stream positions; SkipLo and SkipHi form an optional narrower range,
    /// empty when SkipHi is not above SkipLo.
    /// </summary>
    internal readonly record struct Plan(
        long Notice, long Lo, long Hi, long Expected, bool Natural,
        long SkipLo = 0, long SkipHi = 0);
    internal readonly record struct Result(int Frame, string Reason, double QuietDb, double ContrastDb)
    {
        /// <summary>
        /// Only the two silence checks confirm quiet at the chosen frame; dip, edge and length
        /// results do not.
        /// </summary>
        public bool HasVerifiedQuiet => Reason is "notice_in_quiet" or "silence";
    }
}
