/*
 * Turns button and encoder events from hardware panels into simulator commands sent through the
 * backend. Each panel group has a role, PFD or MFD. The engine looks up the event's (module,
 * device) pair in the active profile's table for that role, and Fire picks the X-Plane or the
 * default command text. Roles are kept per module serial through AppSettings so they come back
 * after a restart. Held repeat buttons are shared under a lock with a timer thread that re-fires
 * them.
 */
using System.IO;
using System.Text.Json;
using TorveRia;

namespace TorveRia.Services;

/// <summary>
/// 按一台整机（主副两块面板）分组。角色 = PFD（主显示）/ MFD（副显示）：先按序列号记住的角色还原，
/// 否则已有 PFD 时后到的是 MFD，没有就是 PFD；查表时按角色取映射。映射配置按机型切换（PMDG、A32NX、
/// Fenix、iniBuilds、G1000 等）。长按：RepeatDevices 里的按钮按住超过 250ms 后，一个共享 60ms 定时器
/// 给所有按住的按钮每 60ms 重发一次 onPress。DividedEncoders 里的旋钮同方向每两格只触发一次。
/// </summary>
public sealed class MappingEngine
{
    /// <summary>
    /// Used for three things: the connection check before any input is handled, the backend kind
    /// that Fire switches on, and sending the command text.
    /// </summary>
    private readonly ISimBackend _backend;
    /// <summary>
    /// Created lazily by EnsureRepeatTimer on the first event from a repeat device; after that it
    /// ticks every 60ms.
    /// </summary>
    private System.Threading.Timer? _repeatTimer;

    /// <summary>
    /// Profile name -&gt; unit name -&gt; (module, device) -&gt; item. Every loaded profile stays
    /// here, so SetProfile can switch without reading files again.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Dictionary<(string module, string device), Item>>> _profiles = new();
    /// <summary>
    /// Points at one of the _profiles entries, so switching profile is a single reference swap. The
    /// unit names are matched against the role strings from RoleOf.
    /// </summary>
    private Dictionary<string, Dictionary<(string module, string device), Item>> _tables = new();
    private readonly Dictionary<string, string> _groupRole = new();      // 整机 -> PFD/MFD
    private readonly Dictionary<string, HashSet<string>> _groupSerials = new(); // 整机 -> 已注册模块序列号
    /// <summary>
    /// Filled from settings in the constructor and overwritten for every serial in a group whenever
    /// that group's role is set; entries are not removed when a module leaves.
    /// </summary>
    private readonly Dictionary<string, string> _serialRole = new();     // 序列号 -> 角色（持久化）
    private readonly string _settingsPath = AppSettings.FilePath;

    /// <summary>
    /// Starts as "g1000", so Load fills the active tables at once.
    /// </summary>
    public string ActiveProfile { get; private set; } = "g1000";

    // 按住的按钮：(整机, 模块, 控件) -> (映射项, 日志描述, 按下时刻)
    private readonly Dictionary<(string groupKey, string module, string device), (Item item, string what, DateTime since)> _held = new();
    /// <summary>
    /// Guards _held, which both the caller thread and the timer callback touch.
    /// </summary>
    private readonly object _heldGate = new();
    // 分档旋钮累计：(整机, 模块, 控件) -> (方向, 格数)
    private readonly Dictionary<(string groupKey, string module, string device), (int dir, int count)> _encAcc = new();
    /// <summary>
    /// Remembers which descriptions were already logged as missing an xp field, so each one is
    /// logged only once. It is locked on itself because Fire also runs on the timer thread.
    /// </summary>
    private readonly HashSet<string> _xpUnmappedLogged = new();

