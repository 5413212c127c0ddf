/*
 * Discovers serial-port modules, registers them and turns their semicolon-terminated messages into
 * button and encoder events, while also sending output commands to them. Start launches three
 * loops on one token. The scan loop probes each new port by sending "9;" and waiting for a "10,…"
 * reply, then registers the connection in both dictionaries. The poll loop reads every port every
 * 200 ms and splits the text into messages for Dispatch. The health loop pings or drops silent
 * modules, and HandleLost removes a port so the next scan can probe it again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorveRia.Services;

/// <summary>
/// USB 模块管理：自动扫描串口 → 探测识别模块 → 事件回调 + 接收卡 LED 命令。
/// 模块协议（实测固件）：前面板开关=编码器消息 6,x1,x2,o（o 0左 1左快 2右 3右快，左右反相）。
/// </summary>
public sealed class ModuleManager : IDisposable
{
    /// <summary>
    /// Per-port state; it is shared by the probe, the DataReceived handler, the poll loop and the
    /// health loop.
    /// </summary>
    private sealed class Conn
    {
        public required SerialPort Port;
        /// <summary>
        /// Stays null until the probe parses a "10," reply; until then OnData only buffers and
        /// nothing is dispatched.
        /// </summary>
        public ModuleInfo? Info;
        /// <summary>
        /// Holds unfinished message text between reads and also serves as the lock for every read
        /// and parse on this port.
        /// </summary>
        public readonly StringBuilder Rx = new();
        /// <summary>
        /// Refreshed only by a "10," message in Dispatch and at the end of a successful probe.
        /// </summary>
        public DateTime LastInfoUtc = DateTime.UtcNow;   // 最近一次收到合法模块回应（35s 主动握手超时检测用）
    }

    private readonly Dictionary<string, Conn> _byPort = new();                       // COM 口 → 连接
    /// <summary>
    /// Several ports can report the same module name, so the group key taken from the USB topology
    /// keeps them apart.
    /// </summary>
    private readonly Dictionary<(string Group, string Module), Conn> _byKey = new(); // 认区键 → 连接
    /// <summary>
    /// Stops a second scan from probing a port whose probe, which takes up to about two seconds,
    /// has not finished.
    /// </summary>
    private readonly HashSet<string> _probing = new();                               // 正在探测中的 COM 口
    private CancellationTokenSource? _scanCts;

    public event Action<ModuleInfo>? ModuleReady;
    public event Action<ModuleInfo>? ModuleLost;
    public event Action<string, string, string, int>? ButtonEvent;   // 组键, 模块, 功能名, 0按下/255松开
    public event Action<string, string, string, int>? EncoderEvent;  // 组键, 模块, 功能名, 0左/1左快/2右/3右快
    public event Action<string>? Log;

    /// <summary>
    /// Built from a snapshot, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<ModuleInfo> Modules =>
        Conns().Where(c => c.Info != null).Select(c => c.Info!).ToList();

    // _byPort / _byKey 由界面线程、串口事件线程与探测续体共用：读写都在 _byPort 锁内，遍历用快照
    private List<Conn> Conns() { lock (_byPort) return _byPort.Values.ToList(); }

    public void Start()
    {
        // Each loop ends when this token is cancelled, because the cancelled Task.Delay throws and
        // breaks the loop.
        _scanCts = new CancellationTokenSource();
        _ = ScanLoop(_scanCts.Token);
        _ = PollLoop(_scanCts.Token);   // 主动轮询（直接读串口，不依赖 DataReceived 事件）
        _ = HealthLoop(_scanCts.Token); // 连接健康：主动握手测活，失联就重连
    }

    /// <summary>连接健康：每 10 秒检查，超 12 秒无回应就太送 9 测活，
    /// 35 秒仍无回应判定死连接（疑似睡眠唤醒后失联）主动重连。</summary>
    private async Task HealthLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                foreach (var conn in Conns())
                {
                    if (conn.Info == null) continue;
                    double idle = (DateTime.UtcNow - conn.LastInfoUtc).TotalSeconds;
                    // Example: the last reply came at t=0 and checks run every 10 s; the check at
                    // about t=20 writes "9;", and if no "10," reply refreshes the time, the check
                    // at about t=40 sees more than 35 s and drops the connection.
                    if (idle > 35)
                    {
                        Log?.Invoke($"模块 {conn.Info.Name} 超过 35 秒无回应（疑似睡眠唤醒后失联），重新认区…");
                        HandleLost(conn);
                    }
                    else if (idle > 12)
                    {
                        // 协议 9：写失败即重连
                        try { conn.Port.Write("9;"); } catch { HandleLost(conn); }
                    }
                }
            }
            catch { }
            try { await Task.Delay(10_000, ct); }
            catch { break; }
        }
    }

    /// <summary>手动重置全部模块：已认区的关端口让扫描重开重认；
    /// 只开端口未认区的直接关端口（不留半开串口 → 闪退/认区假象）。扫描器会按组合键认回。</summary>
    public void ForceRescan()
    {
        foreach (var conn in Conns())
        {
            if (conn.Info != null)
                HandleLost(conn);   // 已认区：触发重认流程（ALIVE/USB 重置 + 组键认回，身份稳定）
            else
            {
                try { conn.Port.Close(); } catch { }   // 只开未认区：关端口留下次探测机会
            }
        }
        Log?.Invoke("已重置全部模块连接，重新扫描认区…");
    }

    /// <summary>主动轮询：循环直接读串口，不依赖 DataReceived 事件
    /// （HID 转接卡环境下事件投递不可靠，曾导致模块"检测不到"）。</summary>
    private async Task PollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                foreach (var conn in Conns())
                    try { OnData(conn); } catch { }
            }
            catch { }
            try { await Task.Delay(200, ct); }
            catch { break; }
        }
    }

    /// <summary>扫描新端口 → 探测 → 认区。4 秒重扫补漏（扫描不交错跑，避免端口竞争判废探测）。</summary>
    private async Task ScanLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ports = SerialPort.GetPortNames();
                foreach (var port in ports)
                {
                    // Registered ports are skipped, so only ports that are new or were dropped get
                    // probed again.
                    lock (_byPort) if (_byPort.ContainsKey(port)) continue;
                    // 续体在线程池上移除，_probing 的读写都加锁
                    lock (_probing) if (!_probing.Add(port)) continue;
                    // The port leaves _probing when the probe ends, whether it succeeded, gave up
                    // or threw.
                    _ = ProbePort(port).ContinueWith(_ => { lock (_probing) _probing.Remove(port); });
                }
            }
            catch { }
            try { await Task.Delay(4000, ct); }
            catch { break; }
        }
    }

    /// <summary>对单个端口探测：开口 → 请求基础信息 → 收到模块信息即认区（端口对外零占用）。</summary>
    private async Task ProbePort(string portName)
    {
        Conn? conn = null;
        try
        {
            // DTR is raised when the port opens, and the 500 ms timeouts stop a write to a stuck
            // port from blocking.
            var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                DtrEnable = true, ReadTimeout = 500, WriteTimeout = 500
            };
            conn = new Conn { Port = port };
            port.DataReceived += (_, _) => OnData(conn);
            port.Open();
            port.Write("9;");
            string? infoLine = null;
            // At most 20 checks 50 ms apart, about one second, and the loop stops as soon as a
            // whole "10,…;" reply is in the buffer.
            for (int waited = 0; waited < 1000 && infoLine == null; waited += 50)
            {
                await Task.Delay(50);
                lock (conn.Rx)
                {
                    string all = conn.Rx.ToString();
                    int i = all.IndexOf("10,", StringComparison.Ordinal);   // 兼容 ALIVE 原广播文（0x08，开头非 "10,"）
                    if (i >= 0)
                    {
                        int semi = all.IndexOf(';', i);
                        // The reply counts only once its closing semicolon has arrived; a partial
                        // reply is checked again on the next pass.
                        if (semi > i) infoLine = all.Substring(i, semi - i);
                    }
                }
            }
            // A port that gives no reply is closed and never registered, so the next scan can try
            // it again.
            if (infoLine == null) { try { port.Close(); } catch { } return; }

            // 协议 10：「命令将返回 模块类型,模块名字,序列号(无就输出MCU-1),版本号」
            var f = infoLine.Split(',');
            // Example: "10,T,N,S,V" splits into five fields, giving Type T, Name N, Serial S and
            // Version V; the Version field is optional.
            if (f.Length < 4) { try { port.Close(); } catch { } return; }
            var info = new ModuleInfo
            {
                PortName = portName, Type = f[1].Trim(), Name = f[2].Trim(),
                Serial = f[3].Trim(), Version = f.Length > 4 ? f[4].Trim() : "",
                GroupKey = UsbTopology.GroupKeyFor(portName)
            };
            conn.Info = info;
            // Drops the text of the probe reply so it is not dispatched as events once Info is
            // set.
            lock (conn.Rx) { conn.Rx.Clear(); }
            lock (_byPort) _byPort[portName] = conn;
            // A later connection with the same group and name replaces the earlier one in _byKey.
            lock (_byPort) _byKey[(info.GroupKey, info.Name)] = conn;
            try { port.Write("12;"); } catch { }              // ② 12,模块类型
            // Info is already set here, so replies that arrive during this wait go through
            // Dispatch, and whatever text is left over is then cleared.
            await Task.Delay(700);                              // ③ 等 11/12 回应
            lock (conn.Rx) { conn.Rx.Clear(); }
            try { port.Write("18,0;"); } catch { }              // ④ 18,0 关闭上送（真正探针）：HC164 类
                                                                // 只收命令不回 14，这一步断连 = 已确认活着

            conn.LastInfoUtc = DateTime.UtcNow;
            Log?.Invoke($"模块认区：{portName} → {info.Name}（{info.Serial}，固件 {info.Version}）");
            ModuleReady?.Invoke(info);
        }
        catch
        {
            // On any failure the port is closed; conn is null only if the SerialPort constructor
            // threw.
            try { conn?.Port.Close(); } catch { }
        }
    }

    private void OnData(Conn conn)
    {
        // 读与追加在同一把锁里：DataReceived 与轮询同时读同一口时，数据块按读出的顺序拼接
        lock (conn.Rx)
        {
            string data;
            try { data = conn.Port.ReadExisting(); }
            catch { if (conn.Info != null) HandleLost(conn); return; }
            if (string.IsNullOrEmpty(data)) return;
            conn.Rx.Append(data);
            if (conn.Info == null) return;   // 认区完成前不派发
            string all = conn.Rx.ToString();
            int start = 0, semi;
            // Example: with the buffer holding "7,3,0;6,1", "7,3,0" is dispatched and "6,1" stays
            // buffered until the rest arrives.
            while ((semi = all.IndexOf(';', start)) >= 0)
            {
                string msg = all.Substring(start, semi - start).Trim();
                start = semi + 1;
                if (msg.Length > 0) Dispatch(conn, msg);
            }
            conn.Rx.Clear();
            if (start < all.Length) conn.Rx.Append(all.Substring(start));
        }
    }

    private void Dispatch(Conn conn, string msg)
    {
        if (conn.Info == null) return;   // 认区完成前不派发
        // A "10," reply only proves the module is alive, and it raises no event.
        if (msg.StartsWith("10,")) { conn.LastInfoUtc = DateTime.UtcNow; return; }

        var parts = msg.Split(',');
        // Anything other than at least three fields with an integer third field is only logged.
        if (parts.Length < 3 || !int.TryParse(parts[2].Trim(), out int value))
        {
            // 标题行/无法识别分类的消息原样打出：保证每条 USB 消息都有据可查（除 10 认区回应外）
            if (!msg.StartsWith("10,")) Log?.Invoke($"模块原始消息（{conn.Info.Name}）：{msg}");
            return;
        }
        string func = parts[1].Trim();   // 协议：第二段是"序号"（开关=序号,输入…按钮=名字），显示名稍后解析

        // In the log, value 0 means pressed and any other value means released.
        if (parts[0] == "7")
        {
            Log?.Invoke($"输入 {conn.Info.Name} · {func} · {(value == 0 ? "按下" : "松开")}");
            ButtonEvent?.Invoke(conn.Info.GroupKey, conn.Info.Name, func, value);
        }
        else if (parts[0] == "6")
        {
            string[] dirs = { "左", "左快", "右", "右快" };   // 0左 1左快 2右 3右快
            // The clamp only keeps the log index in range; the event receives the raw value.
            Log?.Invoke($"输入 {conn.Info.Name} · {func} · {dirs[System.Math.Clamp(value, 0, 3)]}");
            EncoderEvent?.Invoke(conn.Info.GroupKey, conn.Info.Name, func, value);
        }
        // 其余类型的消息原样打出
        else if (!msg.StartsWith("10,"))
            Log?.Invoke($"模块原始消息（{conn.Info.Name}）：{msg}");
    }

    /// <summary>发送单个输出命令 2,0,值。HID 转接卡上 2 无回应，
    /// 写入成功即视为已下发（不做回应匹配，否则每条都超时）。</summary>
    public bool SetOutput(string groupKey, string moduleName, int value)
    {
        Conn? conn;
        // The lookup happens under the lock and the write happens outside it; false means the
        // module is not registered or the write failed, and a failed write also drops the
        // connection.
        lock (_byPort) if (!_byKey.TryGetValue((groupKey, moduleName), out conn)) return false;
        try { conn.Port.Write($"2,0,{value};"); return true; }
        catch { HandleLost(conn); return false; }
    }

    /// <summary>复位用（全亮=240/全灭=0）：只推已连接的硬件，缺席模块安静跳过。</summary>
    public void SetOutputAll(string moduleName, int value)
    {
        List<KeyValuePair<(string Group, string Module), Conn>> keys;
        // A snapshot is taken because SetOutput takes the lock again, and a failed write removes
        // entries from _byKey.
        lock (_byPort) keys = _byKey.Where(kv => kv.Key.Module == moduleName).ToList();
        foreach (var kv in keys)
            SetOutput(kv.Key.Group, moduleName, value);
    }

    /// <summary>保活：向全部已认区模块发送 18,0（写失败静默跳过），节奏由调用方决定。</summary>
    public void SendKeepAliveAll()
    {
        foreach (var conn in Conns())
        {
            if (conn.Info == null) continue;
            try { conn.Port.Write("18,0;"); } catch { }
        }
    }

    /// <summary>某认区键的模块是否已连接（用于复位自检判定"可能未连接"）。</summary>
    public bool HasModule(string groupKey, string moduleName)
    { lock (_byPort) return _byKey.ContainsKey((groupKey, moduleName)); }

    /// <summary>是否有任一组合键下名为该名字的模块已连接（自检兜底用）。</summary>
    public bool HasAnyModule(string moduleName)
    { lock (_byPort) return _byKey.Keys.Any(k => k.Module == moduleName); }

    private void HandleLost(Conn conn)
    {
        // A connection that was never registered has nothing to remove, so it is ignored.
        if (conn.Info == null) return;
        lock (_byPort) _byPort.Remove(conn.Info.PortName);
        var key = (conn.Info.GroupKey, conn.Info.Name);
        // The key is removed only if it still points to this connection, so a newer connection
        // with the same group and name stays registered.
        lock (_byPort) if (_byKey.TryGetValue(key, out var c) && c == conn) _byKey.Remove(key);
        try { conn.Port.Close(); } catch { }
        Log?.Invoke($"模块掉线：{conn.Info.Name}（{conn.Info.PortName}）");
        ModuleLost?.Invoke(conn.Info);
    }

    public void Dispose()
    {
        // Stops all three loops; ports are then closed and the maps cleared without raising
        // ModuleLost.
        _scanCts?.Cancel();
        foreach (var conn in Conns())
            try { conn.Port.Close(); } catch { }
        lock (_byPort) { _byPort.Clear(); _byKey.Clear(); }
    }
}
