using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace PrivoTra
{
    /// <summary>
    /// InputBox with Edge-like design
    /// </summary>
    public partial class InputDialog : Window
    {
        /// <summary>
        /// This reads the text box live, so it holds the typed text even after Cancel; callers must
        /// check DialogResult first.
        /// </summary>
        public string InputText => InputTextBox.Text;

        /// <summary>
        /// Initializes a new instance of the InputDialog class.
        /// </summary>
        public InputDialog(string title, string prompt, string defaultValue = "")
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);

            Title = title;
            PromptLabel.Text = prompt;
            InputTextBox.Text = defaultValue;

            // Focus on text box and select all text
            Loaded += (s, e) =>
            {
                // Focus is set in Loaded because the text box can only take keyboard focus once
                // the window is shown; the default text is selected so typing replaces it.
                InputTextBox.Focus();
                InputTextBox.SelectAll();
            };
        }

        /// <summary>
        /// OK button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult true is the only signal that InputText was accepted.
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

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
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
    }
}
