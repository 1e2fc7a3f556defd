/*
 * Feeds captured audio through the recording pipeline and runs up to two song-recognition probes
 * per segment. OnDataAvailable posts each block of the active capture session to an ordered
 * stream. ProcessOrderedAudioEvent then runs ProcessDataAvailable under _audioEventGate, which
 * converts the block, measures peaks, and then buffers silent audio, starts a new file after a
 * debounce hold, or writes to the current segment writer. The two probe methods copy segment audio
 * into temporary WAV files and hand each finished clip to a background task that converts it with
 * ffmpeg, identifies it, caches the result per target WAV path and raises preview events; the late
 * probe waits until the early one is marked complete. OnRecordingStopped drains the stream,
 * finalizes the segment and resets shared state before returning to Idle.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrivoTra.Core.Models;

namespace PrivoTra
{
    public partial class RecordingService : IDisposable
    {
        /// <summary>
        /// The gates are checked in order: the setting, the completion flag, a positive segment id,
        /// a target path and a live segment writer. A failing gate returns without touching the
        /// probe writer. Once the segment writer reaches the start length, each call appends its
        /// block to a temporary writer. At the end length the temp file is closed and recognized in
        /// the background, and _earlyProbeCompleted stops all later calls for this segment.
        /// </summary>
        private void TryCaptureEarlyRecognitionProbe(byte[] buffer, int offset, int count)
        {
            // ✅ Early probe: Segment has reached ~15s → take current content for online recognition only (no cover upload in this path).
            //🟢 Only enabled when online recognition is on
            if (_appSettings.DisableAutomaticSongRecognition) return;

            //🔹 Executes only once per segment
            if (_earlyProbeCompleted) return;
            // Only positive segment ids are probed; zero or negative makes every call return
            // early.
            if (_earlyProbeSegmentId <= 0) return;
            if (string.IsNullOrWhiteSpace(_earlyProbeTargetWavPath)) return;
            // The segment writer must exist because its TotalTime is what times the probe.
            if (writer == null) return;

            //Final identity already exists → Do not continue the probe
            if (string.Equals(currentWavPath, _earlyProbeTargetWavPath, StringComparison.OrdinalIgnoreCase))
            {
                // The identity checks apply only while the probe's target is still the file being
                // written. A stored identity aborts both the early and the late probe, so no
                // recognition runs for this path.
                if (TryGetFinalIdentityForWav(_earlyProbeTargetWavPath, out _))
                {
                    AbortEarlyRecognitionProbe();
                    AbortLateRecognitionProbe();
                    return;
                }

                // Segment context identity is preferred over recording metadata. Only a non-blank
                // title together with a non-blank artist counts as known; for example, a title
                // with an empty artist lets the probe continue.
                MediaInfo? existing = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
                if (existing != null &&
                    !string.IsNullOrWhiteSpace(existing.Title) &&
                    !string.IsNullOrWhiteSpace(existing.Artist))
                {
                    AbortEarlyRecognitionProbe();
                    AbortLateRecognitionProbe();
                    return;
                }
            }

            double segSeconds = 0;

            //Take snapshot of current segment length in writer
            lock (_writerIoLock)
            {
                // The writer is read again under _writerIoLock because it may have become null
                // since the unlocked check above.
                IAudioFileWriter? w = writer;
                if (w == null) return;
                segSeconds = w.TotalTime.TotalSeconds;
            }

            // Very short content is unreliable; wait a bit.
            if (segSeconds < EARLY_RECOGNITION_PROBE_START_SECONDS) return;

            //15 seconds of content → Trigger early recognition
            if (segSeconds >= EARLY_RECOGNITION_PROBE_END_SECONDS)
            {
                // The probe fields are copied into locals before the writer field is cleared, so
                // the background task keeps these references even if the fields are later reset
                // for a new segment.
                string? rawPath = _earlyProbeRawWavPath;
                string? targetWavPath = _earlyProbeTargetWavPath;
                // A null target path yields an empty string here; in that case the blank-path
                // check below stops the task from being scheduled.
                string corrId = GetCorrelationIdForWavPath(targetWavPath ?? "");
                IAudioFileWriter? w = _earlyProbeWriter;
                _earlyProbeWriter = null;
                // Completion is set before any failure path below, so a dispose error, a missing
                // file or a failed recognition still ends early probing for this segment.
                _earlyProbeCompleted = true;

                // Must finalize header before copying the RAW wav regardless of success/failure.
                if (w != null)
                {
                    // A dispose failure returns before the task is built, so recognition is
                    // skipped and the raw file is not deleted by this method.
                    try { w.Dispose(); } catch (Exception ex)
                    {
                        LogService.Error("[Probe] Early probe could not be finalized; skipping recognition", ex);
                        return;
                    }
                }

                // Nothing is scheduled if the temp file was never created or the target path is
                // blank.
                if (string.IsNullOrWhiteSpace(rawPath) || !File.Exists(rawPath) || string.IsNullOrWhiteSpace(targetWavPath))
                {
                    return;
                }

                // The token is read from the service's current cancellation source. Passing it to
                // Task.Run means a cancellation that arrives before the task starts prevents the
                // lambda from running at all.
                var token = _cancellationTokenSource.Token;
                // Every exit inside the lambda passes through its finally block: conversion
                // failure, a failed result, cancellation and exceptions all do. That finally
                // deletes the converted clip and the raw probe file.
                var task = Task.Run(async () =>
                {
                    string? recognitionWav = null;
                    try
                    {
                        // Checked again inside the task because cancellation can arrive after
                        // scheduling. The throw lands in the OperationCanceledException catch, and
                        // the raw file is still deleted.
                        token.ThrowIfCancellationRequested();
                        // A null return means ffmpeg failed. The task then ends quietly and its
                        // finally removes the raw clip.
                        recognitionWav = await ConvertToRecognitionWavAsync(rawPath);
                        if (string.IsNullOrWhiteSpace(recognitionWav) || !File.Exists(recognitionWav)) return;

                        // _recognitionLock serializes recognition across probe paths. Waiting with
                        // the token lets a stop cancel the wait without taking the lock, so
                        // Release in the inner finally runs only after a successful wait.
                        await _recognitionLock.WaitAsync(token);
                        AcrRecognitionResult res;
                        try
                        {
                            // The slot wait and the _lastRecognitionUtc stamp both happen while
                            // the lock is held, so only one caller writes the timestamp at a time.
                            await WaitForRecognitionSlotAsync(token);
                            _lastRecognitionUtc = DateTime.UtcNow;
                            // segSeconds is the segment writer's length at the moment the probe
                            // closed, not the clip length. Status messages are suppressed on this
                            // background path.
                            res = await IdentifyWithShazamAndAcrFromClipAsync(recognitionWav, segSeconds, emitStatusMessages: false, token);
                        }
                        finally
                        {
                            _recognitionLock.Release();
                        }

                        // An unsuccessful result leaves both the cache and the stored identity
                        // untouched.
                        if (!res.Success) return;

                        // ✅ Cache early results for the target path (cover is filled in later)
                        lock (_earlyRecognitionResultLock)
                        {
                            // Cover is empty for now; after completing cover download, update cache below
                            _earlyRecognitionByWavPath[targetWavPath!] = (res, "");
                        }

                        // The result is offered as the path's final identity under the tag
                        // OnlineProbe15s. If it is stored, later calls to either probe method for
                        // this path take the abort branch.
                        TryRememberFinalIdentityFromRecognition(targetWavPath!, res, "", "OnlineProbe15s");

                        // 1️⃣ Notify UI to display the recognized song first (temporarily no cover image)
                        ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                        {
                            Title = res.Title ?? "",
                            Artist = res.Artist ?? "",
                            Album = res.Album ?? "",
                            Target = PlaceholderTarget.Recording,
                            CorrelationId = corrId,
                            CorrelationWavPath = targetWavPath!,
                            Source = res.Source,
                            RecognitionStatus = "Pending"
                        });

                        // 2️⃣ Then continue enriching metadata and querying album covers (album covers may be null)
                        var coverResult = await EnrichAndDownloadCoverAsync(res);

                        // 3️⃣ Update cache with cover img URL
                        if (!string.IsNullOrWhiteSpace(coverResult.LocalCoverPath))
                        {
                            // The cover path is merged only if the cache entry still exists. The
                            // entry's current Result is kept, so a result written meanwhile by the
                            // late probe is not replaced by this res.
                            lock (_earlyRecognitionResultLock)
                            {
                                if (_earlyRecognitionByWavPath.TryGetValue(targetWavPath!, out var existCache))
                                {
                                    _earlyRecognitionByWavPath[targetWavPath!] = (existCache.Result, coverResult.LocalCoverPath);
                                }
                            }
                            // Called a second time with the local cover path under a separate tag.
                            TryRememberFinalIdentityFromRecognition(targetWavPath!, res, coverResult.LocalCoverPath, "OnlineProbe15sCover");

                            // 4️⃣ Notify UI to update cover again (reuse early target)
                            ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                            {
                                Title = res.Title ?? "",
                                Artist = res.Artist ?? "",
                                Album = res.Album ?? "",
                                CoverArtUrl = coverResult.LocalCoverPath,
                                Target = PlaceholderTarget.Recording,
                                CorrelationId = corrId,
                                CorrelationWavPath = targetWavPath!,
                                Source = res.Source,
                                RecognitionStatus = "Pending"
                            });
                        }

                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        LogService.Warning("[RecognitionProbe] Failed: " + ex.Message);
                        return;
                    }
                    finally
                    {
                        // Clean up temporary wav
                        if (!string.IsNullOrWhiteSpace(recognitionWav) && File.Exists(recognitionWav))
                        {
                            // Delete errors are swallowed, so cleanup never throws out of the
                            // task.
                            try { File.Delete(recognitionWav); } catch { }
                        }
                        // Regardless of success/failure/cancellation, clean up the temporary segment to prevent resource leaks.
                        if (File.Exists(rawPath)) try { File.Delete(rawPath); } catch { }
                    }
                }, token);

                // The task is handed to RegisterBackgroundTask and the method returns at once. The
                // block that triggered the end is not written to any probe file.
                RegisterBackgroundTask(task);
                return;
            }

            //❗️ Ensure an early writer exists (temporary file)
            if (_earlyProbeWriter == null)
            {
                // Each probe gets a GUID-named file, so probe files from successive segments never
                // collide in the shared temp directory.
                _earlyProbeRawWavPath = Path.Combine(Path.GetTempPath(), $"cinch_probe_{Guid.NewGuid()}.wav");
                try
                {
                    // The probe writer uses the active segment writer's format, so the same
                    // buffers written to the segment can be appended here as-is.
                    _earlyProbeWriter = _audioFactory.CreateWriter(_earlyProbeRawWavPath, GetActiveWriterWaveFormat());
                }
                catch
                {
                    // probe 失敗就放棄，不影響正常錄音
                    _earlyProbeWriter = null;
                    _earlyProbeRawWavPath = null;
                    // A creation failure marks the probe complete, so it is not retried for this
                    // segment. The late probe, which waits on this flag, may then proceed.
                    _earlyProbeCompleted = true;
                    return;
                }
            }

            // 繼續將音訊寫入「early probe writer」(暫時檔)(約 0-15s)
            try { _earlyProbeWriter.Write(buffer, offset, count); }
            catch (Exception ex)
            {
                // Only the first three write failures are logged. The counter is not reset in this
                // method, so later failures pass silently while each call keeps trying to write.
                if (_earlyProbeWriteErrorCount < 3)
                {
                    _earlyProbeWriteErrorCount++;
                    LogService.Error("[Probe] Early probe write failed: " + ex.Message, ex);
                }
            }
        }

        /// <summary>Converts a raw probe WAV into the mono 16 kHz WAV the recognizers take.</summary>
        private async Task<string?> ConvertToRecognitionWavAsync(string rawWavPath)
        {
            // Converted clips go to a PrivoTra subfolder of the temp directory, separate from the
            // raw probe files, with a GUID name for each call.
            string directory = Path.Combine(Path.GetTempPath(), "PrivoTra");
            Directory.CreateDirectory(directory);
            string recognitionWav = Path.Combine(directory, $"probe_recognition_{Guid.NewGuid():N}.wav");
            // -y allows overwriting and -nostdin keeps ffmpeg from reading console input. Both
            // paths are quoted so paths with spaces work. The token is read from
            // _cancellationTokenSource when the call is made.
            var (exitCode, stderr) = await RunFfmpegAsync(
                ResolveFfmpegPath(),
                $"-y -nostdin -i \"{rawWavPath}\" -ac 1 -ar 16000 -c:a pcm_s16le \"{recognitionWav}\"",
                30_000,
                _cancellationTokenSource.Token);
            // Success requires both a zero exit code and an output file that exists.
            if (exitCode == 0 && File.Exists(recognitionWav))
            {
                return recognitionWav;
            }

            LogService.Warning($"[Probe] Recognition WAV could not be made (rc={exitCode}): {stderr}");
            // Any partial output from a failed run is removed, and null is returned, which both
            // probe tasks treat as skip.
            try { if (File.Exists(recognitionWav)) File.Delete(recognitionWav); } catch { }
            return null;
        }

        /// <summary>
        /// Works like the early probe for a later window of the same segment, with two differences.
        /// It will not collect audio until _earlyProbeCompleted is set. Its task also checks for a
        /// final identity again before converting. Results go into the same
        /// _earlyRecognitionByWavPath cache under the same key, replacing any early entry.
        /// </summary>
        private void TryCaptureLateRecognitionProbe(byte[] buffer, int offset, int count)
        {
            // ✅ Late probe: segment has >= ~48s → collect audio until ~60s, then recognize the 12s window
            //🟢 Same as early probe: only when online recognition is on
            if (_appSettings.DisableAutomaticSongRecognition) return;

            //🔹 Executes only once per segment
            if (_lateProbeCompleted) return;
            if (_lateProbeSegmentId <= 0) return;
            if (string.IsNullOrWhiteSpace(_lateProbeTargetWavPath)) return;
            if (writer == null) return;

            //🔹 Wait for early probes to be completed first to ensure cache order is correct
            if (!_earlyProbeCompleted) return; // wait for early to finish to keep cache order simple

            //Final identity already exists → Do not continue the probe
            if (string.Equals(currentWavPath, _lateProbeTargetWavPath, StringComparison.OrdinalIgnoreCase))
            {
                // Only the late probe is aborted here, because the gate above already ensures the
                // early probe is complete.
                if (TryGetFinalIdentityForWav(_lateProbeTargetWavPath, out _))
                {
                    AbortLateRecognitionProbe();
                    return;
                }

                MediaInfo? existing = _currentSegmentContext?.Identity ?? _currentRecordingMetadata;
                if (existing != null &&
                    !string.IsNullOrWhiteSpace(existing.Title) &&
                    !string.IsNullOrWhiteSpace(existing.Artist))
                {
                    AbortLateRecognitionProbe();
                    return;
                }
            }

            double segSeconds = 0;
            //Acquire the current segment length
            lock (_writerIoLock)
            {
                // As in the early probe, the writer is read again under the lock in case it became
                // null.
                IAudioFileWriter? w = writer;
                if (w == null) return;
                segSeconds = w.TotalTime.TotalSeconds;
            }

            //❗️ Haven't reached 48 seconds yet
            if (segSeconds < LATE_RECOGNITION_PROBE_START_SECONDS) return;

            //❗️ ≥60s → Complete 12s window cache recognition
            if (segSeconds >= LATE_RECOGNITION_PROBE_END_SECONDS)
            {
                // These are the same closing steps as the early probe, applied to the late writer,
                // the late temp path and _lateProbeCompleted.
                string? rawPath = _lateProbeRawWavPath;
                string? targetWavPath = _lateProbeTargetWavPath;
                string corrId = GetCorrelationIdForWavPath(targetWavPath ?? "");
                IAudioFileWriter? w = _lateProbeWriter;
                _lateProbeWriter = null;
                _lateProbeCompleted = true;

                // Finalize header before copying the RAW wav regardless of success/failure.
                if (w != null)
                {
                    try { w.Dispose(); } catch (Exception ex)
                    {
                        LogService.Error("[Probe] Late probe could not be finalized; skipping recognition", ex);
                        return;
                    }
                }

                // Without a raw file or a target path, no task is scheduled.
                if (string.IsNullOrWhiteSpace(rawPath) || !File.Exists(rawPath) || string.IsNullOrWhiteSpace(targetWavPath))
                {
                    return;
                }

                var token = _cancellationTokenSource.Token;
                var task = Task.Run(async () =>
                {
                    string? recognitionWav = null;
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        // A late probe can race with other recognition paths. Run the same
                        // final-identity gate immediately before the network call.
                        if (TryGetFinalIdentityForWav(targetWavPath, out _)) return;

                        // If the identity check just above returned, the finally block still ran
                        // and deleted the raw clip.
                        recognitionWav = await ConvertToRecognitionWavAsync(rawPath);
                        if (string.IsNullOrWhiteSpace(recognitionWav) || !File.Exists(recognitionWav)) return;

                        await _recognitionLock.WaitAsync(token);
                        AcrRecognitionResult res;
                        try
                        {
                            await WaitForRecognitionSlotAsync(token);
                            _lastRecognitionUtc = DateTime.UtcNow;
                            res = await IdentifyWithShazamAndAcrFromClipAsync(recognitionWav, segSeconds, emitStatusMessages: false, token);
                        }
                        finally
                        {
                            _recognitionLock.Release();
                        }

                        if (!res.Success) return;

                        lock (_earlyRecognitionResultLock)
                        {
                            // This overwrites whatever the early probe cached for the path. An
                            // earlier entry, including its cover path, is replaced by this result
                            // with an empty cover.
                            _earlyRecognitionByWavPath[targetWavPath!] = (res, "");
                        }

                        // The tag OnlineProbe60s keeps these calls distinct from the early probe's
                        // calls.
                        TryRememberFinalIdentityFromRecognition(targetWavPath!, res, "", "OnlineProbe60s");

                        // ✅ Notify UI to show recognized song first (no cover yet), then update cover later.
                        ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                        {
                            Title = res.Title ?? "",
                            Artist = res.Artist ?? "",
                            Album = res.Album ?? "",
                            Target = PlaceholderTarget.Recording,
                            CorrelationId = corrId,
                            CorrelationWavPath = targetWavPath!,
                            Source = res.Source,
                            RecognitionStatus = "Pending"
                        });

                        // A blank cover path skips both the cache merge and the second preview
                        // event, so the UI keeps the entry without a cover.
                        var coverResult = await EnrichAndDownloadCoverAsync(res);

                        if (!string.IsNullOrWhiteSpace(coverResult.LocalCoverPath))
                        {
                            lock (_earlyRecognitionResultLock)
                            {
                                if (_earlyRecognitionByWavPath.TryGetValue(targetWavPath!, out var existCache))
                                {
                                    _earlyRecognitionByWavPath[targetWavPath!] = (existCache.Result, coverResult.LocalCoverPath);
                                }
                            }
                            TryRememberFinalIdentityFromRecognition(targetWavPath!, res, coverResult.LocalCoverPath, "OnlineProbe60sCover");

                            ConvertingMetadataPreview?.Invoke(this, new ConvertingMetadataEventArgs
                            {
                                Title = res.Title ?? "",
                                Artist = res.Artist ?? "",
                                Album = res.Album ?? "",
                                CoverArtUrl = coverResult.LocalCoverPath,
                                Target = PlaceholderTarget.Recording,
                                CorrelationId = corrId,
                                CorrelationWavPath = targetWavPath!,
                                Source = res.Source,
                                RecognitionStatus = "Pending"
                            });
                        }

                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        // The log tag differs from the early probe's, so failures from the two
                        // probes can be told apart.
                        LogService.Warning("[RecognitionProbe60s] Failed: " + ex.Message);
                        return;
                    }
                    finally
                    {
                        if (!string.IsNullOrWhiteSpace(recognitionWav) && File.Exists(recognitionWav))
                        {
                            try { File.Delete(recognitionWav); } catch { }
                        }
                        // The raw late-probe file is removed on every exit from the task.
                        if (File.Exists(rawPath)) try { File.Delete(rawPath); } catch { }
                    }
                }, token);

                RegisterBackgroundTask(task);
                return;
            }

            //❗️ 48-60s window: collect late probe data
            if (_lateProbeWriter == null)
            {
                // The file-name prefix differs from the early probe's, so the two kinds of temp
                // file stay separate.
                _lateProbeRawWavPath = Path.Combine(Path.GetTempPath(), $"cinch_probe60_{Guid.NewGuid()}.wav");
                try
                {
                    _lateProbeWriter = _audioFactory.CreateWriter(_lateProbeRawWavPath, GetActiveWriterWaveFormat());
                }
                catch
                {
                    _lateProbeWriter = null;
                    _lateProbeRawWavPath = null;
                    // A creation failure ends the late probe for this segment without retrying.
                    _lateProbeCompleted = true;
                    return;
                }
            }

            // _lateProbeWriter cannot be null here, because the branch above either created it or
            // returned.
            try { _lateProbeWriter.Write(buffer, offset, count); }
            catch (Exception ex)
            {
                // As with the early probe, only the first three failures are logged.
                if (_lateProbeWriteErrorCount < 3)
                {
                    _lateProbeWriteErrorCount++;
                    LogService.Error("[Probe] Late probe write failed: " + ex.Message, ex);
                }
            }
        }

        // Capture callback: hands each packet of the active capture session to the ordered audio stream.
        private void OnDataAvailable(object sender, AudioCaptureBlock a)
        {
            // capture and _audioStream are read once into locals, so the checks and the post use
            // the same instances even if a stop swaps the fields concurrently. Blocks are dropped
            // if they come from another capture object or from an older session id of the same
            // object.
            var currentCapture = capture;
            var currentStream = _audioStream;
            if (sender != currentCapture || currentCapture == null || currentStream == null || a.SessionId != currentCapture.SessionId)
            {
                return;
            }

            // The arrival timestamp is written atomically for readers on other threads.
            Interlocked.Exchange(ref _lastDataArrivalTicks, Stopwatch.GetTimestamp());

            // Diagnostics only: useful for comparing callback-thread metadata with the
            // dedicated stream worker.
            Volatile.Write(ref _boundaryLastDelivered, CaptureBoundaryObservation.From(a));

            // A failed enqueue is treated as a capture failure. The current processing stage is
            // added to the reason to show where the ordered worker was when the block was
            // rejected.
            if (!currentStream.TryPostAudio(a))
            {
                RequestCaptureFailureStop(
                    "failed to enqueue capture packet, stage=" + Volatile.Read(ref _audioProcessingStage),
                    currentCapture);
            }
        }

        private void ProcessOrderedAudioEvent(AudioStreamEvent item)
        {
            // Only audio events with a block are handled; every other event kind is ignored.
            if (item.Kind != AudioStreamEventKind.Audio || item.Audio == null)
            {
                return;
            }

            // The stage is written before the lock is taken. A reader that sees audio_event_gate
            // therefore knows the worker is waiting for _audioEventGate, and OnDataAvailable
            // includes that stage if posting fails.
            Volatile.Write(ref _audioProcessingStage, "audio_event_gate");
            lock (_audioEventGate)
            {
                Volatile.Write(ref _audioProcessingStage, "processing");
                // Processing and transport-boundary completion run together under the gate. If
                // either throws, the stage stays at processing and the lock is still released.
                ProcessDataAvailable(item.Audio);
                CompletePendingTransportBoundary();
                // The last-processed observation is written only after processing, unlike the
                // delivered one written in the callback.
                Volatile.Write(ref _boundaryLastProcessed, CaptureBoundaryObservation.From(item.Audio));
                Volatile.Write(ref _audioProcessingStage, "idle");
            }
        }

        /// <summary>
        /// Converts one capture block and decides where it goes. While isSilent, audio is buffered
        /// or dropped until a start candidate outlasts its debounce hold and TryStartNewFile
        /// succeeds; isSilent is then cleared and the same block can fall through to the write
        /// path. When not silent, blocks go to the current writer, and only blocks at or above the
        /// profile threshold keep the silence deadline alive. Most paths end by raising
        /// VolumePeakChanged.
        /// </summary>
        private void ProcessDataAvailable(AudioCaptureBlock a)
        {
            long convertStarted = Stopwatch.GetTimestamp();

            // Conversion always starts at offset 0 of the block and returns its own buffer and
            // format. Everything below uses processedBuffer and processedFormat, while the health
            // record also receives the raw byte count.
            int processedCount = PrepareCaptureBuffer(a.Buffer, 0, a.BytesRecorded, a.Format, out byte[] processedBuffer, out WaveFormat processedFormat);

            // Ticks are converted to milliseconds. Example: at 10,000,000 ticks per second,
            // 600,000 ticks give 60 ms, which crosses the 50 ms warning line.
            double convertElapsedMs = (Stopwatch.GetTimestamp() - convertStarted) * 1000.0 / Stopwatch.Frequency;
            if (convertElapsedMs >= 50)// 50ms
            {
                LogService.Warning(
                    $"[CaptureTiming] format conversion took {convertElapsedMs:F1}ms, rawBytes={a.BytesRecorded}, processedBytes={processedCount}, format='{processedFormat}'");
            }

            RecordCaptureHealthCallback(a.BytesRecorded, processedCount, processedFormat.AverageBytesPerSecond, a.ArrivalTimestamp);

            // Peaks are measured on the converted buffer. The force-floor and debounce comparisons
            // below guard against a NaN raw peak.
            AnalyzeFloatPeaks(processedBuffer, processedCount, processedFormat, out float rawPeak, out float rawLeftPeak, out float rawRightPeak);

            // 啟用profile
            if (_currentSegmentationProfile == null || _currentSegmentationProfile.SilenceDurationMs == 0)
            {
                // A missing profile, or one with zero silence duration, is treated as not yet
                // chosen, so selection runs again. The SMTC flag and the session-lock flag come
                // from that same selection.
                var selection = SelectProfileForNewFile();
                _currentSegmentationProfile = selection.Profile;
                _currentSegmentationIsSmtc = selection.UsedSmtc;
                _keepSmtcSessionLock = selection.KeepSessionLock;
                NotifyActiveSegmentationProfileIfChanged();
            }

            // Apply recording gain to the peaks shown in the UI; thresholds use the raw peak.
            var (peak, leftPeak, rightPeak) = ApplyRecordingGainToDisplayPeaks(rawPeak, rawLeftPeak, rawRightPeak);


            if (isSilent) // 正在靜音時
            {
                // ✅ Post-pause cooldown: keep transport unchanged. Anything delivered
                // during this window is buffered by the transport gate.
                DateTime now = DateTime.Now;
                // During the cooldown, blocks go to the transport-gate buffer rather than the
                // pre-ready buffer, and no start decision is made.
                if (now < _pauseCooldownUntil)
                {
                    BufferAudioDuringTransportGate(processedBuffer, processedCount, now);
                    VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                    return;
                }

                // ✅ Stop-pause gate: only a force-start window may admit audio here.
                if (now < _pauseStopStartGateUntil)
                {
                    // Inside the stop-pause gate, a block passes only if the force-start deadline,
                    // read atomically, is still active; otherwise it is buffered like cooldown
                    // audio.
                    long gateTicks = Interlocked.Read(ref _forceStartNewFileUntilTicks);
                    if (!IsForceStartWindowActive(gateTicks, now))
                    {
                        BufferAudioDuringTransportGate(processedBuffer, processedCount, now);
                        VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                        return;
                    }
                }

                // Silent with a live writer: the block is not written anywhere, and only the meter
                // is updated.
                if (writer != null)
                {
                    VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                    return;
                }

                // During cut/finalize window (writer already null), do not put raw PCM into the pre-ready queue.
                if (_cutPendingFinalize)
                {
                    VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                    return;
                }

                // ★★★ Key: Silent + writer==null → Put clips into the rolling pre-ready buffer ★★★
                EnqueuePreReadyBufferRolling(processedBuffer, processedCount, now);

                // A block becomes a start candidate in one of two ways: its raw peak reaches the
                // profile threshold, or a force-start window is active and the peak reaches the
                // evidence floor. EvaluateStartDecision combines both and supplies the required
                // hold time.
                long forceUntilTicks = Interlocked.Read(ref _forceStartNewFileUntilTicks);
                bool forceStartWinActive = IsForceStartWindowActive(forceUntilTicks, now);
                double forceStartEvidenceFloor = GetForceStartEvidenceFloor();
                bool peakMeetsForceFloor = !float.IsNaN(rawPeak) && rawPeak >= forceStartEvidenceFloor;
                bool shouldStartByThreshold = rawPeak >= _currentSegmentationProfile.SilenceThreshold;
                bool shouldStartByForceWindow = forceStartWinActive && peakMeetsForceFloor;
                StartDecision startAfterDebounce = EvaluateStartDecision(rawPeak, shouldStartByThreshold, shouldStartByForceWindow, forceUntilTicks, now);
                bool shouldStartCandidate = startAfterDebounce.ShouldStartCandidate;
                int reqDebounceHoldMs = startAfterDebounce.DebounceHoldMs;

                if (shouldStartCandidate)
                {
                    // DateTime.MinValue means no hold is in progress. The first candidate block
                    // stamps the start time and records its evidence peak and whether a force
                    // window triggered it.
                    if (_startDebounceHoldSince == DateTime.MinValue)
                    {
                        _startDebounceHoldSince = now;
                        _startDebounceHoldMaxPeak = startAfterDebounce.EvidencePeak;
                        _startDebounceHoldWasForceWindow = startAfterDebounce.IsForceWindow;
                        LogService.Info($"[Debounce] START: profile={(_currentSegmentationIsSmtc ? "SMTC" : "Traditional")}, holdMs={reqDebounceHoldMs}, trigger={startAfterDebounce.Trigger}, peak={rawPeak:F4}, threshold={_currentSegmentationProfile.SilenceThreshold}");
                        LogStartArchitectureEvent(
                            "debounce_start",
                            $"trigger={startAfterDebounce.Trigger}, peak={rawPeak:F4}, holdMs={reqDebounceHoldMs}, forceWindowRemainingMs={startAfterDebounce.ForceWindowRemainingMs}");
                    }
                    else if (!float.IsNaN(rawPeak) && rawPeak > _startDebounceHoldMaxPeak)
                    {
                        _startDebounceHoldMaxPeak = rawPeak;
                    }

                    // Example: with a 200 ms hold that began at t, a candidate at t+150 ms only
                    // updates the meter, and the first candidate at t+200 ms or later goes on. Any
                    // non-candidate block in between resets the hold.
                    if ((now - _startDebounceHoldSince).TotalMilliseconds < reqDebounceHoldMs)
                    {
                        VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                        return;
                    }

                    // ✅ If the previous end is still blocking, wait for the next callback to try.
                    if (DateTime.UtcNow < _startNewFileWriterBusyUntilUtc)
                    {
                        VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                        return;
                    }

                    //✅ Threshold is met and the hold has passed
                    _wasWaitingForAudio = false;
                    // The listening-log state is reset so that a later silent stretch logs a fresh
                    // waiting message at once.
                    _listeningMaxPeakSinceLastLog = 0;

                    if (_startDebounceHoldWasForceWindow)
                    {
                        // The remaining time comes from the current block's decision, while the
                        // force-window flag was recorded when the hold began.
                        long remainingMs = startAfterDebounce.ForceWindowRemainingMs;
                        LogService.Info(
                            $"[Recording] Starting new file (SMTC force window, remaining={remainingMs}ms, hold={reqDebounceHoldMs}ms). peak={_startDebounceHoldMaxPeak:F6}, threshold={_currentSegmentationProfile.SilenceThreshold}");
                    }
                    else
                    {
                        LogService.Info($"[Recording] Audio detected (peak={_startDebounceHoldMaxPeak:F4}, hold={reqDebounceHoldMs}ms), starting new file");
                    }

                    // With SMTC enabled, detected audio also triggers a probe burst before the
                    // file is started.
                    if (_appSettings.EnableSmtc)
                    {
                        TriggerAudibleProbeBurst("audio_detected");
                    }

                    // If TryStartNewFile refuses, the hold markers are kept, so the next candidate
                    // block retries at once without waiting through a new hold.
                    if (!TryStartNewFile())
                    {
                        LogStartArchitectureEvent(
                            "start_attempt_rejected",
                            $"trigger={startAfterDebounce.Trigger}, peak={_startDebounceHoldMaxPeak:F4}");
                        VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                        return; // New file was not started, keep waiting.
                    }

                    // Start-decision markers are confirmed
                    _startDebounceHoldSince = DateTime.MinValue;
                    // Clearing the markers after a successful start means the next silent stretch
                    // begins its hold from scratch.
                    _startDebounceHoldMaxPeak = 0;
                    _startDebounceHoldWasForceWindow = false;

                    // Clearing isSilent lets this block fall through to the non-silent write path
                    // below.
                    isSilent = false;

                    // ✅ If requested, skip writing the current callback into the new segment.
                    bool skipCurrentCapture = _skipCurrentCallbackAfterStart;
                    // The skip flag is read and then cleared before it is tested, so it affects
                    // only the block that triggered the start.
                    _skipCurrentCallbackAfterStart = false;
                    if (skipCurrentCapture)
                    {
                        VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                        return;
                    }

                    // Otherwise the current frame continues into the write path below.
                }
                else
                {
                    // No start candidate ⇒ Resets the debounce timer.
                    if (_startDebounceHoldSince != DateTime.MinValue)
                    {
                        _startDebounceHoldSince = DateTime.MinValue;
                        _startDebounceHoldMaxPeak = 0;
                        _startDebounceHoldWasForceWindow = false;
                    }

                    //Throw the log when waiting for the listener
                    if (!_wasWaitingForAudio)
                    {
                        // The first non-candidate block after a start or reset logs at once. The
                        // peak is then reset, so the next periodic log reports the maximum seen
                        // since this one.
                        _wasWaitingForAudio = true;
                        _lastListeningDiagLogAt = now;
                        _listeningMaxPeakSinceLastLog = rawPeak;

                        string forceWindowDiagnostic = BuildForceWindowDiagnostic(forceStartWinActive, forceUntilTicks, now, forceStartEvidenceFloor);
                        LogService.Info(
                            "[Recording][Listening] Waiting for audio... peak=" +
                            _listeningMaxPeakSinceLastLog.ToString("F4") +
                            ", threshold=" +
                            _currentSegmentationProfile.SilenceThreshold.ToString() +
                            ", profile=" +
                            (_currentSegmentationIsSmtc ? "SMTC" : "Traditional") +
                            forceWindowDiagnostic);

                        //Reset Log Cumulative Max Peak
                        _listeningMaxPeakSinceLastLog = 0;

                    }
                    else
                    {
                        // Between logs, the maximum raw peak accumulates. Example: after a log at
                        // t, blocks peaking at 0.01 and 0.03 produce one line at t+60 s showing
                        // peak 0.0300.
                        if (rawPeak > _listeningMaxPeakSinceLastLog)
                        {
                            _listeningMaxPeakSinceLastLog = rawPeak;
                        }

                        //While listening, write the log every 60 seconds.
                        const double listenWatchSec = 60;
                        if ((now - _lastListeningDiagLogAt).TotalSeconds >= listenWatchSec)
                        {
                            _lastListeningDiagLogAt = now;
                            string forceWindowDiagnostic = BuildForceWindowDiagnostic(forceStartWinActive, forceUntilTicks, now, forceStartEvidenceFloor);

                            LogService.Info(
                                "[Recording][Listening] Waiting for audio... peak=" +
                                _listeningMaxPeakSinceLastLog.ToString("F4") +
                                ", threshold=" +
                                _currentSegmentationProfile.SilenceThreshold.ToString() +
                                ", profile=" +
                                (_currentSegmentationIsSmtc ? "SMTC" : "Traditional") +
                                forceWindowDiagnostic);

                            //Reset Log Cumulative Max Peak until the next log
                            _listeningMaxPeakSinceLastLog = 0;
                        }
                    }

                    VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                    return; //因為目前沒有檔案可寫，當前聲音會使用 緩衝排隊佇列
                }
            }

            // Not silent ⇒ Writes data.
            if (writer == null)
            {
                // Not silent and no writer: the block is counted and passed to the
                // writer-unavailable handler, and no meter event is raised on this path.
                RecordCaptureHealthWriterUnavailable(processedCount);
                HandleWriterUnavailableDuringDataCallback(processedBuffer, processedCount);
                return;
            }
            else
            {
                // With automatic splitting off, every block is written regardless of level, and
                // the silence deadline is not touched here.
                if (!IsAutomaticSongSplittingEnabled())
                {
                    TryWriteCurrentSegmentAudio(processedBuffer, 0, processedCount, "continuous");
                    VolumePeakChanged?.Invoke(this, new VolumeChangedEventArgs(peak, leftPeak, rightPeak, isSilent, rawPeak, rawLeftPeak, rawRightPeak));
                }
                else
                {
                    // Reaching this branch with a writer resets the writer-unavailable watch, and
                    // if its circuit had been open, the recovery is logged.
                    bool hadWriterCircuit = _writerUnavailableCircuitOpen;
                    ResetWriterUnavailableWatch();
                    if (hadWriterCircuit)
                    {
                        LogService.Info(
                            "[CircuitBreaker] RECOVERED: writer is now available, circuit closed, resuming normal recording");
                    }

                    // Only blocks at or above the threshold reset the silence deadline and
                    // _lastAudibleTime. Quieter blocks let the deadline keep running.
                    if (rawPeak >= _currentSegmentationProfile.SilenceThreshold)
                    {
                        TryWriteCurrentSegmentAudio(processedBuffer, 0, processedCount, "audible");
                        // The current audible block keeps the active segment file running;
                        // reset the silence deadline.
                        Volatile.Write(ref _audioProcessingStage, "silence_timer_reset");
                        ResetSilenceDeadlineTimer();
                        _lastAudibleTime = DateTime.Now;
                    }
                    else
                    {
                        // Below threshold → enter silence countdown path
                        if (_currentSegmentationIsSmtc)
                        {
                            // On an SMTC profile, quiet blocks go through
                            // TryWriteSmtcQuietBufferOrDowngrade. On a traditional profile they
                            // are not written here and are only counted as filtered.
                            TryWriteSmtcQuietBufferOrDowngrade(processedBuffer, processedCount);
                        }
                        else
                        {
                            RecordCaptureHealthQuietFiltered(processedCount);
                        }
                    }

                    // ✅ Volume update is always sent (audible or not) ⇒ WaveForm continues.
                    Volatile.Write(ref _audioProcessingStage, "volume_notification");

                    VolumePeakChanged?.Invoke(
                        this,
                        new VolumeChangedEventArgs(
                            peak,
                            leftPeak,
                            rightPeak,
                            isSilent,
                            rawPeak,
                            rawLeftPeak,
                            rawRightPeak));
                }
            }
        }

        // Handles the capture backend's stop notification and performs the final cleanup of the session.
        private async void OnRecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            // Ownership of the stop is released only when this callback belongs to the active capture.
            bool stopBelongsToActiveCapture = false;

            // The whole body sits inside try/catch/finally because this async void handler returns
            // no task through which a caller could observe a failure.
            try
            {
                // Only a stop raised by the current capture object continues. A late stop from a
                // replaced capture returns without clearing _stopInProgress.
                var stoppedCapture = capture;
                if (stoppedCapture == null || !ReferenceEquals(sender, stoppedCapture))
                {
                    // Callback from a capture that is no longer active: ignore it.
                    return;
                }

                stopBelongsToActiveCapture = true;

                // ProcessLoopbackBackend: stop the timers before the cleanup.
                if (stoppedCapture is ProcessLoopbackBackend)
                {
                    // For ProcessLoopbackBackend the timers stop before the first await yields.
                    StopWatchdog();
                    StopSilenceDeadlineTimer();
                    StopTimelinePollTimer();
                    StopAudibleProbeTimer();
                    // SMTC on Process Loop is detached after the cleanup below.
                }

                // The stream field is swapped to null atomically, so OnDataAvailable drops any
                // later block. The old stream is then drained with a three-second limit, and a
                // timeout or drain error marks cleanup as incomplete.
                OrderedAudioStream? completedProducer = Interlocked.Exchange(ref _audioStream, null);
                bool cleanupIncomplete = false;
                if (completedProducer != null)
                {
                    try { await completedProducer.CompleteAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
                    catch (Exception ex)
                    {
                        cleanupIncomplete = true;
                        LogService.Error("[AudioStream] Drain failed during stop", ex);
                    }
                }

                if (e.Exception != null)
                {
                    LogService.Error("[NAudio] Recording stopped due to exception:", e.Exception);
                    LogCaptureHealthSessionSummary("capture_exception");
                }
                else
                {
                    LogService.Info("[NAudio] Recording stopped normally");
                    LogCaptureHealthSessionSummary("stopped");
                }

                // ✅ If SMTC is still working and we don't have cached metadata, try to obtain current metadata (short timeout).
                if ((_appSettings?.EnableSmtc ?? false) && _latestSmtcMetadata == null && _smtcMonitor != null)
                {
                    // The SMTC fetch is raced against a 2000 ms delay. On timeout the fetch is
                    // left running unawaited and cache writes are disabled.
                    try
                    {
                        LogService.Info("[Recording] No cached SMTC metadata on stop, trying to get current info");
                        var fetchTask = GetCurrentSmtcInfoAsync(null);
                        if (await Task.WhenAny(fetchTask, Task.Delay(2000)) != fetchTask)
                        {
                            LogService.Info("[Recording] SMTC metadata fetch timeout");
                            DisableSmtcCacheWrites();
                        }
                        else
                        {
                            await fetchTask;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("[Recording] Failed to get SMTC metadata on stop", ex);
                    }
                }

                // A new capture has started meanwhile: leave the cleanup alone.
                if (!ReferenceEquals(capture, stoppedCapture))
                {
                    // Because the awaits above yield, another capture may have replaced this one.
                    // Returning here leaves the new capture's state intact, while finally still
                    // clears _stopInProgress.
                    return;
                }

                // _captureFailureStopRequested is cleared atomically only if it names this
                // capture. A match means a capture failure caused the stop, which is handled like
                // an incomplete cleanup.
                bool captureFailureRequestedStop = ReferenceEquals(
                    Interlocked.CompareExchange(
                        ref _captureFailureStopRequested,
                        null,
                        stoppedCapture),
                    stoppedCapture);

                cleanupIncomplete |= captureFailureRequestedStop;
                // A clean stop starts the shared boundary carry, while an incomplete one recovers
                // it instead. The segment is then finalized with preserveForRecovery matching the
                // same flag.
                if (!cleanupIncomplete)
                {
                    StartSharedBoundaryCarryIfNeeded();
                }
                else
                {
                    RecoverUnclaimedSharedBoundaryCarry();
                }
                FinalizeActiveSegment(FinalizeReason.StopRecording, false, preserveForRecovery: cleanupIncomplete);
                ScheduleLongRecordingFinalizeAfterStop();
                _skipCurrentCallbackAfterStart = false;

                // Do not carry stale pre-ready audio into the next session.
                ClearPreReadyBuffer();
                ResetWriterUnavailableWatch();

                // The capture is disposed and nulled only after finalization, so the earlier steps
                // could still compare against it.
                if (capture != null)
                {
                    capture.Dispose();
                    capture = null;
                }

                ResetCaptureFormatPipeline();

                // Clear SMTC cache to prevent affecting future sessions
                DisableSmtcCacheWrites();
                // The SMTC cache and the segment metadata are cleared so the next session starts
                // with no carried identity.
                _latestSmtcMetadata = null;
                _lastSmtcUpdateTime = DateTime.MinValue;
                ClearCurrentSegmentMetadata(nameof(StopRecording));
                ClearCurrentSegmentContext();
                LogService.Info("[Recording] Stopped. SMTC metadata cache cleared.");

                // Only Process Loop (ProcessLoopbackBackend) detaches SMTC here
                if (stoppedCapture is ProcessLoopbackBackend && _smtcMonitor != null)
                {
                    // Handlers are removed before Dispose, so no SMTC event reaches this service
                    // after the monitor is gone, and _smtcInitialized is reset to false.
                    _smtcMonitor.MediaChanged -= OnSmtcMediaChanged;
                    _smtcMonitor.PlaybackStatusChanged -= OnSmtcPlaybackStatusChanged;
                    _smtcMonitor.Dispose();
                    _smtcMonitor = null;
                    _smtcInitialized = false;
                }

                // State becomes Idle before RecordingStopped is raised, so listeners read Idle.
                SetState(RecordingState.Idle);
                EndEntitledRecordingSession();
                RecordingStopped?.Invoke(this, EventArgs.Empty);

                // Set real status after Stop: Standby.
                StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(R("StatusStandby"), StatusMessageType.Persistent));

                // A capture exception from ProcessLoopbackBackend adds an error status after the
                // standby message.
                if (stoppedCapture is ProcessLoopbackBackend && e.Exception != null)
                {
                    StatusMessageChanged?.Invoke(this, new StatusMessageEventArgs(RF("ErrApplicationCapture", e.Exception.Message), StatusMessageType.Normal));
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[Recording] Stop pipeline failed", ex);
            }
            finally
            {
                // _stopInProgress is cleared only when this callback owned the stop, including
                // when it returned early because a new capture took over. Ignored callbacks from
                // stale captures never clear it.
                if (stopBelongsToActiveCapture)
                {
                    Interlocked.Exchange(ref _stopInProgress, 0);
                }
            }
        }

    }
}
