/*
 * Lets the user cut a section of a recorded track into a ringtone file. Start and end times, typed
 * as "m:ss" or as plain seconds, are checked against the track's length. The section can be played
 * back through NAudio and is exported by running a bundled FFmpeg executable on a background task.
 * Preview state (_player, _audioFile, _previewTimer) is shared by the click handler, a 50 ms timer
 * tick and SafeStopPreview, which tears it all down before export, on close and once playback
 * passes the end time. The track duration is read from the file once and cached, and language
 * changes relabel both buttons according to _isPreviewing and _isExporting.
 */
using PrivoTra.ViewModels;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PrivoTra
{
    public partial class RingtoneWindow : Window
    {
        /// <summary>
        /// Set by the constructor; Title, FilePath and DurationSeconds are read from it.
        /// </summary>
        public RecordedTrackViewModel Track { get; set; }
        /// <summary>
        /// Base directory of the app: holds the FFmpeg executables and is the output root when the
        /// track path has no directory part.
        /// </summary>
        private string _appPath;
        private IWavePlayer _player;
        private AudioFileReader _audioFile;
        private DispatcherTimer _previewTimer;
        /// <summary>
        /// Position in the track, in seconds, at which the preview timer stops playback.
        /// </summary>
        private double _previewEndTime;
        private bool _isExporting;
        private bool _isPreviewing;
        /// <summary>
        /// Null until GetTrackFileDurationSeconds first runs; after that every call returns this
        /// value, including a fallback value.
        /// </summary>
        private double? _resolvedTrackFileDurationSeconds;
        /// <summary>
        /// Set in Window_Closed so an export that finishes after the window closed skips its
        /// dialogs and DialogResult.
        /// </summary>
        private bool _isClosed;

        /// <summary>Localized string lookup with fallback.</summary>
        private static string R(string key, string fallback)
        {
            // Returns the fallback when there is no application, the key is missing, the resource
            // is not a string or is whitespace, or the lookup throws.
            try
            {
                string s = System.Windows.Application.Current?.TryFindResource(key) as string;
                return string.IsNullOrWhiteSpace(s) ? fallback : s;
            }
            catch { return fallback; }
        }

        public RingtoneWindow(RecordedTrackViewModel track)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, sizeToScreen: true, centerOnScreen: true);
            Track = track;
            _appPath = AppContext.BaseDirectory;
            // The handler is removed again on Closed, so the application-level event stops calling
            // into a closed window.
            SubscribeLanguageChanged();
        }

        private void SubscribeLanguageChanged()
        {
            if (System.Windows.Application.Current is App app)
                app.LanguageChanged += OnLanguageChanged;
            this.Closed += (_, _) =>
            {
                if (System.Windows.Application.Current is App a)
                    a.LanguageChanged -= OnLanguageChanged;
            };
        }

        private void OnLanguageChanged(object? sender, string langCode)
        {
            // Invoke runs RefreshLanguage on the UI thread whichever thread raised the event; from
            // the UI thread it runs synchronously.
            Dispatcher.Invoke(RefreshLanguage);
        }

        /// <summary>
        /// The transient "Playing"/"Exporting" texts are picked from the state flags; otherwise the
        /// plain resource label is restored.
        /// </summary>
        private void RefreshLanguage()
        {
            // Preview button: dynamic state + static content
            if (_isPreviewing)
                PreviewButton.Content = R("RingtonePlayingClickStop", "Playing... (Click to Stop)");
            else
                PreviewButton.Content = System.Windows.Application.Current.Resources["RingtonePreview"];

            // Export button: dynamic state + static content
            if (_isExporting)
                ExportButton.Content = R("RingtoneExporting", "Exporting...");
            else
                ExportButton.Content = System.Windows.Application.Current.Resources["RingtoneExport"];
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TrackTitleText.Text = Track.Title;
            // The default end is the first 30 seconds, or the whole track if it is shorter: a 95.4
            // s track gives "0:30", a 12.7 s track gives "0:12".
            EndTimeText.Text = TimeSpan.FromSeconds(Math.Min(30, GetTrackFileDurationSeconds())).ToString(@"m\:ss");
            FormatComboBox.ItemsSource = AudioFormatCatalog.RingtoneExportFormats;
            FormatComboBox.SelectedItem = "MP3";
        }

        /// <summary>
        /// Accepts integer minutes with fractional seconds, or plain seconds: "1:05.5" gives 65.5
        /// and "90" gives 90. Seconds above 59 are allowed ("0:75" gives 75). Negative parts, or
        /// three colon-separated parts, fail.
        /// </summary>
        private bool TryParseTime(string input, out double seconds)
        {
            seconds = 0;
            var parts = input.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out int m) && double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s))
            {
                if (m < 0 || s < 0)
                    return false;
                seconds = m * 60 + s;
                return true;
            }
            // Reached when the two-part form did not parse; input containing a colon fails here
            // too, and a failure leaves seconds at 0.
            if (double.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out seconds)
                && seconds >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Falls back to the view model's DurationSeconds, clamped to at least 0, when the file
        /// can't be opened or reports zero length. A fallback of 0 makes every start time fail the
        /// checks in the click handlers.
        /// </summary>
        private double GetTrackFileDurationSeconds()
        {
            if (_resolvedTrackFileDurationSeconds.HasValue)
                return _resolvedTrackFileDurationSeconds.Value;
            try
            {
                using var reader = new AudioFileReader(Track.FilePath);
                double d = reader.TotalTime.TotalSeconds;
                _resolvedTrackFileDurationSeconds = d > 0 ? d : Math.Max(0, Track.DurationSeconds);
            }
            catch
            {
                _resolvedTrackFileDurationSeconds = Math.Max(0, Track.DurationSeconds);
            }
            return _resolvedTrackFileDurationSeconds.Value;
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends any running preview before the file is handed to FFmpeg.
            SafeStopPreview();
            if (!TryParseTime(StartTimeText.Text, out double startSec) || !TryParseTime(EndTimeText.Text, out double endSec) || endSec <= startSec)
            {
                MessageDialog.Show((string)System.Windows.Application.Current.Resources["RingtoneErrMsg"], (string)System.Windows.Application.Current.Resources["RingtoneErrTitle"], MessageBoxButton.OK, MessageBoxImage.Error, this);
                return;
            }
            // Only the start is checked against the length; an end time past the track's end is
            // not rejected here.
            if (startSec >= GetTrackFileDurationSeconds())
            {
                MessageDialog.Show(R("RingtoneErrStartBeyondDuration", "Start time cannot be greater than the track's total duration."),
                    (string)System.Windows.Application.Current.Resources["RingtoneErrTitle"], MessageBoxButton.OK, MessageBoxImage.Error, this);
                return;
            }

            double duration = endSec - startSec;
            string format = FormatComboBox.SelectedItem.ToString() ?? "mp3";
            
            string ext = format.ToLower();
            // Writes to a "Ringtones" subfolder beside the source track; CreateDirectory does
            // nothing if it already exists.
            string ringtoneFolder = Path.Combine(Path.GetDirectoryName(Track.FilePath) ?? _appPath, "Ringtones");
            Directory.CreateDirectory(ringtoneFolder);

            // Splitting on invalid characters and joining with "_" replaces each one with an
            // underscore, e.g. "a/b:c" becomes "a_b_c".
            string safeTitle = string.Join("_", Track.Title.Split(Path.GetInvalidFileNameChars()));
            if (format == "M4R") ext = "m4r";
            // The HHmmss suffix keeps exports made at different times apart; two exports in the
            // same second share a name, and "-y" overwrites the first.
            string targetFilePath = Path.Combine(ringtoneFolder, $"{safeTitle}_{DateTime.Now:HHmmss}.{ext}");

            // The binary is chosen by operating-system bitness, not by process bitness.
            string ffmpegTool = Environment.Is64BitOperatingSystem ? "ffmpeg-x64.exe" : "ffmpeg-x86.exe";
            string ffmpegFullPath = Path.Combine(_appPath, ffmpegTool);

            if (!File.Exists(ffmpegFullPath))
            {
                MessageDialog.Show(string.Format(R("ErrFfmpegNotFoundFmt", "Error: {0} not found!"), ffmpegTool), R("DlgError", "Error"), MessageBoxButton.OK, MessageBoxImage.Error, this);
                return;
            }
            
            // An unmatched format leaves codecCmd empty, and it is filtered out of the argument
            // list. M4R forces mono AAC and names the mp4 container with "-f", since the file
            // extension is m4r. OGG uses quality-based Vorbis instead of a bitrate.
            string codecCmd = "";
            int bitrateKbps = 256;
            if (format == "M4R") codecCmd = $"-c:a aac -b:a {bitrateKbps}k -ac 1 -f mp4";
            else if (format == "MP3") codecCmd = $"-c:a libmp3lame -b:a {bitrateKbps}k";
            else if (format == "M4A" || format == "AAC") codecCmd = $"-c:a aac -b:a {bitrateKbps}k";
            else if (format == "WMA") codecCmd = $"-c:a wmav2 -b:a {bitrateKbps}k";
            else if (format == "OGG") codecCmd = "-c:a libvorbis -q:a 4";
            else if (format == "OPUS") codecCmd = $"-c:a libopus -b:a {bitrateKbps}k";
            else if (format == "FLAC") codecCmd = "-c:a flac";
            else if (format == "WAV") codecCmd = "-c:a pcm_s16le";

            // "-ss" before "-i" seeks the input, "-t" caps the output at the selected length,
            // "-vn" drops any video or cover-art stream, and "-y" overwrites an existing target.
            var argList = new List<string>
            {
                $"-ss {startSec.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                $"-i \"{Track.FilePath}\"",
                $"-t {duration.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                "-vn",
                codecCmd,
                $"\"{targetFilePath}\"",
                "-y"
            };
            string ffmpegArgs = string.Join(" ", argList.Where(s => !string.IsNullOrEmpty(s)));

            // The button is disabled and the flag set before the await, so a second click can't
            // start a parallel export and RefreshLanguage keeps showing "Exporting".
            ExportButton.IsEnabled = false;
            _isExporting = true;
            ExportButton.Content = R("RingtoneExporting", "Exporting...");

            bool success = false;
            string ffmpegError = R("ErrUnknown", "Unknown error.");

            // FFmpeg runs on the thread pool so the window stays responsive; success and
            // ffmpegError are captured locals, read on the UI thread after the await.
            await System.Threading.Tasks.Task.Run(() => {
                try
                {
                    // Process.Start can return null, which using accepts; the null check inside
                    // handles it.
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = ffmpegFullPath,
                        Arguments = ffmpegArgs,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    });
                    using (process)
                    {
                        if (process == null)
                        {
                            ffmpegError = R("ErrFfmpegStartFailed", "Failed to start FFmpeg process.");
                            return;
                        }
                        // Both redirected streams are drained before WaitForExit; otherwise a full
                        // pipe buffer can block FFmpeg and stall the wait forever. Stdout is
                        // discarded, and stderr becomes the error detail.
                        var errorTask = process.StandardError.ReadToEndAsync();
                        _ = process.StandardOutput.ReadToEndAsync();
                        process.WaitForExit();
                        ffmpegError = errorTask.Result;
                        
                        // Only exit code 0 counts as success.
                        if (process.ExitCode == 0) success = true;
                        else success = false;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("FFmpeg Task Error", ex);
                    ffmpegError = ex.Message;
                    success = false;
                }
            });

            // The window closed during the export: the file may still have been written, but no
            // dialog is shown and DialogResult is not set.
            if (_isClosed)
            {
                _isExporting = false;
                return;
            }

            if (success)
            {
                _isExporting = false;
                if (MessageDialog.Show(R("MsgRingtoneSavedOpenFolder", "Ringtone saved!\n\nOpen the Ringtones folder now?"), R("DlgSuccess", "Success"), MessageBoxButton.YesNo, MessageBoxImage.Information, this) == MessageBoxResult.Yes)
                    Process.Start("explorer.exe", "/select,\"" + targetFilePath + "\"");
                // Setting DialogResult closes the window; WPF allows this only when it was opened
                // with ShowDialog.
                DialogResult = true;
            }
            else
            {
                _isExporting = false;
                MessageDialog.Show(string.Format(R("MsgRingtoneExportFailedFmt", "Failed to export ringtone.\n\nDetails: {0}"), ffmpegError), R("DlgError", "Error"), MessageBoxButton.OK, MessageBoxImage.Error, this);
                // After a failure the button is re-enabled with its normal label so the user can
                // adjust the times and retry.
                ExportButton.IsEnabled = true;
                ExportButton.Content = System.Windows.Application.Current.Resources["RingtoneExport"];
            }
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles: a click while something is playing only stops it.
            if (_player != null) { SafeStopPreview(); return; }
            if (!TryParseTime(StartTimeText.Text, out double startSec) || !TryParseTime(EndTimeText.Text, out double endSec) || endSec <= startSec)
            {
                MessageDialog.Show((string)System.Windows.Application.Current.Resources["RingtoneErrMsg"], (string)System.Windows.Application.Current.Resources["RingtoneErrTitle"], MessageBoxButton.OK, MessageBoxImage.Error, this);
                return;
            }
            if (startSec >= GetTrackFileDurationSeconds())
            {
                MessageDialog.Show(R("RingtoneErrStartBeyondDuration", "Start time cannot be greater than the track's total duration."),
                    (string)System.Windows.Application.Current.Resources["RingtoneErrTitle"], MessageBoxButton.OK, MessageBoxImage.Error, this);
                return;
            }
            try
            {
                _audioFile = new AudioFileReader(Track.FilePath);
                // The reader is positioned at the start time before the player is initialised from
                // it.
                _audioFile.CurrentTime = TimeSpan.FromSeconds(startSec);
                _player = new WaveOutEvent();
                _player.Init(_audioFile);
                _player.Play();
                _isPreviewing = true;
                PreviewButton.Content = R("RingtonePlayingClickStop", "Playing... (Click to Stop)");
                _previewEndTime = endSec;
                // Playback runs on WaveOutEvent's own thread, so the end is detected by polling on
                // the UI thread. The stop can land up to one interval past the end time.
                _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _previewTimer.Tick += PreviewTimer_Tick;
                _previewTimer.Start();
            }
            catch (Exception ex)
            {
                LogService.Error("Preview failed", ex);
                MessageDialog.Show(string.Format(R("MsgRingtonePreviewFailedFmt", "Preview failed: {0}"), ex.Message), R("DlgError", "Error"), MessageBoxButton.OK, MessageBoxImage.Error, this);
                // Tears down whatever was created before the failure.
                SafeStopPreview();
            }
        }

        /// <summary>
        /// Stops once the reader passes the end time or the end of the file, or when the player has
        /// stopped by itself.
        /// </summary>
        private void PreviewTimer_Tick(object? sender, EventArgs e)
        {
            if (_audioFile == null || _player == null) { SafeStopPreview(); return; }
            if (_audioFile.CurrentTime.TotalSeconds >= _previewEndTime || 
                _audioFile.CurrentTime.TotalSeconds >= _audioFile.TotalTime.TotalSeconds ||
                _player.PlaybackState == PlaybackState.Stopped)
            {
                SafeStopPreview();
            }
        }

        /// <summary>
        /// Safe to call repeatedly, because every member is null-checked. The timer is stopped
        /// first so a tick can't touch disposed objects, and the player is disposed before the
        /// reader it pulls from.
        /// </summary>
        private void SafeStopPreview()
        {
            _previewTimer?.Stop();
            _previewTimer = null;
            _player?.Stop();
            _player?.Dispose();
            _player = null;
            _audioFile?.Dispose();
            _audioFile = null;
            // Invoke lets this run from any thread and updates the label synchronously on the UI
            // thread.
            Dispatcher.Invoke(() => {
                _isPreviewing = false;
                PreviewButton.Content = System.Windows.Application.Current.Resources["RingtonePreview"];
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Set before stopping, so a pending export continuation sees the window as closed.
            _isClosed = true;
            SafeStopPreview();
        }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