    /// <summary>
    /// Matched case-insensitively as substrings, and only after the airliner checks in
    /// ProfileForAircraft have failed.
    /// </summary>
    private static readonly string[] G1000Keys =
    {
        "AS1000", "G1000", "DA42", "DA-42", "DA40", "DA-40", "DA62", "DA-62", "SR22", "BONANZA", "G36",
        "C208", "CARAVAN", "C400", "CORVALIS", "DA50", "G58", "C408", "SKYCOURIER", "KODIAK", "CT182T"
    };
    /// <summary>
    /// Static and keyed by the exact path string. Both true and false results are cached, so a file
    /// edited later is not read again.
    /// </summary>
    private static readonly Dictionary<string, bool> FileScanCache = new();
    private static readonly object FileScanLock = new();
    private static readonly HashSet<string> RepeatDevices = new() { "RNG_UP", "RNG_DN", "RNG_L", "RNG_R" };
    private static readonly HashSet<string> DividedEncoders = new() { "E01_NAV_VOL", "E04_HDG", "E09_COM_VOL" };

    public event Action<string>? Log;
    public event Action<string, string>? RoleAssigned; // 整机 -> 新角色（切换后刷新 UI）
    public event Action<string>? ProfileChanged;

    /// <summary>
    /// Saved roles load before any module can register, so RegisterModule can restore a serial's
    /// earlier role.
    /// </summary>
    public MappingEngine(ISimBackend backend)
    {
        _backend = backend;
        LoadSerialRoles();
    }

    /// <summary>
    /// Any name not listed, "g1000" included, gets the G1000 label.
    /// </summary>
    public static string ProfileLabel(string profile) => profile switch
    {
        "generic" => "通用",
        "pmdg" => "PMDG 737",
        "pmdg777" => "PMDG 777",
        "a32nx" => "FBW A32NX",
        "fenix" => "Fenix A320",
        "wtboeing" => "WT 波音",
        "ini" => "iniBuilds A320",
        "ini330" => "iniBuilds A330",
        "ini350" => "iniBuilds A350",
        _ => "G1000"
    };

    public void Load(string jsonPath) => LoadProfile("g1000", jsonPath);

    /// <summary>
    /// Parsing runs before anything is stored, so a missing file, bad JSON or a missing property
    /// throws and leaves the old tables in place. A profile that is not active takes effect only
    /// through SetProfile.
    /// </summary>
    public void LoadProfile(string profile, string jsonPath)
    {
        var tables = ParseTables(jsonPath);
        _profiles[profile] = tables;
        if (profile == ActiveProfile) _tables = tables;
        foreach (var (unit, table) in tables)
            Log?.Invoke($"映射表已载入（{unit}·{ProfileLabel(profile)}）：{table.Count} 个输入项。");
    }

    /// <summary>
    /// Returns false and raises no events when the profile is already active or was never loaded.
    /// </summary>
    public bool SetProfile(string profile)
    {
        if (profile == ActiveProfile || !_profiles.TryGetValue(profile, out var tables)) return false;
        ActiveProfile = profile;
        _tables = tables;
        Log?.Invoke("映射配置切换：" + ProfileLabel(profile));
        ProfileChanged?.Invoke(profile);
        return true;
    }

