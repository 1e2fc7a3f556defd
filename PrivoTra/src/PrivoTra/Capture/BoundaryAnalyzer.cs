/*
 * Decides whether a cut boundary in buffered Float32 audio should move later, to just before the
 * next clear sound onset. Evaluate joins the chunks into one byte array, splits it into 10 ms
 * windows, and records each window's peak and RMS. It then looks for the first run of strong
 * windows at or after the candidate. It scans up to 250 ms before that run for the quietest
 * window. The cut is applied only if that stretch shows a quiet run or an energy valley, and the
 * shift stays within the allowed range. Every rejection returns the original boundary with a
 * reason code.
 */
namespace PrivoTra;

using NAudio.Wave;

internal static class BoundaryAnalyzer
{
    /// <summary>
    /// Analysis windows are fixed at 10 ms, so window index times this value gives the offset from
    /// the buffer start, and a candidate offset divided by it gives its window index.
    /// </summary>
    private const int AnalysisWindowMs = 10;
    private const int QuietRunWindows = 2;
    private const int OnsetLookaheadWindows = 3;
    private const int OnsetContextMs = 250;
    private const int MaxCandidateDelayMs = 700;
    /// <summary>
    /// Shifts smaller than this, including negative ones, count as already aligned and leave the
    /// boundary unchanged.
    /// </summary>
    private const int MinAppliedShiftMs = 15;

