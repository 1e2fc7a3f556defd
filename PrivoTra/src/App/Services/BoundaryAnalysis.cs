/*
 * Holds the immutable input and output of a boundary analysis over buffered audio chunks. Being
 * readonly record structs, both compare by value and are copied whenever they are assigned or
 * passed.
 */
using System;
using System.Collections.Generic;
namespace PrivoTra
{
    /// <summary>
    /// CandidateBoundaryUtc is nullable, so a request can carry no candidate boundary time at all.
    /// </summary>
    internal readonly record struct BoundaryAnalysisRequest(
        NAudio.Wave.WaveFormat WaveFormat,
        RecordingProfile Profile,
        IReadOnlyList<BufferedAudioChunk> Chunks,
        DateTime? CandidateBoundaryUtc,
        string BoundarySource,
        bool IsSmtcMode);

    internal readonly record struct BoundaryAnalysisResult(
        bool Applied,
        DateTime SelectedStartUtc,
        string Strategy,
        string Reason,
        int WindowsAnalyzed,
        double DelayFromCandidateMs,
        double DelayFromBufferStartMs,
        double CandidateOffsetMs,
        int SearchStartWindow,
        int OnsetWindow,
        int ValleyWindow,
        bool QuietRunDetected,
        double QuietPeakThreshold,
        double ActivePeakThreshold,
        double ValleyScore,
        double PostAvgScore,
        double PreMaxScore);
}
