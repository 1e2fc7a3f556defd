/*
 * Small helpers that turn threshold and force-window inputs into a StartDecision and build a
 * diagnostic suffix for the force window. A threshold start takes priority over the force window.
 * The force-window hold is never shorter than START_DEBOUNCE_HOLD_MS_FORCE_WINDOW, and remaining
 * time is clamped at zero. All window checks compare DateTime ticks taken from nowLocal.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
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
        private StartDecision EvaluateStartDecision(
            float maxPeak,
            bool shouldStartByThreshold,
            bool shouldStartByForceWindow,
            long forceUntilTicks,
            DateTime nowLocal) {
            int debounceMs = GetStartDebounceHoldMs();
            if (shouldStartByThreshold) {
                return StartDecision.StartByThreshold(maxPeak, debounceMs);
            }
            if (shouldStartByForceWindow) {
                // Example: a forceUntilTicks 1.5 s ahead gives 15,000,000 ticks, which is 1500 ms
                // at 10,000 ticks per ms; a deadline already in the past gives 0.
                long remainMs = Math.Max(0, forceUntilTicks - nowLocal.Ticks) / TimeSpan.TicksPerMillisecond;
                // The hold is the larger of the normal debounce and the force-window constant.
                int forceMs = Math.Max(debounceMs, START_DEBOUNCE_HOLD_MS_FORCE_WINDOW);
                return StartDecision.StartByForceWindow(maxPeak, forceMs, remainMs);
            }
            return StartDecision.Wait(debounceMs, 0);
        }
        private static long GetForceWindowRemainingMs(long forceUntilTicks, DateTime nowLocal) {
            return Math.Max(0, forceUntilTicks - nowLocal.Ticks) / TimeSpan.TicksPerMillisecond;
        }
        private bool IsForceStartWindowActive(long forceUntilTicks, DateTime nowLocal) {
            // Active only under SMTC segmentation; the end tick itself still counts as inside the
            // window.
            return _currentSegmentationIsSmtc && nowLocal.Ticks <= forceUntilTicks;
        }
        private static string BuildForceWindowDiagnostic(
            bool isForceStartWindowActive,
            long forceUntilTicks,
            DateTime nowLocal,
            double forceStartEvidenceFloor) {
            // Returns an empty string when the window is inactive, so callers can append the
            // result unconditionally.
            if (!isForceStartWindowActive) {
                return string.Empty;
            }

            long forceRemainMs = GetForceWindowRemainingMs(forceUntilTicks, nowLocal);
            return $", forceWindow={forceRemainMs}ms, forceFloor={forceStartEvidenceFloor:F4}";
        }
    }
}