    public static BoundaryAnalysisResult Evaluate(BoundaryAnalysisRequest request)
    {
        if (request.Chunks.Count == 0)
        {
            return NoChange(request.CandidateBoundaryUtc, "no_buffered_chunks");
        }

        if (!IsFloat32WaveFormat(request.WaveFormat))
        {
            return NoChange(request.CandidateBoundaryUtc, "unsupported_wave_format");
        }

        // Guards against a zero BlockAlign or byte rate so the window-size and duration divisions
        // below cannot divide by zero. Example: 48 kHz stereo float gives blockAlign 8 and 384000
        // bytes/s, so a window is 3840 bytes (480 frames).
        var blockAlign = Math.Max(request.WaveFormat.BlockAlign, 1);
        var averageBytesPerSecond = Math.Max(request.WaveFormat.AverageBytesPerSecond, blockAlign);
        var windowBytes = AlignToBlock(Math.Max(blockAlign, averageBytesPerSecond * AnalysisWindowMs / 1000), blockAlign);
        var combinedBytes = CombineChunks(request.Chunks, out var totalBytes);
        if (totalBytes < blockAlign)
        {
            return NoChange(request.CandidateBoundaryUtc, "insufficient_audio_bytes");
        }

        // Window offsets are measured from the first chunk's start time, which assumes the chunks
        // are in order and contiguous.
        var bufferStartUtc = request.Chunks[0].StartUtc;
        var totalDurationMs = (totalBytes * 1000d) / averageBytesPerSecond;
        if (totalDurationMs < AnalysisWindowMs)
        {
            return NoChange(request.CandidateBoundaryUtc, "insufficient_audio_duration");
        }

        var metrics = BuildMetrics(combinedBytes, totalBytes, windowBytes);
        if (metrics.Count == 0)
        {
            return NoChange(request.CandidateBoundaryUtc, "no_analysis_windows");
        }

        // All thresholds are derived from the profile's silence threshold, each with a floor.
        // Example: a threshold of 0.001 gives quiet peak 0.00075, anchor peak 0.00175, active RMS
        // 0.001125 and anchor RMS 0.0009625.
        var silenceThreshold = Math.Max(0.0001, request.Profile.SilenceThreshold);
        var quietPeakThreshold = Math.Max(silenceThreshold * 0.75, 0.0006);
        var activeAnchorPeakThreshold = Math.Max(silenceThreshold * 1.75, 0.0015);
        var activeRmsThreshold = quietPeakThreshold * 1.5;
        var activeAnchorRmsThreshold = activeAnchorPeakThreshold * 0.55;
        var candidateIndex = 0;
        // -1 means there is no candidate, and later checks measure the shift from the buffer start
        // instead.
        var candidateOffsetMs = -1d;

        if (request.CandidateBoundaryUtc is { } candidate)
        {
            // A candidate before the buffer start clamps to offset 0. One past the last window
            // clamps to the last window. Example: 1234 ms gives window 123.
            candidateOffsetMs = Math.Max(0, (candidate - bufferStartUtc).TotalMilliseconds);
            candidateIndex = Math.Max(0, (int)Math.Floor(candidateOffsetMs / AnalysisWindowMs));
            if (candidateIndex >= metrics.Count)
            {
                candidateIndex = Math.Max(0, metrics.Count - 1);
            }
        }

        // Searching starts at the candidate's window, so the chosen cut can never come before it.
        var firstStrongWindow = FindOnsetWindow(
            metrics,
            candidateIndex,
            activeAnchorPeakThreshold,
            activeAnchorRmsThreshold);

        if (firstStrongWindow < 0)
        {
            return NoChange(request.CandidateBoundaryUtc, "no_clear_onset", metrics.Count);
        }

        // The look-back covers 25 windows (250 ms), but it never reaches before the candidate
        // window.
        var maxLookbackWindows = Math.Max(1, OnsetContextMs / AnalysisWindowMs);
        var windowStartIndex = Math.Max(candidateIndex, firstStrongWindow - maxLookbackWindows);
        var cutWindowIndex = windowStartIndex;
        double lowestScore = double.MaxValue;
        double activeScore = 0;
        var hasQuietRun = false;
        var quietRun = 0;

        // The range includes the onset window itself. The lowest-scoring window becomes the cut
        // point, ties keep the earliest, and a quiet run needs two consecutive quiet windows
        // anywhere in the range.
        for (var index = windowStartIndex; index <= firstStrongWindow; index++)
        {
            var score = Score(metrics[index]);
            if (score < lowestScore)
            {
                lowestScore = score;
                cutWindowIndex = index;
            }

            if (score > activeScore)
            {
                activeScore = score;
            }

            if (IsQuiet(metrics[index], quietPeakThreshold))
            {
                quietRun++;
                if (quietRun >= QuietRunWindows)
                {
                    hasQuietRun = true;
                }
            }
            else
            {
                quietRun = 0;
            }
        }

        // afterScore averages up to five windows starting at the onset and is cut short at the
        // buffer end. It tells whether the level actually rises after the chosen low point.
        var afterEndIndex = Math.Min(metrics.Count - 1, firstStrongWindow + 4);
        var afterScore = AverageScore(metrics, firstStrongWindow, afterEndIndex);
        // A valley holds if the low point is under the active RMS threshold or 55% of the after
        // level. It also holds if the low point is at most 72% of the range's peak score and the
        // after level is at least 1.4 times the low point.
        var hasValley = lowestScore <= Math.Max(activeRmsThreshold, afterScore * 0.55)
            || (activeScore > 0 && lowestScore <= activeScore * 0.72 && afterScore >= lowestScore * 1.4);

        if (!hasQuietRun && !hasValley)
        {
            return NoChange(request.CandidateBoundaryUtc, "candidate_not_confirmed", metrics.Count);
        }

        // The cut lands on the start of a window. Example: candidate 1234 ms and cut window 130
        // give 1300 ms, a shift of 66 ms, which lies inside the 15–700 ms range and is applied.
        var appliedOffsetMs = cutWindowIndex * AnalysisWindowMs;
        if (candidateOffsetMs >= 0)
        {
            var shiftFromCandidateMs = appliedOffsetMs - candidateOffsetMs;
            if (shiftFromCandidateMs < MinAppliedShiftMs)
            {
                return NoChange(request.CandidateBoundaryUtc, "candidate_already_aligned", metrics.Count);
            }

            if (shiftFromCandidateMs > MaxCandidateDelayMs)
            {
                return NoChange(request.CandidateBoundaryUtc, "confirmed_onset_too_far", metrics.Count);
            }
        }
        else if (appliedOffsetMs < MinAppliedShiftMs)
        {
            return NoChange(request.CandidateBoundaryUtc, "buffer_start_already_aligned", metrics.Count);
        }

        // In this mode every window from the candidate up to the cut must be quiet, so the
        // boundary is never moved past audible sound.
        if (request.IsSmtcMode)
        {
            for (var index = candidateIndex; index < cutWindowIndex; index++)
            {
                if (!IsQuiet(metrics[index], quietPeakThreshold))
                {
                    return NoChange(request.CandidateBoundaryUtc, "non_quiet_audio_before_selected_boundary", metrics.Count);
                }
            }
        }

        var adjustedUtc = bufferStartUtc.AddMilliseconds(appliedOffsetMs);
        var candidateDelayMs = candidateOffsetMs >= 0
            ? appliedOffsetMs - candidateOffsetMs
            : 0d;
        var adjustmentMethod = hasQuietRun ? "silence_then_onset" : "energy_valley";
        var reason = hasQuietRun
            ? "detected_quiet_run_before_onset"
            : "detected_energy_valley_before_onset";

        return new BoundaryAnalysisResult(
            true,
            adjustedUtc,
            adjustmentMethod,
            reason,
            metrics.Count,
            candidateDelayMs,
            appliedOffsetMs,
            candidateOffsetMs,
            candidateIndex,
            firstStrongWindow,
            cutWindowIndex,
            hasQuietRun,
            quietPeakThreshold,
            activeAnchorPeakThreshold,
            lowestScore,
            afterScore,
            activeScore);
    }

