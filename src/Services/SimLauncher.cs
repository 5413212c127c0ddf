/*
 * Finds which editions of the flight simulator are installed, picks one from saved settings, and
 * starts it or checks whether it is already running. Detect gives its results in a fixed order:
 * 2024 store, 2024 Steam, 2020 store, 2020 Steam. Store editions are found by their local package
 * folder, and Steam editions by an app manifest in any Steam library. Pick chooses among Detect's
 * results, and Launch opens the chosen target's URI through the shell.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace TorveRia.Services;

/// <summary>
/// 一键启动 MSFS：探测本机已装的 MSFS（商店版/Steam 版 ×2024/2020），
/// 按设置选中目标，经目标 URI 启动模拟器。
/// </summary>
public static class SimLauncher
{
    /// <summary>Steam AppID：MSFS 2020 / 2024</summary>
    private const string SteamApp2020 = "1250410";
    private const string SteamApp2024 = "2537590";

    /// <summary>
    /// 探测本机已装的 MSFS（商店版/Steam 版 × 2024/2020）。
    /// 商店版：Packages 目录；Steam 版：注册表 + libraryfolders.vdf + 清单。
    /// </summary>
    public static List<Target> Detect()
    {
        var found = new List<Target>();
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // A store edition counts as installed when its package folder exists under the local
        // app-data Packages directory.
        if (Directory.Exists(Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe")))
            found.Add(new Target("2024-store", "MSFS 2024", "商店版", "FlightSimulator2024",
                @"shell:AppsFolder\Microsoft.Limitless_8wekyb3d8bbwe!App"));

        var steamApps = SteamAppsDirs();
        // The app counts as installed if its appmanifest_<id>.acf file exists in any of the
        // library steamapps folders.
        bool HasSteamApp(string appId) => steamApps.Any(d => File.Exists(Path.Combine(d, $"appmanifest_{appId}.acf")));
        if (HasSteamApp(SteamApp2024))
            found.Add(new Target("2024-steam", "MSFS 2024", "Steam 版", "FlightSimulator2024",
                $"steam://rungameid/{SteamApp2024}"));

        if (Directory.Exists(Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe")))
            found.Add(new Target("2020-store", "MSFS 2020", "商店版", "FlightSimulator",
                @"shell:AppsFolder\Microsoft.FlightSimulator_8wekyb3d8bbwe!App"));

        if (HasSteamApp(SteamApp2020))
            found.Add(new Target("2020-steam", "MSFS 2020", "Steam 版", "FlightSimulator",
                $"steam://rungameid/{SteamApp2020}"));

        return found;
    }

    /// <summary>
    /// 全部 steamapps 路径：Steam 主目录 + libraryfolders.vdf 里列出的所有库（多硬盘多库）。
    /// </summary>
    private static List<string> SteamAppsDirs()
    {
        var dirs = new List<string>();
        try
        {
            // The Steam install path is read from the current user's registry; without it, no
            // Steam library is searched.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam");
            if (key?.GetValue("SteamPath") is string steamPath && Directory.Exists(steamPath))
            {
                dirs.Add(Path.Combine(steamPath, "steamapps"));
                string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    foreach (string line in File.ReadLines(vdf))
                    {
                        string t = line.Trim();
                        if (!t.StartsWith("\"path\"", StringComparison.Ordinal)) continue;
                        // For a trimmed line such as "path"  "D:\\Steam", searching from index 6
                        // skips the key's own quotes, so a and b enclose D:\\Steam.
                        int a = t.IndexOf('"', 6);
                        int b = t.LastIndexOf('"');
                        if (a < 0 || b <= a) continue;
                        // The file escapes backslashes, so doubled ones are collapsed back to
                        // single path separators.
                        string lib = t[(a + 1)..b].Replace(@"\\", @"\");
                        string apps = Path.Combine(lib, "steamapps");
                        if (Directory.Exists(apps)) dirs.Add(apps);
                    }
                }
            }
        }
        catch
        {
            // ignore：探测失败即视为未装
        }
        // Any failure while reading the registry or file keeps whatever folders were already
        // collected.
        return dirs;
    }

    /// <summary>
    /// 按设置选目标：优先版本（2024/2020）→ 已保存的目标 id → 首项。
    /// </summary>
    public static Target? Pick(IReadOnlyList<Target> targets)
    {
        if (targets.Count == 0) return null;
        string ver = AppSettings.GetLaunchSim(); // "2024" / "2020" / ""
        if (ver.Length > 0)
        {
            // A setting of "2024" matches the display name "MSFS 2024"; the first such target in
            // Detect's order wins.
            var match = targets.FirstOrDefault(t => t.Sim.EndsWith(ver, StringComparison.Ordinal));
            if (match != null) return match;
        }
        var saved = targets.FirstOrDefault(t => t.Id == AppSettings.GetLaunchTarget());
        if (saved != null) return saved;
        // With no version match and no saved target, the first target from Detect is used.
        return targets[0];
    }

    /// <summary>模拟机是否已在运行（按进程名精确匹配）</summary>
    public static bool IsRunning(Target t)
    {
        try
        {
            // Matches processes by exact name; any exception from the lookup is treated as not
            // running.
            return Process.GetProcessesByName(t.ProcessName).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 启动目标：商店版经 explorer.exe 打开 shell:AppsFolder 应用 URI；
    /// Steam 版直接走 Steam 协议 URI（Windows 协议处理，等同 shell 打开）。
    /// </summary>
    public static void Launch(Target t)
    {
        // Store targets are recognised by the "-store" suffix on their id.
        if (t.Id.EndsWith("-store", StringComparison.Ordinal))
            Process.Start(new ProcessStartInfo("explorer.exe", t.LaunchUri));
        else
            Process.Start(new ProcessStartInfo(t.LaunchUri) { UseShellExecute = true });
    }

    /// <summary>启动目标：id / 显示名 / 版本 / 进程名 / 启动 URI</summary>
    public sealed record Target(string Id, string Sim, string Edition, string ProcessName, string LaunchUri);
}
