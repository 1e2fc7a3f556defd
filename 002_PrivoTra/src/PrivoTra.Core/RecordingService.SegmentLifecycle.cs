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
        private void PromoteCurrentSegmentEpochToLastFinalized() {
            if (!_currentSegmentEpoch.IsEmpty) {
                _lastFinalizedSegmentEpoch = _currentSegmentEpoch;
            }
            _currentSegmentEpoch = SegmentEpochContext.Empty;
        }
        private long AdvanceSegmentEpoch(DateTime boundaryUtc) {
            long next = Interlocked.Increment(ref _segmentEpochSeed);
            LogStartArchitectureEvent("epoch_advanced", $"nextEpochId={next}, boundaryUtc={EnsureUtc(boundaryUtc):O}");
            return next;
        }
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
            string epochTag = !epoch.IsEmpty
                ? $"epochId={epoch.EpochId}, boundaryUtc={epoch.BoundaryUtc:O}, backfillAfterUtc={(epoch.BackfillAfterUtc == DateTime.MinValue ? "min" : epoch.BackfillAfterUtc.ToString("O"))}, boundary='{epoch.BoundarySource}'"
                : "epochId=?, boundaryUtc=?, boundary=''";
            return epochTag + $", identityState={GetCurrentIdentityBindingState()}";
        }
        private void LogStartArchitectureEvent(string stage, string details) {
            LogService.Info($"[StartArchitecture] stage={stage}, {details}, {GetCurrentStartArchitectureTag()}");
        }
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
            if (!(now < _pauseCooldownUntil ||
                now < _pauseStopStartGateUntil)) {
                return;
            }
            if (_bufferClosedTransportAudio && writer == null && !_cutPendingFinalize) {
                EnqueuePreReadyBufferRolling(buffer, count, now);
            }
        }
    }
}
