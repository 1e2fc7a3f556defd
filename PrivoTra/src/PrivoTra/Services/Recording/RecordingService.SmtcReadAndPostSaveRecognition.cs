/*
 * Defines the event-argument types that RecordingService raises, plus the part of that service
 * that reads media metadata from the system media transport controls (SMTC) and recognizes tracks
 * after they are saved. GetCurrentSmtcInfoAsync reads a session's properties, filters them by
 * source, session and alignment checks, and caches accepted metadata in _latestSmtcMetadata.
 * ReadSmtcSegmentationEvidenceAsync samples SMTC timeline data at most once per second under
 * _audioEventGate and feeds it to the segmentation evidence for the current writer.
 * TryIdentifyAfterSaveFallbackAsync loads a saved track and tries recognition on its files in
 * order, serialized by _recognitionLock, then passes a match to HandleRecognizedTrackAsync.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PrivoTra.Core.Data;
using Microsoft.EntityFrameworkCore;
using NAudio.CoreAudioApi;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PrivoTra
{
    /// <summary>
    /// Immutable: both values are set only by the constructor.
    /// </summary>
    public class AutoFollowStatusEventArgs : EventArgs
    {
        public AutoFollowUiState State { get; }
        public string SourceAppId { get; }

        public AutoFollowStatusEventArgs(AutoFollowUiState state, string sourceAppId)
        {
            State = state;
            SourceAppId = sourceAppId;
        }
    }

    /// <summary>
    /// String properties default to empty, so handlers get "" rather than null when a field is not
    /// filled in.
    /// </summary>
    public class SaveFailedEventArgs : EventArgs
    {
        public string TempFilePath { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public string ErrorType { get; set; } = "";
    }

    public class TrackPersistedEventArgs : EventArgs
    {
        public int TrackId { get; set; }
        public string CorrelationId { get; set; } = "";
        public double DurationSeconds { get; set; }
        public long SizeBytes { get; set; }
        public DateTime DateAdded { get; set; }
    }

    /// <summary>
    /// Only Source and RecognitionStatus may be null; every other string defaults to empty.
    /// </summary>
    public class ConvertingMetadataEventArgs : EventArgs
    {
        public PlaceholderTarget Target { get; set; }
        public string Artist { get; set; } = "";
        public string Title { get; set; } = "";
        public string Album { get; set; } = "";
        public string CoverArtUrl { get; set; } = "";
        public string? Source { get; set; }
        public string? RecognitionStatus { get; set; }
        public string CorrelationId { get; set; } = "";
        public string CorrelationWavPath { get; set; } = "";
    }

    public class TrackCoverUpdatedEventArgs : EventArgs
    {
        public int TrackId { get; set; }
        public string CoverPath { get; set; } = "";
    }

    public class ActiveSegmentationProfileChangedEventArgs : EventArgs
    {
        public bool IsSmtc { get; }

        public ActiveSegmentationProfileChangedEventArgs(bool isSmtc)
        {
            IsSmtc = isSmtc;
        }
    }

    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// Returns null when any check rejects the metadata, and also when an exception is thrown.
        /// Accepted metadata is cached only when cache writes are still enabled and the alignment
        /// check finds no hard mismatch.
        /// </summary>
        private async Task<MediaInfo?> GetCurrentSmtcInfoAsync(GlobalSystemMediaTransportControlsSession? expectedSession)
        {
            try
            {
                if (_smtcMonitor == null || !IsSmtcCacheWriteEnabled) return null;

                // A caller can pin the session it expects; otherwise the current session is looked
                // up.
                GlobalSystemMediaTransportControlsSession? session = expectedSession ?? await GetCurrentSessionAsync();
                if (session == null)
                {
                    LogService.Info("[Recording] No active SMTC session");
                    return null;
                }

                string sourceAppIdRaw = session.SourceAppUserModelId ?? "";
                bool fallbackMissingSourceCompatMode = false;
                // The filter is a case-insensitive substring match, so the filter "music" accepts
                // the source "MusicApp.exe". An empty source ID cannot be matched, so the filter
                // is skipped, and that choice is remembered for the alignment step below.
                if (!string.IsNullOrEmpty(_appSettings?.SmtcSourceFilter))
                {
                    if (string.IsNullOrEmpty(sourceAppIdRaw))
                    {
                        fallbackMissingSourceCompatMode = true;
                        LogService.Warning($"[Recording] SMTC SourceAppUserModelId is empty in fallback read, skipping source validation (compatibility mode). Filter='{_appSettings.SmtcSourceFilter}'");
                    }
                    else if (!sourceAppIdRaw.Contains(_appSettings.SmtcSourceFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        LogService.Info($"[Recording] Fallback SMTC read source mismatch. Filter='{_appSettings.SmtcSourceFilter}', Source='{sourceAppIdRaw}'. Discarding metadata update.");
                        return null;
                    }
                }

                var mediaProps = await session.TryGetMediaPropertiesAsync();
                // The await above can outlast a session switch, so properties from a session that
                // is no longer the effective one are dropped.
                if (_smtcMonitor?.IsEffectiveSession(session) != true)
                    return null;
                if (mediaProps == null)
                {
                    LogService.Info("[Recording] No media properties available");
                    return null;
                }

                string title = mediaProps.Title ?? "";
                string artist = mediaProps.Artist ?? "";

                // A title is required here, but artist may still be empty;
                // HasUsableSmtcTrackIdentity makes the fuller identity decision.
                if (string.IsNullOrEmpty(title))
                {
                    LogService.Info("[Recording] No title in SMTC metadata");
                    return null;
                }

                LogService.Info($"[Recording] Got current SMTC info: {artist} - {title} (Source='{sourceAppIdRaw}')");

                // No cover bytes are read at this point; CoverData starts as null.
                var info = new MediaInfo
                {
                    Title = title,
                    Artist = artist,
                    Album = mediaProps.AlbumTitle ?? "",
                    AlbumArtist = mediaProps.AlbumArtist ?? "",
                    TrackNumber = mediaProps.TrackNumber,
                    CoverData = null,
                    SourceAppId = sourceAppIdRaw
                };
                if (!HasUsableSmtcTrackIdentity(info))
                {
                    LogService.Info($"[Recording] Ignoring incomplete/placeholder SMTC metadata from fallback read: {info.Summary}");
                    return null;
                }

                // Read again because the setting can change during the awaits above. When it is
                // off, the metadata is returned but nothing is cached.
                bool writeEnabled = IsSmtcCacheWriteEnabled;
                if (!writeEnabled)
                {
                    LogService.Info($"[Recording] SMTC cache disabled during async, returning data without caching: {info.Summary}");
                    return info;
                }

                // A hard mismatch returns null, with one exception: in compatibility mode with
                // reason "smtc_source_missing", the metadata is returned without caching. A soft
                // mismatch is only logged, and the metadata is cached.
                if (!IsSmtcSourceAlignedWithAudible(DateTime.UtcNow, info, out string alignReason))
                {
                    if (IsHardMismatchReason(alignReason))
                    {
                        if (fallbackMissingSourceCompatMode &&
                            string.Equals(alignReason, "smtc_source_missing", StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Info($"[Recording] Fallback SMTC source is unavailable in compatibility mode. Returning metadata without caching. reason='{alignReason}', title='{title}'");
                            return info;
                        }

                        LogService.Info($"[Recording] Skip caching fallback SMTC metadata by hard mismatch. reason='{alignReason}', source='{sourceAppIdRaw}', title='{title}'");
                        return null;
                    }
                    LogService.Info($"[Recording] Cache SMTC metadata with soft unaligned. reason='{alignReason}', source='{sourceAppIdRaw}', title='{title}'");
                }

                info = WithValidatedSmtcCover(info);

                // These three fields are updated together. The time is local (DateTime.Now), while
                // the alignment check above used UtcNow.
                _latestSmtcMetadata = info;
                _lastSmtcUpdateTime = DateTime.Now;
                _lastSmtcUpdateSourceAppId = sourceAppIdRaw;

                LogService.Info($"[Recording] SMTC metadata cached: {_latestSmtcMetadata.Summary}");
                return info;
            }
            catch (Exception ex)
            {
                LogService.Error($"[Recording] Error getting current SMTC metadata", ex);
                return null;
            }
        }

        private enum FinalizeReason
        {
            Unknown,
            SilenceTimer,
            SmtcMediaChanged,
            TimelineJump,
            SmtcPauseStop,
            SizeLimit,
            StopRecording,
            WatchdogRestart
        }

        /// <summary>
        /// Returns early without reading when the writer is no longer current, the audio is silent,
        /// splitting is off, playback or the session is not OK, the one-second throttle has not
        /// passed, or reliable evidence already exists for this writer and session. The last
        /// condition is overridden when this writer is the silence fallback writer.
        /// </summary>
        private async Task ReadSmtcSegmentationEvidenceAsync(
            GlobalSystemMediaTransportControlsSession? session,
            IAudioFileWriter? expectedWriter)
        {
            DateTime nowUtc = DateTime.UtcNow;

            lock (_audioEventGate)
            {
                if (expectedWriter == null ||
                    !ReferenceEquals(writer, expectedWriter) ||
                    isSilent ||
                    !_appSettings.EnableAutomaticSongSplitting ||
                    !IsPlayingAndSessionOk() ||
                    nowUtc < _nextSegmentationEvidenceReadUtc ||
                    ((_segmentationEvidence?.HasReliableEvidenceFor(expectedWriter, session) ?? false) &&
                     !ReferenceEquals(_silenceFallbackWriter, expectedWriter)))
                {
                    return;
                }

                // The next read time is stamped before the lock is released, so other calls within
                // the same second drop out. A read at 12.2 s blocks further reads until 13.2 s.
                _nextSegmentationEvidenceReadUtc = nowUtc.AddSeconds(1.0);
            }

            // The awaits run outside the lock because a C# lock body cannot contain await.
            GlobalSystemMediaTransportControlsSessionMediaProperties? mediaProps =
                await session.TryGetMediaPropertiesAsync();
            if (mediaProps == null)
                return;

            // If the current session changed during the await, the properties and timeline belong
            // to a stale session.
            if (!ReferenceEquals(session, await GetCurrentSessionAsync()))
                return;

            GlobalSystemMediaTransportControlsSessionTimelineProperties timeline =
                session.GetTimelineProperties();

            lock (_audioEventGate)
            {
                // The writer and playback state can change during the awaits, so they are checked
                // again before any state is changed.
                if (!ReferenceEquals(writer, expectedWriter) || isSilent || !IsPlayingAndSessionOk())
                    return;

                // The evidence object is created on first use. It is given whether both title and
                // artist are non-blank, plus the four timeline values. Its verdict selects the
                // segmentation profile for this writer.
                bool reliableEvidence = (_segmentationEvidence ??= new SmtcSegmentationEvidence()).Observe(
                    expectedWriter,
                    session,
                    DateTime.UtcNow,
                    !string.IsNullOrWhiteSpace(mediaProps.Title) &&
                    !string.IsNullOrWhiteSpace(mediaProps.Artist),
                    timeline.Position,
                    timeline.EndTime,
                    timeline.MaxSeekTime,
                    timeline.LastUpdatedTime);
                ApplySmtcEvidenceProfile(expectedWriter, reliableEvidence);
            }
        }

        /// <summary>
        /// Returns null for an empty stream and for one larger than 10 × 1024 × 1024 = 10,485,760
        /// bytes. That cap also keeps the uint cast of Size in range.
        /// </summary>
        private static async Task<byte[]?> ReadThumbnailDataAsync(IRandomAccessStreamReference? thumbnail)
        {
            using (var streamWithContentType = await thumbnail.OpenReadAsync())
            {
                if (streamWithContentType == null || streamWithContentType.Size == 0)
                    return null;

                // 防止异常尺寸
                if (streamWithContentType.Size > 10 * 1024 * 1024)
                    return null;

                var buffer = new byte[streamWithContentType.Size];
                using (var reader = new DataReader(streamWithContentType))
                {
                    await reader.LoadAsync((uint)streamWithContentType.Size);
                    reader.ReadBytes(buffer);
                }
                return buffer;
            }
        }

        /// <summary>
        /// Re-recognizes a saved track. It marks the track Pending, tries each candidate file until
        /// one matches, and marks the track Failed if none does.
        /// </summary>
        private async Task TryIdentifyAfterSaveFallbackAsync(
            int trackId,
            CancellationToken cancellationToken)
        {
            if (_appSettings.DisableAutomaticSongRecognition)
                return;

            RecordedTrack? track;
            // The context is disposed right away, so the track is used detached during the long
            // recognition calls.
            await using (var db = new MusicDbContext())
            {
                track = await db.Tracks.FindAsync(trackId);
            }

            if (track == null ||
                string.IsNullOrWhiteSpace(track.FilePath) ||
                !File.Exists(track.FilePath))
            {
                LogService.Info($"[Recognition] Post-save fallback skipped: track/file missing. TrackId={trackId}");
                return;
            }

            string audioPath = track.FilePath;
            string? associatedWavPath = TryFindAssociatedPostSaveWav(audioPath);
            string? fallbackPath = null;
            AcrRecognitionResult fallbackResult = new AcrRecognitionResult { Success = false };

            // The status is set and the library refreshed before any attempt, so the pending state
            // is visible while recognition runs.
            await UpdateTrackStatusAsync(trackId, "Pending");
            RaiseLibraryShouldRefresh();

            // The lossless WAV comes first, then the converted file. If neither file exists the
            // loop never runs, and the track ends as Failed.
            string[] candidates = EnumeratePostSaveRecognitionCandidates(audioPath, associatedWavPath);
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                cancellationToken.ThrowIfCancellationRequested();

                LogService.Info("[Recognition] Post-save fallback trying: " + Path.GetFileName(candidate));
                // Recognition requests are serialized. The slot wait and the _lastRecognitionUtc
                // stamp both happen inside the lock, so spacing between requests holds across
                // callers. The lock is released in finally, even on cancellation or error.
                await _recognitionLock.WaitAsync(cancellationToken);
                try
                {
                    await WaitForRecognitionSlotAsync(cancellationToken);
                    _lastRecognitionUtc = DateTime.UtcNow;

                    fallbackResult = await IdentifyWithShazamAndAcrAsync(
                        candidate,
                        track.DurationSeconds,
                        cancellationToken,
                        manualRequest: false);
                }
                finally
                {
                    _recognitionLock.Release();
                }

                // The loop stops at the first success and keeps the file that produced it.
                if (fallbackResult.Success)
                {
                    fallbackPath = candidate;
                    break;
                }
            }

            if (!fallbackResult.Success)
            {
                LogService.Info($"[Recognition] Post-save fallback no match. TrackId={trackId}");
                await UpdateTrackStatusAsync(trackId, "Failed");
                RaiseLibraryShouldRefresh();
                return;
            }

            // A match on the converted file still uses the associated WAV (which may be null) as
            // evidence. A match on the WAV uses that WAV itself.
            string fallbackEvidencePath = string.Equals(fallbackPath, audioPath, StringComparison.OrdinalIgnoreCase)
                ? associatedWavPath
                : fallbackPath;

            // No cover path is known at this point, so an empty one is passed.
            await HandleRecognizedTrackAsync(track, fallbackResult, "", fallbackEvidencePath);
            LogService.Info($"[Recognition] Post-save fallback identified Track {trackId}: {fallbackResult.Artist} - {fallbackResult.Title}");
        }

        /// <summary>The lossless WAV saved beside a converted track (in its WAV subfolder or next to it).</summary>
        private static string? TryFindAssociatedPostSaveWav(string audioPath)
        {
            // Returns null for WAV input and for a path with no directory. For "D:\Music\Song.mp3"
            // it checks "D:\Music\WAV\Song.wav" and then "D:\Music\Song.wav".
            string? directory = Path.GetDirectoryName(audioPath);
            if (string.IsNullOrEmpty(directory) || string.Equals(Path.GetExtension(audioPath), ".wav", StringComparison.OrdinalIgnoreCase))
                return null;

            string wavName = Path.GetFileNameWithoutExtension(audioPath) + ".wav";
            foreach (var candidate in new[] { Path.Combine(directory, "WAV", wavName), Path.Combine(directory, wavName) })
            {
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>Files to recognize after save: the lossless WAV first, then the converted track.</summary>
        private static string[] EnumeratePostSaveRecognitionCandidates(string audioPath, string? associatedWavPath)
        {
            // Nulls and missing files are dropped. The case-insensitive Distinct removes a path
            // that appears twice while keeping the WAV-first order.
            return new[] { associatedWavPath, audioPath }
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Select(path => path!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>Applies a recognition of an already saved track: enrich, tag and rename, then lyrics and cover.</summary>
        private async Task HandleRecognizedTrackAsync(RecordedTrack track, AcrRecognitionResult result, string coverPath, string? evidencePath)
        {
            await EnrichAndDownloadCoverAsync(result, true, false, false, true, false);
            // Featured artists are merged from the title after enrichment, so any enriched title
            // is the one parsed.
            result.Artist = MergeFeaturedArtistsFromTitle(result.Artist, result.Title);
            // When tagging or renaming reports failure, the refresh, lyrics and cover steps are
            // all skipped.
            if (!await UpdateTagsAndRenameAsync(track.Id, result, coverPath, evidencePath))
                return;

            RaiseLibraryShouldRefresh();
            // The lyrics download is not awaited; this method returns without waiting for it.
            _ = DownloadLyricsAsync(track.Id, result.Artist, result.Title, result.Album);
            AsyncDownloadCoverForTrack(track.Id, result, false, false);
        }
    }
}
