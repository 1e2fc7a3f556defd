/*
 * Holds the shared static state and nested types of the partial RecordingService class: timing
 * windows, process-wide caches, request rate-limit state, a fixed internal audio format and one
 * HttpClient. Because these fields are static, every service instance shares them. Two helpers
 * escape strings for JSON and merge artwork. The records carry writer, timing and metadata data
 * for segment boundaries and closing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using NAudio.Wave;
using Windows.Media.Control;
using System.IO.Pipes;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        private static readonly TimeSpan AUDIBLE_MISMATCH_GRACE = TimeSpan.FromSeconds(1.5);
        private static readonly TimeSpan AUDIBLE_RESELECT_MIN_INTERVAL = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan AUDIBLE_SMTC_ALIGNMENT_FRESH_WINDOW = TimeSpan.FromMilliseconds(2500);
        private static readonly TimeSpan AUDIBLE_PLAYINGLIKE_FRESH_WINDOW = TimeSpan.FromMilliseconds(1200);
        private static readonly TimeSpan AUDIBLE_REBIND_MIN_INTERVAL = TimeSpan.FromMilliseconds(2000);

        /// <summary>
        /// Static and concurrent, so one set of entries is shared safely across instances and
        /// threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _coverCache = new();
        private static readonly AsyncSingleFlight<(string LocalCoverPath, MbEnrichmentResult? Enrichment, AcrRecognitionResult Metadata)> _singleFlightTasks = new();
        private static readonly ConcurrentDictionary<string, DateTime> _negativeCache = new();

        /// <summary>
        /// MinValue makes the first elapsed-time comparison see a huge gap; _rateLimitLock is the
        /// object meant to guard reads and writes of it.
        /// </summary>
        private static DateTime _lastApiRequestTime = DateTime.MinValue;
        private static readonly object _rateLimitLock = new object();
        /// <summary>
        /// Float samples at 48000 Hz in stereo give 8 bytes per frame, so one second is 48000
        /// frames or 384000 bytes.
        /// </summary>
        private static readonly WaveFormat InternalWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        private static readonly System.Net.Http.HttpClient _httpClient = new();
        private static bool _proxyCheckDone = false;
        private static bool _proxyCheckResult = false;
        private static readonly TimeSpan StrongStabilityWindow = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan StrongLossObservationWindow = TimeSpan.FromSeconds(120);

        // Wraps in quotes and escapes any embedded `\` and `"`.
        internal static string QuoteJson(string value)
        {
            // Backslashes must be doubled before quotes are escaped; otherwise the backslash added
            // for each quote would be doubled too. Example: a"b\c becomes "a\"b\\c". A null value
            // throws.
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private MediaInfo? MergeMissingArtwork(MediaInfo? identity, MediaInfo artwork)
        {
            // Returns null unless there is an identity that lacks a cover, matches the artwork's
            // track, and has the same source app ID, compared ignoring case.
            if (identity == null || identity.HasCover || !IsSameTrack(identity, artwork) || !string.Equals(identity.SourceAppId, artwork.SourceAppId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return SmtcMetadataRefresh.MergeMissing(identity, artwork);
        }

        /// <summary>
        /// The JsonProperty attributes map snake_case JSON keys onto these properties during
        /// Newtonsoft deserialization.
        /// </summary>
        private class AcrKeyResult
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string? Message { get; set; }
            [JsonProperty("host")] public string? Host { get; set; }
            [JsonProperty("access_key")] public string? AccessKey { get; set; }
            [JsonProperty("access_secret")] public string? AccessSecret { get; set; }
        }

        /// <summary>
        /// Inheriting InvalidOperationException lets general handlers still catch it, while callers
        /// can catch this type on its own.
        /// </summary>
        private sealed class ApplicationSourceUnavailableException : InvalidOperationException
        {
            public ApplicationSourceUnavailableException(string message) : base(message) { }
        }

        private sealed record BoundarySignalTiming(
            CutTriggerSource Source,
            DateTime SignalUtc,
            long SignalTicks,
            DateTime ObservedUtc,
            long ObservedTicks,
            string Clock,
            string Evidence)
        {
            /// <summary>
            /// Init-only and outside the positional parameters, so it is set with an object
            /// initializer after construction.
            /// </summary>
            public object? MediaSession { get; init; }
        }

        private sealed record BoundaryPlaybackTiming(
            IAudioFileWriter Writer,
            long ExpectedEndFrame,
            long LengthFrames,
            DateTime ObservedUtc);

        private sealed partial record ClosingSegment(
            IAudioFileWriter Writer,
            ArraySegment<byte> FinalPcm,
            string Path,
            string CorrelationId,
            DateTime? StartUtc,
            DateTime EndUtc,
            TimeSpan Duration,
            FinalizeReason Reason,
            CaptureHealthSegmentSnapshot Health,
            Core.Models.RecordingProfile Profile,
            MediaInfo? Metadata,
            string? CoverPath,
            SongSavedEventArgs? SavedEvent,
            bool Discard,
            bool LongRecording,
            bool PreserveForRecovery,
            bool RecoverAmbiguousPrefix,
            CancellationToken Token);
    }
}
