/*
 * Fetches chart metadata indexes over HTTP, keeps the last good copy of two of them in a local
 * cache folder, ranks airports for a search query, builds PDF download links and posts community
 * uploads. LoadAsync first reads current.json to learn the index file name; LoadCnAsync fetches
 * index-cn.json directly. Each writes the fetched JSON to its own cache file only after it
 * deserializes with at least one airport, so an empty or broken response never replaces a good
 * cache. Search works on an index these loaders return. Fetches share one static HttpClient with a
 * 25-second timeout; the upload uses its own client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorveRia;

/// <summary>航图库元数据的一条航图引用。"n"=航图名（"ILS OR LOC RWY 27"）, "p"=PDF 文件名。</summary>
public sealed class ChartRef
{
    [System.Text.Json.Serialization.JsonPropertyName("n")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("p")] public string Pdf { get; set; } = "";
}

/// <summary>一个机场及其航图（按分组）。解析数据来自 FAA d-TPP 官方周期索引。</summary>
public sealed class ChartAirport
{
    [System.Text.Json.Serialization.JsonPropertyName("icao")] public string Icao { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("ident")] public string Ident { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("city")] public string City { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("state")] public string State { get; set; } = "";
    /// <summary>
    /// Group name mapped to that group's charts; a missing "charts" property leaves an empty
    /// dictionary instead of null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("charts")]
    public Dictionary<string, List<ChartRef>> Charts { get; set; } = new();
}

/// <summary>内置美国计划航图的完整元数据索引。</summary>
public sealed class ChartIndex
{
    [System.Text.Json.Serialization.JsonPropertyName("cycle")] public string Cycle { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("from_edate")] public string FromE { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("to_edate")] public string ToE { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("airports")] public List<ChartAirport> Airports { get; set; } = new();
}

/// <summary>
/// 内置航图库：服务器托管的美国计划航图。
/// 元数据索引在线拉，拉不到就用本地缓存（Offline = true）。
/// </summary>
public static class ChartLibrary
{
    public const string ServerBase = "https://dl.chartstore.example/charts";
    /// <summary>站点域名：社区共享索引、共享文件和上传走这里。</summary>
    public const string SiteBase = "https://portal.chartstore.example";
    /// <summary>
    /// One client reused by every fetch; a request running past 25 seconds throws and is handled
    /// like any other failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Recomputed on each access; resolves to LocalApplicationData/TorveRia/charts.
    /// </summary>
    public static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveRia", "charts");

    /// <summary>
    /// 加载索引：服务器 current.json 指向的当前索引 → 本地缓存（返回 Offline = true）。
    /// </summary>
    public static async Task<(ChartIndex? Index, bool Offline)> LoadAsync()
    {
        // CreateDirectory does nothing if the folder exists, and it lets the cache write below
        // succeed on first run.
        Directory.CreateDirectory(CacheDir);
        var cachedIndex = Path.Combine(CacheDir, "index.json");
        try
        {
            // current.json 指明当前周期的索引文件名
            var curTxt = await Http.GetStringAsync($"{ServerBase}/current.json");
            using (var cur = JsonDocument.Parse(curTxt))
            {
                // A missing or non-string "index" property throws here, which skips straight to
                // the cache path.
                var file = cur.RootElement.GetProperty("index").GetString() ?? "";
                var json = await Http.GetStringAsync($"{ServerBase}/{file}");
                var idx = JsonSerializer.Deserialize<ChartIndex>(json, JsonOpts);
                if (idx != null && idx.Airports.Count > 0)
                {
                    // If this write throws, the freshly fetched index is dropped and the cached
                    // copy is tried instead.
                    await File.WriteAllTextAsync(cachedIndex, json);
                    return (idx, false);
                }
            }
        } catch { }
        try
        {
            if (File.Exists(cachedIndex))
            {
                var cached = JsonSerializer.Deserialize<ChartIndex>(await File.ReadAllTextAsync(cachedIndex), JsonOpts);
                if (cached != null && cached.Airports.Count > 0) return (cached, true);
            }
        } catch { }
        // Offline is false here even though nothing was loaded, so callers must check Index for
        // null first.
        return (null, false);
    }

    /// <summary>按精确匹配、前缀匹配、名称/城市包含的顺序返回，最多 80 条。</summary>
    public static List<ChartAirport> Search(ChartIndex index, string query)
    {
        // Only the query is upper-cased; stored fields are compared as they are, so matching
        // depends on the index holding upper-case values.
        query = (query ?? "").Trim().ToUpperInvariant();
        if (query.Length == 0) return new List<ChartAirport>();
        var exact = new List<ChartAirport>();
        var prefix = new List<ChartAirport>();
        var loose = new List<ChartAirport>();
        foreach (var a in index.Airports)
        {
            // The else-if chain puts each airport in its best tier only; query "KS" puts ident
            // "KSFO" in prefix, not also in loose.
            if (a.Icao == query || a.Ident == query) exact.Add(a);
            else if (a.Icao.StartsWith(query) || a.Ident.StartsWith(query)) prefix.Add(a);
            else if (a.Name.Contains(query) || a.City.Contains(query)) loose.Add(a);
        }
        // Tiers are joined before the 80 cap, so exact matches are never cut in favour of weaker
        // ones; index order is kept within each tier.
        return exact.Concat(prefix).Concat(loose).Take(80).ToList();
    }

    /// <summary>
    /// 本地 TAC 索引（index-cn.json）：在线拉，拉不到就用本地缓存（Offline = true）。
    /// </summary>
    public static async Task<(ChartIndex? Index, bool Offline)> LoadCnAsync()
    {
        Directory.CreateDirectory(CacheDir);
        // A separate cache file, so this index and the one from LoadAsync never overwrite each
        // other.
        var cachedIndex = Path.Combine(CacheDir, "index-cn.json");
        try
        {
            var json = await Http.GetStringAsync($"{ServerBase}/index-cn.json");
            var idx = JsonSerializer.Deserialize<ChartIndex>(json, JsonOpts);
            if (idx != null && idx.Airports.Count > 0)
            {
                await File.WriteAllTextAsync(cachedIndex, json);
                return (idx, false);
            }
        } catch { }
        try
        {
            if (File.Exists(cachedIndex))
            {
                var cached = JsonSerializer.Deserialize<ChartIndex>(await File.ReadAllTextAsync(cachedIndex), JsonOpts);
                if (cached != null && cached.Airports.Count > 0) return (cached, true);
            }
        } catch { }
        return (null, false);
    }

    /// <summary>
    /// Parts are inserted without escaping; PdfUrl("C1", "a.PDF") gives ServerBase/pdf/C1/a.PDF.
    /// </summary>
    public static string PdfUrl(string cycle, string pdf)
        => $"{ServerBase}/pdf/{cycle}/{pdf}";

    /// <summary>TAC 航图服务器直链：pdf-cn/{ICAO}/{PDF}。</summary>
    public static string CnPdfUrl(string icao, string pdf)
        => $"{ServerBase}/pdf-cn/{icao}/{pdf}";
    /// <summary>
    /// Points at the FAA d-TPP directory rather than ServerBase, with the same cycle/file layout.
    /// </summary>
    public static string FaaUrl(string cycle, string pdf)
        => $"https://aeronav.faa.gov/d-tpp/{cycle}/{pdf}";

    /// <summary>社区上传文件的直链。</summary>
    public static string SharedFileUrl(string id)
        => $"{SiteBase}/api/charts/file/{id}";

    /// <summary>拉社区共享索引 /api/charts/shared（形状与官方 index.json 相同）。
    /// 拉不到返回 null。</summary>
    public static async Task<ChartIndex?> LoadSharedAsync()
    {
        try
        {
            var json = await Http.GetStringAsync($"{SiteBase}/api/charts/shared");
            var idx = JsonSerializer.Deserialize<ChartIndex>(json, JsonOpts);
            // An empty index counts as a failure, and nothing here is cached.
            return idx != null && idx.Airports.Count > 0 ? idx : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 匿名社区上传：JSON 提交 icao/name/group/uploader 与 base64 的 PDF 到 /api/charts/upload。
    /// 成功返回 (true, "ok")，失败返回 (false, 原因)。
    /// </summary>
    public static async Task<(bool Ok, string Message)> UploadChartAsync(
        string icao, string name, string group, string uploader, byte[] pdf)
    {
        try
        {
            // Gives the upload 120 seconds instead of the shared client's 25; the client is
            // disposed when the method returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // 用 JSON base64 提交 PDF，而非 multipart。
            var body = JsonSerializer.Serialize(new
            {
                icao, name, group, uploader,
                pdf = Convert.ToBase64String(pdf),
                html = "",
            });
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var resp = await http.PostAsync($"{SiteBase}/api/charts/upload", content);
            var text = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Success needs both a 2xx status and a JSON "ok" that is true; a non-boolean "ok"
                // throws and is caught below.
                if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    return (true, "ok");
                if (doc.RootElement.TryGetProperty("error", out var e))
                    return (false, e.GetString() ?? "error");
            }
            catch { }
            // Reached when the body is not JSON or has neither a true "ok" nor an "error", so a
            // 2xx reply can still come back as a failure such as "HTTP 200".
            return (false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
