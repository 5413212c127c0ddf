/*
 * Talks to an update and feedback server through one shared HttpClient. An update runs in three
 * steps. CheckAsync reads a JSON manifest and returns it only for a newer version.
 * DownloadAndStageAsync unpacks the package into a fresh temp folder. LaunchUpdater then writes
 * and starts a batch script that waits for this process to exit, copies the staged files over the
 * program folder and starts the program again; AppDirWritable tells whether that script needs
 * elevation. SendFeedbackAsync posts JSON and turns any failure into a message instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorveRia.Services;

/// <summary>
/// 自动更新与意见反馈：向更新服务器要最新版清单（JSON），下载发布包 zip 解到临时工作目录，
/// 再起一个小更新脚本：等本进程退出 → 覆盖程序目录 → 重新启动程序。反馈也提交到同一服务器。
/// </summary>
public static class UpdateService
{
    /// <summary>更新 / 反馈服务器地址（默认官网；测试指向本机）。</summary>
    public static string ServerBase { get; set; } = "https://telravel.example";

    /// <summary>
    /// This client is static and shared by every call, so connections are reused. The same timeout
    /// applies to manifest, package and feedback requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public sealed class UpdateInfo
    {
        public string Version { get; init; } = "";
        public string Notes { get; init; } = "";
        /// <summary>发布包 zip 的地址。</summary>
        public string PackageUrl { get; init; } = "";
    }

    /// <summary>
    /// 问服务器最新版；不比 currentVersion 新就返回 null。版本形如 "M3.223"：去掉字母前缀后按版本号比较
    /// （M3.30 &lt; M3.223）。网络或服务器出错时抛异常，由调用方报告。
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string currentVersion)
    {
        // The added trailing slash makes "api/update/latest" resolve under any path in ServerBase
        // instead of replacing its last segment.
        var baseUri = new Uri(ServerBase.TrimEnd('/') + "/");
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(new Uri(baseUri, "api/update/latest")));
        var root = doc.RootElement;
        var info = new UpdateInfo
        {
            Version = root.GetProperty("version").GetString() ?? "",
            Notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "",
            // 相对地址按服务器地址补全
            PackageUrl = new Uri(baseUri, root.GetProperty("url").GetString() ?? "").ToString(),
        };
        // If either version has no parseable number, ParseVersion throws FormatException, so a bad
        // manifest reaches the caller as an exception just like a network error.
        return ParseVersion(info.Version) > ParseVersion(currentVersion) ? info : null;
    }

    private static Version ParseVersion(string v)
    {
        // Everything before the first digit is dropped, and Version then compares each part as a
        // number. "M3.30" becomes (3,30) and "M3.230" becomes (3,230); since 230 > 30, M3.230 is
        // newer. Letters after the digits are kept and make TryParse fail.
        var digits = string.Concat(v.SkipWhile(c => !char.IsDigit(c)));
        return Version.TryParse(digits, out var ver) ? ver
            : throw new FormatException(Loc.L("版本号无法识别：", "Unrecognised version: ") + v);
    }

    /// <summary>正在运行的 exe 所在目录。</summary>
    public static string AppDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>程序目录能否新建文件（不能时更新需要管理员权限）。</summary>
    public static bool AppDirWritable()
    {
        try
        {
            // A GUID file name cannot collide with an existing file. Creating and deleting it
            // tests write rights directly.
            var probe = Path.Combine(AppDir, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>下载发布包到新的工作目录并解到其下 files\，返回工作目录；失败抛异常。</summary>
    public static async Task<string> DownloadAndStageAsync(UpdateInfo info)
    {
        // Each call gets its own GUID-named folder, so two stagings never share one. This method
        // does not delete the folder.
        var workDir = Path.Combine(Path.GetTempPath(), "TorveRia-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        var zipPath = Path.Combine(workDir, "package.zip");
        // ResponseHeadersRead streams the body into the file instead of buffering the whole zip in
        // memory. The using block closes the file before extraction opens it.
        using (var resp = await Http.GetAsync(info.PackageUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(zipPath);
            await resp.Content.CopyToAsync(fs);
        }
        // The target folder is fresh, so no existing file gets in the way of extraction. The zip
        // is then deleted, leaving only files\ to be copied over the program.
        ZipFile.ExtractToDirectory(zipPath, Path.Combine(workDir, "files"));
        File.Delete(zipPath);
        return workDir;
    }

    /// <summary>
    /// 写更新脚本到工作目录并启动：等本进程退出，把 files\ 复制到程序目录，再启动程序。
    /// elevate 时以管理员身份运行；用户拒绝授权返回 false。
    /// </summary>
    public static bool LaunchUpdater(string workDir, bool elevate)
    {
        // ProcessPath is the running executable; the fixed name under AppDir is used only when
        // ProcessPath is null.
        var exe = Environment.ProcessPath ?? Path.Combine(AppDir, "TorveRia.exe");
        var script = Path.Combine(workDir, "update.cmd");
        var files = Path.Combine(workDir, "files");
        // The loop checks tasklist once a second until this PID is gone, so xcopy overwrites files
        // only after the process has exited. /E includes subfolders and /Y overwrites without
        // asking. The script is written without a byte-order mark so cmd does not read one as part
        // of the first line.
        File.WriteAllText(script,
            "@echo off\r\n" +
            // 脚本按 UTF-8 写出：先把控制台切到 UTF-8，中文路径才不会乱
            "chcp 65001 >nul\r\n" +
            ":wait\r\n" +
            $"tasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            $"xcopy \"{files}\\*\" \"{AppDir}\\\" /E /Y /Q >nul\r\n" +
            $"start \"\" \"{exe}\"\r\n", new UTF8Encoding(false));
        // UseShellExecute is required for the runas verb to show the elevation prompt. An empty
        // verb starts the script normally.
        var psi = new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            Verb = elevate ? "runas" : "",
        };
        try { Process.Start(psi); return true; }
        // 1223 = ERROR_CANCELLED：用户在 UAC 确认框里点了「否」
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
    }

    /// <summary>提交意见反馈；失败时 info 是给用户看的原因。</summary>
    public static async Task<(bool ok, string info)> SendFeedbackAsync(string name, string contact, string message)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { name, contact, message });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // Unlike CheckAsync, this builds the URL by concatenation, so the path is always
            // appended after ServerBase.
            using var resp = await Http.PostAsync(ServerBase.TrimEnd('/') + "/api/feedback", content);
            return resp.IsSuccessStatusCode ? (true, "")
                : (false, Loc.L($"提交失败（服务器返回 {(int)resp.StatusCode}），请稍后再试。", $"Sending failed (server returned {(int)resp.StatusCode}); please try again later."));
        }
        catch (Exception ex)
        {
            return (false, Loc.L("提交失败（网络不通或服务器无响应）：", "Sending failed (no network or server not responding): ") + ex.Message);
        }
    }
}
