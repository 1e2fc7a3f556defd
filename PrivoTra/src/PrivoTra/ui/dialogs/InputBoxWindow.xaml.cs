using System.Windows;

namespace PrivoTra
{
    /// <summary>
    /// Input box that accepts a non-negative whole number
    /// </summary>
    public partial class InputBoxWindow : Window
    {
        // Gets the Value value.
        public string Value { get; private set; } = "";

        /// <summary>
        /// Initializes a new instance of the InputBoxWindow class, setting up the UI components and event handlers.
        /// </summary>
        public InputBoxWindow(string prompt, string title, string defaultValue)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);
            Title = title;
            TitleText.Text = title;
            PromptText.Text = prompt;
            ValueTextBox.Text = defaultValue;
            ValueTextBox.Focus();
            ValueTextBox.SelectAll();
        }

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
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
        /// OK button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // int.TryParse allows surrounding whitespace and a sign, so " +5 " passes, and Value
            // keeps that raw text, not 5. Numbers above int.MaxValue fail like non-numbers.
            if (int.TryParse(ValueTextBox.Text, out int result) && result >= 0)
            {
                Value = ValueTextBox.Text;
                // Setting DialogResult on a window shown with ShowDialog also closes it, so no
                // Close call is needed here.
                DialogResult = true;
            }
            else
            {
                // On invalid input the window stays open with the entered text unchanged.
                var title = (string)System.Windows.Application.Current.Resources["DialogInvalidInputTitle"];
                MessageDialog.Show(
                    (string)System.Windows.Application.Current.Resources["DialogInvalidInputMsg"],
                    title,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error,
                    this);
            }
        }

        /// <summary>
        /// Cancel button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, as in OkButton_Click.
            DialogResult = false;
        }
    }
}
