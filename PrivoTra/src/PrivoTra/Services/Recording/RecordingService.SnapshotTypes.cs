/*
 * Declares snapshot types for RecordingService: a closing segment's metadata source and
 * recognition flag, per-segment capture-health counters, a final track identity, and a
 * long-recording chunk whose closing is represented by a task. This partial declaration also lists
 * IDisposable for the class.
 */
using System;
using System.Threading.Tasks;

namespace PrivoTra;
public partial class RecordingService : IDisposable
{
    private sealed partial record ClosingSegment
    {
        public string MetadataSource { get; init; } = "";
        public bool NeedsLibraryRecognition { get; init; }
    }

    /// <summary>
    /// As a readonly record struct it is copied by value and cannot be altered, so it keeps the
    /// counters exactly as they were when it was built.
    /// </summary>
    private readonly record struct CaptureHealthSegmentSnapshot(
        long SegmentId,
        string WavPath,
        string CorrelationId,
        long CallbackCount,
        long ProcessedBytes,
        long WrittenBytes,
        long QuietFilteredBytes,
        long WriterUnavailableBytes,
        long FirstCallbackTicks,
        long LastCallbackTicks,
        long GapCount,
        long GapTicks,
        long MaxGapTicks,
        int ProcessedBytesPerSecond,
        int WriterBytesPerSecond);

    private sealed record FinalIdentitySnapshot
    {
        public string Title { get; init; } = "";
        public string Artist { get; init; } = "";
        public string Album { get; init; } = "";
        public string AlbumArtist { get; init; } = "";
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public string[] Artists { get; init; } = Array.Empty<string>();
        public int? TrackNumber { get; init; }
        public string Year { get; init; } = "";
        public string Genre { get; init; } = "";
        public int? DiscNumber { get; init; }
        public string Source { get; init; } = "";
        public string CoverPath { get; init; } = "";
        public string RecognitionCoverUrl { get; init; } = "";
        public DateTime UtcCaptured { get; init; }
        public bool IsStale { get; init; }
        /// <summary>
        /// True only when both Title and Artist contain non-whitespace text; for example Title
        /// "Song" with Artist " " gives false.
        /// </summary>
        public bool HasTitleArtist => !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Artist);
    }

    private sealed class LongRecordingChunk
    {
        public string WavPath { get; init; } = string.Empty;
        public TimeSpan Duration { get; init; }
        public DateTime? SegmentStartUtc { get; init; }
        public DateTime? SegmentEndUtc { get; init; }
        /// <summary>
        /// Closed is required, so an object initializer that omits it fails to compile; the other
        /// members default to an empty path, zero duration and null times.
        /// </summary>
        public required Task<bool> Closed { get; init; }
    }
}
