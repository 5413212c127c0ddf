// 替身（stand-in）：TorveRia 的更新 / 反馈服务器拿不到，这里是一个只在 127.0.0.1 上监听的小实现，
// 提供 UpdateService 用到的三个接口：
//   GET  /api/update/latest   → {"version","notes","url"} 最新版清单
//   GET  /api/update/package  → 发布目录打成的 zip
//   POST /api/feedback        → 收下一条反馈（JSON），留在 Feedback 里
// 测试在进程内启动它，并把 UpdateService.ServerBase 指向它。
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TorveRia.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _package;
    private readonly string _manifest;
    private readonly List<string> _feedback = new();

    /// <summary>服务器地址，形如 http://127.0.0.1:54321（给 UpdateService.ServerBase 用）。</summary>
    public string BaseUrl { get; }

    /// <summary>收到的反馈原文（JSON）。</summary>
    public IReadOnlyList<string> Feedback { get { lock (_feedback) return _feedback.ToList(); } }

    public UpdateServer(string releaseDir, string version, string notes = "")
    {
        using (var ms = new MemoryStream())
        {
            ZipFile.CreateFromDirectory(releaseDir, ms);
            _package = ms.ToArray();
        }
        _manifest = JsonSerializer.Serialize(new { version, notes, url = "api/update/package" });
        // 先让系统分一个空闲端口
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeLoop);
    }

    private async Task ServeLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var (method, path) = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath);
        if (method == "GET" && path == "/api/update/latest") Write(ctx, Encoding.UTF8.GetBytes(_manifest), "application/json");
        else if (method == "GET" && path == "/api/update/package") Write(ctx, _package, "application/zip");
        else if (method == "POST" && path == "/api/feedback")
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            lock (_feedback) _feedback.Add(body);
            Write(ctx, Encoding.UTF8.GetBytes("{\"ok\":true}"), "application/json");
        }
        else ctx.Response.StatusCode = 404;
    }

    private static void Write(HttpListenerContext ctx, byte[] data, string type)
    {
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
