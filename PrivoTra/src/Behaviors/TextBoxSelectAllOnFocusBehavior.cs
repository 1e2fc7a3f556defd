using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrivoTra.Behaviors;

/// <summary>
/// 文本框全选聚焦行为。
/// <para>当 <c>IsEnabled</c> 为 true 时，文本框获得键盘焦点后自动全选输入文本，方便用户直接替换内容。</para>
/// <para>同时处理鼠标左键按下事件，确保从外部点击获取焦点时也能触发全选。</para>
/// </summary>
public static class TextBoxSelectAllOnFocusBehavior
{
    /// <summary>
    /// 控制文本框获得焦点时是否自动全选的附加属性。
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(TextBoxSelectAllOnFocusBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// 获取文本框全选聚焦行为的启用状态。
    /// </summary>
    /// <param name="obj">需要读取状态的 WPF 控件。</param>
    /// <returns>行为启用时返回 <c>true</c>；否则返回 <c>false</c>。</returns>
    public static bool GetIsEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsEnabledProperty);
    }

    /// <summary>
    /// 设置文本框全选聚焦行为的启用状态。
    /// </summary>
    /// <param name="obj">需要设置状态的 WPF 控件。</param>
    /// <param name="value">是否启用该行为。</param>
    public static void SetIsEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Handlers are only added or removed when the value changes, and the default is false, so each
    /// TextBox is subscribed at most once.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting this on anything other than a TextBox does nothing.
        if (d is not TextBox textBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            textBox.GotKeyboardFocus += TextBox_GotKeyboardFocus;
            textBox.PreviewMouseLeftButtonDown += TextBox_PreviewMouseLeftButtonDown;
        }
        else
        {
            textBox.GotKeyboardFocus -= TextBox_GotKeyboardFocus;
            textBox.PreviewMouseLeftButtonDown -= TextBox_PreviewMouseLeftButtonDown;
        }
    }

    /// <summary>
    /// Only a click on an unfocused box is swallowed; once it has focus, clicks place the caret
    /// normally.
    /// </summary>
    private static void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // If the TextBox is not focused, we must intercept the click so WPF doesn't deselect the text 
        // after we focus and select all. We let the subsequent GotKeyboardFocus event run SelectAll.
        if (!textBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            textBox.Focus();
        }
    }

    private static void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Runs on every keyboard focus gain, including Tab navigation, not only clicks.
        textBox.SelectAll();
    }
}
