/*
 * Shows the output path whose save was blocked and the backup path the file went to, then asks
 * whether to switch the output folder to the backup location. The caller passes both paths to the
 * constructor and reads UserAccepted after the dialog closes. Yes sets it true; No and the close
 * button set it false. The text is built from application resources at construction and rebuilt
 * whenever the app language changes.
 */
using System.Windows;
using System.Windows.Input;

namespace PrivoTra
{
    public partial class SafeModeDialog : Window
    {
        /// <summary>
        /// Stays false if the window is closed any way other than the Yes button.
        /// </summary>
        public bool UserAccepted { get; private set; } = false;
        private readonly string _originalPath;
        private readonly string _backupPath;

        public SafeModeDialog(string originalPath, string backupPath)
        {
            // Stored before InitializeComponent because RefreshLanguage, called at the end of the
            // constructor, formats both paths into the text blocks.
            _originalPath = originalPath;
            _backupPath = backupPath;
            
            InitializeComponent();
            WindowScreenAdapter.Attach(this, sizeToScreen: true, centerOnScreen: true);
            SubscribeLanguageChanged();
            // The three text blocks are only filled here, so this call is needed for the first
            // display.
            RefreshLanguage();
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
            Dispatcher.Invoke(RefreshLanguage);
        }

        private void RefreshLanguage()
        {
            // Each string falls back to English when the resource is missing or not a string.
            string blockedFmt = System.Windows.Application.Current.Resources["SafeModeBlocked"] as string ?? "Saving was blocked for this output folder:";
            string backupFmt  = System.Windows.Application.Current.Resources["SafeModeBackup"] as string ?? "Your file was safely saved here:";
            string ask        = System.Windows.Application.Current.Resources["SafeModeAsk"] as string ?? "Do you want to update the output folder to this safe path?";

            // The blocked path goes on its own line, in quotes; the backup path goes on its own
            // line without quotes.
            BlockedText.Text    = blockedFmt + "\n\"" + _originalPath + "\"";
            BackupPathText.Text = backupFmt + "\n" + _backupPath;
            AskText.Text        = ask;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            UserAccepted = false;
            DialogResult = false;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            UserAccepted = false;
            // DialogResult false matches UserAccepted, so callers can check either.
            DialogResult = false;
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            UserAccepted = true;
            DialogResult = true;
            Close();
        }
    }
}
