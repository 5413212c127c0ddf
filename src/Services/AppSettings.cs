/*
 * Keeps app preferences in one JSON file under the local application data folder and the
 * auto-start flag in the per-user Run registry key. The path is resolved once, when the class is
 * first used; that step may also copy or merge a settings file left beside the executable. Every
 * getter re-reads the file through LoadRoot and falls back to a default on a missing, wrong-typed
 * or unreadable value. Every setter goes through Update, which reads the file, applies the change
 * and swaps the file in through a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Win32;

namespace TorveRia.Services;

/// <summary>
/// Tiny persisted app preferences (auto-start at login, and the remembered
/// per-jet preset picks). Stored in telravel-settings.json under %LOCALAPPDATA%.
/// Auto-start uses the per-user Run registry key (HKCU) — no admin needed.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Run-key value that holds the quoted executable path; the same name is used as the folder
    /// name under local application data.
    /// </summary>
    const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValueName = "TorveRia";

    // %LOCALAPPDATA%\TorveRia\telravel-settings.json。发布时 OutputPath 不带
    // AssemblyName，exe 名就是文件名，直接放进 exe 目录会变成一堆
    // .exe/.dll/.pdb/.json 的散乱平铺；统一塞单个 app 文件夹。
    // 升级时如果 exe 旁边还留着老位置的文件，迁移/合并进去，不丢东西。
    static readonly string SettingsPath = ResolveSettingsPath();

    /// <summary>
    /// Runs during static initialization, so any exception here is swallowed and the computed path
    /// is still returned.
    /// </summary>
    static string ResolveSettingsPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            RunValueName);
        var resolved = Path.Combine(dir, "telravel-settings.json");
        try
        {
            // Created up front so Update's temporary-file write in this folder does not fail
            // later; an existing folder is left as it is.
            Directory.CreateDirectory(dir);
            // Location of the file when settings sat next to the executable.
            var legacy = Path.Combine(AppContext.BaseDirectory, "telravel-settings.json");
            // 新位置还没有、旧位置有 → 直接搬过来（老用户升级无感）
            if (!File.Exists(resolved) && File.Exists(legacy)
                && !string.Equals(legacy, resolved, StringComparison.OrdinalIgnoreCase))
                File.Copy(legacy, resolved);
            // 两边都有 → 深合并"只补缺"：新位置是主，旧位置里新位置没有的键/
            // 数组元素补进去。
            // 旧文件比新位置的文件新时才合并：新位置写过之后（复位、取消勾选）不再被旧内容补回
            if (File.Exists(resolved) && File.Exists(legacy)
                && File.GetLastWriteTimeUtc(legacy) > File.GetLastWriteTimeUtc(resolved)
                && JsonNode.Parse(File.ReadAllText(resolved)) is JsonObject cur
                && JsonNode.Parse(File.ReadAllText(legacy)) is JsonObject old)
            {
                // Set only when something is actually added, so a merge that finds nothing missing
                // does not rewrite the file.
                bool changed = false;
                foreach (var kv in old)
                {
                    // For ordinary keys the merge only fills gaps: a key present in both files
                    // keeps the new location's value.
                    if (kv.Key == "checkDone") continue; // 结构特殊，单独合并
                    if (!cur.ContainsKey(kv.Key))
                    {
                        // DeepClone is required because a JsonNode may belong to only one parent,
                        // and this node still belongs to old.
                        cur[kv.Key] = kv.Value?.DeepClone();
                        changed = true;
                    }
                }
                // Progress lists are merged per unit rather than as a whole key, so each unit can
                // come from either file.
                if (old["checkDone"] is JsonObject oldCheck)
                {
                    if (cur["checkDone"] is not JsonObject newCheck)
                        cur["checkDone"] = newCheck = new JsonObject();
                    foreach (var kv in oldCheck)
                    {
                        // Entries under checkDone that are not arrays are skipped.
                        if (kv.Value is not JsonArray oldArr) continue;
                        // 新位置没这型号 → 补进去。新位置有 → 比条目数，更多那份
                        // 留新位置。
                        if (!newCheck.TryGetPropertyValue(kv.Key, out var curv)
                            || curv is not JsonArray curArr || curArr.Count < oldArr.Count)
                        {
                            // Example: new {"A":["x"]} and old {"A":["x","y"],"B":["z"]} give
                            // A=["x","y"] (2 > 1) and add B=["z"]; on equal counts the new list
                            // stays.
                            newCheck[kv.Key] = oldArr.DeepClone();
                            changed = true;
                        }
                    }
                }
                // The merged result overwrites the new-location file only; the old file is never
                // deleted.
                if (changed)
                    File.WriteAllText(resolved, cur.ToJsonString(WriteOpts));
            }
        }
        catch { /* 解析失败就沿用新位置，别因为迁移失败把启动卡死 */ }
        // Reached on success and after any caught failure, so startup always gets a path.
        return resolved;
    }

    /// <summary>
    /// Indented output for a human-readable file; the reflection resolver provides serialization
    /// metadata for the values written.
    /// </summary>
    static readonly JsonSerializerOptions WriteOpts = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>永远解析成 JsonObject：文件丢失/损坏时也返回一个可写的空对象，
    /// 调用方写入会覆盖整个文件。主文件解析失败时回退读 .bak。</summary>
    static JsonObject LoadRoot()
    {
        // Tries the main file first, then the copy Update keeps as .bak; a missing file, bad JSON
        // or a non-object root moves on to the next one.
        foreach (var path in new[] { SettingsPath, SettingsPath + ".bak" })
        {
            try
            {
                if (File.Exists(path)
                    && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj)
                    return obj;
            }
            catch { /* 继续试下一个 */ }
        }
        // With an empty object, the next Update writes a file holding only what that one mutation
        // sets.
        return new JsonObject();
    }

    /// <summary>读-改-写一个固定 schema 的设置：写临时文件 + Replace（带 .bak
    /// 备份），写一半（断电/杀进程）不会留下截断的 JSON 把全部设置丢掉。</summary>
    public static void Update(Action<JsonObject> mutate)
    {
        // Any failure while loading, mutating or writing is swallowed, and the main file keeps its
        // previous content.
        try
        {
            var root = LoadRoot();
            // Each call mutates a freshly loaded root; nothing is cached between calls.
            mutate(root);
            var tmp = SettingsPath + ".tmp";
            // The full JSON is written to the .tmp file before the real file is touched, so a
            // crash mid-write leaves the main file intact.
            File.WriteAllText(tmp, root.ToJsonString(WriteOpts));
            // File.Replace needs an existing destination, so the very first save moves the .tmp
            // file into place instead.
            if (File.Exists(SettingsPath))
                File.Replace(tmp, SettingsPath, SettingsPath + ".bak");
            else
                File.Move(tmp, SettingsPath);
        }
        catch { /* 设置保存失败不应影响使用 */ }
    }

    public static int GetBacklightDefault(int fallback = 200)
    {
        try
        {
            // A non-integer value fails TryGetValue and yields fallback; a stored 300 reads back
            // as 255.
            if (LoadRoot()["backlightDefault"] is JsonValue v && v.TryGetValue(out int n))
                return Math.Clamp(n, 0, 255);
        }
        catch { /* ignore */ }
        return fallback;
    }

    public static void SetBacklightDefault(int value)
    {
        // Clamped on write as well, so the file stays within 0-255.
        Update(root => root["backlightDefault"] = Math.Clamp(value, 0, 255));
    }

    /// <summary>每个机型自己的预设上次选择。</summary>
    public static string? GetProfileOverride(string aircraftKey)
    {
        try
        {
            // A missing map, a missing key or a non-string value all return null.
            if (LoadRoot()["profileOverrides"] is JsonObject map
                && map[aircraftKey] is JsonValue v && v.TryGetValue(out string? p))
                return p;
        }
        catch { /* ignore */ }
        return null;
    }

    public static void SetProfileOverride(string aircraftKey, string? profile)
    {
        Update(root =>
        {
            // The map is created on first use.
            if (root["profileOverrides"] is not JsonObject map)
                root["profileOverrides"] = map = new JsonObject();
            // Passing null removes the entry, so the getter returns null for this key again.
            if (profile is null)
                map.Remove(aircraftKey);
            else
                map[aircraftKey] = profile;
        });
    }

    /// <summary>电脑显示器亮度预设 0-100，-1=从不设置。</summary>
    public static int GetScreenBrightness()
    {
        try
        {
            // A stored -1 reads back as -1 (never set), the same as a missing or unreadable key.
            if (LoadRoot()["screenBrightness"] is JsonValue v && v.TryGetValue(out int n))
                return Math.Clamp(n, -1, 100);
        }
        catch { /* ignore */ }
        return -1;
    }

    public static void SetScreenBrightness(int value)
    {
        // Clamped on write: 150 is stored as 100 and -5 as -1.
        Update(root => root["screenBrightness"] = Math.Clamp(value, -1, 100));
    }

    /// <summary>UI 主题：dark（默认）/ light。</summary>
    public static string GetTheme()
    {
        try
        {
            // Any stored value other than exactly "light" reads as dark.
            if (LoadRoot()["theme"] is JsonValue v && v.TryGetValue(out string? s) && s == "light")
                return "light";
        }
        catch { /* ignore */ }
        return "dark";
    }

    public static void SetTheme(string theme)
    {
        // Normalized on write: anything but "light" is stored as "dark".
        Update(root => root["theme"] = theme == "light" ? "light" : "dark");
    }

    /// <summary>UI 语言：zh（默认）/ en / ja / ru。缺失或损坏回退中文。</summary>
    public static string GetLang()
    {
        try
        {
            // Unlisted codes, for example "fr", read back as "zh".
            if (LoadRoot()["lang"] is JsonValue v && v.TryGetValue(out string? s)
                && (s == "en" || s == "ja" || s == "ru")) return s;
        }
        catch { /* ignore */ }
        return "zh";
    }

    public static void SetLang(string lang)
    {
        // Same normalization as the getter, so an unlisted code is stored as "zh".
        Update(root => root["lang"] = lang is "en" or "ja" or "ru" ? lang : "zh");
    }

    /// <summary>首页「启动目标」单选（xplane / msfs2024 / msfs2020）。缺省返回空串 =
    /// 走自动配置流程，老用户零影响。</summary>
    public static string GetLaunchTarget()
    {
        try
        {
            // Returned as stored; unlike most getters here it does not check the value.
            if (LoadRoot()["launchTarget"] is JsonValue v && v.TryGetValue(out string? s))
                return s;
        }
        catch { /* ignore */ }
        return "";
    }

    public static void SetLaunchTarget(string id)
    {
        // Stored unchanged; an empty string restores the default behavior described above.
        Update(root => root["launchTarget"] = id);
    }

    /// <summary>启动目标 = MSFS 时，用哪个版本的 WASM 模块（2020/2024）。与
    /// MSFS 内启动器「接 2024/2020」互斥：一键配只装选中那一套。空串=未配置。</summary>
    public static string GetLaunchSim()
    {
        try
        {
            // Only "2024" or "2020" come back; any other value reads as not configured.
            if (LoadRoot()["launchSim"] is JsonValue v && v.TryGetValue(out string? s)
                && (s == "2024" || s == "2020")) return s;
        }
        catch { /* ignore */ }
        return "";
    }

    public static void SetLaunchSim(string ver)
    {
        // Invalid versions are stored as an empty string rather than being rejected.
        Update(root => root["launchSim"] = ver is "2024" or "2020" ? ver : "");
    }

    /// <summary>弹出全屏时：对应区域所在的显示器设备名（DISPLAYn）。
    /// 空串=未设置。</summary>
    public static string GetPopoutDisplay(string role)
    {
        try
        {
            // One device name per role key, all inside a single map.
            if (LoadRoot()["popoutDisplays"] is JsonObject map
                && map[role] is JsonValue v && v.TryGetValue(out string? s))
                return s;
        }
        catch { /* ignore */ }
        return "";
    }

    public static void SetPopoutDisplay(string role, string deviceName)
    {
        Update(root =>
        {
            if (root["popoutDisplays"] is not JsonObject map)
                root["popoutDisplays"] = map = new JsonObject();
            // A null or empty name removes the role, which the getter then reports as an empty
            // string.
            if (string.IsNullOrEmpty(deviceName))
                map.Remove(role);
            else
                map[role] = deviceName;
        });
    }

    /// <summary>每个型号记住的检查清单勾选项（项标识 = "section|label"）。</summary>
    public static string[] GetCheckDone(string unitId)
    {
        try
        {
            // A non-string element makes GetValue throw, so the whole unit reads as empty; null
            // and empty entries are dropped.
            if (LoadRoot()["checkDone"] is JsonObject map && map[unitId] is JsonArray arr)
                return arr.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToArray();
        }
        catch { /* ignore */ }
        return Array.Empty<string>();
    }

    /// <summary>设置里「点亮色」选择；缺失/损坏回默认 #7FC98A。</summary>
    public static string GetCheckColor()
    {
        try
        {
            // Only the shape is checked, length 7 with a leading '#'; anything else gives the
            // default color.
            if (LoadRoot()["checkColor"] is JsonValue v && v.TryGetValue(out string? s)
                && s.Length == 7 && s.StartsWith('#')) return s;
        }
        catch { /* ignore */ }
        return "#7FC98A";
    }

    public static void SetCheckColor(string hex)
    {
        // Stored as given; the getter's shape check filters it on read.
        Update(root => root["checkColor"] = hex);
    }

    /// <summary>本地保存过进度的所有机型 key（设置窗"清除"用）。</summary>
    public static string[] GetCheckDoneKeys()
    {
        try
        {
            // Lists every unit with saved progress, including units brought in by the migration
            // merge.
            if (LoadRoot()["checkDone"] is JsonObject map)
                return map.Select(kv => kv.Key).ToArray();
        }
        catch { /* ignore */ }
        return Array.Empty<string>();
    }

    /// <summary>舰载机「统一」组：统一型号的进度已保存时，成员型号各自的旧进度
    /// 删掉（改完一定不一样了，留着反而误导）。只删"属于 unitId 那组"的 key。</summary>
    public static void PruneCheckDoneSubsets(string unitId)
    {
        // Example: for unitId "A+B" the keys "A", "B" and "B+A" are removed, while "A+C" and "A+B"
        // itself stay.
        var mine = unitId.Split('+');
        Update(root =>
        {
            if (root["checkDone"] is not JsonObject map) return;
            foreach (var k in map.Select(kv => kv.Key).Where(k =>
                     k != unitId && k.Split('+').All(x => mine.Contains(x))).ToList())
                map.Remove(k);
        });
    }

    /// <summary>
    /// With items null, subsets are pruned and this unit's entry is removed, which takes two
    /// separate writes; an empty list removes only this unit's entry.
    /// </summary>
    public static void SetCheckDone(string unitId, IEnumerable<string>? items = null)
    {
        // 不带清单（复位）时连同这台各子组合的存档一起删，免得重启时模块陆续上线又从子组合找回进度
        if (items == null) PruneCheckDoneSubsets(unitId);
        Update(root =>
        {
            if (root["checkDone"] is not JsonObject map)
                root["checkDone"] = map = new JsonObject();
            var arr = new JsonArray();
            foreach (var it in items ?? Array.Empty<string>()) arr.Add(it);
            // Empty lists are not kept, so a cleared unit disappears from GetCheckDoneKeys.
            if (arr.Count == 0) map.Remove(unitId); else map[unitId] = arr;
        });
    }

    public static bool GetAutostart()
    {
        try
        {
            // Opened read-only; if the key is missing, key is null and the result is false.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var v = key?.GetValue(RunValueName) as string;
            return !string.IsNullOrEmpty(v);
        }
        catch { return false; }
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            // Opened writable; if the Run key is missing, nothing is created and the call returns
            // quietly.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null) return;
            if (on)
            {
                // The path is quoted so a path with spaces still runs as a single command; with no
                // process path, nothing is written.
                var exe = Environment.ProcessPath ?? "";
                if (exe.Length > 0) key.SetValue(RunValueName, $"\"{exe}\"");
            }
            else
            {
                // Turning auto-start off when it is already off is not an error.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>自动更新开关（默认开）。关掉后启动不再查版本，只靠手动「检查更新」。</summary>
    public static bool GetAutoUpdate()
    {
        try
        {
            // A missing or non-boolean value counts as on.
            if (LoadRoot()["autoUpdate"] is JsonValue v && v.TryGetValue(out bool b)) return b;
        }
        catch { /* ignore */ }
        return true;
    }

    public static void SetAutoUpdate(bool on)
    {
        Update(root => root["autoUpdate"] = on);
    }

    /// <summary>保活开关（默认开）。</summary>
    public static bool GetKeepAlive()
    {
        try
        {
            // Defaults to on, the same way as auto-update.
            if (LoadRoot()["keepAlive"] is JsonValue v && v.TryGetValue(out bool b)) return b;
        }
        catch { /* ignore */ }
        return true;
    }

    public static void SetKeepAlive(bool on)
    {
        Update(root => root["keepAlive"] = on);
    }

    /// <summary>待机雷达的「待机位置」，供设置标签重开后仍生效。</summary>
    public static (double Lat, double Lon) GetStandbyCenter()
    {
        try
        {
            var root = LoadRoot();
            // Built-in defaults; each coordinate is overridden on its own, so a stored latitude
            // alone still pairs with the default longitude.
            double lat = 31.83, lon = 120.29;
            if (root["standbyLat"] is JsonValue a && a.TryGetValue(out double la)) lat = la;
            if (root["standbyLon"] is JsonValue b && b.TryGetValue(out double lo)) lon = lo;
            return (lat, lon);
        }
        catch { return (31.83, 120.29); }
    }

    /// <summary>设置窗角标用的城市名（与坐标一起存，重开窗口仍是上次选的城市）。
    /// 缺失时按当前设置语言取默认。</summary>
    public static string GetStandbyCityName()
    {
        try
        {
            if (LoadRoot()["standbyCity"] is JsonValue v && v.TryGetValue(out string? s)
                && !string.IsNullOrWhiteSpace(s)) return s;
        }
        catch { /* ignore */ }
        // The fallback name depends on the current language through Loc.En, not on the stored lang
        // key.
        return Loc.En ? "Jiangyin" : "江阴";
    }

    public static void SetStandbyCityName(string name)
    {
        Update(root => root["standbyCity"] = name);
    }

    public static void SetStandbyCenter(double lat, double lon)
    {
        Update(root =>
        {
            // Both coordinates change in one Update, so they are saved together in a single write.
            root["standbyLat"] = lat;
            root["standbyLon"] = lon;
        });
    }

    /// <summary>
    /// Exposes the resolved path, whether it is the migrated one or the default.
    /// </summary>
    public static string FilePath => SettingsPath;

    /// <summary>全屏显示开/关（默认开）。关掉后切页停留不再自动全屏；手动切全屏不受影响。</summary>
    public static bool GetAutoPopout()
    {
        try
        {
            // Defaults to on when the key is missing or not a boolean.
            if (LoadRoot()["autoPopout"] is JsonValue v && v.TryGetValue(out bool b)) return b;
        }
        catch { /* ignore */ }
        return true;
    }

    public static void SetAutoPopout(bool on)
    {
        Update(root => root["autoPopout"] = on);
    }

    /// <summary>待机雷达模式：off（关）/ clock（纯时钟）/ radar（雷达）。默认 radar。</summary>
    public static string GetStandbyMode()
    {
        try
        {
            // Any value other than "clock" or "off", including an unset one, reads as radar.
            if (LoadRoot()["standbyMode"] is JsonValue v && v.TryGetValue(out string? s))
            {
                if (s == "clock" || s == "off") return s;
            }
        }
        catch { /* ignore */ }
        return "radar";
    }

    public static void SetStandbyMode(string mode)
    {
        // Stored unchanged; the getter maps unknown modes to radar.
        Update(root => root["standbyMode"] = mode);
    }
}
