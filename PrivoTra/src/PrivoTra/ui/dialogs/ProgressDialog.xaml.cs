/*
 * Shows progress for a job with a fixed item count, as "current / total", a percentage and a
 * status line. UpdateProgress throttles: it drops calls that arrive less than 100 ms after the
 * last accepted one and queues the screen update asynchronously. ForceUpdateProgress applies at
 * once, waiting for the UI thread. Both share the _lastUpdate timestamp. The title is resolved
 * again whenever the app raises LanguageChanged, and the handler is detached when the window
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PrivoTra
{
    /// <summary>
    /// Progress dialog with Edge-like design
    /// </summary>
    public partial class ProgressDialog : Window
    {
        private int _total;
        private readonly string _titleResourceKey;
        private readonly string? _explicitTitle;

        // 优化：至少间隔 100ms 才更新进度，减少 UI 线程压力
        private const int UPDATE_INTERVAL_MS = 100;

        private static string R(string key, string fallback)
        {
            try
            {
                var val = Application.Current?.TryFindResource(key) as string;
                return string.IsNullOrWhiteSpace(val) ? fallback : val;
            }
            catch { return fallback; }
        }
        /// <summary>
        /// MinValue makes the first UpdateProgress call always pass the throttle.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the ProgressDialog class.
        /// </summary>
        public ProgressDialog(string title, int total, string titleResourceKey = null)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);

            _titleResourceKey = titleResourceKey;
            _explicitTitle = title;

            // Subscribing happens before the first RefreshLanguage, and that first call sets the
            // initial title.
            SubscribeLanguageChanged();
            RefreshLanguage();

            _total = total;
            TxtProgress.Text = $"0 / {total}";
            TxtPercentage.Text = "0%";
            TxtStatus.Text = R("ProgressProcessing", "Processing...");
        }

        private void SubscribeLanguageChanged()
        {
            if (Application.Current is App app)
            {
                app.LanguageChanged += OnLanguageChanged;
            }
            // 解绑避免泄漏
            Closed += (_, _) =>
            {
                if (Application.Current is App app2)
                    app2.LanguageChanged -= OnLanguageChanged;
            };
        }

        private void OnLanguageChanged(object? sender, string langCode)
        {
            // Invoke runs RefreshLanguage on the dialog's UI thread, because the event may come
            // from elsewhere and the controls can only be changed there.
            Dispatcher.Invoke(RefreshLanguage);
        }

        private void RefreshLanguage()
        {
            // With a resource key, the key's text is used, falling back to the explicit title or
            // "Processing". Without a key, the explicit title is used, or the ProgressTitle
            // resource if the explicit title is blank.
            var title = !string.IsNullOrWhiteSpace(_titleResourceKey)
                ? R(_titleResourceKey, _explicitTitle ?? "Processing")
                : (string.IsNullOrWhiteSpace(_explicitTitle) ? R("ProgressTitle", "Processing") : _explicitTitle);
            Title = title;
            TitleText.Text = title;
        }

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 更新进度（优化：100ms 节流）
        /// </summary>
        public void UpdateProgress(int current, string status)
        {
            // 优化：只在与上次更新至少间隔 100ms 时才更新 UI
            var now = DateTime.Now;
            // A call is skipped if it comes within 100 ms of the last accepted one, unless current
            // has reached _total, so the final count is always shown. For example, with total 10,
            // calls at 0, 40, 90 and 130 ms accept only 0 and 130.
            if ((now - _lastUpdate).TotalMilliseconds < UPDATE_INTERVAL_MS && current < _total)
            {
                return; // 跳过本次更新
            }
            _lastUpdate = now;

            // BeginInvoke queues the update at Background priority and returns at once, so a
            // worker thread is not blocked by the UI.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtStatus.Text = status;
                // A total of zero yields 0% rather than dividing by zero. For example, 1 of 3
                // gives 33.33, shown as "33%".
                double pct = _total > 0 ? current * 100d / _total : 0;
                Progress.Value = pct;
                TxtProgress.Text = $"{current} / {_total}";
                TxtPercentage.Text = $"{pct:F0}%";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 强制更新进度（不节流，用于关键节点）
        /// </summary>
        public void ForceUpdateProgress(int current, string status)
        {
            // This also resets the throttle clock, so an ordinary UpdateProgress within the next
            // 100 ms is dropped unless it reaches the total.
            _lastUpdate = DateTime.Now;

            // Invoke blocks the caller until the controls show the new values.
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = status;
                double pct = _total > 0 ? current * 100d / _total : 0;
                Progress.Value = pct;
                TxtProgress.Text = $"{current} / {_total}";
                TxtPercentage.Text = $"{pct:F0}%";
            });
        }
    }
}
