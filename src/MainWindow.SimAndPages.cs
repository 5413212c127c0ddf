/*
 * Connects the main window to the simulator bridge and to Windows power events, and drives its
 * pages: simulator launch, aircraft-based profile switching, lazily created embedded browser
 * pages, standby screens on the PFD/MFD displays, city lookup and the chart page. Native messages
 * arrive through WndProc. Background work hands results back through Ui, which queues them on the
 * dispatcher. Aircraft changes set _aircraftKey, _autoProfile and _aircraftName, which
 * PillSim_Click and RefreshSimPill then read. Browser controls are cached per page key in _webs
 * and share one WebView2 environment. Standby windows are tracked per display role in
 * _standbyWins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using TorveRia.Services;

namespace TorveRia
{
    public partial class MainWindow : Window
    {
        // 主窗口原生层：挂上 WndProc，收到桥接通道的自定义消息就运行消息泵。
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The base call runs first, so the window's HwndSource exists before it is fetched
            // below.
            base.OnSourceInitialized(e);
            _hwndSource = (HwndSource)PresentationSource.FromVisual(this)!;
            // The hook is installed before the backend starts. Any bridge message posted to this
            // handle after Start therefore reaches WndProc.
            _hwndSource.AddHook(WndProc);
            ApplyTitleBarTheme();
            _backend.Start(_hwndSource.Handle);
        }

        // 亮/暗标题栏：DWM 窗口属性
        private void ApplyTitleBarTheme()
        {
            if (_hwndSource == null) return;
            // The dark-mode attribute takes an int flag: 1 for the dark theme and 0 for the light
            // one.
            int useDark = _light ? 0 : 1;
            // Each DWM call is wrapped on its own. A failure on one attribute, for example caption
            // colour on an older Windows, still lets the other two be applied.
            try { DwmSetWindowAttribute(_hwndSource.Handle, 20, ref useDark, sizeof(int)); } catch { }
            // Traced: the light value 0x00EAF1F1 is B=EA, G=F1, R=F1. It matches the WebView2
            // background FromArgb(0xF1, 0xF1, 0xEA) used in EnsureWebControlAsync. Likewise, the
            // dark value 0x002F2B2A matches FromArgb(0x2A, 0x2B, 0x2F).
            int cap = _light ? 0x00EAF1F1 : 0x002F2B2A;   // 亮/暗：与页底色一致（COLORREF 为 BGR）
            int fore = _light ? 0x001A1717 : 0x00EFF2F2;
            try { DwmSetWindowAttribute(_hwndSource.Handle, 35, ref cap, sizeof(int)); } catch { }   // CAPTION_COLOR = 35（Win11）
            try { DwmSetWindowAttribute(_hwndSource.Handle, 36, ref fore, sizeof(int)); } catch { }  // TEXT_COLOR = 36（Win11）
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the bridge message is marked handled. The power broadcast is observed but left
            // for default processing.
            if (msg == MsfsBackend.WM_USER_SIMCONNECT)   // 桥接通道的自定义消息（WM_USER + 2）
            {
                _backend.PumpMessage();       // 排空桥接通道
                handled = true;
            }
            else if (msg == 0x0218)   // WM_POWERBROADCAST
            {
                int evt = wParam.ToInt32();
                if (evt == 4)   // PBT_APMSUSPEND
                {   // 睡眠：熄面板背光
                    _sleeping = true;
                    // A failure to reach the panel modules is swallowed, so sleep handling never
                    // throws out of the window procedure.
                    try { _modules.SetOutputAll("B1", 0); } catch { }
                    AddFeed(Loc.L("电脑睡眠：面板背光已熄", "PC sleeping: panel backlight off"), true);
                }
                else if (evt == 18 || evt == 7)   // PBT_APMRESUMEAUTOMATIC / PBT_APMRESUMESUSPEND
                {   // 唤醒：恢复面板背光
                    // Because of the _sleeping flag, only the first resume notification after a
                    // suspend restores the backlight. Any further resume events do nothing.
                    if (_sleeping)
                    {
                        _sleeping = false;
                        // The backlight goes back to _defaultBrightness, not to the level it had
                        // before sleep.
                        try { _modules.SetOutputAll("B1", _defaultBrightness); } catch { }
                        AddFeed(Loc.L("电脑唤醒：面板背光已恢复", "PC awake: panel backlight restored"), true);
                    }
                }
            }
            // Returning zero with handled left false lets WPF keep processing every message other
            // than the bridge one.
            return IntPtr.Zero;
        }

        // ---- 运行线程 → 界面线程 ----
        private void Ui(Action a) => Dispatcher.InvokeAsync(a);

        // ---- MSFS 桥模块：后台自动安装/更新 ----
        private void CheckWasmModule()
        {
            // Installation runs on the thread pool because it touches the file system. Each result
            // is marshalled back through Ui, since AddFeed updates UI elements.
            _ = Task.Run(() =>
            {
                // Each (sim, action) pair from EnsureInstalled produces one feed line. An action
                // of "installed" gives the install message, and any other action gives the update
                // message.
                foreach (var (sim, act) in WasmModuleInstaller.EnsureInstalled())
                    Ui(() => AddFeed(act == "installed"
                        ? $"已自动为 {sim} 装入桥模块——重启一次模拟器后，面板即可生效。"
                        : $"已自动更新 {sim} 的桥模块——重启一次模拟器后生效。"));
            });
        }

        // 开始飞行：找到这台电脑上的 MSFS（优先上次选过的那一版）→ 启动 →
        // 桥模块、面板连接、弹屏对位全部由现有轮询+计划任务接手，等模拟器开完机再进座舱即可。
        private void LaunchSim()
        {
            // When nothing is detected, a dialog is shown and the method stops before picking a
            // target.
            var targets = SimLauncher.Detect();
            if (targets.Count == 0)
            {
                ThemedDialog.Info(this, Loc.L("开始飞行", "Start Flight"), Loc.L("没有检测到已安装的 MSFS 2020 / 2024（微软商店版或 Steam 版）。",
                    "No installed MSFS 2020 / 2024 (Microsoft Store or Steam) was found."), Loc.L("知道了", "OK"));
                return;
            }
            // Pick chooses one target from the detected list. If that target is already running,
            // the method only posts a notice and launches nothing.
            var t = SimLauncher.Pick(targets);
            if (SimLauncher.IsRunning(t)) { AddFeed($"{t.Sim} 已在运行，等它加载完成即可。"); return; }
            try
            {
                SimLauncher.Launch(t);
                // The launch target is saved only after Launch returns without throwing, so a
                // failed launch does not become the remembered choice.
                AppSettings.SetLaunchTarget(t.Id);
                AddFeed($"已启动 {t.Sim}（{t.Edition}）——桥模块、面板连接、弹屏对位都会自动完成，您在模拟器里选好飞机和机场即可。");
                // The button stays disabled while the simulator loads. The delayed task below
                // re-enables it only if no simulator connection exists by then.
                BtnFly.IsEnabled = false;
                _ = Task.Run(async () =>
                {   // 90 秒后还没连上就恢复按钮（启动失败/选错版本的兜底）
                    await Task.Delay(TimeSpan.FromSeconds(90));
                    // _simOk is read inside the dispatcher callback, so it reflects the state at
                    // the 90-second mark rather than at launch time.
                    Ui(() => { if (!_simOk) BtnFly.IsEnabled = true; });
                });
            }
            catch (Exception ex) { AddFeed($"启动 {t.Sim} 失败：{ex.Message}"); }
        }

        // 机型 ID → 记忆的机型标识
        private static string AircraftKeyOf(string id)
        {
            // For X-Plane IDs the profile segment is dropped, so a remembered choice stays keyed
            // by aircraft name. For example, "xp:g1000:C172" becomes "xp:C172".
            if (id.StartsWith("xp:", StringComparison.Ordinal))
            {
                var p = id.Split(':', 3);
                // An "xp:" ID with fewer than three parts, and every non-X-Plane ID, is used
                // unchanged as the key.
                return p.Length > 2 ? "xp:" + p[2] : id;
            }
            return id;
        }

        // 顶栏模拟器标识为 G1000 / 通用配置的专用切换器：点击在两者间手动切换，并记住这台机型的选择。
        private void PillSim_Click(object sender, MouseButtonEventArgs e)
        {
            // All three values are set only by OnAircraftChanged. Until an aircraft is recognised,
            // clicks only post a notice.
            if (!_simOk || _aircraftKey == null || _autoProfile == null)
            { AddFeed("尚未识别到机型，无法切换配置。", true); return; }
            string cur = _engine.ActiveProfile;
            // Both the active profile and the auto-detected one must be g1000 or generic. Aircraft
            // with a dedicated profile are never toggled here.
            if ((cur != "g1000" && cur != "generic") || (_autoProfile != "g1000" && _autoProfile != "generic"))
            { AddFeed("当前为" + MappingEngine.ProfileLabel(cur) + "专用配置，不在手动切换范围内。", true); return; }
            string other = cur == "g1000" ? "generic" : "g1000";
            // Switching back to the auto-detected profile clears the override instead of storing
            // it. Traced: with auto = g1000, the first click stores "generic", and the second
            // click (other = g1000) removes the override.
            if (other == _autoProfile)
            { AppSettings.SetProfileOverride(_aircraftKey, null); _engine.SetProfile(other);
              AddFeed($"机型 {_aircraftName} 已切回自动识别（{MappingEngine.ProfileLabel(other)}配置），不再记住手动选择。"); }
            else
            { AppSettings.SetProfileOverride(_aircraftKey, other); _engine.SetProfile(other);
              AddFeed($"机型 {_aircraftName} 已手动切换为{MappingEngine.ProfileLabel(other)}配置，并记住这台飞机的选择。"); }
            // The pill is refreshed so its "(manual)" suffix follows the override just written or
            // cleared.
            RefreshSimPill();
        }

        private void OnAircraftChanged(string id)
        {
            string detected, name;
            if (id.StartsWith("xp:", StringComparison.Ordinal))
            {   // X-Plane：ID = "xp:配置:机型名"，据此切配置
                // Split is capped at three parts, so an aircraft name containing ':' stays whole
                // in p[2]. If the name part is absent, the full ID is used as the display name.
                var p = id.Split(':', 3);
                detected = p[1];
                name = p.Length > 2 ? p[2] : id;
            }
            else
            {
                // For non-X-Plane IDs, the profile comes from the MappingEngine lookup and the
                // name is shortened from the path.
                detected = MappingEngine.ProfileForAircraft(id);
                name = ShortAircraftName(id);
            }
            // On "none", the method returns before updating _aircraftKey, _autoProfile and
            // _aircraftName. The previous aircraft's values remain in effect for the pill toggle.
            if (detected == "none")
            { AddFeed("X-Plane 机型识别未生效：" + name + "，配置保持当前。"); return; }
            // 该机型记住的手动选择（仅在 g1000/generic 之间生效）
            _aircraftKey = AircraftKeyOf(id);
            _autoProfile = detected;
            _aircraftName = name;
            bool restored = false;
            string remembered = AppSettings.GetProfileOverride(_aircraftKey);
            // A remembered override replaces the detection only when both sit in the g1000/generic
            // pair and differ. Detected dedicated profiles always win.
            if ((detected == "g1000" || detected == "generic") &&
                (remembered == "g1000" || remembered == "generic") && remembered != detected)
            { detected = remembered; restored = true; }
            // A false return from SetProfile is treated as "profile unchanged". Only X-Plane gets
            // a notice in that case, but the pill is still refreshed.
            if (!_engine.SetProfile(detected))
            {   // 配置未变：仅对 X-Plane 提示
                if (id.StartsWith("xp:", StringComparison.Ordinal))
                    AddFeed($"检测到机型 {name}，配置保持{MappingEngine.ProfileLabel(detected)}。", true);
                RefreshSimPill();
                return;
            }
            string to = MappingEngine.ProfileLabel(detected);
            AddFeed(restored ? $"检测到机型 {name}，已按记住的选择切换为{to}配置。"
                             : $"检测到机型 {name}，已切换为{to}配置。");
            RefreshSimPill();
        }

        // 顶栏模拟器标识：已连模拟器时显示所连模拟器 + 当前生效配置
        private void RefreshSimPill()
        {
            TxtSim.ToolTip = Loc.L("点击在 G1000 / 通用配置间手动切换，并记住这台飞机的选择",
                "Click to switch this aircraft between G1000 and Generic; the choice is remembered");
            if (_simOk)
            {
                var prof = MappingEngine.ProfileLabel(_engine.ActiveProfile);
                // "Manual" is shown only while the stored override equals the active profile. An
                // override that detection did not honour is not flagged.
                var manual = _aircraftKey != null && AppSettings.GetProfileOverride(_aircraftKey) == _engine.ActiveProfile;
                TxtSim.Text = Loc.L($"{FriendlySim(_backend.SimName)} · {prof}配置" + (manual ? "（手动）" : ""),
                    $"{FriendlySim(_backend.SimName)} · {prof} profile" + (manual ? " (manual)" : ""));
            }
            else TxtSim.Text = Loc.L("模拟器未连接", "Simulator not connected");
        }

        private static string ShortAircraftName(string id)
        {   // "SimObjects\Airplanes\TBM930_Asobo\aircraft.cfg" → "TBM930_Asobo"
            // IDs without a backslash are shown as they are.
            if (!id.Contains('\\')) return id; // 不像文件路径（机场/位置号等）→ 原样显示
            var parts = id.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // The second-to-last segment is the aircraft folder. With a single non-empty segment,
            // that segment itself is returned.
            return parts.Length >= 2 ? parts[parts.Length - 2] : parts[^1];
        }

        private static string FriendlySim(string raw)
        {
            // The match is case-insensitive on fragments of the raw simulator name. Anything
            // unmatched and non-blank is shown as received.
            if (raw.Contains("SunRise", StringComparison.OrdinalIgnoreCase)) return "MSFS 2024";
            if (raw.Contains("KittyHawk", StringComparison.OrdinalIgnoreCase)) return "MSFS 2020";
            return string.IsNullOrWhiteSpace(raw) ? "MSFS" : raw;
        }

        // ---------- 页面切换（首页 / 内嵌网页 / 航图 / 设置 共用一个内容区）----------
        // 页面：home / settings / web(单个内嵌网页复用) / charts(航图查询)
        private void ShowPage(string page)
        {
            // Only settings, web and charts have their own panels. "home", or any other value,
            // collapses all three.
            PageSettings.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
            PageWeb.Visibility = page == "web" ? Visibility.Visible : Visibility.Collapsed;
            PageCharts.Visibility = page == "charts" ? Visibility.Visible : Visibility.Collapsed;
            if (page == "settings") RefreshDisplayCombos();
            // The current web page is cleared before the menu highlights are set. The Live button
            // is therefore active only on the web page while the livemap definition is current.
            if (page != "web") _currentWebDef = null;
            SetMenuActive(BtnMenuHome, page == "home");
            SetMenuActive(BtnMenuCharts, page == "charts");
            SetMenuActive(BtnMenuLive, page == "web" && _currentWebDef?.Key == "livemap");
            SetMenuActive(BtnMenuSettings, page == "settings");
        }

        // 共享 WebView2 环境（首个控件创建时初始化；各工具页一个控件，首次打开时才创建）
        private Task<CoreWebView2Environment> GetEnvAsync()
        {
            // The creation task is cached, so every control, including concurrent first requests,
            // shares one environment and one user-data folder.
            // 创建失败的任务不留：下次打开内嵌页时重新创建
            if (_envTask == null || _envTask.IsFaulted)
            {
                // The WebView2 user-data folder is created under LocalApplicationData before the
                // environment is requested.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "TorveRia", "WebView2");
                Directory.CreateDirectory(dir);
                // A null browser folder lets WebView2 use the installed runtime. A task that is
                // still running is returned as it is, not restarted.
                _envTask = CoreWebView2Environment.CreateAsync(null, dir);
            }
            return _envTask;
        }

        /// <summary>
        /// Returns null when no web page is current or its control has not finished creating.
        /// </summary>
        private Microsoft.Web.WebView2.Wpf.WebView2? CurrentWeb()
            => _currentWebDef != null && _webs.TryGetValue(_currentWebDef.Key, out var w) ? w : null;

        // 内嵌网页页的顶部按钮文字：切换语言时重刷
        private void RefreshWebNavTexts()
        {
            BtnWebHome.Content = Loc.L("首页", "Home");
            TxtWebLoading.Text = Loc.L("正在加载…", "Loading…");
        }

        // 显示某个内嵌页：控件已建好就直接换上（有 url 则导航），否则先创建控件
        private void ShowWeb(WebDef def, string url = null)
        {
            // _currentWebDef must be set before ShowPage("web"), because ShowPage reads it to
            // highlight the Live button.
            _currentWebDef = def;
            TxtWebTitle.Text = def.Title;
            WebNavBar.Visibility = Visibility.Visible;
            ShowPage("web");
            if (_webs.TryGetValue(def.Key, out var w))
            {
                WebHost.Content = w;
                WebLoading.Visibility = Visibility.Collapsed;
                // A cached control is navigated only when a URL is passed. Otherwise it keeps the
                // page it last showed.
                try { if (url != null) w.CoreWebView2?.Navigate(url); } catch { }
                return;
            }
            WebLoading.Visibility = Visibility.Visible;
            // One slot per page: only the latest URL requested before its control exists gets opened.
            _pendingWebUrls[def.Key] = url;  // 控件回来后再把待开页落实
            // The task is not awaited. The loading overlay stays visible until creation finishes
            // or fails.
            _ = EnsureWebControlAsync(def);  // 首次用到时才创建控件
        }

        private async Task EnsureWebControlAsync(WebDef def)
        {
            // Skips keys that already have a control or are already being created. A repeated
            // ShowWeb during creation only updates _pendingWebUrls, and that value is read after
            // the awaits below.
            if (_webs.ContainsKey(def.Key) || !_webStarting.Add(def.Key)) return;
            try
            {
                var env = await GetEnvAsync();
                var web = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = _light ? System.Drawing.Color.FromArgb(0xF1, 0xF1, 0xEA) : System.Drawing.Color.FromArgb(0x2A, 0x2B, 0x2F) };
                // The control is placed only if the user is still on this page. If they switch
                // away, it is swapped in later by ShowWeb from _webs.
                if (_currentWebDef == def) WebHost.Content = web;   // 内容生成期间用页底色色块垫位（先于导航，不等页面出来）
                await web.EnsureCoreWebView2Async(env);
                ApplyWebColorScheme(web);
                var defKey = def.Key;
                // The loading overlay handlers compare keys, so navigations in a page that is not
                // in front never toggle the shared overlay.
                web.CoreWebView2.NavigationStarting += (_, _) => { if (_currentWebDef?.Key == defKey) WebLoading.Visibility = Visibility.Visible; };
                web.CoreWebView2.NavigationCompleted += (_, _) => { if (_currentWebDef?.Key == defKey) WebLoading.Visibility = Visibility.Collapsed; };
                // The document script is registered before Source is set, so it also runs on the
                // first page load.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(def.Script ?? ScrollbarScript);
                // A null or missing pending entry falls back to the page's default URL.
                web.Source = new Uri(_pendingWebUrls.GetValueOrDefault(def.Key) ?? def.Url);
                _pendingWebUrls.Remove(def.Key);
                // The control enters _webs only after every step succeeded. A failure leaves the
                // key absent, so the next ShowWeb tries again.
                _webs[def.Key] = web;
            }
            catch (Exception ex)
            {
                // The error text replaces the content only if this page is still the current one.
                if (_currentWebDef == def)
                    WebHost.Content = new TextBlock { Text = "内嵌浏览器启动失败（" + ex.Message + "）。\n请稍后重试。",
                        FontSize = 12.5, Foreground = Res("MutedBrush"), Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
            }
            finally { _webStarting.Remove(def.Key); }
        }

        private static string DisplayCityName(string saved)
        {
            // Matches the stored name against the Chinese name, the English name or the code
            // (case-insensitively) and returns the name in the current UI language.
            foreach (var c in StandbyCities)
                if (saved == c.zh || saved == c.en || saved.Equals(c.code, StringComparison.OrdinalIgnoreCase))
                    return Loc.En ? c.en : c.zh;
            return saved;   // 在线定位的城市原样显示
        }

        private static (string zh, string en, string code, double lat, double lon)? FindCity(string input)
        {
            var t = input.Trim();
            // A trailing "市" is dropped only when more characters remain. A lone "市" is kept.
            if (t.Length > 1 && t.EndsWith("市")) t = t[..^1];   // "深圳市"→"深圳"
            if (t.Length == 0) return null;
            var low = t.ToLowerInvariant();
            // Three passes run in order (exact, then prefix, then substring), and the first table
            // entry to match in the earliest pass wins. In the exact pass, the code must equal the
            // lower-cased input.
            foreach (var c in StandbyCities)            // 精确匹配优先（中/英/代码都认）
                if (c.zh == t || c.en.Equals(low, StringComparison.OrdinalIgnoreCase) || c.code == low) return c;
            foreach (var c in StandbyCities)            // 前缀匹配（敲了开头几个字就行）
                if (c.zh.StartsWith(t) || c.en.StartsWith(low, StringComparison.OrdinalIgnoreCase) || c.code.StartsWith(low)) return c;
            foreach (var c in StandbyCities)            // 包含匹配
                if (c.zh.Contains(t) || c.en.Contains(low, StringComparison.OrdinalIgnoreCase) || c.code.Contains(low)) return c;
            return null;
        }

        /// <summary>
        /// async void: exceptions inside the try are caught, and the finally block always
        /// re-enables the button.
        /// </summary>
        private async void LocateCity()
        {
            var inv = CultureInfo.InvariantCulture;
            var hit = FindCity(TxtCity.Text);
            if (hit != null)
            {
                AppSettings.SetStandbyCenter(hit.Value.lat, hit.Value.lon);
                // Local hits always store the Chinese name. DisplayCityName later maps it back to
                // the current language.
                AppSettings.SetStandbyCityName(hit.Value.zh);
                TxtCity.Text = Loc.En ? hit.Value.en : hit.Value.zh;
                SetLive(TxtStandbyStatus,
                    $"已定位：{hit.Value.zh}（{hit.Value.lat.ToString(inv)}, {hit.Value.lon.ToString(inv)}），下次开启待机显示时生效。",
                    $"Located: {hit.Value.en} ({hit.Value.lat.ToString(inv)}, {hit.Value.lon.ToString(inv)}) — applies the next time standby starts.");
                return;
            }
            // 不在本地表里 → 在线查询（OpenStreetMap Nominatim，免费无需密钥）
            var q = TxtCity.Text.Trim();
            // The empty-input check comes only after the local lookup, which returns null for
            // empty input anyway.
            if (q.Length == 0) { SetLive(TxtStandbyStatus, "请先输入城市名。", "Enter a city name first."); return; }
            BtnLocateCity.IsEnabled = false;
            SetLive(TxtStandbyStatus, "正在在线查询…", "Searching online…");
            try
            {
                var url = "https://nominatim.openstreetmap.org/search?format=json&limit=1&q=" + Uri.EscapeDataString(q);
                // Nominatim 要求请求带 User-Agent
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.UserAgent.ParseAdd("TorveRia/" + AppVersion);
                req.Headers.AcceptLanguage.ParseAdd(Loc.En ? "en" : "zh-CN");
                using var resp = await GeoHttp.SendAsync(req);
                resp.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // An empty result array is thrown so that it reaches the same "not found" message
                // as network and parse failures.
                if (doc.RootElement.GetArrayLength() == 0) throw new InvalidOperationException("not found");
                var first = doc.RootElement[0];
                // Nominatim returns lat/lon as JSON strings. They are parsed with the invariant
                // culture so a dot decimal separator works under every locale.
                var lat = double.Parse(first.GetProperty("lat").GetString()!, inv);
                var lon = double.Parse(first.GetProperty("lon").GetString()!, inv);
                var display = first.GetProperty("display_name").GetString() ?? q;
                // Only the text before the first comma is kept. For example, "Shenzhen, Guangdong,
                // China" is stored and shown as "Shenzhen".
                var cityName = display.Split(',')[0].Trim();
                AppSettings.SetStandbyCenter(lat, lon);
                AppSettings.SetStandbyCityName(cityName);
                TxtCity.Text = cityName;
                SetLive(TxtStandbyStatus,
                    $"已定位：{cityName}（{lat.ToString(inv)}, {lon.ToString(inv)}），下次开启待机显示时生效。",
                    $"Located: {cityName} ({lat.ToString(inv)}, {lon.ToString(inv)}) — applies the next time standby starts.");
            }
            catch
            {
                SetLive(TxtStandbyStatus, "没有找到这个城市（或网络不通），请检查名称，或换用附近的大城市。",
                    "City not found (or no network) — check the name, or try a nearby larger city.");
            }
            finally { BtnLocateCity.IsEnabled = true; }
        }

        // ---------- 待机显示（把 PFD / MFD 屏换成航班雷达 / 时钟画面）----------
        private void ToggleStandby()
        {
            // If any standby window is open, the toggle closes all of them. It never adds screens
            // to a partly open set.
            if (_standbyWins.Count > 0) { CloseStandby(); SetLive(TxtStandbyStatus, "待机显示已关闭。", "Standby display closed."); return; }
            var opened = OpenStandby();
            if (opened == 0)
            {   // 没指定显示器：那就没有屏幕，引导去选
                if (ThemedDialog.Confirm(this, Loc.L("待机显示", "Standby Display"),
                    Loc.L("还没有为 PFD / MFD 选择显示器，待机画面没有可放的屏幕。\n先到设置页的「弹屏对位」里选好显示器，再回来开启。",
                          "No display has been chosen for PFD / MFD yet, so there is no screen for the standby display.\nPick the displays under Popout Alignment on the Settings page first."),
                    Loc.L("去选择", "Choose Displays"), Loc.L("取消", "Cancel")))
                {
                    ShowPage("settings");
                    // ContextIdle defers the scroll until the settings page has been laid out, so
                    // TransformToAncestor returns a real position.
                    Dispatcher.BeginInvoke(() =>
                    {   // 页面先布局出来再滚动定位
                        if (SetGrpDisplay.Parent is FrameworkElement grp)
                        {
                            var pos = grp.TransformToAncestor(ScrollSettings).Transform(new Point(0, 0));
                            // The offset is the group's position relative to the scroll viewer
                            // plus the current offset, minus 12 px so the group does not sit flush
                            // against the top.
                            ScrollSettings.ScrollToVerticalOffset(ScrollSettings.VerticalOffset + pos.Y - 12);
                        }
                        CmbPfdDisplay.Focus();
                    }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                return;
            }
            TxtStandbyStatus.Text = Loc.L($"待机已开启（{opened} 块屏，显示：{ModeName(AppSettings.GetStandbyMode())}）。双击画面可单独关一块。",
                $"Standby on ({opened} screen(s), mode: {ModeName(AppSettings.GetStandbyMode())}). Double-click a screen to close just that one.");
        }

        private int OpenStandby()
        {
            var mode = AppSettings.GetStandbyMode();
            // Dual layout requires both roles to have a display. With only one, that screen gets
            // the "full" style.
            bool dual = ChosenDisplay("PFD") != null && ChosenDisplay("MFD") != null;
            int opened = 0;
            foreach (var role in new[] { "PFD", "MFD" })
            {
                var d = ChosenDisplay(role); if (d == null) continue;
                var c = AppSettings.GetStandbyCenter();
                var style = "full";   // 单屏：完整版
                // In dual mode, clock splits into clockOnly/weatherOnly and radar into radar/list.
                // The "off" mode keeps "full" on both screens.
                if (dual && mode == "clock") style = role == "PFD" ? "clockOnly" : "weatherOnly";   // 双屏时钟：主屏只放时钟，副屏放天气
                else if (dual && mode == "radar") style = role == "PFD" ? "radar" : "list";   // 双屏航班动态雷达：主屏铺简约圆雷达，副屏铺航班列表
                var w = new StandbyWindow(d, mode, c.Lat, c.Lon, FlightRadarData.FetchRadiusKm, style);
                // Closing one window by double-click removes only that role's entry, so the other
                // screen keeps running.
                w.ClosedByUser += () => { _standbyWins.Remove(role); UpdateStandbyButton(); };
                // Keyed by role, so each role has at most one tracked window.
                _standbyWins[role] = w;
                w.Show();
                opened++;
            }
            UpdateStandbyButton();
            return opened;
        }

        private void CloseStandby()
        {
            // A copy is enumerated, so removals by the ClosedByUser handlers cannot disturb the
            // loop. Clear then drops any entry that remains.
            foreach (var w in _standbyWins.Values.ToList()) w.Close();
            _standbyWins.Clear();
            UpdateStandbyButton();
        }

        private void UpdateStandbyButton()
        {
            var text = _standbyWins.Count > 0 ? Loc.L("关闭待机", "Stop Standby") : Loc.L("开启待机", "Start Standby");
            // Either control may be null. A null control is skipped.
            if (BtnStandbyToggle != null) BtnStandbyToggle.Content = text;
            if (TxtStandbyQuick != null) TxtStandbyQuick.Text = text;
        }

        /// <summary>
        /// Any value that is not "clock" or "off", including "radar", is named Flight Radar.
        /// </summary>
        private static string ModeName(string mode) => mode switch
        {
            "clock" => Loc.L("时钟", "Clock"),
            "off" => Loc.L("关屏", "Blank"),
            _ => Loc.L("航班雷达", "Flight Radar"),
        };

        private void SetStandbyModeUi(string mode)
        {
            bool was = _standbyWins.Count > 0;
            // The stored mode is compared before it is overwritten, to decide whether open screens
            // need rebuilding.
            bool same = AppSettings.GetStandbyMode() == mode;
            AppSettings.SetStandbyMode(mode);
            UpdateStandbyModeButtons();
            if (was && !same)
            {   // 待机正开着、选了别的模式 → 立刻换
                // Open windows are rebuilt because each window gets its mode and style when it is
                // constructed.
                CloseStandby();
                OpenStandby();
                SetLive(TxtStandbyStatus, "待机显示已切换为" + ModeName(mode) + "。", "Standby display switched to " + ModeName(mode) + ".");
            }
            else if (was)
                SetLive(TxtStandbyStatus, "待机显示正在" + ModeName(mode) + "模式。", "Standby display is already in " + ModeName(mode) + " mode.");
            else
                SetLive(TxtStandbyStatus, "待机显示已设为" + ModeName(mode) + "，下次开启生效。", "Standby mode set to " + ModeName(mode) + " — applies next time standby starts.");
        }

        private void UpdateStandbyModeButtons()
        {
            var mode = AppSettings.GetStandbyMode();
            MarkSeg(BtnModeRadar, mode == "radar");
            MarkSeg(BtnModeClock, mode == "clock");
            MarkSeg(BtnModeOff, mode == "off");
            // The centre row is shown only in radar mode.
            bool radarMode = mode == "radar";   // 雷达中心只在航班雷达模式下有用，其它模式收起
            RowStandbyCenter.Visibility = radarMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- 航图查询页 ----------
        private async Task InitChartsAsync()
        {
            // The flag is set before the first await, so calls made while loading return at once.
            // It is never reset here, so a failed load is not retried by this method.
            if (_chartsInit) return;
            _chartsInit = true;
            SetLive(TxtChartStatus, "正在加载航图索引…", "Loading chart index…");
            // The first call marks the source buttons before any index has loaded. The second call
            // repeats it with the loaded indexes and reruns the search.
            UpdateChartSourceButtons();
            var (idx, fromCache) = await ChartLibrary.LoadAsync();
            _chartIndex = idx;
            // The second value (whether the China index came from cache) is discarded. Only the US
            // index reports cache state.
            var (cn, _) = await ChartLibrary.LoadCnAsync();
            _chartCnIndex = cn;
            _chartSharedIndex = await ChartLibrary.LoadSharedAsync();
            SetLive(TxtChartStatus, idx == null
                ? "航图索引加载失败（无网络且无本地缓存），可先用国内航图或在线航图。"
                : $"图库第 {idx.Cycle} 期（{idx.FromE} 至 {idx.ToE}）· {idx.Airports.Count} 个机场{(fromCache ? "（离线缓存）" : "")}。输机场代码或名称搜索。",
                idx == null ? "Chart index failed to load (no network and no cache) — use China Charts or Online Charts meanwhile."
                            : $"Library cycle {idx.Cycle} ({idx.FromE} to {idx.ToE}) · {idx.Airports.Count} airports{(fromCache ? " (offline cache)" : "")}. Search by airport code or name.");
            // On the library source with any index loaded, this call replaces the status just set
            // with the combined US/China/shared summary.
            UpdateChartSourceButtons();
        }

        private void MarkSeg(Button b, bool on)
        {   // 段按钮态：横向分段条（b.Tag = 是否当前，供主题重染）
            // Tag holds the on/off state so a theme change can recolour the button without knowing
            // which segment is selected.
            b.Tag = on;
            b.Background = on ? Res("SilverBrush") : Brushes.Transparent;
            b.Foreground = on ? SegOnBrush : Res("MutedBrush");
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private void UpdateChartSourceButtons()
        {
            MarkSeg(BtnSrcLib, _chartSource == "lib");
            // The online button is always drawn unselected here.
            MarkSeg(BtnSrcOnline, false);
            // The upload toggle is unmarked only while its panel is hidden, so it stays
            // highlighted while the panel is open.
            if (PanelUpload.Visibility != Visibility.Visible) MarkSeg(BtnChartUploadToggle, false);
            if (_chartSource == "lib")
            {   // 图库：美国+国内+共享合并搜索
                var parts = new List<string>();
                if (_chartIndex != null) parts.Add(Loc.L($"美国 {_chartIndex.Airports.Count} 个机场（第 {_chartIndex.Cycle} 期）", $"US {_chartIndex.Airports.Count} airports (cycle {_chartIndex.Cycle})"));
                if (_chartCnIndex != null) parts.Add(Loc.L($"国内 {_chartCnIndex.Airports.Count} 个机场", $"China {_chartCnIndex.Airports.Count} airports"));
                if (_chartSharedIndex != null) parts.Add(Loc.L($"用户共享 {_chartSharedIndex.Airports.Count} 个机场", $"Shared {_chartSharedIndex.Airports.Count} airports"));
                // When no index has loaded, the earlier status message is left in place.
                if (parts.Count > 0)
                    SetLive(TxtChartStatus, "图库 · " + string.Join("＋", parts) + "。输机场代码或名称搜索。",
                            "Library · " + string.Join(" + ", parts) + ". Search by code or name.");
            }
            // The search is rerun each time, so the results follow the current source and loaded
            // indexes.
            DoChartSearch();
        }

        // 列表里的提示行
        private void AddListHint(Panel panel, string text)
        {
            // Appends a muted, wrapping text row to whichever panel is passed in.
            panel.Children.Add(new TextBlock { Text = text, FontSize = 11.5, Foreground = Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 6) });
        }
    }
}
