/*
 * Copies each package folder shipped beside the program into the Community folder of every
 * detected simulator install. A package is copied when it is missing there or when the installed
 * copy has an older manifest version. EnsureInstalled is lazy: nothing is checked or copied until
 * the caller enumerates it, and every enumeration does the work again. CommunityDir finds each
 * install's packages path, PackageVersion compares manifests and CopyDir copies recursively.
 * Per-package failures are swallowed, so the other packages and installs still proceed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorveRia.Services;

/// <summary>
/// MSFS 桥模块（WASM 附属模块，MsfsBackend 经它的 Client Data 通道发 RPN）自动安装 / 更新：
/// 把 exe 旁 BridgeModule\ 下随程序发布的包文件夹，复制进本机每个已装 MSFS 的 Community 目录
/// （Community 在该版本 UserCfg.opt 的 InstalledPackagesPath 那一行所指目录下）。
/// 设置里记住了版本（2020 / 2024）时只装那一版；已是最新就什么也不做。
/// </summary>
public static class WasmModuleInstaller
{
    /// <summary>随程序发布的桥模块包所在目录（每个子文件夹是一个带 manifest.json 的 MSFS 包）。</summary>
    private static string ShippedRoot => Path.Combine(AppContext.BaseDirectory, "BridgeModule");

    /// <summary>逐个版本检查；返回 (模拟器, "installed" / "updated")，全是最新或没有随附包时为空。</summary>
    public static IEnumerable<(string sim, string act)> EnsureInstalled()
    {
        if (!Directory.Exists(ShippedRoot)) yield break;
        // Only subfolders holding a manifest.json count as packages; other folders are ignored.
        var packages = Directory.GetDirectories(ShippedRoot).Where(d => File.Exists(Path.Combine(d, "manifest.json"))).ToList();
        if (packages.Count == 0) yield break;
        string ver = AppSettings.GetLaunchSim();
        foreach (var t in SimLauncher.Detect())
        {
            // The saved setting is matched as a suffix of the target's Sim name: a saved "2020"
            // keeps only names ending in 2020. An empty setting keeps every target.
            if (ver.Length > 0 && !t.Sim.EndsWith(ver, StringComparison.Ordinal)) continue;
            string? community = CommunityDir(t.Id);
            if (community == null) continue;
            string? act = null;
            foreach (var pkg in packages)
            {
                try
                {
                    var dest = Path.Combine(community, Path.GetFileName(pkg));
                    bool exists = Directory.Exists(dest);
                    // Equal versions count as up to date, so a second run copies nothing. An
                    // installed copy whose manifest cannot be read counts as 0.0, so it is
                    // replaced whenever the shipped manifest has a readable version.
                    if (exists && PackageVersion(dest) >= PackageVersion(pkg)) continue;
                    // Deleting first removes files the new version no longer ships. If deleting or
                    // copying throws, the catch skips only this package.
                    if (exists) Directory.Delete(dest, recursive: true);
                    CopyDir(pkg, dest);
                    // Within one install, "installed" wins. A newly added package always sets it,
                    // while "updated" is recorded only when nothing was recorded yet, so it never
                    // overwrites "installed".
                    act = !exists ? "installed" : act ?? "updated";
                }
                catch { /* 目录无权限等：下次启动 / 连接时再试 */ }
            }
            if (act != null) yield return (t.Sim, act);
        }
    }

    /// <summary>版本 id（SimLauncher.Target.Id）→ 该版本 UserCfg.opt 里 InstalledPackagesPath 下的 Community。</summary>
    private static string? CommunityDir(string id)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Each known id picks where that install keeps UserCfg.opt. Any other id, including an
        // unknown one, uses the last path.
        string cfg = id switch
        {
            "2024-store" => Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
            "2024-steam" => Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt"),
            "2020-store" => Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
            _ => Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt"),
        };
        if (!File.Exists(cfg)) return null;
        // 形如：InstalledPackagesPath "D:\MSFS\Packages"
        foreach (var line in File.ReadLines(cfg))
        {
            var t = line.Trim();
            if (!t.StartsWith("InstalledPackagesPath", StringComparison.Ordinal)) continue;
            // The first matching line whose folder exists wins. The Community folder itself need
            // not exist yet, because CopyDir creates it along with the package folder.
            var path = t["InstalledPackagesPath".Length..].Trim().Trim('"');
            if (path.Length > 0 && Directory.Exists(path)) return Path.Combine(path, "Community");
        }
        return null;
    }

    /// <summary>manifest.json 的 package_version；读不出按 0 处理（视为更旧）。</summary>
    private static Version PackageVersion(string packageDir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(packageDir, "manifest.json")));
            // A missing manifest, bad JSON, a missing package_version or an unparseable string all
            // end in 0.0.
            if (Version.TryParse(doc.RootElement.GetProperty("package_version").GetString(), out var v)) return v;
        }
        catch { }
        return new Version(0, 0);
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Existing files are overwritten in place, and the recursion rebuilds the same subfolder
        // tree under the destination.
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
