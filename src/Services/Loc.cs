// 运行时 UI 文案本地化。
// 控件清单名称经 LabelEn 翻译;界面常量走 Loc.L(zh, en)。
using System.Collections.Generic;

namespace TorveRia.Services;

/// <summary>
/// Keeps the current UI language in static state. Apply sets Lang and En and swaps the merged
/// string dictionary, while L and Tr read Lang on every call, so text built before an Apply call
/// keeps the old language.
/// </summary>
public static class Loc
{
    // 中文标签 → 英文;Tr(label) 查译名,未命中原样返回
    private static readonly Dictionary<string, string> LabelEn = new()
    {
        // —— AFCS ——
        ["AFCS AP 自动驾驶"] = "AFCS AP Autopilot",
        ["AFCS HDG 航向保持"] = "AFCS HDG Heading Hold",
        ["AFCS NAV 导航保持"] = "AFCS NAV Nav Hold",
        ["AFCS APR 进近"] = "AFCS APR Approach",
        ["AFCS BC 反航道"] = "AFCS BC Backcourse",
        ["AFCS VNV 垂直导航"] = "AFCS VNV Vertical Nav",
        ["AFCS FLC 高度层改变"] = "AFCS FLC Flight Level Change",
        ["AFCS VS 垂直速度"] = "AFCS VS Vertical Speed",
        ["AFCS ALT 高度保持"] = "AFCS ALT Altitude Hold",
        ["AFCS FD 飞行指引"] = "AFCS FD Flight Director",
        ["AFCS NOSE UP 俯仰上"] = "AFCS NOSE UP",
        ["AFCS NOSE DN 俯仰下"] = "AFCS NOSE DN",
        // —— 旋钮 E01–E14 ——
        ["E01 NAV VOL 音量"] = "E01 NAV VOL",
        ["E02 NAV 外圈 MHz"] = "E02 NAV Outer MHz",
        ["E03 NAV 内圈 kHz"] = "E03 NAV Inner kHz",
        ["E04 HDG 航向游标"] = "E04 HDG Bug",
        ["E05 CRS 航道(外圈)"] = "E05 CRS Course (Outer)",
        ["E06 BARO 气压基准(内圈)"] = "E06 BARO (Inner)",
        ["E07 COM 外圈 MHz"] = "E07 COM Outer MHz",
        ["E08 COM 内圈 kHz"] = "E08 COM Inner kHz",
        ["E09 COM VOL 音量"] = "E09 COM VOL",
        ["E10 ALT 外圈 1000ft"] = "E10 ALT Outer 1000 ft",
        ["E11 ALT 内圈 100ft"] = "E11 ALT Inner 100 ft",
        ["E12 FMS 外圈"] = "E12 FMS Outer",
        ["E13 FMS 内圈"] = "E13 FMS Inner",
        ["E14 RANGE 旋转"] = "E14 RANGE Zoom",
        // —— 背光 ——
        ["键灯背光 PWM(跟随 PFD 亮度,极性待实测)"] = "Key Backlight PWM",
        // —— 按键 ——
        ["COM 双轴按压"] = "COM Push",
        ["COM VOL 按压"] = "COM VOL Push",
        ["COM XFER 频率交换"] = "COM XFER Swap",
        ["NAV 双轴按压"] = "NAV Push",
        ["NAV VOL 按压"] = "NAV VOL Push",
        ["NAV XFER 频率交换"] = "NAV XFER Swap",
        ["CRS 双轴按压"] = "CRS Push",
        ["PROC 程序"] = "PROC Procedures",
        ["DTO 直飞"] = "DTO Direct-To",
        ["CLR 清除"] = "CLR Clear",
        ["ENT 确认"] = "ENT Enter",
        ["FMS 双轴按压"] = "FMS Push (CRSR)",
        ["FPL 飞行计划"] = "FPL Flight Plan",
        ["MENU 菜单"] = "MENU",
        // —— RANGE 摇杆 ——
        ["RANGE 摇杆右"] = "RANGE Stick Right",
        ["RANGE 摇杆左"] = "RANGE Stick Left",
        ["RANGE 摇杆上"] = "RANGE Stick Up",
        ["RANGE 摇杆下"] = "RANGE Stick Down",
        ["RANGE 摇杆中按"] = "RANGE Stick Push",
        // —— 同步 ——
        ["HDG 按压 同步航向"] = "HDG Push — Sync Heading",
        ["ALT 双轴按压 同步当前高度"] = "ALT Push — Sync Altitude",
    };

    /// <summary>
    /// Starts as "zh", so before any Apply call L returns the Chinese text and Tr returns labels
    /// unchanged. Only Apply changes it.
    /// </summary>
    public static string Lang { get; private set; } = "zh";
    /// <summary>
    /// True only for "en". ja and ru leave it false even though L and Tr return English for them.
    /// </summary>
    public static bool En { get; private set; }

    /// <summary>双语局部常量：Loc.L("点按指点弹出…", "Tap the LCD face…")。中文界面返回 zh,其余返回 en。</summary>
    public static string L(string zh, string en) => Lang == "zh" ? zh : en;

    /// <summary>切语言：移除已合并的 Strings.*.xaml,再合并 Strings.{lang}.xaml。
    /// 仅支持 zh / en / ja / ru,其他值回退为 zh。
    /// </summary>
    public static void Apply(string lang)
    {
        // Any other value, including null or a different case such as "EN", falls back to "zh".
        if (lang is not ("zh" or "en" or "ja" or "ru")) lang = "zh";
        // State is set before the Application check, so L and Tr follow the new language even when
        // no WPF application is running and the resource swap is skipped.
        Lang = lang;
        En = lang == "en";
        var app = System.Windows.Application.Current;
        if (app == null) return;
        try
        {
            var dicts = app.Resources.MergedDictionaries;
            // 从后往前移除包含 "Strings." 的 URI 条目(已 merge 的 Strings.*.xaml 旧包)
            for (int i = dicts.Count - 1; i >= 0; i--)
            {
                // Dictionaries defined inline have no Source and are kept.
                string? src = dicts[i].Source?.OriginalString;
                if (src != null && src.Contains("Strings."))
                    dicts.RemoveAt(i);
            }
            // 追加到 MergedDictionaries 末尾 — 后合并的优先
            dicts.Add(new System.Windows.ResourceDictionary { Source = new System.Uri($"Strings.{lang}.xaml", System.UriKind.Relative) });
        }
        catch { /* 资源无法修改时跳过,不阻塞窗口 */ }
    }

    /// <summary>控件清单 Name(中文)→ 当前语言。精确命中;"软键 SK…" 换英文前缀;否则原样返回。</summary>
    public static string Tr(string label)
    {
        // Chinese labels are the keys, so zh needs no lookup.
        if (Lang == "zh") return label;
        // The lookup is exact and case-sensitive. ja and ru get the English names too, since there
        // is only one table.
        if (LabelEn.TryGetValue(label, out var en)) return en;
        // 软键："软键 SKn" → "Softkey SKn"
        if (label.StartsWith("软键 SK"))
        {
            const string EnPrefix = "Softkey ";
            return EnPrefix + label[3..]; // 去掉 "软键 " 这 3 个字符
        }
        // Unknown labels pass through unchanged, so they stay in Chinese.
        return label;
    }
}