    /// <summary>
    /// The checks run in order and the first match wins. So "iniBuilds A330" gives "ini330", not
    /// "ini", and "PMDG 777-300ER" gives "pmdg777". Only if every name check fails and id is an
    /// existing file path are the panel config files scanned.
    /// </summary>
    public static string ProfileForAircraft(string id)
    {
        if (id.Contains("PMDG", StringComparison.OrdinalIgnoreCase) || IsPmdgModel(id))
            return id.Contains("777", StringComparison.OrdinalIgnoreCase) ? "pmdg777" : "pmdg";
        if (id.Contains("A32NX", StringComparison.OrdinalIgnoreCase) || id.Contains("FLYBYWIRE", StringComparison.OrdinalIgnoreCase)
            || id.Contains("HEADWIND", StringComparison.OrdinalIgnoreCase))
            return "a32nx";
        if (id.Contains("FENIX", StringComparison.OrdinalIgnoreCase) || id.Contains("FNX", StringComparison.OrdinalIgnoreCase))
            return "fenix";
        if (id.Contains("747", StringComparison.OrdinalIgnoreCase) || id.Contains("787", StringComparison.OrdinalIgnoreCase))
            return "wtboeing";
        if (id.Contains("A350", StringComparison.OrdinalIgnoreCase))
            return "ini350";
        if (id.Contains("A330", StringComparison.OrdinalIgnoreCase) || id.Contains("BELUGA", StringComparison.OrdinalIgnoreCase))
            return "ini330";
        if (id.Contains("INIBUILDS", StringComparison.OrdinalIgnoreCase) || id.Contains("A320NEO", StringComparison.OrdinalIgnoreCase)
            || id.Contains("A321LR", StringComparison.OrdinalIgnoreCase))
            return "ini";
        foreach (var key in G1000Keys)
            if (id.Contains(key, StringComparison.OrdinalIgnoreCase)) return "g1000";
        if (File.Exists(id) && ScanConfigForG1000(id)) return "g1000";
        return "generic";
    }

