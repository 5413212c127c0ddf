/*
 * Builds a modal borderless dialog with one or two buttons. The shared constructor wires the
 * buttons, Escape and header dragging to a private result; the static Confirm and Info helpers set
 * the owner or center the dialog on screen, then block in ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorveRia;

/// <summary>
/// 全局统一的自定义弹窗（无边框 + 顶部色条标题栏），替代零散的系统 MessageBox，
/// 使确认 / 提示等弹窗视觉一致、可拖动。
/// </summary>
public partial class ThemedDialog : Window
{
    /// <summary>
    /// Starts as false, so Escape or any close without the yes button reports "no".
    /// </summary>
    private bool _result;

    private ThemedDialog(string title, string message, string yesText, string? noText)
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnYes.Content = yesText;

        // With no second label, the dialog becomes a single-button notice.
        if (noText is null)
            BtnNo.Visibility = Visibility.Collapsed;
        else
            BtnNo.Content = noText;

        BtnYes.Click += (_, _) => { _result = true; Close(); };
        BtnNo.Click += (_, _) => { _result = false; Close(); };
        HeaderBar.MouseLeftButtonDown += (_, e) =>
        {
            // A press that starts on a button is skipped so its Click still fires instead of
            // starting a drag.
            if (e.ButtonState == MouseButtonState.Pressed && e.Source is not Button)
                DragMove();
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { _result = false; Close(); } };
    }

    /// <summary>是/否确认弹窗。返回 true = 点了 yesText 那个按钮。</summary>
    public static bool Confirm(Window? owner, string title, string message, string yesText, string noText)
    {
        var dlg = new ThemedDialog(title, message, yesText, noText);
        if (owner is not null) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
        // Read only after ShowDialog returns, once a button or key has closed the window.
        return dlg._result;
    }

    /// <summary>单按钮信息弹窗。</summary>
    public static void Info(Window? owner, string title, string message, string okText)
    {
        var dlg = new ThemedDialog(title, message, okText, null);
        if (owner is not null) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
    }
}
