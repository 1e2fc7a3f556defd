/*
 * Manages four parts of the main window's behaviour: the recording timer display, the pulsing
 * record button, the choice of which application's audio to record, and the settings save button
 * with its debounced auto-save. Control events flow into OnSettingChanged. That handler marks the
 * settings dirty and restarts _autoSaveTimer. When the timer fires, OnAutoSaveTimer_Tick runs
 * PerformAutoSaveAsync and moves the button through saving, saved, deferred or error looks. The
 * _refreshingApplicationSources flag is shared by the source methods so that selection changes
 * made by code are not treated as user edits. InitializeAutoSaveSystem must run before edits can
 * reach the timer, because it creates the timer and attaches the listeners.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using PrivoTra.Controls;
using PrivoTra.Core.Models;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SysTimer = System.Timers.Timer;
using System.Windows.Threading;
using System.Net.Http;
using System.Threading;
namespace PrivoTra
{
    public partial class MainWindow
    {
        #region AnimTimer

        /// <summary>
        /// Runs only while a recording placeholder exists. It refreshes the placeholder's status
        /// and duration and the on-screen timer text. Once no placeholder is left, it stops the
        /// timer so the timer does not keep ticking while nothing is recording.
        /// </summary>
        private void AnimTimer_Tick(object sender, EventArgs e)
        {
            var hasActiveRecording = false;

            if (_recordingPlaceholder != null)
            {
                hasActiveRecording = true;
                _recordingPlaceholder.RecognitionStatus = "Recording";

                // Elapsed time is measured on the wall clock from _uiRecordingStartTime, not taken
                // from the recording service. Both the placeholder duration and the label come
                // from this one value.
                var uiElapsed = DateTime.Now - _uiRecordingStartTime;
                _recordingPlaceholder.DurationSeconds = uiElapsed.TotalSeconds;

                if (RecordingTimerLabel != null)
                {
                    RecordingTimerLabel.Visibility = Visibility.Visible;
                    UpdateCurrentRecordingStatusLabel();
                    // The hours field appears only from one hour on. For example, 75 seconds gives
                    // "01:15" and 3725 seconds gives "01:02:05".
                    var timerStr = uiElapsed.TotalHours >= 1
                        ? uiElapsed.ToString("hh\\:mm\\:ss")
                        : uiElapsed.ToString("mm\\:ss");
                    // The Text is written only when the formatted string actually changes. Ticks
                    // that fall inside the same displayed second then cause no text update.
                    if (!string.Equals(RecordingTimerLabel.Text, timerStr, StringComparison.Ordinal))
                    {
                        RecordingTimerLabel.Text = timerStr;
                    }
                }
            }

            // Stopping here is what ends the tick loop. Clearing _recordingPlaceholder elsewhere
            // is enough to stop the timer on its next tick.
            if (!hasActiveRecording)
            {
                StopAnimTimer();
            }
        }

        #endregion
        #region Start/Stop Record Button Animation

        /// <summary>
        /// The ring lives inside StartButton's template, so it can only be found after the template
        /// is applied. A missing template or a missing PulseRing makes this a silent no-op.
        /// Together the animations grow the ring from 1.0 to 1.3 times its size while fading it
        /// from 0.6 to 0 opacity, every 1.5 seconds, forever. The storyboard is kept in a field so
        /// StopRecordButtonPulseAnimation can end it.
        /// </summary>
        private void StartRecordButtonPulseAnimation()
        {
            try
            {
                var template = StartButton.Template;
                if (template == null) return;

                // Find the PulseRing element in the button's template
                var pulseRing = template.FindName("PulseRing", StartButton) as System.Windows.Shapes.Ellipse;
                if (pulseRing == null) return;

                // Create scale animations for pulse effect
                var scaleXAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.3,
                    Duration = TimeSpan.FromSeconds(1.5),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                var scaleYAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.3,
                    Duration = TimeSpan.FromSeconds(1.5),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // Create opacity animation
                var opacityAnimation = new DoubleAnimation
                {
                    From = 0.6,
                    To = 0.0,
                    Duration = TimeSpan.FromSeconds(1.5),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // Create storyboard
                _recordButtonPulseStoryboard = new Storyboard();

                Storyboard.SetTarget(scaleXAnimation, pulseRing);
                // This path requires PulseRing's RenderTransform to be a ScaleTransform. If it is
                // not, Begin throws, and the catch below only logs a warning.
                Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));

                Storyboard.SetTarget(scaleYAnimation, pulseRing);
                Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));

                Storyboard.SetTarget(opacityAnimation, pulseRing);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

                _recordButtonPulseStoryboard.Children.Add(scaleXAnimation);
                _recordButtonPulseStoryboard.Children.Add(scaleYAnimation);
                _recordButtonPulseStoryboard.Children.Add(opacityAnimation);

                _recordButtonPulseStoryboard.Begin();
                LogService.Info("[UI] Record button pulse animation started");
            }
            catch (Exception ex)
            {
                LogService.Warning($"[UI] Failed to start pulse animation: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops and drops the storyboard that StartRecordButtonPulseAnimation stored. When no
        /// pulse is running, the field is null and nothing happens.
        /// </summary>
        private void StopRecordButtonPulseAnimation()
        {
            try
            {
                if (_recordButtonPulseStoryboard != null)
                {
                    _recordButtonPulseStoryboard.Stop();
                    _recordButtonPulseStoryboard = null;
                    LogService.Info("[UI] Record button pulse animation stopped");
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"[UI] Failed to stop pulse animation: {ex.Message}");
            }
        }

        #endregion
        #region Application Audio Source

        /// <summary>
        /// The combo box is looked up in SettingsView on every access rather than cached.
        /// </summary>
        private ComboBox ApplicationSourceComboBox => SettingsView.GetNamedControl<ComboBox>("ApplicationSourceComboBox");

        /// <summary>
        /// The refresh flag is held for the whole setup, so SelectionChanged events raised while
        /// the combo boxes are filled are ignored. _selectedApplicationSource is cleared first,
        /// which makes RefreshApplicationSources resolve the choice from the saved path, PID and
        /// start ticks instead of from an earlier object.
        /// </summary>
        private void InitializeApplicationSources()
        {
            _refreshingApplicationSources = true;
            try
            {
                _recordSelectedApplication = _appSettings!.RecordSelectedApplication;
                _selectedApplicationSource = null;

                var unsupported = SettingsView.GetNamedControl<TextBlock>("ApplicationSourceUnsupportedText");
                // The "unsupported" notice is shown exactly when ProcessLoopbackBackend reports
                // that per-process loopback capture is not available.
                unsupported.Visibility = ProcessLoopbackBackend.IsSupported ? Visibility.Collapsed : Visibility.Visible;

                RefreshApplicationSources();
                UpdateRecordingDeviceAvailability();
            }
            finally
            {
                _refreshingApplicationSources = false;
            }
        }

        internal void RefreshApplicationSources()
        {
            if (_appSettings == null) return;

            // Guard against re-entrant SelectionChanged while we are rebuilding
            // the source selection.
            var wasRefreshing = _refreshingApplicationSources;
            _refreshingApplicationSources = true;
            try
            {
                var currentApplication = _selectedApplicationSource;
                // The identity to look for comes from the current selection when there is one.
                // Otherwise it comes from the saved settings, field by field.
                var desiredPath = currentApplication?.ExecutablePath ?? _appSettings!.RecordingApplicationPath;
                var desiredPid = currentApplication?.ProcessId ?? _appSettings!.RecordingApplicationPid;
                var desiredStartTicks = currentApplication?.StartTicks ?? _appSettings!.RecordingApplicationStartTicks;

                // Lists the live audio sources and lets ApplicationSourceResolver pick the entry
                // that matches the desired path, PID and start ticks.
                var detectedSources = ApplicationAudioSources.List().ToList();
                var resolvedSource = ApplicationSourceResolver.Resolve(
                    detectedSources,
                    desiredPath,
                    desiredPid,
                    desiredStartTicks);

                // When no live source matches but a path is saved, a placeholder entry is built
                // from the saved PID, ticks and path and added to the list. The saved choice then
                // stays visible and selected even while that application is not running. An empty
                // or whitespace path leaves the selection null.
                if (resolvedSource == null && !string.IsNullOrWhiteSpace(desiredPath))
                {
                    var selectedFileName = System.IO.Path.GetFileNameWithoutExtension(desiredPath);
                    resolvedSource = new ApplicationAudioSource(
                        desiredPid,
                        desiredStartTicks,
                        desiredPath,
                        ApplicationSourcePresentation.ResolveName(desiredPath, selectedFileName));
                    detectedSources.Add(resolvedSource);
                }

                // Sorting happens after any placeholder is added, so it is ordered together with
                // the detected sources.
                _applicationSources = ApplicationSourceOrdering.Sort(detectedSources);
                _selectedApplicationSource = resolvedSource;
                UpdateRecordSourceSelection();
            }
            catch (Exception ex)
            {
                // The list and the selection are assigned only after enumeration succeeds. A
                // failure therefore leaves the previous values in place and is only logged.
                LogService.Error("[UI] Cannot enumerate application audio sources", ex);
            }
            finally
            {
                _refreshingApplicationSources = wasRefreshing;
            }
        }

        /// <summary>
        /// Picking a specific application disables the recording-device selector, because the two
        /// choices are exclusive.
        /// </summary>
        private void UpdateRecordingDeviceAvailability()
        {
            RecordingDeviceComboBox.IsEnabled = !_recordSelectedApplication;
        }

        /// <summary>
        /// Shared handler for the settings-page and record-page source combo boxes. It ignores
        /// events raised during a refresh, events from a disabled combo, events during an active
        /// recording, and events for disabled or non-RecordingSourceOption items. Both combos are
        /// then set to the same option under the guard flag, so the mirrored SelectionChanged
        /// events return early.
        /// </summary>
        internal void CaptureSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_appSettings == null || _refreshingApplicationSources ||
                sender is not ComboBox captureComboBox ||
                captureComboBox.SelectedItem is not RecordingSourceOption option ||
                !captureComboBox.IsEnabled ||
                _recordingService?.IsRecording == true ||
                !option.IsEnabled)
            {
                return;
            }

            _refreshingApplicationSources = true;
            try
            {
                // An option with a null Source stands for device recording. In that case
                // _selectedApplicationSource is kept, so switching back to application capture can
                // restore the earlier application.
                _recordSelectedApplication = option.Source != null;
                if (option.Source != null)
                    _selectedApplicationSource = option.Source;
                ApplicationSourceComboBox.SelectedItem = option;
                RecordSourceComboBox.SelectedItem = option;
                SetApplicationSourceNoticeVisible(false);
                UpdateRecordingDeviceAvailability();
            }
            finally
            {
                _refreshingApplicationSources = false;
            }

            // Called outside the guarded block so the change goes through the normal dirty-state
            // and auto-save path. The capture combos are not in AttachAutoSaveListeners, so this
            // call is their only route to auto-save.
            OnSettingChanged(sender, e);
        }

        /// <summary>
        /// Copies the in-memory source choice into _appSettings before saving. With no application
        /// selected, the previously stored path, PID and start ticks are left unchanged.
        /// </summary>
        private void ReadApplicationSourceSettings()
        {
            _appSettings!.RecordSelectedApplication = _recordSelectedApplication;

            if (_selectedApplicationSource != null)
            {
                _appSettings.RecordingApplicationPath = _selectedApplicationSource.ExecutablePath;
                _appSettings.RecordingApplicationPid = _selectedApplicationSource.ProcessId;
                _appSettings.RecordingApplicationStartTicks = _selectedApplicationSource.StartTicks;
            }
        }

        /// <summary>
        /// Locks or unlocks source editing on both the settings page and the record page together.
        /// </summary>
        private void SetApplicationSourceEditingEnabled(bool enabled)
        {
            // Never leave the record page's own warning visible after returning
            // to Settings.
            if (!enabled) SetApplicationSourceNoticeVisible(false);
            SettingsView.GetNamedControl<StackPanel>("ApplicationSourceSettingsPanel").IsEnabled = enabled;
            RecordSourceComboBox.IsEnabled = enabled;
        }

        /// <summary>
        /// The hint text is refreshed only when the notice is being shown, so it names the
        /// currently selected source.
        /// </summary>
        private void SetApplicationSourceNoticeVisible(bool visible)
        {
            if (visible) RefreshApplicationSourceNoticeHint();
            RecordView.GetNamedControl<Border>("ApplicationSourceNotice").Visibility =
                visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshApplicationSourceNoticeHint()
        {
            string? sourceName = _selectedApplicationSource?.Name;
            // Without a usable source name, the generic unavailable message is shown. Otherwise
            // the name is inserted into the format string.
            RecordView.GetNamedControl<TextBlock>("ApplicationSourceNoticeHint").Text =
                string.IsNullOrWhiteSpace(sourceName) ? R("ErrApplicationSourceUnavailable") : RF("SourceUnavailableHintFmt", sourceName);
        }


        #endregion
        #region Save Button and Dirty State

        /// <summary>
        /// Entry point for every tracked control change. Changes are ignored entirely while
        /// initializing or while auto-save is suppressed. The section indicator is recorded even
        /// when auto-save is inactive. Stopping and then starting the timer restarts its countdown,
        /// so a burst of edits produces a single save once the controls have been quiet for
        /// AUTO_SAVE_DELAY_MS.
        /// </summary>
        internal void OnSettingChanged(object sender, EventArgs e)
        {
            if (_isInitializing || _suppressAutoSave) return;

            // Only the organize checkboxes affect the generated file name, so only they trigger a
            // preview refresh.
            if (sender == OrganizeByDateCheckBox
                || sender == OrganizeFilesCheckBox
                || sender == OrganizeWavCheckBox)
                UpdateFilenamePreview();

            _lastChangedSectionIndicator = ResolveIndicatorForSender(sender);

            if (!_autoSaveActive) return;

            ShowHeaderSaveIndicators();
            _lastSettingChangeTime = DateTime.Now;
            _hasPendingAutoSave = true;
            MarkSettingsDirty();

            _autoSaveTimer?.Stop();
            _autoSaveTimer?.Start();
        }


        /// <summary>
        /// Clearing _hasPendingAutoSave matters as well as stopping the timer. A tick that still
        /// arrives will see nothing pending and return.
        /// </summary>
        private void CancelPendingAutoSave()
        {
            _hasPendingAutoSave = false;
            _autoSaveTimer?.Stop();
        }

        private void MarkSettingsDirty()
        {
            if (_settingsDirty) return;

            ActivateSaveButton();
        }

        /// <summary>
        /// Returns the button to its clean, disabled look. The template is built in code with a
        /// fixed orange Border background, so the button's own Background property has no visible
        /// effect under it. The label comes from the BtnSave resource, with "Save" as the fallback.
        /// </summary>
        private void ResetSettingsDirty()
        {
            _hasPendingAutoSave = false;
            _autoSaveTimer?.Stop();
            _settingsDirty = false;

            SaveSettingsButton.IsEnabled = false;

            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BF6F00")!));
            borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(20, 10, 20, 10));

            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);

            template.VisualTree = borderFactory;

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(20, 10, 20, 10)));

            SaveSettingsButton.Style = style;
            _saveButtonVisualState = SaveButtonVisualState.Default;

            var stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
                        
            stack.Children.Add(new TextBlock
            {
                Text = Application.Current.TryFindResource("BtnSave")?.ToString() ?? "Save",
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = new SolidColorBrush(Colors.White)
            });

            SaveSettingsButton.Content = stack;
        }

        #endregion
        #region Auto-Save System

        private void InitializeAutoSaveSystem()
        {
            // Marking initialization makes OnSettingChanged ignore any events raised while the
            // timer and listeners are being set up.
            _isInitializing = true;
            try
            {
                _autoSaveTimer = new DispatcherTimer();

                _autoSaveTimer.Interval = TimeSpan.FromMilliseconds(AUTO_SAVE_DELAY_MS);
                _autoSaveTimer.Tick += OnAutoSaveTimer_Tick;

                AttachAutoSaveListeners();

                LogService.Info("[AutoSave] Auto-save system initialized with 1.5s debounce delay");
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Every listed control routes to OnSettingChanged. Checkboxes need both Checked and
        /// Unchecked, because each event fires for only one direction.
        /// </summary>
        private void AttachAutoSaveListeners()
        {
            OutputLocationTextBox.TextChanged += OnSettingChanged;
            MinSongLengthTextBox.TextChanged += OnSettingChanged;
            MinDurationTextBox.TextChanged += OnSettingChanged;
            SilenceThresholdTextBox.TextChanged += OnSettingChanged;
            SilenceDurationTextBox.TextChanged += OnSettingChanged;
            OrganizeWavCheckBox.Checked += OnSettingChanged;
            OrganizeWavCheckBox.Unchecked += OnSettingChanged;
            OrganizeFilesCheckBox.Checked += OnSettingChanged;
            OrganizeFilesCheckBox.Unchecked += OnSettingChanged;
            OrganizeByDateCheckBox.Checked += OnSettingChanged;
            OrganizeByDateCheckBox.Unchecked += OnSettingChanged;
            ContinueTrackNumberingCheckBox.Checked += OnSettingChanged;
            ContinueTrackNumberingCheckBox.Unchecked += OnSettingChanged;
            AutoMergeSplitFragmentsCheckBox.Checked += OnSettingChanged;
            AutoMergeSplitFragmentsCheckBox.Unchecked += OnSettingChanged;
            NormalizeLoudnessCheckBox.Checked += OnSettingChanged;
            NormalizeLoudnessCheckBox.Unchecked += OnSettingChanged;
            PreventSleepCheckBox.Checked += OnSettingChanged;
            PreventSleepCheckBox.Unchecked += OnSettingChanged;
            FormatComboBox.SelectionChanged += OnSettingChanged;
            BitrateComboBox.SelectionChanged += OnSettingChanged;
            FlacCompressionComboBox.SelectionChanged += OnSettingChanged;
            RecordingDeviceComboBox.SelectionChanged += OnSettingChanged;
            SmtcSourceComboBox.SelectionChanged += OnSettingChanged;
        }

        /// <summary>
        /// Acts only on the clean-to-dirty transition. Callers that want the dirty look rebuilt
        /// must clear _settingsDirty first, as the deferred path in OnAutoSaveTimer_Tick does. The
        /// leading checkmark is created hidden at zero opacity, and SaveCheckMark is hidden as
        /// well.
        /// </summary>
        private void ActivateSaveButton()
        {
            if (!_settingsDirty)
            {
                _settingsDirty = true;
                SaveSettingsButton.IsEnabled = true;
                _saveButtonVisualState = SaveButtonVisualState.Dirty;

                SaveSettingsButton.Style = (Style)FindResource("AccentButtonStyle");

                SaveSettingsButton.Background = _activeColor;

                var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                var dot = new TextBlock
                {
                    Text = "✔ ",
                    FontWeight = FontWeights.Bold,
                    Opacity = 0,
                    Visibility = Visibility.Hidden,
                    FontSize = 15
                };

                var label = new TextBlock
                {
                    Text = Application.Current.TryFindResource("BtnSave")?.ToString() ?? "Save",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15
                };

                stack.Children.Add(dot);
                stack.Children.Add(label);

                SaveSettingsButton.Content = stack;
                SaveCheckMark.Visibility = Visibility.Hidden;
                SaveCheckMark.Opacity = 0;
            }
        }

        private async void OnAutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped at once, so each debounce period produces at most one save
            // attempt. The next edit starts a new countdown.
            _autoSaveTimer?.Stop();

            // Pending work can be cancelled between scheduling and the tick, for example by
            // CancelPendingAutoSave or ResetSettingsDirty.
            if (!_hasPendingAutoSave)
                return;

            try
            {
                ShowAutoSavingState();

                // A false result is treated as deferred rather than failed. _settingsDirty is
                // cleared so ActivateSaveButton passes its guard and rebuilds the dirty look. The
                // saving pulse is removed by passing a null animation, and opacity is reset to 1.
                // _hasPendingAutoSave stays true.
                if (!await PerformAutoSaveAsync())
                {
                    _settingsDirty = false;
                    SaveSettingsButton.BeginAnimation(OpacityProperty, null);
                    SaveSettingsButton.Opacity = 1;
                    ActivateSaveButton();
                    LogService.Info("[AutoSave] Deferred: output path is still being edited");
                    return;
                }

                ShowSavedState();

                _hasPendingAutoSave = false;
                LogService.Info("[AutoSave] Settings auto-saved successfully");
            }
            catch (Exception saveEx)
            {
                LogService.Error("[AutoSave] Auto-save failed", saveEx);
                ShowAutoSaveError(saveEx.Message);
            }
        }

        /// <summary>
        /// The button is disabled while saving so a manual save cannot overlap the auto-save.
        /// </summary>
        private void ShowAutoSavingState()
        {
            SaveSettingsButton.IsEnabled = false;
            SaveSettingsButton.Background = _savingColor;
            _saveButtonVisualState = SaveButtonVisualState.Saving;

            // With AutoReverse, each repeat fades to 0.4 and back over 1.6 seconds. Four repeats
            // cap the pulse at 6.4 seconds if it is not cleared sooner.
            var pulseAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.4,
                Duration = TimeSpan.FromMilliseconds(800),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(4)
            };

            SaveSettingsButton.Content = CreateSaveButtonContent(R("AutoSaveSaving"), showCheckmark: false);
            SaveSettingsButton.BeginAnimation(OpacityProperty, pulseAnimation);
        }

        /// <summary>
        /// Uses the same code-built fixed-colour template as ResetSettingsDirty, but with a saved
        /// label. The opacity animation is cleared and opacity set to 1, so a pulse still running
        /// from ShowAutoSavingState does not continue on the saved button.
        /// </summary>
        private void ShowSavedState()
        {
            _settingsDirty = false;
            SaveSettingsButton.IsEnabled = false;
            _saveButtonVisualState = SaveButtonVisualState.Saved;

            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            borderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BF6F00")!));
            borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(20, 10, 20, 10));

            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);

            template.VisualTree = borderFactory;

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(20, 10, 20, 10)));

            SaveSettingsButton.Style = style;

            var dot = new TextBlock
            {
                Text = "✔ ",
                FontWeight = FontWeights.Bold,
                Opacity = 1,
                Visibility = Visibility.Visible,
                FontSize = 15,
                Foreground = new SolidColorBrush(Colors.White)
            };

            var stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            stack.Children.Add(dot);
            stack.Children.Add(new TextBlock
            {
                Text = "Saved",
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = new SolidColorBrush(Colors.White)
            });

            SaveSettingsButton.Content = stack;
            // This assignment replaces the stack set just above, so the content that stays visible
            // comes from CreateSaveButtonContent.
            SaveSettingsButton.Content = CreateSaveButtonContent(R("AutoSaveSaved"), showCheckmark: true, new SolidColorBrush(Colors.White));
            SaveSettingsButton.BeginAnimation(OpacityProperty, null);
            SaveSettingsButton.Opacity = 1;
        }

        /// <summary>
        /// The button is enabled again so a manual save stays possible after the failure. The
        /// message is shown as a toast as well as on the button.
        /// </summary>
        private void ShowAutoSaveError(string details)
        {
            SaveSettingsButton.IsEnabled = true;
            SaveSettingsButton.Background = new SolidColorBrush(Colors.OrangeRed);
            _saveButtonVisualState = SaveButtonVisualState.Error;
            SaveSettingsButton.Content = CreateSaveButtonContent(R("AutoSaveFailed"), showCheckmark: false);
            SaveSettingsButton.Content = CreateSaveButtonContent("⚠ " + R("AutoSaveFailed"), showCheckmark: false);
            SaveSettingsButton.Content = CreateSaveButtonContent("⚠ " + R("AutoSaveFailed"), showCheckmark: false);

            // A null details string is reported as "Unknown error". If the resource lookup returns
            // null, an inline format string is used instead.
            string message = string.Format(R("ErrSettingsSaveFailed") ?? "Failed to save settings: {0}", details ?? "Unknown error");
            ShowToast(message, StatusMessageType.Error);

            // After 3 seconds, the one-shot timer calls ActivateSaveButton. That call rebuilds the
            // dirty look only if _settingsDirty is false by then.
            var dismissTimer = new DispatcherTimer();
            dismissTimer.Interval = TimeSpan.FromSeconds(3);
            dismissTimer.Tick += (s, e) =>
            {
                // Stopping inside the handler makes the timer fire exactly once.
                dismissTimer.Stop();
                ActivateSaveButton();
            };
            dismissTimer.Start();
        }

        #endregion
    }
}
