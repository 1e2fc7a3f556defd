/*
 * Drives a seven-page tips dialog from one page index, which starts at zero and is moved by Back
 * and Next; UpdateUi redraws every page-dependent element from it, including panel visibility,
 * title, icon, progress text and dots. Strings come through R, which reads application resources
 * and falls back to the key, and UpdateUi reruns whenever the app raises LanguageChanged. A
 * checkbox mirrors AppSettings.HasShownQuickTips and saves through SettingsService on each toggle
 * when both were supplied. Every exit path sets DialogResult to true before closing, and a support
 * button opens a prefilled mail link.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PrivoTra
{
    /// <summary>
    /// Paged quick-tips dialog shown to new users.
    /// </summary>
    public partial class QuickTipsWindow : Window
    {
        /// <summary>
        /// Must match the number of page panels and progress dots; the last index, 6, turns Next
        /// into Done and hides Skip.
        /// </summary>
        private const int PageCount = 7;

        /// <summary>
        /// Zero-based current page, kept within 0 to PageCount - 1 by the button handlers.
        /// </summary>
        private int _pageIndex;
        private readonly AppSettings _appSettings;
        private readonly SettingsService _settingsService;

        /// <summary>
        /// With no settings objects the checkbox starts unchecked and toggling it saves nothing.
        /// </summary>
        public QuickTipsWindow() : this(null, null)
        {
        }

        public QuickTipsWindow(AppSettings appSettings, SettingsService settingsService)
        {
            _appSettings = appSettings;
            _settingsService = settingsService;
            InitializeComponent();

            // The clip is rebuilt on every resize because its rounded rectangle is sized from the
            // actual dimensions.
            ChromeContent.SizeChanged += (_, _) => ApplyChromeContentClip();
            WindowScreenAdapter.Attach(this, true, true, 0.96, 0.94);

            // Both of these touch named elements, so they must run after InitializeComponent has
            // created them.
            InitializeDontShowOnStartup();
            SubscribeLanguageChanged();
            UpdateUi();
            // If layout has not run yet the actual size is zero and this clears the clip; the
            // SizeChanged handler then sets it once real dimensions exist.
            ApplyChromeContentClip();
        }

        /// <summary>
        /// Clips the window chrome to rounded corners matching its current size.
        /// </summary>
        private void ApplyChromeContentClip()
        {
            double width = ChromeContent.ActualWidth;
            double height = ChromeContent.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                ChromeContent.Clip = null;
                return;
            }

            // Corner radii are 13 on both axes, and the rectangle covers the whole content area.
            ChromeContent.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 13, 13);
        }

        private void SubscribeLanguageChanged()
        {
            if (Application.Current is App app)
            {
                app.LanguageChanged += OnLanguageChanged;
            }

            // Unsubscribing on Closed stops the application event from keeping this window
            // referenced and updating it after it is gone.
            Closed += (_, _) =>
            {
                if (Application.Current is App closingApp)
                {
                    closingApp.LanguageChanged -= OnLanguageChanged;
                }
            };
        }

        private void OnLanguageChanged(object sender, string langCode)
        {
            // Invoke runs UpdateUi synchronously on this window's UI thread, so the event may be
            // raised from another thread; new text appears because R rereads resources.
            Dispatcher.Invoke(UpdateUi);
        }

        private void InitializeDontShowOnStartup()
        {
            try
            {
                if (DontShowOnStartupCheckBox != null)
                {
                    // Null settings count as unchecked.
                    DontShowOnStartupCheckBox.IsChecked = _appSettings?.HasShownQuickTips ?? false;
                    // Handlers are attached after the initial value is set so that this assignment
                    // does not trigger a save.
                    DontShowOnStartupCheckBox.Checked += DontShowOnStartupCheckBox_Changed;
                    DontShowOnStartupCheckBox.Unchecked += DontShowOnStartupCheckBox_Changed;
                }
            }
            catch
            {
            }
        }

        private void DontShowOnStartupCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_appSettings == null || _settingsService == null)
                    return;

                // Checked and Unchecked both land here, so the current state is read rather than
                // inferred from which event fired.
                _appSettings.HasShownQuickTips = DontShowOnStartupCheckBox?.IsChecked ?? false;
                _settingsService.SaveSettings(_appSettings);
            }
            catch (Exception ex)
            {
                // A save failure is only logged; the checkbox keeps its new state.
                LogService.Error("[QuickTips] Failed to persist HasShownQuickTips", ex);
            }
        }

        private void UpdateUi()
        {
            // Panels map to indices out of name order: index 1 shows Page2 and index 2 shows
            // Page1, and the switch below pairs titles the same way.
            SourcePage.Visibility = _pageIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            Page1.Visibility = _pageIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            Page2.Visibility = _pageIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            Page3.Visibility = _pageIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            Page4.Visibility = _pageIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
            Page5.Visibility = _pageIndex == 5 ? Visibility.Visible : Visibility.Collapsed;
            Page6.Visibility = _pageIndex == 6 ? Visibility.Visible : Visibility.Collapsed;

            BackButton.Visibility = _pageIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            BackButton.IsEnabled = _pageIndex > 0;
            SkipButton.Visibility = _pageIndex < PageCount - 1 ? Visibility.Visible : Visibility.Collapsed;

            // Format receives a one-based page and the total, so index 2 yields 3 and 7; a missing
            // resource leaves the key text, which has no placeholders.
            ProgressLabel.Text = string.Format(R("QuickTipsProgress"), _pageIndex + 1, PageCount);
            UpdateProgressDots();

            NextButtonText.Text = _pageIndex < PageCount - 1
                ? R("QuickTipsBtnNext")
                : R("QuickTipsBtnDone");

            // Title keys do not follow the index either: index 4 uses P5, index 5 uses P6 and
            // index 6 uses P4.
            switch (_pageIndex)
            {
                case 0:
                    PageTitle.Text = R("QuickTipsSource_Title");
                    SetIcon("M3,3H21V17H14V19H17V21H7V19H10V17H3V3M5,5V15H19V5H5M10,7L15,10L10,13V7Z");
                    break;
                case 1:
                    PageTitle.Text = R("QuickTipsP2_Title");
                    SetIcon("M4,4H20V6H4V4M4,11H20V13H4V11M4,18H20V20H4V18Z");
                    break;
                case 2:
                    PageTitle.Text = R("QuickTipsP1_Title");
                    SetIcon("M9,21C8.45,21 8,20.55 8,20V19H16V20C16,20.55 15.55,21 15,21H9M12,2A7,7 0 0,1 19,9C19,11.38 17.81,13.47 16,14.74V17H8V14.74C6.19,13.47 5,11.38 5,9A7,7 0 0,1 12,2Z");
                    break;
                case 3:
                    PageTitle.Text = R("QuickTipsP3_Title");
                    SetIcon("M3,12H7V14H3V12M3,8H7V10H3V8M3,16H7V18H3V16M9,13H21V15H9V13M9,9H21V11H9V9M9,17H21V19H9V17M9,5H21V7H9V5M3,4H7V6H3V4Z");
                    break;
                case 4:
                    PageTitle.Text = R("QuickTipsP5_Title");
                    SetIcon("M21,16V14L19,13V11A7,7 0 0,0 5,11V13L3,14V16H21M5,18A2,2 0 0,0 7,20H17A2,2 0 0,0 19,18V17H5V18Z");
                    break;
                case 5:
                    PageTitle.Text = R("QuickTipsP6_Title");
                    SetIcon("M18,8H17V6A5,5 0 0,0 7,6V8H6A2,2 0 0,0 4,10V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V10A2,2 0 0,0 18,8M12,17A2,2 0 0,0 14,15V11A2,2 0 0,0 10,11V15A2,2 0 0,0 12,17Z");
                    break;
                case 6:
                    PageTitle.Text = R("QuickTipsP4_Title");
                    SetIcon("M20,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V6C22,4.89 21.1,4 20,4M20,8L12,13L4,8V6L12,11L20,6V8Z");
                    break;
            }
        }

        private void UpdateProgressDots()
        {
            try
            {
                // Missing theme resources fall back to fixed brushes so the dots stay visible.
                Brush activeFill = Application.Current?.TryFindResource("AccentBrush") as Brush ?? Brushes.Orange;
                Brush stroke = Application.Current?.TryFindResource("BorderSubtleBrush") as Brush ?? Brushes.Transparent;
                Brush inactiveFill = Application.Current?.TryFindResource("BackgroundElevatedBrush") as Brush ?? Brushes.Gray;

                // Dot order equals page order; a null entry is skipped rather than failing the
                // loop.
                Ellipse[] dots = { Dot1, Dot2, Dot3, Dot4, Dot5, Dot6, Dot7 };
                for (int i = 0; i < dots.Length; i++)
                {
                    if (dots[i] == null)
                        continue;

                    bool isActive = i == _pageIndex;
                    // The active dot is stretched to 22 wide at full opacity; others are 8 wide at
                    // 0.55 opacity.
                    dots[i].Width = isActive ? 22 : 8;
                    dots[i].Fill = isActive ? activeFill : inactiveFill;
                    dots[i].Stroke = stroke;
                    dots[i].StrokeThickness = 1;
                    dots[i].Opacity = isActive ? 1.0 : 0.55;
                }
            }
            catch
            {
            }
        }

        private void SetIcon(string data)
        {
            try
            {
                // A parse failure leaves the previous icon in place.
                IconPath.Data = Geometry.Parse(data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up a localized string resource, falling back to the key itself.
        /// </summary>
        private string R(string key)
        {
            try
            {
                string value = Application.Current?.TryFindResource(key) as string;
                // An empty resource is treated as missing, so a key like QuickTipsBtnNext shows
                // literally instead of blank text.
                return string.IsNullOrEmpty(value) ? key : value;
            }
            catch
            {
                return key;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against going below zero even though the button is also hidden and disabled
            // on the first page.
            if (_pageIndex <= 0)
                return;

            _pageIndex--;
            UpdateUi();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // On the last page Next acts as Done and closes the dialog instead of advancing.
            if (_pageIndex >= PageCount - 1)
            {
                DialogResult = true;
                Close();
                return;
            }

            _pageIndex++;
            UpdateUi();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Skip and the close button end the dialog the same way as Done, so callers cannot
            // tell them apart by DialogResult.
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be moved by dragging the title bar element.
            DragMove();
        }

        private void ContactSupportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string version = GetAppVersion();
                string subject = "PrivoTra - Quick Tips Help (v" + version + ")";
                // The localized body template takes the app version as {0} and the OS version
                // string as {1}.
                string body = string.Format(R("QuickTipsSupportEmailBody"), version, Environment.OSVersion.VersionString);
                // Subject and body are escaped with EscapeDataString so spaces and line breaks
                // survive inside the mailto query.
                string mailto = "mailto:support@recorder-help.example?subject=" + Uri.EscapeDataString(subject)
                    + "&body=" + Uri.EscapeDataString(body);

                // UseShellExecute hands the mailto URI to the system's registered mail handler;
                // any failure, such as having no handler, is logged.
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("Failed to open email client", ex);
            }
        }

        private string GetAppVersion()
        {
            try
            {
                string version = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                // Build metadata after the first plus sign is dropped; a value without one is
                // returned whole.
                if (!string.IsNullOrWhiteSpace(version))
                    return version.Split('+')[0];
            }
            catch
            {
            }

            // A missing attribute, a blank value or a reflection error all fall back to the
            // localized unknown text.
            return R("TextUnknown");
        }
    }
}
