/*
 * A 5-second DispatcherTimer measures the time since the last audio arrival in
 * _lastDataArrivalTicks. Once that exceeds WATCHDOG_TIMEOUT_SECONDS it tears the capture down and
 * rebuilds it. Recovery runs in this order: unsubscribe, stop and dispose the capture; drain and
 * dispose the ordered stream; finalize the open file; reset the format pipeline; check storage;
 * wait; then create, subscribe, wire and start a new capture. If any step throws, recording stops
 * completely: the state goes to Idle, the session ends and the UI is notified. Process loopback
 * captures are left to their own supervisor.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Assembly = System.Reflection.Assembly;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;
using PrivoTra.Core.Models;

namespace PrivoTra {
    public partial class RecordingService
    {
        /// <summary>
        /// Stops any existing timer first, so repeated starts do not stack timers. The arrival
        /// stamp is reset so that the first check does not measure a gap left over from earlier.
        /// </summary>
        private void StartWatchdog()
        {
            StopWatchdog();
            Interlocked.Exchange(ref _lastDataArrivalTicks, Stopwatch.GetTimestamp());
            _isAutoRecovering = false;

            _watchdogTimer = new DispatcherTimer();
            _watchdogTimer.Interval = TimeSpan.FromSeconds(5);
            _watchdogTimer.Tick += OnWatchdogTick;
            _watchdogTimer.Start();

            LogService.Info("[Watchdog] Audio stream monitor started (check interval: 5s, timeout: 15s)");
        }

        /// <summary>
        /// Calling this with no timer does nothing, so the recovery and failure paths can call it
        /// freely.
        /// </summary>
        private void StopWatchdog()
        {
            if (_watchdogTimer != null)
            {
                _watchdogTimer.Stop();
                _watchdogTimer.Tick -= OnWatchdogTick;
                _watchdogTimer = null;
                LogService.Info("[Watchdog] Audio stream monitor stopped");
            }
        }

        /// <summary>
        /// The handler is async void on the dispatcher thread, so the timer keeps ticking while a
        /// recovery is suspended at an await. Everything is wrapped so that no exception leaves the
        /// handler.
        /// </summary>
        private async void OnWatchdogTick(object? sender, EventArgs e)
        {
            try
            {
                if (capture == null)
                {
                    StopWatchdog();
                    return;
                }
                if (capture is ProcessLoopbackBackend) {
                    // Process Loopback has its own audio client-owned supervisor.
                    return;
                }

                long lastTicks = Interlocked.Read(ref _lastDataArrivalTicks);
                // The difference in Stopwatch ticks is converted to seconds through
                // Stopwatch.Frequency and clamped at zero. For example, a gap of 3 times Frequency
                // ticks is 3 s.
                TimeSpan timeSinceLastData = TimeSpan.FromSeconds((double)Math.Max(0, Stopwatch.GetTimestamp() - lastTicks) / Stopwatch.Frequency);

                // This watchdog catches silent audio device loss
                if (timeSinceLastData.TotalSeconds > WATCHDOG_TIMEOUT_SECONDS)
                {
                    // Prevent concurrent recovery attempts
                    if (_isAutoRecovering)
                    {
                        // A later tick reaches this point while an earlier recovery is still
                        // suspended at its stream drain or its device delay.
                        LogService.Warning("[Watchdog] Already attempting recovery, skipping", null);
                        return;
                    }

                    LogService.Warning($"[Watchdog] ⚠️ No audio data received for {timeSinceLastData.TotalSeconds:F1}s!", null);
                    LogService.Error("[Watchdog] Audio device may be disconnected or audio stream interrupted", null);
                    LogService.Warning("[Watchdog] Attempting automatic recovery...", null);

                    // Mark recovery in progress
                    _isAutoRecovering = true;

                    try
                    {
                        // Notify UI about recovery attempt
                        StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                            "Audio device reset...",
                            StatusMessageType.Normal));

                        // Stop current, potentially broken capture
                        LogService.Info("[Watchdog] Stopping current recording session...");

                        // Stop current capture properly
                        if (capture != null)
                        {
                            try
                            {
                                // Unsubscribe events before stopping
                                capture.DataAvailable -= OnDataAvailable;
                                capture.RecordingStopped -= OnRecordingStopped;

                                // Stop but DO NOT finalize (keep MP3 file readable)
                                capture.StopRecording();
                                capture.Dispose();
                            }
                            catch (Exception stopEx)
                            {
                                LogService.Error("[Watchdog] Error disposing old capture", stopEx);
                            }
                            capture = null;
                        }
                        // The old stream is taken atomically so that nothing else receives it.
                        // Draining is bounded to 3 s by WaitAsync, whose timeout throws and is
                        // logged, and the stream is disposed whether or not the drain finished.
                        var oldAudioStream = Interlocked.Exchange(ref _audioStream, null);
                        if (oldAudioStream != null) {
                            try {
                                await oldAudioStream.CompleteAsync().WaitAsync(TimeSpan.FromSeconds(3));
                            }
                            catch (Exception streamEx) {
                                LogService.Error("[Watchdog] Audio stream drain failed", streamEx);
                            }
                            try {
                                await oldAudioStream.DisposeAsync();
                            }
                            catch (Exception streamEx) {
                                LogService.Error("[Watchdog] Audio stream disposal failed", streamEx);
                            }
                        }

                        // Save current recording file if active
                        if (writer != null && !string.IsNullOrEmpty(currentWavPath))
                        {
                            LogService.Info("[Watchdog] Finalizing current file before restart...");
                            // Runs only after the old capture is stopped and the stream has been
                            // drained or has timed out.
                            FinalizeCurrentFile(RecordingService.FinalizeReason.WatchdogRestart);
                        }
                        ResetCaptureFormatPipeline();
                        // A saturated store throws into the catch below, so recovery takes the
                        // full-stop path instead of restarting.
                        if (_segmentStorage.IsSaturated) {
                            throw new IOException(R("MsgStorageBacklog"));
                        }

                        // Wait a moment for device release
                        await Task.Delay(DEVICE_RECOVERY_DELAY_MS);

                        // Recreate and restart capture
                        LogService.Info("[Watchdog] Reinitializing audio capture...");

                        // Create new capture using original source type preference
                        capture = CreateSessionCapture(out string actualSource);
                        LogService.Info($"[Watchdog] Using source: {actualSource}, native='{capture.WaveFormat}', captureMode={_appSettings.CaptureFormatMode}");
                        if (_appSettings.CaptureFormatMode == CaptureFormatMode.ForceUnified48k) {
                            EnsureInternalPcmPipelineInitialized();
                        }

                        // Subscribe to events
                        capture.DataAvailable += OnDataAvailable;
                        capture.RecordingStopped += OnRecordingStopped;
                        // The ordered stream is created before StartRecording so that the first
                        // data callbacks already have a stream to feed.
                        _audioStream = new OrderedAudioStream(capture.SessionId, ProcessOrderedAudioEvent, 512, 1048576);

                        // Start capture
                        capture.StartRecording();

                        // Reset watchdog timer
                        Interlocked.Exchange(ref _lastDataArrivalTicks, Stopwatch.GetTimestamp());

                        // Reset silence state
                        isSilent = true;

                        LogService.Info("[Watchdog] ✅ Audio capture restarted successfully");

                        // Notify UI returns to normal
                        StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                            R("StatusListening"),
                            StatusMessageType.Persistent));
                    }
                    catch (Exception recoveryEx)
                    {
                        LogService.Error("[Watchdog] ❌ Auto-recovery failed", recoveryEx);
                        LogService.Error("[Watchdog] Unable to recover, stopping recording completely", null);

                        // Recovery failed - cannot create new session
                        // Cannot create new capture, so we force stop completely
                        capture = null;
                        // On failure the capture reference is cleared and the timer stopped, so no
                        // further ticks try to recover; the steps below end the recording and tell
                        // the UI why.
                        StopWatchdog();

                        // Finalize current file
                        ScheduleLongRecordingFinalizeAfterStop();

                        // Force state to Idle
                        SetState(RecordingState.Idle);

                        // End session
                        EndEntitledRecordingSession();

                        // Notify UI
                        RecordingStopped?.Invoke(this, EventArgs.Empty);

                        // Notify user
                        StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(
                            RF("ErrDeviceInit", recoveryEx.Message),
                            StatusMessageType.Normal));
                    }
                    finally
                    {
                        // Reset recovery flag
                        _isAutoRecovering = false;
                    }
                }
                else if (timeSinceLastData.TotalSeconds > WATCHDOG_WARNING_SECONDS)
                {
                    // Between the warning and timeout thresholds the gap is only logged.
                    LogService.Info($"[Watchdog] Audio data delayed: {timeSinceLastData.TotalSeconds:F1}s (warning threshold)");
                }
            }
            catch (Exception ex)
            {
                // Keeps exceptions from escaping the async void handler, where they would be
                // raised on the dispatcher.
                LogService.Error("[Watchdog] Error in watchdog tick", ex);
            }
        }
    }

}
