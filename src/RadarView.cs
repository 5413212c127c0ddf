/*
 * Draws a radar-style picture of nearby air traffic around a fixed centre point and redraws it
 * about ten times a second while loaded. Each render pulls a flight snapshot, moves every flight
 * forward along its speed and heading, keeps those inside the radius sorted nearest first, and
 * projects them onto the scope. Tag boxes are then placed one by one so that later tags avoid
 * earlier ones and reserved screen areas. The nearest flight is highlighted and described in the
 * right-hand column. Per-aircraft trail history lives in two dictionaries keyed by Icao, which
 * persist between frames and are updated only from OnRender.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TorveRia.Services;

namespace TorveRia
{
    /// <summary>雷达式头顶空域视图：同心距离环、旋转扫描线、航班目标标记、尾迹与标牌，右栏显示航班总数与最近航班详情。</summary>
    public sealed class RadarView : FrameworkElement
    {
        private static readonly Color InkC = Color.FromRgb(238, 242, 246);
        private static readonly Color DimC = Color.FromRgb(150, 160, 172);
        private static readonly Color AmberC = Color.FromRgb(255, 210, 63);
        private static readonly Color RingC = Color.FromRgb(42, 52, 64);
        private static readonly Color AxisC = Color.FromRgb(28, 35, 44);
        private static readonly Color SweepC = Color.FromRgb(64, 200, 190);
        private static readonly Color BgC = Color.FromRgb(7, 9, 12);
        /// <summary>
        /// Fixed en-US culture so the "#,##0" number formats always use comma thousands separators,
        /// whatever the UI language.
        /// </summary>
        private static readonly CultureInfo NumFmt = new CultureInfo("en-US");
        /// <summary>
        /// Centre latitude and longitude of the scope in degrees; every flight position is
        /// projected relative to this point.
        /// </summary>
        private readonly double _lat0, _lon0;
        private readonly int _radiusKm;
        private readonly DispatcherTimer _anim;
        /// <summary>
        /// Reference time for the sweep animation; seconds elapsed since construction set the sweep
        /// angle.
        /// </summary>
        private readonly System.DateTime _start = System.DateTime.Now;
        // 目标尾迹：icao → 最近位置（最多 12 点，约每 15 秒追加一点）
        private readonly Dictionary<string, List<(double la, double lo)>> _trails = new Dictionary<string, List<(double, double)>>();
        /// <summary>
        /// Time of the last point appended to each trail; UpdateTrails uses it to space trail
        /// points at least 15 s apart.
        /// </summary>
        private readonly Dictionary<string, System.DateTimeOffset> _trailStamp = new Dictionary<string, System.DateTimeOffset>();

        public RadarView(double lat, double lon, int radiusKm)
        {
            // Radius is floored at 50 km, so R in OnRender is never zero or negative when it
            // divides projected distances.
            _lat0 = lat; _lon0 = lon; _radiusKm = System.Math.Max(50, radiusKm);
            // A 100 ms tick only invalidates the visual, so OnRender (and its data snapshot) runs
            // roughly ten times per second.
            _anim = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(100) };
            _anim.Tick += (_, __) => InvalidateVisual();
            Loaded += (_, __) =>
            {
                // The DPI scale is read once the element is in the visual tree; until then FT uses
                // the 1.0 default below.
                _ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                _anim.Start();
            };
            // Stopping on Unloaded keeps the timer from repainting a view that is no longer shown.
            Unloaded += (_, __) => _anim.Stop();
        }

        private double _ppd = 1.0;

        /// <summary>
        /// Builds text measured at the current DPI; the culture given to FormattedText follows
        /// Loc.En.
        /// </summary>
        private FormattedText FT(string text, string family, FontWeight weight, double size, Brush brush)
            => new FormattedText(text, Loc.En ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("zh-CN"),
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(family), FontStyles.Normal, weight, FontStretches.Normal),
                size, brush, _ppd);

        private static Brush Br(Color c) => new SolidColorBrush(c);
        private static Brush BrA(byte a, Color c) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        private static Pen Pn(Color c, double w) => new Pen(Br(c), w);

        /// <summary>
        /// Everything is drawn from scratch each frame, and the order matters: background, rings,
        /// sweep, markers, then tags on top, then the side panel.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            // Sizes below 50 px skip rendering entirely, which also avoids degenerate layout
            // units.
            if (W < 50 || H < 50) return;
            dc.DrawRectangle(Br(BgC), null, new Rect(0, 0, W, H));
            // u is one hundredth of the height; fonts, radii and offsets are expressed in u so the
            // layout scales with the control.
            double u = H / 100.0;
            double lat0 = _lat0, lon0 = _lon0, R = _radiusKm;
            var now = System.DateTimeOffset.UtcNow;

            // 布局 —— 雷达 · HUD
            double t = (System.DateTime.Now - _start).TotalSeconds;
            // The scope sits left of centre; the right part of the width (from about 0.655·W) is
            // kept for the readout column.
            double cx = W * 0.355, cy = H * 0.505;
            double Rr = H * 0.395;
            var dim = Br(DimC);
            var ink = Br(InkC);

            // —— 左上：页面标题（大字左对齐）——
            var title = FT(Loc.L("头顶空域 · 实时航班雷达", "Overhead Airspace · Live Flight Radar"),
                "Microsoft YaHei UI", FontWeights.Normal, u * 3.4, dim);
            dc.DrawText(title, new Point(u * 2, u * 2.5));

            // —— 三个距离同心环（距离）——
            var ringPen = Pn(RingC, System.Math.Max(1.2, u * 0.22));
            var axisPen = Pn(AxisC, System.Math.Max(1.0, u * 0.16));
            for (int i = 1; i <= 3; i++)
            {
                // Rings at one, two and three thirds of the screen radius Rr, matching the km
                // labels drawn below.
                double rr = Rr * i / 3.0;
                dc.DrawEllipse(null, ringPen, new Point(cx, cy), rr, rr);
            }
            dc.DrawLine(axisPen, new Point(cx - Rr, cy), new Point(cx + Rr, cy));
            dc.DrawLine(axisPen, new Point(cx, cy - Rr), new Point(cx, cy + Rr));
            // 方位细分（每 15°，更密的刻度）
            for (int i = 0; i < 24; i++)
            {
                // 24 ticks at 15° steps; angles are measured clockwise from north, so sin gives x
                // and y is subtracted because screen y grows downward.
                double ang = i * System.Math.PI / 12;
                // Every sixth tick (0°, 90°, 180°, 270°) reaches further inward to mark the
                // cardinal directions.
                double ri = Rr * 0.985, ro = Rr * (i % 6 == 0 ? 0.93 : 0.955);
                dc.DrawLine(ringPen, new Point(cx + ri * System.Math.Sin(ang), cy - ri * System.Math.Cos(ang)),
                    new Point(cx + ro * System.Math.Sin(ang), cy - ro * System.Math.Cos(ang)));
            }
            for (int i = 1; i <= 3; i++)
            {
                // Labels show R/3, 2R/3 and R; for R = 150 they read 50, 100 and 150 km, each
                // placed just inside its ring above the east axis.
                var kt = FT((R * i / 3.0).ToString("0") + " km", "Segoe UI", FontWeights.Normal, u * 1.9, dim);
                dc.DrawText(kt, new Point(cx + Rr * i / 3.0 - kt.Width - u * 0.8, cy - kt.Height - u * 0.5));
            }
            var nl = FT("N", "Segoe UI", FontWeights.Normal, u * 1.9, dim);
            dc.DrawText(nl, new Point(cx - nl.Width / 2, cy - Rr - nl.Height - u * 0.6));

            // —— 雷达扫描线（以圆心为顶点、逐段衰减的青绿色扇形尾迹；每圈 = 40 秒）——
            double sweep = (t * 9.0) % 360.0;
            for (int k = 0; k < 16; k++)
            {
                // Each of the 16 wedges is 3.2° wide and trails the sweep line; opacity falls from
                // 30 at k = 0 to 1 at k = 15, a fading tail about 51° long.
                int a = (int)(30 * (1.0 - k / 16.0));
                if (a <= 0) break;
                double aEnd = sweep - (k + 1) * 3.2, aStart = sweep - k * 3.2;
                var sg = new StreamGeometry();
                using (var ctx = sg.Open())
                {
                    // Each wedge is a closed pie slice: centre, out to the older edge, then a
                    // clockwise arc to the newer edge.
                    ctx.BeginFigure(new Point(cx, cy), true, true);
                    ctx.LineTo(CompassPoint(cx, cy, Rr, aEnd), true, false);
                    ctx.ArcTo(CompassPoint(cx, cy, Rr, aStart), new Size(Rr, Rr), 0, false, SweepDirection.Clockwise, true, false);
                }
                // Freezing the geometry after building lets WPF treat it as immutable for drawing.
                sg.Freeze();
                dc.DrawGeometry(BrA((byte)a, SweepC), null, sg);
            }
            // The bright sweep edge is drawn over the wedges at the current angle.
            dc.DrawLine(Pn(System.Windows.Media.Color.FromArgb(90, SweepC.R, SweepC.G, SweepC.B), System.Math.Max(1.2, u * 0.2)),
                new Point(cx, cy), CompassPoint(cx, cy, Rr, sweep));
            var amber = Br(AmberC);
            dc.DrawEllipse(null, Pn(AmberC, System.Math.Max(1.5, u * 0.26)), new Point(cx, cy), u * 0.85, u * 0.85);
            dc.DrawEllipse(amber, null, new Point(cx, cy), u * 0.32, u * 0.32);
            // A city name is drawn under the centre marker only when the setting returns non-blank
            // text.
            string cityLabel = AppSettings.GetStandbyCityName();
            if (!string.IsNullOrWhiteSpace(cityLabel))
            {
                var cl = FT(cityLabel, "Microsoft YaHei UI", FontWeights.Normal, u * 2.2, amber);
                dc.DrawText(cl, new Point(cx - cl.Width / 2, cy + u * 1.3));
            }

            // —— 航班投影（按航速航向外推至当前时刻，最多外推 120 秒）——
            var raw = FlightRadarData.Snapshot(lat0, lon0);
            var list = new List<(FlightInfo f, double lat, double lon, double dist, double az)>();
            foreach (var fp in raw)
            {
                double la = fp.Lat, lo = fp.Lon;
                const double maxExtrapolate = 120;
                // Report age is clamped to 0–120 s, so future timestamps do not move a flight
                // backwards and stale ones move at most two minutes.
                double age = System.Math.Min(maxExtrapolate, System.Math.Max(0, (now - fp.SeenAt).TotalSeconds));
                if (fp.SpeedKmh is double sv && fp.Heading is double hv && age > 0)
                {
                    // Dead reckoning: at 900 km/h and 60 s old the aircraft moves 15 km; heading
                    // 90° puts all of it into longitude, divided by 111.32·cos(lat0) km per
                    // degree.
                    double advKm = sv * age / 3600.0, hr = hv * System.Math.PI / 180.0;
                    la = la + advKm * System.Math.Cos(hr) / 110.57;
                    lo = lo + advKm * System.Math.Sin(hr) / (111.32 * System.Math.Cos(lat0 * System.Math.PI / 180.0));
                }
                var (pe, pn) = Project(la, lo, lat0, lon0);
                double dist = System.Math.Sqrt(pe * pe + pn * pn);
                // Flights projected beyond the radius are dropped, so the list, trails and count
                // only cover the visible disc.
                if (dist > R) continue;
                // atan2(east, north) yields a compass bearing clockwise from north; adding 360 and
                // taking the modulo maps negative results into [0, 360).
                double az = (System.Math.Atan2(pe, pn) * 180.0 / System.Math.PI + 360) % 360;
                list.Add((fp, la, lo, dist, az));
            }
            // Nearest-first order is relied on below: index 0 is highlighted, the first five get
            // full tags, and earlier tags get the first choice of placement.
            list.Sort((a, b) => a.dist.CompareTo(b.dist));
            // Trails are updated from the filtered list, so aircraft that left the radius lose
            // their history this frame.
            UpdateTrails(list, now);

            // 无跟踪航班 → 空域待命提示
            if (list.Count == 0)
            {
                var empty = FT(Loc.L("当前空域暂无跟踪航班", "No tracked flights in this airspace"), "Microsoft YaHei UI", FontWeights.Normal, u * 3.2, dim);
                dc.DrawText(empty, new Point(cx - empty.Width / 2, cy + Rr * 0.52));
                var sub2 = FT(Loc.L("公开 ADS-B 覆盖随地区而异，数据每 45 秒自动刷新", "Public ADS-B coverage varies by region — data refreshes every 45 s"),
                              "Microsoft YaHei UI", FontWeights.Normal, u * 2.2, dim);
                dc.DrawText(sub2, new Point(cx - sub2.Width / 2, cy + Rr * 0.52 + u * 4.6));
            }

            // Screen coordinates scale the km offsets by Rr/R; north is up, so the north offset is
            // subtracted from cy.
            var pts = new List<(double, double)>(list.Count);
            foreach (var p in list)
            {
                var (e, n) = Project(p.lat, p.lon, lat0, lon0);
                pts.Add((cx + e / R * Rr, cy - n / R * Rr));
            }

            // 标签与数据块的「禁占区」—— 保证标签不覆盖目标标记
            var placed = new List<Rect>();
            // Areas tags must avoid from the start: the title, the whole right column and a box
            // around the centre marker.
            var reserved = new List<Rect>
            {
                new Rect(u * 1, u * 1, title.Width + u * 3, u * 7.5),
                new Rect(W * 0.655, 0, W * 0.345, H),                      // 整个右栏
                new Rect(cx - u * 4, cy - u * 2, u * 8, u * 6),            // 中心标记
            };
            // 预算标签文本，便于智能布局测量
            var tagInfo = new List<(FormattedText primary, FormattedText halo, FormattedText sub, FormattedText subH, Rect rect, int idx)>();
            for (int i = 0; i < list.Count; i++)
            {
                // Tags are measured before placement so PlaceTag knows each box's width and
                // height; only the five nearest get altitude and speed lines.
                var (tp, th, ts, tsh, tagW, tagH) = MakeTagTexts(list[i].f, i == 0, u, i < 5);
                var rect = PlaceTag(pts[i].Item1, pts[i].Item2, cx, cy, tagW, tagH, u, W, H, placed, reserved);
                // Adding each rect right after it is placed makes later, farther flights steer
                // around it.
                placed.Add(rect);
                tagInfo.Add((tp, th, ts, tsh, rect, i));
            }

            // —— 航迹尾迹 + 朝向标 + 目标标记（先画）——
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var p = list[i];
                bool nearest = i == 0;
                var (tx, ty) = pts[i];
                var col = nearest ? AmberC : Color.FromRgb(207, 214, 221);
                // 历史尾迹点（最多 5 点，淡出）
                if (_trails.TryGetValue(p.f.Icao, out var trail) && trail.Count > 1)
                {
                    // Up to five earlier points are shown, skipping the newest trail point;
                    // opacity drops by 22 per step from 120.
                    int n = System.Math.Min(5, trail.Count - 1);
                    for (int k = 0; k < n; k++)
                    {
                        var (la, lo2) = trail[trail.Count - 2 - k];
                        var (e2, n2) = Project(la, lo2, lat0, lon0);
                        double ex = cx + e2 / R * Rr, ey = cy - n2 / R * Rr;
                        int alpha = 120 - k * 22;
                        dc.DrawEllipse(BrA((byte)System.Math.Max(25, alpha), col), null, new Point(ex, ey), u * 0.28, u * 0.28);
                    }
                }
                // 朝向标（沿航向延伸约 1 分钟航程的细线）
                if (p.f.Heading is double hdg && p.f.SpeedKmh is double spd && spd > 30)
                {
                    // The heading line shows one minute of travel: at 600 km/h it is 10 km long,
                    // scaled to the screen like positions.
                    double lenKm = spd / 60.0;  // km per min
                    double hr = hdg * System.Math.PI / 180.0;
                    double tx2 = tx + System.Math.Sin(hr) * lenKm / R * Rr;
                    double ty2 = ty - System.Math.Cos(hr) * lenKm / R * Rr;
                    double edx = tx2 - cx, edy = ty2 - cy, ed = System.Math.Sqrt(edx * edx + edy * edy);
                    // Lines that would leave the scope are cut back along the same direction to
                    // 0.99·Rr from the centre.
                    if (ed > Rr * 0.99 && ed > 0)
                    {
                        tx2 = cx + edx / ed * Rr * 0.99; ty2 = cy + edy / ed * Rr * 0.99;
                    }
                    dc.DrawLine(Pn(System.Windows.Media.Color.FromArgb(170, col.R, col.G, col.B), System.Math.Max(1.1, u * 0.16)),
                        new Point(tx, ty), new Point(tx2, ty2));
                }
                // 目标标记
                double markR = nearest ? u * 0.95 : u * 0.78;
                // Markers loop from farthest to nearest, so the highlighted nearest marker is
                // painted last and stays on top.
                dc.DrawEllipse(null, Pn(col, System.Math.Max(1.3, u * 0.2)), new Point(tx, ty), markR, markR);
                dc.DrawEllipse(Br(col), null, new Point(tx, ty), u * 0.24, u * 0.24);
            }

            // —— 目标标牌（后画，叠在标记之上）——

            for (int i = tagInfo.Count - 1; i >= 0; i--)
            {
                var (primary, halo, sub, subH, rect, idx) = tagInfo[i];
                var (tx, ty) = pts[idx];
                // Clamping the target into the tag rect gives the closest rect point, where the
                // leader line ends.
                double cxr = System.Math.Clamp(tx, rect.Left, rect.Right), cyr = System.Math.Clamp(ty, rect.Top, rect.Bottom);
                // The leader starts about 1.05·u from the target in the rect's direction, roughly
                // at the marker ring's edge.
                double fromX = tx + System.Math.Sign(cxr - tx) * u * 1.05, fromY = ty + System.Math.Sign(cyr - ty) * u * 1.05;
                // A leader is drawn only when the tag sits more than 1.2·u away on some axis;
                // adjoining tags need none.
                if (System.Math.Abs(cxr - tx) > u * 1.2 || System.Math.Abs(cyr - ty) > u * 1.2)
                    dc.DrawLine(Pn(System.Windows.Media.Color.FromArgb(150, DimC.R, DimC.G, DimC.B), System.Math.Max(1.0, u * 0.13)),
                        new Point(fromX, fromY), new Point(cxr, cyr));
                // 标牌半透明底色，让扫描线穿过时文字依然清晰
                dc.DrawRoundedRectangle(BrA(118, System.Windows.Media.Color.FromRgb(4, 6, 9)), null,
                    rect, u * 0.35, u * 0.35);
                // Text starts inside the padding that MakeTagTexts added to the tag width and
                // height.
                DrawHaloText(dc, primary, halo, rect.Left + u * 0.45, rect.Top + u * 0.28);
                if (sub != null && subH != null)
                    DrawHaloText(dc, sub, subH, rect.Left + u * 0.45, rect.Top + u * 0.28 + primary.Height + u * 0.15);
            }

            // —— 右上总数 readout + 最近航班详情 ——
            double rcx = W * 0.665, rcy = H * 0.14;
            // The count is the number of flights inside the radius, not the size of the raw
            // snapshot.
            var total = FT($"{list.Count}", "Segoe UI", FontWeights.Bold, u * 10, ink);
            dc.DrawText(total, new Point(rcx, rcy));
            var totLbl = FT(Loc.L("架航班", " flights"), "Microsoft YaHei UI", FontWeights.Normal, u * 3.6, dim);
            dc.DrawText(totLbl, new Point(rcx + total.Width + u * 1.2, rcy + u * 5.2));
            var cfg = FT(Loc.L($"半径 {R:0} km · 公开 ADS-B 实时跟踪", $"Radius {R:0} km · live public ADS-B"), "Microsoft YaHei UI", FontWeights.Normal, u * 2.5, dim);
            dc.DrawText(cfg, new Point(rcx, rcy + u * 12.5));

            if (list.Count > 0)
            {
                // Details come from list[0], the nearest flight after sorting, and distance and
                // bearing are those computed after extrapolation.
                var f = list[0];
                double dy = rcy + u * 20;
                var head = FT(Loc.L("最近航班 · NEAREST", "NEAREST FLIGHT"), "Microsoft YaHei UI", FontWeights.Normal, u * 2.6, dim);
                dc.DrawText(head, new Point(rcx, dy));
                var nm = FT(f.f.DisplayName, "Segoe UI", FontWeights.Bold, u * 6.2, amber);
                dc.DrawText(nm, new Point(rcx, dy + u * 4.2));
                var rows = new List<(string, string)>();
                if (!string.IsNullOrEmpty(f.f.Type)) rows.Add((Loc.L("机型", "Type"), f.f.Type));
                if (!string.IsNullOrEmpty(f.f.Reg)) rows.Add((Loc.L("注册号", "Reg"), f.f.Reg));
                // Feet are metres divided by 0.3048; for example 10,000 m reads as 32,808 ft.
                if (f.f.AltM is double am) rows.Add((Loc.L("高度", "Altitude"), am.ToString("#,##0", NumFmt) + " m · " + (am / 0.3048).ToString("#,##0", NumFmt) + " ft"));
                // Knots are km/h divided by 1.852; 900 km/h reads as 486 kt.
                if (f.f.SpeedKmh is double sk) rows.Add((Loc.L("速度", "Speed"), sk.ToString("#,##0", NumFmt) + " km/h · " + (sk / 1.852).ToString("#,##0", NumFmt) + " kt"));
                if (f.f.Heading is double hd) rows.Add((Loc.L("航向", "Heading"), $"{hd:000}°"));
                // Vertical speeds within ±0.5 m/s count as level; otherwise the sign chooses the
                // climb or descent label.
                if (f.f.VertMs is double v) rows.Add((Loc.L("升降", "Vertical"), System.Math.Abs(v) < 0.5 ? Loc.L("平飞", "Level") : (v > 0 ? Loc.L($"爬升 +{v:0.0} m/s", $"Climb +{v:0.0} m/s") : Loc.L($"下降 {v:0.0} m/s", $"Descent {v:0.0} m/s"))));
                // Distance and bearing rows are always present; the other rows appear only when
                // their values are known.
                rows.Add((Loc.L("距离", "Distance"), $"{f.dist.ToString("#,##0", NumFmt)} km · " + Loc.L("方位", "brg") + $" {f.az:000}°"));
                double rowY = dy + u * 13.5;
                foreach (var (k, val) in rows)
                {
                    var keyT = FT(k, "Microsoft YaHei UI", FontWeights.Normal, u * 2.7, dim);
                    var valT = FT(val, "Segoe UI", FontWeights.Normal, u * 2.9, ink);
                    dc.DrawText(keyT, new Point(rcx, rowY));
                    dc.DrawText(valT, new Point(rcx + u * 9.5, rowY - u * 0.2));
                    // Rows are a fixed 5.6·u apart, so the panel's height grows with the number of
                    // known fields.
                    rowY += u * 5.6;
                }
            }

            // —— 底部签名 ——
            var sig = FT("TELRAVEL · XG1000", "Segoe UI", FontWeights.Bold, u * 3.6, Br(Color.FromRgb(120, 130, 142)));
            dc.DrawText(sig, new Point((W - sig.Width) / 2, H - u * 6.4));
        }

        /// <summary>为一架航班构造标签文本（主文 = 呼号，副文 = 高度/速度）。</summary>
        private (FormattedText primary, FormattedText halo, FormattedText sub, FormattedText subH, double w, double h) MakeTagTexts(
            FlightInfo f, bool nearest, double u, bool full)
        {
            // The halo is the same text in translucent black, drawn offset behind the real text by
            // DrawHaloText.
            var haloBrush = BrA(150, System.Windows.Media.Color.FromRgb(0, 0, 0));
            double primarySize = full ? u * 1.8 : u * 1.6;
            var primary = FT(f.DisplayName, "Segoe UI", FontWeights.Bold, primarySize, nearest ? Br(AmberC) : Br(InkC));
            var halo = FT(f.DisplayName, "Segoe UI", FontWeights.Bold, primarySize, haloBrush);
            string detail = "";
            if (full)
            {
                // 详细标签显示高度 + 升降与速度；其余只显示呼号
                if (f.AltM is double mm)
                {
                    detail += mm.ToString("#,##0", NumFmt) + "m";
                    // The arrow is added only when altitude is known and vertical speed is beyond
                    // ±0.5 m/s.
                    if (f.VertMs is double v) { if (v > 0.5) detail += " ↑"; else if (v < -0.5) detail += " ↓"; }
                }
            }
            // Speed is appended with a double-space separator only if altitude text already
            // exists, so the detail never starts with spaces.
            if (full && f.SpeedKmh is double spd) detail += (detail.Length > 0 ? "  " : "") + spd.ToString("#,##0", NumFmt) + "km/h";
            // With no detail text both sub texts are null; callers check for null before drawing a
            // second line.
            FormattedText sub = detail.Length > 0 ? FT(detail, "Microsoft YaHei UI", FontWeights.Normal, u * 1.55, nearest ? Br(Color.FromRgb(214, 200, 150)) : Br(DimC)) : null;
            FormattedText subH = detail.Length > 0 ? FT(detail, "Microsoft YaHei UI", FontWeights.Normal, u * 1.55, haloBrush) : null;
            // Box size fits the wider of the two lines plus padding; height adds the second line
            // and a small gap only when present.
            double w = System.Math.Max(primary.Width, sub?.Width ?? 0) + u * 0.9;
            double h = primary.Height + (sub != null ? sub.Height + u * 0.15 : 0) + u * 0.55;
            return (primary, halo, sub, subH, w, h);
        }

        /// <summary>标签避让布局 —— 在 4 环 × 12 方向上搜索位置，取惩罚分最小者。</summary>
        private static Rect PlaceTag(double px, double py, double cx, double cy,
            double w, double h, double u, double W, double H, List<Rect> placed, List<Rect> reserved)
        {
            // Candidate search begins in the direction from the scope centre to the target, so the
            // first try points outward.
            double angle = System.Math.Atan2(py - cy, px - cx);
            double[] rings = { u * 2.4, u * 4.4, u * 6.6, u * 9.2 };
            Rect best = default; double bestScore = double.MaxValue;
            for (int r = 0; r < rings.Length; r++)
            {
                double rad = rings[r];
                for (int k = 0; k < 12; k++)
                {
                    double a = angle + k * System.Math.PI / 6;
                    double ax = px + System.Math.Cos(a) * rad;
                    double ay = py + System.Math.Sin(a) * rad;
                    // The anchor chooses which box edge touches the candidate point: right of the
                    // target the box starts there, left of it the box ends there, and
                    // near-vertical directions centre it.
                    double x = System.Math.Cos(a) > 0.3 ? ax : (System.Math.Cos(a) < -0.3 ? ax - w : ax - w / 2);
                    double y = System.Math.Sin(a) > 0.3 ? ay : (System.Math.Sin(a) < -0.3 ? ay - h : ay - h / 2);
                    var rect = new Rect(x, y, w, h);
                    // 重叠惩罚（与已放置 + 预留布局区重叠面积的倍数）
                    double score = r * (w * h) * 0.35 + k * 0.5;
                    foreach (var o in placed.Concat(reserved))
                    {
                        var inter = Rect.Intersect(rect, o);
                        // Each overlapping pixel with a placed tag or reserved area costs 3, so
                        // any overlap normally outweighs moving one direction further.
                        if (!inter.IsEmpty) score += inter.Width * inter.Height * 3.0;
                    }
                    // 越出画布边界也惩罚（强制留在可视区内）
                    if (rect.Left < 2) score += (2 - rect.Left) * 600;
                    if (rect.Top < 2) score += (2 - rect.Top) * 600;
                    // The right limit is 0.66·W rather than W, keeping tags out of the readout
                    // column; each pixel past a limit costs 600.
                    if (rect.Right > W * 0.66) score += (rect.Right - W * 0.66) * 600;
                    if (rect.Bottom > H - 2) score += (rect.Bottom - (H - 2)) * 600;
                    if (score < bestScore) { bestScore = score; best = rect; }
                }
                // Outer rings are skipped once a candidate scores below 1, which in practice means
                // an overlap-free spot in the first two directions of the innermost ring.
                if (bestScore < 1.0) break;
            }
            // 兜底钉固在画布边界内（无论如何不出界）
            best.X = System.Math.Clamp(best.X, 2, System.Math.Max(2, W * 0.66 - best.Width));
            best.Y = System.Math.Clamp(best.Y, 2, System.Math.Max(2, H - 2 - best.Height));
            return best;
        }

        private static void DrawHaloText(DrawingContext dc, FormattedText t, FormattedText halo, double x, double y)
        {
            // 四向偏移描边 + 原字 —— 在任何底色上都清晰
            dc.DrawText(halo, new Point(x - System.Math.Max(1, t.Height * 0.05), y));
            dc.DrawText(halo, new Point(x + System.Math.Max(1, t.Height * 0.05), y));
            dc.DrawText(halo, new Point(x, y - System.Math.Max(1, t.Height * 0.05)));
            dc.DrawText(halo, new Point(x, y + System.Math.Max(1, t.Height * 0.05)));
            dc.DrawText(t, new Point(x, y));
        }

        /// <summary>
        /// Converts a compass bearing in degrees (0 = north, clockwise) to a screen point on a
        /// circle of radius r.
        /// </summary>
        private static Point CompassPoint(double cx, double cy, double r, double deg)
        {
            double rad = deg * System.Math.PI / 180.0;
            return new Point(cx + r * System.Math.Sin(rad), cy - r * System.Math.Cos(rad));
        }

        /// <summary>
        /// Flat projection in km east and north of the centre; longitude degrees shrink by
        /// cos(lat0), so it suits small radii around one point.
        /// </summary>
        private static (double e, double n) Project(double lat, double lon, double lat0, double lon0)
            => ((lon - lon0) * 111.32 * System.Math.Cos(lat0 * System.Math.PI / 180.0), (lat - lat0) * 110.57);

        /// <summary>追加新尾迹点 + 清理失效航班。</summary>
        private void UpdateTrails(List<(FlightInfo f, double lat, double lon, double dist, double az)> plotted, System.DateTimeOffset now)
        {
            // Collects each Icao plotted this frame; any trail not in this set is removed at the
            // end.
            var alive = new HashSet<string>();
            foreach (var p in plotted)
            {
                // Flights without an Icao get no trail, since the dictionaries are keyed by it.
                if (string.IsNullOrEmpty(p.f.Icao)) continue;
                alive.Add(p.f.Icao);
                if (!_trails.TryGetValue(p.f.Icao, out var pts))
                {
                    pts = new List<(double, double)>();
                    _trails[p.f.Icao] = pts;
                    // MinValue makes the first 15-second check pass at once, so a new aircraft
                    // gets its first point immediately.
                    _trailStamp[p.f.Icao] = System.DateTimeOffset.MinValue;
                }
                var last = pts.Count == 0 ? ((double?)null, (double?)null) : ((double?)pts[pts.Count - 1].la, (double?)pts[pts.Count - 1].lo);
                // Movement is judged on the reported position, not the extrapolated one; a change
                // over 0.01° in latitude or longitude counts.
                bool moved = !last.Item1.HasValue || System.Math.Abs(last.Item1.Value - p.f.Lat) > 0.01 || System.Math.Abs(last.Item2.Value - p.f.Lon) > 0.01;
                // A point is added only when the aircraft has moved and more than 15 s have passed
                // since the last one.
                if (moved && (now - _trailStamp[p.f.Icao]).TotalSeconds > 15)
                {
                    pts.Add((p.f.Lat, p.f.Lon));
                    _trailStamp[p.f.Icao] = now;
                    // Once the trail exceeds 12 points the oldest is dropped, so it holds the most
                    // recent 12.
                    if (pts.Count > 12) pts.RemoveAt(0);
                }
            }
            // 清理已不在跟踪列表中的目标
            foreach (var k in _trails.Keys.Where(k => !alive.Contains(k)).ToList()) { _trails.Remove(k); _trailStamp.Remove(k); }
        }
    }
}
