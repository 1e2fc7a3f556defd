/*
 * Keeps the placeholder rows in the track list in step with recording events, imports audio files
 * from a folder into the track database, and handles the scheduler tab and a few settings
 * controls. The placeholder code shares state: the recording and converting placeholders, plus
 * current and pending WAV paths and correlation ids. Promotion moves these from the recording
 * fields to the converting fields, and a discard clears all of them. Import runs in order: a
 * source dialog, a background scan that removes paths already in the database, a confirmation,
 * then a per-file loop that copies, reads tags, saves cover art, stores the track and shows a
 * summary. Scheduler handlers act on the grid's selected task through _schedulerService, while the
 * format and language handlers rebuild or reselect items with _suppressAutoSave or _isInitializing
 * raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrivoTra.Core.Data;
using PrivoTra.Data;
using PrivoTra.Services;
using PrivoTra.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace PrivoTra;

public partial class MainWindow
{
    /// <summary>
    /// Handles a discarded segment on the UI thread. It returns to listening, drops both
    /// placeholder rows and forgets every stored path, correlation id and the pending converting
    /// metadata. It then hides the status dot and timer, and asks for a library refresh.
    /// </summary>
    private void OnRecordingSegmentDiscarded(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Setting this before any later promotion matters: PromoteConvertingPlaceholder only
            // uses insert index 1 when _isListening is false, so while listening a promoted row
            // goes to index 0.
            _isListening = true;
            StopAnimTimer();

            // The CONVERTING placeholder represented the finishing save; discard it with the short segment.
            if (_convertingPlaceholder != null)
            {
                // The field is cleared whether or not the row was still in the list, so a
                // placeholder already removed elsewhere is forgotten too.
                if (_uiTracks.Contains(_convertingPlaceholder))
                    _uiTracks.Remove(_convertingPlaceholder);
                _convertingPlaceholder = null;
            }
            _convertingStartLocal = null;

            // Clean up any leftover placeholders
            StopConvertingPlaceholderCleanupTimer();
            if (_recordingPlaceholder != null)
            {
                if (_uiTracks.Contains(_recordingPlaceholder))
                    _uiTracks.Remove(_recordingPlaceholder);
                _recordingPlaceholder = null;
            }

            // CRITICAL: Clear all context on discard
            _recordingWavPath = "";
            _convertingWavPath = "";
            _pendingRecordingWavPath = "";
            _pendingConvertingWavPath = "";
            _recordingCorrelationId = "";
            _convertingCorrelationId = "";
            _pendingRecordingCorrelationId = "";
            _pendingConvertingCorrelationId = "";
            _pendingConvertingMetadata = null;

            if (RecordingStatusDot != null)
            {
                // Passing null removes the running opacity animation; an active animation would
                // otherwise override the local Opacity value set on the next line.
                RecordingStatusDot.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                RecordingStatusDot.Opacity = 1.0;
                RecordingStatusDot.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (RecordingTimerLabel != null)
                RecordingTimerLabel.Visibility = System.Windows.Visibility.Collapsed;
            ResetRecordingLevelMeter();
            SetRecordingLevelMeterVisible(true);

            RequestLibraryRefresh(LibraryRefreshReason.RecordingServiceRefresh);
        });
    }

    /// <summary>
    /// Promotes the live recording placeholder to a converting placeholder when a segment finishes
    /// while recording continues. The event is ignored once the service is idle or a stop is under
    /// way.
    /// </summary>
    private void OnRecordingSegmentCompleted(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // With a null _recordingService both checks come out false, because null never equals
            // Idle and null == true is false, so promotion still runs.
            if (_recordingService?.CurrentState == RecordingState.Idle)
            {
                LogService.Info("[Placeholder] OnRecordingSegmentCompleted ignored (service already idle)");
                return;
            }
            if (_recordingService?.IsStopInProgress == true)
            {
                LogService.Info("[Placeholder] OnRecordingSegmentCompleted ignored (stop in progress)");
                return;
            }

            PromoteConvertingPlaceholder(insertBelowRecording: true, logPrefix: "OnRecordingSegmentCompleted");
            // Stamps the promotion time that ShouldSkipDuplicatePausedPlaceholderPromotion
            // compares against its two-second window.
            _lastSegmentPlaceholderPromotionLocal = DateTime.Now;
            _recordingPlaceholder = null;

            // True only when the pending metadata's Source equals "Bind", ignoring case; null
            // metadata or a null Source gives false.
            bool skipGracePeriod = string.Equals(_pendingRecordingMetadata?.Source, "Bind", StringComparison.OrdinalIgnoreCase);
            PreviewRouter.ResetRecordingContext(skipGracePeriod);

            ApplyRecordingActiveUI();
            RequestLibraryRefresh(LibraryRefreshReason.RecordingServiceRefresh);
        });
    }

    /// <summary>
    /// Turns the recording placeholder into the converting placeholder, or re-marks an existing
    /// converting placeholder, then inserts or moves it in _uiTracks. It does nothing when there is
    /// no recording placeholder or no track list. If a different converting placeholder already
    /// exists, that one is updated and repositioned, and the recording row's path and id fields are
    /// left alone.
    /// </summary>
    private void PromoteConvertingPlaceholder(bool insertBelowRecording, string logPrefix)
    {
        if (_recordingPlaceholder == null)
            return;

        if (_uiTracks == null)
            return;

        if (_convertingPlaceholder == null)
            _convertingPlaceholder = _recordingPlaceholder;

        // ??= keeps the first start time when promotion runs more than once for the same
        // converting row.
        _convertingStartLocal ??= DateTime.Now;

        var placeholder = _convertingPlaceholder;
        if (placeholder == null) return;

        placeholder.IsConvertingPlaceholder = true;
        placeholder.DisplayStatus = R("StatusConverting");
        placeholder.RecognitionStatus = "Pending";
        placeholder.IsRecording = true;

        if (ReferenceEquals(_convertingPlaceholder, _recordingPlaceholder))
        {
            // Current values win over pending ones. For example, a blank _recordingWavPath and a
            // set _pendingRecordingWavPath hand over the pending path. If both are blank, the
            // converting field keeps its previous value.
            if (!string.IsNullOrWhiteSpace(_recordingWavPath))
                _convertingWavPath = _recordingWavPath;
            else if (!string.IsNullOrWhiteSpace(_pendingRecordingWavPath))
                _convertingWavPath = _pendingRecordingWavPath;

            if (!string.IsNullOrWhiteSpace(_recordingCorrelationId))
                _convertingCorrelationId = _recordingCorrelationId;
            else if (!string.IsNullOrWhiteSpace(_pendingRecordingCorrelationId))
                _convertingCorrelationId = _pendingRecordingCorrelationId;

            _recordingWavPath = "";
            _pendingRecordingWavPath = "";
            _recordingCorrelationId = "";
            _pendingRecordingCorrelationId = "";
        }

        // Runs only after the path and correlation id have been moved into the converting fields
        // above.
        TryApplyPendingConvertingPreview();

        var insertIndex = 0;
        bool isInUiTracks;
        int index;
        lock (_uiTracksLock)
        {
            // Index 1 puts the converting row second, behind the row at the top, while a recording
            // is active and not merely listening. Math.Min keeps an empty list at 0. For example,
            // with 5 rows and an active recording the index is 1; after a discard it is 0.
            if (insertBelowRecording && _isRecordingActive && !_isListening && _recordingPlaceholder != null)
                insertIndex = Math.Min(1, _uiTracks.Count);
            insertIndex = Math.Max(0, Math.Min(insertIndex, _uiTracks.Count));

            if (!_uiTracks.Contains(placeholder))
            {
                _uiTracks.Insert(insertIndex, placeholder);
                isInUiTracks = false;
            }
            else
            {
                // A row already in the list at the wrong index is taken out and reinserted, and
                // the index is clamped again because removal shrank the list. For example, with 3
                // rows, the row at 2 and a target of 1, it is removed (count 2) and inserted at 1.
                var currentIndex = _uiTracks.IndexOf(placeholder);
                if (currentIndex >= 0 && currentIndex != insertIndex)
                {
                    _uiTracks.RemoveAt(currentIndex);
                    var reinsertAt = Math.Max(0, Math.Min(insertIndex, _uiTracks.Count));
                    _uiTracks.Insert(reinsertAt, placeholder);
                }
                isInUiTracks = true;
            }

            // Read inside the lock so the logged position matches the list right after the move;
            // IsInUiTracks=false in the log means the row was newly inserted.
            index = _uiTracks.IndexOf(placeholder);
        }

        LogService.Info($"[Placeholder] {logPrefix} promoted converting placeholder. Thread={Environment.CurrentManagedThreadId}, UIAccess={Dispatcher.CheckAccess()}, InsertIndex={insertIndex}, IsInUiTracks={isInUiTracks}, Index={index}, Title='{placeholder.Title}', Status='{placeholder.RecognitionStatus}'");
    }

    /// <summary>
    /// Returns true only within two seconds of the last segment promotion and only while all four
    /// recording path and id fields are blank, which is how promotion leaves them. For example, a
    /// call 1.5 s after promotion with those fields blank gives true; a call at 2.5 s gives false.
    /// </summary>
    private bool ShouldSkipDuplicatePausedPlaceholderPromotion()
    {
        if (_lastSegmentPlaceholderPromotionLocal == null)
            return false;

        if (DateTime.Now - _lastSegmentPlaceholderPromotionLocal.Value > TimeSpan.FromSeconds(2))
            return false;

        return string.IsNullOrWhiteSpace(_recordingWavPath)
            && string.IsNullOrWhiteSpace(_pendingRecordingWavPath)
            && string.IsNullOrWhiteSpace(_recordingCorrelationId)
            && string.IsNullOrWhiteSpace(_pendingRecordingCorrelationId);
    }

    /// <summary>
    /// Drops the recording placeholder and its recording-side path and id fields without turning it
    /// into a converting row; the converting fields are not touched.
    /// </summary>
    private void RemoveRecordingPlaceholderWithoutPromotion(string logPrefix)
    {
        var placeholder = _recordingPlaceholder;
        if (placeholder == null)
            return;

        var removed = false;
        lock (_uiTracksLock)
        {
            // Checked under _uiTracksLock, the same lock PromoteConvertingPlaceholder holds while
            // it moves rows.
            if (_uiTracks != null && _uiTracks.Contains(placeholder))
                removed = _uiTracks.Remove(placeholder);
        }

        // The fields are cleared even when the row was no longer in the list, and WasInList in the
        // log records which case occurred.
        LogService.Info($"[Placeholder] {logPrefix} skipped duplicate promotion and removed fresh recording placeholder. WasInList={removed}, Title='{placeholder.Title}'");
        _recordingPlaceholder = null;
        _recordingWavPath = "";
        _pendingRecordingWavPath = "";
        _recordingCorrelationId = "";
        _pendingRecordingCorrelationId = "";
    }

    // ===== Scheduler Tab =====

    private async void ScanForNewTracks_Click(object sender, RoutedEventArgs e)
    {
        // An async void handler: every awaited scan and import step sits in this try, so failures
        // become a logged error dialog instead of being rethrown on the dispatcher.
        try
        {
            var dialog = new ImportSourceDialog
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                LogService.Info("[Import] User cancelled import dialog");
                return;
            }

            // Copying happens only for an external folder; a rescan reads files already under
            // OutputPath and imports them in place.
            bool needsCopy = false;
            string scanPath;

            // Determine mode
            if (dialog.IsRescanMode)
            {
                // Rescan output folder
                scanPath = _appSettings.OutputPath;
                LogService.Info("[Import] Mode: Rescan output folder");
            }
            else
            {
                // Import from external folder
                scanPath = dialog.SelectedFolder;
                needsCopy = true;
                LogService.Info($"[Import] Mode: Import from external folder: {scanPath}");
            }

            // After this toast, every exit path calls ApplyCurrentPersistentStatusText, directly
            // or inside ImportTracksAsync, to replace the scanning message.
            ShowToastByKey("MsgScanningTracks", StatusMessageType.Normal);

            // Scan folder for audio files
            var newFiles = await ScanForNewTracksAsync(scanPath);

            if (newFiles.Count == 0)
            {
                ApplyCurrentPersistentStatusText();
                ShowStyledMessage(R("MsgNoNewTracks"), R("DlgImportTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                LogService.Info("[Import] No new tracks found");
                return;
            }

            // Show confirmation
            var previewList = string.Join("\n", newFiles.Select(f => $"• {Path.GetFileName(f)}").Take(10));
            if (newFiles.Count > 10)
                previewList += "\n" + RF("MsgImportMoreFilesFmt", newFiles.Count - 10);

            var modeText = needsCopy ? RF("MsgImportConfirmWithCopyFmt", newFiles.Count, previewList) : RF("MsgImportConfirmNoCopyFmt", newFiles.Count, previewList);

            var result = ShowStyledMessage(
                modeText,
                R("DlgImportTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                await ImportTracksAsync(newFiles, needsCopy);
            }
            else
            {
                ApplyCurrentPersistentStatusText();
                LogService.Info("[Import] User cancelled import");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("[Import] Failed to import tracks", ex);
            ApplyCurrentPersistentStatusText();
            ShowStyledMessage(RF("ErrImportFailed", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs the scan on the thread pool. A missing folder gives an empty list. Otherwise it walks
    /// every subfolder, keeps files that pass the format and validity checks, and removes
    /// case-insensitive duplicates. It then drops any path already stored as a track FilePath.
    /// Matching is on the full path string with only case ignored.
    /// </summary>
    private async Task<List<string>> ScanForNewTracksAsync(string scanPath)
    {
        return await Task.Run(() =>
        {
            if (!Directory.Exists(scanPath))
            {
                LogService.Warning($"[Scan] Directory does not exist: {scanPath}");
                return new List<string>();
            }

            // [Optimization] Scan ALL subdirectories recursively
            var allFiles = Directory.GetFiles(scanPath, "*.*", SearchOption.AllDirectories);
            LogService.Info($"[Scan] Raw file count in '{scanPath}': {allFiles.Length}");

            var supportedFiles = allFiles.Where(f => IsSupportedAudioFormat(f)).ToList();
            LogService.Info($"[Scan] Supported format files: {supportedFiles.Count} (Filtered out {allFiles.Length - supportedFiles.Count})");

            var validFiles = supportedFiles.Where(f =>
            {
                return IsValidAudioFile(f);
            }).ToList();
            LogService.Info($"[Scan] Valid audio files: {validFiles.Count} (Filtered out {supportedFiles.Count - validFiles.Count} invalid/small files)");

            var uniqueValidFiles = validFiles
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Query database and filter against known paths (case-insensitive for Windows)
            using var db = new MusicDbContext();
            // AsEnumerable moves the work to memory so the case-insensitive comparer can be used;
            // every stored FilePath is loaded for this.
            var existingPaths = db.Tracks.Select(t => t.FilePath)
                                        .AsEnumerable()
                                        .ToHashSet(StringComparer.OrdinalIgnoreCase); // Case-insensitive comparison

            var newFiles = uniqueValidFiles.Where(f => !existingPaths.Contains(f)).ToList();

            LogService.Info($"[Scan] Final new files to import: {newFiles.Count} (Filtered out {uniqueValidFiles.Count - newFiles.Count} duplicates in DB)");
                    
            return newFiles;
        });
    }

    /// <summary>
    /// Imports each file on a background task with a progress dialog, then shows a summary. Each
    /// entry is counted as a success, a failure or a skip; skips are only logged.
    /// </summary>
    private async Task ImportTracksAsync(List<string> files, bool needsCopy = false)
    {
        ProgressDialog? progressDialog = null;
        // The dialog is created through RunOnUiThread, and every later use goes through ?. so the
        // code also runs when progressDialog is still null.
        RunOnUiThread(() =>
        {
            progressDialog = new ProgressDialog(R("MsgImportingTracks"), files.Count);
            progressDialog.Owner = this;
            progressDialog.Show();
        });

        int successCount = 0;
        int failedCount = 0;
        int skippedCount = 0;

        try
        {
            await Task.Run(async () =>
            {
                int processedCount = 0;
                // Two batch-local sets: one catches repeated source entries, the other catches a
                // repeated final path after any copy. Both ignore case, so C:\a.mp3 and c:\A.MP3
                // count once.
                var seenSourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenImportedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var originalPath in files)
                {
                    try
                    {
                        if (!seenSourcePaths.Add(originalPath))
                        {
                            skippedCount++;
                            LogService.Info($"[Import] Skipped duplicate source entry in same batch: {originalPath}");
                            continue;
                        }

                        var filePath = originalPath;
                        var fileName = Path.GetFileName(originalPath);

                        // Shows processedCount before it is incremented, so while the third
                        // counted file is working the dialog reports 2.
                        RunOnUiThread(() => progressDialog?.UpdateProgress(processedCount, RF("MsgImportingFileFmt", fileName)));

                        // Copy file to output directory if needed
                        if (needsCopy)
                        {
                            // Only the file name is kept, so subfolder structure is flattened. Two
                            // files named song.mp3 in different subfolders give one copy, and the
                            // second is skipped because the target now exists.
                            var targetPath = Path.Combine(_appSettings.OutputPath, fileName);
                            if (File.Exists(targetPath))
                            {
                                skippedCount++;
                                LogService.Info($"[Import] Skipped copy because target already exists: {targetPath}");
                                continue;
                            }
                            // The two-argument File.Copy does not overwrite; if the target appears
                            // between the check and the copy it throws, and the entry is counted
                            // as failed.
                            File.Copy(originalPath, targetPath);
                            filePath = targetPath;
                            LogService.Info($"[Import] File copied: {fileName} -> {Path.GetFileName(targetPath)}");
                        }

                        if (!seenImportedPaths.Add(filePath))
                        {
                            skippedCount++;
                            LogService.Info($"[Import] Skipped duplicate resolved path in same batch: {filePath}");
                            continue;
                        }

                        // Read metadata using TagLib#
                        using var tagFile = TagLib.File.Create(filePath);
                        
                        // ?? only replaces a null title, so a tag title that exists but is empty
                        // stays empty.
                        var title = tagFile.Tag.Title ?? Path.GetFileNameWithoutExtension(filePath);
                        // A null Performers array makes the comparison false, so both null and
                        // empty fall back to the unknown-artist text; several performers are
                        // joined, for example "A, B".
                        var artist = tagFile.Tag.Performers?.Length > 0 
                            ? string.Join(", ", tagFile.Tag.Performers) 
                            : R("PlaceholderUnknownArtist");
                        var album = tagFile.Tag.Album ?? "";
                        // A year of 0 means no year tag and becomes an empty string.
                        var year = tagFile.Tag.Year > 0 ? tagFile.Tag.Year.ToString() : "";
                        var genre = tagFile.Tag.Genres?.Length > 0 
                            ? string.Join(", ", tagFile.Tag.Genres) 
                            : "";

                        // Extract cover art
                        var coverArtUrl = await ExtractAndSaveCoverArtAsync(tagFile, title, artist);

                        // Get file info
                        var fileInfo = new FileInfo(filePath);
                        // The extension without its dot, upper-cased: "song.flac" gives "FLAC",
                        // and a file with no extension gives "".
                        var format = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant();
                        
                        // Create track
                        var track = new RecordedTrack
                        {
                            FilePath = filePath,
                            Title = title,
                            Artist = artist,
                            Album = album,
                            Year = year,
                            Genre = genre,
                            CoverArtUrl = coverArtUrl,
                            DateAdded = File.GetCreationTime(filePath),
                            RecognitionStatus = "Imported",
                            DurationSeconds = tagFile.Properties.Duration.TotalSeconds,
                            Format = format,
                            Bitrate = tagFile.Properties.AudioBitrate,
                            SizeBytes = fileInfo.Length
                        };

                        // Save to database
                        using (var db = new MusicDbContext())
                        {
                            // Each track is saved in its own context. Tracks saved earlier stay
                            // stored if a later file fails, and a failed save after a copy leaves
                            // the copied file in OutputPath.
                            db.Tracks.Add(track);
                            await db.SaveChangesAsync();
                        }
                        UpsertTrackInCurrentLibrary(track);
                        successCount++;
                        LogService.Info($"[Import] Successfully imported: {Path.GetFileName(filePath)}");
                    }
                    catch (Exception ex)
                    {
                        // A per-file catch keeps the loop going, so one unreadable file only
                        // increases failedCount.
                        failedCount++;
                        LogService.Error($"[Import] Failed to import {Path.GetFileName(originalPath)}: {ex.Message}", ex);
                    }
                    
                    // Reached only for imported or failed entries; the continue paths skip it, so
                    // skipped entries do not advance the progress count.
                    processedCount++;
                    RunOnUiThread(() => progressDialog?.UpdateProgress(processedCount, RF("MsgProcessedFmt", processedCount, files.Count)));
                }
            });
        }
        finally
        {
            // In finally so the dialog closes even when the background task throws; that exception
            // then passes to the caller.
            RunOnUiThread(() => progressDialog?.Close());
        }

        RunOnUiThread(() =>
        {
            ApplyCurrentPersistentStatusText();
            RefreshCurrentLibraryViewInPlace();
            // No successes gives the no-new-tracks text even when files failed; exactly one uses
            // the singular message, otherwise the count is formatted in.
            var resultMessage = successCount > 0
                ? (successCount == 1 ? R("MsgImportedOne") : RF("MsgImportedFmt", successCount))
                : R("MsgNoNewTracks");
            
            if (failedCount > 0)
                resultMessage += "\n\n" + RF("MsgImportFailedCountFmt", failedCount);
            
            ShowStyledMessage(resultMessage, R("DlgImportTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        });
        
        LogService.Info($"[Import] Completed. Success: {successCount}, Failed: {failedCount}, Skipped: {skippedCount}");
    }

    /// <summary>
    /// Saves the first embedded picture under OutputPath\Covers as "artist - title.jpg" using
    /// sanitized names, and returns its path. A missing picture or a failure returns an empty
    /// string so the import continues. The .jpg name is used whatever the picture data holds.
    /// </summary>
    private async Task<string> ExtractAndSaveCoverArtAsync(TagLib.File tagFile, string title, string artist)
    {
        return await Task.Run(() =>
        {
            try
            {
                var pictures = tagFile.Tag.Pictures;
                if (pictures == null || pictures.Length == 0)
                    return string.Empty;

                var picture = pictures[0];
                if (picture.Data == null || picture.Data.Count == 0)
                    return string.Empty;

                // Create filename for cover art
                var sanitizedArtist = SanitizeFilename(artist);
                var sanitizedTitle = SanitizeFilename(title);
                var coverFileName = $"{sanitizedArtist} - {sanitizedTitle}.jpg";

                // Ensure Covers directory exists
                var coversDir = Path.Combine(_appSettings.OutputPath, "Covers");
                if (!Directory.Exists(coversDir))
                    Directory.CreateDirectory(coversDir);

                var coverPath = Path.Combine(coversDir, coverFileName);

                // Check if cover already exists
                if (File.Exists(coverPath))
                    return coverPath;

                // Save cover art
                File.WriteAllBytes(coverPath, picture.Data.Data);
                LogService.Info($"[Import] Cover art extracted: {coverFileName}");
                
                return coverPath;
            }
            catch (Exception ex)
            {
                LogService.Error($"[Import] Failed to extract cover art", ex);
                return string.Empty;
            }
        });
    }

    /// <summary>
    /// Pre-fills the dialog with the next whole minute and 30 minutes; for example, 14:37:45 shows
    /// 14:38. On OK the entered time is parsed and combined with today's date with seconds set to
    /// 0. Text that TimeSpan.TryParse rejects adds no task and shows no message.
    /// </summary>
    private void AddTaskButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddTaskWindow { Owner = this };
        var prefillTime = DateTime.Now.AddMinutes(1);
        prefillTime = new DateTime(prefillTime.Year, prefillTime.Month, prefillTime.Day, prefillTime.Hour, prefillTime.Minute, 0);
        dialog.StartTimeText = prefillTime.ToString("HH:mm");
        dialog.SelectedDurationMinutes = 30;

        if (dialog.ShowDialog() == true && _schedulerService != null)
        {
            if (TimeSpan.TryParse(dialog.StartTimeText, out var st))
            {
                var today = DateTime.Today;
                var startTime = new DateTime(today.Year, today.Month, today.Day, st.Hours, st.Minutes, 0);
                var task = new ScheduledTask
                {
                    TaskName = RF("FormatDefaultSchedName", startTime.ToString("HH:mm")),
                    StartTime = startTime,
                    DurationMinutes = dialog.SelectedDurationMinutes,
                    Enabled = true,
                    Status = "Pending"
                };
                _schedulerService.AddTask(task);
            }
        }
    }

    private void ToggleSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (_schedulerService == null) return;
        if (ScheduleGrid.SelectedItem is ScheduledTask task)
        {
            _schedulerService.ToggleTask(task.Id);
        }
    }

    private void DeleteSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (_schedulerService == null) return;
        if (ScheduleGrid.SelectedItem is ScheduledTask task)
        {
            // Deletion happens only after the user answers Yes to the confirmation naming the
            // task.
            var result = ShowStyledMessage(RF("AskDeleteScheduleFmt", task.TaskName), R("DlgConfirm"),
                                      MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _schedulerService.DeleteTask(task.Id);
            }
        }
    }

    private void ScheduleContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Close the menu when no row is selected.
        if (ScheduleGrid.SelectedItem == null)
        {
            if (sender is ContextMenu menu)
                menu.IsOpen = false;
        }
    }

    /// <summary>
    /// Marking the event handled stops WPF from opening the menu; ScheduleContextMenu_Opened also
    /// closes a menu that opened with nothing selected.
    /// </summary>
    private void ScheduleGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Suppress the menu when there are no schedules or no row is selected.
        if (_schedulerService == null || _schedulerService.Tasks.Count == 0 || ScheduleGrid.SelectedItem == null)
        {
            e.Handled = true;
        }
    }

    private void RenameSchedule_Click(object sender, RoutedEventArgs e)
    {
        RenameSelectedTask();
    }

    private void ScheduleGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        RenameSelectedTask();
    }

    private void ScheduleGrid_AutoGeneratingColumn(object? sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
    }

    /// <summary>
    /// Shared by the rename menu item and a double-click on the grid. It does nothing without a
    /// selected task, and ignores a blank or whitespace name. The new name is trimmed before it is
    /// passed on.
    /// </summary>
    private void RenameSelectedTask()
    {
        if (_schedulerService == null) return;
        if (ScheduleGrid.SelectedItem is ScheduledTask task)
        {
            var dlg = new InputDialog(R("MenuRenameTask"), R("HeaderTaskName"), task.TaskName);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
            {
                _schedulerService.RenameTask(task.Id, dlg.InputText.Trim());
            }
        }
    }

    private void OnSchedulerPersistenceFailed(string error)
    {
        // The error text is passed as the format argument of the toast, and the toast is raised
        // through RunOnUiThread.
        RunOnUiThread(() => ShowToastByKey("ErrScheduleSaveFailedFmt", StatusMessageType.Error, error));
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles up from combo boxes and grids inside the
        // tabs, so only changes coming from MainTabs itself are handled.
        if (e.OriginalSource != MainTabs)
            return;

        if (MainTabs?.SelectedItem == SettingsTab)
        {
            UpdateActiveProfileTextForRecording(
                _recordingService?.IsRecording == true,
                _recordingService?.CurrentActiveSegmentationIsSmtc);
        }
    }

    internal void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Panel visibility and the bitrate list are updated before the filename preview and
        // OnSettingChanged run.
        CheckBitrateEnabled();
        UpdateFilenamePreview();
        OnSettingChanged(sender, e);
    }

    private void CheckBitrateEnabled()
    {
        if (FormatComboBox.SelectedItem == null && FormatComboBox.SelectedValue == null) return;

        // SelectedValue is used when it is a string; otherwise the value is taken from a selected
        // FormatOption. An empty result leaves the panels as they were.
        string format = FormatComboBox.SelectedValue as string ??
                        (FormatComboBox.SelectedItem as FormatOption)?.Value ??
                        string.Empty;

        if (string.IsNullOrWhiteSpace(format)) return;

        bool supportsBitrate = AudioFormatCatalog.SupportsBitrate(format);
        bool supportsFlacCompression = AudioFormatCatalog.SupportsFlacCompression(format);
        BitratePanel.Visibility = supportsBitrate ? Visibility.Visible : Visibility.Collapsed;
        FlacCompressionPanel.Visibility = supportsFlacCompression ? Visibility.Visible : Visibility.Collapsed;
        // The no-quality panel shows only when the format supports neither bitrate nor FLAC
        // compression.
        NoQualitySettingPanel.Visibility = (!supportsBitrate && !supportsFlacCompression)
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (supportsBitrate)
        {
            RefreshBitrateOptions(format);
        }
    }

    /// <summary>
    /// Rebuilds the bitrate list for a format and selects one value. The choice starts from the
    /// combo's selected Tag, then the saved setting, then the format default. A value the format
    /// lacks falls back to the default, and then to the first option. For example, 320 with options
    /// {96, 128, 192} and a default of 192 selects 192.
    /// </summary>
    private void RefreshBitrateOptions(string format)
    {
        var options = AudioFormatCatalog.GetBitrateOptions(format);
        if (options.Count == 0)
            return;

        var currentBitrate = _appSettings?.Bitrate ?? AudioFormatCatalog.GetDefaultBitrate(format);
        if (BitrateComboBox.SelectedItem is ComboBoxItem selectedComboItem &&
            int.TryParse(selectedComboItem.Tag?.ToString(), out var selectedTag))
        {
            currentBitrate = selectedTag;
        }

        var normalizedBitrate = options.Contains(currentBitrate)
            ? currentBitrate
            : AudioFormatCatalog.GetDefaultBitrate(format);

        if (!options.Contains(normalizedBitrate))
            normalizedBitrate = options[0];

        // Raised while the items are cleared and re-added so the selection changes made here run
        // with _suppressAutoSave set; finally lowers it even if building the list throws.
        _suppressAutoSave = true;
        try
        {
            BitrateComboBox.Items.Clear();
            foreach (var bitrate in options)
            {
                var item = new ComboBoxItem
                {
                    Content = $"{bitrate} kbps",
                    Tag = bitrate
                };
                BitrateComboBox.Items.Add(item);

                if (bitrate == normalizedBitrate)
                {
                    item.IsSelected = true;
                }
            }
        }
        finally
        {
            _suppressAutoSave = false;
        }
    }

    private void InitializeLanguageSelectionUi()
    {
        // Keeps _isInitializing set for the whole refresh and clears it afterwards.
        _isInitializing = true;
        try
        {
            RefreshLanguageSelectionUi();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private void RefreshLanguageSelectionUi()
    {
        if (LanguageSelectionComboBox == null)
            return;

        // The previous value is saved and restored, not reset to false, so a call made while
        // initializing leaves the flag set for the caller.
        var previous = _isInitializing;
        _isInitializing = true;
        try
        {
            // Manual mode targets SelectedLanguage, then Language, then "en-US"; otherwise it
            // targets the "__FOLLOW_SYSTEM__" tag. Tags are compared ignoring case.
            var target = AppLanguageService.IsManualMode(_appSettings.LanguageMode)
                ? (_appSettings.SelectedLanguage ?? _appSettings.Language ?? "en-US")
                : "__FOLLOW_SYSTEM__";

            foreach (var o in LanguageSelectionComboBox.Items)
            {
                if (o is not ComboBoxItem item)
                    continue;

                // Items that are not ComboBoxItem are skipped. If no tag matches, every item's
                // IsSelected is set false and SelectedItem is not assigned.
                var match = string.Equals(item.Tag?.ToString(), target, StringComparison.OrdinalIgnoreCase);
                item.IsSelected = match;
                if (match)
                    LanguageSelectionComboBox.SelectedItem = item;
            }
        }
        finally
        {
            _isInitializing = previous;
        }
    }
}
