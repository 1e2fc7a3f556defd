using System.Windows;
using System.Windows.Input;

namespace PrivoTra
{
    /// <summary>
    /// Dialog to select import source mode
    /// </summary>
    public partial class ImportSourceDialog : Window
    {
        /// <summary>
        /// Gets the IsRescanMode value.
        /// </summary>
        public bool IsRescanMode { get; private set; } = true;
        
        /// <summary>
        /// Gets the SelectedFolder value.
        /// </summary>
        public string SelectedFolder { get; private set; } = string.Empty;

        /// <summary>
        /// Helper to safely get resource strings
        /// </summary>
        private static string R(string key, string fallback)
        {
            // Any lookup failure falls back to the given text, so the dialog never shows an empty
            // label or fails while building the folder picker.
            try
            {
                // A missing key, a resource that is not a string, or no running Application all
                // give null, and blank text also falls back.
                var val = Application.Current?.TryFindResource(key) as string;
                return string.IsNullOrWhiteSpace(val) ? fallback : val;
            }
            catch { return fallback; }
        }
        
        /// <summary>
        /// Initializes a new instance of the ImportSourceDialog class, setting up the UI components and event handlers.
        /// </summary>
        public ImportSourceDialog()
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);
        }

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so only a press starts the drag.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Close button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Rescan radio checked event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void RescanRadio_Checked(object sender, RoutedEventArgs e)
        {
            IsRescanMode = true;
            // Checked can fire while InitializeComponent is still running, before BrowsePanel is
            // assigned, so the panel may still be null here.
            if (BrowsePanel != null)
            {
                BrowsePanel.IsEnabled = false;
            }
        }

        /// <summary>
        /// External radio checked event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void ExternalRadio_Checked(object sender, RoutedEventArgs e)
        {
            IsRescanMode = false;
            if (BrowsePanel != null)
            {
                BrowsePanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Browse button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = R("DlgSelectImportFolderTitle", "Select a folder to import audio files from"),
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                // The folder is kept if the user switches back to rescan, so callers should read
                // it only when IsRescanMode is false.
                SelectedFolder = dialog.FolderName;
                SelectedFolderText.Text = SelectedFolder;
                // FindResource throws if the brush key is missing.
                SelectedFolderText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            }
        }

        /// <summary>
        /// Start button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate external folder selection
            if (!IsRescanMode && string.IsNullOrEmpty(SelectedFolder))
            {
                // Only external mode needs a folder; the dialog stays open so the user can browse
                // and try again.
                MessageDialog.Show(
                    R("ErrNoFolderSelected", "Please select a folder to import."),
                    R("DlgNoFolderSelected", "No Folder Selected"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    this);
                return;
            }

            // This is the only path that sets DialogResult to true.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
