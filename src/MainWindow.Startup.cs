/*
 * Builds and wires the main window when it is constructed. It applies the language and a dark
 * theme, then loads the base control mapping plus any aircraft profile files found beside the
 * executable. It loads the panel layout and its DXF artwork and creates the PFD/MFD slot and
 * self-check rows. Events from the backend, mapping engine, module manager and self-check tracker
 * are routed to handlers through Ui, and buttons, sliders and check boxes are hooked to
 * AppSettings. Module detection waits for Loaded. Closing the window hides it to the tray unless
 * _exitRequested has been set, and only a real exit tears down windows, WebView2 instances,
 * modules and the backend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorveRia.Services;

namespace TorveRia;

public partial class MainWindow
{
    /// <summary>
    /// The same backend is handed to the MappingEngine and supplies connection and aircraft events;
    /// on a real exit it is disposed last.
    /// </summary>
    private readonly BackendHost _backend = new();
    private readonly ModuleManager _modules = new();
    private readonly SelfCheckTracker _tracker = new();
    /// <summary>
    /// The loop below fills this and _checkRows with exactly two keys, "PFD" and "MFD".
    /// </summary>
    private readonly Dictionary<string, SlotRow> _slots = new();           // role -> 槽位行
    private readonly Dictionary<string, CheckRow> _checkRows = new();      // role -> 自检行
    private readonly Dictionary<string, string> _groupRole = new();        // deviceGroup -> role
    private readonly HashSet<string> _announced = new();

    // —— 浮窗 ——
    private readonly Dictionary<string, PopoutFrame> _frames = new();      // "PFD"/"MFD" -> 浮窗
    private string _lastFeedBase = "";                                     // 最近一条可聚合日志的前缀
    // —— 内置网页（在线图表 / 飞行跟踪）——
    private readonly Dictionary<string, Microsoft.Web.WebView2.Wpf.WebView2> _webs = new();
    private readonly HashSet<string> _webStarting = new();
    private readonly Dictionary<string, StandbyWindow> _standbyWins = new();

    private string _upFilePath = "";

    // —— 航图上传 ——
    private string _chartSource = "lib";                   // lib 已有航图 / online 在线航图
    private string _chartCurrentUrl = "";
    private string _chartCurrentPdf = "";
    private string _upGroup = "IAP";

    // —— 调色盘色块 ——
    private readonly List<Border> _swatches = new();
    // 随语言切换的动态文本（中文, 英文）
    private readonly Dictionary<System.Windows.Controls.TextBlock, (string zh, string en)> _liveTexts = new();
    // 运行事件记录
    private readonly List<string> _feedLog = new();

    private int _scrApplied = -1;

    private readonly HashSet<nint> _alignedPopouts = new();
    private readonly HashSet<nint> _recalledPopouts = new();     // 已被「找回飞控面板」唤出过首次的浮窗
    private readonly Dictionary<nint, Rectangle> _zoomTargets = new();    // 最近一次缩放上屏留下的「每窗目标矩形」（供自检复校）
    private readonly HashSet<nint> _diagLogged = new();                   // 已写过一次诊断（含复校）的浮窗
    private readonly Dictionary<nint, (int W, int H)> _clipBase = new();  // 飞控面板裁剪预览窗的自然尺寸（供缩放对齐做比例）

    public MainWindow()
    {
        // This runs before InitializeComponent, so the language chosen here is already in place
        // when the XAML elements are created.
        Loc.Apply(AppSettings.GetLang());
        InitializeComponent();
        // The theme is forced to dark at every start, and the panel view receives the same flag
        // further down.
        _light = false;
        ThemeManager.Apply(_light);
        Title = "TorveRia " + AppVersion;

        // The engine has to exist before the mapping files below can be loaded into it.
        _engine = new MappingEngine(_backend);
        _defaultBrightness = AppSettings.GetBacklightDefault(20);
        string self = AppContext.BaseDirectory;
        // The base mapping is loaded without an existence check, unlike each profile below, which
        // is registered under its key only when its file is present.
        _engine.Load(System.IO.Path.Combine(self, "xg1000-mapping.json"));
        string genericMap = System.IO.Path.Combine(self, "xg1000-mapping-generic.json");
        if (System.IO.File.Exists(genericMap)) _engine.LoadProfile("generic", genericMap);
        string pmdgMap = System.IO.Path.Combine(self, "xg1000-mapping-pmdg.json");
        if (System.IO.File.Exists(pmdgMap)) _engine.LoadProfile("pmdg", pmdgMap);
        string pmdg777Map = System.IO.Path.Combine(self, "xg1000-mapping-pmdg777.json");
        if (System.IO.File.Exists(pmdg777Map)) _engine.LoadProfile("pmdg777", pmdg777Map);
        string a32nxMap = System.IO.Path.Combine(self, "xg1000-mapping-a32nx.json");
        if (System.IO.File.Exists(a32nxMap)) _engine.LoadProfile("a32nx", a32nxMap);
        string fenixMap = System.IO.Path.Combine(self, "xg1000-mapping-fenix.json");
        if (System.IO.File.Exists(fenixMap)) _engine.LoadProfile("fenix", fenixMap);
        string wtMap = System.IO.Path.Combine(self, "xg1000-mapping-wtboeing.json");          // WT Boeing 配置档
        if (System.IO.File.Exists(wtMap)) _engine.LoadProfile("wtboeing", wtMap);
        string iniMap = System.IO.Path.Combine(self, "xg1000-mapping-ini.json");
        if (System.IO.File.Exists(iniMap)) _engine.LoadProfile("ini", iniMap);
        string ini330Map = System.IO.Path.Combine(self, "xg1000-mapping-ini330.json");        // iniBuilds A330 配置档
        if (System.IO.File.Exists(ini330Map)) _engine.LoadProfile("ini330", ini330Map);
        string ini350Map = System.IO.Path.Combine(self, "xg1000-mapping-ini350.json");
        if (System.IO.File.Exists(ini350Map)) _engine.LoadProfile("ini350", ini350Map);
        _layout = PanelLayout.Load(System.IO.Path.Combine(self, "panel-layout.json"));
        Geometry art, fill;
        // Any exception while reading the DXF falls back to two empty geometries, so the panel
        // view is still created, only without artwork.
        try { (art, fill) = DxfPanelArt.Load(System.IO.Path.Combine(self, "panel-face.dxf")); }
        catch { art = new StreamGeometry(); fill = new StreamGeometry(); }
        _panel = new PanelView(_layout, art, fill);
        PanelHost.Content = _panel;
        _panel.SetTheme(_light);
        // A click on a panel control only selects it in the view.
        _panel.ControlClicked += c => { _panel.Select(c.Id); };

        // 槽位行：PFD / MFD
        foreach (string role in new[] { "PFD", "MFD" })
        {
            // Rows are appended in loop order, so UnitList shows PFD, then MFD, then the swap
            // button added below.
            var row = new SlotRow(role, OnSlotClicked); _slots[role] = row;
            UnitList.Children.Add(row.Root);
            var chk = new CheckRow(role); _checkRows[role] = chk;
            CheckList.Children.Add(chk.Root);
        }
        {   // 交换按钮
            // The swap button starts collapsed and is appended after both slot rows.
            _btnSwap = new Button { Content = "⇄ 交换 PFD / MFD", Style = StyleRes("GhostButtonSlow"), FontSize = 11.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                  Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
            _btnSwap.Click += (_, _) => { SwapRoles(); };                       // 互换 PFD/MFD 角色
            UnitList.Children.Add(_btnSwap);
        }
        // Both refreshes run only after the rows have been registered in _slots and _checkRows.
        RefreshSlots();
        RefreshCheckRows();

        // —— 事件接线 ——
        _backend.Log += m => Ui(() => OnLog(m));
        _engine.Log += m => Ui(() => OnLog(m));
        _modules.Log += m => Ui(() => OnLog(m));
        _backend.ConnectionChanged += ok => Ui(() =>
        {
            _simOk = ok;                                                               // 顶栏圆点随之改色
            DotSim.Fill = ok ? Res("OkBrush") : Res("MutedBrush");
            RefreshSimPill();                                                          // 模拟器文案按语言刷新（连上后改成具体机型）
            AddFeed(ok ? $"模拟器已连接（{FriendlySim(_backend.SimName)}）" : "模拟器已断开");
            BtnFly.IsEnabled = !ok;                                                    // 联机后禁启动按钮（避免重复加载）
            // Only these two friendly names are saved, and sn[^4..] keeps the last four
            // characters, so "MSFS 2024" stores "2024".
            if (ok) { string sn = FriendlySim(_backend.SimName); if (sn is "MSFS 2024" or "MSFS 2020") AppSettings.SetLaunchSim(sn[^4..]); }  // 智能启动：记住上次成功联上的是哪个版本
            if (ok && _standbyWins.Count > 0) CloseStandby();                                // 侦测到模拟器开跑 → 自动收待机窗口
            if (ok) { ArmAutoAlign(); CheckWasmModule(); } else DisarmAutoAlign();              // 联上模拟器 → 开始等飞控面板；断开连接 → 解除并允许下次补对齐
            // A negative stored value means no brightness was saved, and the replay happens only
            // when the connection comes up.
            if (ok) { int saved = AppSettings.GetScreenBrightness(); if (saved >= 0) ApplyScreenBrightness(saved); }        // 联上模拟器 → 重放上次设定的显示屏亮度
        });
        _backend.AircraftChanged += id => Ui(() => OnAircraftChanged(id));
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            // Every power mode other than Resume is ignored.
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            // 系统从睡眠醒来：强制重连模拟器并重新扫描面板，恢复模拟器与面板按键（不再需要重启）
            Ui(() => { AddFeed("系统从睡眠中唤醒，正在恢复模拟器与面板连接…"); _backend.Msfs.ForceReconnect(); _modules.ForceRescan(); });
        };
        _modules.ModuleReady += info => Ui(() => OnModuleReady(info));                     // 设备在线后再标记为「已检测到」
        _modules.ModuleLost += info => Ui(() => OnModuleLost(info));
        // The engine receives the raw button event directly, before the Ui call. The encoder
        // handler below does the same, with the last argument set to true instead of false.
        _modules.ButtonEvent += (g, mc, did, ev) => { _engine.OnButton(g, mc, did, ev); Ui(() => OnInput(g, mc, did, ev, false)); };
        _modules.EncoderEvent += (g, mc, did, ev) => { _engine.OnEncoder(g, mc, did, ev); Ui(() => OnInput(g, mc, did, ev, true)); };
        _engine.RoleAssigned += (g, role) => Ui(() => OnRoleAssigned(g, role));
        _tracker.ProgressChanged += (g, done, total) => Ui(() => OnCheckProgress(g, done, total));

        // —— 顶栏左菜单导航 ——
        BtnMenuHome.Click   += (_, _) => ShowPage("home");
        // The chart initialisation task is started and discarded without being awaited.
        BtnMenuCharts.Click += (_, _) => { ShowPage("charts"); _ = InitChartsAsync(); };
        BtnSrcLib.Click     += (_, _) => { CloseUploadPanel(); _chartSource = "lib"; UpdateChartSourceButtons(); };
        BtnSrcOnline.Click  += (_, _) => { CloseUploadPanel(); ShowWeb(WebDefs[0], null); };   // 在线航图 → 直接用第一张卡的图
        // The handlers act on the current page only once CoreWebView2 exists and history allows the
        // move, so clicks before the page has initialised are ignored.
        BtnWebBack.Click    += WebBack_Click;
        BtnWebFwd.Click     += WebForward_Click;
        BtnWebHome.Click    += WebHome_Click;
        RefreshWebNavTexts();
        BtnChartSearch.Click  += (_, _) => DoChartSearch();
        TxtChartQuery.KeyDown += (_, e) => { if (e.Key == Key.Enter) DoChartSearch(); };
        BtnChartUploadToggle.Click += (_, _) => OpenUploadPanel();
        BtnUpPick.Click       += (_, _) => PickUploadFile();
        BtnUpSubmit.Click     += async (_, _) => await SubmitUploadAsync();
        // The URL is opened through the shell only when one is set, so its registered handler
        // opens it.
        BtnChartOpenExt.Click   += (_, _) => { if (_chartCurrentUrl.Length > 0) Process.Start(new ProcessStartInfo(_chartCurrentUrl) { UseShellExecute = true }); };
        BtnMenuLive.Click     += (_, _) => ShowWeb(WebDefs[2], null);                          // 飞行跟踪
        BtnMenuSettings.Click += (_, _) => ShowPage("settings");
        BtnFly.Click          += (_, _) => LaunchSim();
        // Nothing happens unless a group is selected. The tracker resets that group, and the
        // stored check state is updated for the engine's unit id of the group.
        BtnResetCheck.Click   += (_, _) => { if (_selectedGroup is not null) { _tracker.Reset(_selectedGroup); AppSettings.SetCheckDone(_engine.UnitId(_selectedGroup)); } };
        if (TxtFbMessage.Text.Trim().Length == 0 || FbIsDefault(TxtFbMessage.Text.Trim())) ResetFbDefault();

        // —— 待机显示屏城市定位 ——
        TxtCity.Text = DisplayCityName(AppSettings.GetStandbyCityName());
        BtnLocateCity.Click += (_, _) => LocateCity();
        TxtCity.KeyDown     += (_, e) => { if (e.Key == Key.Enter) LocateCity(); };
        BtnStandbyToggle.Click += (_, _) => ToggleStandby();     // 设置页「进入待机显示」按钮 → 一键进入/撤回
        BtnStandbyQuick.Click  += (_, _) => ToggleStandby();
        // 未选中的菜单类按钮：悬停时文字提亮，仅用中性白/灰切换。
        foreach (var b in new[] { BtnLangZh, BtnLangEn, BtnLangJa, BtnLangRu, BtnSrcLib, BtnSrcOnline, BtnChartUploadToggle,
                                  BtnModeRadar, BtnModeClock, BtnModeOff })
        {
            // A Tag of false marks an unselected button. Buttons whose Tag is not a bool keep
            // their colour on hover.
            b.MouseEnter += (_, _) => { if (b.Tag is bool on && !on) b.Foreground = Res("TextBrush"); };
            b.MouseLeave += (_, _) => { if (b.Tag is bool on && !on) b.Foreground = Res("MutedBrush"); };
        }
        ShowPage("home");
        CheckWasmModule();                                       // 启动即探一次 WASM 附属模块
        BtnLangZh.Click += (_, _) => SetLanguage("zh");
        BtnLangEn.Click += (_, _) => SetLanguage("en");
        BtnLangJa.Click += (_, _) => SetLanguage("ja");
        BtnLangRu.Click += (_, _) => SetLanguage("ru");
        UpdateLangButtons();
        // —— 设置 ▸ 常规 ——
        // 操控背光默认亮度滑块
        SldBacklight.Value = _defaultBrightness;
        TxtBacklightVal.Text = _defaultBrightness.ToString();
        SldBacklight.ValueChanged += (_, _) =>
        {
            int v = (int)SldBacklight.Value;
            _defaultBrightness = v;
            TxtBacklightVal.Text = v.ToString();
            AppSettings.SetBacklightDefault(v);
            // Each move is saved and sent as output "B1" to every online group at once, with no
            // delay, unlike the screen brightness below.
            foreach (string g in OnlineGroups()) _modules.SetOutput(g, "B1", v);
        };
        // 显示屏亮度：立刻应用，停手 500 ms 后保存
        {
            int saved = AppSettings.GetScreenBrightness();
            // With nothing saved (a negative value), the slider and its label show 100. The value
            // is assigned before the handler is attached, so startup does not apply or save it.
            SldScreenBright.Value = saved >= 0 ? saved : 100;
            TxtScreenBrightVal.Text = (saved >= 0 ? saved : 100) + "%";
            // A debounce timer: each slider change restarts it. Dragging from 30 to 80 applies
            // every intermediate value at once, but saves only 80, 500 ms after the last move.
            var saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            saveTimer.Tick += (_, _) => { saveTimer.Stop(); AppSettings.SetScreenBrightness((int)SldScreenBright.Value); };
            SldScreenBright.ValueChanged += (_, _) =>
            {
                TxtScreenBrightVal.Text = ((int)SldScreenBright.Value) + "%";
                ApplyScreenBrightness((int)SldScreenBright.Value);
                saveTimer.Stop(); saveTimer.Start();
            };
        }
        // Each check box gets its stored state before its Checked/Unchecked handlers are attached,
        // so the initial assignment does not write the setting back.
        ChkAutostart.IsChecked = AppSettings.GetAutostart();
        ChkAutostart.Checked += (_, _) => AppSettings.SetAutostart(true);
        ChkAutostart.Unchecked += (_, _) => AppSettings.SetAutostart(false);
        BtnWebsite.Click += (_, _) => OpenWebsite();
        TxtVersionInfo.Text = Loc.L("当前版本 " + AppVersion, "Version " + AppVersion);
        ChkAutoUpdate.IsChecked = AppSettings.GetAutoUpdate();
        ChkAutoUpdate.Checked += (_, _) => AppSettings.SetAutoUpdate(true);
        ChkAutoUpdate.Unchecked += (_, _) => AppSettings.SetAutoUpdate(false);
        ChkKeepAlive.IsChecked = AppSettings.GetKeepAlive();
        ChkKeepAlive.Checked += (_, _) => AppSettings.SetKeepAlive(true);
        ChkKeepAlive.Unchecked += (_, _) => AppSettings.SetKeepAlive(false);
        // 防休眠心跳：每 10 分钟向所有在线模块发一次保活（休眠、退出中或已关闭该选项时跳过）。
        var keepAliveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        keepAliveTimer.Tick += (_, _) =>
        {
            // The setting is read on every tick, so unticking Keep Alive stops the heartbeat
            // without restarting the timer.
            if (_sleeping || _exitRequested || !AppSettings.GetKeepAlive()) return;
            // Exceptions from the send are swallowed, so one failed heartbeat does not escape the
            // Tick handler.
            try { _modules.SendKeepAliveAll(); } catch { }
        };
        keepAliveTimer.Start();
        BtnCheckUpdate.Click += async (_, _) => await CheckUpdateAsync(manual: true);
        ChkAutoPopout.IsChecked = AppSettings.GetAutoPopout();
        ChkAutoPopout.Checked += (_, _) => AppSettings.SetAutoPopout(true);
        ChkAutoPopout.Unchecked += (_, _) => AppSettings.SetAutoPopout(false);
        BtnReport.Click += (_, _) => ExportReport();
        BtnDiag.Click   += (_, _) => ExportDiag();
        ResetFbDefault();
        BtnFbSubmit.Click += async (_, _) =>
        {
            string text = TxtFbMessage.Text.Trim();
            // Empty text and text still equal to the default are both refused before anything is
            // sent.
            if (text.Length == 0 || FbIsDefault(text)) { SetLive(TxtFbStatus, "先写反馈内容再提交。", "Please write your feedback first."); return; }
            BtnFbSubmit.IsEnabled = false; SetLive(TxtFbStatus, "正在提交…", "Sending…");
            string tag = Loc.L("\n——来自 TorveRia " + AppVersion, "\n— Sent from TorveRia " + AppVersion);
            // The message goes through FbStripUntouched, and the localised version tag is appended
            // before sending.
            var (ok, info) = await UpdateService.SendFeedbackAsync(TxtFbName.Text.Trim(), TxtFbContact.Text.Trim(), FbStripUntouched(text) + tag);
            if (ok) SetLive(TxtFbStatus, "已收到，谢谢您的反馈！", "Received — thank you for your feedback!");
            else { _liveTexts.Remove(TxtFbStatus); TxtFbStatus.Text = info; }
            // The form returns to its default text only after a successful send, so failed text
            // stays for another attempt.
            if (ok) ResetFbDefault();
            BtnFbSubmit.IsEnabled = true;
        };

        // 待机显示：模式按钮
        BtnModeRadar.Click += (_, _) => SetStandbyModeUi("radar");
        BtnModeClock.Click += (_, _) => SetStandbyModeUi("clock");
        BtnModeOff.Click   += (_, _) => SetStandbyModeUi("off");
        UpdateStandbyModeButtons();

        // 自检完成颜色：注入调色盘 + 应用一次
        BuildCheckColorSwatches(); ApplyCheckColor();

        // 显示器角色下拉
        CmbPfdDisplay.SelectionChanged += (_, _) => OnDisplayChoiceChanged("PFD", CmbPfdDisplay);
        CmbMfdDisplay.SelectionChanged += (_, _) => OnDisplayChoiceChanged("MFD", CmbMfdDisplay);
        CmbPfdDisplay.DropDownOpened += (_, _) => RefreshDisplayCombos();
        CmbMfdDisplay.DropDownOpened += (_, _) => RefreshDisplayCombos();
        // Saved display choices are filled in at startup, so later code can use them before the
        // settings page is ever opened.
        RefreshDisplayCombos();   // 启动即填入已保存的显示器：自动对位与待机不必先打开设置页
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is a static source, so the handler is detached when the window closes to
        // stop it from keeping a reference to this window.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

        // 浮窗按钮 & 对齐
        BtnFramePfd.Click += (_, _) => ToggleFrame("PFD");
        BtnFrameMfd.Click += (_, _) => ToggleFrame("MFD");
        BtnAutoAlign.Click += (_, _) => DoAutoAlign();
        BtnRecallPopouts.Click += (_, _) => DoRecallPopouts();

        // 系统托盘
        _tray = new TrayIcon(() => { Show(); WindowState = WindowState.Normal; Activate(); }, () => { _exitRequested = true; Close(); });
        // Module detection starts only after the window has loaded.
        Loaded += (_, _) => _modules.Start();   // 窗口加载后再启动模块探测
        // The automatic update check waits four seconds after load and runs only if auto-update is
        // enabled at that moment.
        Loaded += async (_, _) => { await System.Threading.Tasks.Task.Delay(4000); if (AppSettings.GetAutoUpdate()) await CheckUpdateAsync(manual: false); };

        // 关闭 → 收到托盘（不退出）；真退出时收掉浮窗/待机窗口
        Closing += (_, e) =>
        {
            // Without the exit flag, closing is cancelled and the window is hidden to the tray.
            if (!_exitRequested)
            {
                e.Cancel = true; Hide(); _tray.NotifyHiddenOnce(); return;
            }
            // The loops iterate ToList copies, so they do not enumerate the dictionaries directly
            // while the windows close.
            foreach (PopoutFrame f in _frames.Values.ToList()) f.Close();
            foreach (var w in _standbyWins.Values.ToList()) w.Close();
            // WebView2 disposal is wrapped in try/catch so a failure there does not stop the
            // shutdown steps that follow.
            try { foreach (var wv in _webs.Values) wv.Dispose(); } catch { }                   // 中止并释放 WebView2 持有的 msedgewebview2.exe
            // Output "B1" is set to 0 on every module while the module manager still exists; it is
            // disposed two lines later, and the backend after it.
            try { _modules.SetOutputAll("B1", 0); } catch { }
            _tray.Dispose();
            _modules.Dispose();
            _backend.Dispose();
        };

        // The startup entry is added only after all wiring above has finished.
        AddFeed("TorveRia " + AppVersion + " 已启动");
    }
}
