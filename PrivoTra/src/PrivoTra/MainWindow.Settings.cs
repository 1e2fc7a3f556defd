/*
 * Drives the main window's settings panel: language switching, manual save, restoring recommended
 * defaults, and editing two recording profiles (traditional and SMTC) through one shared set of
 * segmentation inputs. A manual save first sanitizes the output path, then copies the editor
 * controls into the shared _appSettings object, persists it through _settingsService and hands it
 * to _recordingService. The segmentation text boxes show only one profile at a time, chosen by
 * _editingSmtcProfileForUi, so switching profiles commits the boxes to the old profile before
 * loading the new one. Code that sets controls itself raises _isInitializing so change handlers
 * return early, and resets it in finally blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using PrivoTra.Controls;
using PrivoTra.Services;

namespace PrivoTra;

public partial class MainWindow
{
    // ─── Language selection ───
    internal void LanguageSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while controls are being filled by code and before auto-save is active, so
        // loading settings into the combo box does not trigger a language switch and save.
        if (_isInitializing) return;
        if (!_autoSaveActive) return;

        if (LanguageSelectionComboBox.SelectedItem is not ComboBoxItem item) return;

        // An item without a Tag is treated the same as the follow-system entry; the sentinel
        // string is compared ordinally below.
        var selectedValue = item.Tag?.ToString() ?? "__FOLLOW_SYSTEM__";

        // Mark dirty and cancel pending auto-save
        MarkSettingsDirty();
        // The change is saved immediately further down, so a pending auto-save would only save
        // again; the dirty flag is cleared again once the save completes.
        CancelPendingAutoSave();

        // Follow-system lets AppLanguageService resolve the language from the system culture,
        // otherwise the tag is applied as a manual choice; ResolvedLanguage drives the app switch
        // and menu checkmarks, the other result fields are only logged.
        var result = string.Equals(selectedValue, "__FOLLOW_SYSTEM__", StringComparison.Ordinal)
            ? AppLanguageService.ApplyFollowSystemSelection(_appSettings)
            : AppLanguageService.ApplyManualSelection(_appSettings, selectedValue);

        (Application.Current as App)?.SwitchLanguage(result.ResolvedLanguage);
        // Runs after the application has switched language, so the refreshed settings and UI text
        // use the resolved language before the settings are written.
        RefreshLanguageDependentSettings();
        _settingsService.SaveSettings(_appSettings);
        UpdateLanguageMenuCheckmarks(result.ResolvedLanguage);
        RefreshUILanguage();
        RefreshLanguageSelectionUi();
        ResetSettingsDirty();
        // Tells ShowHeaderSaveIndicators which section's saved indicator to display.
        _lastChangedSectionIndicator = LanguageSavedIndicator;
        ShowHeaderSaveIndicators();

        LogService.Info(
            $"[I18N] Language selection changed. SystemCulture={result.SystemCulture}, ResolvedLanguage={result.ResolvedLanguage}, " +
            $"LanguageMode={result.LanguageMode}, SelectedLanguage={result.SelectedLanguage ?? "null"}, FallbackReason={result.FallbackReason ?? "None"}");
    }

    // ─── Save settings ───
    internal void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Stop any pending auto-save when user manually saves
        if (_autoSaveTimer?.IsEnabled == true)
        {
            // Clearing both the timer and the pending flag keeps the auto-save from firing later
            // and writing the same settings a second time.
            _autoSaveTimer.Stop();
            _hasPendingAutoSave = false;
            LogService.Info("[AutoSave] Manual save triggered, cancelling auto-save");
        }

        // Validate and sanitize output path
        string outputPath = OutputLocationTextBox.Text;

        // SanitizeOutputPath returns null together with a message on failure; in that case nothing
        // further is applied or saved.
        string cleanedPath = SanitizeOutputPath(outputPath, out string errorMsg);
        if (!string.IsNullOrEmpty(errorMsg) || cleanedPath == null)
        {
            LogService.Error("Invalid Output Path: " + (errorMsg ?? "Unknown error"));
            ShowStyledMessage(errorMsg ?? R("ErrOutputPathValidationFailed"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Update UI if path was normalized
        if (cleanedPath != outputPath)
        {
            // Writes the normalized path back so the box shows exactly what gets stored, e.g.
            // "C:/Music/ " is shown as "C:\Music".
            OutputLocationTextBox.Text = cleanedPath;
            LogService.Info($"[Settings] Output path auto-corrected: '{outputPath}' → '{cleanedPath}'");
        }

        // Passing true turns on the detailed log lines; a false result means a segmentation input
        // failed validation, and its message is shown before returning without saving.
        if (!TryApplySettingsEditorToAppSettings(cleanedPath, true, out var applyError))
        {
            ShowStyledMessage(applyError, R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // TrySaveSettings reports failure through its out message; resource lookups fall back to
        // English text when they return null.
        if (!_settingsService.TrySaveSettings(_appSettings, out var failureMessage))
        {
            var settingSaveFailedFmt = R("ErrSettingsSaveFailed") ?? "Failed to save settings: {0}";
            var dlgError = R("DlgError") ?? "Error";
            ShowStyledMessage(string.Format(settingSaveFailedFmt, failureMessage ?? R("ErrUnknown")),
                dlgError, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The snapshot is logged only after the settings were actually persisted.
        LogProfileSaveSnapshot("ManualSave");

        // The recording service receives the new settings so the next recording uses them; the
        // source selection UI is refreshed to match.
        _recordingService.UpdateSettings(_appSettings);
        UpdateRecordSourceSelection();

        // Reset dirty state after manual save
        ResetSettingsDirty();

        // ShowSaveSuccessAnimation is async void and not awaited, so this method continues while
        // the checkmark fades in and out.
        ShowSaveSuccessAnimation();

        // Persist indicator for the tab actually edited before saving (tab may switch right after).
        _lastChangedSectionIndicator = ResolveIndicatorForSender(sender) ?? ExpertSavedIndicator;
        ShowHeaderSaveIndicators();
    }

    private bool TryApplySettingsEditorToAppSettings(string outputPath, bool logDetailedChanges, out string errorMessage)
    {
        // Copies editor values into _appSettings field by field; the only failing case is invalid
        // segmentation input, which is checked after the plain fields are already set.
        errorMessage = string.Empty;

        _appSettings.OutputPath = outputPath;
                // The format is stored first because the bitrate is taken only for formats that
                // support one; otherwise the previous Bitrate stays.
                _appSettings.OutputFormat = GetSelectedOutputFormat();

                if (AudioFormatCatalog.SupportsBitrate(_appSettings.OutputFormat) &&
                    BitrateComboBox.SelectedItem is ComboBoxItem bitrateItem &&
                    int.TryParse(bitrateItem.Tag.ToString(), out int bitrate))
                {
                    _appSettings.Bitrate = bitrate;
                }

                // The compression level is clamped to 0–8, e.g. a tag of "12" is stored as 8.
                if (FlacCompressionComboBox.SelectedItem is ComboBoxItem flacCompressionItem &&
                    int.TryParse(flacCompressionItem.Tag?.ToString(), out int flacCompressionLevel))
                {
                    _appSettings.FlacCompressionLevel = Math.Clamp(flacCompressionLevel, 0, 8);
                }

                // When SelectedValue is not a string the device id becomes empty; an empty id is
                // logged as "Auto".
                if (RecordingDeviceComboBox.SelectedValue is string selectedDeviceId)
                {
                    _appSettings.SelectedAudioDeviceId = selectedDeviceId;
                    if (logDetailedChanges)
                        LogService.Info("[Settings] Recording device set to: " + (string.IsNullOrEmpty(selectedDeviceId) ? "Auto" : selectedDeviceId));
                }
                else
                {
                    _appSettings.SelectedAudioDeviceId = string.Empty;
                }

                ReadApplicationSourceSettings();

                // A checkbox whose IsChecked is null leaves the matching setting unchanged.
                if (SaveWavCheckBox.IsChecked.HasValue) _appSettings.SaveLosslessWav = SaveWavCheckBox.IsChecked.Value;
                if (OrganizeWavCheckBox.IsChecked.HasValue) _appSettings.OrganizeWavInSubfolder = OrganizeWavCheckBox.IsChecked.Value;
                if (OrganizeFilesCheckBox.IsChecked.HasValue) _appSettings.OrganizeByArtistAlbum = OrganizeFilesCheckBox.IsChecked.Value;
                if (OrganizeByDateCheckBox.IsChecked.HasValue) _appSettings.OrganizeByDate = OrganizeByDateCheckBox.IsChecked.Value;
                if (ContinueTrackNumberingCheckBox.IsChecked.HasValue) _appSettings.ContinueTrackNumberingFromPreviousTrack = ContinueTrackNumberingCheckBox.IsChecked.Value;
                if (AutoMergeSplitFragmentsCheckBox.IsChecked.HasValue) _appSettings.AutoMergeSplitFragments = AutoMergeSplitFragmentsCheckBox.IsChecked.Value;
                // These two read null differently: an indeterminate recognition box counts as
                // unchecked and disables recognition, while splitting stays enabled unless its box
                // is explicitly false.
                _appSettings.DisableAutomaticSongRecognition = !(AutoRecognizeSongsCheckBox.IsChecked ?? false);
                _appSettings.EnableAutomaticSongSplitting = !(EnableAutomaticSongSplittingCheckBox.IsChecked == false);

                if (NormalizeLoudnessCheckBox.IsChecked.HasValue)
                    _appSettings.EnableLoudnessNormalization = NormalizeLoudnessCheckBox.IsChecked.Value;

                // SMTC is stored as true only when the OS supports it, so a checked box on an
                // unsupported OS saves false.
                if (EnableSmtcCheckBox.IsChecked.HasValue)
                    _appSettings.EnableSmtc = SmtcCapability.IsSupportedByCurrentOs() && EnableSmtcCheckBox.IsChecked.Value;

                if (PreventSleepCheckBox.IsChecked.HasValue)
                {
                    _appSettings.PreventSleepWhileRecording = PreventSleepCheckBox.IsChecked.Value;
                }

                // Ensure both profiles exist before editing
                _appSettings.TraditionalProfile ??= new Core.Models.RecordingProfile();
                _appSettings.SmtcProfile ??= new Core.Models.RecordingProfile();

                // Validation failure returns the localized message to the caller and leaves the
                // profiles untouched.
                if (!TryReadProfileFromInputs(out var editedProfile, out var profileValidationError))
                {
                    errorMessage = profileValidationError;
                    return false;
                }

                // On an unsupported OS the editor falls back to the traditional profile, so edits
                // never land in the SMTC profile there.
                if (!SmtcCapability.IsSupportedByCurrentOs() && _editingSmtcProfileForUi)
                {
                    _editingSmtcProfileForUi = false;
                }

                // Edits go into the profile shown in the editor, which can differ from the active
                // mode; all seven fields, including padding and gain, are copied.
                var targetProfile = GetProfileForUi(_editingSmtcProfileForUi);
                targetProfile.DiscardShortSeconds = editedProfile.DiscardShortSeconds;
                targetProfile.MinSongDurationSeconds = editedProfile.MinSongDurationSeconds;
                targetProfile.SilenceThreshold = editedProfile.SilenceThreshold;
                targetProfile.SilenceDurationMs = editedProfile.SilenceDurationMs;
                targetProfile.LeadingPaddingMs = editedProfile.LeadingPaddingMs;
                targetProfile.TrailingPaddingMs = editedProfile.TrailingPaddingMs;
                targetProfile.RecordingGainDb = editedProfile.RecordingGainDb;
                _appSettings.LastEditedSmtcProfileInUi = _editingSmtcProfileForUi;

                // The flat top-level fields mirror the active profile, not the edited one: with
                // EnableSmtc true while editing the traditional profile, the traditional profile
                // gets the edits but these four fields take the SMTC values. Padding and gain are
                // not mirrored.
                var activeProfile = GetProfileForUi(_appSettings.EnableSmtc);
                _appSettings.DiscardShortSeconds = activeProfile.DiscardShortSeconds;
                _appSettings.MinSongDurationSeconds = activeProfile.MinSongDurationSeconds;
                _appSettings.SilenceThreshold = activeProfile.SilenceThreshold;
                _appSettings.SilenceDurationMs = activeProfile.SilenceDurationMs;

                // Clear the SMTC source filter and cover override so old settings.json values do not linger after Save.
                _appSettings.SmtcSourceFilter = string.Empty;
                _appSettings.CoverOverride = Core.Models.CoverGlobalOverride.None;

                // Save filename patterns — ComboBox Text returns the editable text
                string filenamePattern = (FilenamePatternComboBox.Text ?? string.Empty).Trim();
                // An empty or blank pattern is replaced by the default and written back to the
                // combo box so the UI shows what is saved.
                if (string.IsNullOrEmpty(filenamePattern))
                {
                    filenamePattern = "%Artist% - %Title%";
                    FilenamePatternComboBox.Text = filenamePattern;
                }
                _appSettings.FilenamePattern = filenamePattern;

                string unidentifiedPattern = (UnidentifiedFilenamePatternComboBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(unidentifiedPattern))
                {
                    // Same fallback for recordings without identified metadata.
                    unidentifiedPattern = "Recording%RecordingNumber%";
                    UnidentifiedFilenamePatternComboBox.Text = unidentifiedPattern;
                }
                _appSettings.UnidentifiedFilenamePattern = unidentifiedPattern;

                if (logDetailedChanges)
                    LogService.Info($"[Settings] FilenamePattern saved: '{filenamePattern}', UnidentifiedFilenamePattern='{unidentifiedPattern}'");

        // Reaching here means every field, both profiles and the filename patterns have been
        // applied.
        return true;
    }

    // ─── Path sanitization ───
    /// <summary>
    /// Cleans and validates user-entered output path. Auto-normalizes path separators,
    /// creates directory if needed, and tests write permissions.
    /// </summary>
    private string? SanitizeOutputPath(string path, out string? errorMsg)
    {
        // Steps run in order: empty check, trim, full-path resolution, directory creation, write
        // test; the first failure returns null with a localized message, success returns the
        // absolute path.
        errorMsg = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            errorMsg = R("ErrOutputPathEmpty");
            return null;
        }

        // Trim whitespace and trailing slashes
        path = path.Trim().TrimEnd('\\', '/', ' ');

        // Normalize: Convert forward slashes to backslashes on Windows
        try
        {
            // GetFullPath resolves a relative entry against the current working directory and
            // throws on malformed paths, which is reported as invalid.
            path = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            errorMsg = RF("ErrOutputPathInvalidFmt", ex.Message);
            return null;
        }

        // Validate: Directory exists or can be created
        try
        {
            // CreateDirectory also creates missing parent folders; access denial is caught
            // separately so its message names the path, other failures carry the exception text.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                LogService.Info($"[Settings] Output directory created: {path}");
            }
        }
        catch (UnauthorizedAccessException)
        {
            errorMsg = RF("ErrOutputPathUnauthorizedFmt", path);
            return null;
        }
        catch (Exception ex)
        {
            errorMsg = RF("ErrOutputPathCreateFailedFmt", ex.Message);
            return null;
        }

        // Test write permissions with a temporary file
        try
        {
            // A GUID in the name keeps the probe from colliding with existing files; an exception
            // from either the write or the delete rejects the path.
            string testFile = Path.Combine(path, $".cinch_test_{Guid.NewGuid()}.tmp");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
        }
        catch (Exception ex)
        {
            errorMsg = RF("ErrOutputPathNoWritePermissionFmt", ex.Message);
            return null;
        }

        return path;
    }

    private async void ShowSaveSuccessAnimation()
    {
        // Being async void, any exception must be caught here; the checkmark shows for about 2.5
        // seconds after a 200 ms fade-in.
        try
        {
            // Show and fade in checkmark
            SaveCheckMark.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            SaveCheckMark.BeginAnimation(OpacityProperty, fadeIn);

            // Wait, then fade out
            await Task.Delay(2500);

            // Starting From at 1 replaces the held fade-in animation on the same property.
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            SaveCheckMark.BeginAnimation(OpacityProperty, fadeOut);

            // Waits the same 300 ms as the fade so the checkmark collapses only after it is fully
            // transparent.
            await Task.Delay(300);
            SaveCheckMark.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            LogService.Error("Save animation error", ex);
            // Hide checkmark on error
            SaveCheckMark.Visibility = Visibility.Collapsed;
        }
    }

    // ─── Expert mode: advanced settings ───

    internal async void RestoreAdvancedDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets expert settings and both profiles to recommended values after confirmation; SMTC
        // mode is re-enabled only where the OS supports it.
        if (_appSettings == null) return;

        var confirmRestore = ShowStyledMessage(
            R("MsgRestoreDefaultsConfirm"),
            R("BtnRestoreDefaults"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmRestore != MessageBoxResult.Yes)
        {
            return;
        }

        // Show "Auto-Saving..." state
        ShowAutoSavingState();
        
        // Start time for keeping the "Auto-Saving" state visible at least three seconds.
        var startTime = DateTime.Now;

        // Reset backend settings to recommended defaults for both profiles.
        _appSettings.EnableSmtc = SmtcCapability.IsSupportedByCurrentOs();
        _appSettings.SmtcSourceFilter = "";
        _appSettings.PreventSleepWhileRecording = false;
        _appSettings.DisableAutomaticSongRecognition = false;
        _appSettings.EnableAutomaticSongSplitting = true;
        _appSettings.SelectedAudioDeviceId = string.Empty;
        _appSettings.RecordSelectedApplication = false;
        // Re-reads the application source list after turning off per-application recording.
        InitializeApplicationSources();
        _appSettings.CoverOverride = Core.Models.CoverGlobalOverride.None;
        _appSettings.EnableLoudnessNormalization = false;

        // Both profiles are replaced with fresh defaults from AppSettings, so every segmentation
        // value of both modes is reset, not only the one in the editor.
        _appSettings.TraditionalProfile = CreateRecommendedTraditionalProfile();
        _appSettings.SmtcProfile = CreateRecommendedSmtcProfile();

        // Update UI without triggering events
        _isInitializing = true;
        try
        {
            // Controls are set while _isInitializing is true so their change handlers return
            // early; the finally block clears it even if an update throws.
            EnableSmtcCheckBox.IsChecked = _appSettings.EnableSmtc;
            AutoRecognizeSongsCheckBox.IsChecked = !_appSettings.DisableAutomaticSongRecognition;
            EnableAutomaticSongSplittingCheckBox.IsChecked = _appSettings.EnableAutomaticSongSplitting;
            PreventSleepCheckBox.IsChecked = _appSettings.PreventSleepWhileRecording;
            NormalizeLoudnessCheckBox.IsChecked = _appSettings.EnableLoudnessNormalization;

            // After reset the editor shows the SMTC profile when SMTC mode is on, otherwise the
            // traditional one.
            _editingSmtcProfileForUi = _appSettings.EnableSmtc;
            _appSettings.LastEditedSmtcProfileInUi = _editingSmtcProfileForUi;
            if (_editingSmtcProfileForUi)
            {
                EditSmtcProfileRadioButton.IsChecked = true;
                EditTraditionalProfileRadioButton.IsChecked = false;
            }
            else
            {
                EditSmtcProfileRadioButton.IsChecked = false;
                EditTraditionalProfileRadioButton.IsChecked = true;
            }

            // Select "All Sources"
            foreach (object entry in SmtcSourceComboBox.Items)
            {
                // The filter is now empty, so this selects the item whose Tag is empty; if none
                // matches, the first item is selected below.
                if (entry is ComboBoxItem item && item.Tag?.ToString() == _appSettings.SmtcSourceFilter)
                {
                    item.IsSelected = true;
                    break;
                }
            }
            if (SmtcSourceComboBox.SelectedItem == null && SmtcSourceComboBox.Items.Count > 0)
                SmtcSourceComboBox.SelectedIndex = 0;

            // On an unsupported OS this forces SMTC off and loads the traditional profile into the
            // editor.
            ApplySmtcCapabilityToSettingsUi();
            // An empty device id may match no item; index 0 is then selected.
            RecordingDeviceComboBox.SelectedValue = _appSettings.SelectedAudioDeviceId;
            if (RecordingDeviceComboBox.SelectedIndex == -1)
                RecordingDeviceComboBox.SelectedIndex = 0;
            
            LoadSegmentationUiFromProfile(GetProfileForUi(_editingSmtcProfileForUi));
        }
        finally
        {
            _isInitializing = false;
        }

        // Save settings silently (no confirmation dialog)
        _settingsService.SaveSettings(_appSettings);
        // Written without a dialog; the recording service is updated only when it exists.
        _recordingService?.UpdateSettings(_appSettings);

        // Ensure minimum 3 seconds display
        var elapsed = DateTime.Now - startTime;
        // E.g. if saving took 0.4 s, the method waits a further 2.6 s before showing the saved
        // state.
        var minimumDisplayTime = TimeSpan.FromSeconds(3);
        
        if (elapsed < minimumDisplayTime)
        {
            await Task.Delay(minimumDisplayTime - elapsed);
        }

        // Show success message
        ShowSavedState();
        _lastChangedSectionIndicator = ExpertSavedIndicator;
        ShowHeaderSaveIndicators();
        LogService.Info("[Settings] Restored recommended defaults for Expert Mode + both SMTC and Traditional profiles");
    }

    /// <summary>
    /// Thin wrapper over the AppSettings defaults, used by the restore action.
    /// </summary>
    private static Core.Models.RecordingProfile CreateRecommendedTraditionalProfile()
    {
        return AppSettings.CreateDefaultTraditionalProfile();
    }

    /// <summary>
    /// Same wrapper for the SMTC profile defaults.
    /// </summary>
    private static Core.Models.RecordingProfile CreateRecommendedSmtcProfile()
    {
        return AppSettings.CreateDefaultSmtcProfile();
    }

    private bool TryReadProfileFromInputs(out Core.Models.RecordingProfile profile, out string errorMessage)
    {
        // Checks each box in order and stops at the first invalid one; range errors are formatted
        // with their bounds. The out profile is filled only after every check passes.
        profile = new Core.Models.RecordingProfile();
        errorMessage = string.Empty;

        const int minShortFragmentSecondsLower = 0;
        const int minShortFragmentSecondsUpper = 300;
        const int minSongDurationSecondsLower = 0;
        const int minSongDurationSecondsUpper = 3600;
        // The threshold is entered as a percent from 0.01 to 100 and stored as a fraction, e.g.
        // "2.5" becomes 0.025.
        const double silenceThresholdPercentLower = 0.01;
        const double silenceThresholdPercentUpper = 100.0;
        const int silenceDurationMsLower = 1;
        const int silenceDurationMsUpper = 60000;
        const int paddingMsLower = 0;
        const int paddingMsUpper = 5000;

        if (!int.TryParse(MinDurationTextBox.Text, out int discardShortSeconds))
        {
            errorMessage = R("ErrInvalidDiscardShort");
            return false;
        }

        if (discardShortSeconds < minShortFragmentSecondsLower || discardShortSeconds > minShortFragmentSecondsUpper)
        {
            errorMessage = RF("ErrRangeDiscardShortFmt", minShortFragmentSecondsLower, minShortFragmentSecondsUpper);
            return false;
        }

        if (!int.TryParse(MinSongLengthTextBox.Text, out int minSongDurationSeconds))
        {
            errorMessage = R("ErrInvalidMinSongLen");
            return false;
        }

        if (minSongDurationSeconds < minSongDurationSecondsLower || minSongDurationSeconds > minSongDurationSecondsUpper)
        {
            errorMessage = RF("ErrRangeMinSongLenFmt", minSongDurationSecondsLower, minSongDurationSecondsUpper);
            return false;
        }

        if (!TryParseDoubleFlexible(SilenceThresholdTextBox.Text, out double silenceThresholdPercent))
        {
            errorMessage = R("ErrInvalidSilenceThreshold");
            return false;
        }

        if (silenceThresholdPercent < silenceThresholdPercentLower || silenceThresholdPercent > silenceThresholdPercentUpper)
        {
            errorMessage = RF("ErrRangeSilenceThresholdFmt", silenceThresholdPercentLower, silenceThresholdPercentUpper);
            return false;
        }

        if (!int.TryParse(SilenceDurationTextBox.Text, out int silenceDurationMs))
        {
            errorMessage = R("ErrInvalidSilenceDuration");
            return false;
        }

        if (silenceDurationMs < silenceDurationMsLower || silenceDurationMs > silenceDurationMsUpper)
        {
            errorMessage = RF("ErrRangeSilenceDurationFmt", silenceDurationMsLower, silenceDurationMsUpper);
            return false;
        }

        if (!int.TryParse(LeadingPaddingTextBox.Text, out int leadingPaddingMs))
        {
            errorMessage = R("ErrInvalidLeadingPadding");
            return false;
        }

        if (leadingPaddingMs < paddingMsLower || leadingPaddingMs > paddingMsUpper)
        {
            errorMessage = RF("ErrRangeLeadingPaddingFmt", paddingMsLower, paddingMsUpper);
            return false;
        }

        if (!int.TryParse(TrailingPaddingTextBox.Text, out int trailingPaddingMs))
        {
            errorMessage = R("ErrInvalidTrailingPadding");
            return false;
        }

        if (trailingPaddingMs < paddingMsLower || trailingPaddingMs > paddingMsUpper)
        {
            errorMessage = RF("ErrRangeTrailingPaddingFmt", paddingMsLower, paddingMsUpper);
            return false;
        }

        profile.DiscardShortSeconds = discardShortSeconds;
        profile.MinSongDurationSeconds = minSongDurationSeconds;
        profile.SilenceThreshold = silenceThresholdPercent / 100.0;
        profile.SilenceDurationMs = silenceDurationMs;
        profile.LeadingPaddingMs = leadingPaddingMs;
        profile.TrailingPaddingMs = trailingPaddingMs;
        // Gain comes from the slider without a range check; with no slider it is 0.0.
        profile.RecordingGainDb = RecordingGainSlider?.Value ?? 0.0;

        return true;
    }

    private static bool TryParseDoubleFlexible(string value, out double result)
    {
        // Tries the current culture first, then invariant: under a comma-decimal culture "0.5"
        // fails the first parse (the dot is not allowed by Float) and succeeds as 0.5 with the
        // invariant one.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
        {
            return true;
        }

        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private Core.Models.RecordingProfile GetProfileForUi(bool enableSmtc)
    {
        // Without settings a detached empty profile is returned, so changes to it are not kept.
        if (_appSettings == null)
        {
            return new Core.Models.RecordingProfile();
        }

        // Missing profiles are created and stored on demand, so callers always receive a profile
        // held by _appSettings.
        if (enableSmtc)
        {
            _appSettings.SmtcProfile ??= new Core.Models.RecordingProfile();
            return _appSettings.SmtcProfile;
        }

        _appSettings.TraditionalProfile ??= new Core.Models.RecordingProfile();
        return _appSettings.TraditionalProfile;
    }

    private void ApplySmtcCapabilityToSettingsUi()
    {
        // The source filter box stays disabled in both cases; unsupported SMTC controls are dimmed
        // to 0.55 opacity and the explanation text is shown.
        bool supported = SmtcCapability.IsSupportedByCurrentOs();
        EnableSmtcCheckBox.IsEnabled = supported;
        SmtcSourceComboBox.IsEnabled = false;
        EditSmtcProfileRadioButton.IsEnabled = supported;

        SmtcModePanel.Opacity = supported ? 1 : 0.55;
        EditSmtcProfileRadioButton.Opacity = supported ? 1 : 0.55;
        SmtcUnavailableTextBlock.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;

        if (supported)
        {
            return;
        }

        // On an unsupported OS SMTC mode is forced off and the editor switches to the traditional
        // profile.
        _appSettings.EnableSmtc = false;
        _editingSmtcProfileForUi = false;
        _appSettings.LastEditedSmtcProfileInUi = false;
        // The previous flag value is restored instead of cleared because callers such as
        // SelectProfileEditorForActiveMode may already have set it.
        bool wasInitializing = _isInitializing;
        _isInitializing = true;
        try
        {
            EnableSmtcCheckBox.IsChecked = false;
            EditSmtcProfileRadioButton.IsChecked = false;
            EditTraditionalProfileRadioButton.IsChecked = true;
            LoadSegmentationUiFromProfile(GetProfileForUi(false));
        }
        finally
        {
            _isInitializing = wasInitializing;
        }
    }

    private void SelectProfileEditorForActiveMode()
    {
        // The SMTC profile is shown only when the mode is enabled and the OS supports it; the
        // capability check runs last so it can still override the selection.
        bool useSmtcProfile = _appSettings.EnableSmtc && SmtcCapability.IsSupportedByCurrentOs();
        _editingSmtcProfileForUi = useSmtcProfile;
        _appSettings.LastEditedSmtcProfileInUi = useSmtcProfile;
        _isInitializing = true;
        try
        {
            EditSmtcProfileRadioButton.IsChecked = useSmtcProfile;
            EditTraditionalProfileRadioButton.IsChecked = !useSmtcProfile;
            LoadSegmentationUiFromProfile(GetProfileForUi(useSmtcProfile));
            ApplySmtcCapabilityToSettingsUi();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    internal void SegmentationEditProfile_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires for the radio button that became selected; updates made by code are
        // ignored.
        if (_isInitializing)
        {
            return;
        }

        bool selectedSmtc = EditSmtcProfileRadioButton.IsChecked == true;
        // Selecting SMTC on an unsupported OS is reverted to the traditional profile instead of
        // switching.
        if (selectedSmtc && !SmtcCapability.IsSupportedByCurrentOs())
        {
            ApplySmtcCapabilityToSettingsUi();
            LogService.Warning("[Settings] Ignored SMTC profile selection. " + SmtcCapability.GetUnsupportedReason());
            return;
        }

        // Re-selecting the profile already shown changes nothing.
        if (selectedSmtc == _editingSmtcProfileForUi)
        {
            return;
        }

        // Both flags keep the text box updates below from triggering auto-save or other handlers.
        _suppressAutoSave = true;
        _isInitializing = true;
        try
        {
            // Edits in the boxes are committed to the profile being left before the other profile
            // is loaded; without this, unsaved changes to it would be overwritten.
            CommitSegmentationUiToProfile(GetProfileForUi(_editingSmtcProfileForUi));
            _editingSmtcProfileForUi = selectedSmtc;
            _appSettings.LastEditedSmtcProfileInUi = _editingSmtcProfileForUi;
            LoadSegmentationUiFromProfile(GetProfileForUi(_editingSmtcProfileForUi));
        }
        finally
        {
            _isInitializing = false;
            _suppressAutoSave = false;
        }

        // Saved directly; the values went through the lenient commit, not through
        // TryReadProfileFromInputs validation.
        _settingsService.SaveSettings(_appSettings);
    }

    private void LogProfileSaveSnapshot(string source)
    {
        // Missing profiles are substituted only for logging and are not stored.
        var trad = _appSettings.TraditionalProfile ?? new Core.Models.RecordingProfile();
        var smtc = _appSettings.SmtcProfile ?? new Core.Models.RecordingProfile();
        // "(none)" means no bitrate item is selected, "(null)" means the selected item has no Tag.
        var selectedFormatBitrate = BitrateComboBox.SelectedItem is ComboBoxItem bitrateItem
            ? bitrateItem.Tag?.ToString() ?? "(null)"
            : "(none)";
        var currentUiFormat = GetSelectedOutputFormat();
        LogService.Info(
            $"[Settings][{source}] Recording settings saved. OutputFormat='{_appSettings.OutputFormat}', Bitrate={_appSettings.Bitrate}k, UiFormat='{currentUiFormat}', UiBitrate='{selectedFormatBitrate}', " +
            $"Normalize={_appSettings.EnableLoudnessNormalization}, SaveLosslessWav={_appSettings.SaveLosslessWav}, OutputPath='{_appSettings.OutputPath}'");
        LogService.Info(
            $"[Settings][{source}] Profiles saved. Editing={(_editingSmtcProfileForUi ? "SMTC" : "Traditional")}, EnableSmtc={_appSettings.EnableSmtc}, " +
            $"Traditional.Silence={trad.SilenceDurationMs}ms, Traditional.Padding={trad.LeadingPaddingMs}/{trad.TrailingPaddingMs}ms, " +
            $"Smtc.Silence={smtc.SilenceDurationMs}ms, Smtc.Padding={smtc.LeadingPaddingMs}/{smtc.TrailingPaddingMs}ms");
    }

    private void CommitSegmentationUiToProfile(Core.Models.RecordingProfile? profile)
    {
        // Lenient commit: each box is parsed on its own, an unparsable box leaves its field
        // unchanged, and no ranges are checked.
        if (profile == null)
        {
            return;
        }

        if (int.TryParse(MinDurationTextBox.Text, out int discardShort))
        {
            profile.DiscardShortSeconds = discardShort;
        }

        if (int.TryParse(MinSongLengthTextBox.Text, out int minSongSeconds))
        {
            profile.MinSongDurationSeconds = minSongSeconds;
        }

        if (TryParseDoubleFlexible(SilenceThresholdTextBox.Text, out double silenceThresholdPercent))
        {
            profile.SilenceThreshold = silenceThresholdPercent / 100.0;
        }

        if (int.TryParse(SilenceDurationTextBox.Text, out int silenceDurationMs))
        {
            profile.SilenceDurationMs = silenceDurationMs;
        }

        if (int.TryParse(LeadingPaddingTextBox.Text, out int leadingPaddingMs))
        {
            profile.LeadingPaddingMs = leadingPaddingMs;
        }

        if (int.TryParse(TrailingPaddingTextBox.Text, out int trailingPaddingMs))
        {
            profile.TrailingPaddingMs = trailingPaddingMs;
        }

        // Gain is always copied, since the slider always has a value.
        profile.RecordingGainDb = RecordingGainSlider.Value;
    }

    private void LoadSegmentationUiFromProfile(Core.Models.RecordingProfile profile)
    {
        MinDurationTextBox.Text = profile.DiscardShortSeconds.ToString();
        MinSongLengthTextBox.Text = profile.MinSongDurationSeconds.ToString();
        // The stored fraction is shown as a percent with up to four decimals in the current
        // culture, e.g. 0.025 becomes "2.5" or "2,5", which TryParseDoubleFlexible reads back.
        SilenceThresholdTextBox.Text = (profile.SilenceThreshold * 100.0).ToString("0.####", CultureInfo.CurrentCulture);
        SilenceDurationTextBox.Text = profile.SilenceDurationMs.ToString();
        LeadingPaddingTextBox.Text = profile.LeadingPaddingMs.ToString();
        TrailingPaddingTextBox.Text = profile.TrailingPaddingMs.ToString();
        RecordingGainSlider.Value = profile.RecordingGainDb;
        // The gain label is refreshed explicitly with the loaded value.
        UpdateRecordingGainDisplay(profile.RecordingGainDb);
    }
}
