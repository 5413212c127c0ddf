/*
 * Drives the main window's unit workflow, check progress and placement of popped-out instrument
 * windows. Module callbacks register units with _engine, open or reuse a check session in
 * _tracker, and restore saved progress from AppSettings keyed by the unit id. Verified inputs flow
 * through OnInput to the tracker, and its progress callback writes the archive back and refreshes
 * the slot rows, check rows and remaining-items strip for _selectedGroup. The rest fills the PFD
 * and MFD display combo boxes, opens alignment frames on the chosen displays, and moves popout
 * windows onto them, on demand or from a two-second timer, tracking window handles in shared sets
 * so recalled windows are left alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorveRia.Services;

namespace TorveRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clicking an occupied slot selects its unit; clicking an empty slot assigns that role
        /// only when exactly one group is online, so with zero or several online units the click
        /// does nothing.
        /// </summary>
        private void OnSlotClicked(string role)
        {
            string group = GroupOfRole(role);
            if (group != null) { SelectUnit(group); return; }
            // 空槽：自动配对的兜底
            var online = OnlineGroups();
            if (online.Count == 1) { _engine.SetRole(online[0], role); SelectUnit(online[0]); }
        }

        /// <summary>
        /// Exchanges roles only when both PFD and MFD are occupied; with either slot empty it
        /// returns without touching the engine or the feed.
        /// </summary>
        private void SwapRoles()
        {
            string pfd = GroupOfRole("PFD"), mfd = GroupOfRole("MFD");
            if (pfd == null || mfd == null) return;
            _engine.SetRole(pfd, "MFD");
            _engine.SetRole(mfd, "PFD");
            AddFeed(Loc.L("已交换两台设备的 PFD / MFD 配置（验证进度跟着设备走，不清零）", "Swapped the two units' PFD / MFD roles (check progress follows each unit)"), true);
            RefreshSlots();
        }

        /// <summary>
        /// For each slot row, derives occupancy, how many modules share the group key, whether it
        /// is the selected unit, and a firmware label; the swap button is shown only while both PFD
        /// and MFD are filled.
        /// </summary>
        private void RefreshSlots()
        {
            foreach (var (role, row) in _slots)
            {
                string group = GroupOfRole(role);
                int keys = group == null ? 0 : _modules.Modules.Count(m => m.GroupKey == group);
                // 槽位显示固件版本——PFD/MFD 双机同时在线时一眼看出哪个是新版
                string fw = "";
                if (group != null)
                {
                    // Versions are deduplicated after dropping empty ones: one distinct value
                    // gives "FW x", two or more give the multiple-versions label, and none leaves
                    // the label blank.
                    var vers = _modules.Modules.Where(m => m.GroupKey == group)
                                               .Select(m => m.Version).Where(v => !string.IsNullOrEmpty(v))
                                               .Distinct().ToList();
                    fw = vers.Count == 1 ? Loc.L("固件 " + vers[0], "FW " + vers[0])
                       : vers.Count > 1 ? Loc.L("固件多版本", "Multiple FW versions") : "";
                }
                row.SetState(group != null, keys, group != null && group == _selectedGroup, fw);
            }
            _btnSwap.Visibility = (GroupOfRole("PFD") != null && GroupOfRole("MFD") != null)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// _selectedGroup is set first so the later slot refresh highlights this unit, and the
        /// session is ensured before the panel and the strip read its progress.
        /// </summary>
        private void SelectUnit(string groupKey)
        {
            _selectedGroup = groupKey;
            EnsureCheckSession(groupKey);
            _panel.SetRole(_engine.RoleOf(groupKey));
            RefreshCheckPanelStates();
            RefreshSlots();
            UpdateRemainingStrip();
        }

        private void UpdateRemainingStrip()
        {
            // A group with no tracked items is treated like no selection and shows the connect
            // hint.
            if (_selectedGroup == null || _tracker.Progress(_selectedGroup).total == 0)
            {
                TxtRemaining.Foreground = Res("MutedBrush");
                TxtRemaining.Text = Loc.L("接入设备后，操作即自动验证。",
                                          "Connect a unit — operating its controls verifies them automatically.");
                return;
            }
            string role = RoleOfGroup(_selectedGroup);
            var (done, total) = _tracker.Progress(_selectedGroup);
            if (done >= total)
            {
                TxtRemaining.Foreground = Res("CheckBrush");
                TxtRemaining.Text = Loc.L($"{role} 已全部验证通过 ✓（{total} 项）",
                                          $"{role}: all {total} items verified ✓");
                return;
            }
            TxtRemaining.Foreground = Res("MutedBrush");
            // Lists at most eight remaining items, each as its device name plus Left when Dir is
            // "L" and Right for any other non-empty Dir; for example 10 remaining shows eight
            // names followed by an ellipsis.
            var rem = _tracker.Remaining(_selectedGroup);
            TxtRemaining.Text = Loc.L($"{role} 还未验证 {rem.Count} 项：", $"{role}: {rem.Count} items not yet verified: ")
                              + string.Join(Loc.L("、", ", "), rem.Take(8).Select(r => r.Device +
                                           (r.Dir.Length > 0 ? " " + (r.Dir == "L" ? Loc.L("左转", "Left") : Loc.L("右转", "Right")) : "")))
                              + (rem.Count > 8 ? " …" : "");
        }

        // ============ ModuleManager 回调（UI 线程） ============

        private void OnModuleReady(ModuleInfo info)
        {
            // The role is read from the engine after registering and cached in _groupRole for the
            // slot and check-row lookups.
            _engine.RegisterModule(info.GroupKey, info.Serial);
            _groupRole[info.GroupKey] = _engine.RoleOf(info.GroupKey);
            EnsureCheckSession(info.GroupKey);
            // EnsureCheckSession restores only when it creates a session, so this call also
            // re-applies the archive to a session kept from before the unit was unplugged.
            RestoreCheckDone(info.GroupKey);
            // The first unit to come online becomes the selected one; later units leave the
            // selection alone.
            if (_selectedGroup == null) SelectUnit(info.GroupKey);
            // B1 主要作调光旋钮；整机 BRT 全亮
            if (info.Name == "B1") _modules.SetOutput(info.GroupKey, "B1", _defaultBrightness);
            RefreshSlots(); RefreshCheckRows();
        }

        private void OnModuleLost(ModuleInfo info)
        {
            _engine.UnregisterModule(info.GroupKey, info.Serial);
            RefreshSlots(); RefreshCheckRows();
            // 物理拔出不改会话、不播报恢复——重新插回后 EnsureCheckSession 发现已有会话而保留进度。
        }

        private void OnRoleAssigned(string groupKey, string role)
        {
            _groupRole[groupKey] = role;
            // An existing session is rebuilt for the new role's input items with progress
            // preserved; a group without a session gets one later from EnsureCheckSession.
            if (_tracker.HasSession(groupKey))
                _tracker.BeginPreserving(groupKey, role, _engine.GetInputItems(role));
            // Only the selected unit's panel switches to the new role, while slots and check rows
            // are refreshed for every group.
            if (groupKey == _selectedGroup)
            {
                _panel.SetRole(role);
                RefreshCheckPanelStates();
            }
            RefreshSlots();
            RefreshCheckRows();
        }

        /// <summary>
        /// Indexed by the encoder event value 0–3; OnInput clamps the value into this range before
        /// lookup.
        /// </summary>
        private static readonly string[] EncoderStepNames = { "左转", "左快", "右转", "右快" };
        private static readonly string[] EncoderStepNamesEn = { "Left", "Left fast", "Right", "Right fast" };

        private void OnInput(string group, string module, string device, int ev, bool isEncoder)
        {
            // 编码器事件与按键按下计入验证，松开不计
            bool shouldVerify = isEncoder || ev == 0;
            // Only encoder steps and key presses (ev 0) reach the tracker; releases are neither
            // counted, flashed nor written to the feed.
            if (shouldVerify) _tracker.MarkInput(group, module, device, ev, isEncoder);

            // Panel flashing happens only for input from the selected unit, while tracking and the
            // feed cover every group.
            if (group == _selectedGroup)
            {
                var panel = _layout.FindByDevice(module, device);
                if (isEncoder)
                {
                    // The device entry is looked up on the panel found for this module and device;
                    // a null panel yields a null entry, and both are passed to FlashEncoder as
                    // they are.
                    var d = panel?.Devices.FirstOrDefault(x => x.Module == module && x.Device == device);
                    _panel.FlashEncoder(panel, d, ev);
                }
                else if (ev == 0)
                {
                    // 双态六向摇杆方向键
                    if (device is "RNG_UP" or "RNG_DN" or "RNG_L" or "RNG_R") _panel.FlashDirection(panel, device);
                    else _panel.FlashDevice(panel);
                }
            }
            // Out-of-range encoder values are clamped, so ev 5 is named as the last step, Right
            // fast; non-encoder events are named Pressed for 0 and Released otherwise.
            string evName = isEncoder ? (Loc.En ? EncoderStepNamesEn : EncoderStepNames)[Math.Clamp(ev, 0, 3)] : ev == 0 ? Loc.L("按下", "Pressed") : Loc.L("松开", "Released");
            // 只有计入验证的输入进流水
            if (shouldVerify) AddFeed($"{RoleOfGroup(group)} · {module} · {device} · {evName}", false, $"{group}/{module}/{device}/{evName}");
        }

        // ============ 验证应用 ============

        private void EnsureCheckSession(string groupKey)
        {
            // An existing session is left untouched, which is what keeps progress across an unplug
            // and replug; a new one is built from the items for the group's current role and then
            // filled from the archive.
            if (_tracker.HasSession(groupKey)) return;
            _tracker.Begin(groupKey, _engine.RoleOf(groupKey), _engine.GetInputItems(_engine.RoleOf(groupKey)));
            RestoreCheckDone(groupKey);
        }

        /// <summary>按设备组合读取验证存档；精确键没有时，取与当前组合互为子集、且项数最多的存档。</summary>
        private string[] LoadCheckDoneFor(string groupKey)
        {
            // The unit id's parts are joined by '+'. A non-empty exact entry wins outright;
            // otherwise any stored key whose parts all appear in this id, or that contains all of
            // this id's parts, is a candidate and the longest list wins, the earlier key on ties.
            // For id A+B, stored A and A+B+C qualify, C+D does not.
            string unit = _engine.UnitId(groupKey);
            string[] own = AppSettings.GetCheckDone(unit);
            if (own.Length > 0) return own;
            var mine = unit.Split('+');
            foreach (var sk in AppSettings.GetCheckDoneKeys())
            {
                var ks = sk.Split('+');
                if (!ks.All(x => mine.Contains(x)) && !mine.All(x => ks.Contains(x))) continue;
                var sv = AppSettings.GetCheckDone(sk);
                if (sv.Length > own.Length) own = sv;
            }
            return own;
        }

        private void RestoreCheckDone(string groupKey)
        {
            if (!_tracker.HasSession(groupKey)) return;
            string[] done = LoadCheckDoneFor(groupKey);
            if (done.Length > 0)
                _tracker.Restore(groupKey, done.Select(s =>
                {
                    // Entries are module:signature:device, or module:signature when the device is
                    // empty, matching what OnCheckProgress writes; a string without a colon is
                    // taken whole as the signature, and parts after the third are ignored.
                    var parts = s.Split(':');
                    return parts.Length >= 3 ? (module: parts[0], signature: parts[1], device: parts[2])
                         : parts.Length == 2 ? (module: parts[0], signature: parts[1], device: "") : (module: "", signature: s, device: "");
                }));
        }

        private void OnCheckProgress(string group, int done, int total)
        {
            // 落盘：只存真实验过的项；快照为空而已有存档时不写，免得把上次的真实进度冲成空
            var snap = _tracker.DoneSnapshot(group);
            if (snap.Count > 0 || AppSettings.GetCheckDone(_engine.UnitId(group)).Length == 0)
            {
                // Entries are written as module:signature, plus :device when the device is
                // non-empty, which RestoreCheckDone parses back.
                string unit = _engine.UnitId(group);
                AppSettings.SetCheckDone(unit, snap.Select(d => d.Item3.Length == 0 ? d.Item1 + ":" + d.Item2 : $"{d.Item1}:{d.Item2}:{d.Item3}"));
                // Subset archives are pruned only after a non-empty write, so an empty snapshot
                // never removes other keys' progress.
                if (snap.Count > 0) AppSettings.PruneCheckDoneSubsets(unit);
                // The archive is read back and compared by count; a mismatch only adds a warning
                // to the feed.
                if (snap.Count > 0 && AppSettings.GetCheckDone(unit).Length != snap.Count)
                {
                    int storedN = AppSettings.GetCheckDone(unit).Length;
                    AddFeed(Loc.L($"⚠ 验证存档回读不一致：应有 {snap.Count} 项，实际 {storedN} 项",
                                  $"⚠ Check archive mismatch: expected {snap.Count}, read back {storedN}"), false);
                }
            }
            RefreshCheckRows();
            if (group == _selectedGroup) { RefreshCheckPanelStates(); UpdateRemainingStrip(); }
            // _announced.Add succeeds only the first time for a group, so the all-verified message
            // is posted once per group even as progress callbacks keep arriving.
            if (_tracker.AllDone(group) && _announced.Add(group))
                AddFeed(Loc.L($"{RoleOfGroup(group)} 整机验证全部通过 ✓（{total} 项）", $"{RoleOfGroup(group)}: all {total} items verified ✓"), false);
        }

        private void RefreshCheckRows()
        {
            // Rows are keyed by role; an empty role resets its row, and an occupied one gets a
            // session created here if it has none.
            foreach (var kv in _checkRows)
            {
                string group = GroupOfRole(kv.Key);
                if (group == null) { kv.Value.SetState(0, 0, false); continue; }
                EnsureCheckSession(group);
                var (d, t) = _tracker.Progress(group);
                kv.Value.SetState(d, t, true);
            }
        }

        private void RefreshCheckPanelStates()
        {
            if (_selectedGroup == null) return;
            // Done devices are pushed to the panel only when the selected unit has tracked items.
            if (_tracker.Progress(_selectedGroup).total == 0) return;
            _panel.SetDoneDevices(_tracker.DoneSnapshot(_selectedGroup));
        }

        // ============ 仪表对位框 ============

        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // 显示器热插拔 / 分辨率变化的通知可能来自后台线程，先切回 UI 线程
            if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(RefreshDisplayCombos); return; }
            RefreshDisplayCombos();
        }

        /// <summary>热插拔 / 分辨率变化后重新枚举显示器并刷新下拉框。
        /// 保存的显示器还在→保留原选择；被拔掉的那块→退回"（不指定）"。</summary>
        private void RefreshDisplayCombos()
        {
            // The flag makes OnDisplayChoiceChanged ignore the selection changes caused by
            // clearing and refilling, which would otherwise overwrite the saved display and reopen
            // frames; finally resets it even if enumeration throws.
            _fillingCombos = true;
            try
            {
                var displays = PopoutHelper.GetDisplays();
                FillDisplayCombo(CmbPfdDisplay, "PFD", displays);
                FillDisplayCombo(CmbMfdDisplay, "MFD", displays);
            }
            finally { _fillingCombos = false; }
        }

        private void FillDisplayCombo(ComboBox combo, string role, List<PopoutHelper.DisplayInfo> displays)
        {
            string saved = AppSettings.GetPopoutDisplay(role);
            combo.Items.Clear();
            // Index 0 is always the not-specified choice with no display info, selected when no
            // enumerated display's device name equals the saved one.
            combo.Items.Add(new DisplayChoice { Label = Loc.L("（不指定）", "(Not specified)"), Info = null });
            object sel = null;
            foreach (var d in displays)
            {
                var c = new DisplayChoice { Label = d.Label, Info = d };
                combo.Items.Add(c);
                // If several displays share the saved name, the last match is the one selected.
                if (d.DeviceName == saved) sel = c;
            }
            combo.DisplayMemberPath = "Label";
            combo.SelectedItem = sel ?? combo.Items[0];
        }

        private void OnDisplayChoiceChanged(string role, ComboBox combo)
        {
            if (_fillingCombos) return;
            var c = combo.SelectedItem as DisplayChoice;
            // A choice without display info stores an empty device name for the role.
            AppSettings.SetPopoutDisplay(role, c?.Info?.DeviceName ?? "");
            // 对位框已打开时换显示器 → 关掉重开，框跟着挪（而不是让旧框留在旧屏上骗人）
            if (_frames.ContainsKey(role)) { ToggleFrame(role); ToggleFrame(role); }
        }

        private PopoutHelper.DisplayInfo ChosenDisplay(string role)
            => ((role == "PFD" ? CmbPfdDisplay : CmbMfdDisplay).SelectedItem as DisplayChoice)?.Info;

        private Button FrameButton(string role) => role == "PFD" ? BtnFramePfd : BtnFrameMfd;

        private void ToggleFrame(string role)
        {
            // An open frame is only closed here; its Closed handler below restores the button text
            // and forgets the frame.
            if (_frames.TryGetValue(role, out var existing)) { existing.Close(); return; }
            var info = ChosenDisplay(role);
            if (info == null)
            {
                SetLive(TxtPopoutStatus, "先给 " + role + " 选择一块显示器，再开对位框。",
                        "Choose a display for " + role + " first, then open the frame.");
                return;
            }
            // The frame is recorded in _frames before Show so a second toggle finds and closes it.
            var f = new PopoutFrame(info.Bounds, role);
            _frames[role] = f;
            FrameButton(role).Content = Loc.L("关闭对位框", "Close Frame");
            f.Closed += (_, _) => { _frames.Remove(role); FrameButton(role).Content = Loc.L("显示对位框", "Show Frame"); };
            f.Show();
        }

        // ---- 弹屏自动对位 ----

        private static bool IsXpPopout((nint h, string title, string proc) p)
            => p.proc.Equals("X-Plane", StringComparison.OrdinalIgnoreCase);

        /// <summary>把已弹出的仪表屏摆到已选的显示器上（按窗口标题认 PFD / MFD）。
        /// onlyNew=true 时跳过已对位过或已收回的窗口（定时扫描专用）。返回 (找到几块, 这次摆到位几块, 是否有可用的目标显示器)。</summary>
        private (int found, int placed, bool hasTarget) AlignPopoutsCore(bool onlyNew = false)
        {
            // X-Plane 的弹窗不在这里处理
            var popouts = PopoutHelper.FindPopoutWindows().Where(p => !IsXpPopout(p)).ToList();
            if (popouts.Count == 0)
            {
                // 窗口消失了——下次弹出按新窗口处理，旧 handle 记录清掉
                _alignedPopouts.Clear();
                _recalledPopouts.Clear();
                _zoomTargets.Clear();
                _clipBase.Clear();
                _diagLogged.Clear();
                return (0, 0, false);
            }
            // The aligned and recalled sets are trimmed to handles of windows still found, so they
            // only describe live popouts.
            var live = new HashSet<nint>(popouts.Select(p => p.h));
            _alignedPopouts.RemoveWhere(h => !live.Contains(h));
            _recalledPopouts.RemoveWhere(h => !live.Contains(h));
            // 顺手清掉已关闭弹屏的放大状态记录，免得字典越堆越多
            foreach (var h in _zoomTargets.Keys.Where(h => !live.Contains(h)).ToList())
            {
                _zoomTargets.Remove(h);
                _clipBase.Remove(h);
                _diagLogged.Remove(h);
            }

            // 只认用户明确选的显示器，不兜底
            var chosen = new Dictionary<string, PopoutHelper.DisplayInfo>();
            foreach (string r in new[] { "PFD", "MFD" })
            {
                var d = ChosenDisplay(r);
                if (d != null) chosen[r] = d;
            }
            // With no display chosen for either role nothing moves, but the found count is still
            // returned so callers can tell no windows from no target.
            if (chosen.Count == 0) return (popouts.Count, 0, false);

            // 第一轮：标题能认出角色的先各就各位
            var pairs = new List<((nint h, string title, string proc), PopoutHelper.DisplayInfo d)>();
            var usedRoles = new HashSet<string>();
            var unknowns = new List<(nint h, string title, string proc)>();
            foreach (var p in popouts)
            {
                bool xp = IsXpPopout(p);
                string role = p.title.Contains("PFD", StringComparison.OrdinalIgnoreCase) ? "PFD"
                            : p.title.Contains("MFD", StringComparison.OrdinalIgnoreCase) ? "MFD"
                            : xp && p.title.Contains("pilot-", StringComparison.OrdinalIgnoreCase) ? "PFD"
                            : xp && p.title.Contains("center-", StringComparison.OrdinalIgnoreCase) ? "MFD"
                            : null;
                // usedRoles.Add lets only the first window per role claim its display; a second
                // PFD-titled window, or one whose role has no chosen display, falls to the unknown
                // list.
                if (role != null && chosen.TryGetValue(role, out var d) && usedRoles.Add(role))
                    pairs.Add((p, d));
                else
                    unknowns.Add(p);
            }
            // 第二轮：认不出的按已选的显示器依次填剩下的
            var leftoverDisplays = chosen.Where(kv => !usedRoles.Contains(kv.Key)).Select(kv => kv.Value).ToList();
            // Unrecognised windows take the leftover displays, pairing in list order until either
            // list runs out; e.g. one PFD-titled and one untitled window with both displays chosen
            // puts the untitled one on the MFD display.
            for (int i = 0; i < Math.Min(unknowns.Count, leftoverDisplays.Count); i++)
                pairs.Add((unknowns[i], leftoverDisplays[i]));

            int done = 0;
            foreach (var (p, d) in pairs)
            {
                // In timer scans, windows already aligned or recalled are skipped, so they are not
                // moved again on every tick.
                if (onlyNew && (_alignedPopouts.Contains(p.h) || _recalledPopouts.Contains(p.h))) continue;
                // A successful move marks the window aligned, lifts any recall and drops its zoom
                // state; a failed move leaves it unmarked so the next scan tries again.
                if (PopoutHelper.MoveClientTo(p.h, d.Bounds)) { _alignedPopouts.Add(p.h); _recalledPopouts.Remove(p.h); _zoomTargets.Remove(p.h); _clipBase.Remove(p.h); done++; }
            }
            return (popouts.Count, done, true);
        }

        /// <summary>手动点按"对位弹屏窗口"：单次、全量。</summary>
        private void DoAutoAlign()
        {
            // A full pass, so windows already aligned or recalled are moved again.
            var (found, placed, hasTarget) = AlignPopoutsCore();
            if (found == 0)
            {
                SetLive(TxtPopoutStatus,
                    "没找到已弹出的屏幕窗口——MSFS 里按住右 Alt 点击 PFD / MFD 屏幕弹出；" +
                    "X-Plane 首次使用需在座舱里点击屏幕弹出、再点弹出窗右上角的分离图标变成独立窗口（只需分离一次，之后程序自动弹出并对位）。",
                    "No popped-out windows found — in MSFS, hold Right Alt and click the PFD / MFD screens; " +
                    "in X-Plane, click a screen to pop it out, then use the detach icon at its top-right to make it a separate window " +
                    "(first time only — after that the app pops it out and aligns it automatically).");
                return;
            }
            if (!hasTarget)
            {
                SetLive(TxtPopoutStatus,
                    "先给 PFD / MFD 选择对应的显示器。",
                    "Choose displays for PFD / MFD first.");
                return;
            }
            // picked：用户明确选的几块
            var picked = new List<string>();
            foreach (string r in new[] { "PFD", "MFD" })
                if (ChosenDisplay(r) != null) picked.Add(r);
            // Names at most as many chosen displays as windows were found; with one window and
            // both displays chosen, only PFD is listed.
            int listed = Math.Min(found, picked.Count);
            SetLive(TxtPopoutStatus,
                $"已把 {placed} 块弹屏对到 {string.Join("、", picked.Take(listed))} 显示器（共找到 {found} 块弹屏）。",
                $"Aligned {placed} popout(s) to {string.Join(", ", picked.Take(listed))} ({found} popout(s) found).");
            if (placed > 0)
                AddFeed(Loc.L($"弹屏对位完成：{placed} 块到位", $"Popout alignment done: {placed} placed"), true);
        }

        /// <summary>主动把弹屏收回主显示器。收回的窗口记入 _recalledPopouts 并移出 _alignedPopouts，
        /// 自动扫描不会再把它拽回副屏。</summary>
        private void DoRecallPopouts()
        {
            // Uses the same window filter as alignment and ignores which role each window has.
            var popouts = PopoutHelper.FindPopoutWindows().Where(p => !IsXpPopout(p)).ToList();
            if (popouts.Count == 0)
            {
                SetLive(TxtPopoutStatus, "当前没有已弹出的屏幕窗口，无需收回。", "No popped-out windows to recall.");
                return;
            }
            var displays = PopoutHelper.GetDisplays();
            // Falls back to the first display when none is flagged primary; only an empty display
            // list aborts.
            var primary = displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();
            if (primary == null)
            {
                SetLive(TxtPopoutStatus, "找不到主显示器，收回失败。", "Primary display not found.");
                return;
            }
            var r = primary.Bounds;
            // 收回后尽量露出来：空间够就摆 4:3 的大尺寸，空间不够就按主显示器大小缩小，并依次错开。
            int w = Math.Min(1280, Math.Max(480, r.Width - 160));
            int hh = Math.Min(w * 3 / 4, Math.Max(360, r.Height - 160));
            int moved = 0;
            for (int i = 0; i < popouts.Count; i++)
            {
                // Each window starts 70 pixels in and is shifted another 52 pixels right and down
                // per index, so stacked windows stay visible.
                var dest = new Rectangle(r.X + 70 + i * 52, r.Y + 70 + i * 52, w, hh);
                if (PopoutHelper.MoveWindowTo(popouts[i].h, dest))
                {
                    // 收回的窗口退出自动扫描视野（同时释放"自动放大"状态）
                    _recalledPopouts.Add(popouts[i].h);
                    _alignedPopouts.Remove(popouts[i].h);
                    _zoomTargets.Remove(popouts[i].h);
                    _clipBase.Remove(popouts[i].h);
                    moved++;
                }
            }
            SetLive(TxtPopoutStatus,
                $"已把 {moved} 块弹屏收回主显示器。自动对位不会再把它们拽回去；想彻底关掉，点弹屏窗口右上角的关闭即可。",
                $"Recalled {moved} popout(s) to the primary display. Auto-align will not pull them back.");
            if (moved > 0)
                AddFeed(Loc.L($"弹屏已收回主显示器：{moved} 块", $"Popouts recalled: {moved}"), true);
        }

        /// <summary>开启自动对位时，每 2 秒扫描一次新弹屏并对位、修正放大；仿真断开后停表并清空状态。</summary>
        private void ArmAutoAlign()
        {
            // Nothing happens unless auto-popout is enabled in settings.
            if (!AppSettings.GetAutoPopout()) return;
            // The timer and its handler are created once; later calls only restart it, so the
            // handler is never attached twice.
            if (_popoutWatch == null)
            {
                _popoutWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _popoutWatch.Tick += (_, _) =>
                {
                    // When the sim connection is down the timer stops itself and clears all handle
                    // tracking; ArmAutoAlign must be called again to resume scanning.
                    if (!_simOk) { _popoutWatch.Stop(); _alignedPopouts.Clear(); _recalledPopouts.Clear(); _zoomTargets.Clear(); _clipBase.Clear(); _diagLogged.Clear(); return; }
                    // Only windows not yet aligned or recalled are placed, and zoom repair runs on
                    // every tick whether or not anything moved.
                    int placed = AlignPopoutsCore(onlyNew: true).placed;
                    if (placed > 0) AddFeed(Loc.L($"弹屏已自动对位（{placed} 块到位）",
                        $"Popout(s) auto-aligned ({placed} placed)"), true);
                    RepairZoomedPopouts();
                };
            }
            _popoutWatch.Start();
        }
    }
}
