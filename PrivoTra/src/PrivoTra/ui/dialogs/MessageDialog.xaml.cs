/*
 * Replaces the system message box with a styled, localized window. Callers use only the static
 * Show, because the constructor is private: Show fills in the title, message and icon, then builds
 * the buttons from the requested set and displays the window modally through DialogCoordinator.
 * Each button's click handler, and the title-bar close button, stores a MessageBoxResult before
 * closing, and Show returns that stored value. If the window closes any other way, Result keeps
 * the enum default, MessageBoxResult.None.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;

namespace PrivoTra
{
    /// <summary>
    /// 自定义消息对话框
    /// 替代系统 MessageBox
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// 对话框返回结果
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        private static string R(string key, string fallback)
        {
            // Returns the fallback in three cases: no current application, a resource that is
            // missing or not a string, or a resource that is blank. Any exception from the lookup
            // also yields the fallback, so dialog text is never empty because of a bad resource.
            try
            {
                var val = Application.Current?.TryFindResource(key) as string;
                return string.IsNullOrWhiteSpace(val) ? fallback : val;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Initializes a new instance of the MessageDialog class, setting up the UI components and event handlers.
        /// </summary>
        private MessageDialog()
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this);
        }

        /// <summary>
        /// TitleBar mouse left button down event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Close button click event handler.
        /// Handles the event triggered by user interaction.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close reports Cancel, as if the Cancel button had been pressed. This
            // applies even for OK-only or YesNo dialogs, which have no Cancel button.
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// 显示消息对话框
        /// </summary>
        /// <param name="message">消息文本</param>
        /// <param name="title">标题</param>
        /// <param name="buttons">按钮类型</param>
        /// <param name="icon">图标类型</param>
        /// <param name="owner">父窗口</param>
        /// <returns>用户选择的结果</returns>
        public static MessageBoxResult Show(
            string message,
            string title = "",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            Window? owner = null)
        {
            var dialog = new MessageDialog();

            // 设置标题 - 空值或空白时用本地化默认值，避免硬编码英文
            if (string.IsNullOrWhiteSpace(title))
                title = R("DialogMessageTitle", "Message");
            // Both the window title and the custom title-bar text are set, so the taskbar and the
            // visible header show the same string.
            dialog.Title = title;
            dialog.TitleText.Text = title;

            // 设置消息文本
            dialog.MessageText.Text = message;

            // 设置图标
            Brush? iconBrush = null;
            string iconText = "";
            Brush iconTextBrush = Brushes.White;

            // In MessageBoxImage, Error, Hand and Stop share one value, Warning and Exclamation
            // share one, and Information and Asterisk share one. Each branch therefore matches a
            // single underlying value.
            if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Hand || icon == MessageBoxImage.Stop)
            {
                iconBrush = (Brush)dialog.FindResource("ErrorBrush");
                iconText = "\uEA39"; // 错误图标
            }
            else if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation)
            {
                iconBrush = (Brush)dialog.FindResource("WarningBrush");
                iconText = "\uE7BA"; // 警告图标
            }
            else if (icon == MessageBoxImage.Information || icon == MessageBoxImage.Asterisk)
            {
                iconBrush = (Brush)dialog.FindResource("AccentBrush");
                iconText = "\uE946"; // 信息图标
            }
            else if (icon == MessageBoxImage.Question)
            {
                iconBrush = (Brush)dialog.FindResource("AccentBrush");
                iconText = "\uE897"; // 问号图标
            }

            // None, and any value not matched above, leaves iconBrush null, which collapses the
            // icon area so the message can take its place.
            if (iconBrush == null)
            {
                dialog.IconBackground.Visibility = Visibility.Collapsed;
            }
            else
            {
                dialog.IconBackground.Visibility = Visibility.Visible;
                dialog.IconBackground.Background = iconBrush;
                dialog.IconText.Text = iconText;
                dialog.IconText.Foreground = iconTextBrush;
            }

            // 创建按钮
            dialog.CreateButtons(buttons);

            // Result is read only after ShowModal returns, so it holds whatever the clicked button
            // or the close button stored.
            DialogCoordinator.ShowModal(dialog, owner);
            return dialog.Result;
        }

        /// <summary>
        /// 创建对话框按钮
        /// </summary>
        private void CreateButtons(MessageBoxButton buttons)
        {
            // Clearing first means each call rebuilds the panel from scratch rather than appending
            // to earlier buttons.
            ButtonPanel.Children.Clear();

            // Buttons are added with the dismissive choice first and the affirmative, primary one
            // last. For example, YesNoCancel produces Cancel, No, Yes. A MessageBoxButton value
            // without a case here leaves the panel empty.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    AddButton(R("BtnOK", "OK"), MessageBoxResult.OK, true);
                    break;

                case MessageBoxButton.OKCancel:
                    AddButton(R("BtnCancel", "Cancel"), MessageBoxResult.Cancel, false);
                    AddButton(R("BtnOK", "OK"), MessageBoxResult.OK, true);
                    break;

                case MessageBoxButton.YesNo:
                    AddButton(R("BtnNo", "No"), MessageBoxResult.No, false);
                    AddButton(R("BtnYes", "Yes"), MessageBoxResult.Yes, true);
                    break;

                case MessageBoxButton.YesNoCancel:
                    AddButton(R("BtnCancel", "Cancel"), MessageBoxResult.Cancel, false);
                    AddButton(R("BtnNo", "No"), MessageBoxResult.No, false);
                    AddButton(R("BtnYes", "Yes"), MessageBoxResult.Yes, true);
                    break;
            }
        }

        /// <summary>
        /// 添加按钮
        /// </summary>
        private void AddButton(string content, MessageBoxResult result, bool isPrimary)
        {
            var button = new Button
            {
                Content = content,
                MinWidth = 90,
                Height = 32,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand
            };

            // IsDefault makes Enter press the primary button. Only a button whose result is Cancel
            // gets IsCancel, so Escape works in OKCancel and YesNoCancel but not in YesNo.
            if (isPrimary)
            {
                button.Style = (Style)FindResource("DialogPrimaryButtonStyle");
                button.IsDefault = true;
            }
            else
            {
                button.Style = (Style)FindResource("DialogSecondaryButtonStyle");
                if (result == MessageBoxResult.Cancel)
                {
                    button.IsCancel = true;
                }
            }

            // The lambda captures this button's own result, so each button reports its own value.
            // That value is stored before Close so Show can read it afterwards.
            button.Click += (s, e) =>
            {
                Result = result;
                Close();
            };

            ButtonPanel.Children.Add(button);
        }
    }
}
