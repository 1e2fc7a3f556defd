/*
 * Tracks per-segment state: epoch contexts, a segment context holding the bound media identity,
 * and a rolling pre-ready buffer of audio captured while no writer is open.
 * ArmPreReadyBoundaryGuard sets an accept-after time and starts a new capture epoch.
 * EnqueuePreReadyBufferRolling drops audio that ends at or before that time and trims the buffer
 * by size and age. FlushPreReadyBuffer writes the boundary carry, then the current epoch's chunks,
 * into the new writer. BeginSegmentContext and ClearCurrentSegmentContext bracket a segment, and
 * TrySetCurrentSegmentMetadata keeps the bound identity unless the track matches or replacement is
 * forced.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Windows.Media.Control;
using Assembly = System.Reflection.Assembly;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;

namespace PrivoTra {
    public partial class RecordingService {
        /// <summary>
        /// Times are normalized to UTC. The boundary defaults to the start time and the metadata
        /// boundary defaults to the boundary. A backfill time of DateTime.MinValue is kept as a
        /// "none" marker. Null strings become empty. The new epoch replaces the current one.
        /// </summary>
        private SegmentEpochContext BeginSegmentEpochContext(long epochId, DateTime startUtc, DateTime? boundaryUtc, DateTime backfillAfterUtc, string boundarySource, long segmentId, string correlationId, string wavPath, DateTime? metadataBoundaryUtc = null) {
            DateTime normalizedStartUtc = EnsureUtc(startUtc);
            DateTime normalizedBoundaryUtc = EnsureUtc(boundaryUtc ?? startUtc);
            DateTime normalizedBackfillAfterUtc = backfillAfterUtc == DateTime.MinValue ? DateTime.MinValue : EnsureUtc(backfillAfterUtc);
            var epoch = new SegmentEpochContext(
                epochId,
                normalizedStartUtc,
                normalizedBoundaryUtc,
                normalizedBackfillAfterUtc,
                boundarySource ?? string.Empty,
                segmentId,
                correlationId ?? string.Empty,
                wavPath ?? string.Empty) {
                MetadataBoundaryUtc = EnsureUtc(metadataBoundaryUtc ?? normalizedBoundaryUtc)
            };
            _currentSegmentEpoch = epoch;
            return epoch;
        }
        /// <summary>
        /// An empty current epoch does not overwrite the last finalized one, but the current epoch
        /// is reset to Empty in both cases.
        /// </summary>
        private void PromoteCurrentSegmentEpochToLastFinalized() {
            if (!_currentSegmentEpoch.IsEmpty) {
                _lastFinalizedSegmentEpoch = _currentSegmentEpoch;
            }
            _currentSegmentEpoch = SegmentEpochContext.Empty;
        }
        private long AdvanceSegmentEpoch(DateTime boundaryUtc) {
            // The atomic increment gives each caller a distinct, increasing id even on concurrent
            // calls; the first call returns the initial seed plus one.
            long next = Interlocked.Increment(ref _segmentEpochSeed);
            LogStartArchitectureEvent("epoch_advanced", $"nextEpochId={next}, boundaryUtc={EnsureUtc(boundaryUtc):O}");
            return next;
        }
        /// <summary>
        /// A null identity is Cleared for the three reset reasons (matched case-insensitively) and
        /// Unknown for any other reason. A non-null identity is StartBound for "StartNewFile" and
        /// RuntimeBound for anything else.
        /// </summary>
        private static IdentityBindingState ResolveIdentityBindingState(MediaInfo? identity, string reason) {
            if (identity == null) {
                if (string.Equals(reason, "StartNewFileReset", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(reason, "StopRecording", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(reason, "StartNewFileCorrectnessDrop", StringComparison.OrdinalIgnoreCase)) {
                    return IdentityBindingState.Cleared;
                }
                return IdentityBindingState.Unknown;
            }

            if (string.Equals(reason, "StartNewFile", StringComparison.OrdinalIgnoreCase)) {
                return IdentityBindingState.StartBound;
            }
            return IdentityBindingState.RuntimeBound;
        }
        private IdentityBindingState GetCurrentIdentityBindingState() {
            return _currentSegmentContext?.BindingState ?? IdentityBindingState.Unknown;
        }
        private string GetCurrentStartArchitectureTag() {
            var epoch = _currentSegmentEpoch;
            // A backfill time of DateTime.MinValue is printed as "min".
            string epochTag = !epoch.IsEmpty
                ? $"epochId={epoch.EpochId}, boundaryUtc={epoch.BoundaryUtc:O}, backfillAfterUtc={(epoch.BackfillAfterUtc == DateTime.MinValue ? "min" : epoch.BackfillAfterUtc.ToString("O"))}, boundary='{epoch.BoundarySource}'"
                : "epochId=?, boundaryUtc=?, boundary=''";
            return epochTag + $", identityState={GetCurrentIdentityBindingState()}";
        }
        private void LogStartArchitectureEvent(string stage, string details) {
            LogService.Info($"[StartArchitecture] stage={stage}, {details}, {GetCurrentStartArchitectureTag()}");
        }
        /// <summary>
        /// Playing marks a pending transport boundary as resumed. Paused or Stopped marks it as not
        /// resumed, drops the pre-ready buffer silently if closed-transport buffering was on, and
        /// then switches that buffering off. Any other status changes nothing.
        /// </summary>
        private void ObserveTransportBufferStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) {
            if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) {
                var resumedBoundary = _pendingTransportBoundary;
                if (resumedBoundary != null) {
                    resumedBoundary.Resumed = true;
                }
            }
            if (status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ||
                status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped) {
                var pausedBoundary = _pendingTransportBoundary;
                if (pausedBoundary != null) {
                    pausedBoundary.Resumed = false;
                }
                if (_bufferClosedTransportAudio) {
                    ClearPreReadyBuffer(logDrop: false);
                }
                _bufferClosedTransportAudio = false;
            }
        }
        private void BufferAudioDuringTransportGate(byte[] buffer, int count, DateTime now) {
            // Audio is kept only inside the pause cooldown or the pause/stop start gate, and only
            // while closed-transport buffering is on, no writer is open and no cut is awaiting
            // finalization.
            if (!(now < _pauseCooldownUntil ||
                now < _pauseStopStartGateUntil)) {
                return;
            }
            if (_bufferClosedTransportAudio && writer == null && !_cutPendingFinalize) {
                EnqueuePreReadyBufferRolling(buffer, count, now);
            }
        }
        /// <summary>
        /// An Unspecified kind is relabelled as UTC without shifting the clock value, whereas a
        /// Local value is converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value) {
            return value.Kind switch {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }
        /// <summary>
        /// The binding state is StartBound when an identity is inherited and Unknown otherwise.
        /// IdentityUtc is DateTime.MinValue when no identity is bound.
        /// </summary>
        private void BeginSegmentContext(long segmentId, string wavPath, string correlationId, DateTime startUtc, string boundarySource) {
            // 新片段继承 StartNewFile 时已绑定的身份
            MediaInfo? identity = _currentRecordingMetadata;
            _currentSegmentContext = new SegmentContext {
                SegmentId = segmentId,
                StartUtc = EnsureUtc(startUtc),
                WavPath = wavPath ?? string.Empty,
                CorrelationId = correlationId ?? string.Empty,
                BoundarySource = boundarySource ?? string.Empty,
                Identity = identity,
                BindingState = ResolveIdentityBindingState(identity, "StartNewFile"),
                IdentityReason = identity != null ? "StartNewFile" : string.Empty,
                IdentityUtc = identity != null ? DateTime.UtcNow : DateTime.MinValue
            };
        }
        /// <summary>
        /// Does nothing when no context is open; in that case the epoch is not promoted either.
        /// </summary>
        private void ClearCurrentSegmentContext() {
            var context = _currentSegmentContext;
            if (context == null) {
                return;
            }
            _lastFinalizedSegmentContext = context;
            _currentSegmentContext = null;
            PromoteCurrentSegmentEpochToLastFinalized();
        }
        /// <summary>
        /// Returns false for null input. With no bound identity, or with forceNew, the incoming
        /// info is taken as is. Otherwise a different track is rejected, and the same track is
        /// merged with MergeMissing. The merge counts as cover-only when album, album artist, track
        /// number and disc number all stay the same (compared ordinally). A cover-only merge needs
        /// allowCoverOnlyMerge and any other merge needs allowStrongMerge. On success both the
        /// recording metadata and the context are updated.
        /// </summary>
        private bool TrySetCurrentSegmentMetadata(MediaInfo? info, string reason, bool forceNew = false, bool allowCoverOnlyMerge = false, bool allowStrongMerge = false) {
            if (info == null) {
                return false;
            }
            MediaInfo? current = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
            MediaInfo next = info;
            if (current != null && !forceNew) {
                if (!IsSameTrack(current, info)) {
                    LogService.Info($"[Identity] Bound identity kept. reason='{reason}', bound='{current.Summary}', incoming='{info.Summary}'");
                    return false;
                }
                MediaInfo? merged = SmtcMetadataRefresh.MergeMissing(current, info);
                if (merged == null) {
                    return false;
                }
                bool coverOnly = string.Equals(merged.Album, current.Album, StringComparison.Ordinal)
                    && string.Equals(merged.AlbumArtist, current.AlbumArtist, StringComparison.Ordinal)
                    && merged.TrackNumber == current.TrackNumber
                    && merged.DiscNumber == current.DiscNumber;
                // Example: a merge that only adds artwork is cover-only, so it is kept only when
                // allowCoverOnlyMerge is true, whatever allowStrongMerge says.
                if (coverOnly ? !allowCoverOnlyMerge : !allowStrongMerge) {
                    return false;
                }
                next = merged;
            }
            _currentRecordingMetadata = next;
            var context = _currentSegmentContext;
            if (context != null) {
                context.Identity = next;
                context.BindingState = ResolveIdentityBindingState(next, reason);
                context.IdentityReason = reason ?? string.Empty;
                context.IdentityUtc = DateTime.UtcNow;
            }
            return true;
        }
        /// <summary>
        /// The binding state follows the reason: "StopRecording" gives Cleared, while an unlisted
        /// reason gives Unknown.
        /// </summary>
        private void ClearCurrentSegmentMetadata(string reason) {
            _currentRecordingMetadata = null;
            var context = _currentSegmentContext;
            if (context != null) {
                context.Identity = null;
                context.BindingState = ResolveIdentityBindingState(null, reason);
                context.IdentityReason = reason ?? string.Empty;
                context.IdentityUtc = DateTime.UtcNow;
            }
        }
        private void EnqueuePreReadyBufferRolling(byte[] buffer, int count, DateTime now) {
            if (buffer == null || count <= 0) {
                return;
            }
            DateTime endUtc = EnsureUtc(now);
            // The chunk's start time is worked back from its byte count. For example, at 384,000
            // bytes per second a 3840-byte chunk started 10 ms before now. The floor of 1 prevents
            // division by zero.
            int bytesPerSecond = Math.Max(1, GetActiveWriterWaveFormat().AverageBytesPerSecond);
            DateTime startUtc = endUtc.AddSeconds(-(double)count / bytesPerSecond);
            lock (_preReadyBufferLock) {
                // 边界之前的音频属于上一首，不进入下一段的开头
                if (endUtc <= _preReadyAcceptAfterUtc) {
                    // The drop message is logged at most once per 2 s of chunk end time.
                    if ((endUtc - _lastPreReadyDropLogUtc).TotalMilliseconds >= 2000) {
                        _lastPreReadyDropLogUtc = endUtc;
                        LogService.Info($"[PreReady] Dropped audio before boundary guard. endUtc={endUtc:O}, acceptAfterUtc={_preReadyAcceptAfterUtc:O}");
                    }
                    return;
                }
                // Copies exactly count bytes, so the queued chunk does not depend on the caller's
                // array.
                var data = new byte[count];
                Buffer.BlockCopy(buffer, 0, data, 0, count);
                _preReadyBuffer.Enqueue(new BufferedAudioChunk(data, startUtc, endUtc, _preReadyCaptureEpochId));
                _preReadyBufferedBytes += count;
                // The oldest chunks are dropped while the buffer is over its byte limit or spans
                // more than its time limit. At least one chunk is kept, so a single oversized
                // chunk stays.
                while (_preReadyBuffer.Count > 1
                    && (_preReadyBufferedBytes > PRE_READY_BUFFER_MAX_BYTES
                        || (endUtc - _preReadyBuffer.Peek().StartUtc).TotalMilliseconds > PRE_READY_BUFFER_MAX_MS)) {
                    _preReadyBufferedBytes -= _preReadyBuffer.Dequeue().Length;
                }
                // The queue cannot be empty here, because a chunk was just enqueued and the trim
                // loop keeps one.
                _preReadyBufferStartTime = _preReadyBuffer.Peek().StartUtc;
            }
        }
        /// <summary>
        /// Counts are taken under the lock and logged outside it; an already empty buffer logs
        /// nothing.
        /// </summary>
        private void ClearPreReadyBuffer(bool logDrop = true) {
            int chunks;
            long bytes;
            lock (_preReadyBufferLock) {
                chunks = _preReadyBuffer.Count;
                bytes = _preReadyBufferedBytes;
                _preReadyBuffer.Clear();
                _preReadyBufferedBytes = 0;
                _preReadyBufferStartTime = DateTime.MinValue;
            }
            if (logDrop && chunks > 0) {
                LogService.Info($"[PreReady] Buffer cleared. chunks={chunks}, bytes={bytes}");
            }
        }
        private bool FlushPreReadyBuffer() {
            // 先写上一段切下的边界碎块，再写等待期间缓冲的音频
            FlushSharedBoundaryCarry();
            BufferedAudioChunk[] chunks;
            lock (_preReadyBufferLock) {
                // Only chunks tagged with the current capture epoch and ending after the guard are
                // kept; all others are discarded when the buffer is cleared.
                chunks = _preReadyBuffer
                    .Where(chunk => chunk.EpochId == _preReadyCaptureEpochId && chunk.EndUtc > _preReadyAcceptAfterUtc)
                    .ToArray();
                _preReadyBuffer.Clear();
                _preReadyBufferedBytes = 0;
                _preReadyBufferStartTime = DateTime.MinValue;
            }
            // Returns false when nothing qualified or no writer is open; in either case the buffer
            // has already been emptied.
            if (chunks.Length == 0 || writer == null) {
                return false;
            }
            int bytes = 0;
            foreach (var chunk in chunks) {
                // The byte total counts every chunk handed to the writer.
                TryWriteCurrentSegmentAudio(chunk.Data, 0, chunk.Length, "pre-ready");
                bytes += chunk.Length;
            }
            LogService.Info($"[PreReady] Flushed into new segment. chunks={chunks.Length}, bytes={bytes}, segId={_currentSegmentId}");
            return true;
        }
        /// <summary>
        /// For MediaChange the guard is moved earlier by PRE_READY_MEDIA_CHANGE_GUARD_MS, so audio
        /// from that short span before the cut can still open the next segment.
        /// </summary>
        private void ArmPreReadyBoundaryGuard(DateTime cutUtc, CutTriggerSource source) {
            DateTime guardUtc = EnsureUtc(cutUtc);
            if (source == CutTriggerSource.MediaChange) {
                guardUtc = guardUtc.AddMilliseconds(-PRE_READY_MEDIA_CHANGE_GUARD_MS);
            }
            lock (_preReadyBufferLock) {
                _preReadyAcceptAfterUtc = guardUtc;
                _preReadyCaptureEpochId = AdvanceSegmentEpoch(guardUtc);
                // Only chunks at the front of the queue are dequeued, stopping at the first chunk
                // that ends after the guard. A later chunk that still ends before the guard
                // survives here, but the end-time filter in FlushPreReadyBuffer drops it.
                while (_preReadyBuffer.Count > 0 && _preReadyBuffer.Peek().EndUtc <= guardUtc) {
                    _preReadyBufferedBytes -= _preReadyBuffer.Dequeue().Length;
                }
                // The surviving chunks are re-queued under the new epoch id so that
                // FlushPreReadyBuffer's epoch filter accepts them.
                var kept = _preReadyBuffer.ToArray();
                _preReadyBuffer.Clear();
                foreach (var chunk in kept) {
                    _preReadyBuffer.Enqueue(chunk with { EpochId = _preReadyCaptureEpochId });
                }
            }
        }
        private string GetCurrentSegmentDebugTag() {
            string wavPath = currentWavPath;
            return $"segId={_currentSegmentId}, corr='{GetCorrelationIdForWavPath(wavPath)}', wav='{Path.GetFileName(wavPath)}', profile={(_currentSegmentationIsSmtc ? "SMTC" : "Traditional")}, identityState={GetCurrentIdentityBindingState()}";
        }
    }
}
