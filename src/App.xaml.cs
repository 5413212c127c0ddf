/*
 * Lets only one copy of the app run, using a named mutex. A second copy shows a notice and shuts
 * down before anything else is set up. The first copy registers one wheel handler that every
 * slider shares, then opens the main window. On exit it restores the display gamma.
 */
using System;
using System.Windows;
using TorveRia.Services;
namespace TorveRia
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so this copy owns the named mutex for its whole run.
        /// </summary>
        System.Threading.Mutex? _singleInstance;
        protected override void OnStartup(StartupEventArgs e)
        {
            // created is false when another process already owns the name. In that case it returns
            // before base.OnStartup, so the second copy never registers handlers or builds a
            // window.
            _singleInstance = new System.Threading.Mutex(true, "TorveRia.SingleInstance", out bool created); if (!created) { ThemedDialog.Info(null, "TorveRia", "TorveRia 已在运行，请勿重复打开。", "知道了"); Shutdown(); return; }
            // 让所有带数值范围的滑块响应鼠标滚轮改值（窗口内任意位置都生效，向上+、向下−，步长约 3%）
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Slider), UIElement.PreviewMouseWheelEvent,
                new System.Windows.Input.MouseWheelEventHandler((s, b) =>
                {
                    if (s is System.Windows.Controls.Slider sl && sl.IsEnabled && b.Delta != 0)
                    {
                        // The step is the larger of three small changes or 3% of the range.
                        // Example: range 0–100 with SmallChange 0.1 gives max(0.3, 3) = 3.
                        double step = Math.Max(sl.SmallChange * 3, (sl.Maximum - sl.Minimum) * 0.03);
                        // Sign reduces any wheel delta to ±1, so one notch moves exactly one step,
                        // clamped to the slider's range.
                        sl.Value = Math.Clamp(sl.Value + Math.Sign(b.Delta) * step, sl.Minimum, sl.Maximum);
                        // Marking the event handled stops the same wheel turn from also scrolling
                        // an enclosing container.
                        b.Handled = true;
                    }
                }));
            base.OnStartup(e);
            // 单实例检查通过后才建主窗口：第二份副本不建窗口（托盘、后端、定时器都不启动）
            new MainWindow().Show();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            DisplayBrightness.RestoreGamma(); // 退出前把显示器亮度与伽码恢复原样
            base.OnExit(e);
        }
    }
}