    // 机型 cfg 所在目录及往上 5 层找 panel.cfg，里面提到 AS1000/G1000 即按 G1000 处理（结果缓存）
    private static bool ScanConfigForG1000(string cfgPath)
    {
        // The lock covers the whole scan, file reads included, so concurrent callers run one at a
        // time.
        lock (FileScanLock)
        {
            if (FileScanCache.TryGetValue(cfgPath, out var cached)) return cached;
            var found = false;
            try
            {
                var candidates = new List<string> { cfgPath };
                var dir = Path.GetDirectoryName(cfgPath);
                // Walks up to five directories, starting with the cfg file's own, and stops early
                // once GetDirectoryName returns null. Each level adds two candidates:
                // panel/panel.cfg and panel.cfg.
                for (var i = 0; i < 5 && dir != null; dir = Path.GetDirectoryName(dir), i++)
                {
                    candidates.Add(Path.Combine(dir, "panel", "panel.cfg"));
                    candidates.Add(Path.Combine(dir, "panel.cfg"));
                }
                foreach (var path in candidates)
                {
                    // Missing files and files over 4 MiB are skipped without reading.
                    if (!File.Exists(path) || new FileInfo(path).Length > 4 * 1024 * 1024) continue;
                    var text = File.ReadAllText(path);
                    if (text.Contains("AS1000", StringComparison.OrdinalIgnoreCase) || text.Contains("G1000", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch { found = false; }
            // Any exception during the scan is caught and cached as false as well.
            FileScanCache[cfgPath] = found;
            return found;
        }
    }

    /// <summary>
    /// Unlike the other checks this one is case-sensitive; "737-800" matches but "737-800" written
    /// in another case form of a letter suffix does not matter here, since only digits and "777F"
    /// are compared.
    /// </summary>
    private static bool IsPmdgModel(string id) =>
        id.Contains("737-600") || id.Contains("737-700") || id.Contains("737-800") || id.Contains("737-900")
        || id.Contains("777-200") || id.Contains("777-300") || id.Contains("777F");

    /// <summary>
    /// Expects root.units[], each with a "unit" name and a "modules" object whose values hold an
    /// "items" array. A repeated unit name or (module, device) pair replaces the earlier one.
    /// </summary>
    private static Dictionary<string, Dictionary<(string module, string device), Item>> ParseTables(string jsonPath)
    {
        var result = new Dictionary<string, Dictionary<(string module, string device), Item>>();
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        foreach (var unit in doc.RootElement.GetProperty("units").EnumerateArray())
        {
            var unitName = unit.GetProperty("unit").GetString() ?? "";
            var table = new Dictionary<(string module, string device), Item>();
            foreach (var module in unit.GetProperty("modules").EnumerateObject())
            {
                foreach (var row in module.Value.GetProperty("items").EnumerateArray())
                {
                    var kind = row.GetProperty("kind").GetString() ?? "";
                    // Compared before lowercasing, so only the exact text "Output" is skipped.
                    if (kind == "Output") continue;
                    var item = new Item
                    {
                        Device = row.GetProperty("device").GetString() ?? "",
                        Kind = kind.ToLowerInvariant()
                    };
                    if (row.TryGetProperty("actions", out var actions))
                    {
                        foreach (var action in actions.EnumerateObject())
                        {
                            // A JSON null keeps the action key with a null value; Fire then finds
                            // the key and does nothing.
                            item.Actions[action.Name] = action.Value.ValueKind == JsonValueKind.Null
                                ? null
                                : new Act
                                {
                                    Command = action.Value.TryGetProperty("command", out var cmd) ? cmd.GetString() : null,
                                    Xp = action.Value.TryGetProperty("xp", out var xp) ? xp.GetString() : null
                                };
                        }
                    }
                    table[(module.Name, item.Device)] = item;
                }
            }
            result[unitName] = table;
        }
        return result;
    }

    /// <summary>
    /// Returns an empty list when the active profile has no table for this role; otherwise a copied
    /// list.
    /// </summary>
    public IReadOnlyList<(string module, string hw, string type)> GetInputItems(string role)
    {
        if (!_tables.TryGetValue(role, out var table)) return Array.Empty<(string, string, string)>();
        return table.Select(kv => (kv.Key.module, kv.Value.Device, kv.Value.Kind)).ToList();
    }

    /// <summary>
    /// Gives (action name, command) pairs; the xp text is not included, and the command is null for
    /// null actions.
    /// </summary>
    public IReadOnlyList<(string, string?)> GetActions(string role, string module, string device)
    {
        if (!_tables.TryGetValue(role, out var table) || !table.TryGetValue((module, device), out var item))
            return Array.Empty<(string, string?)>();
        return item.Actions.Select(kv => (kv.Key, kv.Value?.Command)).ToList();
    }

    /// <summary>
    /// The serial is always recorded, but a role is decided only for a group that has none yet. A
    /// serial that joins later returns at the next check and is not written to the persisted map.
    /// Example: group A registers first with no saved role and gets PFD; group B then gets MFD
    /// because PFD is already taken.
    /// </summary>
    public void RegisterModule(string groupKey, string serial)
    {
        if (!_groupSerials.TryGetValue(groupKey, out var set))
            _groupSerials[groupKey] = set = new HashSet<string>();
        set.Add(serial);
        if (_groupRole.ContainsKey(groupKey)) return;

        string role;
        if (_serialRole.TryGetValue(serial, out var saved)) role = saved;
        else if (_groupRole.Values.Contains("PFD")) role = "MFD";
        else role = "PFD";

        _groupRole[groupKey] = role;
        PersistGroupRole(groupKey);
        Log?.Invoke("整机角色分配：" + groupKey + " → " + role);
        RoleAssigned?.Invoke(groupKey, role);
    }

    /// <summary>
    /// Held keys are cleared for the whole group even when other serials stay connected. The role
    /// is dropped only when the last serial leaves, so the next registration decides it again.
    /// _serialRole is left alone, so the saved role can still be restored.
    /// </summary>
    public void UnregisterModule(string groupKey, string serial)
    {
        // 掉线的模块再也发不来松开：这台按住的长按键一并放掉，免得定时器一直重发
        lock (_heldGate) foreach (var k in _held.Keys.Where(k => k.groupKey == groupKey).ToList()) _held.Remove(k);
        if (!_groupSerials.TryGetValue(groupKey, out var set)) return;
        set.Remove(serial);
        if (set.Count == 0)
        {
            _groupSerials.Remove(groupKey);
            _groupRole.Remove(groupKey);
        }
    }

    /// <summary>
    /// An unknown group reads as PFD, so its input uses the PFD table.
    /// </summary>
    public string RoleOf(string groupKey) => _groupRole.TryGetValue(groupKey, out var role) ? role : "PFD";

    /// <summary>
    /// Example: serials {"B2", "A1"} give "A1+B2". With no serials, the group key is returned.
    /// </summary>
    public string UnitId(string groupKey)
    {
        if (!_groupSerials.TryGetValue(groupKey, out var set) || set.Count <= 0) return groupKey;
        return string.Join("+", set.OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>
    /// The role string is not checked. It is written for every serial the group has so far.
    /// </summary>
    public void SetRole(string groupKey, string role)
    {
        _groupRole[groupKey] = role;
        PersistGroupRole(groupKey);
        Log?.Invoke($"整机角色切换：{groupKey} → {role}");
        RoleAssigned?.Invoke(groupKey, role);
    }

    // 角色按模块序列号持久化（重启还原，PFD/MFD选择跟着整机走）
    private void LoadSerialRoles()
    {
        // Any read or parse error is swallowed, which can leave the map empty or partly filled.
        // JSON null values become "PFD".
        try
        {
            if (!File.Exists(_settingsPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_settingsPath));
            if (doc.RootElement.TryGetProperty("serialRoles", out var sr))
                foreach (var p in sr.EnumerateObject())
                    _serialRole[p.Name] = p.Value.GetString() ?? "PFD";
        }
        catch { }
    }

    /// <summary>
    /// Does nothing for a group with no role.
    /// </summary>
    private void PersistGroupRole(string groupKey)
    {
        if (!_groupRole.TryGetValue(groupKey, out var role)) return;
        if (_groupSerials.TryGetValue(groupKey, out var set))
            foreach (var s in set) _serialRole[s] = role;
        SaveSerialRoles();
    }

    /// <summary>
    /// The callback rebuilds the whole serialRoles node from the full in-memory map each time.
    /// </summary>
    private void SaveSerialRoles()
    {
        AppSettings.Update(root =>
        {
            var obj = new System.Text.Json.Nodes.JsonObject();
            foreach (var kv in _serialRole) obj[kv.Key] = kv.Value;
            root["serialRoles"] = obj;
        });
    }

    // 共享 60ms 定时器：按住超过 250ms 的按钮每次重发 onPress；断开连接时清空按住记录
    private void EnsureRepeatTimer()
    {
        if (_repeatTimer != null) return;
        // The first tick comes 60ms after creation. A button held from time t first repeats on the
        // first tick at or after t+250ms, roughly 250–310ms after the press, and then on every
        // tick.
        _repeatTimer = new System.Threading.Timer(_ =>
        {
            // When the backend is disconnected, every held entry is dropped, so nothing fires
            // again after a reconnect.
            if (!_backend.IsConnected)
            {
                lock (_heldGate) _held.Clear();
                return;
            }
            // Due items are copied under the lock and fired outside it, so sending and Log
            // handlers never run while _heldGate is held.
            var due = new List<(Item item, string what)>();
            lock (_heldGate)
            {
                foreach (var kv in _held)
                    if ((DateTime.Now - kv.Value.since).TotalMilliseconds >= 250)
                        due.Add((kv.Value.item, kv.Value.what));
            }
            foreach (var (item, what) in due)
                Fire(item, "onPress", what);
        }, null, 60, 60);
    }

    /// <summary>
    /// ev 0 means press and any other value means release. An unmapped input is logged only on
    /// press, so one press-release pair logs once.
    /// </summary>
    public void OnButton(string groupKey, string module, string device, int ev)
    {
        if (!_backend.IsConnected) return;
        var table = TableFor(groupKey);
        if (table == null || !table.TryGetValue((module, device), out var item))
        {
            if (ev == 0) Log?.Invoke($"未映射输入：{module}/{device}（映射表里没有）");
            return;
        }
        var key = ev == 0 ? "onPress" : "onRelease";
        Fire(item, key, $"{module}/{device} {key}");
        // Only repeat devices are tracked. A release removes the held entry, and a second press
        // restarts its 250ms wait.
        if (!RepeatDevices.Contains(device)) return;

        EnsureRepeatTimer();
        lock (_heldGate)
        {
            if (ev == 0)
                _held[(groupKey, module, device)] = (item, module + "/" + device + " onPress", DateTime.Now);
            else
                _held.Remove((groupKey, module, device));
        }
    }

    /// <summary>
    /// Unmapped encoders are logged on every detent. An ev outside 0–3 is ignored before it touches
    /// the accumulator.
    /// </summary>
    public void OnEncoder(string groupKey, string module, string device, int ev)
    {
        if (!_backend.IsConnected) return;
        var table = TableFor(groupKey);
        if (table == null || !table.TryGetValue((module, device), out var item))
        {
            Log?.Invoke($"未映射输入：{module}/{device}（映射表里没有）");
            return;
        }
        var key = ev switch
        {
            0 => "onLeft",
            1 => "onLeftFast",
            2 => "onRight",
            3 => "onRightFast",
            _ => ""
        };
        if (key.Length == 0) return;

        // Slow and fast steps in one direction share a counter. For example, three right detents
        // give counts 1, 2, 3, which fire, skip, fire. A left turn resets the count to 0 and then
        // 1, so the first detent after reversing always fires.
        if (DividedEncoders.Contains(device))
        {
            var dir = ev <= 1 ? -1 : 1;
            var accKey = (groupKey, module, device);
            _encAcc.TryGetValue(accKey, out var acc);
            if (acc.dir != dir) acc = (dir, 0);
            acc.count++;
            _encAcc[accKey] = acc;
            if (acc.count % 2 == 0) return;
        }
        Fire(item, key, $"{module}/{device} {key}");
    }

    private Dictionary<(string module, string device), Item>? TableFor(string groupKey) =>
        _tables.TryGetValue(RoleOf(groupKey), out var table) ? table : null;

    /// <summary>
    /// A missing key or a null action sends nothing. An X-Plane backend uses only the xp field and
    /// never falls back to the command; other backends skip silently when the command is null.
    /// </summary>
    private void Fire(Item item, string key, string what)
    {
        if (!item.Actions.TryGetValue(key, out var act) || act == null) return;
        if (_backend.Kind == "xplane")
        {
            var xp = act.Xp;
            if (xp != null)
            {
                _backend.SendRpn(xp);
                Log?.Invoke("→ " + what + "：" + xp);
                return;
            }
            lock (_xpUnmappedLogged) if (_xpUnmappedLogged.Add(what))
                Log?.Invoke("未映射（X-Plane）：" + what + "（映射表 xp 字段待配）");
            return;
        }
        var command = act.Command;
        if (command == null) return;
        _backend.SendRpn(command);
        Log?.Invoke("→ " + what + "：" + command);
    }

    /// <summary>
    /// One action's command text for each backend kind; either may be null.
    /// </summary>
    private sealed class Act
    {
        public string? Command { get; set; }
        public string? Xp { get; set; }
    }

    /// <summary>
    /// One input row. Kind is stored lowercase, and Actions is keyed by event names such as
    /// "onPress" or "onLeft".
    /// </summary>
    private sealed class Item
    {
        public string Device { get; set; } = "";
        public string Kind { get; set; } = "";
        public Dictionary<string, Act?> Actions { get; set; } = new();
    }
}

/// <summary>
/// All six properties are required, so they must be set in the object initializer and cannot be
/// changed afterwards.
/// </summary>
public sealed class ModuleInfo
{
    public required string PortName { get; init; }
    public required string Type { get; init; }
    public required string Name { get; init; }
    public required string Serial { get; init; }
    public required string Version { get; init; }
    public required string GroupKey { get; init; }
}
