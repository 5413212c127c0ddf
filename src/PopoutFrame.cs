/*
 * Draws a borderless, transparent, always-on-top outline over one monitor's rectangle, given in
 * physical pixels, so a popped-out screen can be lined up against it. The outline is a thick
 * accent border with the role name and an alignment hint centred inside. The constructor first
 * sizes the window in device-independent units using the target monitor's scale. Once the native
 * handle exists, it adds extended styles so the mouse passes through and the window takes no
 * focus, then places the window again in physical pixels.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TorveRia.Services;

namespace TorveRia;

/// <summary>
/// 对位框：无边框、透明、置顶、不接收点击的窗口，正好盖住所选显示器（物理像素），
/// 画出醒目的外框和角色文字，让用户看清弹出的 PFD / MFD 屏要放到哪里。
/// </summary>
public sealed class PopoutFrame : Window
{
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// These bits are OR-ed into the window's current extended style, so any bits already set are
    /// kept. WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    public PopoutFrame(System.Drawing.Rectangle bounds, string role)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        // This only stops WPF hit-testing inside the window. Clicks reach the windows underneath
        // only through the WS_EX_TRANSPARENT style added once the handle exists.
        IsHitTestVisible = false;

        // 与待机窗口同样的摆法：先按目标屏的缩放换算成 DIP，窗口句柄建好后再用物理坐标定位一次
        var scale = StandbyWindow.DisplayScale(bounds);
        // Worked example: if the scale is 1.5 on both axes, a 1920×1080 monitor at X 1920 becomes
        // Left 1280, Width 1280 and Height 720.
        Left = bounds.X / scale.X;
        Top = bounds.Y / scale.Y;
        Width = bounds.Width / scale.X;
        Height = bounds.Height / scale.Y;
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // 点击穿透：鼠标落到框下面的弹屏窗口上
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            // This repeats the placement in exact physical pixels from bounds, whatever the DIP
            // conversion produced. The flags stop activation and keep the z-order, so Topmost
            // stays in effect.
            SetWindowPos(hwnd, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010 /*NOACTIVATE*/ | 0x0004 /*NOZORDER*/);
        };

        var accent = new SolidColorBrush(Color.FromRgb(0xFA, 0xC4, 0x00));
        Content = new Border
        {
            BorderBrush = accent,
            BorderThickness = new Thickness(6),
            Child = new TextBlock
            {
                Text = role + "\n" + Loc.L("把弹出的屏幕对齐到这个框", "Align the popped-out screen to this frame"),
                Foreground = accent,
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
