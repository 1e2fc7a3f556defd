/*
 * Supports the main window with file renaming, import filtering, trial quota tracking, update
 * prompts and the bar visualizer with its recording level meter. A local trial reservation is
 * saved to settings under _trialUsageLock before a track is allowed. SettlePendingTrialAsync later
 * confirms those reservations with the activation service, one request id at a time, and
 * _trialSettlementLock lets only one settlement run at once. OnVolumePeakChanged posts each peak
 * event into _volumeNotification, and a 70 ms dispatcher timer takes what is pending and applies
 * it on the UI thread. The recording meter's mute, clip-hold and unmute-guard timestamps are
 * shared fields, and ResetRecordingSongPeakLevel clears them for each new song.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PrivoTra.Services;
using PrivoTra.Core.Data;
using PrivoTra.Data;
using PrivoTra.Core.Models;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using NumberStyles = System.Globalization.NumberStyles;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using SystemColors = System.Windows.SystemColors;
using ToolTip = System.Windows.Controls.ToolTip;

namespace PrivoTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Renames a track's main audio file to the name built from its metadata, then renames a
        /// WAV with the same old base name to match. It looks for that WAV first beside the main
        /// file and then in a "WAV" subfolder. Returns the new main path, or the current path when
        /// the name is unchanged. On any failure it logs, shows an error dialog and returns null.
        /// </summary>
        private string? RenameTrackFiles(RecordedTrack track)
        {
            try
            {
                var currentPath = track.FilePath;
                // A missing source file returns null after only a log warning, without the error
                // dialog that the move failures below show.
                if (!File.Exists(currentPath))
                {
                    LogService.Warning($"[Edit] Cannot rename: file not found - {currentPath}");
                    return null;
                }

                // When this track is the one loaded in the player, playback is stopped first so
                // the player's open handle does not make File.Move fail.
                if (_currentTrack != null && _currentTrack.Id == track.Id)
                {
                    LogService.Info("[Edit] Stopping playback to release file handle");
                    SafeStopPlayer(true, false);
                }
                var directory = Path.GetDirectoryName(currentPath) ?? "";
                var ext = Path.GetExtension(currentPath);
                var newBaseName = GenerateFilenameFromMetadata(track);
                var newMainFilePath = Path.Combine(directory, newBaseName + ext);

                // The comparison ignores case, so a new name that differs only in letter case
                // counts as unchanged and no move is attempted.
                if (string.Equals(currentPath, newMainFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    LogService.Info("[Edit] Filename unchanged, skipping rename");
                    return currentPath;
                }

                // Conflict suffixes start at 2. If "Name.mp3" is taken by another file, the loop
                // tries "Name (2).mp3", then "Name (3).mp3", until a free name is found. The
                // track's own path is never counted as a conflict.
                int conflictIndex = 1;
                var finalMainFilePath = newMainFilePath;
                while (File.Exists(finalMainFilePath) && !string.Equals(finalMainFilePath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    conflictIndex++;
                    finalMainFilePath = Path.Combine(directory, $"{newBaseName} ({conflictIndex}){ext}");
                }

                try
                {
                    File.Move(currentPath, finalMainFilePath);
                    LogService.Info($"[Edit] MP3 renamed: {Path.GetFileName(currentPath)} -> {Path.GetFileName(finalMainFilePath)}");
                }
                catch (Exception ex)
                {
                    LogService.Error($"[Edit] Failed to rename MP3: {ex.Message}", ex);
                    ShowStyledMessage(RF("ErrRenameFileInUseFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // WAV lookup order: first the main file's folder with the old base name, then the
                // WAV subfolder. If neither exists but the subfolder does, the path is blanked. If
                // the subfolder does not exist, the path keeps the missing same-folder name, and
                // the File.Exists check below filters it out.
                var oldBaseName = Path.GetFileNameWithoutExtension(currentPath);
                var wavDir = Path.Combine(directory, "WAV");
                var oldWavPath = Path.Combine(directory, oldBaseName + ".wav");
                if (!File.Exists(oldWavPath))
                {
                    var fallbackWav = Path.Combine(wavDir, oldBaseName + ".wav");
                    if (File.Exists(fallbackWav))
                        oldWavPath = fallbackWav;
                    else if (Directory.Exists(wavDir))
                    {
                        LogService.Info("[Edit] WAV rename skipped: no deterministic same-name match found.");
                        oldWavPath = "";
                    }
                }

                if (!string.IsNullOrEmpty(oldWavPath) && File.Exists(oldWavPath))
                {
                    var wavDirFull = Path.GetDirectoryName(oldWavPath) ?? directory;
                    // The WAV takes the final main file name, including any conflict suffix. For
                    // example, it becomes "Name (2).wav" when the main file became "Name (2).mp3".
                    // It stays in whichever folder it was found in.
                    string newWavPath = Path.Combine(wavDirFull, Path.GetFileNameWithoutExtension(finalMainFilePath) + ".wav");
                    int wavConflict = 1;
                    // Any further WAV conflicts are numbered with their own counter, which starts
                    // at 2 and is built from newBaseName.
                    while (File.Exists(newWavPath) && !string.Equals(newWavPath, oldWavPath, StringComparison.OrdinalIgnoreCase))
                    {
                        wavConflict++;
                        newWavPath = Path.Combine(wavDirFull, $"{newBaseName} ({wavConflict}).wav");
                    }

                    try
                    {
                        File.Move(oldWavPath, newWavPath);
                        LogService.Info($"[Edit] WAV renamed: {Path.GetFileName(oldWavPath)} -> {Path.GetFileName(newWavPath)}");
                    }
                    catch (Exception ex)
                    {
                        // When the WAV cannot be moved, the main file is moved back to currentPath
                        // so the pair keeps matching names. A failed rollback is only logged, and
                        // the method returns null in both cases.
                        LogService.Error($"[Edit] WAV rename failed, rolling back MP3: {ex.Message}", ex);
                        try
                        {
                            File.Move(finalMainFilePath, currentPath);
                            LogService.Info("[Edit] MP3 rollback successful");
                        }
                        catch (Exception rollbackEx)
                        {
                            LogService.Error($"[Edit] Rollback failed: {rollbackEx.Message}", rollbackEx);
                        }
                        ShowStyledMessage(RF("ErrRenameWavRolledBackFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                }
                else if (Directory.Exists(wavDir))
                {
                    LogService.Info($"[Edit] No matching WAV file found for: {Path.GetFileName(currentPath)}");
                }

                return finalMainFilePath;
            }
            catch (Exception ex)
            {
                LogService.Error($"[Edit] Unexpected error during rename: {ex.Message}", ex);
                ShowStyledMessage(RF("ErrRenameUnexpectedFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports, then trims. On
        /// Windows, "A/B: C " becomes "AB C". Null or empty input returns an empty string, and an
        /// input made only of invalid characters also ends up empty.
        /// </summary>
        private string SanitizeFilename(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            foreach (char c in invalidChars)
            {
                name = name.Replace(c.ToString(), "");
            }
            
            return name.Trim();
        }

        private bool IsSupportedAudioFormat(string filePath)
        {
            // The extension is lowercased, so ".MP3" and ".mp3" are treated as the same format.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return AudioFormatCatalog.SupportedImportExtensions.Contains(ext);
        }

        /// <summary>
        /// Used when scanning for import candidates. It rejects temporary or partial-download
        /// names, files smaller than 102400 bytes and hidden files. Any exception, such as a file
        /// that vanished or access that was denied, counts as invalid rather than propagating.
        /// </summary>
        private bool IsValidAudioFile(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                
                var fileName = fileInfo.Name.ToLowerInvariant();
                // The match is on the end of the whole lowercased name, so "track.mp3.PART" is
                // also rejected.
                if (fileName.EndsWith(".tmp") || fileName.EndsWith(".crdownload") || fileName.EndsWith(".part"))
                    return false;
                
                if (fileInfo.Length < 102400) 
                {
                    LogService.Warning($"[Scan] File too small, skipping: {filePath} ({fileInfo.Length} bytes)");
                    return false;
                }
                
                if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warning($"[Scan] Failed to validate file: {filePath} - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reserves one trial track locally before recording; activated installs always pass. The
        /// stored count is first raised to at least the number of pending consumptions and clamped
        /// to 0..9, so unsettled reservations still use up quota. For example, a count of 5 with 7
        /// pending becomes 7, and a count of 9 refuses the request.
        /// </summary>
        private bool TryReserveLocalTrialTrack(string requestId)
        {
            lock (_trialUsageLock)
            {
                if (_appSettings.IsActivated)
                    return true;

                _appSettings.TotalRecordedCount = Math.Clamp(Math.Max(_appSettings.TotalRecordedCount, _appSettings.PendingTrialConsumptions), 0, 9);
                if (_appSettings.TotalRecordedCount >= 9)
                    return false;

                // Settings that were loaded without the list get an empty one, so the Add below
                // never meets null.
                _appSettings.PendingTrialRequestIds ??= new List<string>();

                // The old values are kept so that a failed save can undo the increment. A
                // reservation counts only once it has been persisted.
                var previousCount = _appSettings.TotalRecordedCount;
                var previousPending = _appSettings.PendingTrialConsumptions;
                _appSettings.TrialLimit = 9;
                _appSettings.TotalRecordedCount++;
                _appSettings.PendingTrialRequestIds.Add(requestId);
                _appSettings.PendingTrialConsumptions++;
                // After a successful save, the remaining count is cached as 9 minus the new count;
                // a count of 7 caches 2.
                if (_settingsService.TrySaveSettings(_appSettings, out _))
                {
                    _cachedTrialRemaining = Math.Max(0, 9 - _appSettings.TotalRecordedCount);
                    LogService.Info($"[Trial] Track reserved locally: {_appSettings.TotalRecordedCount}/9, id={requestId}");
                    return true;
                }

                // Rolls the in-memory counters and id list back to their pre-reservation state.
                // The warning dialog goes through RunOnUiThread.
                _appSettings.TotalRecordedCount = previousCount;
                _appSettings.PendingTrialConsumptions = previousPending;
                _appSettings.PendingTrialRequestIds.Remove(requestId);
                LogService.Warning("[Trial] Local reservation could not be persisted; track start denied.");
                RunOnUiThread(() => ShowStyledMessage(R("MsgTrialLocalSaveFailed"), R("DlgWarning"), MessageBoxButton.OK, MessageBoxImage.Warning));
                return false;
            }
        }

        /// <summary>
        /// Skipped when the app is activated or a sync is already running. A second call returns at
        /// once instead of waiting. The order is: query the server status, apply it, settle pending
        /// reservations, then refresh the activation UI. Exceptions are only logged, and unsettled
        /// ids stay in settings for a later sync.
        /// </summary>
        private async Task SyncTrialInBackgroundAsync()
        {
            if (_appSettings.IsActivated || _isTrialSyncInProgress)
                return;
            _isTrialSyncInProgress = true;
            try
            {
                var status = await QueryEntitlementStatusAsync();
                // A response that fails the checks in SupportsTrialConsumption is ignored
                // entirely, so the locally stored count is left unchanged.
                if (!SupportsTrialConsumption(status))
                {
                    LogService.Warning("[Trial] Online sync unavailable; local quota remains authoritative.");
                    return;
                }

                ApplyEntitlementStatus(status, "background-trial-sync", true);
                await SettlePendingTrialAsync();
                UpdateActivationUI();
            }
            catch (Exception ex)
            {
                LogService.Warning($"[Trial] Background sync deferred: {ex.Message}");
            }
            finally
            {
                _isTrialSyncInProgress = false;
            }
        }

        /// <summary>
        /// Accepts a status only when it succeeded and is either licensed, or a trial or
        /// expired-trial state on protocol version 2 or later with consistent numbers. Consistent
        /// means 0 &lt;= Remaining &lt;= Limit. For example, Limit 9 with Remaining 4 passes, while
        /// Remaining 10 with Limit 9 fails.
        /// </summary>
        private bool SupportsTrialConsumption(EntitlementStatusResult result)
        {
            return result.Success &&
                   (IsLicensedState(result.State) ||
                    ((IsTrialState(result.State) || IsTrialExpiredState(result.State)) &&
                     result.TrialConsumptionProtocol >= 2 &&
                     result.Remaining >= 0 &&
                     result.Limit >= 0 &&
                     result.Remaining <= result.Limit));
        }

        /// <summary>
        /// Settles pending trial consumptions oldest first. _trialSettlementLock is held for the
        /// whole run, while _trialUsageLock is taken only briefly and never across an await.
        /// Returns true when the list is empty, the app became activated or a paid entitlement came
        /// back. Returns false on a failed save, an unconfirmed response or an exception, and the
        /// remaining ids stay stored for a retry.
        /// </summary>
        private async Task<bool> SettlePendingTrialAsync(SongSavedEventArgs? saved = null)
        {
            await _trialSettlementLock.WaitAsync();
            try
            {
                lock (_trialUsageLock)
                {
                    _appSettings.PendingTrialRequestIds ??= new List<string>();
                    // Brings the counter and the id list into line. With a counter of 3 and one
                    // stored id, two new GUID ids are added, capped at 9, and the counter is then
                    // set to the list length. A counter below the list length simply rises to it.
                    var expectedPending = Math.Clamp(_appSettings.PendingTrialConsumptions - _appSettings.PendingTrialRequestIds.Count,
                        0, 9);
                    for (var index = 0; index < expectedPending; index++)
                        _appSettings.PendingTrialRequestIds.Add(Guid.NewGuid().ToString("N"));
                    _appSettings.PendingTrialConsumptions = _appSettings.PendingTrialRequestIds.Count;
                    // Saved before any network call, so the generated ids survive a restart and
                    // the same ids are sent again on a retry.
                    if (!_settingsService.TrySaveSettings(_appSettings, out _)) return false;
                }

                while (!_appSettings.IsActivated)
                {
                    string requestId;
                    lock (_trialUsageLock)
                    {
                        if (_appSettings.PendingTrialRequestIds.Count == 0) return true;
                        requestId = _appSettings.PendingTrialRequestIds[0];
                    }
                    // Recognition details from the saved song are sent only for the id that
                    // matches its ConsumptionId. Every other pending id is settled with false and
                    // nulls.
                    var isSavedSongSettlement = saved?.ConsumptionId == requestId;
                    var result = await _activationService.ConsumeTrialAsync(
                        isSavedSongSettlement && saved!.IsRecognized,
                        isSavedSongSettlement ? saved!.RecognitionSource : null,
                        isSavedSongSettlement ? saved!.DurationSeconds : null,
                        isSavedSongSettlement ? saved!.SourceAppId : null,
                        requestId);
                    // Activation may have been applied while the request was awaited; in that case
                    // settlement stops and reports success.
                    if (_appSettings.IsActivated) return true;
                    var paid = result.ToPaidEntitlement();
                    if (paid != null)
                    {
                        // A paid entitlement in the response is applied on the UI thread and ends
                        // settlement. The remaining ids are not removed.
                        await RunOnUiThreadAsync(() => ApplyEntitlementStatus(paid, "trial-settlement-paid", true));
                        return true;
                    }
                    // The server must echo the exact request id using an ordinal comparison.
                    // Otherwise the id stays at the head of the list and the loop stops, so it is
                    // retried later rather than skipped.
                    if (!result.Success || !string.Equals(result.RequestId, requestId, StringComparison.Ordinal))
                    {
                        LogService.Warning($"[Trial] Settlement unconfirmed: id={requestId}, code={result.Code}, message={result.Message}");
                        return false;
                    }
                    lock (_trialUsageLock)
                    {
                        // Only the confirmed id is removed, and the counter is kept equal to the
                        // list length.
                        _appSettings.PendingTrialRequestIds.Remove(requestId);
                        _appSettings.PendingTrialConsumptions = _appSettings.PendingTrialRequestIds.Count;
                    }
                    // The server's limit and remaining count then replace the local usage figures
                    // before the new state is saved.
                    ApplyServerTrialUsage(result.Limit, result.Remaining, "trial-settlement", result.ResetEpoch);
                    if (!_settingsService.TrySaveSettings(_appSettings, out _))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error("[Trial] Settlement failed; retaining durable request IDs", ex);
                return false;
            }
            finally
            {
                _trialSettlementLock.Release();
            }
        }

        private Task HandleTrialSongSavedAsync(SongSavedEventArgs saved)
        {
            // Each saved song only starts a background sync. That sync returns at once when one is
            // already in progress.
            return SyncTrialInBackgroundAsync();
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // This is an async void event handler; failures in the check are caught and reported
            // inside CheckForUpdatesCoreAsync.
            await CheckForUpdatesAsync(isManual: true);
        }

        private async Task CheckForUpdatesAsync(bool isManual = false)
        {
            await DialogCoordinator.RunPromptAsync(this, "update-check", () => CheckForUpdatesCoreAsync(isManual));
        }

        private async Task CheckForUpdatesCoreAsync(bool isManual)
        {
            try
            {
                if (isManual)
                {
                    ShowToastByKey("CheckingUpdate", StatusMessageType.Normal);
                }
                
                var updateResult = await UpdateChecker.CheckForUpdatesAsync();
                // Nothing is shown after the network wait when WaitForOwnerAsync returns false;
                // the method just returns.
                if (!await DialogCoordinator.WaitForOwnerAsync(this))
                    return;
                if (updateResult.Status == UpdateChecker.UpdateCheckStatus.Failed)
                {
                    // A failed check shows a message only for manual checks; automatic checks fail
                    // silently.
                    ShowUpdateCheckFailure(isManual);
                    return;
                }

                var info = updateResult.VersionInfo;
                if (info != null)
                {
                    // 手动检查时跳过检查，自动检查时才检查跳过的版本
                    if (!isManual && !info.IsCritical && info.LatestVersion == _appSettings.SkippedUpdateVersion)
                    {
                        LogService.Info($"[Update] User skipped version {info.LatestVersion}, not showing notification");
                        return;
                    }
                    
                    await ShowUpdateDialogAsync(info, isManual);
                }
                else if (isManual)
                {
                    // For a manual check with no update, the status text is restored first,
                    // replacing the "checking" toast, and then the up-to-date message is shown.
                    ApplyCurrentPersistentStatusText();
                    ShowStyledMessage(R("UpdateNoNewVersion") ?? "You are using the latest version!",
                        R("UpdateUpToDateTitle") ?? "Up to date",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    LogService.Info("[Update] No new version available");
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[Update] Check failed", ex);
                ShowUpdateCheckFailure(isManual);
            }
        }

        private void ShowUpdateCheckFailure(bool isManual)
        {
            if (!isManual)
                return;

            ApplyCurrentPersistentStatusText();
            ShowStyledMessage(R("UpdateCheckFailed")
                ?? "Failed to check for updates. Please check your internet connection.",
                R("MenuCheckUpdate") ?? "Check for Updates",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Builds and shows the update prompt. Yes runs a licensed download check, opens the
        /// download link and clears a matching skipped version. No records a skip only for
        /// automatic, non-critical prompts. Exceptions are logged and not shown.
        /// </summary>
        private async Task ShowUpdateDialogAsync(UpdateChecker.VersionInfo updateInfo, bool isManual = false)
        {
            try
            {
                string language = _appSettings.Language ?? "en-US";
                
                // The changelog falls back from the UI language to "en-US" and then to a built-in
                // line.
                string changelog = updateInfo.Changelog.GetValueOrDefault(language, updateInfo.Changelog.GetValueOrDefault("en-US", "- Bug fixes and improvements"));

                // "\r\n" is collapsed to "\n" first so that the second replace does not turn an
                // existing CRLF into "\r\r\n".
                changelog = changelog.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                
                string fileSizeStr = UpdateChecker.FormatFileSize(updateInfo.FileSize);
                
                string title = updateInfo.IsCritical 
                    ? (R("UpdateCriticalTitle") ?? "Critical Update Available") 
                    : (R("UpdateTitle") ?? "Update Available");
                
                string message = RF("UpdateMessage", updateInfo.LatestVersion, changelog, updateInfo.ReleaseDate, fileSizeStr);

                var result = ShowStyledMessage(message, title, MessageBoxButton.YesNo, 
                    updateInfo.IsCritical ? MessageBoxImage.Warning : MessageBoxImage.Information);
                
                if (result == MessageBoxResult.Yes)
                {
                    // The download is checked with the activation service using the license key
                    // and version before any link is opened. A "license_upgrade_blocked" code gets
                    // its own message, and other failures show the service's message.
                    var downloadResult = await _activationService.CheckDownloadAsync(
                        updateInfo.DownloadUrl, "app_update", _appSettings.LicenseKey, updateInfo.LatestVersion);
                    if (!await DialogCoordinator.WaitForOwnerAsync(this))
                        return;
                    if (!downloadResult.Success)
                    {
                        string downloadMessage = downloadResult.Code == "license_upgrade_blocked"
                            ? R("MsgLicenseUpdateUnavailable")
                            : GetOnlineResultMessage(downloadResult.Message, downloadResult.Code);
                        ShowStyledMessage(downloadMessage, R("MenuCheckUpdate"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // UseShellExecute lets the shell open the URL with its default handler instead
                    // of trying to start it as an executable.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = updateInfo.DownloadUrl,
                        UseShellExecute = true
                    });
                    LogService.Info($"[Update] User initiated download for v{updateInfo.LatestVersion}");

                    // Clears a skip recorded earlier for this same version, so newer prompts are
                    // not affected by it.
                    if (_appSettings.SkippedUpdateVersion == updateInfo.LatestVersion)
                    {
                        _appSettings.SkippedUpdateVersion = "";
                        _settingsService.SaveSettings(_appSettings);
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    // 手动检查时，选择"稍后提醒"应该只是关闭弹窗，不记录为跳过
                    if (!isManual && !updateInfo.IsCritical)
                    {
                        _appSettings.SkippedUpdateVersion = updateInfo.LatestVersion;
                        _settingsService.SaveSettings(_appSettings);
                        LogService.Info($"[Update] User skipped version {updateInfo.LatestVersion} (will not show again until new version)");
                    }
                    else if (isManual)
                    {
                        LogService.Info($"[Update] User dismissed manual update check for v{updateInfo.LatestVersion}");
                    }
                    else if (updateInfo.IsCritical)
                    {
                        LogService.Info($"[Update] Critical update {updateInfo.LatestVersion} dismissed once, will remind again automatically");
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[Update] Failed to show update dialog", ex);
            }
        }

        private void StartVolumeNotifications()
        {
            // The timer is bound to this window's Dispatcher, so Tick runs on the UI thread.
            // However often peaks arrive, the UI applies at most one notification every 70 ms. A
            // null result means nothing was pending.
            _volumeNotificationTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal,
                Dispatcher);
            _volumeNotificationTimer.Interval = TimeSpan.FromMilliseconds(70);
            _volumeNotificationTimer.Tick += (_, _) =>
            {
                var latest = _volumeNotification.Take();
                if (latest != null)
                {
                    ApplyVolumePeakChanged(latest);
                }
            };
            _volumeNotificationTimer.Start();
        }

        /// <summary>
        /// The visualizer counts as active only when the window is visible, not minimized and on
        /// the first tab. If the tabs are not built yet or a property throws, it defaults to
        /// active.
        /// </summary>
        private bool IsVisualizerActive()
        {
            try
            {
                if (!IsVisible || WindowState == WindowState.Minimized)
                    return false;
                if (MainTabs == null)
                    return true;
                return MainTabs.SelectedIndex == 0;
            }
            catch
            {
                return true;
            }
        }

        private void SetVisualizerStandbyState()
        {
            if (Bar1 == null)
                return;

            // The 19 bars are gathered into an array each call; index 9, the tenth bar, is the
            // centre of the shape.
            var visualizerBars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8, Bar9, Bar10, Bar11, Bar12, Bar13, Bar14, Bar15, Bar16, Bar17, Bar18, Bar19 };
            for (var i = 0; i < visualizerBars.Length; i++)
            {
                var bar = visualizerBars[i];
                if (bar == null) continue;
                SetVisualHeight(bar, VisualizerBarLayoutHeight, GetVisualizerStandbyHeight(i, 9));
            }

            SetChannelIndicatorsStandby();
        }

        /// <summary>
        /// Bell curve 12 + 28·exp(−d²/26), where d is the distance from the centre bar. Tracing it:
        /// d=0 gives 40, d=5 gives about 22.7, and d=9 gives about 13.2.
        /// </summary>
        private static double GetVisualizerStandbyHeight(int barIndex, int centerIndex)
        {
            var distanceFromCenter = Math.Abs(barIndex - centerIndex);
            var centerBoost = Math.Exp(-(distanceFromCenter * distanceFromCenter) / 26.0);
            return 12.0 + (28.0 * centerBoost);
        }

        private void SetChannelIndicatorsStandby()
        {
            _leftIndicatorDisplay = ChannelIndicatorMinWidth;
            _rightIndicatorDisplay = ChannelIndicatorMinWidth;

            if (LeftChannelIndicator != null)
            {
                // Removing the animation first is needed because an active or held animation would
                // override the local Width and Opacity set next.
                LeftChannelIndicator.BeginAnimation(OpacityProperty, null);
                LeftChannelIndicator.BeginAnimation(WidthProperty, null);
                LeftChannelIndicator.Width = _leftIndicatorDisplay;
                LeftChannelIndicator.Opacity = ChannelStandbyOpacity;
            }

            if (RightChannelIndicator != null)
            {
                RightChannelIndicator.BeginAnimation(OpacityProperty, null);
                RightChannelIndicator.BeginAnimation(WidthProperty, null);
                RightChannelIndicator.Width = _rightIndicatorDisplay;
                RightChannelIndicator.Opacity = ChannelStandbyOpacity;
            }

            ApplyStereoBalanceWarningState(false, false);
            SetChannelLabelOpacity(ChannelStandbyOpacity, ChannelStandbyOpacity);
        }

        private void StartVisualizerIdleAnimation()
        {
            SetVisualizerStandbyState();
        }

        /// <summary>
        /// Reuses an existing ScaleTransform unless it is frozen, since a frozen one cannot be
        /// changed. Otherwise it installs a new transform with its origin at the bottom centre, so
        /// bars shrink toward their base; any other RenderTransform is replaced.
        /// </summary>
        private static ScaleTransform EnsureBottomScaleTransform(FrameworkElement element)
        {
            if (element.RenderTransform is ScaleTransform existingTransform && !existingTransform.IsFrozen)
                return existingTransform;

            var scaleTransform = new ScaleTransform(1.0, 1.0);
            element.RenderTransformOrigin = new Point(0.5, 1.0);
            element.RenderTransform = scaleTransform;
            return scaleTransform;
        }

        private static double ToBottomAnchoredScale(double visualHeight, double layoutHeight)
        {
            // Converts a target height into a scale factor. For example, 20 on a layout height of
            // 40 gives 0.5. The clamp keeps bars at between 5% and 100% of their layout height.
            return Math.Clamp(visualHeight / layoutHeight, 0.05, 1.0);
        }

        private static void SetVisualHeight(Rectangle element, double layoutHeight, double visualHeight)
        {
            // The layout Height stays fixed and only ScaleY changes, because render transforms do
            // not trigger layout in WPF. Clearing both animations first makes the set values
            // visible.
            element.BeginAnimation(HeightProperty, null);
            // The 0.1 tolerance avoids rewriting Height, and so re-running layout, when it already
            // matches.
            if (Math.Abs(element.Height - layoutHeight) > 0.1)
                element.Height = layoutHeight;

            var scaleTransform = EnsureBottomScaleTransform(element);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scaleTransform.ScaleY = ToBottomAnchoredScale(visualHeight, layoutHeight);
        }

        private static void AnimateVisualHeight(
            Rectangle element,
            double layoutHeight,
            double visualHeight,
            int durationMs,
            IEasingFunction easingFunction)
        {
            if (Math.Abs(element.Height - layoutHeight) > 0.1)
                element.Height = layoutHeight;

            var scaleTransform = EnsureBottomScaleTransform(element);
            // With only To set, the animation starts from the current animated scale, so an
            // interrupted bar movement continues without jumping.
            var animation = new DoubleAnimation
            {
                To = ToBottomAnchoredScale(visualHeight, layoutHeight),
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easingFunction
            };
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        private void SetRecordingLevelMeterVisible(bool visible)
        {
            if (RecordingLevelPanel == null)
                return;

            // Hidden rather than Collapsed keeps the panel's layout space, so the surrounding
            // controls do not shift.
            RecordingLevelPanel.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            if (visible && RecordingPeakText != null)
                RecordingPeakText.Visibility = Visibility.Visible;
        }

        private void ResetRecordingLevelMeter()
        {
            if (RecordingLevelStatusText != null)
                RecordingLevelStatusText.Visibility = Visibility.Hidden;
            // Ends any clip hold and repaints the bars in the normal colour.
            _recordingClipHoldUntil = DateTime.MinValue;
            ApplyVisualizerLevelState(isClip: false);
        }

        private void ResetRecordingSongPeakLevel()
        {
            // Dropping queued notifications keeps a peak from the previous song from being applied
            // to the new one.
            _volumeNotification.Clear();
            _currentSongPeakVolume = 0f;
            _currentSongClipPeakVolume = 0f;
            _isRecordingLevelMuted = false;
            _lastRecordingMuteStateProbe = DateTime.MinValue;
            _recordingClipHoldUntil = DateTime.MinValue;
            _recordingUnmutePeakGuardUntil = DateTime.MinValue;
            UpdateRecordingPeakText();
        }

        /// <summary>
        /// Probes the system output only when the input is silent, the meter is already muted, or
        /// 70 ms have passed since the last probe; otherwise it reuses the cached state. On a
        /// change from muted to unmuted, it opens a guard window during which new peaks cannot
        /// start a clip hold.
        /// </summary>
        private bool RefreshRecordingLevelMuteState(DateTime now, bool isSilent)
        {
            var shouldProbeMuteState = isSilent ||
                                       _isRecordingLevelMuted ||
                                       (now - _lastRecordingMuteStateProbe).TotalMilliseconds >= 70;
            var systemMuted = shouldProbeMuteState
                ? IsSystemOutputMutedForRecordingLevelStatus()
                : _isRecordingLevelMuted;
            if (shouldProbeMuteState)
                _lastRecordingMuteStateProbe = now;

            var localMuted = isSilent || systemMuted;
            var wasMuted = _isRecordingLevelMuted;
            _isRecordingLevelMuted = localMuted;
            if (wasMuted && !localMuted)
            {
                _recordingUnmutePeakGuardUntil = now.AddMilliseconds(RecordingUnmutePeakGuardMs);
            }
            return localMuted;
        }

        /// <summary>
        /// Does nothing unless recording is active, and is throttled by
        /// RecordingLevelMeterThrottleMs. The throttle timestamp is set before the mute check, so
        /// muted updates are throttled as well. Once the song's clip peak reaches
        /// RecordingClipThreshold, the clip colour stays for the rest of the song. Otherwise it
        /// lasts RecordingClipHoldMs after a peak at or above the threshold.
        /// </summary>
        private void UpdateRecordingLevelMeter(float peakVolume, bool isSilent)
        {
            if (!_isRecordingActive)
                return;

            var now = DateTime.Now;
            // Throttle independently from VU dB so Mute updates remain responsive.
            if ((now - _lastRecordingLevelMeterUpdate).TotalMilliseconds < RecordingLevelMeterThrottleMs)
                return;

            _lastRecordingLevelMeterUpdate = now;

            var localMuted = RefreshRecordingLevelMuteState(now, isSilent);
            var finalClipPeak = _currentSongClipPeakVolume;
            var everClipped = finalClipPeak >= RecordingClipThreshold;

            // When muted, the method returns before any colour update, so the bars keep their last
            // state.
            if (localMuted)
                return;

            // NaN and negative peaks are treated as 0, so they never start a clip hold.
            var safePeakVolume = double.IsNaN(peakVolume) ? 0 : Math.Max(0, peakVolume);
            var isSessionUnmutePeakGuardActive = now < _recordingUnmutePeakGuardUntil;
            if (!isSessionUnmutePeakGuardActive && safePeakVolume >= RecordingClipThreshold)
            {
                _recordingClipHoldUntil = now.AddMilliseconds(RecordingClipHoldMs);
            }

            bool isClip = everClipped ||
                          (!isSessionUnmutePeakGuardActive && now <= _recordingClipHoldUntil);

            // The colour change is queued to the dispatcher at Render priority, while the hold and
            // guard fields above are updated on the calling thread.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                ApplyVisualizerLevelState(isClip);
            }));
        }

        private bool IsSystemOutputMutedForRecordingLevelStatus()
        {
            try
            {
                if (_masterVolume == null)
                    return false;

                // 这里直接读取实时系统输出音量/静音状态，只用于录制时立即切换 VU 状态。
                return _masterVolume.Mute || _masterVolume.MasterVolumeLevelScalar <= 0.001f;
            }
            catch
            {
                return false;
            }
        }

        private void ApplyVisualizerLevelState(bool isClip)
        {
            if (Bar1 == null)
                return;

            var visualizerBars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8, Bar9, Bar10, Bar11, Bar12, Bar13, Bar14, Bar15, Bar16, Bar17, Bar18, Bar19 };

            Brush visualizerBrush;
            try
            {
                // The brush comes from VisualizerContainer's resources when it can be found;
                // otherwise the fixed RGB brush is used, including when the lookup throws.
                if (VisualizerContainer?.TryFindResource("VisualizerBrush") is Brush resourceBrush)
                {
                    visualizerBrush = resourceBrush;
                }
                else
                {
                    visualizerBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x9A, 0x42));
                }
            }
            catch
            {
                visualizerBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x9A, 0x42));
            }

            var clipBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x5F, 0x5F));
            var centerIndex = 9;
            for (var i = 0; i < visualizerBars.Length; i++)
            {
                var bar = visualizerBars[i];
                if (bar == null) continue;

                // During clipping only the nine bars within 4 of the centre, indices 5 to 13, take
                // the clip brush. Every bar fades its opacity to 1 over 120 ms.
                var useClipColor = isClip && Math.Abs(i - centerIndex) <= 4;
                bar.Fill = useClipColor ? clipBrush : visualizerBrush;
                bar.BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation
                    {
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(120),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                        }
                    });
            }
        }

        private void OnVolumePeakChanged(object sender, VolumeChangedEventArgs e)
        {
            // Only queues the event; the 70 ms timer started in StartVolumeNotifications applies
            // it on the UI thread.
            _volumeNotification.Post(e);
        }
    }
}
