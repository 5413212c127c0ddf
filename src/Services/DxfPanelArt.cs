/*
 * Parses an ASCII DXF file into two frozen WPF geometries, one for stroked outlines and one for
 * filled shapes. Load walks the file as group-code/value line pairs and collects each entity's
 * values by code. It hands each finished entity to Draw, which writes LINE, CIRCLE, ARC and
 * LWPOLYLINE entities into one of the two geometry contexts and ignores other entity types. Num
 * and P turn the collected strings into canvas points, flipping the Y axis. Only closed polylines
 * on the ENGRAVE layer go to the fill geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TorveRia.Services;

// DXF → WPF StreamGeometry (self-contained, no external tools)
public static class DxfPanelArt
{
    /// <summary>
    /// Returns L as the stroke geometry and F as the fill geometry. A missing file throws from
    /// ReadAllLines, but a malformed entity only drops that one entity.
    /// </summary>
    public static (Geometry L, Geometry F) Load(string dxfPath)
    {
        var lines = File.ReadAllLines(dxfPath);
        var lineGeo = new StreamGeometry();
        var fillGeo = new StreamGeometry();
        using (var lineCtx = lineGeo.Open())
        using (var fillCtx = fillGeo.Open())
        {
            // flush：把当前累积的实体画进去，然后清空准备下一个实体
            string? type = null;
            // Maps each group code to its values in file order, so repeated codes such as a
            // polyline's vertex codes 10 and 20 keep every value.
            var d = new Dictionary<string, List<string>>();
            void Flush()
            {
                if (type == null) return;
                // Any parse or drawing error for this entity is swallowed, and d is still cleared
                // afterward so the next entity starts empty.
                try { Draw(lineCtx, fillCtx, type, d); }
                catch { /* 跳过坏实体,不影响其他 */ }
                d.Clear();
            }

            // Lines are read in pairs, and a trailing unpaired line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                var c = lines[i].Trim();
                var v = lines[i + 1].Trim();
                // Code 0 starts a new record, so the previous one is drawn first. Markers such as
                // SECTION or EOF also arrive here and pass through Draw without output.
                if (c == "0")
                {
                    Flush();
                    type = v;
                    continue;
                }
                // Pairs before the first code 0 belong to no entity and are dropped.
                if (type == null) continue;
                if (!d.TryGetValue(c, out var l)) d[c] = l = new List<string>();
                l.Add(v);
            }
            Flush();   // 收尾：画出最后一个实体
        }
        // Freezing makes both geometries immutable, which lets WPF use them from other threads.
        lineGeo.Freeze(); fillGeo.Freeze();
        return (lineGeo, fillGeo);
    }

    // DXF 坐标 → 画布坐标：tx=1, ty=196(Y 轴翻转)
    private static double Num(Dictionary<string, List<string>> d, string code, int idx = 0)
        => d.TryGetValue(code, out var l) && idx < l.Count && double.TryParse(l[idx], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Example: DXF point (10, 20) becomes canvas point (11, 176).
    /// </summary>
    private static Point P(double dxfX, double dxfY) => new Point(dxfX + 1, 196 - dxfY);

    private static void Draw(StreamGeometryContext lineCtx, StreamGeometryContext fillCtx, string type, Dictionary<string, List<string>> d)
    {
        // 闭合的 ENGRAVE 层多段线走填充通道,其余走描边。
        string layer = d.TryGetValue("8", out var lyr) ? lyr[0] : "";
        switch (type)
        {
            case "LINE":
                // Missing or unparsable coordinates read as 0 through Num, so a LINE with no 11/21
                // codes ends at canvas (1, 196).
                lineCtx.BeginFigure(P(Num(d, "10"), Num(d, "20")), isFilled: false, isClosed: false);
                lineCtx.LineTo(P(Num(d, "11"), Num(d, "21")), isStroked: true, isSmoothJoin: false);
                break;
            case "CIRCLE":
                {
                    // 用 2 个 180° arc 画整圆
                    var pc = P(Num(d, "10"), Num(d, "20"));
                    double r = Num(d, "40");
                    // A single ArcTo whose start and end points coincide draws nothing, so the
                    // circle is split into two half arcs, left point to right point and back.
                    lineCtx.BeginFigure(new Point(pc.X - r, pc.Y), isFilled: false, isClosed: false);
                    lineCtx.ArcTo(new Point(pc.X + r, pc.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                    lineCtx.ArcTo(new Point(pc.X - r, pc.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                    break;
                }
            case "ARC":
                {
                    // DXF 圆弧从起始角逆时针画到终止角;Y 轴翻转后画面方向不变,仍按逆时针画。
                    var pc = P(Num(d, "10"), Num(d, "20"));
                    double r = Num(d, "40");
                    double a1 = Num(d, "50") * Math.PI / 180;   // start angle (DXF 坐标,CCW from DXF +X)
                    double a2 = Num(d, "51") * Math.PI / 180;   // end angle
                    // The sine term is subtracted because P flips the Y axis.
                    var p1 = new Point(pc.X + r * Math.Cos(a1), pc.Y - r * Math.Sin(a1));
                    var p2 = new Point(pc.X + r * Math.Cos(a2), pc.Y - r * Math.Sin(a2));
                    // delta only decides the large-arc flag. Start 350, end 10 gives -340 % 360 =
                    // -340, plus 360 = 20, so a small arc. Start 0, end 270 gives 270, so a large
                    // arc.
                    double delta = (Num(d, "51") - Num(d, "50")) % 360;
                    if (delta < 0) delta += 360;
                    lineCtx.BeginFigure(p1, isFilled: false, isClosed: false);
                    lineCtx.ArcTo(p2, new Size(r, r), 0, isLargeArc: delta > 180, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
                    break;
                }
            case "LWPOLYLINE":
                {
                    if (d.TryGetValue("10", out var xs) && d.TryGetValue("20", out var ys))
                    {
                        // Unequal X and Y counts are cut to the shorter list, and fewer than two
                        // vertices draws nothing.
                        int n = Math.Min(xs.Count, ys.Count);
                        if (n >= 2)
                        {
                            // 组码 70 的第 0 位 = 闭合多段线。
                            bool isClosed = d.TryGetValue("70", out var fl) && (int.Parse(fl[0]) & 1) == 1;
                            // layer comes from code 8 and is "" when that code is absent. Open
                            // polylines, and polylines on any other layer, are stroked.
                            var ctx = isClosed && layer == "ENGRAVE" ? fillCtx : lineCtx;
                            // Unlike Num, double.Parse and the int.Parse of code 70 throw on bad
                            // text, which drops the whole polyline through the catch in Flush.
                            ctx.BeginFigure(P(double.Parse(xs[0], CultureInfo.InvariantCulture), double.Parse(ys[0], CultureInfo.InvariantCulture)), isFilled: ctx == fillCtx, isClosed: isClosed);
                            for (int i = 1; i < n; i++)
                                ctx.LineTo(P(double.Parse(xs[i], CultureInfo.InvariantCulture), double.Parse(ys[i], CultureInfo.InvariantCulture)), isStroked: true, isSmoothJoin: false);
                            // The explicit segment back to the first vertex strokes the closing
                            // edge, in addition to marking the figure closed.
                            if (isClosed)
                                ctx.LineTo(P(double.Parse(xs[0], CultureInfo.InvariantCulture), double.Parse(ys[0], CultureInfo.InvariantCulture)), isStroked: true, isSmoothJoin: false);
                        }
                    }
                    break;
                }
        }
    }
}
