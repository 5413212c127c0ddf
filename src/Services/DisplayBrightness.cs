/*
 * Dims the monitors chosen for the PFD and MFD by scaling their GDI gamma ramps. The first time a
 * monitor is changed, its untouched ramp goes into a static cache. SetAll always scales from that
 * cached original, so repeated calls do not compound, and it reports problems through the optional
 * Log callback. RestoreGamma writes every cached ramp back and empties the cache, so a later
 * SetAll captures a fresh original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TorveRia.Services;

/// <summary>
/// 面板自带屏幕（设置里为 PFD / MFD 选定的显示器）的亮度：改该显示器的伽码表，不依赖模拟器。
/// 每块显示器第一次改动前先存下原始伽码表，退出时 RestoreGamma 原样放回。
/// </summary>
public static class DisplayBrightness
{
    /// <summary>失败信息（由 ApplyScreenBrightness 设置，写进活动流）。</summary>
    public static Action<string>? Log { get; set; }

    // 设备名（\\.\DISPLAYn）→ 第一次改动前的原始伽码表（R、G、B 各 256 项）
    private static readonly Dictionary<string, ushort[]> Saved = new();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string driver, string? device, string? output, IntPtr initData);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);
    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

    /// <summary>把 PFD / MFD 选定的显示器亮度设为 pct（0–100），即原始伽码表按比例缩放。</summary>
    public static void SetAll(int pct)
    {
        pct = Math.Clamp(pct, 0, 100);
        // A role with no monitor set gives an empty name and is skipped. Distinct keeps a monitor
        // used by both roles from being processed twice.
        foreach (var device in new[] { "PFD", "MFD" }.Select(AppSettings.GetPopoutDisplay).Where(d => d.Length > 0).Distinct())
        {
            try
            {
                IntPtr hdc = CreateDC(device, null, null, IntPtr.Zero);
                if (hdc == IntPtr.Zero) { Log?.Invoke(Loc.L($"屏幕亮度：打不开显示器 {device}", $"Screen brightness: cannot open display {device}")); continue; }
                try
                {
                    if (!Saved.TryGetValue(device, out var original))
                    {
                        // The 768 entries are three 256-entry channels stored back to back, the
                        // layout GetDeviceGammaRamp fills.
                        original = new ushort[768];
                        // Because this continue sits inside the inner try, the finally still
                        // deletes the DC. Nothing is cached, so the next call tries to read the
                        // ramp again.
                        if (!GetDeviceGammaRamp(hdc, original)) { Log?.Invoke(Loc.L($"屏幕亮度：读不到 {device} 的伽码表", $"Screen brightness: cannot read the gamma ramp of {device}")); continue; }
                        Saved[device] = original;
                    }
                    // The integer math multiplies before dividing. At 40%, an entry of 65535
                    // becomes 65535*40/100 = 26214; at 0 every entry is 0, and at 100 the original
                    // comes back unchanged.
                    var ramp = original.Select(v => (ushort)(v * pct / 100)).ToArray();
                    if (!SetDeviceGammaRamp(hdc, ramp))
                        Log?.Invoke(Loc.L($"屏幕亮度：{device} 不接受 {pct}% 的伽码表", $"Screen brightness: {device} refused the {pct}% gamma ramp"));
                }
                finally { DeleteDC(hdc); }
            }
            catch (Exception ex) { Log?.Invoke(Loc.L("屏幕亮度设置失败：", "Screen brightness failed: ") + ex.Message); }
        }
    }

    /// <summary>放回改过的显示器的原始伽码表；没改过就什么也不做（别撤销另一份程序的设置）。</summary>
    public static void RestoreGamma()
    {
        foreach (var (device, original) in Saved)
        {
            try
            {
                IntPtr hdc = CreateDC(device, null, null, IntPtr.Zero);
                // A monitor that cannot be opened is skipped silently, yet the Clear below still
                // forgets its saved ramp.
                if (hdc == IntPtr.Zero) continue;
                SetDeviceGammaRamp(hdc, original);
                DeleteDC(hdc);
            }
            catch { }
        }
        Saved.Clear();
    }
}
