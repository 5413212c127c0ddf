/*
 * Test helpers: a polling wait, a factory that wires a BackendHost to a MappingEngine loaded with
 * the mapping JSON shipped beside the test binaries, and a loopback UDP endpoint that stands in
 * for X-Plane. FakeXPlane starts its receive loop in the constructor, keeps every datagram, and
 * answers each RREF request with its current Value. Dispose closes the socket, which makes the
 * pending receive throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorveRia.Services;

namespace TorveRia.Tests;

internal static class Wait
{
    /// <summary>每 20 ms 查一次条件，最多等 ms 毫秒；到时仍不成立就让测试失败。</summary>
    public static async Task Until(Func<bool> cond, int ms = 8000)
    {
        // The condition runs before every delay, so one that already holds returns at once; the
        // timeout is only checked after a false result, so the real wait can overrun ms by about
        // one 20 ms delay.
        for (var t = DateTime.UtcNow; !cond(); await Task.Delay(20))
            if ((DateTime.UtcNow - t).TotalMilliseconds > ms) throw new TimeoutException("condition not met in time");
    }
}

internal static class Shipped
{
    public static string Mapping => Path.Combine(AppContext.BaseDirectory, "xg1000-mapping.json");
    public static string Layout => Path.Combine(AppContext.BaseDirectory, "panel-layout.json");

    /// <summary>与 MainWindow 相同的接法：BackendHost + 载入随程序发布映射表的 MappingEngine。</summary>
    public static (BackendHost backend, MappingEngine engine) Engine()
    {
        var backend = new BackendHost();
        var engine = new MappingEngine(backend);
        engine.Load(Mapping);
        return (backend, engine);
    }
}

/// <summary>
/// 代替 X-Plane 的本机 UDP 端点：回应每个 RREF 订阅（值为 Value），记下收到的每个数据包。
/// </summary>
internal sealed class FakeXPlane : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, and Port reads it back so a test can point the
    /// backend at it.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly List<byte[]> _packets = new();
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public float Value { get; set; }

    public FakeXPlane() => _ = Task.Run(Loop);

    /// <summary>
    /// Hands back a copy taken under the lock, so callers can enumerate it while the loop keeps
    /// adding packets.
    /// </summary>
    public List<byte[]> Packets { get { lock (_packets) return _packets.ToList(); } }

    private async Task Loop()
    {
        while (true)
        {
            UdpReceiveResult r;
            // Any receive failure, including the one raised after Dispose closes the socket, ends
            // the loop without an error.
            try { r = await _udp.ReceiveAsync(); } catch { return; }
            lock (_packets) _packets.Add(r.Buffer);
            // RREF 请求：5 字节头 + int 频率 + int id + 名字；应答：5 字节头 + (int id, float 值)
            if (Encoding.ASCII.GetString(r.Buffer, 0, 4) == "RREF" && r.Buffer.Length >= 13)
            {
                var reply = new byte[13];
                Encoding.ASCII.GetBytes("RREF").CopyTo(reply, 0);
                // Copies request bytes 9–12 (the id, after the 5-byte header and 4-byte frequency)
                // to reply bytes 5–8; the float value then fills bytes 9–12, giving 13 bytes in
                // all.
                Array.Copy(r.Buffer, 9, reply, 5, 4);
                BitConverter.GetBytes(Value).CopyTo(reply, 9);
                // A failed reply is dropped so the loop keeps receiving.
                try { await _udp.SendAsync(reply, reply.Length, r.RemoteEndPoint); } catch { }
            }
        }
    }

    public void Dispose() => _udp.Dispose();
}
