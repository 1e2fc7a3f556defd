/*
 * Handles the settings save button's label and auto-save. Auto-save checks the output folder,
 * copies the editor values into _appSettings and writes them through the settings service. After a
 * save, one header indicator per section fades in and out. Save failures from recording either
 * offer to move output to the backup folder or show an error dialog chosen by a string error type.
 * Resource strings resolve with fallbacks that are logged once. Library cleans take a shared gate,
 * delete in batches on a worker thread and then pass the removed sequences and ids to the
 * recording service and session counters before the grid refreshes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using Newtonsoft.Json;
using Windows.Media.Control;
using PrivoTra.Core.Data;
using PrivoTra.Core.Models;
using PrivoTra.Core.Services;
using PrivoTra.Services;
using PrivoTra.ViewModels;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        #region Save Button Visual State
        
        /// <summary>
        /// Creates a StackPanel containing an optional checkmark TextBlock and the button text.
        /// </summary>
        private StackPanel CreateSaveButtonContent(string text, bool showCheckmark = false, Brush foreground = null)
        {
            showCheckmark = false;
            text = NormalizeSaveButtonText(text);

            // A null foreground falls back to the Save button's own brush, so callers pass null to
            // keep the theme color and a white brush only where they want white text.
            Brush textBrush = foreground ?? SaveSettingsButton.Foreground;
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            
            // Checkmark icon
            if (showCheckmark)
            {
                var checkIcon = new TextBlock
                {
                    Text = "✔ ",
                    FontWeight = FontWeights.Bold,
                    FontSize = 15,
                    Foreground = textBrush
                };
                panel.Children.Add(checkIcon);
            }
            
            if (showCheckmark && panel.Children.Count > 0)
            {
                var lastChild = panel.Children[panel.Children.Count - 1] as TextBlock;
                if (lastChild != null)
                {
                    lastChild.Text = "✔ ";
                }
            }

            // Main text
            var textBlock = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = textBrush
            };
            
            panel.Children.Add(textBlock);
            return panel;
        }

        /// <summary>
        /// If the text contains the localized failure string anywhere, ignoring case, the whole
        /// text becomes just that string. So "⚠ " plus the failure text from
        /// RefreshSaveButtonLanguage is shown as the bare failure text.
        /// </summary>
        private string NormalizeSaveButtonText(string text)
        {
            // Null text becomes empty so the Contains call below cannot throw.
            string safe = text ?? string.Empty;
            string failedText = R("AutoSaveFailed");
            if (!string.IsNullOrWhiteSpace(failedText) && safe.Contains(failedText, StringComparison.OrdinalIgnoreCase))
            {
                return failedText;
            }
            return safe;
        }

        /// <summary>
        /// Rebuilds the button content from _saveButtonVisualState using fresh resource lookups, so
        /// calling it after a language switch translates the label again without changing the
        /// state.
        /// </summary>
        private void RefreshSaveButtonLanguage()
        {
            switch (_saveButtonVisualState)
            {
                case SaveButtonVisualState.Dirty:
                    // BtnSave is read straight from application resources rather than through R,
                    // so a missing key shows the literal "Save" and logs no missing-key warning.
                    SaveSettingsButton.Content = CreateSaveButtonContent(
                        Application.Current.TryFindResource("BtnSave")?.ToString() ?? "Save",
                        showCheckmark: false,
                        foreground: null);
                    break;
                case SaveButtonVisualState.Saving:
                    SaveSettingsButton.Content = CreateSaveButtonContent(
                        R("AutoSaveSaving"),
                        showCheckmark: false,
                        foreground: null);
                    break;
                case SaveButtonVisualState.Saved:
                    SaveSettingsButton.Content = CreateSaveButtonContent(
                        R("AutoSaveSaved"),
                        showCheckmark: true,
                        foreground: new SolidColorBrush(Colors.White));
                    break;
                case SaveButtonVisualState.Error:
                    SaveSettingsButton.Content = CreateSaveButtonContent(
                        "⚠ " + R("AutoSaveFailed"),
                        showCheckmark: false,
                        foreground: null);
                    break;
                // A state not matched above gets the BtnSave text, as Dirty does, but with a white
                // brush.
                default:
                    SaveSettingsButton.Content = CreateSaveButtonContent(
                        Application.Current.TryFindResource("BtnSave")?.ToString() ?? "Save",
                        showCheckmark: false,
                        foreground: new SolidColorBrush(Colors.White));
                    break;
            }

            if (_saveButtonVisualState == SaveButtonVisualState.Error)
            {
                SaveSettingsButton.Content = CreateSaveButtonContent(
                    "⚠ " + R("AutoSaveFailed"),
                    showCheckmark: false,
                    foreground: null);
            }
        }

        #endregion
        
        /// <summary>
        /// Auto-save started from a background task; the save itself runs on the UI thread via the Dispatcher.
        /// </summary>
        private async Task<bool> PerformAutoSaveAsync()
        {
            // Dispatcher.Invoke blocks a pool thread until the UI thread finishes the save.
            // Exceptions thrown by SaveSettingsInternal travel through Invoke into the returned
            // task. Callers therefore get false only for a skipped save and a faulted task for a
            // real failure.
            return await Task.Run(() => this.Dispatcher.Invoke(() => SaveSettingsInternal()));
        }

        /// <summary>
        /// Internal synchronous save logic executed on the UI thread via Dispatcher.
        /// </summary>
        private bool SaveSettingsInternal()
        {
            // Has three outcomes. It returns false when the path is unusable and nothing was
            // written, throws InvalidOperationException when applying or persisting fails, and
            // returns true after a save. It reads and writes OutputLocationTextBox, so it must run
            // on the UI thread.
            string normalizedOutputPath;
            string currentOutputPath = OutputLocationTextBox.Text;
            if (!TryNormalizeOutputPathForAutoSave(currentOutputPath, out normalizedOutputPath))
            {
                // Output path is not usable yet — this is common while the user
                // is in the middle of typing a path. Return false so the caller
                // knows the save was skipped (not persisted).
                return false;
            }

            // Write back the normalized path so IsDirty sees consistent value
            if (normalizedOutputPath != currentOutputPath)
            {
                // Example: input " D:\Music\ " is trimmed to "D:\Music" and written back, so the
                // editor shows the same string that is being saved.
                OutputLocationTextBox.Text = normalizedOutputPath;
                LogService.Info($"[AutoSave] Output path auto-corrected: '{currentOutputPath}' → '{normalizedOutputPath}'");
            }

            string errorMessage;
            // Editor values are copied into _appSettings before anything is persisted, so a
            // failure here aborts before the settings file is touched.
            if (!TryApplySettingsEditorToAppSettings(normalizedOutputPath, logDetailedChanges: false, out errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }

            string saveError;
            if (!_settingsService.TrySaveSettings(_appSettings, out saveError))
            {
                throw new InvalidOperationException(saveError ?? "Unknown error");
            }

            LogProfileSaveSnapshot("AutoSave");
            // The recording service gets the new settings only after the write succeeded.
            _recordingService.UpdateSettings(_appSettings);
            LogService.Info("[AutoSave] Settings saved automatically");
            return true;
        }

        internal void TryFlushPendingSettingsOnShutdown()
        {
            // Does nothing while _isInitializing is set.
            if (_isInitializing)
            {
                return;
            }

            // Every exception is caught and logged as a warning so a failed flush cannot interrupt
            // shutdown. The pending and dirty flags are cleared only when the save actually
            // persisted.
            try
            {
                if (SaveSettingsInternal())
                {
                    _hasPendingAutoSave = false;
                    _settingsDirty = false;
                    LogService.Info("[AutoSave] Pending settings flushed during shutdown");
                }
                else
                {
                    LogService.Warning("[AutoSave] Shutdown flush skipped due to incomplete output path input");
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("[AutoSave] Shutdown flush skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Validates that outputLocationTextBox content is an absolute, usable local path.
        /// Used by auto-save to prevent background failures from invalid path input.
        /// </summary>
        private bool TryNormalizeOutputPathForAutoSave(string path, out string normalizedPath)
        {
            // Has side effects: it may create the directory and it writes and then deletes a probe
            // file. normalizedPath may already hold the full path when a later directory or write
            // check fails, so callers must rely on the return value alone.
            normalizedPath = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
                return false;

            // Trim trailing backslashes and whitespace
            path = path.Trim().TrimEnd('\\', '/', ' ');

            // Input made only of slashes or spaces is empty by this point.
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                // GetFullPath makes relative input absolute against the process's current
                // directory. It throws on malformed input, which is treated as a path still being
                // typed.
                normalizedPath = Path.GetFullPath(path);
            }
            catch
            {
                return false;
            }

            // Ensure the output path exists so autosave can recover from the common
            // "drive exists but target folder does not" case instead of failing forever.
            try
            {
                if (!Directory.Exists(normalizedPath))
                {
                    Directory.CreateDirectory(normalizedPath);
                    LogService.Info("[AutoSave] Output directory created: " + normalizedPath);
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("[AutoSave] Output path unavailable, deferring save: " + ex.Message);
                return false;
            }

            try
            {
                // The GUID in the name keeps probes unique so an existing file in the folder is
                // never overwritten or deleted.
                string probeFile = Path.Combine(normalizedPath, $".cinch_autosave_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probeFile, "test");
                File.Delete(probeFile);
            }
            catch (Exception ex)
            {
                LogService.Warning("[AutoSave] Output path is not writable, deferring save: " + ex.Message);
                return false;
            }

            return true;
        }

        private void ShowHeaderSaveIndicators()
        {
            // Only one section indicator shows at a time. Every other one is collapsed first, so
            // quick saves in different sections move the indicator instead of stacking.
            HideAllHeaderIndicators();

            // A null indicator means there is no section to highlight, and all indicators stay
            // hidden.
            var indicator = _lastChangedSectionIndicator;
            if (indicator == null)
            {
                return;
            }

            indicator.Visibility = Visibility.Visible;
            indicator.Opacity = 1;
            // Removing any running opacity animation lets the local value take effect before the
            // new timeline starts.
            indicator.BeginAnimation(OpacityProperty, null);

            TranslateTransform translate = indicator.RenderTransform as TranslateTransform;
            // A frozen transform cannot be animated, so it is replaced with a fresh one offset 6
            // px down, matching the start of the motion animation.
            if (translate == null || translate.IsFrozen)
            {
                translate = new TranslateTransform(0, 6);
                indicator.RenderTransform = translate;
            }

            // Timeline: opacity jumps to 0, eases to 1 by 200 ms, holds until 4.2 s and eases back
            // to 0 by 4.8 s.
            var fadeAnimation = new DoubleAnimationUsingKeyFrames();
            fadeAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fadeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            fadeAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.2))));
            fadeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.8))));
            // Collapsing on completion removes the indicator from layout once it is invisible, not
            // just its opacity.
            fadeAnimation.Completed += (sender, args) =>
            {
                indicator.Visibility = Visibility.Collapsed;
                indicator.Opacity = 0;
            };
            indicator.BeginAnimation(OpacityProperty, fadeAnimation);

            if (translate != null)
            {
                // Runs in step with the fade: Y slides from 6 to 0 in 200 ms, holds, then drifts
                // to -2 while fading out. The discrete first keyframe restarts it at 6 on the next
                // call.
                var motionAnimation = new DoubleAnimationUsingKeyFrames();
                motionAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(6, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                motionAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
                motionAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.2))));
                motionAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.8))));
                translate.BeginAnimation(TranslateTransform.YProperty, motionAnimation);
            }
        }

        private void HideAllHeaderIndicators()
        {
            // LanguageSavedIndicator and LogsSavedIndicator are hidden here even though
            // ResolveIndicatorForSender never returns them.
            foreach (var indicator in new[] { LanguageSavedIndicator, RecordingSavedIndicator, FileSavedIndicator, OutputSavedIndicator, AudioSavedIndicator, ExpertSavedIndicator, LicenseSavedIndicator, LogsSavedIndicator }.Where(i => i != null))
            {
                indicator.Visibility = Visibility.Collapsed;
                indicator.Opacity = 0;
                indicator.BeginAnimation(OpacityProperty, null);
            }
        }

        private FrameworkElement ResolveIndicatorForSender(object sender)
        {
            // Senders are matched by reference to named controls. A control not listed in any
            // group returns null, which gives the caller no section to highlight.
            if (sender == BitrateComboBox || sender == FormatComboBox ||
                sender == FlacCompressionComboBox || sender == SaveWavCheckBox || sender == OrganizeWavCheckBox)
            {
                return RecordingSavedIndicator;
            }

            if (sender == FilenamePatternComboBox || sender == UnidentifiedFilenamePatternComboBox ||
                sender == ContinueTrackNumberingCheckBox || sender == AutoMergeSplitFragmentsCheckBox)
            {
                return FileSavedIndicator;
            }

            if (sender == OutputLocationTextBox || sender == OrganizeByDateCheckBox ||
                sender == OrganizeFilesCheckBox)
            {
                return OutputSavedIndicator;
            }

            if (sender == NormalizeLoudnessCheckBox)
            {
                return AudioSavedIndicator;
            }

            if (sender == EnableSmtcCheckBox || sender == AutoRecognizeSongsCheckBox ||
                sender == EnableAutomaticSongSplittingCheckBox || sender == SmtcSourceComboBox ||
                sender == PreventSleepCheckBox || sender == RecordingDeviceComboBox ||
                sender == MinDurationTextBox || sender == MinSongLengthTextBox ||
                sender == SilenceThresholdTextBox || sender == SilenceDurationTextBox ||
                sender == LeadingPaddingTextBox || sender == TrailingPaddingTextBox ||
                sender == RecordingGainSlider)
            {
                return ExpertSavedIndicator;
            }

            if (sender == EmailTextBox || sender == LicenseKeyTextBox)
            {
                return LicenseSavedIndicator;
            }

            return null;
        }


        private MessageBoxResult ShowStyledMessage(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            // Both message helpers forward to MessageDialog with this window as owner, so dialogs
            // are modal to and centered on the main window.
            return MessageDialog.Show(message, title, buttons, icon, this);
        }

        /// <summary>
        /// Shows the Safe Mode dialog as a modal window and returns user's choice.
        /// </summary>
        private bool ShowSafeModeDialog(string originalPath, string backupPath)
        {
            // Blocks until the dialog closes. OnSaveFailed treats a true UserAccepted as consent
            // to move the output path to the backup folder.
            var dialog = new SafeModeDialog(originalPath, backupPath);
            DialogCoordinator.ShowModal(dialog, this);
            return dialog.UserAccepted;
        }

        /// <summary>
        /// Checks if the current output folder has write permission.
        /// Returns false only if access is denied.
        /// </summary>
        private bool CheckOutputFolderPermission()
        {
            // An empty OutputPath falls back to a folder under the user's Music folder, which is
            // created if missing.
            string outputPath = _appSettings.OutputPath;
            if (string.IsNullOrEmpty(outputPath))
            {
                outputPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    "Cinch Recordings");
            }

            try
            {
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                string testFile = Path.Combine(outputPath, ".cinch_write_test");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch
            {
                LogService.Info("[UI] CheckOutputFolderPermission: Other error occurred.");
                return true;
            }
        }

        /// <summary>
        /// Handles save failures with Safe Mode fallback prompt.
        /// </summary>
        private void OnSaveFailed(object sender, SaveFailedEventArgs e)
        {
            LogService.Info("[UI] OnSaveFailed called, ErrorType=" + e.ErrorType + ", TempPath=" + e.TempFilePath);
            // The event may arrive off the UI thread, so all handling is marshaled. On the UI
            // thread it runs inline, elsewhere it is queued.
            RunOnUiThread(() =>
            {
                // If this is a failure (not fallback success), reset the converting placeholder to failed state
                if (!string.Equals(e.ErrorType, "FallbackSuccess", StringComparison.OrdinalIgnoreCase) && _convertingPlaceholder != null)
                {
                    _convertingPlaceholder.IsConvertingPlaceholder = false;
                    _convertingPlaceholder.RecognitionStatus = "Failed";
                    _convertingPlaceholder.DisplayStatus = R("AutoSaveFailed") ?? "Save failed";
                    StopConvertingPlaceholderCleanupTimer();
                    _convertingStartLocal = null;
                }

                if (e.ErrorType == "FallbackSuccess")
                {
                    LogService.Info("[UI] Showing FallbackSuccess dialog to user...");
                    // GetDirectoryName returns null for a root or null path, and the literal text
                    // is shown in the dialog instead.
                    string folderPath = Path.GetDirectoryName(e.TargetPath) ?? "selected folder";

                    // Show modal Safe Mode dialog
                    bool moveToNewLocation = ShowSafeModeDialog(folderPath, e.TempFilePath);
                    LogService.Info("[UI] User choice: " + (moveToNewLocation ? "Yes" : "No"));

                    if (moveToNewLocation)
                    {
                        // User agreed to update settings
                        LogService.Info("[UI] User agreed, updating OutputPath setting...");
                        // The new output folder is the one that holds the backup file. It is saved
                        // right away and written into the text box so the editor matches the
                        // persisted setting.
                        string backupFolder = Path.GetDirectoryName(e.TempFilePath);
                        _appSettings.OutputPath = backupFolder;
                        _settingsService.SaveSettings(_appSettings);
                        OutputLocationTextBox.Text = backupFolder;

                        ShowStyledMessage(R("MsgSafeModeSettingsUpdated"), R("DlgDone"), MessageBoxButton.OK, MessageBoxImage.Information);
                        LogService.Info("[UI] OutputPath updated to: " + backupFolder);
                    }
                    else
                    {
                        // User declined, open folder in Explorer
                        LogService.Info("[UI] User declined, opening folder in Explorer...");
                        try
                        {
                            // The "/select," argument makes Explorer open the containing folder
                            // with the backup file highlighted. The quotes keep paths with spaces
                            // intact.
                            Process.Start("explorer.exe", $"/select,\"{e.TempFilePath}\"");
                        }
                        catch (Exception ex)
                        {
                            LogService.Warning("[UI] Failed to open Explorer", ex);
                        }
                    }
                    // Returning here keeps the fallback case out of the error-dialog chain below.
                    return;
                }

                // Show error message for failures
                if (e.ErrorType == "AccessDenied")
                {
                    LogService.Error("[UI] Showing AccessDenied error dialog");
                    ShowStyledMessage(
                        R("ErrSaveWindowsPermission"),
                        R("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (e.ErrorType == "FileLocked")
                {
                    LogService.Error("[UI] Showing FileLocked error dialog");
                    ShowStyledMessage(
                        R("ErrSaveFileLocked"),
                        R("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (e.ErrorType == "InvalidPath")
                {
                    LogService.Error("[UI] Showing InvalidPath error dialog");
                    ShowStyledMessage(
                        R("ErrSaveInvalidPath"),
                        R("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (e.ErrorType == "PathTooLong")
                {
                    LogService.Error("[UI] Showing PathTooLong error dialog");
                    ShowStyledMessage(
                        R("ErrSavePathTooLong"),
                        R("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (e.ErrorType == "IOException")
                {
                    LogService.Error("[UI] Showing IOException error dialog");
                    ShowStyledMessage(
                        R("ErrSaveIOException"),
                        R("DlgError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (e.ErrorType == "DeviceLost")
                {
                    LogService.Error("[UI] Showing DeviceLost error dialog");
                    ShowStyledMessage(
                        R("ErrSaveDeviceLost"),
                        R("DlgDeviceLost"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            });
        }

        private MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return MessageDialog.Show(message, caption, button, icon, this);
        }

        private void RunOnUiThread(Action action)
        {
            // On the UI thread the action runs inline. Otherwise it is queued with BeginInvoke and
            // the call returns at once, so the caller can neither assume it has run nor catch its
            // exceptions.
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }

        private Task RunOnUiThreadAsync(Action action)
        {
            // The awaitable variant. On the UI thread, exceptions throw directly from this call.
            // From other threads they surface through the returned task once the queued action has
            // run.
            if (Dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return Dispatcher.InvokeAsync(action).Task;
        }

        private string R(string key)
        {
            try
            {
                // Only non-blank string resources count. A non-string resource, a missing key or a
                // lookup exception all fall through to the logged fallback.
                string value = Application.Current?.TryFindResource(key) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
            }

            LogMissingResourceKeyOnce(key);
            return GetReadableResourceFallback(key);
        }

        private string RF(string key, params object[] args)
        {
            try
            {
                // A mismatched format string and argument list would throw FormatException; the
                // unformatted text is returned instead. Example: a missing
                // "MsgDeletingTracksProgressFmt" falls back to "Msg Deleting Tracks Progress Fmt",
                // which has no placeholders, so the counts are simply dropped.
                return string.Format(R(key), args);
            }
            catch
            {
                return R(key);
            }
        }

        private string GetTrackPlaceholderTitle(int trackNumber)
        {
            // Track numbers below 1 are clamped, so 0 or a negative number shows as track 1.
            if (trackNumber < 1)
            {
                trackNumber = 1;
            }

            return RF("FormatTrackPlaceholder", trackNumber);
        }

        /// <summary>
        /// Static, so it is shared by every MainWindow for the life of the process and each missing
        /// key is warned about once. The ordinal comparer logs keys that differ only in case
        /// separately.
        /// </summary>
        private static readonly HashSet<string> MissingResourceKeysLogged = new(StringComparer.Ordinal);

        private void LogMissingResourceKeyOnce(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (MissingResourceKeysLogged.Add(key))
            {
                LogService.Warning("[I18N] Missing resource key: " + key);
            }
        }

        private string GetReadableResourceFallback(string key)
        {
            // The fallback language follows the Language setting: any value starting with "zh" in
            // any case picks the Chinese text, and anything else, including null settings, picks
            // English.
            bool isZh = (_appSettings?.Language ?? string.Empty).StartsWith("zh", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(key))
            {
                return isZh ? "内容暂不可用" : "Content unavailable";
            }

            // Prefix rules are checked in order (Err, Status, Dlg, Btn), each ignoring case. For
            // example, "ErrSaveFileLocked" gets the generic failure sentence.
            if (key.StartsWith("Err", StringComparison.OrdinalIgnoreCase))
            {
                return isZh ? "操作失败，请稍后重试" : "Operation failed. Please try again.";
            }

            if (key.StartsWith("Status", StringComparison.OrdinalIgnoreCase))
            {
                return isZh ? "处理中..." : "Processing...";
            }

            if (key.StartsWith("Dlg", StringComparison.OrdinalIgnoreCase))
            {
                return isZh ? "提示" : "Notice";
            }

            if (key.StartsWith("Btn", StringComparison.OrdinalIgnoreCase))
            {
                return isZh ? "确定" : "OK";
            }

            // Keys with no known prefix are split at each lowercase-then-uppercase pair.
            // "DialogConfirmTitle" becomes "Dialog Confirm Title", while "IOException" has no such
            // pair and stays unchanged.
            string spaced = Regex.Replace(key, "([a-z])([A-Z])", "$1 $2").Trim();
            if (!string.IsNullOrWhiteSpace(spaced))
            {
                return spaced;
            }

            return isZh ? "内容暂不可用" : "Content unavailable";
        }

        private void ShowLibraryOperationProgress(string message)
        {
            // The flag blocks re-entry in PerformLibraryCleanAsync and gates
            // UpdateLibraryOperationProgress. Every Show must be paired with
            // HideLibraryOperationProgress, or the import and clean buttons stay disabled.
            _libraryOperationInProgress = true;
            LibraryOperationText.Text = message;
            LibraryOperationOverlay.Visibility = Visibility.Visible;
            ImportButton.IsEnabled = false;
            CleanShortAudioButton.IsEnabled = false;
        }

        private void HideLibraryOperationProgress()
        {
            _libraryOperationInProgress = false;
            LibraryOperationOverlay.Visibility = Visibility.Collapsed;
            ImportButton.IsEnabled = true;
            CleanShortAudioButton.IsEnabled = true;
        }

        private void UpdateLibraryOperationProgress(int completed, int total)
        {
            // Ignored when no operation is running, so a late progress callback cannot rewrite the
            // text after the overlay is gone.
            if (!_libraryOperationInProgress)
            {
                return;
            }

            LibraryOperationText.Text = RF("MsgDeletingTracksProgressFmt", completed, total);
        }

        private static int DeleteTracksByIds(MusicDbContext db, IEnumerable<int> trackIds)
        {
            int deleted = 0;
            // Non-positive and duplicate ids are dropped, then each chunk of
            // LibraryDeleteBatchSize ids runs one ExecuteDelete. That issues a SQL DELETE without
            // loading or tracking entities. Example: with a batch size of 500, 1,200 ids give
            // DELETEs of 500, 500 and 200 rows.
            foreach (var batch in trackIds.Where(id => id > 0).Distinct().ToArray().Chunk(LibraryDeleteBatchSize))
            {
                deleted += db.Tracks.Where(track => batch.Contains(track.Id)).ExecuteDelete();
            }

            // This is the number of rows the database reports as deleted. It can be lower than the
            // number of ids if some rows were already gone.
            return deleted;
        }

        private void ShowTrackNotReadyPrompt()
        {
            DateTime nowUtc = DateTime.UtcNow;
            // DateTime.MinValue marks "never shown". After that, a prompt within
            // TrackNotReadyPromptCooldownMs of the last one is dropped silently. UTC keeps local
            // clock changes from affecting the cooldown.
            if (_lastTrackNotReadyPromptUtc != DateTime.MinValue)
            {
                double elapsedMs = (nowUtc - _lastTrackNotReadyPromptUtc).TotalMilliseconds;
                if (elapsedMs < TrackNotReadyPromptCooldownMs)
                {
                    return;
                }
            }

            _lastTrackNotReadyPromptUtc = nowUtc;
            ShowStyledMessage(R("MsgTrackNotReadyTryLater"), R("DlgInfo"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private bool IsTrackNotReady(PrivoTra.ViewModels.RecordedTrackViewModel t)
        {
            // A null track counts as not ready, as does one still recording or one whose
            // recognition status starts with "Pending" in any case.
            if (t == null)
            {
                return true;
            }

            if (t.IsRecording)
            {
                return true;
            }

            var status = t.RecognitionStatus ?? string.Empty;
            return status.StartsWith("Pending", StringComparison.OrdinalIgnoreCase);
        }

        private bool TryBlockContextActionIfTrackNotReady(PrivoTra.ViewModels.RecordedTrackViewModel t)
        {
            // A true result tells the caller to abort. A null track aborts without a prompt; a
            // not-ready one shows the throttled prompt.
            if (t == null)
            {
                return true;
            }

            if (IsTrackNotReady(t))
            {
                ShowTrackNotReadyPrompt();
                return true;
            }

            return false;
        }

        private bool TryBlockContextActionIfTracksNotReady(IEnumerable<PrivoTra.ViewModels.RecordedTrackViewModel> tracks)
        {
            // A null collection blocks silently, null items are skipped and an empty collection
            // allows the action. The first not-ready track shows one prompt and stops the scan.
            if (tracks == null)
            {
                return true;
            }

            foreach (var t in tracks)
            {
                if (t != null && IsTrackNotReady(t))
                {
                    ShowTrackNotReadyPrompt();
                    return true;
                }
            }

            return false;
        }

        private void FocusTrackInLibraryGrid(RecordedTrackViewModel track)
        {
            if (track == null)
            {
                return;
            }

            // Marshaled so callers on worker threads can focus a track.
            RunOnUiThread(() =>
            {
                LibraryGrid.SelectedItem = track;
                LibraryGrid.ScrollIntoView(track);
                LibraryGrid.Focus();
            });
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce search to avoid freezing on every keystroke
            _searchDebounceTimer?.Stop();
            // The text is trimmed and captured now, so the filter uses what was typed when this
            // keystroke fired.
            var searchTextSnapshot = SearchBox.Text.Trim();
            // Each keystroke stops the previous timer and starts a new one. Only the newest
            // timer's tick applies a filter, so typing "abc" quickly filters once,
            // SearchDebounceMs after the "c".
            _searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(SearchDebounceMs)
            };
            var timer = _searchDebounceTimer;
            timer.Tick += (s, args) =>
            {
                // A tick from a replaced timer is stopped and ignored instead of applying an
                // out-of-date search.
                if (!ReferenceEquals(s, _searchDebounceTimer))
                {
                    if (s is DispatcherTimer staleTimer)
                    {
                        try { staleTimer.Stop(); }
                        catch (Exception) { }
                    }
                    return;
                }

                timer.Stop();
                RunOnUiThread(() =>
                {
                    if (LibraryGrid.ItemsSource is ListCollectionView view)
                    {
                        // Blank text clears the filter so every row shows again.
                        if (string.IsNullOrEmpty(searchTextSnapshot))
                            view.Filter = null;
                        else
                        {
                            // Matching is a case-insensitive substring test across display title,
                            // title, artist and album. Recording rows always pass, so a live
                            // recording stays visible during a search. Items of other types are
                            // hidden.
                            view.Filter = obj =>
                            {
                                if (obj is RecordedTrackViewModel t)
                                {
                                    if (t.IsRecording)
                                        return true;
                                    return t.DisplayTitle.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase) ||
                                           t.Title.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase) ||
                                           t.Artist.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase) ||
                                           t.Album.Contains(searchTextSnapshot, StringComparison.OrdinalIgnoreCase);
                                }
                                return false;
                            };
                        }
                        view.Refresh();
                        // The count text is updated after Refresh so it reflects the newly
                        // filtered view.
                        UpdateLibraryCountText();
                    }
                    else
                    {
                        // Without a ListCollectionView the filter cannot be applied in place, so
                        // the search text is handed to a full library refresh.
                        RequestLibraryRefresh(
                            LibraryRefreshReason.SearchFallback,
                            searchTextSnapshot: searchTextSnapshot);
                    }
                });
            };
            timer.Start();
        }

        // Helper method for cleaning library
        private async Task PerformLibraryCleanAsync(Func<RecordedTrack, bool> predicate, string confirmMessage, CleanMode mode)
        {
            // Re-entry is refused while another library operation is showing its overlay.
            // Declining the confirmation returns before any state changes.
            if (_libraryOperationInProgress)
            {
                return;
            }

            if (ShowStyledMessage(confirmMessage, R("DialogConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                int cleanedCount = 0;
                List<int?> removedRecordingSequences = new();
                List<int> removedTrackIds = new();

                ShowLibraryOperationProgress(R("MsgPreparingDelete"));

                // The overlay is shown before waiting on the shared gate, so the buttons are
                // already disabled while another library change finishes. The gate covers only the
                // database work and is released in finally even if the query throws.
                await LibraryMutationCoordinator.Gate.WaitAsync();
                try
                {
                    await Task.Run(() =>
                    {
                        using (var db = new MusicDbContext())
                        {
                        // predicate is a Func, not an expression, so Where binds to Enumerable:
                        // every track row is loaded and tested in memory, and only the delete runs
                        // in SQL.
                        var tracksToDelete = db.Tracks.Where(predicate).Select(track => new
                        {
                            track.Id,
                            track.RecordingSequence,
                            IsValidRecordingSequence = track.RecordingSequence.HasValue
                                && track.RecordingSequence.Value >= 1
                                && track.RecordingSequence.Value <= AudioLibraryStore.MaxRecordingSequence
                        }).ToList();
                        // The user-facing count is the number of matched rows, not the number the
                        // database reports as deleted.
                        cleanedCount = tracksToDelete.Count;

                        // Every sequence, including nulls and out-of-range values, goes to
                        // reconciliation. removedTrackIds keeps only rows whose sequence is
                        // missing or outside 1..MaxRecordingSequence. Example: sequences 3, null
                        // and 0 give reconciliation [3, null, 0] and an id list with the two rows
                        // holding null and 0.
                        removedRecordingSequences = tracksToDelete
                            .Select(track => track.RecordingSequence)
                            .ToList();
                        removedTrackIds = tracksToDelete
                            .Where(track => !track.IsValidRecordingSequence)
                            .Select(track => track.Id)
                            .ToList();

                        if (cleanedCount > 0)
                        {
                            int deletedCount = DeleteTracksByIds(db, tracksToDelete.Select(track => track.Id));

                            if (deletedCount > 0)
                            {
                                // This runs on the worker thread, so the progress text is
                                // marshaled to the UI.
                                RunOnUiThread(() =>
                                {
                                    LibraryOperationText.Text = RF("MsgDeletingTracksProgressFmt", deletedCount, cleanedCount);
                                });
                            }
                        }
                        }
                    });
                }
                finally
                {
                    LibraryMutationCoordinator.Gate.Release();
                }

                if (cleanedCount > 0)
                {
                    // Sequence reconciliation and counter adjustment run after the gate is
                    // released, and only when at least one row matched.
                    _recordingService.ReconcileRecordingSequencesAfterLibraryRemoval(removedRecordingSequences);
                    AdjustSessionCountersAfterLibraryRemoval(removedTrackIds);
                    (string singleKey, string pluralKey) = mode switch
                    {
                        CleanMode.ShortAudio => ("MsgCleanedOne", "MsgCleanedFmt"),
                        CleanMode.AllTracks => ("MsgDeletedAllOne", "MsgDeletedAllFmt"),
                        _ => ("MsgCleanedOne", "MsgCleanedFmt")
                    };
                    // Exactly one match uses the singular key; any other count is formatted into
                    // the plural key. An unknown mode falls back to the short-audio keys.
                    string message = cleanedCount == 1
                        ? R(singleKey)
                        : RF(pluralKey, cleanedCount);
                    // The refresh is awaited first, so the grid already reflects the deletion when
                    // the success dialog appears.
                    await RequestLibraryRefreshAsync(
                        LibraryRefreshReason.UserAction);
                    ShowStyledMessage(
                        message,
                        R("DlgSuccess"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    ShowStyledMessage(R("MsgNoFilesFoundForClean"), R("DlgInfo"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in reconciliation or refresh, is logged and shown
                // with the exception message. The finally block always hides the overlay and
                // re-enables the buttons.
                LogService.Error("Failed to clean library", ex);
                ShowStyledMessage(RF("ErrCleanFilesFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                HideLibraryOperationProgress();
            }
        }
    }
}
