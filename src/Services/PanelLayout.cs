/*
 * Parses a panel layout JSON file into panel sizes in mm, a screen rectangle and a list of
 * controls, each tied to one or more module and device pairs. Load reads the optional "panel"
 * object and the required "controls" array. While doing so it builds a lookup from each (module,
 * device) pair to its control, which FindByDevice queries. The defaults on Width, Height and
 * Screen apply whenever "panel" is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorveRia.Services;

/// <summary>
/// 面板布局 JSON 的读取器（不依赖 WPF）：面板尺寸（mm）、屏幕区域，
/// 以及各控件与其对应设备的映射。
/// </summary>
public sealed class PanelLayout
{
    public double Width { get; private set; } = 322;
    public double Height { get; private set; } = 196;
    /// <summary>屏幕区域（mm）。</summary>
    public (double X, double Y, double W, double H) Screen { get; private set; } =
        (62, 15, 198, 149.5);
    public List<PanelControl> Controls { get; private set; } = new();

    /// <summary>
    /// Both strings must match exactly, with case sensitivity; the result is null when no control
    /// lists the pair.
    /// </summary>
    public PanelControl? FindByDevice(string module, string device) =>
        _byDevice.TryGetValue((module, device), out var c) ? c : null;

    /// <summary>从 JSON 文件读取布局。</summary>
    public static PanelLayout Load(string jsonPath)
    {
        var p = new PanelLayout();
        // A missing file, malformed JSON, or a missing required property from GetProperty throws,
        // so no partially built layout is ever returned.
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        var root = doc.RootElement;
        // When "panel" is present, width, height and all four screen fields are required.
        if (root.TryGetProperty("panel", out var pn))
        {
            p.Width = pn.GetProperty("width").GetDouble();
            p.Height = pn.GetProperty("height").GetDouble();
            var sc = pn.GetProperty("screen");
            p.Screen = (
                sc.GetProperty("x").GetDouble(), sc.GetProperty("y").GetDouble(),
                sc.GetProperty("w").GetDouble(), sc.GetProperty("h").GetDouble());
        }
        foreach (var cel in root.GetProperty("controls").EnumerateArray())
        {
            // id, label, zone, kind, cx and cy are required; r, w and h default to 0 when absent,
            // so a round control can omit w/h and a rectangular one can omit r.
            var c = new PanelControl
            {
                Id = cel.GetProperty("id").GetString() ?? "",
                Label = cel.GetProperty("label").GetString() ?? "",
                Zone = cel.GetProperty("zone").GetString() ?? "",
                Kind = cel.GetProperty("kind").GetString() ?? "",
                Cx = cel.GetProperty("cx").GetDouble(),
                Cy = cel.GetProperty("cy").GetDouble(),
                R = cel.TryGetProperty("r", out var r) ? r.GetDouble() : 0,
                W = cel.TryGetProperty("w", out var w) ? w.GetDouble() : 0,
                H = cel.TryGetProperty("h", out var h) ? h.GetDouble() : 0,
            };
            foreach (var dev in cel.GetProperty("devices").EnumerateArray())
            {
                // module and device are required; ring is optional and becomes empty when absent
                // or null.
                var d = new PanelDevice
                {
                    Module = dev.GetProperty("module").GetString() ?? "",
                    Device = dev.GetProperty("device").GetString() ?? "",
                    Ring = dev.TryGetProperty("ring", out var rg) ? rg.GetString() ?? "" : "",
                };
                c.Devices.Add(d);
                // If two controls list the same pair, the later one replaces the earlier in the
                // lookup, while both remain in Controls.
                p._byDevice[(d.Module, d.Device)] = c;
            }
            p.Controls.Add(c);
        }
        return p;
    }

    /// <summary>
    /// Filled only by Load, keyed by (Module, Device).
    /// </summary>
    private readonly Dictionary<(string, string), PanelControl> _byDevice = new();
}

/// <summary>
/// 一个面板控件：形态（Kind）、中心位置与尺寸（mm），以及对应的设备。
/// </summary>
public sealed class PanelControl
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Zone { get; set; } = "";
    public string Kind { get; set; } = "";
    public double Cx { get; set; }     // 中心 mm：左上 0,0、右下 pw,ph
    public double Cy { get; set; }
    /// <summary>
    /// Radius, width and height in mm; each is 0 when the JSON omitted it.
    /// </summary>
    public double R { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>此控件对应的设备（模块 + 设备名）。</summary>
    public List<PanelDevice> Devices { get; set; } = new();
}

/// <summary>
/// One module and device pair tied to a control; an empty Ring means the JSON gave no ring.
/// </summary>
public sealed class PanelDevice
{
    public string Module { get; set; } = "";
    public string Device { get; set; } = "";
    /// <summary>环形灯标识（可选）。</summary>
    public string Ring { get; set; } = "";
}
