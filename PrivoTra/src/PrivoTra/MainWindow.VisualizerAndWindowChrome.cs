/*
 * Turns audio peak events into the recording visualizer and level readouts, and runs the
 * borderless window's title bar, maximize sizing and rounded corners. ApplyVolumePeakChanged is
 * the audio entry point: it records per-song peak and clip values on whatever thread raises the
 * event. When the visualizer is active, it then updates the level meter and peak text and queues
 * bar and stereo-meter animations on the dispatcher at Render priority. Heights, widths and
 * opacities all go through WPF DoubleAnimations, so each new BeginAnimation replaces the running
 * one instead of stacking. The chrome half reacts to SourceInitialized, StateChanged and
 * SizeChanged, and each of those paths ends in ApplyWindowCornerTreatment so the border,
 * WindowChrome, opacity mask and DWM preference stay in step.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using PrivoTra.Core.Models;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DependencyObject = System.Windows.DependencyObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using ListSortDirection = System.ComponentModel.ListSortDirection;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;


namespace PrivoTra
{
    public partial class MainWindow : Window
    {
        private void ApplyVolumePeakChanged(VolumeChangedEventArgs e)
        {
            // One timestamp serves the mute refresh, the unmute guard check and both throttles, so
            // they all judge the same instant.
            var now = DateTime.Now;
            var isRecordingMutedAtEvent = RefreshRecordingLevelMuteState(now, e.IsSilent);
            var isRecordingUnmutePeakGuardActive = now < _recordingUnmutePeakGuardUntil;

            // Keep peaks per song so each recording can store its own loudness metric.
            if (float.IsFinite(e.PeakVolume))
            {
                // NaN and infinite peaks are skipped entirely, and negative values count as 0. The
                // overall song peak takes every finite event, silent ones included. The clip peak
                // below only counts audible events outside a mute and outside the post-unmute
                // guard window, so a burst right after unmuting cannot mark the song as clipping.
                var songPeakCandidate = Math.Max(0f, e.PeakVolume);
                _currentSongPeakVolume = Math.Max(_currentSongPeakVolume, songPeakCandidate);
                if (!e.IsSilent && !isRecordingMutedAtEvent && !isRecordingUnmutePeakGuardActive)
                {
                    _currentSongClipPeakVolume = Math.Max(_currentSongClipPeakVolume, songPeakCandidate);
                }
            }

            // Per-song tracking above runs even when the visualizer is off; everything after this
            // point is display only.
            if (!IsVisualizerActive())
            {
                return;
            }

            // The meter and peak text keep updating in Standby listening mode; only the bar and
            // channel animations below stop.
            UpdateRecordingLevelMeter(e.PeakVolume, e.IsSilent);
            UpdateRecordingPeakText();

            // Do not update visualizer from audio events while in Standby listening mode.
            if (_isListening)
                return;

            // The smoothed histories are updated on every event, before any throttle, so a skipped
            // frame never skips a smoothing step. With smoothing factor s, each history moves (1 -
            // s) of the way toward the latest raw peak.
            _lastRawPeak = e.PeakVolume;
            _peakHistory = _peakHistory * PEAK_SMOOTHING + _lastRawPeak * (1.0f - PEAK_SMOOTHING);

            _lastLeftPeak = e.LeftPeak;
            _leftPeakHistory = _leftPeakHistory * PEAK_SMOOTHING + _lastLeftPeak * (1.0f - PEAK_SMOOTHING);

            _lastRightPeak = e.RightPeak;
            _rightPeakHistory = _rightPeakHistory * PEAK_SMOOTHING + _lastRightPeak * (1.0f - PEAK_SMOOTHING);

            // Near-silent input takes its own branch with a separate timestamp and throttle, so
            // ambient frames do not use up the slot for normal updates.
            if (_lastRawPeak < 0.0001f)
            {
                if ((now - _lastAmbientVisualizerUpdate).TotalMilliseconds < AmbientVisualizerThrottleMs)
                {
                    return;
                }

                _lastAmbientVisualizerUpdate = now;
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    // Each ambient frame decays the displayed widths by 0.85 and adds 1.2, which
                    // settles at 1.2 / 0.15 = 8; AnimateChannelIndicatorWidths then clamps that
                    // into the indicator width range. Both channels are shown at minimum active
                    // opacity and any imbalance warning is cleared.
                    _leftIndicatorDisplay = _leftIndicatorDisplay * 0.85 + 1.2;
                    _rightIndicatorDisplay = _rightIndicatorDisplay * 0.85 + 1.2;
                    AnimateAmbientRecordingPulse();
                    AnimateChannelOpacity(ChannelMinimumActiveOpacity, ChannelMinimumActiveOpacity);
                    AnimateChannelIndicatorWidths(_leftIndicatorDisplay, _rightIndicatorDisplay, 120);
                    ApplyStereoBalanceWarningState(isLeftWeak: false, isRightWeak: false);
                });
                return;
            }

            // Audible events are dropped while the last drawn update is still inside the throttle
            // window.
            if ((now - _lastVolumeUpdate).TotalMilliseconds < VisualizerThrottleMs)
            {
                return;
            }

            _lastVolumeUpdate = now;

            // The lambda reads _lastRawPeak and _peakHistory when it runs, not when it is queued,
            // so it draws the newest values even if more events arrived in between.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                if (Bar1 == null) return;

                // Dynamic Gain: Normalize against history to feel responsive even with low inputs
                double effectivePeak = Math.Max(_peakHistory, 0.05f);
                // Example: raw 0.2 with history 0.4 gives rawFactor 0.5 and boostedFactor 0.75.
                // The 0.05 floor stops a tiny history from inflating the ratio, and the ratio is
                // capped at 1.
                double rawFactor = Math.Min(_lastRawPeak / effectivePeak, 1.0);

                // Boost low volumes while compressing peaks
                double boostedFactor = (0.5 + rawFactor * 0.5);

                // Base height is 10.0 everywhere
                double minH = 10.0;
                // Nineteen bars with centerIndex 9 put the top of the bell curve on the middle bar
                // (indexes 0 to 18).
                Rectangle[] bars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8, Bar9, Bar10, Bar11, Bar12, Bar13, Bar14, Bar15, Bar16, Bar17, Bar18, Bar19 };
                int centerIndex = 9;

                // Add a bit more randomness to each bar for a more "alive" look
                double[] barRandoms = new double[bars.Length];
                for (int i = 0; i < bars.Length; i++)
                {
                    barRandoms[i] = 0.3 + _rng.NextDouble() * 0.7;
                }

                for (int i = 0; i < bars.Length; i++)
                {
                    if (bars[i] != null)
                    {
                        int dist = Math.Abs(i - centerIndex);
                        // Gaussian falloff is 1 at the center and exp(-1.62) ≈ 0.20 at the
                        // outermost bars, so edge bars get about a fifth of the motion and noise.
                        // Base height runs from 20 at the center to about 12 at the ends.
                        double falloff = Math.Exp(-(dist * dist) / 50.0);

                        // Worked: the center bar with boostedFactor 0.75 and random 0.6 gets
                        // target 0.45, which AnimateBar turns into 20 + 0.45 × 70 = 51.5 plus up
                        // to 20 of noise, capped at the layout height.
                        double target = boostedFactor * falloff * barRandoms[i];
                        double noise = 20.0 * falloff;
                        // Height is uniform base (10.0) + movement
                        double height = minH + (10.0 * falloff);

                        AnimateBar(bars[i], target, noise, height);
                    }
                }

                // --- Animate Stereo Meters ---
                AnimateChannelIndicators();
            });
        }

        /// <summary>
        /// Called from the near-silent branch, it only acts while a recording is active, and keeps
        /// the bars gently moving instead of frozen.
        /// </summary>
        private void AnimateAmbientRecordingPulse()
        {
            if (!_isRecordingActive || Bar1 == null)
            {
                return;
            }

            var bars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8, Bar9, Bar10, Bar11, Bar12, Bar13, Bar14, Bar15, Bar16, Bar17, Bar18, Bar19 };
            int centerIndex = 9;
            // Dividing the milliseconds of the day by 360 advances the sine phase by one radian
            // every 360 ms. The 0.42 radian step per bar makes the motion travel across the bars
            // as a wave.
            double timeSeed = DateTime.Now.TimeOfDay.TotalMilliseconds / 360.0;

            for (int i = 0; i < bars.Length; i++)
            {
                if (bars[i] == null) continue;

                int dist = Math.Abs(i - centerIndex);
                double falloff = Math.Exp(-(dist * dist) / 55.0);
                double movement = (Math.Sin(timeSeed + i * 0.42) + 1.0) * 0.5;
                // movement lies in 0..1. So the center bar moves between 20 and 24, and the outer
                // bars (falloff ≈ 0.23 with divisor 55) move between about 12.3 and 13.2.
                double targetHeight = 10.0 + 10.0 * falloff + 4.0 * falloff * movement;

                AnimateVisualHeight(
                    bars[i],
                    VisualizerBarLayoutHeight,
                    targetHeight,
                    180,
                    new SineEase { EasingMode = EasingMode.EaseInOut });
            }
        }

        /// <summary>
        /// Converts a 0..1 target factor into a height in the units of VisualizerBarLayoutHeight:
        /// minHeight plus up to 70 for the factor, plus a random 0..noiseRange, capped at the
        /// layout height. That height is turned into a value by ToBottomAnchoredScale and animated
        /// over 80 ms on the ScaleY of the transform from EnsureBottomScaleTransform.
        /// </summary>
        private void AnimateBar(Rectangle bar, double targetFactor, double noiseRange, double minHeight)
        {
            // Give each bar a random offset for "waving" effect
            double noise = (_rng.NextDouble() * noiseRange);
            double targetHeight = minHeight + (targetFactor * 70.0) + noise;

            // Clamp to container bounds (custom height aligned bottom)
            double maxH = VisualizerBarLayoutHeight; // Capping to bar height since it's bottom aligned
            if (targetHeight > maxH) targetHeight = maxH;

            var anim = new DoubleAnimation
            {
                To = ToBottomAnchoredScale(targetHeight, VisualizerBarLayoutHeight),
                Duration = TimeSpan.FromMilliseconds(80),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut, Power = 2.0 }
            };

            // Only the scale moves while the layout height stays fixed, so a Height that drifted
            // from VisualizerBarLayoutHeight is reset first. The 0.1 tolerance avoids rewriting it
            // on every frame.
            if (Math.Abs(bar.Height - VisualizerBarLayoutHeight) > 0.1)
            {
                bar.Height = VisualizerBarLayoutHeight;
            }

            var scaleTransform = EnsureBottomScaleTransform(bar);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// Maps the last left and right peaks to a dB-based 0..1 meter, then to a width of the
        /// minimum plus up to 64 and an opacity of minimum active plus up to 0.28. Widths move 28%
        /// toward their target per call, e.g. from 20 toward 60 gives 31.2; opacities go straight
        /// to their targets.
        /// </summary>
        private void AnimateChannelIndicators()
        {
            if (LeftChannelIndicator == null || RightChannelIndicator == null) return;

            double leftMeter = PeakToMeter(_lastLeftPeak);
            double rightMeter = PeakToMeter(_lastRightPeak);

            double targetLeftWidth = ChannelIndicatorMinWidth + (leftMeter * 64.0);
            double targetRightWidth = ChannelIndicatorMinWidth + (rightMeter * 64.0);

            double targetLeftOpacity = ChannelMinimumActiveOpacity + 0.28 * leftMeter;
            double targetRightOpacity = ChannelMinimumActiveOpacity + 0.28 * rightMeter;

            // Advanced smoothing for organic, liquid-like motion
            _leftIndicatorDisplay = _leftIndicatorDisplay * 0.72 + targetLeftWidth * 0.28;
            _rightIndicatorDisplay = _rightIndicatorDisplay * 0.72 + targetRightWidth * 0.28;

            AnimateChannelIndicatorWidths(_leftIndicatorDisplay, _rightIndicatorDisplay, 110);
            AnimateChannelOpacity(targetLeftOpacity, targetRightOpacity);
            ApplyStereoBalanceWarningState(IsStereoSideWeak(_lastLeftPeak, _lastRightPeak), IsStereoSideWeak(_lastRightPeak, _lastLeftPeak));
        }

        /// <summary>
        /// A side is weak when the other side is louder by at least StereoImbalanceWarningDb.
        /// Nothing is flagged while both sides are under StereoImbalanceActiveFloor. Example: side
        /// 0.1 (-20 dBFS) against other 0.5 (about -6 dBFS) is a gap of about 14 dB.
        /// </summary>
        private static bool IsStereoSideWeak(float sidePeak, float otherPeak)
        {
            if (Math.Max(sidePeak, otherPeak) < StereoImbalanceActiveFloor) return false;
            var sideDb = PeakToDbfs(sidePeak);
            var otherDb = PeakToDbfs(otherPeak);
            return otherDb - sideDb >= StereoImbalanceWarningDb;
        }

        /// <summary>
        /// Peaks at or below 0.000001 map straight to 0. Otherwise dBFS is mapped linearly from
        /// -60..0 to 0..1: peak 0.1 is -20 dBFS and gives 40 / 60 ≈ 0.67, and peak 1 gives 1. Peaks
        /// above 1 give positive dB and are clamped to 1.
        /// </summary>
        private static double PeakToMeter(float peak)
        {
            if (peak <= 0.000001f) return 0;

            // Audio meters are perceived logarithmically. Showing raw linear peak makes
            // stereo-panned content look unnaturally extreme even when both sides are active.
            var db = PeakToDbfs(peak);
            return Math.Clamp((db + 60.0) / 60.0, 0.0, 1.0); // -60 dBFS ... 0 dBFS
        }

        /// <summary>
        /// The 0.001 floor sets the lowest result at -60 dBFS and keeps Log10 away from zero and
        /// negative input; 0.5 gives about -6.02.
        /// </summary>
        private static double PeakToDbfs(float peak)
        {
            return 20.0 * Math.Log10(Math.Max(0.001f, peak));
        }

        /// <summary>
        /// Peaks at or below 0.0001, NaN or infinite take the pending path. The dB figure uses the
        /// overall song peak, but the clip suffix depends on the separate clip peak and is left off
        /// while the recording level is muted.
        /// </summary>
        private string SongPeakToDbfsText(float peak)
        {
            if (peak <= 0.0001f || !float.IsFinite(peak))
            {
                return R("FormatSongPeakLevelPending");
            }

            var db = PeakToDbfs(peak);
            // db is formatted with one decimal in the current culture, so 0.5 shows as -6.0.
            var baseText = RF("FormatSongPeakLevel", db.ToString("0.0"));
            if (!_isRecordingLevelMuted && _currentSongClipPeakVolume >= RecordingClipThreshold)
            {
                baseText += " " + R("StatusRecordingLevelClip");
            }

            return baseText;
        }

        /// <summary>
        /// Clamps each target into the indicator's min..max width and animates Width with a
        /// quadratic ease-out. durationMs is 120 from the ambient branch and 110 from
        /// AnimateChannelIndicators.
        /// </summary>
        private void AnimateChannelIndicatorWidths(double leftWidth, double rightWidth, int durationMs)
        {
            if (LeftChannelIndicator != null)
            {
                var animL = new DoubleAnimation
                {
                    To = Math.Clamp(leftWidth, ChannelIndicatorMinWidth, ChannelIndicatorMaxWidth),
                    Duration = TimeSpan.FromMilliseconds(durationMs),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                LeftChannelIndicator.BeginAnimation(FrameworkElement.WidthProperty, animL);
            }

            if (RightChannelIndicator != null)
            {
                var animR = new DoubleAnimation
                {
                    To = Math.Clamp(rightWidth, ChannelIndicatorMinWidth, ChannelIndicatorMaxWidth),
                    Duration = TimeSpan.FromMilliseconds(durationMs),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                RightChannelIndicator.BeginAnimation(FrameworkElement.WidthProperty, animR);
            }
        }

        /// <summary>
        /// Uses the brand brush from VisualizerContainer's resources, falling back to a fixed amber
        /// when the lookup yields nothing or throws. A weak side gets red on both its bar fill and
        /// its label text.
        /// </summary>
        private void ApplyStereoBalanceWarningState(bool isLeftWeak, bool isRightWeak)
        {
            Brush normalBrush;
            try
            {
                normalBrush = VisualizerContainer?.TryFindResource("BrandSecondarySoftBrush") as Brush
                    ?? new SolidColorBrush(Color.FromRgb(217, 154, 66));
            }
            catch
            {
                normalBrush = new SolidColorBrush(Color.FromRgb(217, 154, 66));
            }

            var warningBrush = new SolidColorBrush(Color.FromRgb(232, 95, 95));

            if (LeftChannelIndicator != null)
                LeftChannelIndicator.Fill = isLeftWeak ? warningBrush : normalBrush;
            if (RightChannelIndicator != null)
                RightChannelIndicator.Fill = isRightWeak ? warningBrush : normalBrush;

            if (LeftChannelLabel != null)
                LeftChannelLabel.Foreground = isLeftWeak ? warningBrush : normalBrush;
            if (RightChannelLabel != null)
                RightChannelLabel.Foreground = isRightWeak ? warningBrush : normalBrush;
        }

        /// <summary>
        /// May be called off the UI thread; it then re-queues itself at Render priority and
        /// returns, so the body below runs only on the dispatcher thread.
        /// </summary>
        private void UpdateRecordingPeakText()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(UpdateRecordingPeakText));
                return;
            }

            if (RecordingPeakText == null) return;

            RecordingPeakText.Visibility = Visibility.Visible;
            var nextText = SongPeakToDbfsText(_currentSongPeakVolume);
            // The colour rule mirrors the clip suffix in SongPeakToDbfsText: red exactly when the
            // level is not muted and the clip peak reached RecordingClipThreshold, otherwise the
            // brand brush or its amber fallback.
            RecordingPeakText.Foreground = _isRecordingLevelMuted || _currentSongClipPeakVolume < RecordingClipThreshold
                ? TryFindResource("BrandSecondaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(217, 154, 66))
                : new SolidColorBrush(Color.FromRgb(232, 95, 95));

            // Text is assigned only when it differs under ordinal comparison, so repeated peak
            // events with the same reading change no property.
            if (!string.Equals(RecordingPeakText.Text, nextText, StringComparison.Ordinal))
            {
                RecordingPeakText.Text = nextText;
            }
        }

        /// <summary>
        /// Both opacities are clamped into the standby..active range first. The same clamped values
        /// then drive the indicator bars and, through SetChannelLabelOpacity, the labels, all over
        /// 130 ms.
        /// </summary>
        private void AnimateChannelOpacity(double leftOpacity, double rightOpacity)
        {
            leftOpacity = Math.Clamp(leftOpacity, ChannelStandbyOpacity, ChannelActiveOpacity);
            rightOpacity = Math.Clamp(rightOpacity, ChannelStandbyOpacity, ChannelActiveOpacity);

            if (LeftChannelIndicator != null)
            {
                var animL = new DoubleAnimation
                {
                    To = leftOpacity,
                    Duration = TimeSpan.FromMilliseconds(130),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                LeftChannelIndicator.BeginAnimation(FrameworkElement.OpacityProperty, animL);
            }

            if (RightChannelIndicator != null)
            {
                var animR = new DoubleAnimation
                {
                    To = rightOpacity,
                    Duration = TimeSpan.FromMilliseconds(130),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                RightChannelIndicator.BeginAnimation(FrameworkElement.OpacityProperty, animR);
            }

            SetChannelLabelOpacity(leftOpacity, rightOpacity);
        }

        /// <summary>
        /// The clamp is repeated here, so the labels stay in range whatever values are passed.
        /// </summary>
        private void SetChannelLabelOpacity(double leftOpacity, double rightOpacity)
        {
            if (LeftChannelLabel != null)
            {
                var animL = new DoubleAnimation
                {
                    To = Math.Clamp(leftOpacity, ChannelStandbyOpacity, ChannelActiveOpacity),
                    Duration = TimeSpan.FromMilliseconds(130),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                LeftChannelLabel.BeginAnimation(FrameworkElement.OpacityProperty, animL);
            }

            if (RightChannelLabel != null)
            {
                var animR = new DoubleAnimation
                {
                    To = Math.Clamp(rightOpacity, ChannelStandbyOpacity, ChannelActiveOpacity),
                    Duration = TimeSpan.FromMilliseconds(130),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                RightChannelLabel.BeginAnimation(FrameworkElement.OpacityProperty, animR);
            }
        }

        /// <summary>
        /// The window handle exists only from SourceInitialized on, so this is the first point
        /// where the message hook and the native DWM corner preference can be applied.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WindowProc);
            ApplyWindowCornerTreatment();
        }

        /// <summary>
        /// Returns zero and leaves handled untouched, so every message goes on to normal
        /// processing.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Left button only. A double-click toggles between maximized and normal unless resizing is
        /// disabled; a single press starts dragging the window.
        /// </summary>
        private void TitleBar_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (e.ClickCount == 2 && ResizeMode != ResizeMode.NoResize)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                return;
            }

            try
            {
                DragMove();
            }
            catch
            {
                // Ignore drag failures when the OS or a busy input state rejects the move request.
            }
        }

        private void MinButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Same toggle rule as the title bar double-click, including doing nothing when ResizeMode
        /// is NoResize.
        /// </summary>
        private void MaxButton_Click(object? sender, RoutedEventArgs e)
        {
            if (ResizeMode == ResizeMode.NoResize)
            {
                return;
            }

            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// Updates the maximize button's glyph and tooltip, then sets the size limits for the new
        /// state, and ends every path by reapplying the corner treatment.
        /// </summary>
        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            if (MaxButton != null)
            {
                MaxButton.Content = WindowState == WindowState.Maximized ? "❒" : "□";
                // SetResourceReference keeps the tooltip bound to the resource key, so it follows
                // later resource changes.
                MaxButton.SetResourceReference(ToolTipProperty,
                    WindowState == WindowState.Maximized ? "ToolTipWindowRestore" : "ToolTipWindowMaximize");
            }

            if (WindowState == WindowState.Maximized)
            {
                try
                {
                    // The monitor work area excludes the taskbar and is in physical pixels;
                    // dividing by the DPI scale gives device-independent units. Example: a 2560 ×
                    // 1400 px work area at scale 1.5 gives 1706.7 × 933.3, which limits the
                    // maximized window to that monitor's work area.
                    var hmon = MonitorFromWindow(new WindowInteropHelper(this).Handle, 2); // MONITOR_DEFAULTTONEAREST
                    if (hmon != IntPtr.Zero)
                    {
                        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                        if (GetMonitorInfo(hmon, ref monitorInfo))
                        {
                            var workArea = monitorInfo.rcWork;
                            var dpi = VisualTreeHelper.GetDpi(this);
                            double dpiX = dpi.DpiScaleX;
                            double dpiY = dpi.DpiScaleY;

                            double maxW = (workArea.Right - workArea.Left) / dpiX;
                            double maxH = (workArea.Bottom - workArea.Top) / dpiY;

                            this.MaxWidth = maxW;
                            this.MaxHeight = maxH;

                            LogService.Info($"[DPI-Max] StateChanged: Screen work area {workArea.Right - workArea.Left}x{workArea.Bottom - workArea.Top}px, DPI scale {dpiX:F2}x{dpiY:F2}, MaxSize(DIP): {maxW:F0}x{maxH:F0}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warning("[DPI-Max] Failed to adjust max size: " + ex.Message);
                }
            }
            else if (WindowState == WindowState.Normal)
            {
                // Restoring lifts the maximize cap so the window can be resized freely again.
                this.MaxWidth = double.PositiveInfinity;
                this.MaxHeight = double.PositiveInfinity;

                // Deferred to Loaded priority so it runs after the restore layout pass. It only
                // grows the window, and only up to a MinWidth or MinHeight that is positive.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        bool adjusted = false;
                        if (this.Width < this.MinWidth && this.MinWidth > 0)
                        {
                            this.Width = this.MinWidth;
                            adjusted = true;
                        }

                        if (this.Height < this.MinHeight && this.MinHeight > 0)
                        {
                            this.Height = this.MinHeight;
                            adjusted = true;
                        }

                        if (adjusted)
                        {
                            LogService.Info($"[DPI-Max] Restored window adjusted to minimum size: {this.Width}x{this.Height}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning("[DPI-Max] Failed to adjust restored size: " + ex.Message);
                    }
                }), DispatcherPriority.Loaded);
            }

            ApplyWindowCornerTreatment();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyWindowCornerTreatment();
        }

        /// <summary>
        /// Maximized windows get square corners (radius 0). Otherwise WindowCornerRadius goes to
        /// the surface border, the WindowChrome, the opacity mask and the DWM preference, keeping
        /// all four consistent. It runs on size changes too, because the mask is built from the
        /// surface's current size.
        /// </summary>
        private void ApplyWindowCornerTreatment()
        {
            double borderRadius = WindowState == WindowState.Maximized ? 0 : WindowCornerRadius;
            if (WindowSurface != null)
            {
                WindowSurface.CornerRadius = new CornerRadius(borderRadius);
            }

            var chrome = WindowChrome.GetWindowChrome(this);
            if (chrome != null)
            {
                chrome.CornerRadius = new CornerRadius(borderRadius);
            }

            UpdateWindowSurfaceMask(borderRadius);
            TryApplyNativeWindowCornerPreference(borderRadius > 0);
        }

        /// <summary>
        /// Rebuilds only the opacity mask, with the same radius rule as ApplyWindowCornerTreatment.
        /// </summary>
        private void UpdateWindowSurfaceClip()
        {
            UpdateWindowSurfaceMask(WindowState == WindowState.Maximized ? 0 : WindowCornerRadius);
        }

        /// <summary>
        /// Masks the surface with a white rounded rectangle of its current ActualWidth ×
        /// ActualHeight, so content outside the rounded corners turns transparent. No mask is set
        /// when maximized, when radius is zero or less, or before layout has given a non-zero size.
        /// </summary>
        private void UpdateWindowSurfaceMask(double radius)
        {
            if (WindowSurface == null) return;
            if (radius <= 0 || WindowState == WindowState.Maximized)
            {
                WindowSurface.OpacityMask = null;
                return;
            }

            var width = WindowSurface.ActualWidth;
            var height = WindowSurface.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                WindowSurface.OpacityMask = null;
                return;
            }

            var rect = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
            var drawing = new GeometryDrawing(Brushes.White, null, rect);
            // Absolute viewport units with Stretch.None keep the geometry at exact surface
            // coordinates instead of scaling it, so the corner radius is not distorted.
            WindowSurface.OpacityMask = new DrawingBrush(drawing)
            {
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, width, height)
            };
        }

        /// <summary>
        /// Does nothing until the window has a handle, and the DWM result code is not checked.
        /// </summary>
        private void TryApplyNativeWindowCornerPreference(bool rounded)
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                int preference = rounded ? (int)DwmWindowCornerPreference.Round : (int)DwmWindowCornerPreference.DoNotRound; // 2 = rounded, 1 = do not round
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
            }
            catch
            {
                // Optional DWM treatment only; chrome corner radius remains the fallback.
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Restores to normal first so the new size and position take effect, then centers a 1200 ×
        /// 620 window in SystemParameters.WorkArea, the primary monitor's work area. Example: a
        /// 1920 × 1040 work area at the origin puts the window at Left 360, Top 210.
        /// </summary>
        private void ResetWindowLayout_Click_Impl(object sender, RoutedEventArgs e)
        {
            try
            {
                var wasMaximized = WindowState == WindowState.Maximized;
                WindowState = WindowState.Normal;
                Width = 1200;
                Height = 620;
                var workArea = SystemParameters.WorkArea;
                Left = workArea.Left + (workArea.Width - Width) / 2;
                Top = workArea.Top + (workArea.Height - Height) / 2;

                if (wasMaximized)
                {
                    LogService.Info("[UI] Reset window layout requested from maximized state, deferring column reset until layout stabilizes.");
                }

                // The grid reset is deferred to Loaded priority so it runs after the new window
                // size has been laid out. Layout is forced before and after the column reset, and
                // the grid's horizontal scroll goes back to 0.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateLayout();
                        LibraryGrid?.UpdateLayout();
                        FindVisualChild<ScrollViewer>(LibraryGrid)?.ScrollToHorizontalOffset(0);
                        ResetLibraryColumnLayoutToDefault(true);
                        ApplyLibraryColumnHeadersFromResources();
                        LibraryGrid?.UpdateLayout();
                        LogService.Info($"[UI] Reset window layout applied: Window={Width:F0}x{Height:F0}, Position=({Left:F0},{Top:F0})");
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning("[UI] Deferred reset window layout failed: " + ex.Message);
                    }
                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                LogService.Warning("[UI] Reset window layout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the sizing to WindowScreenAdapter.EnsureFitsWorkArea, then logs the resulting
        /// bounds and minimum size.
        /// </summary>
        private void EnsureWindowOnScreen()
        {
            WindowScreenAdapter.EnsureFitsWorkArea(this, true, false, 0.95, 0.95);
            LogService.Info($"[DPI] Final window: Left={Left:F0}, Top={Top:F0}, Width={Width:F0}, Height={Height:F0}, Min={MinWidth:F0}x{MinHeight:F0}");
        }
    }
}
