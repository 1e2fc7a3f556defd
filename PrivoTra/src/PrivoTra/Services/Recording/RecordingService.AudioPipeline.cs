/*
 * Decides whether a media-session (SMTC) boundary may cut a segment, picks the capture source (one
 * application's process loopback or an audio device), converts captured buffers into the writer
 * format, and writes them to the current segment file. A buffer from PrepareCaptureBuffer goes
 * through TryWriteCurrentSegmentAudio, then the size check, then WriteAudioBytes under
 * _writerIoLock, then BufferOrPersistAudio, and ends in PersistAudioBytes, which applies gain,
 * writes, and feeds the recognition probes. During SMTC segmentation, audio first waits in a
 * deferred PCM tail tied to one writer, and ObserveBoundaryPlaybackTiming and
 * CreateSpytifyBoundaryPlan predict track ends relative to that tail. Boundary timing helpers keep
 * the latest signal per trigger under _boundaryTimingLock and never let a logging failure escape.
 * SelectSessionAudioSource must run before CreateSessionCapture, because it sets the application
 * source that CreateSessionCapture reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        // --- Cross-source SMTC arbitration matrix ---
        private static bool IsHardMismatchReason(string? reason)
        {
            // A null, empty or whitespace reason is neither hard nor fallback, so
            // CanAcceptSmtcBoundary moves on to its later checks.
            if (string.IsNullOrWhiteSpace(reason))
            {
                return false;
            }

            // Hard when the reason is exactly "smtc_source_missing" or starts with
            // "source_mismatch:" or "meta_mismatch:". Reasons with the "fallback_" prefix are left
            // to IsFallbackMismatchReason.
            return reason == "smtc_source_missing" ||
                (reason.StartsWith("source_mismatch:") &&
                 !reason.StartsWith("fallback_source_mismatch:")) ||
                (reason.StartsWith("meta_mismatch:") &&
                 !reason.StartsWith("fallback_meta_mismatch:"));
        }

        /// <summary>
        /// Matches only the two fallback-prefixed mismatch reasons. For these,
        /// CanAcceptSmtcBoundary may still allow the cut when SMTC confirmation plus a second
        /// signal backs it.
        /// </summary>
        private static bool IsFallbackMismatchReason(string? reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return false;
            }

            return reason.StartsWith("fallback_source_mismatch:") ||
                   reason.StartsWith("fallback_meta_mismatch:");
        }

        /// <summary>
        /// Judges whether SMTC state alone is enough evidence when the audible-source check was
        /// only softly unavailable. Silence always passes with an empty reason. MediaChange
        /// accepts, in order, a non-blank title, a locked recording session, or an active and
        /// confirmed session. Timeline needs an advancing timeline together with either a lock or
        /// an active and confirmed session. PauseStop accepts a non-blank title or a lock. Any
        /// other case returns false. The reason names the first rule that matched.
        /// </summary>
        private bool CanTrustSmtcFallback(CutTriggerSource trigger, MediaInfo? meta, DateTime nowUtc, out string reason)
        {
            reason = string.Empty;
            if (trigger == CutTriggerSource.Silence)
            {
                return true;
            }

            // The null-conditional comparisons turn every flag false when there is no monitor, so
            // without a monitor only MediaChange or PauseStop with a titled MediaInfo can pass.
            bool locked = _smtcMonitor?.IsRecordingSessionLocked == true;
            bool hasActive = _smtcMonitor?.HasActiveSession == true;
            bool confirmed = _smtcMonitor?.SmtcConfirmed == true;
            bool timelineAdvancing = IsTimelineRecentlyAdvancing();
            // Metadata counts as complete when it has a non-blank Title; no other field is
            // checked.
            bool metadataComplete = meta != null && !string.IsNullOrWhiteSpace(meta.Title);

            if (trigger == CutTriggerSource.MediaChange)
            {
                if (metadataComplete)
                {
                    reason = "fallback_media_change_meta_complete";
                    return true;
                }

                if (locked)
                {
                    reason = "fallback_media_change_locked";
                    return true;
                }

                if (hasActive && confirmed)
                {
                    reason = "fallback_media_change_confirmed";
                    return true;
                }
            }

            if (trigger == CutTriggerSource.Timeline)
            {
                if (locked && timelineAdvancing)
                {
                    reason = "fallback_timeline_locked_advancing";
                    return true;
                }

                if (hasActive && timelineAdvancing && confirmed)
                {
                    reason = "fallback_timeline_active_advancing";
                    return true;
                }
            }

            if (trigger == CutTriggerSource.PauseStop)
            {
                if (metadataComplete)
                {
                    reason = "fallback_pause_stop_meta_complete";
                    return true;
                }

                if (locked)
                {
                    reason = "fallback_pause_stop_locked";
                    return true;
                }
            }

            // Reached when the trigger has no rule that matched. Also reached for any trigger
            // value not handled above.
            return false;
        }

        /// <summary>
        /// Gate for SMTC-driven cuts, checked in a fixed order. Silence passes, and alignment with
        /// the audible source passes. Hard mismatches reject. Fallback mismatches need confirmation
        /// plus a lock, an advancing timeline or a title. Soft unavailability defers to
        /// CanTrustSmtcFallback, and everything else rejects. The reason carries the deciding stage
        /// as a prefix, e.g. "rejected_hard:smtc_source_missing" or "aligned".
        /// </summary>
        private bool CanAcceptSmtcBoundary(CutTriggerSource triggerSource, MediaInfo? meta, out string reason)
        {
            reason = string.Empty;
            var nowUtc = DateTime.UtcNow;
            if (triggerSource == CutTriggerSource.Silence)
            {
                return true;
            }

            // The sourceReason produced here drives every later branch. A hard mismatch is
            // therefore rejected even when the SMTC session is locked.
            if (IsSmtcSourceAlignedWithAudible(nowUtc, meta, out string sourceReason))
            {
                reason = "aligned";
                return true;
            }

            if (IsHardMismatchReason(sourceReason))
            {
                reason = "rejected_hard:" + sourceReason;
                return false;
            }

            if (IsFallbackMismatchReason(sourceReason))
            {
                bool lockedMismatch = _smtcMonitor?.IsRecordingSessionLocked == true;
                bool confirmedMismatch = _smtcMonitor?.SmtcConfirmed == true;
                bool timelineMismatch = IsTimelineRecentlyAdvancing();
                bool metaCompleteMismatch = meta != null && !string.IsNullOrWhiteSpace(meta.Title);
                // Example: confirmed with the timeline advancing but not locked passes here.
                // Locked but unconfirmed fails both this check and the next one, because
                // confirmation is required in both.
                if (confirmedMismatch && (lockedMismatch || timelineMismatch))
                {
                    reason = $"fallback_mismatch_allowed:{sourceReason}->(locked={lockedMismatch},timeline={timelineMismatch},meta={metaCompleteMismatch})";
                    return true;
                }

                if (metaCompleteMismatch && confirmedMismatch)
                {
                    reason = "fallback_mismatch_allowed:" + sourceReason + "->(meta_complete)";
                    return true;
                }

                reason = "rejected_fallback_mismatch:" + sourceReason;
                return false;
            }

            // Only reasons that pass the soft-unavailable check reach the per-trigger evidence
            // rules. The resulting reason joins both parts, as
            // "fallback_<sourceReason>-><evidence>".
            if (IsSoftAudibleUnavailableReason(sourceReason) &&
                CanTrustSmtcFallback(triggerSource, meta, nowUtc, out string fallbackEvidence))
            {
                reason = "fallback_" + sourceReason + "->" + fallbackEvidence;
                return true;
            }

            reason = "rejected:" + sourceReason;
            return false;
        }

        /// <summary>
        /// Builds the capture backend for a session. When SelectSessionAudioSource chose an
        /// application, this is a process loopback keyed by PID and start ticks; otherwise it
        /// captures the device stored in settings. sourceName returns a display name for that
        /// source.
        /// </summary>
        private IAudioCaptureBackend CreateSessionCapture(out string sourceName)
        {
            if (_sessionApplicationSource != null)
            {
                // The process may have ended between selection and capture creation, so PID, start
                // ticks and path are checked again before a loopback is bound to them.
                if (!ApplicationAudioSources.IsCurrent(
                        _sessionApplicationSource.ProcessId,
                        _sessionApplicationSource.StartTicks,
                        _sessionApplicationSource.ExecutablePath))
                {
                    throw new ApplicationSourceUnavailableException(R("ErrApplicationSourceUnavailable"));
                }

                sourceName = _sessionApplicationSource.DisplayName;
                return new ProcessLoopbackBackend(
                    _sessionApplicationSource.ProcessId,
                    _sessionApplicationSource.StartTicks);
            }

            var device = _deviceManager.GetDeviceByIdOrDefault(_appSettings.SelectedAudioDeviceId);
            sourceName = device.FriendlyName;
            return _audioFactory.CreateCapture(device);
        }

        private void SelectSessionAudioSource()
        {
            // Cleared first so that device mode always leaves no application source behind from an
            // earlier session.
            _sessionApplicationSource = null;
            if (!_appSettings.RecordSelectedApplication)
            {
                _smtcMonitor?.RefreshEffectiveSession();
                return;
            }

            // Application mode needs process loopback support; without it the session start fails
            // with an exception instead of silently capturing a device.
            if (!ProcessLoopbackBackend.IsSupported)
            {
                throw new InvalidOperationException(R("TextApplicationSourceUnsupported"));
            }

            string storedPath = _appSettings.RecordingApplicationPath;
            var storedPid = _appSettings.RecordingApplicationPid;
            long storedStartTicks = _appSettings.RecordingApplicationStartTicks;
            ApplicationAudioSource? source;
            // If the stored PID, start ticks and path still identify a current process, it is used
            // directly, named after its executable file. Otherwise a replacement is resolved from
            // the current list of application sources.
            if (ApplicationAudioSources.IsCurrent(storedPid, storedStartTicks, storedPath))
            {
                source = new ApplicationAudioSource(
                    storedPid,
                    storedStartTicks,
                    storedPath,
                    System.IO.Path.GetFileNameWithoutExtension(storedPath));
            }
            else
            {
                source = ApplicationSourceResolver.Resolve(
                    ApplicationAudioSources.List(),
                    storedPath,
                    storedPid,
                    storedStartTicks);
            }

            // The resolver's result is verified the same way, so a null result or a process that
            // has already gone both end in ApplicationSourceUnavailableException.
            if (source == null ||
                !ApplicationAudioSources.IsCurrent(source.ProcessId, source.StartTicks, source.ExecutablePath))
            {
                throw new ApplicationSourceUnavailableException(R("ErrApplicationSourceUnavailable"));
            }

            _sessionApplicationSource = source;
            // A different PID or different start ticks means the resolver bound a different
            // process instance; this is only logged, and settings are not updated here.
            if (source.ProcessId != storedPid || source.StartTicks != storedStartTicks)
            {
                LogService.Info($"[Recording] Rebound application source from PID {storedPid} to PID {source.ProcessId}.");
            }

            // Cached SMTC metadata and its timestamp are cleared before the session refresh, so
            // data gathered before the source changed is not reused.
            _latestSmtcMetadata = null;
            _lastSmtcUpdateTime = DateTime.MinValue;
            _smtcMonitor?.RefreshEffectiveSession();
        }

        /// <summary>
        /// In device mode every SMTC source is allowed. In application mode a source id must match
        /// the chosen executable's file name through AppIdMatcher, and a blank executable name
        /// rejects everything.
        /// </summary>
        private bool IsSessionMetadataSourceAllowed(string sourceId)
        {
            if (_sessionApplicationSource == null)
            {
                return true;
            }

            var executableName = Path.GetFileNameWithoutExtension(_sessionApplicationSource.ExecutablePath);
            return !string.IsNullOrWhiteSpace(executableName) &&
                AppIdMatcher.IsMatch(sourceId, executableName);
        }

        /// <summary>
        /// Writes one buffer to the current segment under _writerIoLock. If no writer exists the
        /// buffer is dropped without error. The timing covers lock wait, gain, deferral and the
        /// write.
        /// </summary>
        private void WriteAudioBytes(byte[] buffer, int offset, int count)
        {
            long slowWriteStart = Stopwatch.GetTimestamp();

            lock (_writerIoLock)
            {
                var w = writer;
                if (w == null)
                {
                    return;
                }

                BufferOrPersistAudio(w, buffer, offset, count);
            }

            // Example: a 60 ms submission logs when the last warning was 3 s ago, but a second 60
            // ms submission 1 s later stays quiet. Warnings need at least 50 ms and are spaced
            // 2000 ms apart.
            double slowWriteMilliseconds = (Stopwatch.GetTimestamp() - slowWriteStart) * 1000.0 / Stopwatch.Frequency;
            if (slowWriteMilliseconds >= 50.0 &&
                (Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastSlowAudioWriteLogTicks)) * 1000.0 /
                    Stopwatch.Frequency >= 2000.0)
            {
                // The time of this warning is stored so the next warning waits out the 2000 ms
                // spacing.
                Interlocked.Exchange(ref _lastSlowAudioWriteLogTicks, Stopwatch.GetTimestamp());
                LogService.Warning($"[CaptureTiming] audio submission (lock/gain/queue backpressure) took {slowWriteMilliseconds:F1}ms, bytes={count}");
            }
        }

        /// <summary>
        /// Gain is applied in place before the write, so the file, the health counter and both
        /// recognition probes all see the gained samples. The caller's buffer is modified.
        /// </summary>
        private void PersistAudioBytes(IAudioFileWriter w, byte[] buffer, int offset, int count)
        {
            ApplyRecordingGain(w.WaveFormat, buffer, offset, count, _currentSegmentationProfile?.RecordingGainDb ?? 0);

            w.Write(buffer, offset, count);
            RecordCaptureHealthWrite(count);
            TryCaptureEarlyRecognitionProbe(buffer, offset, count);
            TryCaptureLateRecognitionProbe(buffer, offset, count);
        }

        /// <summary>
        /// SMTC segmentation keeps the newest PCM in a deferred tail before it reaches the file,
        /// so a late song-change notice can still move the cut back to the real boundary.
        /// Caller holds _writerIoLock.
        /// </summary>
        private void BufferOrPersistAudio(IAudioFileWriter w, byte[] buffer, int offset, int count)
        {
            // Deferral needs SMTC segmentation, a 32-bit float format and a whole number of frames
            // (count divisible by BlockAlign). Any other buffer is written directly after any
            // pending tail.
            var format = w.WaveFormat;
            if (_currentSegmentationIsSmtc && IsFloat32WaveFormat(format) && count % format.BlockAlign == 0)
            {
                // The tail belongs to one writer. When the writer changes, e.g. at a new segment,
                // a fresh tail is created with that writer's sample rate and channel count.
                if (_deferredPcmTail == null || !ReferenceEquals(_deferredTailWriter, w))
                {
                    _deferredPcmTail = new DeferredPcmTail(format.SampleRate, format.Channels);
                    _deferredTailWriter = w;
                }

                // Bytes that Append hands back go through PersistAudioBytes to the writer captured
                // here, so released audio reaches the same file the tail was created for.
                _deferredPcmTail.Append(buffer, offset, count, (data, start, length) => PersistAudioBytes(w, data, start, length));
                return;
            }

            // Leaving SMTC segmentation: the retained tail goes to the file first, in capture order.
            var deferred = _deferredPcmTail;
            // Drains every frame up to EndFrame before the current buffer is written, which keeps
            // capture order. The drain happens only if the tail belongs to this writer.
            if (deferred != null && ReferenceEquals(_deferredTailWriter, w))
            {
                deferred.DrainTo(deferred.EndFrame, (data, start, length) => PersistAudioBytes(w, data, start, length));
                _deferredPcmTail = null;
                _deferredTailWriter = null;
            }

            PersistAudioBytes(w, buffer, offset, count);
        }

        /// <summary>
        /// Scales 32-bit IEEE float samples in place by 10^(dB/20). For example, +6 dB gives about
        /// 1.995 and -6 dB about 0.501. Gains within 0.001 dB of zero and other encodings leave the
        /// buffer unchanged.
        /// </summary>
        private static void ApplyRecordingGain(WaveFormat wf, byte[] buffer, int offset, int count, double gainDb)
        {
            if (Math.Abs(gainDb) > 0.001 && wf.Encoding == WaveFormatEncoding.IeeeFloat && wf.BitsPerSample == 32)
            {
                float gainMult = (float)Math.Pow(10.0, gainDb / 20.0);
                // WaveBuffer views the same byte array as floats, so the multiplication changes
                // the caller's bytes. Indexes come from offset/4 and count/4, so offset and count
                // should be multiples of 4.
                var waveBuffer = new WaveBuffer(buffer);
                int samplesToChange = count / 4;
                int firstSampleIdx = offset / 4;

                for (int i = 0; i < samplesToChange; i++)
                {
                    waveBuffer.FloatBuffer[firstSampleIdx + i] *= gainMult;
                }
            }
        }

        /// <summary>
        /// Returns true when no split is needed. Otherwise it returns the result of rotating the
        /// segment, and false makes TryWriteCurrentSegmentAudio drop the buffer.
        /// </summary>
        private bool EnsureWriterCapacityForAudioWrite(int incomingBytes)
        {
            if (!NeedsLongRecordingSplit(incomingBytes))
            {
                return true;
            }

            return RotateLongRecordingSegmentForSizeLimit();
        }

        /// <summary>
        /// Converts a Stopwatch tick span to milliseconds and returns -1 when start ticks are
        /// missing (0 or less) or end is before start. Example: at 10,000,000 ticks per second,
        /// 25,000 ticks give 2.5 ms.
        /// </summary>
        private static double StopwatchElapsedMs(long startTicks, long endTicks)
        {
            if (startTicks <= 0 || endTicks < startTicks)
            {
                return -1;
            }
            return (endTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Keeps only the newest signal per trigger source, overwriting older ones, and logs the
        /// delay from signal to observation. The delay uses Stopwatch ticks when available,
        /// otherwise the UTC difference, and -1 when signalUtc is MinValue.
        /// </summary>
        private BoundarySignalTiming RecordBoundarySignal(CutTriggerSource source,
            DateTime signalUtc, long signalTicks,
            DateTime observedUtc, long observedTicks,
            string clock, string evidence)
        {
            try
            {
                var signal = new BoundarySignalTiming(source, signalUtc, signalTicks, observedUtc, observedTicks, clock, evidence);
                lock (_boundaryTimingLock)
                {
                    _lastBoundarySignals[source] = signal;
                }

                double signalToObservedMs = signalTicks > 0
                    ? StopwatchElapsedMs(signalTicks, observedTicks)
                    : signalUtc == DateTime.MinValue ? -1 : (observedUtc - signalUtc).TotalMilliseconds;

                LogService.Info(FormattableString.Invariant($"[BoundaryTiming] signal source={source}, signalUtc={signalUtc:O}, observedUtc={observedUtc:O}, signalToObservedMs={signalToObservedMs:F3}, clock={clock}, {evidence}"));
                return signal;
            }
            catch (Exception ex)
            {
                // If storing or logging throws, the caller still receives a timing record built
                // from the same inputs.
                return new BoundarySignalTiming(source, signalUtc, signalTicks, observedUtc, observedTicks, clock, evidence);
            }
        }

        /// <summary>
        /// Returns null when no signal has been recorded for that source.
        /// </summary>
        private BoundarySignalTiming? GetBoundarySignal(CutTriggerSource source)
        {
            lock (_boundaryTimingLock)
            {
                return _lastBoundarySignals.TryGetValue(source, out var s) ? s : null;
            }
        }

        /// <summary>
        /// Logs the delays from signal and from observation to the moment the cut path was entered.
        /// signalOverride replaces the stored signal. Returns the signal used, or null when none
        /// exists or logging fails.
        /// </summary>
        private BoundarySignalTiming? LogBoundaryCutEntered(CutTriggerSource source,
            DateTime enteredUtc, long enteredTicks,
            BoundarySignalTiming? signalOverride = null)
        {
            try
            {
                var signal = signalOverride ?? GetBoundarySignal(source);
                if (signal == null)
                {
                    LogService.Info(FormattableString.Invariant($"[BoundaryTiming] cut-enter source={source}, enteredUtc={enteredUtc:O}, signal=none"));
                    return null;
                }

                double observedToEnter = StopwatchElapsedMs(signal.ObservedTicks, enteredTicks);
                // Without signal ticks, the delay falls back to the UTC difference between entry
                // and signal.
                double signalToEnter = signal.SignalTicks > 0
                    ? StopwatchElapsedMs(signal.SignalTicks, enteredTicks)
                    : (enteredUtc - signal.SignalUtc).TotalMilliseconds;

                LogService.Info(FormattableString.Invariant($"[BoundaryTiming] cut-enter source={source}, enteredUtc={enteredUtc:O}, signalUtc={signal.SignalUtc:O}, signalToObservedMs={(signal.SignalTicks > 0 ? StopwatchElapsedMs(signal.SignalTicks, signal.ObservedTicks) : (signal.ObservedUtc - signal.SignalUtc).TotalMilliseconds):F3}, observedToEnterMs={observedToEnter:F3}, signalToEnterMs={signalToEnter:F3}, clock={signal.Clock}, evidence={signal.Evidence}"));
                return signal;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Logs how long the cut took from entry to acceptance and the total time since the signal.
        /// Failures are swallowed, so acceptance never depends on logging.
        /// </summary>
        private void LogBoundaryCutAccepted(CutTriggerSource source, BoundarySignalTiming? signal,
            DateTime enteredUtc, long enteredTicks,
            DateTime acceptedUtc, long acceptedTicks)
        {
            try
            {
                double processingMs = StopwatchElapsedMs(enteredTicks, acceptedTicks);
                if (signal == null)
                {
                    LogService.Info(FormattableString.Invariant($"[BoundaryTiming] cut-accepted source={source}, acceptedUtc={acceptedUtc:O}, processingMs={processingMs:F3}, signal=none"));
                    return;
                }

                double signalToAcceptedMs = signal.SignalTicks > 0
                    ? StopwatchElapsedMs(signal.SignalTicks, acceptedTicks)
                    : (acceptedUtc - signal.SignalUtc).TotalMilliseconds;

                LogService.Info(FormattableString.Invariant($"[BoundaryTiming] cut-accepted source={source}, acceptedUtc={acceptedUtc:O}, signalUtc={signal.SignalUtc:O}, processingMs={processingMs:F3}, signalToAcceptedMs={signalToAcceptedMs:F3}, enteredUtc={enteredUtc:O}, clock={signal.Clock}"));
            }
            catch (Exception ex)
            {
                // logging failed; ignore
            }
        }

        private void LogBoundaryAudioObservation(CutTriggerSource source)
        {
            try
            {
                // The capture field is copied once, so the null check and SessionId refer to the
                // same backend.
                var backend = capture;
                if (backend == null)
                {
                    return;
                }

                // Volatile.Read fetches current values of the delivery and processing markers
                // without taking a lock.
                string observation = CaptureBoundaryObservation.Describe(
                    backend.SessionId,
                    Volatile.Read(in _boundaryLastDelivered),
                    Volatile.Read(in _boundaryLastProcessed),
                    Stopwatch.GetTimestamp());
                LogService.Info($"[BoundaryClock] source={source}, {observation}");
            }
            catch (Exception)
            {
                // Observability must never affect capture or segmentation.
            }
        }

        /// <summary>
        /// Turns an SMTC playback position into a predicted frame, counted on the deferred tail's
        /// frame scale, where the current track ends. The result is stored for
        /// CreateSpytifyBoundaryPlan. The locks are taken as _audioEventGate then _writerIoLock, so
        /// any other code holding both must use the same order to avoid deadlock.
        /// </summary>
        private void ObserveBoundaryPlaybackTiming(
            IAudioFileWriter observedWriter,
            TimeSpan position,
            TimeSpan start,
            TimeSpan end,
            DateTimeOffset updated,
            DateTime observedUtc,
            bool discontinuity)
        {
            lock (_audioEventGate)
            lock (_writerIoLock)
            {
                // Skipped when the writer has changed, a transport boundary is already pending, or
                // there is no tail to measure against.
                if (observedWriter == null ||
                    !ReferenceEquals(writer, observedWriter) ||
                    _pendingTransportBoundary != null ||
                    _deferredPcmTail == null)
                {
                    return;
                }

                var tail = _deferredPcmTail;

                // A discontinuity drops any earlier prediction instead of keeping one that may be
                // stale.
                if (discontinuity)
                {
                    _boundaryPlaybackTiming = null;
                    return;
                }

                double ageMs = (observedUtc - updated.UtcDateTime).TotalMilliseconds;
                // Rejects updates with no timestamp, updates dated in the future or older than
                // 1000 ms, zero-length tracks, and positions outside the track.
                if (updated == default || ageMs < 0 || ageMs > 1000 || end <= start || position < start || position > end)
                {
                    return;
                }

                int sampleRate = observedWriter.WaveFormat.SampleRate;
                // Example: at 48000 Hz with 10 s left and an update 200 ms old, 9800 ms remain,
                // giving 470,400 frames past tail.EndFrame. A 180 s track gives lengthFrames of
                // 8,640,000.
                long endFrame = tail.EndFrame +
                    (long)Math.Round((((end - position).TotalMilliseconds - ageMs) * sampleRate) / 1000.0);
                long lengthFrames = (long)Math.Round((end - start).TotalSeconds * sampleRate);

                _boundaryPlaybackTiming = new BoundaryPlaybackTiming(
                    observedWriter,
                    endFrame,
                    lengthFrames,
                    observedUtc);
            }
        }

        /// <summary>
        /// Builds the boundary plan over the tail's frame range. Playback timing is used only for
        /// the same writer, observed at most 1500 ms ago, with a predicted end no more than one
        /// second of frames before the tail end. Otherwise origin and length stay 0.
        /// </summary>
        private SpytifyBoundaryFinder.Plan CreateSpytifyBoundaryPlan(DeferredPcmTail tail, IAudioFileWriter active, DateTime now)
        {
            int sampleRate = active.WaveFormat.SampleRate;
            long playbackOriginFrame = 0;
            long playbackEndFrame = 0;
            long playbackLengthFrames = 0;
            var playback = _boundaryPlaybackTiming;
            if (playback != null && ReferenceEquals(active, playback.Writer))
            {
                double playbackAgeMs = (now - playback.ObservedUtc).TotalMilliseconds;
                if (playbackAgeMs >= 0 &&
                    playbackAgeMs <= 1500 &&
                    playback.ExpectedEndFrame >= tail.EndFrame - sampleRate)
                {
                    playbackLengthFrames = playback.LengthFrames;
                    // Origin is the predicted end minus the track length, i.e. the predicted start
                    // frame of the track.
                    playbackOriginFrame = playback.ExpectedEndFrame - playbackLengthFrames;
                }
            }

            var plan = SpytifyBoundaryFinder.CreatePlan(
                sampleRate,
                tail.EndFrame,
                tail.StartFrame,
                origin: playbackOriginFrame,
                sound: playbackOriginFrame,
                length: playbackLengthFrames,
                paused: false);
            // For a plan that is not Natural, Hi becomes the tail end plus 650 ms of frames; at
            // 48000 Hz that adds 31,200 frames.
            if (!plan.Natural)
            {
                return plan with { Hi = tail.EndFrame + (long)sampleRate * 650 / 1000 };
            }

            return plan;
        }

        /// <summary>
        /// Compares encoding, sample rate, channels and bits only; block align and extra data are
        /// ignored. Two nulls are equal, and one null is not.
        /// </summary>
        private static bool AreWaveFormatsEquivalent(WaveFormat? a, WaveFormat? b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            return a.Encoding == b.Encoding &&
                   a.SampleRate == b.SampleRate &&
                   a.Channels == b.Channels &&
                   a.BitsPerSample == b.BitsPerSample;
        }

        /// <summary>
        /// True for 32-bit formats with IeeeFloat encoding, or for WaveFormatExtensible with the
        /// IEEE float subtype. 32-bit integer PCM returns false.
        /// </summary>
        private static bool IsFloat32WaveFormat(WaveFormat waveFormat)
        {
            if (waveFormat.BitsPerSample != 32)
            {
                return false;
            }

            if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                return true;
            }

            return waveFormat is WaveFormatExtensible extensible &&
                   extensible.SubFormat == NAudio.Wave.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        }

        private CaptureFormatMode GetCaptureFormatMode()
        {
            // Settings that are missing count as NativePreferred.
            return _appSettings?.CaptureFormatMode ?? CaptureFormatMode.NativePreferred;
        }

        private WaveFormat GetActiveAnalysisWaveFormat()
        {
            // The fallback chain is writer format, then analysis format, then InternalWaveFormat,
            // so these getters return a format even before any audio arrives.
            return _currentAudioContext?.AnalysisWaveFormat ?? InternalWaveFormat;
        }

        private WaveFormat GetActiveWriterWaveFormat()
        {
            return _currentAudioContext?.WriterWaveFormat ?? GetActiveAnalysisWaveFormat();
        }

        private void ResetCaptureFormatPipeline()
        {
            // With the context cleared, the next SetCurrentAudioContext call sees no previous
            // context and logs the format again.
            _pcmConverter.Reset();
            _currentAudioContext = null;
        }

        private static string FormatWaveFormatForLog(WaveFormat? format)
        {
            if (format == null)
            {
                return "(null)";
            }

            return $"{format.Encoding}/{format.SampleRate}Hz/{format.Channels}ch/{format.BitsPerSample}bit";
        }

        /// <summary>
        /// Logs only when something changed: the first context, the writer format, the capture
        /// mode, resampling or channel mapping. A change in capture format alone does not log.
        /// </summary>
        private void SetCurrentAudioContext(RecordingSegmentAudioContext context, string phase)
        {
            var prev = _currentAudioContext;
            _currentAudioContext = context;

            if (prev == null ||
                !AreWaveFormatsEquivalent(prev.WriterWaveFormat, context.WriterWaveFormat) ||
                prev.CaptureMode != context.CaptureMode ||
                prev.ResampleApplied != context.ResampleApplied ||
                prev.ChannelMapApplied != context.ChannelMapApplied)
            {
                LogService.Info(
                    $"[Recording][Format] phase={phase} captureMode={context.CaptureMode} " +
                    $"capture='{FormatWaveFormatForLog(context.CaptureWaveFormat)}' " +
                    $"analysis='{FormatWaveFormatForLog(context.AnalysisWaveFormat)}' " +
                    $"writer='{FormatWaveFormatForLog(context.WriterWaveFormat)}' " +
                    $"native={context.IsNativeCapture} resample={context.ResampleApplied} channelMap={context.ChannelMapApplied}");
            }
        }

        /// <summary>
        /// Prepares one native buffer in one of three ways and returns the byte count in
        /// preparedBuffer. Native float in NativePreferred mode keeps its format. Other native
        /// formats in that mode become float at the same rate and channel count. Any other mode
        /// converts to InternalWaveFormat. Zero or negative count returns 0 with an empty buffer.
        /// </summary>
        private int PrepareCaptureBuffer(
            byte[] nativeBuffer,
            int offset,
            int count,
            WaveFormat nativeWf,
            out byte[] preparedBuffer,
            out WaveFormat preparedFormat)
        {
            preparedBuffer = [];
            preparedFormat = InternalWaveFormat;

            if (count <= 0)
            {
                return 0;
            }

            var captureFormatMode = GetCaptureFormatMode();

            if (captureFormatMode == CaptureFormatMode.NativePreferred && IsFloat32WaveFormat(nativeWf))
            {
                // The converter is called with the same input and output format, and this path
                // returns the input count rather than the converter's result.
                _pcmConverter.Convert(nativeBuffer, offset, count, nativeWf, nativeWf, out preparedBuffer);
                preparedFormat = nativeWf;
                SetCurrentAudioContext(
                    new RecordingSegmentAudioContext(nativeWf, nativeWf, nativeWf, captureFormatMode, true, false, false),
                    phase: "capture");
                return count;
            }

            if (captureFormatMode == CaptureFormatMode.NativePreferred)
            {
                var preferredFloat = WaveFormat.CreateIeeeFloatWaveFormat(nativeWf.SampleRate, nativeWf.Channels);
                int convertedBytes = _pcmConverter.Convert(nativeBuffer, offset, count, nativeWf, preferredFloat, out preparedBuffer);
                preparedFormat = preferredFloat;
                SetCurrentAudioContext(
                    new RecordingSegmentAudioContext(nativeWf, preferredFloat, preferredFloat, captureFormatMode, false, false, false),
                    phase: "capture");
                return convertedBytes;
            }

            // The native flag is set when the native and internal formats already match. Resample
            // and channel-map flags record whether the sample rate or channel count differed.
            int converted = _pcmConverter.Convert(nativeBuffer, offset, count, nativeWf, InternalWaveFormat, out preparedBuffer);
            preparedFormat = InternalWaveFormat;
            SetCurrentAudioContext(
                new RecordingSegmentAudioContext(
                    nativeWf,
                    InternalWaveFormat,
                    InternalWaveFormat,
                    captureFormatMode,
                    AreWaveFormatsEquivalent(nativeWf, InternalWaveFormat),
                    nativeWf.SampleRate != InternalWaveFormat.SampleRate,
                    nativeWf.Channels != InternalWaveFormat.Channels),
                phase: "capture");
            return converted;
        }

        /// <summary>
        /// Finds absolute peaks over the buffer from index 0. For interleaved stereo, even samples
        /// are left and odd samples are right. Other channel counts copy the overall peak into both
        /// sides. Empty or non-float input gives zeros.
        /// </summary>
        private static void AnalyzeFloatPeaks(
            byte[] bufferBytes,
            int bytesRecorded,
            WaveFormat waveFormat,
            out float maxPeak,
            out float leftPeak,
            out float rightPeak)
        {
            maxPeak = 0;
            leftPeak = 0;
            rightPeak = 0;
            if (bytesRecorded <= 0 || !IsFloat32WaveFormat(waveFormat))
            {
                return;
            }

            var rawFloatBuffer = new WaveBuffer(bufferBytes);
            int channels = Math.Max(1, waveFormat.Channels);
            int sampleCount = bytesRecorded / sizeof(float);

            for (int i = 0; i < sampleCount; i++)
            {
                float absolute = Math.Abs(rawFloatBuffer.FloatBuffer[i]);
                if (absolute > maxPeak) maxPeak = absolute;

                if (channels == 2)
                {
                    if (i % 2 == 0)
                    {
                        if (absolute > leftPeak) leftPeak = absolute;
                    }
                    else
                    {
                        if (absolute > rightPeak) rightPeak = absolute;
                    }
                }
            }

            if (channels != 2)
            {
                leftPeak = maxPeak;
                rightPeak = maxPeak;
            }
        }

        /// <summary>
        /// Display peaks are scaled by the same gain the file receives, so meters match the written
        /// audio. Gains within 0.001 dB of zero return the input unchanged.
        /// </summary>
        private (float MaxPeak, float LeftPeak, float RightPeak) ApplyRecordingGainToDisplayPeaks(
            float maxPeak,
            float leftPeak,
            float rightPeak)
        {
            double gainDb = _currentSegmentationProfile?.RecordingGainDb ?? 0.0;
            if (Math.Abs(gainDb) <= 0.001)
            {
                return (maxPeak, leftPeak, rightPeak);
            }

            double linear = Math.Pow(10.0, gainDb / 20.0);
            return (
                ScalePeakForDisplay(maxPeak, linear),
                ScalePeakForDisplay(leftPeak, linear),
                ScalePeakForDisplay(rightPeak, linear));
        }

        /// <summary>
        /// A non-finite peak or multiplier yields 0, and the result is capped at float.MaxValue.
        /// Example: a peak of 0.8 at -6 dB shows about 0.40.
        /// </summary>
        private static float ScalePeakForDisplay(float peak, double gainMultiplier)
        {
            if (!float.IsFinite(peak) || double.IsNaN(gainMultiplier) || double.IsInfinity(gainMultiplier))
            {
                return 0;
            }

            double scaled = Math.Max(0, Math.Abs(peak)) * gainMultiplier;
            return scaled >= float.MaxValue ? float.MaxValue : (float)scaled;
        }

        private void EnsureInternalPcmPipelineInitialized()
        {
            // No capture means nothing to initialize; otherwise the converter is set up from the
            // backend's format to InternalWaveFormat.
            var backend = capture;
            if (backend == null)
            {
                return;
            }

            _pcmConverter.Initialize(backend.WaveFormat, InternalWaveFormat);
        }

        // Tiny hold (ms) before a start is accepted.
        private int GetStartDebounceHoldMs()
        {
            if (_currentSegmentationIsSmtc)
            {
                return START_DEBOUNCE_HOLD_MS_SMTC; // Ultra-low debounce for instantaneous starts
            }
            return START_DEBOUNCE_HOLD_MS_TRADITIONAL;
        }

        // Minimum acoustic evidence required for the force-start fallback.
        // Derived from the profile's SilenceThreshold: 35% of it, at least 0.0015,
        // and never more than 90% of the threshold.
        private double GetForceStartEvidenceFloor()
        {
            // Example: threshold 0.01 gives 0.0035. Threshold 0.002 gives 0.0007, raised to
            // 0.0015. Threshold 0.001 gives 0.0015, capped at 0.0009 because the ceiling wins
            // below a threshold of about 0.00167.
            double silenceThreshold = _currentSegmentationProfile?.SilenceThreshold ?? 0.0;
            if (double.IsNaN(silenceThreshold) || silenceThreshold <= 0.0)
            {
                return 0.0015;
            }

            double derived = silenceThreshold * 0.35;
            double floor = 0.0015;
            double ceiling = silenceThreshold * 0.9; // Slightly below the nominal threshold
            return Math.Min(Math.Max(derived, floor), ceiling);
        }

        private void ResetWriterUnavailableWatch()
        {
            // MinValue and a closed circuit put both writer-unavailable fields back to their
            // starting values.
            _writerUnavailableSinceUtc = DateTime.MinValue;
            _writerUnavailableCircuitOpen = false;
        }

        /// <summary>
        /// The capacity check runs first so a size split rotates the segment before these bytes
        /// land. Any exception becomes a capture-failure stop request labelled with context instead
        /// of propagating.
        /// </summary>
        private void TryWriteCurrentSegmentAudio(byte[] buffer, int offset, int count, string context)
        {
            try
            {
                if (!EnsureWriterCapacityForAudioWrite(count))
                {
                    return;
                }

                WriteAudioBytes(buffer, offset, count);
            }
            catch (Exception ex)
            {
                RequestCaptureFailureStop($"audio write ({context})", null, ex);
            }
        }

        private void AbortEarlyRecognitionProbe()
        {
            // The fields are detached and the slot is marked completed before disposal, so the
            // writer no longer sits in the slot while it is being closed. Segment id -1 marks the
            // slot empty.
            var probeWriter = _earlyProbeWriter;
            _earlyProbeWriter = null;
            _earlyProbeCompleted = true;
            _earlyProbeTargetWavPath = null;
            _earlyProbeSegmentId = -1;

            if (probeWriter != null)
            {
                try
                {
                    probeWriter.Dispose();
                }
                catch (Exception ex)
                {
                }
            }

            // The raw probe file is deleted only if a path is set and the file exists. Dispose and
            // delete errors are ignored, so an abort never throws.
            if (!string.IsNullOrEmpty(_earlyProbeRawWavPath) && File.Exists(_earlyProbeRawWavPath))
            {
                try
                {
                    File.Delete(_earlyProbeRawWavPath);
                }
                catch (Exception ex)
                {
                }
            }
            _earlyProbeRawWavPath = null;
        }

        private void AbortLateRecognitionProbe()
        {
            // Same teardown as the early probe: detach, mark completed, dispose, then delete the
            // raw file.
            var probeWriter = _lateProbeWriter;
            _lateProbeWriter = null;
            _lateProbeCompleted = true;
            _lateProbeTargetWavPath = null;
            _lateProbeSegmentId = -1;

            if (probeWriter != null)
            {
                try { probeWriter.Dispose(); } catch (Exception ex) { }
            }

            if (!string.IsNullOrEmpty(_lateProbeRawWavPath) && File.Exists(_lateProbeRawWavPath))
            {
                try { File.Delete(_lateProbeRawWavPath); } catch (Exception ex) { }
            }
            _lateProbeRawWavPath = null;
        }

        private void InitEarlyRecognitionProbeForSegment(long segmentId, string? wavPath)
        {
            // Initialize the early probe slot first
            AbortEarlyRecognitionProbe();
            // Aborting sets the completed flag to true, so re-arming to false must come after the
            // abort. Both probe slots then target the same segment and wav path.
            _earlyProbeCompleted = false;
            _earlyProbeSegmentId = segmentId;
            _earlyProbeTargetWavPath = wavPath;

            // Then initialize the late probe slot
            AbortLateRecognitionProbe();
            _lateProbeCompleted = false;
            _lateProbeSegmentId = segmentId;
            _lateProbeTargetWavPath = wavPath;
        }
    }
}
