/*
 * Backs the settings page and the status labels of the main window. The expert reset and the two
 * SMTC checkbox handlers commit profile values, save settings through the settings service and
 * push the same settings object to the recording service when one exists. The filename and
 * output-folder previews are built from the live control values rather than from saved settings,
 * so the user sees the effect of an edit before it is persisted. The correlation properties hold
 * no state of their own: each one forwards to a preview router that is created on first use.
 * Status, last-track and toast texts keep their resource key beside the resolved text, so a
 * language change can resolve them again unless raw text was set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrivoTra.Core.Data;
using PrivoTra.Core.Services;
using PrivoTra.Core.Models;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using TagLib;

namespace PrivoTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Copies only the four segmentation values from a freshly built recommended profile into
        /// the profile being edited, for SMTC or traditional mode. It then reloads the editor,
        /// saves, and notifies the recording service. The method is async void because it is an
        /// event handler, and the await only lengthens how long the saving state stays visible.
        /// </summary>
        internal async void ResetExpertSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Before settings are loaded there is no profile to reset, so the click does nothing.
            if (_appSettings == null)
                return;

            ShowAutoSavingState();

            var start = DateTime.Now;
            // The profile being edited is chosen by the editor-mode flag. The recommended profile
            // is used only as a source of values and is then dropped.
            var editingProfile = GetProfileForUi(_editingSmtcProfileForUi);
            var recommended = _editingSmtcProfileForUi
                ? CreateRecommendedSmtcProfile()
                : CreateRecommendedTraditionalProfile();

            // Any other field of the edited profile keeps the value the user gave it.
            editingProfile.MinSongDurationSeconds = recommended.MinSongDurationSeconds;
            editingProfile.DiscardShortSeconds = recommended.DiscardShortSeconds;
            editingProfile.SilenceThreshold = recommended.SilenceThreshold;
            editingProfile.SilenceDurationMs = recommended.SilenceDurationMs;

            // While the boxes are refilled, the flag makes change handlers that check it (as the
            // gain slider handler does) return early instead of recording a change. The finally
            // block clears the flag even if loading throws.
            _isInitializing = true;
            try
            {
                LoadSegmentationUiFromProfile(editingProfile);
            }
            finally
            {
                _isInitializing = false;
            }

            // Saving happens after the editor is reloaded. The recording service is skipped when
            // it is null.
            _settingsService.SaveSettings(_appSettings);
            _recordingService?.UpdateSettings(_appSettings);

            // Keeps the saving state visible for at least 1.5 seconds. Example: if the save took
            // 0.3 s the delay is 1.2 s; if it took 2 s there is no delay.
            var elapsed = DateTime.Now - start;
            var minimum = TimeSpan.FromSeconds(1.5);
            if (elapsed < minimum)
                await Task.Delay(minimum - elapsed);

            ShowSavedState();
            // Marks the expert section as the one whose header indicator shows the saved state.
            _lastChangedSectionIndicator = ExpertSavedIndicator;
            ShowHeaderSaveIndicators();
            LogService.Info($"[Settings] Expert settings reset to recommended ({(_editingSmtcProfileForUi ? "SMTC" : "Traditional")} mode)");
        }

        /// <summary>
        /// Fills the recording device list with render devices and places an entry with an empty Id
        /// first, which stands for the automatic default device.
        /// </summary>
        private void InitializeAudioDeviceList()
        {
            try
            {
                var devices = _audioDeviceManager.GetRenderDevices().ToList();
                devices.Insert(0, new AudioDeviceInfo
                {
                    Id = string.Empty,
                    Name = R("AudioDeviceAutoDefault")
                });

                RecordingDeviceComboBox.ItemsSource = devices;
                var selectedId = _appSettings.SelectedAudioDeviceId;
                // If the saved device Id matches no item, for example because the device was
                // unplugged, SelectedIndex stays -1 and the default entry at index 0 is picked
                // instead.
                RecordingDeviceComboBox.SelectedValue = selectedId;
                if (RecordingDeviceComboBox.SelectedIndex == -1)
                {
                    RecordingDeviceComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                LogService.Error("[UI] Failed to initialize audio device list", ex);
                // If enumeration fails, the list still holds the default entry so the combo box is
                // never empty.
                var fallback = new List<AudioDeviceInfo>
                {
                    new AudioDeviceInfo
                    {
                        Id = string.Empty,
                        Name = R("AudioDeviceAutoDefault")
                    }
                };
                RecordingDeviceComboBox.ItemsSource = fallback;
                RecordingDeviceComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the identified and unidentified filename previews and the full output-path
        /// preview from the current, possibly unsaved, control values. It is skipped during
        /// initialization and while the preview text block is not yet created.
        /// </summary>
        private void UpdateFilenamePreview()
        {
            if (_isInitializing || FilenamePreviewText == null)
                return;

            try
            {
                // A missing or blank pattern falls back to the default pattern, so the preview
                // never shows a bare extension.
                var pattern = FilenamePatternComboBox?.Text ?? "%Artist% - %Title%";
                if (string.IsNullOrWhiteSpace(pattern)) pattern = "%Artist% - %Title%";

                var unidentifiedPattern = UnidentifiedFilenamePatternComboBox?.Text ?? "Recording%RecordingNumber%";
                if (string.IsNullOrWhiteSpace(unidentifiedPattern)) unidentifiedPattern = "Recording%RecordingNumber%";

                // Both previews use fixed sample tags. The unidentified preview passes empty
                // album, year, genre and disc values, so those tokens disappear from its result.
                var previewContent = BuildFilenamePreview(
                    pattern, "Adele", "Hello", "25", "2015", "Pop", "01", "1");
                var unidentFinalPreview = BuildFilenamePreview(
                    unidentifiedPattern, "Unknown Artist", "Unknown Title", "", "", "", "01", "");

                // The format is lowercased for the extension and for the "wav" comparison below;
                // "MP3" gives ".mp3".
                var selected = GetSelectedOutputFormat().ToLowerInvariant();
                var wavSelected = SaveWavCheckBox?.IsChecked ?? false;
                var finalPreview = BuildPreviewFilePart(previewContent, selected, wavSelected);
                var unidentPreview = BuildPreviewFilePart(unidentFinalPreview, selected, wavSelected);

                // If resolving the localized label throws, an untranslated label is shown instead.
                try
                {
                    FilenamePreviewText.Text = R("LabelPreview") + ": " + finalPreview;
                    UnidentifiedFilenamePreviewText.Text = R("LabelPreview") + ": " + unidentPreview;
                }
                catch
                {
                    FilenamePreviewText.Text = "Preview: " + finalPreview;
                    UnidentifiedFilenamePreviewText.Text = "Preview: " + unidentPreview;
                }

                if (OutputStructurePreviewText != null)
                {
                    // The typed folder wins. If it is blank the saved OutputPath is used, and if
                    // both are blank the preview shows only a file name.
                    var outputPath = OutputLocationTextBox?.Text;
                    if (string.IsNullOrWhiteSpace(outputPath))
                    {
                        outputPath = _appSettings?.OutputPath;
                    }
                    var basePath = string.IsNullOrWhiteSpace(outputPath) ? string.Empty : outputPath;
                    var organizeFiles = OrganizeFilesCheckBox?.IsChecked ?? false;
                    var organizeByDate = OrganizeByDateCheckBox?.IsChecked ?? false;
                    var organizeWav = OrganizeWavCheckBox?.IsChecked ?? false;

                    // Trailing slashes and spaces are removed from the typed path before folders
                    // are appended to it.
                    var cleanBasePath = basePath.TrimEnd('\\', '/', ' ');
                    var sampleArtist = "Adele";
                    var sampleAlbum = "25";

                    var dir = cleanBasePath;
                    // The date folder comes first and the artist and album folders go under it,
                    // giving base\date\artist\album when both options are on.
                    if (organizeByDate)
                    {
                        dir = Path.Combine(dir, "20260812");
                    }

                    if (organizeFiles)
                    {
                        dir = Path.Combine(dir, sampleArtist, sampleAlbum);
                    }

                    // With no base path and neither organize option, the result is just the file
                    // name plus its extension.
                    var fullMain = string.IsNullOrWhiteSpace(dir) ? (previewContent + "." + selected) : Path.Combine(dir, previewContent + "." + selected);
                    var previewLabel = R("LabelPreview");

                    // A second WAV line appears only when a WAV copy is kept next to a non-WAV
                    // format. With the WAV-organize option the copy goes into a WAV subfolder of
                    // the same directory.
                    if (wavSelected && selected != "wav")
                    {
                        var wavDir = organizeWav ? Path.Combine(dir, "WAV") : dir;
                        var fullWav = string.IsNullOrWhiteSpace(wavDir) ? (previewContent + ".wav") : Path.Combine(wavDir, previewContent + ".wav");
                        OutputStructurePreviewText.Text = $"{previewLabel}: {fullMain}{Environment.NewLine}{fullWav}";
                    }
                    else
                    {
                        OutputStructurePreviewText.Text = previewLabel + ": " + fullMain;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the filename previews fall back to static resource texts and the
                // structure preview is cleared.
                LogService.Error("[FilenamePreview] Update failed", ex);
                FilenamePreviewText.Text = R("FilenamePreviewFallback");
                UnidentifiedFilenamePreviewText.Text = R("DescUnidentifiedFilenamePattern");
                if (OutputStructurePreviewText != null) OutputStructurePreviewText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Substitutes tokens with plain case-sensitive Replace calls, so "%artist%" is left as
        /// written. Recording number, date and time get fixed sample values. Trim removes spaces
        /// left at either end by empty tokens; for example "%Artist% %Album%" with an empty album
        /// becomes just the artist.
        /// </summary>
        private static string BuildFilenamePreview(
            string pattern,
            string artist,
            string title,
            string album,
            string year,
            string genre,
            string track,
            string disc)
        {
            return pattern
                    .Replace("%Artist%", artist)
                    .Replace("%Title%", title)
                    .Replace("%Album%", album)
                    .Replace("%Year%", year)
                    .Replace("%Genre%", genre)
                    .Replace("%Track%", track)
                    .Replace("%RecordingNumber%", "03")
                    .Replace("%Disc%", disc)
                    .Replace("%Date%", "20260812")
                    .Replace("%Time%", "143522")
                    .Replace("%DateTime%", "20260812.143522")
                    .Trim();
        }

        /// <summary>
        /// Example: "A - B" with mp3 and WAV saving gives "A - B.mp3 + A - B.wav". When the format
        /// is already wav, no second part is added.
        /// </summary>
        private static string BuildPreviewFilePart(string preview, string ext, bool saveWav)
        {
            var mainPart = preview + "." + ext;
            if (saveWav && ext != "wav")
            {
                mainPart += " + " + preview + ".wav";
            }
            return mainPart;
        }

        /// <summary>
        /// Picking a pattern from the dropdown always counts as a setting change.
        /// </summary>
        internal void FilenamePattern_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateFilenamePreview();
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// TextChanged also fires when the text is set programmatically, for example on load.
        /// Matching the saved pattern, with null treated as empty, prevents a false change notice,
        /// but the preview is refreshed either way.
        /// </summary>
        internal void FilenamePattern_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateFilenamePreview();
            if ((FilenamePatternComboBox.Text ?? "") == _appSettings.FilenamePattern)
                return;
            OnSettingChanged(sender, e);
        }

        internal void UnidentifiedFilenamePattern_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateFilenamePreview();
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// Same rule as the identified pattern, compared against the saved unidentified pattern.
        /// </summary>
        internal void UnidentifiedFilenamePattern_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateFilenamePreview();
            if ((UnidentifiedFilenamePatternComboBox.Text ?? "") == _appSettings.UnidentifiedFilenamePattern)
                return;
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// Organizing WAV files only means something when WAV copies are saved. Otherwise the
        /// checkbox is disabled and drawn at half opacity, but its checked state is kept.
        /// </summary>
        internal void SaveWavCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateFilenamePreview();
            if (OrganizeWavCheckBox != null)
            {
                OrganizeWavCheckBox.IsEnabled = SaveWavCheckBox.IsChecked ?? false;
                if (!(SaveWavCheckBox.IsChecked ?? false))
                    OrganizeWavCheckBox.Opacity = 0.5;
                else
                    OrganizeWavCheckBox.Opacity = 1.0;
            }
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// Resolution order: a SelectedValue string, then the Value of a selected FormatOption,
        /// then the saved format, then "MP3". A blank value counts as none.
        /// </summary>
        private string GetSelectedOutputFormat()
        {
            var value = FormatComboBox.SelectedValue as string
                        ?? (FormatComboBox.SelectedItem as FormatOption)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return _appSettings.OutputFormat ?? "MP3";
        }

        /// <summary>
        /// Ignored during initialization and while auto-save is inactive. On an OS without SMTC
        /// support, EnableSmtc is not set; the capability state is applied to the UI, the settings
        /// are saved as they are, and the reason is logged.
        /// </summary>
        internal void EnableSmtcCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            if (!_autoSaveActive)
                return;
            if (!SmtcCapability.IsSupportedByCurrentOs())
            {
                ApplySmtcCapabilityToSettingsUi();
                _settingsService.SaveSettings(_appSettings);
                _recordingService?.UpdateSettings(_appSettings);
                LogService.Warning($"[Settings] SMTC enable blocked. {SmtcCapability.GetUnsupportedReason()}");
                return;
            }
            // A pending auto-save is cancelled and suppressed while the edited profile is
            // committed and the mode flips, so the explicit save below is the one that persists
            // these writes.
            MarkSettingsDirty();
            CancelPendingAutoSave();
            _suppressAutoSave = true;
            try
            {
                // The profile being edited is committed before the editor switches to the active
                // mode's profile, so unsaved edits in the boxes are not lost.
                CommitSegmentationUiToProfile(GetProfileForUi(_editingSmtcProfileForUi));
                _appSettings.EnableSmtc = true;
                SelectProfileEditorForActiveMode();
            }
            finally
            {
                _suppressAutoSave = false;
            }
            _settingsService.SaveSettings(_appSettings);
            _recordingService?.UpdateSettings(_appSettings);
            LogService.Info("[Settings] SMTC enabled");
            // After saving, the UI is refreshed: capability state, active-profile text (based on
            // whether recording runs and which segmentation is active), and the expert section
            // indicator.
            ApplySmtcCapabilityToSettingsUi();
            UpdateActiveProfileTextForRecording(_recordingService?.IsRecording == true, _recordingService?.CurrentActiveSegmentationIsSmtc);
            _lastChangedSectionIndicator = ExpertSavedIndicator;
            ShowHeaderSaveIndicators();
        }

        /// <summary>
        /// Mirrors the checked handler but has no OS capability check, because turning SMTC off is
        /// always allowed.
        /// </summary>
        internal void EnableSmtcCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            if (!_autoSaveActive)
                return;
            MarkSettingsDirty();
            CancelPendingAutoSave();
            _suppressAutoSave = true;
            try
            {
                CommitSegmentationUiToProfile(GetProfileForUi(_editingSmtcProfileForUi));
                _appSettings.EnableSmtc = false;
                SelectProfileEditorForActiveMode();
            }
            finally
            {
                _suppressAutoSave = false;
            }
            _settingsService.SaveSettings(_appSettings);
            _recordingService?.UpdateSettings(_appSettings);
            LogService.Info("[Settings] SMTC disabled");
            ApplySmtcCapabilityToSettingsUi();
            UpdateActiveProfileTextForRecording(_recordingService?.IsRecording == true, _recordingService?.CurrentActiveSegmentationIsSmtc);
            _lastChangedSectionIndicator = ExpertSavedIndicator;
            ShowHeaderSaveIndicators();
        }

        /// <summary>
        /// Writes preset values into the editor boxes only; nothing is saved or committed in this
        /// method. Setting the radio button first means any reload it triggers happens before the
        /// preset values are written.
        /// </summary>
        private void ApplySmtcPreset()
        {
            EditSmtcProfileRadioButton.IsChecked = true;
            MinSongLengthTextBox.Text = "5";
            MinDurationTextBox.Text = "5";
            SilenceThresholdTextBox.Text = "0.1";
            SilenceDurationTextBox.Text = "15000";
            LogService.Info("[Settings] Applied SMTC preset: MinSong=5, DiscardShort=5, SilThresh=0.001, SilDuration=15000");
        }

        /// <summary>
        /// Same as the SMTC preset but selects the traditional editor, with a higher threshold and
        /// a shorter silence duration.
        /// </summary>
        private void ApplyTraditionalPreset()
        {
            EditTraditionalProfileRadioButton.IsChecked = true;
            MinSongLengthTextBox.Text = "5";
            MinDurationTextBox.Text = "5";
            SilenceThresholdTextBox.Text = "0.2";
            SilenceDurationTextBox.Text = "500";
            LogService.Info("[Settings] Applied Traditional preset: MinSong=5, DiscardShort=5, SilThresh=0.002, SilDuration=500");
        }

        /// <summary>
        /// A cancelled dialog leaves the folder text unchanged.
        /// </summary>
        internal void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog() == true)
            {
                OutputLocationTextBox.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Opens the folder through the shell. A blank or missing path fails the existence check
        /// and shows an error dialog instead.
        /// </summary>
        internal void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (System.IO.Directory.Exists(OutputLocationTextBox.Text))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = OutputLocationTextBox.Text,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            else
            {
                ShowStyledMessage(R("ErrFolderNotExist"), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal void OpenLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log folder is created first, so it can be opened even before any log file is
                // written. CreateDirectory does nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(LogService.LogDirectory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = LogService.LogDirectory,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open log directory", ex);
                // Any failure is logged and shown to the user with the exception message.
                ShowStyledMessage(RF("ErrOpenLogFolderFmt", ex.Message), R("DlgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// During initialization neither the label nor the change notice is updated.
        /// </summary>
        internal void RecordingGainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing)
                return;

            var newValue = e.NewValue;
            UpdateRecordingGainDisplay(newValue);
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// Setting Value to 0 raises ValueChanged, which then updates the label and records the
        /// change.
        /// </summary>
        internal void ResetRecordingGainButton_Click(object sender, RoutedEventArgs e)
        {
            RecordingGainSlider.Value = 0;
        }

        /// <summary>
        /// Formats the gain as whole decibels with an explicit plus sign: 3.4 gives "+3 dB", -6
        /// gives "-6 dB". The sign test uses the raw value, so 0.4 shows as "+0 dB".
        /// </summary>
        private void UpdateRecordingGainDisplay(double gainDb)
        {
            if (RecordingGainValueText == null)
                return;

            var sign = gainDb > 0 ? "+" : "";
            RecordingGainValueText.Text = $"{sign}{gainDb:F0} dB";

            // Four color bands: below -18, from -18 up to just under 0, exactly 0 (theme brush),
            // and above 0. For example -18 falls in the second band, and each call creates a new
            // brush.
            if (gainDb < -18)
            {
                RecordingGainValueText.Foreground = new SolidColorBrush(
                    Color.FromRgb(255, 152, 0));
            }
            else if (gainDb < 0)
            {
                RecordingGainValueText.Foreground = new SolidColorBrush(
                    Color.FromRgb(76, 175, 80));
            }
            else if (gainDb == 0)
            {
                RecordingGainValueText.Foreground = (SolidColorBrush)FindResource("TextPrimaryBrush");
            }
            else
            {
                RecordingGainValueText.Foreground = new SolidColorBrush(
                    Color.FromRgb(244, 67, 54));
            }
        }

        /// <summary>
        /// Created lazily on first access from any of the forwarding properties below, and kept for
        /// the window's lifetime.
        /// </summary>
        private ConvertingMetadataPreviewRouter PreviewRouter =>
            _convertingMetadataPreviewRouter ??= new ConvertingMetadataPreviewRouter(this);

        /// <summary>
        /// These properties read like fields but store everything in the router. The setters turn
        /// null into an empty string, so the router never receives a null path or id; the two
        /// metadata properties below accept null.
        /// </summary>
        private string _recordingWavPath
        {
            get => PreviewRouter.RecordingWavPath;
            set => PreviewRouter.RecordingWavPath = value ?? string.Empty;
        }

        private string _convertingWavPath
        {
            get => PreviewRouter.ConvertingWavPath;
            set => PreviewRouter.ConvertingWavPath = value ?? string.Empty;
        }

        private string _pendingRecordingWavPath
        {
            get => PreviewRouter.PendingRecordingWavPath;
            set => PreviewRouter.PendingRecordingWavPath = value ?? string.Empty;
        }

        private string _pendingConvertingWavPath
        {
            get => PreviewRouter.PendingConvertingWavPath;
            set => PreviewRouter.PendingConvertingWavPath = value ?? string.Empty;
        }

        private string _recordingCorrelationId
        {
            get => PreviewRouter.RecordingCorrelationId;
            set => PreviewRouter.RecordingCorrelationId = value ?? string.Empty;
        }

        private string _convertingCorrelationId
        {
            get => PreviewRouter.ConvertingCorrelationId;
            set => PreviewRouter.ConvertingCorrelationId = value ?? string.Empty;
        }

        private string _pendingRecordingCorrelationId
        {
            get => PreviewRouter.PendingRecordingCorrelationId;
            set => PreviewRouter.PendingRecordingCorrelationId = value ?? string.Empty;
        }

        private string _pendingConvertingCorrelationId
        {
            get => PreviewRouter.PendingConvertingCorrelationId;
            set => PreviewRouter.PendingConvertingCorrelationId = value ?? string.Empty;
        }

        private ConvertingMetadataEventArgs? _pendingRecordingMetadata
        {
            get => PreviewRouter.PendingRecordingMetadata;
            set => PreviewRouter.PendingRecordingMetadata = value;
        }

        private ConvertingMetadataEventArgs? _pendingConvertingMetadata
        {
            get => PreviewRouter.PendingConvertingMetadata;
            set => PreviewRouter.PendingConvertingMetadata = value;
        }

        /// <summary>
        /// Returns the rank state tied to this view model, creating an empty one on first request;
        /// later calls for the same view model return the same object.
        /// </summary>
        private PreviewRankState GetPreviewRankState(PrivoTra.ViewModels.RecordedTrackViewModel vm)
        {
            return _previewRankStates.GetValue(vm, _ => new PreviewRankState());
        }

        /// <summary>
        /// Blank input gives an empty string. Otherwise the path is trimmed, forward slashes become
        /// backslashes, and it is made absolute; if GetFullPath throws, the slash-normalized text
        /// is returned. Example: " C:/Rec/a.wav " gives "C:\Rec\a.wav".
        /// </summary>
        private static string NormalizeCorrelationPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            var normalized = path.Trim().Replace('/', '\\');
            try
            {
                return Path.GetFullPath(normalized);
            }
            catch
            {
                return normalized;
            }
        }

        /// <summary>
        /// Two blank values are never equal. Otherwise the normalized paths are compared ignoring
        /// case, so "c:/rec/A.WAV" equals "C:\Rec\a.wav".
        /// </summary>
        private static bool CorrelationEquals(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            return string.Equals(NormalizeCorrelationPath(left), NormalizeCorrelationPath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This and the next three methods delegate correlation links and lookups to the router.
        /// </summary>
        private void RegisterCorrelationTrackLink(string correlationWavPath, int trackId)
        {
            PreviewRouter.RegisterCorrelationTrackLink(correlationWavPath, trackId);
        }

        private void RegisterCorrelationIdTrackLink(string correlationId, int trackId)
        {
            PreviewRouter.RegisterCorrelationIdTrackLink(correlationId, trackId);
        }

        private bool TryGetTrackIdByCorrelationId(string correlationId, out int trackId)
        {
            return PreviewRouter.TryGetTrackIdByCorrelationId(correlationId, out trackId);
        }

        private bool TryGetTrackIdByCorrelation(string correlationWavPath, out int trackId)
        {
            return PreviewRouter.TryGetTrackIdByCorrelation(correlationWavPath, out trackId);
        }

        /// <summary>
        /// May be raised off the UI thread, so the work is marshalled. Router handoff errors are
        /// swallowed so that session counting still runs.
        /// </summary>
        private void OnTrackPersisted(object? sender, TrackPersistedEventArgs e)
        {
            RunOnUiThread(() =>
            {
                try
                {
                    PreviewRouter.HandleTrackPersisted(e);
                }
                catch
                {
                    // ignore persisted preview handoff errors
                }

                // Only tracks added at or after the session start (compared in UTC) are
                // considered, and the counters refresh only when the ledger's Add returns true.
                if (e.DateAdded.ToUniversalTime() >= _recordingSessionStartedAtUtc &&
                    _recordingSessionLedger.Add(e.TrackId, e.DurationSeconds, e.SizeBytes))
                {
                    UpdateSongCounters();
                }
            });
        }

        /// <summary>
        /// Trims the id, strips a trailing ".exe" ignoring case, and maps five known process names
        /// to display names. Any other name gets its first letter capitalized if it is a lowercase
        /// letter: "spotify.exe" gives "Spotify", "vlc" gives "Vlc", "7zip" stays as is. An id of
        /// just ".exe" gives an empty string.
        /// </summary>
        private static string FormatAutoSourceName(string? sourceAppId)
        {
            if (string.IsNullOrWhiteSpace(sourceAppId))
            {
                return string.Empty;
            }

            var normalized = sourceAppId.Trim();
            if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4);
            }

            if (normalized.Equals("msedge", StringComparison.OrdinalIgnoreCase))
            {
                return "Edge";
            }
            if (normalized.Equals("chrome", StringComparison.OrdinalIgnoreCase))
            {
                return "Chrome";
            }
            if (normalized.Equals("spotify", StringComparison.OrdinalIgnoreCase))
            {
                return "Spotify";
            }
            if (normalized.Equals("music", StringComparison.OrdinalIgnoreCase))
            {
                return "Music";
            }
            if (normalized.Equals("foobar2000", StringComparison.OrdinalIgnoreCase))
            {
                return "Foobar2000";
            }
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            return char.IsLetter(normalized[0]) && char.IsLower(normalized[0])
                ? char.ToUpperInvariant(normalized[0]) + normalized.Substring(1)
                : normalized;
        }

        /// <summary>
        /// The name is capped at 40 characters. The SMTC format is used only when the last
        /// segmentation flag is true; false and null both pick the audio format.
        /// </summary>
        private string BuildAutoSourceDisplayText(string? sourceAppId)
        {
            var source = FormatAutoSourceName(sourceAppId);
            if (source.Length > 40)
            {
                source = source.Substring(0, 40);
            }

            return _lastSegmentationIsSmtc == true
                ? RF("RecSourceDisplaySmtcFmt", source)
                : RF("RecSourceDisplayAudioFmt", source);
        }

        /// <summary>
        /// Redraws the label from cached state. Traditional text is shown only when the flag is
        /// exactly false, so null falls through to the auto-follow states. A state outside the four
        /// handled ones leaves the text unchanged.
        /// </summary>
        private void RefreshAutoSourceStatusLabel()
        {
            if (AutoSourceStatusLabel == null)
            {
                return;
            }

            if (_lastSegmentationIsSmtc == false)
            {
                AutoSourceStatusLabel.Text = R("RecSourceStatusTraditional");
                return;
            }

            if (_lastAutoFollowUiState == AutoFollowUiState.Waiting)
            {
                AutoSourceStatusLabel.Text = R("RecSourceStatusWaiting");
            }
            else
            {
                var source = BuildAutoSourceDisplayText(_lastAutoFollowSourceAppId);
                if (_lastAutoFollowUiState == AutoFollowUiState.Confirming)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusConfirmingFmt", source);
                }
                else if (_lastAutoFollowUiState == AutoFollowUiState.Locked)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusAutoFmt", source);
                }
                else if (_lastAutoFollowUiState == AutoFollowUiState.Switched)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusAutoFmt", source);
                }
            }
        }

        /// <summary>
        /// If the label does not exist yet, the state is not cached either. Otherwise state and
        /// source are cached even in traditional mode, so a later refresh can show them.
        /// </summary>
        private void OnAutoFollowStatusChanged(object? sender, AutoFollowStatusEventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (AutoSourceStatusLabel == null)
                {
                    return;
                }

                _lastAutoFollowUiState = e.State;
                _lastAutoFollowSourceAppId = e.SourceAppId;

                if (_lastSegmentationIsSmtc == false)
                {
                    AutoSourceStatusLabel.Text = R("RecSourceStatusTraditional");
                    return;
                }

                var source = BuildAutoSourceDisplayText(e.SourceAppId);
                if (e.State == AutoFollowUiState.Waiting)
                {
                    AutoSourceStatusLabel.Text = R("RecSourceStatusWaiting");
                    return;
                }

                if (e.State == AutoFollowUiState.Confirming)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusConfirmingFmt", source);
                    return;
                }

                if (e.State == AutoFollowUiState.Locked)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusAutoFmt", source);
                    return;
                }

                // Switched is the only state that also raises a toast naming the new source.
                if (e.State == AutoFollowUiState.Switched)
                {
                    AutoSourceStatusLabel.Text = RF("RecSourceStatusAutoFmt", source);
                    ShowToastByKey("ToastAutoSourceSwitchedFmt", StatusMessageType.Normal, source);
                }
            });
        }

        /// <summary>
        /// A blank key gives an empty string. With arguments the formatted lookup is used, and a
        /// null result from either lookup becomes empty.
        /// </summary>
        private string ResolveLocalizedText(string key, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            return args is { Length: > 0 }
                ? RF(key, args) ?? string.Empty
                : R(key) ?? string.Empty;
        }

        private void ApplyCurrentPersistentStatusText()
        {
            if (StatusLabel == null)
            {
                return;
            }

            RestoreStatusLabelAfterTemporaryMessage();
        }

        /// <summary>
        /// While a recording is actually running, the label shows the current song line instead of
        /// the stored status. Otherwise it shows the stored status with the brush for the recording
        /// flag.
        /// </summary>
        private void RestoreStatusLabelAfterTemporaryMessage()
        {
            if (StatusLabel == null)
            {
                return;
            }

            if (ShouldShowCurrentRecordingSongInfo())
            {
                UpdateCurrentRecordingStatusLabel();
                return;
            }

            ApplyRecordingStatusTitleBrush(_isRecordingActive);
            StatusLabel.Text = _lastPersistentStatus;
        }

        /// <summary>
        /// The key is kept so that RefreshPersistentStatusForCurrentLanguage can resolve it again
        /// after a language switch.
        /// </summary>
        private void SetPersistentStatusByKey(string key)
        {
            _lastPersistentStatusKey = key;
            _lastPersistentStatus = ResolveLocalizedText(key);
            ApplyCurrentPersistentStatusText();
        }

        /// <summary>
        /// Clearing the key means a language switch leaves this raw text as it is.
        /// </summary>
        private void SetPersistentStatusRaw(string? message)
        {
            _lastPersistentStatusKey = null;
            _lastPersistentStatus = message ?? string.Empty;
            ApplyCurrentPersistentStatusText();
        }

        private void RefreshPersistentStatusForCurrentLanguage()
        {
            if (!string.IsNullOrWhiteSpace(_lastPersistentStatusKey))
            {
                _lastPersistentStatus = ResolveLocalizedText(_lastPersistentStatusKey);
            }

            ApplyCurrentPersistentStatusText();
        }

        /// <summary>
        /// Maps shown text back to one of five status keys by an exact ordinal match against the
        /// current language's texts; the first match wins. Text in another language or with
        /// different casing does not match.
        /// </summary>
        private bool TryResolvePersistentStatusKey(string? message, out string key)
        {
            key = string.Empty;
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var normalized = message.Trim();
            foreach (var candidateKey in new[] { "StatusReady", "StatusStandby", "StatusRecording", "StatusListening", "StatusWaitingForAudio" })
            {
                var candidateText = ResolveLocalizedText(candidateKey);
                if (!string.IsNullOrWhiteSpace(candidateText) &&
                    string.Equals(normalized, candidateText, StringComparison.Ordinal))
                {
                    key = candidateKey;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A new saved-track display clears any runtime message and suffix, so the label shows only
        /// the track.
        /// </summary>
        private void SetLastSavedTrackDisplay(string? display)
        {
            _currentLastTrackMessageKey = null;
            _currentLastTrackMessageArgs = Array.Empty<object>();
            _currentLastTrackMessageRaw = null;
            _lastSavedTrackDisplay = display ?? string.Empty;
            _lastSavedTrackStatusSuffix = string.Empty;
            _lastSavedTrackStatusSuffixKey = null;
            UpdateLastTrackLabel();
        }

        /// <summary>
        /// The key and arguments are stored unresolved so the label can be rebuilt; null arguments
        /// become an empty array.
        /// </summary>
        private void SetLastTrackMessageByKey(string key, params object[] args)
        {
            _currentLastTrackMessageKey = key;
            _currentLastTrackMessageArgs = args ?? Array.Empty<object>();
            _currentLastTrackMessageRaw = null;
            UpdateLastTrackLabel();
        }

        private void SetLastTrackMessageRaw(string? message)
        {
            _currentLastTrackMessageKey = null;
            _currentLastTrackMessageArgs = Array.Empty<object>();
            _currentLastTrackMessageRaw = message ?? string.Empty;
            UpdateLastTrackLabel();
        }

        private void ClearLastTrackRuntimeMessage()
        {
            _currentLastTrackMessageKey = null;
            _currentLastTrackMessageArgs = Array.Empty<object>();
            _currentLastTrackMessageRaw = null;
            UpdateLastTrackLabel();
        }

        /// <summary>
        /// The suffix-clear timer, if one was created, is stopped before all last-track state is
        /// cleared.
        /// </summary>
        private void ResetLastTrackDisplayState()
        {
            _lastTrackSuffixClearTimer?.Stop();
            _lastSavedTrackDisplay = string.Empty;
            _lastSavedTrackStatusSuffix = string.Empty;
            _lastSavedTrackStatusSuffixKey = null;
            _currentLastTrackMessageKey = null;
            _currentLastTrackMessageArgs = Array.Empty<object>();
            _currentLastTrackMessageRaw = null;
            UpdateLastTrackLabel();
        }

        private void SetLastSavedTrackSuffixByKey(string key)
        {
            _lastSavedTrackStatusSuffixKey = key;
            _lastSavedTrackStatusSuffix = ResolveLocalizedText(key);
            UpdateLastTrackLabel();
        }

        /// <summary>
        /// Unlike the other setters here, this does not call UpdateLastTrackLabel, so the caller
        /// must refresh the label.
        /// </summary>
        private void ClearLastSavedTrackSuffix()
        {
            _lastSavedTrackStatusSuffixKey = null;
            _lastSavedTrackStatusSuffix = string.Empty;
        }

        /// <summary>
        /// All three conditions must hold; a set flag with the service in another state still shows
        /// the stored status.
        /// </summary>
        private bool ShouldShowCurrentRecordingSongInfo()
        {
            return _isRecordingActive && _recordingService != null && _recordingService.CurrentState == RecordingState.Recording;
        }

        /// <summary>
        /// Blank values and the two placeholder strings, compared ignoring case, are not useful.
        /// </summary>
        private static bool HasUsefulSongValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(value, "Unknown Artist", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(value, "Unknown Album", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private bool HasUsefulRecordingTitle(string? title)
        {
            if (!HasUsefulSongValue(title))
            {
                return false;
            }

            // A title equal to the animated base title is also rejected, ignoring case.
            if (!string.IsNullOrWhiteSpace(_animBaseTitle) &&
                string.Equals(title, _animBaseTitle, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Priority: "artist - title", then the title alone, then the artist alone, then the
        /// waiting text. Example: artist "Unknown Artist" with title "Song" gives "Song". Only the
        /// single-value forms are trimmed.
        /// </summary>
        private string ResolveCurrentRecordingSongInfoLine()
        {
            var placeholder = _recordingPlaceholder;
            if (placeholder == null)
            {
                return R("CurrentSongInfoWaiting");
            }

            var title = placeholder.Title ?? string.Empty;
            var artist = placeholder.Artist ?? string.Empty;
            var hasTitle = HasUsefulRecordingTitle(title);
            var hasArtist = HasUsefulSongValue(artist);

            if (hasTitle && hasArtist)
            {
                return $"{artist} - {title}";
            }

            if (hasTitle)
            {
                return title.Trim();
            }

            if (hasArtist)
            {
                return artist.Trim();
            }

            return R("CurrentSongInfoWaiting");
        }

        /// <summary>
        /// Remembers the key and arguments of the last toast before showing its resolved text; null
        /// arguments become an empty array.
        /// </summary>
        private void ShowToastByKey(string key, StatusMessageType type, params object[] args)
        {
            _lastToastMessageKey = key;
            _lastToastMessageArgs = args ?? Array.Empty<object>();
            ShowToastCore(ResolveLocalizedText(key, _lastToastMessageArgs), type);
        }
    }
}
