/*
 * Code-behind for the settings panel that performs no setting logic itself: each control event
 * handler is passed to the MainWindow hosting the view, along with the original sender and event
 * arguments. The host is found fresh on every event, first as the window that contains this view
 * and otherwise as the view's DataContext. When neither is a MainWindow, the event is ignored. The
 * constructor also has the host rebuild the application source list whenever that combo box's
 * drop-down opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrivoTra.Controls;

/// <summary>
/// SettingsView.xaml 的交互逻辑。
/// 设置面板的所有控件事件处理函数代理到 MainWindow（Host）执行。
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // The named control fields are assigned during InitializeComponent, so the drop-down
        // subscription below must come after this call or ApplicationSourceComboBox would still be
        // null.
        InitializeComponent();

        // The host refreshes the sources on every opening, not once at construction, so the list
        // reflects what exists at the moment the user opens it.
        ApplicationSourceComboBox.DropDownOpened += (_, __) =>
        {
            Forward(host => host.RefreshApplicationSources());
        };
    }

    /// <summary>
    /// 按名称查找命名控件。
    /// </summary>
    /// <typeparam name="T">期望的控件类型。</typeparam>
    /// <param name="name">XAML 中定义的控件名称。</param>
    /// <returns>匹配类型的控件实例；未找到时返回 <c>null</c>。</returns>
    public T? GetNamedControl<T>(string name) where T : class
    {
        // The cast with as yields null both when no element has this name in the view's namescope
        // and when the element is of another type, so a caller cannot tell these cases apart.
        return FindName(name) as T;
    }

    /// <summary>
    /// 获取宿主 MainWindow（先取所在窗口，否则取 DataContext）。
    /// </summary>
    private MainWindow? GetHost()
    {
        // Window.GetWindow returns null while the view is not inside a window, as before it is
        // loaded, which is when the DataContext fallback applies.
        return Window.GetWindow(this) as MainWindow ?? DataContext as MainWindow;
    }

    /// <summary>
    /// 代理执行方法。
    /// </summary>
    private void Forward(Action<MainWindow> handler)
    {
        var host = GetHost();
        // With no host, the handler never runs and the event is lost without error, for example
        // when a control fires a change while the view is detached and its DataContext is not a
        // MainWindow.
        if (host is null)
        {
            return;
        }

        handler(host);
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Sender and arguments are passed through unchanged so the host can tell which control
        // raised the shared change event.
        Forward(host => host.OnSettingChanged(sender, e));
    }

    private void CaptureSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Forward(host => host.CaptureSource_SelectionChanged(sender, e));
    }

    private void SaveWavCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        Forward(host => host.SaveWavCheckBox_Changed(sender, e));
    }

    private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Forward(host => host.FormatComboBox_SelectionChanged(sender, e));
    }

    private void LanguageSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Forward(host => host.LanguageSelectionComboBox_SelectionChanged(sender, e));
    }

    private void FilenamePattern_Changed(object sender, SelectionChangedEventArgs e)
    {
        Forward(host => host.FilenamePattern_Changed(sender, e));
    }

    private void FilenamePattern_TextChanged(object sender, TextChangedEventArgs e)
    {
        Forward(host => host.FilenamePattern_TextChanged(sender, e));
    }

    private void UnidentifiedFilenamePattern_Changed(object sender, SelectionChangedEventArgs e)
    {
        Forward(host => host.UnidentifiedFilenamePattern_Changed(sender, e));
    }

    private void UnidentifiedFilenamePattern_TextChanged(object sender, TextChangedEventArgs e)
    {
        Forward(host => host.UnidentifiedFilenamePattern_TextChanged(sender, e));
    }

    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.BrowseFolderButton_Click(sender, e));
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.OpenFolderButton_Click(sender, e));
    }

    private void EnableSmtcCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // The checked and unchecked states go to separate host methods, so both handlers must stay
        // wired for the host to see each transition.
        Forward(host => host.EnableSmtcCheckBox_Checked(sender, e));
    }

    private void EnableSmtcCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        Forward(host => host.EnableSmtcCheckBox_Unchecked(sender, e));
    }

    private void SegmentationEditProfile_Checked(object sender, RoutedEventArgs e)
    {
        Forward(host => host.SegmentationEditProfile_Checked(sender, e));
    }

    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.SaveSettingsButton_Click(sender, e));
    }

    private void RestoreAdvancedDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.RestoreAdvancedDefaultsButton_Click(sender, e));
    }

    private void ResetExpertSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.ResetExpertSettingsButton_Click(sender, e));
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.RegisterButton_Click(sender, e));
    }

    private void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.DeactivateButton_Click(sender, e));
    }

    private void RecordingGainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Each slider value change is forwarded at once, so the host receives every intermediate
        // value while the slider is dragged.
        Forward(host => host.RecordingGainSlider_ValueChanged(sender, e));
    }

    private void ResetRecordingGainButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.ResetRecordingGainButton_Click(sender, e));
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        Forward(host => host.OpenLogButton_Click(sender, e));
    }
}
