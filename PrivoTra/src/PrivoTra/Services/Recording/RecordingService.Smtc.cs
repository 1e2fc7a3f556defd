/*
 * Keeps "Strong" evidence that the SMTC track identity is stable, and moves segmentation from SMTC
 * to the Traditional profile when that evidence is lost. UpdateStrongEvidenceFromSmtcInfo promotes
 * a key to strong only after it has been seen twice within StrongStabilityWindow. IsStrongNow also
 * requires active playback, fresh evidence and no long non-strong period. Both downgrade paths
 * switch to a copy of the Traditional profile, reset the silence timer and notify listeners. They
 * release the effective session unless the source lock is active, and clear every evidence field.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Assembly = System.Reflection.Assembly;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;

namespace PrivoTra {
    public partial class RecordingService {
        /// <summary>
        /// Example: key K first seen at t0 becomes a candidate, and K seen again at t0 plus 1 s
        /// (inside the window) becomes strong. A second sighting after the window restarts the
        /// candidate at that time. A different key while strong drops the strong state and starts a
        /// new candidate.
        /// </summary>
        private void UpdateStrongEvidenceFromSmtcInfo(MediaInfo info, System.DateTime utcNow) {
            if (!IsPlayingAndSessionOk()) {
                NoteNonStrongEvidence(utcNow);
                return;
            }
            if (!IsStrongComplete(info)) {
                NoteNonStrongEvidence(utcNow);
                return;
            }
            var key = BuildStrongKey(info);
            if (_smtcStrongKey != null) {
                if (System.String.Equals(_smtcStrongKey, key, System.StringComparison.Ordinal)) {
                    NoteStrongEvidence(utcNow);
                    return;
                }
                _smtcStrongKey = null;
                _strongCandidateKey = key;
                _strongCandidateFirstSeenUtc = utcNow;
                NoteNonStrongEvidence(utcNow);
                LogService.Info($"[Recording] SMTC Strong identity changed. Leaving Strong state and re-observing candidate. newKey='{key}'");
                return;
            }
            if (_strongCandidateKey != key || !_strongCandidateFirstSeenUtc.HasValue || utcNow - _strongCandidateFirstSeenUtc.Value > StrongStabilityWindow) {
                _strongCandidateKey = key;
                _strongCandidateFirstSeenUtc = utcNow;
                return;
            }
            _smtcStrongKey = key;
            NoteStrongEvidence(utcNow);
        }
        /// <summary>
        /// Example: a strong key with evidence older than StrongHoldStaleSeconds is not strong, and
        /// neither is one whose non-strong period has lasted a full StrongStabilityWindow.
        /// </summary>
        private bool IsStrongNow(System.DateTime utcNow) {
            if (!IsPlayingAndSessionOk())
                return false;
            if (_smtcStrongKey == null)
                return false;
            if ((utcNow - _lastStrongEvidenceUtc).TotalSeconds > StrongHoldStaleSeconds)
                return false;
            if (_nonStrongSinceUtc.HasValue && (utcNow - _nonStrongSinceUtc.Value) >= StrongStabilityWindow)
                return false;
            return true;
        }
        /// <summary>
        /// Unlike TryDowngradeToTraditionalIfStrongLost, this skips the playing-session check and
        /// both waiting windows. It still does nothing without a writer, during silence, or when
        /// segmentation is already Traditional.
        /// </summary>
        private void ForceDowngradeToTraditional(System.DateTime utcNow, string reason) {
            if (writer == null || isSilent) {
                return;
            }
            if (!_currentSegmentationIsSmtc) {
                return;
            }
            _currentSegmentationIsSmtc = false;
            _currentSegmentationProfile = CloneRecordingProfile(_appSettings.TraditionalProfile);
            ResetSilenceDeadlineTimer();
            NotifyActiveSegmentationProfileIfChanged();
            if (!_recordingSmtcSourceLockActive) {
                _smtcMonitor?.UnlockEffectiveSession();
            } else {
                LogService.Info($"[Recording] SMTC forced downgrade, but source lock (A) is active; keeping recording session lock. Reason='{reason}'");
            }
            // 强制降级时必须清空 Strong 证据与累积计时，防止假切
            _smtcStrongKey = null;
            _strongCandidateKey = null;
            _strongCandidateFirstSeenUtc = null;
            _lastStrongEvidenceUtc = System.DateTime.MinValue;
            _lastNonStrongEvidenceUtc = utcNow;
            _nonStrongSinceUtc = utcNow;
            _strongLossSuspectSinceUtc = null;
            LogService.Info($"[Recording] SMTC forced downgrade to Traditional ({_currentSegmentationProfile.SilenceDurationMs}ms). Reason='{reason}'");
        }
        /// <summary>
        /// An active playing session only refreshes the keep-alive. Otherwise a downgrade needs a
        /// non-strong period of at least StrongStabilityWindow, after which a loss suspect is
        /// marked and the method waits StrongLossObservationWindow from the start of that suspect.
        /// If no suspect start is recorded after marking, the downgrade goes ahead on this call.
        /// </summary>
        private void TryDowngradeToTraditionalIfStrongLost(System.DateTime utcNow, string reason) {
            if (writer == null || isSilent) {
                return;
            }
            if (!_currentSegmentationIsSmtc) {
                return;
            }
            if (IsPlayingAndSessionOk()) {
                MarkSmtcKeepAlive(utcNow, "SessionActive");
                return;
            }
            if (!_nonStrongSinceUtc.HasValue) {
                return;
            }
            if (utcNow - _nonStrongSinceUtc.Value < StrongStabilityWindow) {
                return;
            }
            MarkSmtcStrongLossSuspect(utcNow, reason);
            if (_strongLossSuspectSinceUtc.HasValue && utcNow - _strongLossSuspectSinceUtc.Value < StrongLossObservationWindow) {
                return;
            }
            _currentSegmentationIsSmtc = false;
            _currentSegmentationProfile = CloneRecordingProfile(_appSettings.TraditionalProfile);
            ResetSilenceDeadlineTimer();
            NotifyActiveSegmentationProfileIfChanged();
            // At this point keepalive has already confirmed session is not active, so no grace check needed
            if (!_recordingSmtcSourceLockActive) {
                _smtcMonitor?.UnlockEffectiveSession();
            } else {
                LogService.Info($"[Recording] SMTC session inactive, but source lock (A) is active; keeping recording session lock. Reason='{reason}'");
            }
            // CRITICAL: clear Strong/nonStrong evidence to prevent "fake upgrade" bug
            // When traditional fixed-time cut happens during MusicSession, the new segment
            // starts with stale evidence still showing "recently strong + long non-strong",
            // which would falsely satisfy the stability check before any new event arrives.
            _smtcStrongKey = null;
            _strongCandidateKey = null;
            _strongCandidateFirstSeenUtc = null;
            _lastStrongEvidenceUtc = System.DateTime.MinValue;
            _lastNonStrongEvidenceUtc = utcNow;
            _nonStrongSinceUtc = utcNow;
            _strongLossSuspectSinceUtc = null;
            LogService.Info($"[Recording] SMTC session inactive. Downgrading to Traditional ({_currentSegmentationProfile.SilenceDurationMs}ms). Reason='{reason}'");
        }
    }
}