    /// <summary>
    /// Builds a rejection result that echoes the candidate, or DateTime.MinValue when there is
    /// none. Candidate offset is 0 when a candidate exists and -1 otherwise, and all indices are
    /// -1.
    /// </summary>
    private static BoundaryAnalysisResult NoChange(DateTime? candidateBoundaryUtc, string reason, int windowsAnalyzed = 0)
    {
        return new BoundaryAnalysisResult(
            false,
            candidateBoundaryUtc ?? DateTime.MinValue,
            "keep_original",
            reason,
            windowsAnalyzed,
            0,
            0,
            candidateBoundaryUtc.HasValue ? 0 : -1,
            -1,
            -1,
            -1,
            false,
            0,
            0,
            0,
            0,
            0);
    }

    /// <summary>
    /// Rounds down to a whole number of blocks but never below one block. Example: 3845 with
    /// blockAlign 8 gives 3840.
    /// </summary>
    private static int AlignToBlock(int value, int blockAlign)
    {
        if (blockAlign <= 1)
        {
            return Math.Max(1, value);
        }

        return Math.Max(1, value / blockAlign) * blockAlign;
    }

    /// <summary>
    /// Chunks with zero or negative length are skipped both when counting and when copying. Each
    /// copy uses the chunk's Length, so Data must hold at least that many bytes.
    /// </summary>
    private static byte[] CombineChunks(IReadOnlyList<BufferedAudioChunk> chunks, out int totalBytes)
    {
        totalBytes = 0;
        for (var i = 0; i < chunks.Count; i++)
        {
            totalBytes += Math.Max(0, chunks[i].Length);
        }

        var combined = new byte[totalBytes];
        var offset = 0;
        for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
        {
            var chunk = chunks[chunkIndex];
            if (chunk.Length <= 0)
            {
                continue;
            }

            Buffer.BlockCopy(chunk.Data, 0, combined, offset, chunk.Length);
            offset += chunk.Length;
        }

        return combined;
    }

