/*
 * Keeps the main window's recording screen in step with the recording service. It reacts to the
 * service's start, stop, pause, actual-start and state-change events and to the Start and Stop
 * buttons, and it drives button enable flags and tags, the status dot, the timer label, the
 * visualizer, the level meter and the status text. State changes are numbered under a lock and
 * applied on the UI thread, and only the newest one is applied. A temporary placeholder card is
 * inserted into _uiTracks when the service enters Recording. That card is promoted or removed when
 * a segment pauses or the service stops, and both paths use the shared wav-path and correlation-id
 * fields. The file also exposes the RecordView's named controls as properties and builds the
 * capture-source combo box items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace PrivoTra;
public partial class MainWindow
{
    /// <summary>
    /// Undoes what ShowRecordingStartingUi set when a start attempt fails. The flags and the
    /// pending play-after-stop track are cleared on the calling thread, and the control changes are
    /// sent to the UI thread.
    /// </summary>
    private void RestoreFailedRecordingStartUi()
    {
        // Sleep is re-allowed whether or not PreventSleep was called. OnRecordingStopped does the
        // same, so stop paths do not depend on the PreventSleepWhileRecording setting.
        PowerManager.AllowSleep();
        _isRecordingActive = false;
        _isListening = false;
        // Dropping the pending track here means a failed start never triggers the PlayTrack call
        // that ApplyIdleUI makes after a real stop.
        _pendingTrackToPlayAfterRecordingStops = null;
        RunOnUiThread(() =>
        {
            SetApplicationSourceEditingEnabled(true);
            SetPersistentStatusByKey("StatusReady");
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            StartButton.Tag = "Idle";
            StopButton.Tag = "Idle";
            StopRecordButtonPulseAnimation();
            SetVisualizerStandbyState();
            if (RecordingStatusDot != null)
            {
                // Passing null removes any running opacity animation, which is needed before the
                // local Opacity value can take effect; otherwise the pulse from
                // ApplyRecordingActiveUI would keep overriding it.
                RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, null);
                RecordingStatusDot.Opacity = 1.0;
                RecordingStatusDot.Visibility = System.Windows.Visibility.Hidden;
            }

            if (RecordingTimerLabel != null)
            {
                RecordingTimerLabel.Visibility = System.Windows.Visibility.Hidden;
                RecordingTimerLabel.Text = "00:00";
            }
        });
    }
    // 中文说明：录音服务自行停止后把按钮、占位卡、进度和底部统计恢复到空闲态。
    private void OnRecordingStopped(object? sender, EventArgs e)
    {
        // Called before marshalling so the power request is released even while the UI thread is
        // busy.
        PowerManager.AllowSleep();
        RunOnUiThread(() =>
        {
            LogService.Info(
                $"[Placeholder] OnRecordingStopped(UI) Thread={Environment.CurrentManagedThreadId}, UIAccess={Dispatcher.CheckAccess()}, _recordingPlaceholderNull={_recordingPlaceholder == null}, _convertingPlaceholderNull={_convertingPlaceholder == null}, _uiTracksCount={_uiTracks?.Count ?? -1}, ItemsSource={LibraryGrid?.ItemsSource?.GetType().Name ?? "(null)"}");
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            StartButton.Tag = "Idle";
            StopButton.Tag = "Idle";
            // Passing false with a null segmentation flag returns the profile text to its
            // non-recording form.
            UpdateActiveProfileTextForRecording(false, null); // Reset to app default

            if (Bar1 != null)
            {
                // Each Bar property performs a fresh named-control lookup, so the array is built
                // once per stop. Each bar is then set to its standby height by its index, i, using
                // 9 as passed.
                Rectangle[] visualizerBars = { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8, Bar9, Bar10, Bar11, Bar12, Bar13, Bar14, Bar15, Bar16, Bar17, Bar18, Bar19 };
                for (int i = 0; i < visualizerBars.Length; i++)
                {
                    if (visualizerBars[i] != null)
                        SetVisualHeight(visualizerBars[i], VisualizerBarLayoutHeight, GetVisualizerStandbyHeight(i, 9));
                }
            }

            _isRecordingActive = false;
            _isListening = false;

            if (_recordingPlaceholder != null)
            {
                try
                {
                    // Text or cover previews at rank 2 or above are frozen before the card is
                    // promoted, so the promoted card keeps the preview it already shows.
                    var state = GetPreviewRankState(_recordingPlaceholder);
                    if (state.TextRank >= 2) state.FreezeText = true;
                    if (state.CoverRank >= 2) state.FreezeCover = true;
                }
                catch
                {
                    // Ignore freeze-state capture failures; stopping continuation should stay best-effort.
                }
                // Any one of the current or pending wav paths or correlation ids counts as proof
                // that a file or job exists for this card. In that case the card is promoted to a
                // converting entry; without any of them it is simply removed.
                bool hasMutationContext =
                    !string.IsNullOrWhiteSpace(_recordingWavPath) ||
                    !string.IsNullOrWhiteSpace(_pendingRecordingWavPath) ||
                    !string.IsNullOrWhiteSpace(_recordingCorrelationId) ||
                    !string.IsNullOrWhiteSpace(_pendingRecordingCorrelationId);
                
                if (hasMutationContext)
                {
                    PromoteConvertingPlaceholder(insertBelowRecording: false, logPrefix: "OnRecordingStopped");
                    // Nulled after promotion so the next Recording state creates a new card
                    // instead of reusing the promoted one.
                    _recordingPlaceholder = null;
                }
                else
                {
                    try
                    {
                        if (_recordingPlaceholder != null && _uiTracks != null && _uiTracks.Contains(_recordingPlaceholder))
                        {
                            _uiTracks.Remove(_recordingPlaceholder);
                        }
                    } catch
                    {
                        // Ignore UI cleanup failures while clearing an unresolved temporary recording card.
                    }
                    // The four ids are cleared only on the removal path; the promotion path leaves
                    // them for PromoteConvertingPlaceholder's own handling.
                    _recordingPlaceholder = null;
                    _recordingWavPath = "";
                    _pendingRecordingWavPath = "";
                    _recordingCorrelationId = "";
                    _pendingRecordingCorrelationId = "";
                }
            }

            // The library refresh runs on both branches, and also when no placeholder existed.
            RequestLibraryRefresh(LibraryRefreshReason.RecordingServiceRefresh);
            StartVisualizerIdleAnimation();
            HintLabel.Visibility = System.Windows.Visibility.Hidden;
            if (RecordingStatusDot != null)
            {
                RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, null);
                RecordingStatusDot.Opacity = 1.0;
                RecordingStatusDot.Visibility = System.Windows.Visibility.Hidden;
            }

            if (RecordingTimerLabel != null)
            {
                RecordingTimerLabel.Visibility = System.Windows.Visibility.Hidden;
                RecordingTimerLabel.Text = "00:00";
            }

            // Resets the timer baseline so the elapsed time starts from now.
            _uiRecordingStartTime = DateTime.Now;
            _peakHistory = 0;
            _lastRawPeak = 0;
            ResetLastTrackDisplayState();
            _lastSavedTrackDisplay = string.Empty;
            _lastSavedTrackStatusSuffix = string.Empty;
            UpdateLastTrackLabel();
            SetPersistentStatusByKey("StatusReady");
            // SetPersistentStatusByKey stores the text in _lastPersistentStatus, which is then
            // copied into the visible label.
            StatusLabel.Text = _lastPersistentStatus;

            // Trial logic
            if (!_appSettings.IsActivated && _cachedTrialRemaining.HasValue && _cachedTrialRemaining.Value <= 0)
            {
                LogService.Info("[Trial] Trial exhausted, showing upsell after recording stopped");
                // ContinueWith runs on a thread-pool thread after the 500 ms delay, so the upsell
                // has to be sent back through RunOnUiThread. The task is not awaited.
                Task.Delay(500).ContinueWith(_ => RunOnUiThread(ShowTrialUpsellAndHandle));
            }
        });
    }

    /// <summary>
    /// Service callback that can arrive on a non-UI thread. Sleep prevention is requested before
    /// marshalling, and every control change happens inside RunOnUiThread.
    /// </summary>
    private void OnRecordingStarted(object? sender, EventArgs e)
    {
        if (_appSettings.PreventSleepWhileRecording)
        {
            PowerManager.PreventSleep();
        }
        RunOnUiThread(() =>
        {
            _isRecordingActive = true; _isListening = true;

            // The service's current segmentation flag is passed so the profile text can show which
            // segmentation mode the session uses.
            UpdateActiveProfileTextForRecording(true, _recordingService.CurrentActiveSegmentationIsSmtc);
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            StartButton.Tag = "Listening";
            StopButton.Tag = "Armed";
            StartVisualizerIdleAnimation();
            HintLabel.Visibility = System.Windows.Visibility.Hidden;
            // A new session starts with an empty ledger and a fresh UTC start time;
            // UpdateSongCounters then shows the cleared counts.
            _recordingSessionLedger.Clear();
            _recordingSessionStartedAtUtc = DateTime.UtcNow;
            ResetRecordingSongPeakLevel();
            UpdateSongCounters();
            UpdateLastTrackLabel();
        });
    }
    /// <summary>
    /// Optimistic UI shown before the service confirms the start. It touches controls directly, so
    /// it must run on the UI thread. If the start fails, RestoreFailedRecordingStartUi reverts it.
    /// </summary>
    private void ShowRecordingStartingUi()
    {
        // Source editing is locked while a session is starting or running; the Idle paths unlock
        // it again.
        SetApplicationSourceEditingEnabled(false);
        _isRecordingActive = true;
        _isListening = true;
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        StartButton.Tag = "Listening";
        StopButton.Tag = "Armed";
        if (StatusLabel != null)
        {
            ApplyRecordingStatusTitleBrush(isRecordingActive: true);
            StatusLabel.Text = R("StatusListening");
        }
    }
    /// <summary>
    /// Returns the last selected start profile when its id still resolves. Otherwise it returns
    /// null, unless allowDefaultFallback is true. In that case it tries the app-experience default
    /// first and then the preferred fallback, and the result can still be null if both are null.
    /// </summary>
    private Core.Models.RecordingProfile? ResolvePreferredStartProfile(bool allowDefaultFallback)
    {
        var preferredProfileId = _appSettings.LastSelectedStartProfileId;
        if (!string.IsNullOrWhiteSpace(preferredProfileId))
        {
            var lastUsedProfile = _startProfileService.FindById(preferredProfileId);
            if (lastUsedProfile != null)
            {
                return lastUsedProfile;
            }
        }

        if (!allowDefaultFallback)
        {
            return null;
        }
        return _startProfileService.GetDefaultProfileForAppExperience() ?? _startProfileService.GetPreferredFallbackProfile();
    }

    // 中文说明：真正进入录制时重置峰值，确保左右声道波形和数值从 0 重新开始。
    private void OnActualRecordingStarted(object? sender, EventArgs e)
    {
        // Peaks are reset when audio is actually captured rather than when listening begins, so
        // the meter starts from zero for each recorded song.
        RunOnUiThread(ResetRecordingSongPeakLevel);
    }

    // 中文说明：手动停止按钮由 StopRecording 驱动，服务异步回调再恢复空闲 UI。
    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        LogService.Info("[UI] Stop button clicked by user");
        // Both buttons stay disabled until the service reports its new state. The Stop tag
        // "Stopping" marks the in-between period, and OnRecordingStopped or ApplyIdleUI later
        // re-enables Start.
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        StartButton.Tag = "Listening";
        StopButton.Tag = "Stopping";
        // StopRecording only makes the request; the idle UI is restored by the service's stopped
        // and state-changed callbacks, not here.
        _recordingService.StopRecording();
        StopRecordButtonPulseAnimation();
    }
    private void OnSystemVolumeNotification(NAudio.CoreAudioApi.AudioVolumeNotificationData args)
    {
    }
    private void HookRecordViewEvents()
    {
        // Hook buttons
        StartButton.Click += StartButton_Click;
        // Must be called only once; calling it again would attach the handlers twice and run each
        // click twice.
        StopButton.Click += StopButton_Click;

        // Hook recording source selector
        RecordSourceComboBox.DropDownOpened += (_, _) => RefreshApplicationSources();
        RecordSourceComboBox.SelectionChanged += RecordSource_SelectionChanged;
    }

    /// <summary>
    /// Every control property below is expression-bodied, so each read calls GetNamedControl on the
    /// hosted RecordView again rather than using a cached reference.
    /// </summary>
    private Controls.RecordView RecordView => RecordViewHost;

    // Expose controls by name for compatibility with existing code
    private Rectangle Bar1 => RecordView.GetNamedControl<Rectangle>("Bar1");
    private Rectangle Bar2 => RecordView.GetNamedControl<Rectangle>("Bar2");
    private Rectangle Bar3 => RecordView.GetNamedControl<Rectangle>("Bar3");
    private Rectangle Bar4 => RecordView.GetNamedControl<Rectangle>("Bar4");
    private Rectangle Bar5 => RecordView.GetNamedControl<Rectangle>("Bar5");
    private Rectangle Bar6 => RecordView.GetNamedControl<Rectangle>("Bar6");
    private Rectangle Bar7 => RecordView.GetNamedControl<Rectangle>("Bar7");
    private Rectangle Bar8 => RecordView.GetNamedControl<Rectangle>("Bar8");
    private Rectangle Bar9 => RecordView.GetNamedControl<Rectangle>("Bar9");
    private Rectangle Bar10 => RecordView.GetNamedControl<Rectangle>("Bar10");
    private Rectangle Bar11 => RecordView.GetNamedControl<Rectangle>("Bar11");
    private Rectangle Bar12 => RecordView.GetNamedControl<Rectangle>("Bar12");
    private Rectangle Bar13 => RecordView.GetNamedControl<Rectangle>("Bar13");
    private Rectangle Bar14 => RecordView.GetNamedControl<Rectangle>("Bar14");
    private Rectangle Bar15 => RecordView.GetNamedControl<Rectangle>("Bar15");
    private Rectangle Bar16 => RecordView.GetNamedControl<Rectangle>("Bar16");
    private Rectangle Bar17 => RecordView.GetNamedControl<Rectangle>("Bar17");
    private Rectangle Bar18 => RecordView.GetNamedControl<Rectangle>("Bar18");
    private Rectangle Bar19 => RecordView.GetNamedControl<Rectangle>("Bar19");
    private Rectangle LeftChannelIndicator => RecordView.GetNamedControl<Rectangle>("LeftChannelIndicator");
    private Rectangle RightChannelIndicator => RecordView.GetNamedControl<Rectangle>("RightChannelIndicator");
    private System.Windows.Controls.TextBlock LeftChannelLabel => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("LeftChannelLabel");
    private System.Windows.Controls.TextBlock RightChannelLabel => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("RightChannelLabel");
    private StackPanel VisualizerContainer => RecordView.GetNamedControl<StackPanel>("VisualizerContainer");
    private Ellipse RecordingStatusDot => RecordView.GetNamedControl<Ellipse>("RecordingStatusDot");
    private TextBlock StatusLabel => RecordView.GetNamedControl<TextBlock>("StatusLabel");
    private TextBlock RecordingTimerLabel => RecordView.GetNamedControl<TextBlock>("RecordingTimerLabel");
    private TextBlock HintLabel => RecordView.GetNamedControl<TextBlock>("HintLabel");
    private ProgressBar ImportProgressBar => RecordView.GetNamedControl<ProgressBar>("ImportProgressBar");
    private FrameworkElement RecordingLevelPanel => RecordView.GetNamedControl<FrameworkElement>("RecordingLevelPanel");
    private System.Windows.Controls.TextBlock RecordingLevelStatusText => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("RecordingLevelStatusText");
    private System.Windows.Controls.TextBlock RecordingPeakText => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("RecordingPeakText");
    private System.Windows.Controls.TextBlock SessionAndTotalLabel => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("SessionAndTotalLabel");
    private System.Windows.Controls.TextBlock LastTrackLabel => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("LastTrackLabel");
    private Button StartButton => RecordView.GetNamedControl<Button>("StartButton");
    private Button StopButton => RecordView.GetNamedControl<Button>("StopButton");
    private System.Windows.Controls.TextBlock AutoSourceStatusLabel => RecordView.GetNamedControl<System.Windows.Controls.TextBlock>("AutoSourceStatusLabel");
    private System.Windows.Shapes.Path RecordingIconPath => RecordView.GetNamedControl<System.Windows.Shapes.Path>("RecordingIconPath");
    private System.Windows.Media.SolidColorBrush RecordingIconBrush => RecordView.GetNamedControl<System.Windows.Media.SolidColorBrush>("RecordingIconBrush");
    private ComboBox RecordSourceComboBox => RecordView.GetNamedControl<ComboBox>("RecordSourceComboBox");

    private void UpdateRecordSourceSelection()
    {
        if (_appSettings == null)
            return;

        // The previous value is saved and restored in finally instead of forcing false. A nested
        // call therefore keeps an outer caller's true value, and the flag still recovers if
        // building the options throws.
        var previous = _refreshingApplicationSources;
        _refreshingApplicationSources = true;
        try
        {
            // The system option has a null Source and is always first; one option per application
            // source follows it.
            var systemOption = new Controls.RecordingSourceOption(null, R("RecordCaptureSourceSystem"), R("CaptureSourceSystem"));
            var options = new List<Controls.RecordingSourceOption> { systemOption };
            options.AddRange(_applicationSources.Select(source => new Controls.RecordingSourceOption(source, string.Empty)));

            // With application capture selected, the option is matched by reference to
            // _selectedApplicationSource. If that source is no longer in _applicationSources, the
            // result is null and both combo boxes end up with nothing selected.
            var selectedOption = _recordSelectedApplication
                ? options.FirstOrDefault(option => ReferenceEquals(option.Source, _selectedApplicationSource) && option.Source != null)
                : systemOption;

            foreach (var comboBox in new[] { ApplicationSourceComboBox, RecordSourceComboBox })
            {
                // Each combo box gets its own view over the same list, so the two selectors do not
                // share one view's current-item state. The view groups options by their Group
                // property.
                var view = new ListCollectionView(options);
                view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
                comboBox.ItemsSource = view;
                comboBox.SelectedItem = selectedOption;
            }
        }
        finally
        {
            _refreshingApplicationSources = previous;
        }
    }

    private void RecordSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The record-view selector reuses the same handler as the other capture-source selector,
        // so both stay consistent.
        CaptureSource_SelectionChanged(sender, e);
    }

    private void SubscribeRecordingStateChanges()
    {
        // Feeds every service state change into OnRecordingStateChanged.
        _recordingService.StateChanged += OnRecordingStateChanged;
    }

    private void OnRecordingStateChanged(object? sender, RecordingState newState)
    {
        long seq;
        RecordingState prevState;
        // Reading the previous state, storing the new one and incrementing the sequence happen
        // together under the lock. Each change therefore gets a unique seq and the correct
        // previous state, even when events arrive on different threads.
        lock (_recordingUiStateLock)
        {
            prevState = _lastRecordingState;
            _lastRecordingState = newState;
            seq = Interlocked.Increment(ref _recordingUiStateSeq);
        }

        RunOnUiThread(() =>
        {
            // Discard stale UI updates if a newer state change has arrived
            if (seq != Interlocked.Read(ref _recordingUiStateSeq))
                return;

            ApplyRecordingUI(prevState, newState);
        });
    }

    private void ApplyRecordingUI(RecordingState prevState, RecordingState state)
    {
        // Only Idle, Listening and Recording change the UI; any other state value is ignored.
        switch (state)
        {
            case RecordingState.Idle:
                ApplyIdleUI(prevState);
                break;
            case RecordingState.Listening:
                ApplyListeningUI(prevState);
                break;
            case RecordingState.Recording:
                ApplyRecordingActiveUI();
                break;
        }
    }

    /// <summary>
    /// Full reset to the idle screen. It unlocks source editing, stops the button pulse and
    /// breathing animations, and clears all peak and indicator state. It also resets the last-track
    /// and auto-source labels and restores the ready status text.
    /// </summary>
    private void ApplyIdleUI(RecordingState prevState)
    {
        SetApplicationSourceEditingEnabled(true);
        StartButton.IsEnabled = true;
        StartButton.Tag = "Idle";
        StopButton.IsEnabled = false;
        StopButton.Tag = "Idle";
        StopRecordButtonPulseAnimation();
        StopBreathingAnimation();
        SetVisualizerStandbyState();
        ApplyRecordingStatusTitleBrush(isRecordingActive: false);
        if (RecordingStatusDot != null)
        {
            RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, null);
            RecordingStatusDot.Opacity = 1.0;
            RecordingStatusDot.Visibility = System.Windows.Visibility.Hidden;
        }

        if (RecordingTimerLabel != null)
        {
            RecordingTimerLabel.Visibility = System.Windows.Visibility.Hidden;
            RecordingTimerLabel.Text = "00:00";
        }

        SetRecordingLevelMeterVisible(false);
        ResetRecordingLevelMeter();
        _isRecordingActive = false;
        _isListening = false;
        HintLabel.Visibility = System.Windows.Visibility.Hidden;
        _uiRecordingStartTime = DateTime.Now;
        _peakHistory = 0f;
        _lastRawPeak = 0f;
        _leftPeakHistory = 0f;
        _lastLeftPeak = 0f;
        _rightPeakHistory = 0f;
        _lastRightPeak = 0f;
        ResetRecordingSongPeakLevel();
        // Both indicator displays are reset to 10.0, the same starting value for each channel.
        _leftIndicatorDisplay = 10.0;
        _rightIndicatorDisplay = 10.0;
        ResetLastTrackDisplayState();
        _lastSavedTrackDisplay = string.Empty;
        _lastSavedTrackStatusSuffix = string.Empty;
        UpdateLastTrackLabel();
        if (AutoSourceStatusLabel != null)
        {
            AutoSourceStatusLabel.Text = string.Empty;
        }

        // Reset status label to ready
        SetPersistentStatusByKey("StatusReady");
        StatusLabel.Text = _lastPersistentStatus;
        // Play pending save-dialog track after recording actually stops (guarded by dispatcher
        // to avoid re-entrancy if an UpdateUI call stack is still in progress)
        var trackToPlay = _pendingTrackToPlayAfterRecordingStops;
        // The field is cleared before the play is scheduled, so a second Idle transition cannot
        // play the same track again.
        _pendingTrackToPlayAfterRecordingStops = null;
        if (trackToPlay != null)
        {
            Dispatcher.BeginInvoke(() => PlayTrack(trackToPlay));
        }
    }

    /// <summary>
    /// Listening means the session is armed but not capturing a song. The dot and timer are hidden,
    /// and the level meter is reset and shown for incoming audio.
    /// </summary>
    private void ApplyListeningUI(RecordingState prevState)
    {
        SetApplicationSourceEditingEnabled(false);
        StartButton.IsEnabled = false;
        StartButton.Tag = "Listening";
        StopButton.IsEnabled = true;
        StopButton.Tag = "Armed";
        _isRecordingActive = true; _isListening = true;
        StartVisualizerIdleAnimation();
        ApplyRecordingStatusTitleBrush(isRecordingActive: true);
        if (RecordingStatusDot != null)
        {
            RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, null);
            RecordingStatusDot.Opacity = 1.0;
            RecordingStatusDot.Visibility = System.Windows.Visibility.Hidden;
        }

        if (RecordingTimerLabel != null)
        {
            RecordingTimerLabel.Visibility = System.Windows.Visibility.Hidden;
        }

        ResetRecordingLevelMeter();
        SetRecordingLevelMeterVisible(true);
        // The one-second timer for the card is stopped so that no time is added while there is no
        // active recording.
        StopAnimTimer();
        HintLabel.Visibility = System.Windows.Visibility.Hidden;
        // Only clear session stats when recording actually stops, NOT when limit is reached.
        // This prevents the observable regression bug where SessionAndTotalLabel flashes 
        // briefly and then disappears after song recognition limit is hit.
        // Session/total counters are reset when user presses Stop, not on limit.
        if (_recordingSessionLedger.Count == 0 || !_isRecordingActive)
        {
            _recordingSessionLedger.Clear();
            UpdateSongCounters();
        }
        UpdateLastTrackLabel();
        RefreshAutoSourceStatusLabel();
    }

    /// <summary>
    /// Entered when the service starts writing a song. It starts the pulsing dot and timer, and it
    /// creates and inserts the placeholder card if none exists.
    /// </summary>
    private void ApplyRecordingActiveUI()
    {
        _isRecordingActive = true; _isListening = false;
        StartButton.Tag = "Recording";
        StopButton.Tag = "Recording";
        _uiRecordingStartTime = DateTime.Now;
        if (RecordingStatusDot != null)
        {
            RecordingStatusDot.Visibility = System.Windows.Visibility.Visible;
            // Add subtle pulsating animation to the dot (a breathing light, different from the blue card pulse)
            DoubleAnimation pulseAnimation = new DoubleAnimation(0.3, 1.0, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, pulseAnimation);
        }

        if (RecordingTimerLabel != null)
        {
            RecordingTimerLabel.Text = "00:00";
            RecordingTimerLabel.Visibility = System.Windows.Visibility.Visible;
        }

        SetRecordingLevelMeterVisible(true);
        UpdateCurrentRecordingStatusLabel();

        // Ensure last-track remains on the prior saved-file row until the new card has a real file path.
        UpdateLastTrackLabel();

        if (_recordingPlaceholder == null)
        {
            // The title comes from the service's display sequence number and is also stored as
            // _animBaseTitle, the base text for the card animation.
            _animBaseTitle = GetTrackPlaceholderTitle(_recordingService.GetCurrentRecordingSequenceForDisplay());
            var placeholderTrack = new PrivoTra.Core.Data.RecordedTrack
            {
                Title = _animBaseTitle,
                Artist = "Unknown Artist",
                Album = "Unknown Album",
                RecognitionStatus = "Recording",
                IsRecording = true,
                DateAdded = DateTime.MaxValue, // Ensure it's always at the top
                DurationSeconds = 0,
                CoverArtUrl = "pack://application:,,,/Images/default_cover.jpg" // Prevent downloads
            };
            _recordingPlaceholder = new PrivoTra.ViewModels.RecordedTrackViewModel(placeholderTrack);
            PreviewRouter.ResetRecordingContext(reset: true);
            // Pending ids are moved into the current ids only when the current ones are empty, so
            // an id already bound to this card is never overwritten.
            if (string.IsNullOrWhiteSpace(_recordingWavPath) &&
                !string.IsNullOrWhiteSpace(_pendingRecordingWavPath))
            {
                _recordingWavPath = _pendingRecordingWavPath;
                _pendingRecordingWavPath = "";
            }
            if (string.IsNullOrWhiteSpace(_recordingCorrelationId) &&
                !string.IsNullOrWhiteSpace(_pendingRecordingCorrelationId))
            {
                _recordingCorrelationId = _pendingRecordingCorrelationId;
                _pendingRecordingCorrelationId = "";
            }
            // Runs after the ids are moved, so any preview waiting on the pending context can
            // attach to the new card.
            TryApplyPendingRecordingPreview();
        }
        
        StartAnimTimer();
        // The Contains check prevents a second insertion when Recording is applied again while the
        // same placeholder is still in the list.
        if (!_uiTracks.Contains(_recordingPlaceholder))
        {
            _uiTracks.Insert(0, _recordingPlaceholder);
        }
        StartRecordButtonPulseAnimation();
        StartBreathingAnimation();
        RefreshAutoSourceStatusLabel();
    }

    private void UpdateCurrentRecordingStatusLabel()
    {
        if (StatusLabel == null)
        {
            return;
        }

        ApplyRecordingStatusTitleBrush(isRecordingActive: true);
        var sequence = _recordingService.GetCurrentRecordingSequenceForDisplay();
        var text = RF("FormatCurrentRecording", sequence);
        // The label is written only when the text changes, which avoids repeated assignments on
        // every refresh.
        if (!string.Equals(StatusLabel.Text, text, StringComparison.Ordinal))
        {
            StatusLabel.Text = text;
        }
    }

    private void ApplyRecordingStatusTitleBrush(bool isRecordingActive)
    {
        // The brand brush marks an active session and the primary text brush marks idle. If the
        // resource is missing or is not a SolidColorBrush, the foreground is left as it is.
        var key = isRecordingActive ? "BrandSecondaryBrush" : "TextPrimaryBrush";
        if (StatusLabel != null && TryFindResource(key) is System.Windows.Media.SolidColorBrush brush)
        {
            // A new brush with the resource's color is assigned instead of the resource instance
            // itself.
            StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(brush.Color);
        }
    }

    // 中文说明：Track 之间会短暂暂停录制但监听构造继续；这里避免把最终 Track 错误判成手动暂停。
    private void OnActualRecordingPaused(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Recording paused, which means the previous track was just saved.
            // We must keep listening to create the next track!
            _isListening = true;

            // Stop the 1-second tick timer so the old track's UI doesn't falsely count its duration
            StopAnimTimer();

            // If a placeholder is active, this is actually a rotation after limit (MaxDurationSeconds reached)
            if (_recordingPlaceholder != null)
            {
                bool shouldRefreshLibrary = true;

                // When the skip check is true, the card is removed without promotion and the
                // library refresh is skipped as well.
                if (ShouldSkipDuplicatePausedPlaceholderPromotion())
                {
                    RemoveRecordingPlaceholderWithoutPromotion("OnActualRecordingPaused");
                    shouldRefreshLibrary = false;
                }
                else
                {
                    // When recording is paused (which happens right after the song limit is reached),
                    // we must promote the placeholder to a real track first.
                    // This ensures that even if the file is still < 10s (immature) and not scheduled for full recognition,
                    // it still remains in the UI immediately without waiting for the file to "mature".
                    // The background AddTrackAsync will fire-and-forget for identification once it matures.
                    PromoteConvertingPlaceholder(insertBelowRecording: false, logPrefix: "OnActualRecordingPaused");
                    
                    // Clear the reference so the next recording item creates a brand new placeholder card
                    _recordingPlaceholder = null;
                }

                if (shouldRefreshLibrary)
                {
                    RequestLibraryRefresh(LibraryRefreshReason.RecordingServiceRefresh);
                }
            }

            // Clears the record of the last segment promotion so the next segment starts without
            // it.
            _lastSegmentPlaceholderPromotionLocal = null;

            // The status changes to waiting-for-audio, because the service is still listening for
            // the next song.
            SetPersistentStatusByKey("StatusWaitingForAudio");
            StatusLabel.Text = _lastPersistentStatus;
            UpdateLastTrackLabel();
            if (RecordingStatusDot != null)
            {
                // Stops the dot's pulse and hides the dot, and hides the timer, since nothing is
                // being captured between songs.
                RecordingStatusDot.BeginAnimation(UIElement.OpacityProperty, null);
                RecordingStatusDot.Opacity = 1.0;
                RecordingStatusDot.Visibility = System.Windows.Visibility.Hidden;
            }

            if (RecordingTimerLabel != null)
            {
                RecordingTimerLabel.Visibility = System.Windows.Visibility.Hidden;
            }

            ResetRecordingLevelMeter();
            // The level meter stays visible during the pause because listening continues, and it
            // is reset so the next song's levels start from zero.
            SetRecordingLevelMeterVisible(true);
        });
    }

}
