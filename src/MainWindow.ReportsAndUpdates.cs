/*
 * Builds a text self-check report for the selected unit and a zip diagnostics bundle, saves each
 * through a file dialog and announces the result in the activity feed. Also checks for updates,
 * downloads them and launches the updater, with a busy flag blocking overlapping runs. SetLive
 * records bilingual texts so SetLanguage can reapply them after a language switch. AddFeed keeps a
 * bounded timestamped log, which the diagnostics bundle exports, plus a short on-screen list where
 * repeated keyed messages merge. Screen brightness goes to the windows at once and, when the
 * simulator is connected, ramps toward the target on a 20 ms timer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using TorveRia.Services;

namespace TorveRia;

public partial class MainWindow
{
    // ==================== 自检 ====================
    private void ExportReport()
    {
        // With no selected unit there is nothing to report, so it stops here, before any dialog
        // opens.
        if (_selectedGroup == null)
        {
            AddFeed(Loc.L("自检报告：先接入一台整机再导出", "Self-check report: connect a unit first"), true);
            return;
        }
        var g = _selectedGroup;   // 自检报告按选中的那台整机导出
        var role = RoleOfGroup(g);
        // The input items for the unit's role drive both the pass count and the per-item listing
        // below.
        var items = _engine.GetInputItems(role);
        var mods = _modules.Modules.Where(m => m.GroupKey == g).OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Loc.L("TELRAVEL XG1000 出厂自检报告", "TELRAVEL XG1000 Factory Self-Check Report"));
        sb.AppendLine("========================");
        sb.AppendLine(Loc.L($"报告时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}", $"Report time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
        sb.AppendLine(Loc.L("程序版本：TorveRia " + AppVersion, "App version: TorveRia " + AppVersion));
        sb.AppendLine(Loc.L("整机角色：" + role, "Unit role: " + role));
        sb.AppendLine(Loc.L("整机标识：" + _engine.UnitId(g), "Unit ID: " + _engine.UnitId(g)));
        sb.AppendLine();
        sb.AppendLine(Loc.L("模块清单：", "Modules:"));
        foreach (var m in mods)
            sb.AppendLine(Loc.L($"  {m.Name}  序列号 {m.Serial}  固件 {m.Version}  端口 {m.PortName}",
                                $"  {m.Name}  SN {m.Serial}  FW {m.Version}  Port {m.PortName}"));
        sb.AppendLine();
        // An encoder counts twice, once for each direction, and any other item counts once. For
        // example, 3 buttons and 2 encoders give a total of 7.
        int total = items.Sum(it => it.type == "encoder" ? 2 : 1);
        // Encoders score one point per direction marked done, and other items score one point if
        // IsDone. An encoder with only its left turn done adds 1 of its 2.
        int passed = items.Sum(it => it.type == "encoder"
            ? (_tracker.IsDirDone(g, it.module, it.hw, "L") ? 1 : 0) + (_tracker.IsDirDone(g, it.module, it.hw, "R") ? 1 : 0)
            : (_tracker.IsDone(g, it.module, it.hw) ? 1 : 0));
        // The all-passed text needs total > 0, so a role with no items reads as incomplete with 0
        // remaining.
        sb.AppendLine(Loc.L($"自检结果：{passed} / {total}  {(passed == total && total > 0 ? "全部通过 ✓" : "未通过（还差 " + (total - passed) + " 项）")}",
                            $"Result: {passed} / {total}  {(passed == total && total > 0 ? "ALL PASSED ✓" : "INCOMPLETE (" + (total - passed) + " remaining)")}"));
        sb.AppendLine();
        sb.AppendLine(Loc.L("逐项明细：", "Item details:"));
        foreach (var grp in items.GroupBy(it => it.module))
        {
            sb.AppendLine($"  [{grp.Key}]");
            foreach (var it in grp)
            {
                string typeName = it.type == "encoder" ? Loc.L("编码器", "Encoder") : (it.type == "button" ? Loc.L("按键", "Button") : it.type);
                string dirs = it.type == "encoder"
                    ? " " + Loc.L("左", "L") + (_tracker.IsDirDone(g, it.module, it.hw, "L") ? "✓" : "✗") + " " + Loc.L("右", "R") + (_tracker.IsDirDone(g, it.module, it.hw, "R") ? "✓" : "✗")
                    : "";
                // The leading mark comes from IsDone for every item type, and an encoder's own L/R
                // marks come from IsDirDone.
                sb.AppendLine($"    {(_tracker.IsDone(g, it.module, it.hw) ? "✓" : "✗")} {it.hw}（{typeName}{dirs}）");
            }
        }
        sb.AppendLine();
        sb.AppendLine("TELRAVEL · telravel.example");
        // The report text is built completely before the dialog opens, so cancelling the dialog
        // discards it without writing anything.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.L("文本文件 (*.txt)|*.txt", "Text files (*.txt)|*.txt"),
            FileName = Loc.L($"XG1000自检报告_{role}_{DateTime.Now:yyyyMMdd-HHmm}.txt", $"XG1000-selfcheck_{role}_{DateTime.Now:yyyyMMdd-HHmm}.txt")
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte-order mark ahead of the text. Only this write and
            // the feed message are inside the try.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            AddFeed(Loc.L($"自检报告已导出：{Path.GetFileName(dlg.FileName)}（{passed}/{total}）",
                          $"Self-check report exported: {Path.GetFileName(dlg.FileName)} ({passed}/{total})"), true);
        }
        catch (Exception ex) { AddFeed(Loc.L("自检报告导出失败：" + ex.Message, "Report export failed: " + ex.Message), false); }
    }

    // ==================== 诊断 ====================
    private void ExportDiag()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.L("ZIP 压缩包 (*.zip)|*.zip", "ZIP archives (*.zip)|*.zip"),
            FileName = Loc.L($"XPCG诊断包_{DateTime.Now:yyyyMMdd-HHmm}.zip", $"TELRAVEL-diagnostics_{DateTime.Now:yyyyMMdd-HHmm}.zip")
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // FileMode.Create overwrites an existing file. Both usings end with the try block, and
            // disposing the archive writes out the zip directory.
            using var fs = new FileStream(dlg.FileName, FileMode.Create);
            using var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create);
            // Each call creates one entry and disposes its writer before returning. In Create mode
            // an archive allows only one open entry stream at a time, so this matters.
            void Add(string name, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new System.Text.UTF8Encoding(true));
                w.Write(text);
            }

            // 1) 系统与程序信息
            var s = new System.Text.StringBuilder();
            s.AppendLine(Loc.L($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}", $"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
            s.AppendLine(Loc.L("程序版本：TorveRia " + AppVersion, "App version: TorveRia " + AppVersion));
            s.AppendLine(Loc.L($"系统：{Environment.OSVersion}（{(Environment.Is64BitOperatingSystem ? "64 位" : "32 位")}）",
                              $"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})"));
            s.AppendLine(Loc.L("电脑：" + Environment.MachineName + " / 用户 " + Environment.UserName, "PC: " + Environment.MachineName + " / User " + Environment.UserName));
            s.AppendLine(Loc.L("模拟器：" + (_simOk ? FriendlySim(_backend.SimName) + "（已连接）" : "未连接"),
                              "Simulator: " + (_simOk ? FriendlySim(_backend.SimName) + " (connected)" : "not connected")));
            s.AppendLine(Loc.L("显示器：", "Displays:"));
            foreach (var d in PopoutHelper.GetDisplays())
                s.AppendLine($"  {d.Label}  [{d.Bounds.X},{d.Bounds.Y} {d.Bounds.Width}×{d.Bounds.Height}]");
            s.AppendLine("TELRAVEL · telravel.example");
            Add(Loc.L("系统与程序.txt", "system-and-app.txt"), s.ToString());

            // 2) 模块清单
            var m = new System.Text.StringBuilder();
            // An empty module list still produces the file, with a single note line in it.
            if (_modules.Modules.Count == 0) m.AppendLine(Loc.L("（导出时无模块在线）", "(no modules online at export time)"));
            // Modules are sorted ordinally by group, then by name, so modules of the same unit sit
            // together.
            foreach (var mod in _modules.Modules.OrderBy(x => x.GroupKey, StringComparer.Ordinal).ThenBy(x => x.Name, StringComparer.Ordinal))
                m.AppendLine(Loc.L(
                    $"{RoleOfGroup(mod.GroupKey)} · 组 {mod.GroupKey} · {mod.Name} · 序列号 {mod.Serial} · 固件 {mod.Version} · 端口 {mod.PortName}",
                    $"{RoleOfGroup(mod.GroupKey)} · Group {mod.GroupKey} · {mod.Name} · SN {mod.Serial} · FW {mod.Version} · Port {mod.PortName}"));
            Add(Loc.L("设备清单.txt", "devices.txt"), m.ToString());

            // 3) settings.json + 运行日志
            try { if (File.Exists(AppSettings.FilePath)) Add(Loc.L("设置.json", "settings.json"), File.ReadAllText(AppSettings.FilePath)); } catch { }
            // The in-memory feed log holds at most the last 600 lines kept by AddFeed.
            Add(Loc.L("运行日志.txt", "activity-log.txt"), string.Join(Environment.NewLine, _feedLog));

            // On success the status and the feed are both updated. A failure shows only in the
            // status text.
            SetLive(TxtDiagStatus, "已导出：" + dlg.FileName, "Exported: " + dlg.FileName);
            AddFeed(Loc.L("诊断包已导出：" + Path.GetFileName(dlg.FileName), "Diagnostics exported: " + Path.GetFileName(dlg.FileName)), true);
        }
        catch (Exception ex) { SetLive(TxtDiagStatus, "导出失败：" + ex.Message, "Export failed: " + ex.Message); }
    }

    // ==================== 自动更新 ====================
    private async System.Threading.Tasks.Task CheckUpdateAsync(bool manual)
    {
        // A second call while one is running returns at once and shows no status. The finally
        // block clears the flag on every exit path, including the early returns.
        if (_updateBusy) return;
        _updateBusy = true;
        try
        {
            // Only manual checks report progress and failures, so a failed automatic check stays
            // silent.
            if (manual) SetLive(TxtUpdateStatus, "正在检查…", "Checking…");
            UpdateService.UpdateInfo? info;
            try { info = await UpdateService.CheckAsync(AppVersion); }
            catch { if (manual) SetLive(TxtUpdateStatus, "检查失败（网络不通或服务器无响应）。", "Check failed (no network or server not responding)."); return; }
            // A null result means no newer version was found.
            if (info == null)
            {
                if (manual) SetLive(TxtUpdateStatus, "已是最新版（" + AppVersion + "）。", "You're on the latest version (" + AppVersion + ").");
                return;
            }
            bool elevateForUpdate = false;
            // An automatic check skips an app folder that is not writable. A manual check
            // continues and asks the updater to elevate.
            if (!UpdateService.AppDirWritable())
            {
                if (!manual) { SetLive(TxtUpdateStatus, "当前目录无写入权限，自动更新已跳过。", "The app folder is not writable; auto-update skipped."); return; }
                elevateForUpdate = true;   // 手动检查时才提权
            }
            SetLive(TxtUpdateStatus, "发现新版本 " + info.Version + "。", "New version " + info.Version + " available.");
            string adminNote = elevateForUpdate ? Loc.L(
                "\n程序装在需要管理员权限的目录里（" + UpdateService.AppDir + "），更新时还会弹出一次系统确认框，点「是」即可；若不想每次授权，可把程序文件夹移到普通位置（例如 D 盘、C:\\TorveRia 或桌面）。",
                "\nThe app is in a folder that requires administrator rights (" + UpdateService.AppDir + "); a system prompt will appear during the update — choose Yes. To avoid this each time, move the app folder to a normal location (e.g. D:\\, C:\\TorveRia, or the Desktop).") : "";
            // Declining the dialog ends the run with the "new version" status still shown.
            if (!ThemedDialog.Confirm(this, Loc.L("TorveRia 更新", "TorveRia Update"),
                    Loc.L($"发现新版本 {info.Version}（当前 {AppVersion}）。{(info.Notes.Length > 0 ? "\n" + info.Notes : "")}\n现在下载并更新吗？更新完成后程序会自动重启。",
                          $"New version {info.Version} is available (current {AppVersion}).{(info.Notes.Length > 0 ? "\n" + info.Notes : "")}\nDownload and update now? The app will restart after updating.") + adminNote,
                    elevateForUpdate ? Loc.L("授权并更新", "Approve & update") : Loc.L("立即更新", "Update now"), Loc.L("稍后再说", "Later"))) return;
            SetLive(TxtUpdateStatus, "正在下载 " + info.Version + "…", "Downloading " + info.Version + "…");
            string workDir;
            // Staging returns the working directory that the updater is launched with.
            try { workDir = await UpdateService.DownloadAndStageAsync(info); }
            catch (Exception ex) { SetLive(TxtUpdateStatus, "下载失败（" + ex.Message + "）。", "Download failed (" + ex.Message + ")."); return; }
            SetLive(TxtUpdateStatus, "正在重启更新…", "Restarting to update…");
            // A false result is reported as declined administrator approval.
            if (!UpdateService.LaunchUpdater(workDir, elevateForUpdate))
            {
                SetLive(TxtUpdateStatus, "更新已取消（未获得管理员授权）。", "Update cancelled (administrator approval was declined).");
                return;
            }
            // This is reached only after the updater has launched. The flag is set before Close().
            _exitRequested = true; Close();
        }
        finally { _updateBusy = false; }
    }

    // ==================== 通用 ====================
    private void SetMenuActive(Button btn, bool active)
    {
        btn.Background = active ? Res("PanelBrush2") : System.Windows.Media.Brushes.Transparent;
    }
    private void ApplyWebColorScheme(Microsoft.Web.WebView2.Wpf.WebView2 web)
    {
        // Any exception is swallowed, for example when CoreWebView2 is still null because the
        // control has not finished initializing.
        try { web.CoreWebView2.Profile.PreferredColorScheme = _light ? Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Light : Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Dark; } catch { }
    }

    // ---------- 中英：把活文案 TextBlock 登记下来，切换时刷新 ----------
    private void SetLive(TextBlock tb, string zh, string en)
    {
        // The dictionary is keyed by TextBlock, so a later call for the same block replaces its
        // stored pair, and SetLanguage reapplies the newest one.
        _liveTexts[tb] = (zh, en);
        tb.Text = Loc.L(zh, en);
    }
    private void SetLanguage(string lang)
    {
        // The choice is saved first, then Loc switches, and only after that are the texts below
        // rebuilt through Loc.L.
        AppSettings.SetLang(lang);
        Loc.Apply(lang);
        UpdateLangButtons();
        TxtVersionInfo.Text = Loc.L("当前版本 " + AppVersion, "Version " + AppVersion);
        RefreshSlots();
        RefreshCheckRows();
        UpdateStandbyModeButtons();
        BtnStandbyToggle.Content = _standbyWins.Count > 0 ? Loc.L("关闭待机", "Stop Standby") : Loc.L("开启待机", "Start Standby");
        TxtStandbyQuick.Text = BtnStandbyToggle.Content?.ToString() ?? "";
        TxtCity.Text = DisplayCityName(AppSettings.GetStandbyCityName());
        RefreshDisplayCombos();
        RefreshWebNavTexts();
        // Status lines set through SetLive are refreshed here from their stored Chinese and
        // English pair.
        foreach (var kv in _liveTexts) kv.Key.Text = Loc.L(kv.Value.zh, kv.Value.en);
        RefreshSimPill();
        // Each frame button's label follows whether a frame is currently open for that key.
        foreach (var k in new[] { "PFD", "MFD" })
            FrameButton(k).Content = _frames.ContainsKey(k) ? Loc.L("关闭对位框", "Close Frame") : Loc.L("显示对位框", "Show Frame");
    }
    private void UpdateLangButtons()
    {
        MarkSeg(BtnLangZh, Loc.Lang == "zh");
        MarkSeg(BtnLangEn, Loc.Lang == "en");
        MarkSeg(BtnLangJa, Loc.Lang == "ja");
        MarkSeg(BtnLangRu, Loc.Lang == "ru");
    }

    // ---------- 活动监控 ----------
    private void OnLog(string msg)
    {
        // Messages starting with these prefixes are dropped from both the on-screen list and the
        // log.
        if (msg.StartsWith("输入 ") || msg.StartsWith("→")) return;   // 太细碎，不入监控也不入日志
        AddFeed(msg, true);
    }
    private void AddFeed(string text, bool muted = false, string? coalesceKey = null)
    {
        var now = DateTime.Now;
        // Every call adds a line to the log, merged ones included. Past 600 lines the oldest are
        // removed in a single RemoveRange.
        _feedLog.Add($"{now:yyyy-MM-dd HH:mm:ss}  {text}");
        if (_feedLog.Count > 600) _feedLog.RemoveRange(0, _feedLog.Count - 600);
        // A merge needs the same non-null key, an existing last block and less than 1.5 s since
        // the previous entry. Each merge resets that time, so a steady burst keeps merging. For
        // example, three keyed "X" messages 1 s apart show as "HH:mm:ss  X ×3".
        if (coalesceKey != null && coalesceKey == _lastFeedKey && _lastFeedBlock != null && (now - _lastFeedTime).TotalSeconds < 1.5)
        {
            _lastFeedCount++;
            _lastFeedTime = now;
            _lastFeedBlock.Text = $"{now:HH:mm:ss}  {_lastFeedBase} ×{_lastFeedCount}";
            return;
        }
        // Tag holds the muted flag on the block itself.
        var tb = new TextBlock
        {
            Text = $"{now:HH:mm:ss}  {text}",
            FontSize = 11.5,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Foreground = muted ? Res("MutedBrush") : Res("TextBrush"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 3),
            Tag = muted
        };
        // The newest entry goes on top, and the list is cut back to 14 by removing from the
        // bottom.
        MonitorList.Children.Insert(0, tb);
        while (MonitorList.Children.Count > 14) MonitorList.Children.RemoveAt(MonitorList.Children.Count - 1);
        // A new block replaces the merge state, so an entry without a key ends any running merge
        // chain.
        _lastFeedBlock = tb;
        _lastFeedKey = coalesceKey;
        _lastFeedBase = text;
        _lastFeedCount = 1;
        _lastFeedTime = now;
    }

    private string RoleOfGroup(string group)
    {
        // A role recorded in _groupRole takes precedence, and the engine's RoleOf is used only for
        // groups without one.
        return _groupRole.TryGetValue(group, out var role) ? role : _engine.RoleOf(group);
    }

    // ---------- 显示亮度 ----------
    // 模块屏亮度：直接改 PFD/MFD 窗口（不需模拟器连接）
    // 仿真机屏亮度：写 AS1000_PFD/MFD_Brightness 变量（需连接）
    private void ApplyScreenBrightness(int pct, bool save = false)
    {
        // The percentage is saved only when asked, and the screens below are updated either way.
        if (save) AppSettings.SetScreenBrightness(pct);
        // The log hook is installed once. It queues AddFeed on the window's dispatcher through
        // BeginInvoke.
        if (DisplayBrightness.Log == null) DisplayBrightness.Log = s => Dispatcher.BeginInvoke(new Action(() => AddFeed(s, true)));
        DisplayBrightness.SetAll(pct);
        // The target is recorded even without the simulator, so a ramp already running will head
        // to the newest value.
        _scrTarget = pct;
        if (!_simOk) return;
        // A negative _scrApplied means nothing has been written yet. In that case, or when the
        // value is unchanged, the variables are written directly with no ramp.
        if (_scrApplied < 0 || _scrApplied == pct) { WriteScrVars(pct); _scrApplied = pct; return; }
        // 渐变：从当前逐步过渡到目标，避免台阶感
        if (_scrRamp == null)
        {
            _scrRamp = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            _scrRamp.Tick += (_, _) =>
            {
                int diff = _scrTarget - _scrApplied;
                if (diff == 0) { _scrRamp!.Stop(); return; }
                // The step is a sixth of the remaining gap, at least 2. From 20 to 80: the gap of
                // 60 gives a step of 10 to reach 30, then 50 gives 8 to reach 38, and so on. A gap
                // no larger than the step lands exactly on the target.
                int step = Math.Max(2, Math.Abs(diff) / 6);
                _scrApplied += Math.Abs(diff) <= step ? diff : Math.Sign(diff) * step;
                WriteScrVars(_scrApplied);
                if (_scrApplied == _scrTarget) _scrRamp!.Stop();
            };
        }
        // One timer is created and reused. A new target during a ramp only changes _scrTarget, and
        // the running timer follows it.
        if (!_scrRamp.IsEnabled) _scrRamp.Start();
    }
    private void WriteScrVars(int pct)
    {
        // 75 becomes "0.75". The invariant culture keeps the dot as the decimal mark whatever the
        // system locale is.
        var v = (pct / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        _backend.SendRpn(v + " (>L:AS1000_PFD_Brightness)");
        _backend.SendRpn(v + " (>L:AS1000_MFD_Brightness)");
    }
    // 在线组 / 按角色取组
    private List<string> OnlineGroups() => _modules.Modules.Select(m => m.GroupKey).Distinct().ToList();
    /// <summary>
    /// Returns the first online group whose role matches, in module-list order, or null when none
    /// does.
    /// </summary>
    private string? GroupOfRole(string role) => OnlineGroups().FirstOrDefault(g => RoleOfGroup(g) == role);
}
