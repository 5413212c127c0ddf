/*
 * Shows a notification-area icon whose menu and double-click call back into the app through the
 * onShow and onExit delegates. It also offers a one-time balloon hint and removes the icon on
 * Dispose.
 */
using System.Drawing;
using System.Windows.Forms;
using TorveRia.Services;

namespace TorveRia;

/// <summary>
/// 托盘图标：右键带「打开 / 访问官网 / 退出」。关窗口不退出，而是藏到托盘，
/// 这样当标签页后台常驻、状态可见。
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private bool _balloonShown;

    public TrayIcon(Action onShow, Action onExit)
    {
        // Uses the running executable's icon and falls back to the generic application icon when
        // none can be extracted.
        _icon = new NotifyIcon
        {
            Text = "TorveRia",
            Visible = true,
            // 用自身 .exe 的应用图标作托盘图（发布后自带图标资源，无需另打包 ico）
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.L("打开 TorveRia", "Open TorveRia"), null, (_, _) => onShow());
        menu.Items.Add(Loc.L("访问官网", "Visit Website"), null, (_, _) =>
        {
            try
            {
                // Shell execution hands the address to the system's default handler; launch
                // failures are ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://link-home.example")
                { UseShellExecute = true });
            }
            catch { /* ignore */ }
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.L("退出", "Exit"), null, (_, _) => onExit());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => onShow();
    }

    /// <summary>
    /// Shows the balloon at most once for each instance, so repeated hiding does not show it again.
    /// </summary>
    public void NotifyHiddenOnce()
    {
        if (_balloonShown) return;
        _balloonShown = true;
        _icon.ShowBalloonTip(2500, "TorveRia",
            Loc.L("已收进托盘，仍在后台运行；托盘图标右键可退出。",
                  "Minimized to tray and still running in the background; right-click the tray icon to exit."),
            ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