    /// <summary>
    /// WaveBuffer reads the same bytes as floats, with no conversion. Interleaved channels are not
    /// separated, so each window's peak and RMS cover all channels together.
    /// </summary>
    private static List<WindowMetrics> BuildMetrics(byte[] combined, int totalBytes, int windowBytes)
    {
        var metrics = new List<WindowMetrics>(Math.Max(1, totalBytes / Math.Max(windowBytes, 1)));
        var floatBuffer = new WaveBuffer(combined);

        for (var byteOffset = 0; byteOffset + sizeof(float) <= totalBytes; byteOffset += windowBytes)
        {
            // The last window may be partial. It is trimmed to whole floats and still produces a
            // metric.
            var availableBytes = Math.Min(windowBytes, totalBytes - byteOffset);
            availableBytes -= availableBytes % sizeof(float);
            if (availableBytes <= 0)
            {
                continue;
            }

            var floatOffset = byteOffset / sizeof(float);
            var sampleCount = availableBytes / sizeof(float);
            double peak = 0;
            double sumSquares = 0;

            for (var sample = 0; sample < sampleCount; sample++)
            {
                var value = floatBuffer.FloatBuffer[floatOffset + sample];
                var abs = Math.Abs(value);
                if (abs > peak)
                {
                    peak = abs;
                }

                sumSquares += value * value;
            }

            var rms = sampleCount > 0 ? Math.Sqrt(sumSquares / sampleCount) : 0;
            metrics.Add(new WindowMetrics(peak, rms));
        }

        return metrics;
    }

    /// <summary>
    /// Slides a three-window group forward from startIndex and returns the first start where at
    /// least two of the three are strong. If startIndex is beyond count minus 3, nothing is scanned
    /// and the result is -1.
    /// </summary>
    private static int FindOnsetWindow(
        IReadOnlyList<WindowMetrics> windows,
        int startIndex,
        double activePeakThreshold,
        double activeRmsThreshold)
    {
        if (windows.Count == 0)
        {
            return -1;
        }

        var maxStart = Math.Max(0, windows.Count - OnsetLookaheadWindows);
        for (var start = Math.Max(0, startIndex); start <= maxStart; start++)
        {
            var strongWindows = 0;
            for (var offset = 0; offset < OnsetLookaheadWindows && start + offset < windows.Count; offset++)
            {
                if (IsStrong(windows[start + offset], activePeakThreshold, activeRmsThreshold))
                {
                    strongWindows++;
                }
            }

            if (strongWindows >= 2)
            {
                return start;
            }
        }

        return -1;
    }

    /// <summary>
    /// A window is strong if either its peak or its RMS reaches its threshold.
    /// </summary>
    private static bool IsStrong(WindowMetrics metrics, double activePeakThreshold, double activeRmsThreshold)
    {
        return metrics.Peak >= activePeakThreshold || metrics.Rms >= activeRmsThreshold;
    }

    /// <summary>
    /// A window is quiet only if both hold: the peak is at or under the threshold, and the RMS is
    /// at or under 70% of it.
    /// </summary>
    private static bool IsQuiet(WindowMetrics metrics, double quietPeakThreshold)
    {
        return metrics.Peak <= quietPeakThreshold && metrics.Rms <= (quietPeakThreshold * 0.7);
    }

    /// <summary>
    /// Weights RMS by 1.5 so sustained energy can outrank a single peak. Example: peak 0.002 and
    /// RMS 0.0016 score 0.0024.
    /// </summary>
    private static double Score(WindowMetrics metrics)
    {
        return Math.Max(metrics.Peak, metrics.Rms * 1.5);
    }

    /// <summary>
    /// The end index is clamped to the list, and a reversed range returns 0.
    /// </summary>
    private static double AverageScore(IReadOnlyList<WindowMetrics> windows, int startIndex, int endIndex)
    {
        if (windows.Count == 0 || startIndex > endIndex)
        {
            return 0;
        }

        double total = 0;
        var count = 0;
        var start = Math.Max(0, startIndex);
        var end = Math.Min(windows.Count - 1, endIndex);
        for (var index = start; index <= end; index++)
        {
            total += Score(windows[index]);
            count++;
        }

        return count > 0 ? total / count : 0;
    }

    /// <summary>
    /// Accepts 32-bit samples tagged as IEEE float, either directly or through an extensible
    /// format's SubFormat. Any other 32-bit encoding is rejected.
    /// </summary>
    private static bool IsFloat32WaveFormat(WaveFormat waveFormat)
    {
        if (waveFormat.BitsPerSample != sizeof(float) * 8)
        {
            return false;
        }

        if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            return true;
        }

        return waveFormat is WaveFormatExtensible extensible
            && extensible.SubFormat == NAudio.Wave.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
    }

    private readonly record struct WindowMetrics(double Peak, double Rms);
}
