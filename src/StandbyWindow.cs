/*
 * Shows a borderless standby screen that covers one monitor exactly in physical pixels, with
 * content chosen by mode and variant: plain black, a clock with an optional weather card, a full
 * weather page, or a flight list or radar view. The constructor sets a provisional WPF size from
 * the monitor's own DPI, then repositions the window with Win32 once its handle exists. Both
 * weather layouts get their data from FetchWeather, which queries Open-Meteo and keeps one static
 * cache shared by every instance. Dispatcher timers refresh the clock and the weather until the
 * window closes, and the close handler stops them and raises ClosedByUser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorveRia.Services;

namespace TorveRia
{
    /// 用于投屏的待机显示窗口。
    /// 直接以"指定显示器的物理分辨率"铺到该屏上,显示时钟 / 天气、雷达或航班列表。
    public sealed partial class StandbyWindow : Window
    {
        /// <summary>
        /// Created only in clock mode (not the weatherOnly page); null in every other mode, which
        /// is why the close handler uses ?.
        /// </summary>
        private DispatcherTimer? _clockTimer;
        /// <summary>
        /// Created for the full clock variant and for the weather page; stays null for clockOnly,
        /// off, radar and list.
        /// </summary>
        private DispatcherTimer? _wxTimer;

        /// 窗口关闭时触发,让主界面把对应的复选框取消勾选。
        public event Action? ClosedByUser;

        // 目标显示器的**物理**像素矩形。放置窗口必须用这份物理坐标,
        // 而不能用 display.X/Width(那是 GDI 逻辑坐标)再去除缩放比 —— 那在 125% DPI 或
        // 非整数缩放配比的副屏上会摆偏、盖不满;直接用物理矩形才能"铺满整屏"。
        private readonly System.Drawing.Rectangle _physical;

        /// <summary>
        /// Static, so every StandbyWindow in the process shares one cached forecast together with
        /// the location and time it was fetched for; FetchWeather reads and writes these four
        /// fields.
        /// </summary>
        private static WxInfo? _wxCache;
        private static double _wxLat;
        private static double _wxLon;
        private static DateTime _wxCacheAt = DateTime.MinValue;
        /// <summary>
        /// One client for all fetches; a request longer than 8 seconds throws, and FetchWeather
        /// turns that into a null result.
        /// </summary>
        private static readonly HttpClient WxHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        // 由 WPF 的逻辑单位 DIP = 物理像素 / 缩放比,因此 目标物理矩形 / 缩放 = 铺满副屏所需的 WPF 坐标与大小。
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint flags);
        /// <summary>
        /// Returns an HRESULT, so 0 (S_OK) is the only success value DisplayScale accepts.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Passed by value to MonitorFromPoint; the X-then-Y field order matches the Win32 POINT
        /// layout.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Icon category produced by Wmo and drawn by MakeWxIcon; only clear and partly cloudy have
        /// separate day and night forms.
        /// </summary>
        private enum WxKind
        {
            ClearDay = 0,
            ClearNight = 1,
            PartlyDay = 2,
            PartlyNight = 3,
            Overcast = 4,
            Fog = 5,
            Rain = 6,
            Snow = 7,
            Thunder = 8,
        }

        /// <summary>
        /// Cond is already in the UI language when stored; temperatures are rounded to whole
        /// degrees; Hours holds up to eight (HH:mm label, kind, temperature) entries and may be
        /// empty.
        /// </summary>
        private sealed record WxInfo(WxKind Kind, string Cond, int Temp, int Hi, int Lo, List<(string, WxKind, int)> Hours);

        /// <summary>
        /// Finds the monitor nearest the rectangle's centre and divides its effective DPI by the
        /// 96-DPI baseline, e.g. 144 DPI gives (1.5, 1.5); any failure, a null monitor or a DPI
        /// below 48 gives (1.0, 1.0).
        /// </summary>
        internal static (double X, double Y) DisplayScale(System.Drawing.Rectangle b)
        {
            try
            {
                // The nearest-monitor flag means a centre point that lies on no monitor still
                // resolves to one instead of returning zero.
                var mon = MonitorFromPoint(new POINT { X = b.X + b.Width / 2, Y = b.Y + b.Height / 2 }, 2 /*最近*/);
                if (mon != nint.Zero && GetDpiForMonitor(mon, 0 /*MDT_EFFECTIVE_DPI*/, out uint dx, out uint dy) == 0 && dx >= 48 && dy >= 48)
                    return (dx / 96.0, dy / 96.0);
            }
            catch { }
            return (1.0, 1.0);
        }

        /// <summary>
        /// mode and variant pick the content; lat, lon and radiusKm go to the weather fetch or to
        /// the radar and list views.
        /// </summary>
        public StandbyWindow(TorveRia.Services.PopoutHelper.DisplayInfo display, string mode,
                             double lat = 0, double lon = 0, int radiusKm = 300, string variant = "full")
        {
            // No border, no resizing and no taskbar entry, so the window can occupy the whole
            // monitor like a screensaver.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // 待机画面底色 #0A0C0E(近黑)。
            Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x0C, 0x0E));

            // Kept in a field because the SourceInitialized handler runs after the constructor has
            // returned.
            _physical = display.Bounds;
            // 缩放须取"目标显示器"自身的 DPI(对副屏您不能假设与主屏相同)。
            var scale = DisplayScale(display.Bounds);
            // Provisional DIP placement: a monitor at X 1920 with width 1920 and scale 1.25 gives
            // Left 1536 and Width 1536; SetWindowPos later overrides it with the physical
            // rectangle.
            Left = display.Bounds.X / scale.X;
            Top = display.Bounds.Y / scale.Y;
            Width = display.Bounds.Width / scale.X;
            Height = display.Bounds.Height / scale.Y;

            // 显示出来之后用物理坐标重新 Win32 定位一次,覆盖 WPF 根据主屏 DPI 做的二次换算,
            // 从而保证铺到副屏而不偏(副屏 1920×1080、且与主屏缩放不同的场景下主因)。
            SourceInitialized += (_, __) =>
            {
                // The handle exists at SourceInitialized, before the first render, so the
                // reposition happens before the window is seen at the wrong place.
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != nint.Zero)
                    SetWindowPos(hwnd, nint.Zero, _physical.X, _physical.Y, _physical.Width, _physical.Height, 0x0010 /*NOACTIVATE*/ | 0x0004 /*NOZORDER*/);
            };

            // 双击退出
            MouseDoubleClick += (_, _) => Close();

            // Off mode has no content and no timers; double-clicking still closes it and the close
            // handler still raises ClosedByUser.
            if (mode == "off")
            {
                Background = System.Windows.Media.Brushes.Black;
                Content = null;
            }
            else if (mode == "clock" && variant == "weatherOnly")
            {
                // The weather page builds its own layout and its own 30-minute timer; no clock
                // timer is created on this path.
                BuildWeatherPage(display, lat, lon);
            }
            else if (mode == "clock")
            {
                // ── 时钟(variant=="clockOnly" 时仅时钟,variant=="full" 时时钟+天气) ──
                // 日期在上、时分在下,包在一个垂直 StackPanel 里。
                // Screen height in DIPs, never below 600 so that fonts and margins stay readable
                // on small or odd screens. Each size is a fraction of it, capped by Math.Min. For
                // example, at 1080 px and scale 1.5, hh is 720 and the full-mode clock is 154.8;
                // the 340 cap only applies once hh reaches about 1581.
                double hh = Math.Max(600, display.Bounds.Height / scale.Y);   // 逻辑分辨率下的屏高
                // ── 计算基础 ──
                var ink = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                var sub = new SolidColorBrush(Color.FromRgb(0xD8, 0xD8, 0xDE));
                var faint = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA2));
                var segoe = new System.Windows.Media.FontFamily("Segoe UI");
                var cjk   = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
                // clockOnly enlarges the date and the time and drops the weather card and its
                // timer entirely.
                bool clockOnly = variant == "clockOnly";
                // ── 日期(一行:X月X日 星期)——普通字号,作为时分的注解 ──
                var date = new TextBlock { FontFamily = cjk, FontSize = clockOnly ? Math.Min(76, hh * 0.052) : Math.Min(58, hh * 0.042), FontWeight = FontWeights.SemiBold, Foreground = ink };
                // ── 超大时分(HH:mm,字号随屏高变化)──
                double clockSize = clockOnly ? Math.Min(430, hh * 0.27) : Math.Min(340, hh * 0.215);
                // Worked size: at 1080 px and scale 1.0, hh is 1080, so the full-mode time is
                // 232.2 and the clockOnly time is 291.6, both under their caps.
                var timeMain = new TextBlock { FontFamily = segoe, FontSize = clockSize, FontWeight = FontWeights.Bold, Foreground = ink, LineHeight = clockSize }; // 趋近行高,压扁一点;时/冒号同尺寸同行,冒号自然沿基线坐下
                var timeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, hh * 0.012, 0, 0) };
                timeRow.Children.Add(timeMain);
                // 日期+时分整体垂直居中
                var clockStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                clockStack.Children.Add(date);
                clockStack.Children.Add(timeRow);
                // ── 城市 / 天况 / 大温度(右侧天气卡片)──
                var cityT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(46, hh * 0.033), FontWeight = FontWeights.SemiBold, Foreground = ink, VerticalAlignment = VerticalAlignment.Center };
                var iconHost = new ContentControl { Width = Math.Min(104, hh * 0.072), Height = Math.Min(104, hh * 0.072), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                // The city name takes the star column and the icon sits in the auto column at the
                // right edge of the card.
                var cityRow = new Grid();
                cityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(cityT, 0); Grid.SetColumn(iconHost, 1);
                cityRow.Children.Add(cityT); cityRow.Children.Add(iconHost);
                var tempT = new TextBlock { FontFamily = segoe, FontSize = Math.Min(160, hh * 0.115), FontWeight = FontWeights.Light, Foreground = ink, Margin = new Thickness(0, hh * 0.008, 0, 0) };
                var condT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(42, hh * 0.03), Foreground = sub };
                var hlT   = new TextBlock { FontFamily = cjk, FontSize = Math.Min(38, hh * 0.027), Foreground = sub, Margin = new Thickness(0, hh * 0.006, 0, 0) };
                var wxStack = new StackPanel();
                wxStack.Children.Add(cityRow);
                wxStack.Children.Add(tempT);
                wxStack.Children.Add(condT);
                wxStack.Children.Add(hlT);
                // 天气卡片:极淡的毛玻璃底 + 圆角,默认折叠,宽度由内容撑开。
                var card = new Border
                {
                    CornerRadius = new CornerRadius(Math.Min(44, hh * 0.03)),
                    Background = new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF)),
                    Padding = new Thickness(hh * 0.032, hh * 0.026, hh * 0.032, hh * 0.030),
                    Margin = new Thickness(hh * 0.055, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed,
                    Child = wxStack,
                };
                // Centred horizontal row: clock block on the left and, unless clockOnly, the
                // weather card to its right.
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(clockStack);
                if (!clockOnly)
                {
                    panel.Children.Add(card);
                }
                var root = new Grid { Background = new SolidColorBrush(Color.FromRgb(0, 0, 0)) };
                root.Children.Add(panel);
                Content = root;

                // Uses the machine's local time; English gives weekday, month name and day,
                // Chinese gives month, day and weekday, each formatted with its own fixed culture.
                void UpdateClock()
                {
                    var now = DateTime.Now;
                    timeMain.Text = now.ToString("HH:mm");
                    date.Text = Loc.En
                        ? now.ToString("dddd, MMMM d", new CultureInfo("en-US"))
                        : now.ToString("M月d日 dddd", new CultureInfo("zh-CN"));
                }

                // 天气卡片:取到天气才填好并显示;取不到就保持原样(只剩时钟)
                async Task RefreshWeather()
                {
                    // May return the shared cached result; a null result leaves the card as it
                    // was, collapsed before the first success or showing the last values after it.
                    var wx = await FetchWeather(lat, lon);
                    if (wx == null) return;
                    FillCurrent(wx, cityT, iconHost, tempT, condT, hlT);
                    // Once shown, the card stays visible; a later failed refresh keeps the earlier
                    // values on screen.
                    card.Visibility = Visibility.Visible;
                }

                // 时间/日期每 250ms 刷一次(很便宜),天气每 30 分钟刷新一次
                UpdateClock();
                // The 250 ms period makes a minute change appear within a quarter second;
                // DispatcherTimer ticks on the UI thread, so UpdateClock can set the TextBlocks
                // directly.
                _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _clockTimer.Tick += (_, _) => UpdateClock();
                _clockTimer.Start();
                if (!clockOnly)
                {
                    // Not awaited, so the constructor returns at once and the card appears
                    // whenever the first fetch completes.
                    _ = RefreshWeather();
                    _wxTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
                    // With a 30-minute period against the 20-minute cache, a tick normally fetches
                    // anew unless another window refreshed the shared cache recently.
                    _wxTimer.Tick += async (_, _) => await RefreshWeather();
                    _wxTimer.Start();
                }
            }
            else
            {
                // Every mode other than off and clock lands here; variant list selects the flight
                // list and anything else the radar, both getting the same location and radius.
                Content = variant == "list" ? new FlightListView(lat, lon, radiusKm) : new RadarView(lat, lon, radiusKm);
            }

            // Runs however the window closes, by double-click or by a Close call from elsewhere,
            // so the timers stop and the main window is told either way.
            Closed += (_, _) =>
            {
                _clockTimer?.Stop();
                _wxTimer?.Stop();
                // 关闭窗口(双击退出 / 点复选框)→ 让主界面把复选框取消勾选,两侧同步。
                ClosedByUser?.Invoke();
            };

        }

        /// <summary>
        /// Builds the full-screen weather page: city and icon, a very large temperature, condition,
        /// high and low, an hourly strip and a status line, all sized from the vertical scale only.
        /// </summary>
        private void BuildWeatherPage(PopoutHelper.DisplayInfo display, double lat, double lon)
        {
            double s = DisplayScale(display.Bounds).Y;
            // Same 600-DIP floor as the clock layout, so sizes never shrink below the values for a
            // 600-DIP-high screen.
            double hh = Math.Max(600, display.Bounds.Height / s);

            var ink = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            var sub = new SolidColorBrush(Color.FromRgb(0xD8, 0xD8, 0xDE));
            var faint = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA2));
            var segoe = new System.Windows.Media.FontFamily("Segoe UI");
            var cjk = new System.Windows.Media.FontFamily("Microsoft YaHei UI");

            // 顶部城市框(宽度跟内容走)
            var cityT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(64, hh * 0.046), FontWeight = FontWeights.SemiBold, Foreground = ink, VerticalAlignment = VerticalAlignment.Center };
            var iconHost = new ContentControl { Width = Math.Min(150, hh * 0.105), Height = Math.Min(150, hh * 0.105), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(hh * 0.02, 0, 0, 0) };
            var cityBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            cityBar.Children.Add(cityT); cityBar.Children.Add(iconHost);

            // 中部天气区
            var tempT = new TextBlock { FontFamily = segoe, FontSize = System.Math.Min(430, hh * 0.29), FontWeight = FontWeights.Light, Foreground = ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, LineHeight = System.Math.Min(430, hh * 0.29) };
            var condT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(54, hh * 0.038), Foreground = sub, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var hlT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(44, hh * 0.031), Foreground = sub, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, hh * 0.008, 0, 0) };

            // 底部逐小时条
            var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, hh * 0.045, 0, 0) };
            // Starts as a loading message and is replaced by a failure message or an update time
            // after each refresh.
            var statusT = new TextBlock { FontFamily = cjk, FontSize = Math.Min(34, hh * 0.024), Foreground = faint, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, hh * 0.02, 0, 0), Text = Loc.L("正在获取天气…", "Loading weather…") };

            var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            body.Children.Add(cityBar); body.Children.Add(tempT); body.Children.Add(condT); body.Children.Add(hlT); body.Children.Add(strip); body.Children.Add(statusT);
            var root = new Grid { Background = new SolidColorBrush(Color.FromRgb(0, 0, 0)) };
            root.Children.Add(body);
            Content = root;

            // 取不到天气时在状态行说明;取到就填满城市、图标、温度、天况、高低温与逐小时条
            async Task RefreshWeatherFull()
            {
                var wx = await FetchWeather(lat, lon);
                // On failure only the status line changes; anything filled by an earlier success
                // stays on screen.
                if (wx == null) { statusT.Text = Loc.L("天气获取失败(网络不通或服务无响应),稍后自动重试。", "Could not get the weather (no network or no response); retrying later."); return; }
                FillCurrent(wx, cityT, iconHost, tempT, condT, hlT);
                // Cleared first so repeated refreshes replace the hourly cells instead of
                // appending to them; an empty Hours list leaves the strip empty.
                strip.Children.Clear();
                foreach (var (time, kind, temp) in wx.Hours)
                {
                    var cell = new StackPanel { Margin = new Thickness(hh * 0.018, 0, hh * 0.018, 0) };
                    cell.Children.Add(new TextBlock { Text = time, FontFamily = segoe, FontSize = Math.Min(32, hh * 0.023), Foreground = faint, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                    cell.Children.Add(new Viewbox { Child = MakeWxIcon(kind), Width = Math.Min(72, hh * 0.05), Height = Math.Min(72, hh * 0.05), Margin = new Thickness(0, hh * 0.006, 0, hh * 0.006) });
                    cell.Children.Add(new TextBlock { Text = temp + "°", FontFamily = segoe, FontSize = Math.Min(36, hh * 0.026), Foreground = ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                    strip.Children.Add(cell);
                }
                // Stamped with the time of this refresh even when FetchWeather returned the cached
                // result.
                statusT.Text = Loc.L($"{DateTime.Now:HH:mm} 更新", $"Updated {DateTime.Now:HH:mm}");
            }

            // Same pattern as the clock card: an immediate unawaited fetch, then one every 30
            // minutes on the UI thread.
            _ = RefreshWeatherFull();
            _wxTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            _wxTimer.Tick += async (_, _) => await RefreshWeatherFull();
            _wxTimer.Start();
        }

        // 同一位置 20 分钟内复用上次结果
        private static async Task<WxInfo?> FetchWeather(double lat, double lon)
        {
            // A cache hit needs a stored result, latitude and longitude each within 0.01 degree of
            // the cached ones, and an age under 20 minutes; e.g. a cache at 31.230 serves a
            // request for 31.235.
            if (_wxCache != null && Math.Abs(_wxLat - lat) < 0.01 && Math.Abs(_wxLon - lon) < 0.01
                && DateTime.Now - _wxCacheAt < TimeSpan.FromMinutes(20))
                return _wxCache;

            try
            {
                // Invariant culture keeps a decimal point in the query, since a culture with a
                // decimal comma would otherwise produce an invalid coordinate.
                var ic = CultureInfo.InvariantCulture;
                // timezone=auto returns times local to the location; two forecast days give enough
                // hourly entries for an eight-hour window late in the evening.
                string url = "https://api.open-meteo.com/v1/forecast?latitude=" + lat.ToString(ic) + "&longitude=" + lon.ToString(ic)
                           + "&current=temperature_2m,is_day,weather_code&hourly=temperature_2m,weather_code,is_day&daily=temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=2";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("TorveRia");
                using var resp = await WxHttp.SendAsync(req);
                // A non-success status throws here and ends in the outer catch, so the caller gets
                // null.
                resp.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());

                // A missing current or daily section throws and fails the whole fetch, unlike the
                // hourly section below.
                var cur = doc.RootElement.GetProperty("current");
                var daily = doc.RootElement.GetProperty("daily");
                int code = cur.GetProperty("weather_code").GetInt32();
                bool isDay = cur.GetProperty("is_day").GetInt32() == 1;
                // Both names come back, but only the one for the current UI language is stored.
                var (kind, zh, en) = Wmo(code, isDay);

                // 从当前整点起最多取 8 小时
                var hours = new List<(string, WxKind, int)>();
                // Errors in the hourly data are swallowed here, so the fetch still succeeds with a
                // partial or empty hour list.
                try
                {
                    var hourly = doc.RootElement.GetProperty("hourly");
                    var times = hourly.GetProperty("time");
                    // The key is built from the machine's local hour; if no returned time string
                    // equals it, start stays -1 and Hours remains empty.
                    string nowKey = DateTime.Now.ToString("yyyy-MM-ddTHH:00");
                    int start = -1;
                    for (int i = 0; i < times.GetArrayLength(); i++)
                    {
                        if (times[i].GetString() == nowKey)
                        {
                            start = i;
                            break;
                        }
                    }
                    if (start >= 0)
                    {
                        var temps = hourly.GetProperty("temperature_2m");
                        var codes = hourly.GetProperty("weather_code");
                        var days = hourly.GetProperty("is_day");
                        // Takes up to eight entries and stops early at the end of the array, e.g.
                        // start 44 of 48 gives four.
                        for (int i = start; i < Math.Min(start + 8, times.GetArrayLength()); i++)
                        {
                            var hk = Wmo(codes[i].GetInt32(), days[i].GetInt32() == 1).Item1;
                            string t = times[i].GetString() ?? "";
                            // Characters 11 to 15 of a "yyyy-MM-ddTHH:mm" string are the HH:mm
                            // part; shorter strings are used whole.
                            hours.Add((t.Length >= 16 ? t.Substring(11, 5) : t, hk, (int)Math.Round(temps[i].GetDouble())));
                        }
                    }
                }
                catch { }

                // High and low come from the first daily entry, which is today in the location's
                // time zone.
                var info = new WxInfo(kind, Loc.En ? en : zh,
                    (int)Math.Round(cur.GetProperty("temperature_2m").GetDouble()),
                    (int)Math.Round(daily.GetProperty("temperature_2m_max")[0].GetDouble()),
                    (int)Math.Round(daily.GetProperty("temperature_2m_min")[0].GetDouble()),
                    hours);
                // The cache changes only after a full success; a failure returns null and leaves
                // the previous cache untouched.
                _wxCache = info;
                _wxCacheAt = DateTime.Now;
                _wxLat = lat;
                _wxLon = lon;
                return info;
            }
            catch
            {
                return null;
            }
        }

        // WMO 天气代码 → (图标类型, 中文, 英文)
        private static (WxKind, string, string) Wmo(int code, bool day) => code switch
        {
            0 => (day ? WxKind.ClearDay : WxKind.ClearNight, "晴", "Clear"),
            1 => (day ? WxKind.PartlyDay : WxKind.PartlyNight, "晴间多云", "Mostly Clear"),
            2 => (day ? WxKind.PartlyDay : WxKind.PartlyNight, "多云", "Partly Cloudy"),
            3 => (WxKind.Overcast, "阴", "Overcast"),
            45 or 48 => (WxKind.Fog, "雾", "Fog"),
            51 or 53 or 55 => (WxKind.Rain, "毛毛雨", "Drizzle"),
            56 or 57 => (WxKind.Rain, "冻毛毛雨", "Freezing Drizzle"),
            61 => (WxKind.Rain, "小雨", "Light Rain"),
            63 => (WxKind.Rain, "中雨", "Rain"),
            65 => (WxKind.Rain, "大雨", "Heavy Rain"),
            66 or 67 => (WxKind.Rain, "冻雨", "Freezing Rain"),
            71 => (WxKind.Snow, "小雪", "Light Snow"),
            73 => (WxKind.Snow, "中雪", "Snow"),
            75 => (WxKind.Snow, "大雪", "Heavy Snow"),
            77 => (WxKind.Snow, "雪粒", "Snow Grains"),
            80 or 81 => (WxKind.Rain, "阵雨", "Showers"),
            82 => (WxKind.Rain, "暴雨", "Violent Showers"),
            85 or 86 => (WxKind.Snow, "阵雪", "Snow Showers"),
            95 => (WxKind.Thunder, "雷阵雨", "Thunderstorm"),
            96 or 99 => (WxKind.Thunder, "雷阵雨伴冰雹", "Thunderstorm, Hail"),
            _ => (WxKind.Overcast, "—", "—"),
        };

        // 时钟页卡片与天气页共用:城市、图标、温度、天况、高低温
        private static void FillCurrent(WxInfo wx, TextBlock cityT, ContentControl iconHost, TextBlock tempT, TextBlock condT, TextBlock hlT)
        {
            // The city label comes from application settings, not from the forecast response.
            cityT.Text = AppSettings.GetStandbyCityName();
            // A new icon replaces the previous one each refresh; the Viewbox scales the 100×100
            // canvas to the host size.
            iconHost.Content = new Viewbox { Child = MakeWxIcon(wx.Kind) };
            tempT.Text = wx.Temp + "°";
            condT.Text = wx.Cond;
            hlT.Text = Loc.L($"最高 {wx.Hi}° · 最低 {wx.Lo}°", $"H {wx.Hi}° · L {wx.Lo}°");
        }

        // 月牙:在图标的 100×100 坐标里画一个大圆减去偏右上的小圆,再按 scale 缩放、(dx, dy) 平移
        private static void Moon(Canvas cv, double scale, double dx, double dy)
        {
            // Excluding a smaller circle shifted up and to the right from the large one leaves a
            // crescent opening toward the upper right.
            var crescent = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(new System.Windows.Point(50, 50), 30, 30),
                new EllipseGeometry(new System.Windows.Point(64, 38), 26, 26));
            // Scaling is about the origin and happens before the translation, so for PartlyNight
            // (0.6, -8, -8) the centre moves from (50, 50) to (30, 30) and then to (22, 22).
            var t = new TransformGroup();
            t.Children.Add(new ScaleTransform(scale, scale));
            t.Children.Add(new TranslateTransform(dx, dy));
            cv.Children.Add(new System.Windows.Shapes.Path { Data = crescent, Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xD8, 0x5A)), RenderTransform = t });
        }

        // 100×100 的矢量天气图标
        private static Canvas MakeWxIcon(WxKind kind)
        {
            // Fixed 100×100 drawing space; callers wrap it in a Viewbox to scale it, and shapes
            // added later draw above earlier ones.
            var cv = new Canvas { Width = 100, Height = 100 };
            var sunY = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x02));
            var cloudW = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xF0));
            var cloudG = new SolidColorBrush(Color.FromRgb(0xD7, 0xD7, 0xDE));
            var rainB = new SolidColorBrush(Color.FromRgb(0x4F, 0xA3, 0xFF));

            // Eight rays at 45-degree steps run from r+4 to r+13 out from the centre; the disc is
            // added after them so it covers their inner ends. With r 20 at (50, 50) the rays reach
            // 83.
            void Sun(double cx, double cy, double r)
            {
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    cv.Children.Add(new Line
                    {
                        X1 = cx + (r + 4) * Math.Cos(a), Y1 = cy + (r + 4) * Math.Sin(a),
                        X2 = cx + (r + 13) * Math.Cos(a), Y2 = cy + (r + 13) * Math.Sin(a),
                        Stroke = sunY, StrokeThickness = 5,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    });
                }
                var disc = new Ellipse { Width = r * 2, Height = r * 2, Fill = sunY };
                Canvas.SetLeft(disc, cx - r);
                Canvas.SetTop(disc, cy - r);
                cv.Children.Add(disc);
            }

            // Draws the cloud on its own 100×100 sub-canvas and places that sub-canvas at (dx,
            // dy), so one shape definition serves every offset.
            Canvas Cloud(Brush fill, double dx, double dy)
            {
                var c = new Canvas { Width = 100, Height = 100 };

                void Blob(double l, double t, double w, double hgt)
                {
                    var e = new Ellipse { Width = w, Height = hgt, Fill = fill };
                    Canvas.SetLeft(e, l);
                    Canvas.SetTop(e, t);
                    c.Children.Add(e);
                }

                // Before offsetting, the three blobs and the base bar span x 14 to 96 and y 34 to
                // 82.
                Blob(16, 54, 36, 28);
                Blob(36, 34, 46, 46);
                Blob(64, 52, 32, 28);
                var baseBar = new System.Windows.Shapes.Rectangle { Width = 76, Height = 18, Fill = fill, RadiusX = 9, RadiusY = 9 };
                Canvas.SetLeft(baseBar, 14);
                Canvas.SetTop(baseBar, 62);
                c.Children.Add(baseBar);
                Canvas.SetLeft(c, dx);
                Canvas.SetTop(c, dy);
                cv.Children.Add(c);
                return c;
            }

            // Three slanted strokes at x 30, 50 and 70, each running from y 86 down and left to y
            // 98.
            void RainDrops()
            {
                foreach (double x in new[] { 30.0, 50.0, 70.0 })
                {
                    cv.Children.Add(new Line
                    {
                        X1 = x, Y1 = 86, X2 = x - 6, Y2 = 98,
                        Stroke = rainB, StrokeThickness = 5,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    });
                }
            }

            // In each case the sun or moon is drawn first, so the cloud added after it covers part
            // of it.
            switch (kind)
            {
                case WxKind.ClearDay:
                    Sun(50, 50, 20);
                    break;
                case WxKind.ClearNight:
                    Moon(cv, 1, 0, 0);
                    break;
                case WxKind.PartlyDay:
                    Sun(33, 32, 14);
                    // The offset moves the cloud right and down, leaving the upper-left sun
                    // visible above it.
                    Cloud(cloudW, 14, 16);
                    break;
                case WxKind.PartlyNight:
                    Moon(cv, 0.6, -8, -8);
                    Cloud(cloudW, 14, 16);
                    break;
                case WxKind.Overcast:
                    Cloud(cloudG, 0, 6);
                    break;
                // The cloud is lifted slightly and two horizontal strokes at y 86 and 95 sit
                // beneath it.
                case WxKind.Fog:
                    Cloud(new SolidColorBrush(Color.FromRgb(0xC4, 0xC4, 0xCC)), 0, -2);
                    foreach (double y in new[] { 86.0, 95.0 })
                    {
                        cv.Children.Add(new Line
                        {
                            X1 = 26, Y1 = y, X2 = 78, Y2 = y,
                            Stroke = new SolidColorBrush(Color.FromRgb(0xB9, 0xB9, 0xBE)), StrokeThickness = 5,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        });
                    }
                    break;
                case WxKind.Rain:
                    // Raising the cloud by 4 leaves room under it for the drops, flakes or bolt.
                    Cloud(cloudG, 0, -4);
                    RainDrops();
                    break;
                case WxKind.Snow:
                    Cloud(cloudG, 0, -4);
                    foreach (double x in new[] { 30.0, 50.0, 70.0 })
                    {
                        // Each 7-unit flake is centred on its x by subtracting half its width.
                        var flake = new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(Color.FromRgb(0xEA, 0xF4, 0xFF)) };
                        Canvas.SetLeft(flake, x - 3.5);
                        Canvas.SetTop(flake, 89);
                        cv.Children.Add(flake);
                    }
                    break;
                case WxKind.Thunder:
                    Cloud(cloudG, 0, -4);
                    // The bolt runs from just under the cloud at y 66 down to the canvas bottom
                    // edge at y 100.
                    var bolt = new Polygon
                    {
                        Points = new PointCollection
                        {
                            new System.Windows.Point(58, 66),
                            new System.Windows.Point(42, 90),
                            new System.Windows.Point(51, 90),
                            new System.Windows.Point(46, 100),
                        },
                        Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xD6, 0x0A)),
                    };
                    cv.Children.Add(bolt);
                    break;
            }
            return cv;
        }
    }
}
