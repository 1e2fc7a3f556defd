/*
 * Event argument types that services raise to report audio levels, status messages, saved songs,
 * cover URL changes and save failures. Each one carries read-only values set by its constructor;
 * only SongSavedEventArgs.ConsumptionId is set through an object initializer instead.
 */
using System;

namespace PrivoTra.Core.Models
{
    /// <summary>
    /// Event args for volume changed events
    /// </summary>
    public class VolumeChangedEventArgs : EventArgs
    {
        public float PeakVolume { get; }
        public float LeftPeak { get; }
        public float RightPeak { get; }
        public bool IsSilent { get; }
        public float RawPeak { get; }
        public float RawLeftPeak { get; }
        public float RawRightPeak { get; }

        /// <summary>
        /// Only PeakVolume is set; the other levels stay 0 and IsSilent stays false.
        /// </summary>
        public VolumeChangedEventArgs(float peakVolume)
        {
            PeakVolume = peakVolume;
        }

        /// <summary>
        /// Carries both the plain and raw peak values plus a silence flag.
        /// </summary>
        public VolumeChangedEventArgs(float peakVolume, float leftPeak, float rightPeak, bool isSilent, float rawPeak, float rawLeftPeak, float rawRightPeak)
        {
            PeakVolume = peakVolume;
            LeftPeak = leftPeak;
            RightPeak = rightPeak;
            IsSilent = isSilent;
            RawPeak = rawPeak;
            RawLeftPeak = rawLeftPeak;
            RawRightPeak = rawRightPeak;
        }
    }

    /// <summary>
    /// Event args for status messages
    /// </summary>
    public class StatusMessageEventArgs : EventArgs
    {
        public string Message { get; }
        public StatusMessageType Type { get; }

        /// <summary>
        /// Type defaults to Normal when not given.
        /// </summary>
        public StatusMessageEventArgs(string message, StatusMessageType type = StatusMessageType.Normal)
        {
            Message = message;
            Type = type;
        }
    }

    /// <summary>
    /// Status message type for UI rendering
    /// </summary>
    public enum StatusMessageType
    {
        Normal,
        Persistent,
        Error,
        ApplicationSourceUnavailable,
        Warning
    }

    /// <summary>
    /// Event args for song saved events
    /// </summary>
    public class SongSavedEventArgs : EventArgs
    {
        public int TotalSongs { get; }
        public bool IsRecognized { get; }
        public string RecognitionSource { get; }
        /// <summary>
        /// Null when the caller passes no duration.
        /// </summary>
        public int? DurationSeconds { get; }
        public string SourceAppId { get; }
        /// <summary>The trial reservation (segment correlation id) this song used, if any</summary>
        public string? ConsumptionId { get; init; }

        /// <summary>
        /// Omitted string arguments stay null, even though their property types are not marked
        /// nullable.
        /// </summary>
        public SongSavedEventArgs(int totalSongs, bool isRecognized = false, string recognitionSource = null, int? durationSeconds = null, string sourceAppId = null)
        {
            TotalSongs = totalSongs;
            IsRecognized = isRecognized;
            RecognitionSource = recognitionSource;
            DurationSeconds = durationSeconds;
            SourceAppId = sourceAppId;
        }
    }

    /// <summary>
    /// Event args for track cover URL update events
    /// </summary>
    public class TrackCoverUpdatedEventArgs : EventArgs
    {
        public int TrackId { get; }
        /// <summary>
        /// New cover URL for the track that TrackId identifies.
        /// </summary>
        public string NewCoverUrl { get; }

        public TrackCoverUpdatedEventArgs(int trackId, string newCoverUrl)
        {
            TrackId = trackId;
            NewCoverUrl = newCoverUrl;
        }
    }

    /// <summary>
    /// Event args for save failure events
    /// </summary>
    public class SaveFailedEventArgs : EventArgs
    {
        public string Reason { get; }
        public Exception Exception { get; }

        /// <summary>
        /// The exception is optional and is null when no exception is passed.
        /// </summary>
        public SaveFailedEventArgs(string reason, Exception exception = null)
        {
            Reason = reason;
            Exception = exception;
        }
    }
}
