/*
 * Draws a list of tracked aircraft within a fixed centre and radius. All drawing happens in
 * OnRender. A two-second timer, running only while the element is loaded, just invalidates the
 * visual, so every repaint reads the list fresh from FlightRadarData.Plotted. Sizes scale with
 * height through s (1% of height), and columns sit at fixed fractions of width. The drawing order
 * is title and count, column headings, the rows that fit, an overflow line, then a footer tag.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorveRia
{
    /// <summary>
    /// XG1000「搜索地图 → 飞机列表」：当前空域（范围）内跟踪到的飞机，按距离排序，屏幕放得下多少列多少，其余以架数提示，
    /// 字号间距精心编排。仿 Garmin XG1000 的列表式搜索结果——航班 / 型号 / 高度 / 速度 / 距离 / 方位，
    /// 首位为最近的、用琥珀色标出。
    /// </summary>
    public sealed class FlightListView : FrameworkElement
    {
        static readonly Color InkC = Color.FromRgb(238, 242, 246), DimC = Color.FromRgb(150, 160, 172),
                              AmberC = Color.FromRgb(255, 210, 63), LineC = Color.FromRgb(34, 42, 52);
        /// <summary>
        /// A fixed culture keeps the thousands separators as commas whatever the UI language is, so
        /// 10500 prints as "10,500".
        /// </summary>
        static readonly CultureInfo NumFmt = new CultureInfo("en-US");

        readonly double _lat0, _lon0;
        readonly int _radiusKm;
        readonly DispatcherTimer _timer;
        /// <summary>
        /// Pixels per device-independent unit, passed into every FormattedText. It stays 1 until
        /// Loaded reads the real DPI.
        /// </summary>
        double _ppd = 1;

        public FlightListView(double lat, double lon, int radiusKm)
        {
            _lat0 = lat; _lon0 = lon; _radiusKm = radiusKm;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += (_, _) => InvalidateVisual();
            // The DPI is read on Loaded because the element is then in a visual tree. The refresh
            // timer runs only while the element is loaded.
            Loaded += (_, _) => { _ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip; _timer.Start(); };
            Unloaded += (_, _) => _timer.Stop();
        }

        /// <summary>
        /// Builds a FormattedText whose culture follows the current language switch.
        /// </summary>
        FormattedText FT(string text, string family, FontWeight weight, double size, Brush brush)
            => new(text, Services.Loc.En ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("zh-CN"),
                   FlowDirection.LeftToRight, new Typeface(new FontFamily(family), FontStyles.Normal, weight, FontStretches.Normal), size, brush, _ppd);

        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            // Drawing is skipped when the element is under 50 units in either direction.
            if (W < 50 || H < 50) return;
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(7, 9, 12)), null, new Rect(0, 0, W, H));
            // Example: H = 600 gives s = 6, so the title font is 19.2 and the big count is 45.
            double s = H / 100.0;
            var ink = new SolidColorBrush(InkC); var dim = new SolidColorBrush(DimC); var amber = new SolidColorBrush(AmberC);

            var list = FlightRadarData.Plotted(_lat0, _lon0, _radiusKm); // 范围内、距离排序后的全部跟踪飞机

            // ── 标题行：范围内航班 + 空域范围（随语言切换）───
            var head = FT(Services.Loc.L("范围内航班", "FLIGHTS IN RANGE"), "Microsoft YaHei UI", FontWeights.Normal, s * 3.2, dim);
            dc.DrawText(head, new Point(s * 3, s * 4));
            var sub = FT(Services.Loc.L($"空域半径 {_radiusKm} km · 按距离排序", $"Radius {_radiusKm} km · sorted by distance"), "Microsoft YaHei UI", FontWeights.Normal, s * 2.3, dim);
            dc.DrawText(sub, new Point(s * 3, s * 8.2));

            // 大号数字「航班数量」置于标题行右侧。
            var bigN = FT($"{list.Count}", "Segoe UI", FontWeights.Bold, s * 7.5, ink);
            dc.DrawText(bigN, new Point(W - s * 3 - bigN.Width, s * 2.2));
            var unit = FT(Services.Loc.L("架", ""), "Microsoft YaHei UI", FontWeights.Normal, s * 2.6, dim);
            // The English label is empty, which gives near-zero width, so the unit is only drawn
            // in Chinese.
            if (unit.Width > 1) dc.DrawText(unit, new Point(W - s * 3 - bigN.Width + bigN.Width + s * 0.4, s * 6.4));

            // ── 表头 ─────────────────────────────────
            double colFlight = s * 3, colType = W * 0.30, colAlt = W * 0.47, colSpd = W * 0.65, colDist = W * 0.815, colBrg = W * 0.915;
            double headY = s * 15.5;
            // The separator is at least 1 unit thick even when the element is short.
            var sep = new Pen(new SolidColorBrush(LineC), Math.Max(1, s * 0.16));
            string[] ths = Services.Loc.En ? new[] { "FLIGHT", "TYPE", "ALT", "SPEED", "DIST", "BRG" } : new[] { "航班", "机型", "高度", "速度", "距离", "方位" };
            double[] xs = { colFlight, colType, colAlt, colSpd, colDist, colBrg };
            for (int i = 0; i < ths.Length; i++) dc.DrawText(FT(ths[i], "Microsoft YaHei UI", FontWeights.Normal, s * 2.2, dim), new Point(xs[i], headY));
            dc.DrawLine(sep, new Point(s * 2, headY + s * 3.6), new Point(W - s * 2, headY + s * 3.6));

            // With no flights, show below is 0, so no rows or overflow line are drawn, only this
            // message.
            if (list.Count == 0)
            {
                var none = FT(Services.Loc.L("当前空域暂无跟踪航班", "No tracked flights in this airspace"), "Microsoft YaHei UI", FontWeights.Normal, s * 3.2, dim);
                dc.DrawText(none, new Point((W - none.Width) / 2, H * 0.44));
                var hint = FT(Services.Loc.L("公开 ADS-B 覆盖随地区而异，数据每 45 秒自动刷新", "Public ADS-B coverage varies by region — data refreshes every 45 s"), "Microsoft YaHei UI", FontWeights.Normal, s * 2.2, dim);
                dc.DrawText(hint, new Point((W - hint.Width) / 2, H * 0.44 + s * 4.8));
            }

            // ── 逐行列出，放不下的在末尾提示剩余架数 ──
            double itemH = s * 6.6, y0 = headY + s * 5.2;
            // Twelve units of s are reserved at the bottom for the overflow line and footer.
            // Example: H = 600 → y0 = 124.2, (528 − 124.2) / 39.6 = 10.2 → 10 rows. Max keeps it
            // from going negative.
            int maxFit = Math.Max(0, (int)((H - s * 12 - y0) / itemH));
            int show = Math.Min(list.Count, maxFit);
            for (int i = 0; i < show; i++)
            {
                // Each entry carries the flight, its distance in km and its bearing in degrees.
                var (f, d, b) = list[i];
                // The list is sorted by distance, so index 0 is the nearest aircraft and is drawn
                // in amber.
                var nameBrush = i == 0 ? amber : ink;
                dc.DrawText(FT(f.DisplayName, "Segoe UI", FontWeights.Bold, s * 3.0, nameBrush), new Point(colFlight, y0));
                // A missing type, altitude or speed is shown as a dash.
                dc.DrawText(FT(string.IsNullOrEmpty(f.Type) ? "—" : f.Type, "Segoe UI", FontWeights.Normal, s * 2.7, dim), new Point(colType, y0 + s * 0.2));
                dc.DrawText(FT(f.AltM != null ? $"{f.AltM.Value.ToString("#,##0", NumFmt)} m" : "—", "Segoe UI", FontWeights.Normal, s * 2.7, ink), new Point(colAlt, y0 + s * 0.2));
                dc.DrawText(FT(f.SpeedKmh != null ? $"{f.SpeedKmh.Value.ToString("#,##0", NumFmt)} km/h" : "—", "Segoe UI", FontWeights.Normal, s * 2.7, ink), new Point(colSpd, y0 + s * 0.2));
                dc.DrawText(FT($"{d.ToString("#,##0", NumFmt)} km", "Segoe UI", FontWeights.Normal, s * 2.7, ink), new Point(colDist, y0 + s * 0.2));
                // The bearing is zero-padded to three digits, so 7 prints as "007°".
                dc.DrawText(FT($"{b:000}°", "Segoe UI", FontWeights.Normal, s * 2.7, ink), new Point(colBrg, y0 + s * 0.2));
                y0 += itemH;
                // Separators go only between rows, never after the last one.
                if (i < show - 1) dc.DrawLine(sep, new Point(s * 2, y0 - s * 1.6), new Point(W - s * 2, y0 - s * 1.6));
            }
            // Example: 14 flights with 10 rows that fit gives "+ 4 more …".
            if (list.Count > show)
            {
                var more = FT(Services.Loc.L($"还有 {list.Count - show} 架 …", $"+ {list.Count - show} more …"), "Microsoft YaHei UI", FontWeights.Normal, s * 2.3, dim);
                dc.DrawText(more, new Point(colFlight, y0 + s * 0.4));
            }

            // ── 底注 ─────────────────────────────────
            var tag = FT("TELRAVEL · XG1000", "Segoe UI", FontWeights.Bold, s * 3.2, new SolidColorBrush(Color.FromRgb(120, 130, 142)));
            // The footer is centred 6.2 units of s above the bottom edge.
            dc.DrawText(tag, new Point((W - tag.Width) / 2, H - s * 6.2));
        }
    }
}
