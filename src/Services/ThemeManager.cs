/*
 * Swaps the app-level brush resources between a dark and a light palette. Styles that use
 * DynamicResource pick up the replaced entries right away. Both branches write the same ten keys,
 * so a switch in either direction overwrites every brush the other theme set.
 */
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

namespace TorveRia.Services;

/// <summary>
/// 主题管理（明暗双主题）：替换运行时 App 资源字典中的画笔，
/// 一切 {DynamicResource} 绑定的样式立即跟随，无需重建窗口。
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Builds an opaque solid brush from byte RGB values.
    /// </summary>
    private static SolidColorBrush C(byte r, byte g, byte b)
        => new(Color.FromRgb(r, g, b));

    private static LinearGradientBrush Grad(string top, string bottom)
    {
        // Start (0,0) and end (0,1) make the gradient run top to bottom, with the first colour at
        // the top.
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // The strings are parsed as colour text such as "#RRGGBB"; a string that does not parse
        // makes the conversion throw.
        g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(top), 0));
        g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(bottom), 1));
        return g;
    }

    public static void Apply(bool light)
    {
        var r = Application.Current.Resources;
        // Passing false selects the dark palette and true the light one.
        if (!light)
        {
            r["BgBrush"] = C(42, 43, 47);
            r["PanelBrush"] = C(51, 52, 58);
            r["PanelBrush2"] = C(61, 62, 69);
            r["BorderBrush"] = C(75, 76, 84);
            r["TextBrush"] = C(242, 242, 239);
            r["MutedBrush"] = C(168, 168, 174);
            r["AccentBrush"] = C(232, 232, 229);
            r["OkBrush"] = C(127, 201, 138);
            r["WarnBrush"] = C(250, 196, 0);
            // 银色渐变（暗色主题）
            r["SilverBrush"] = Grad("#F4F4F1", "#E2E2DE");
        }
        else
        {
            r["BgBrush"] = C(246, 248, 250);
            r["PanelBrush"] = C(255, 255, 255);
            r["PanelBrush2"] = C(234, 238, 242);
            r["BorderBrush"] = C(209, 217, 224);
            r["TextBrush"] = C(31, 35, 40);
            r["MutedBrush"] = C(89, 99, 110);
            r["AccentBrush"] = C(31, 35, 40);
            r["OkBrush"] = C(26, 127, 55);
            r["WarnBrush"] = C(154, 103, 0);
            // 银色渐变（亮色主题）
            r["SilverBrush"] = Grad("#FFFFFF", "#D9DEE4");
        }
    }
}
