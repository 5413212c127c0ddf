/*
 * Talks to X-Plane over UDP: one socket sends RREF subscriptions, DREF writes and CMND commands to
 * the target endpoint and receives RREF replies, while a second socket listens for BECN beacons.
 * Start launches two receive loops and a supervise loop on the thread pool, all ended by one
 * cancellation token that Dispose cancels. The receive loop stamps probe and beacon arrival times
 * and caches subscribed values. The supervise loop resends subscriptions every five seconds,
 * derives the connected state from those stamps, and while connected reads Log.txt to classify the
 * loaded aircraft and raise AircraftChanged. Action specs from SendRpn run under the
 * _subscriptions lock, which also guards the value cache shared with the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorveRia.Services;

/// <summary>
/// X-Plane 后端——原生 UDP 协议：
///   • RREF  订阅数据参考
///   • DREF  写数据参考
///   • CMND  执行 Command
/// 活性：BECN 信标 239.255.1.1:49707 + 探测 dataref 的 RREF 应答。
/// 机型：读取 X-Plane Log.txt 解析当前加载的 .acf。
/// </summary>
public sealed class XPlaneBackend : ISimBackend
{
    public string Kind => "xplane";
    public bool IsConnected => _connected;
    /// <summary>
    /// Starts as plain "X-Plane" and is replaced from the receive thread once a beacon yields major
    /// version 11 or 12.
    /// </summary>
    public string SimName { get; private set; } = "X-Plane";

    /// <summary>目标 IP 或主机名。</summary>
    public string TargetHost { get; set; } = "127.0.0.1";
    /// <summary>数据收发端口，默认 49000。</summary>
    public int TargetPort { get; set; } = 49000;
    /// <summary>
    /// Local port the beacon socket binds to, with ReuseAddress set before the bind.
    /// </summary>
    public int BeaconPort { get; set; } = 49707;

    public event Action<bool>? ConnectionChanged;
    public event Action<string>? Log;
    public event Action<string>? AircraftChanged;
    /// <summary>
    /// Raised on the receive thread for every (id, value) pair in an RREF reply, including the
    /// probe id, after any subscribed value has been cached.
    /// </summary>
    public event Action<int, float>? DatarefValue;

    /// <summary>
    /// _data sends every outgoing packet and also receives the RREF replies, so replies return to
    /// its local port; _beacon only listens.
    /// </summary>
    private UdpClient? _data, _beacon;
    /// <summary>
    /// Null when TargetHost could not be resolved; then _targetEp is null too, SendRaw drops every
    /// packet, and the receive loop accepts replies from any source.
    /// </summary>
    private IPAddress? _targetAddr;
    private IPEndPoint? _targetEp;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// UTC tick stamps written by the receive thread with Interlocked and read the same way by the
    /// supervise loop; zero until the first probe reply or beacon.
    /// </summary>
    private long _lastProbeTicks, _lastBeaconTicks;
    /// <summary>
    /// Written only by SuperviseLoop; SendRpn and IsConnected read its latest verdict.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// _logPath caches the found Log.txt and is cleared on read failure; _lastAircraftId keeps the
    /// last announced id so an unchanged aircraft is not reported twice, and is cleared on
    /// disconnect.
    /// </summary>
    private string? _logPath, _lastAircraftId;
    private long _lastLogCheckTicks;
    /// <summary>
    /// Process-wide cache of .acf scan results keyed by full path, shared by all instances and only
    /// touched under XpScanLock; negative results are cached as well.
    /// </summary>
    private static readonly Dictionary<string, bool> XpScanCache = new();
    private static readonly object XpScanLock = new();
    /// <summary>
    /// Tick stamp of the latest transition to connected; zero while disconnected, which holds back
    /// the detection warning.
    /// </summary>
    private long _connectedSinceTicks;
    /// <summary>
    /// Limits the detection warning to one per connection until a detection succeeds.
    /// </summary>
    private bool _detectWarned;
    /// <summary>
    /// Reason text from FindLogPath or DetectAircraft, passed on in the "xp:none:" event.
    /// </summary>
    private string? _detectDiag;
    /// <summary>
    /// Subscription table id → dataref, resent every five seconds; the object also serves as the
    /// lock for _stepIds and _stepCache.
    /// </summary>
    private readonly Dictionary<int, string> _subscriptions = new();
    /// <summary>
    /// Reply id reserved for the liveness probe; any reply with this id refreshes _lastProbeTicks.
    /// </summary>
    private const int ProbeId = 9001;
    /// <summary>活性探测 dataref。</summary>
    private const string ProbeRef = "sim/time/total_running_time_sec";

    // ── ISimBackend ───────────────────────────────────────

    public void Start(IntPtr windowHandle)
    {
        // One token shared by both receive loops and the supervise loop, so cancelling it in
        // Dispose ends all three.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            _data = new UdpClient(AddressFamily.InterNetwork);
            // Resolution happens once here; changing TargetHost or TargetPort later does not
            // affect a running backend.
            _targetAddr = ResolveHost(TargetHost);
            _targetEp = _targetAddr != null ? new IPEndPoint(_targetAddr, TargetPort) : null;
            // Fire-and-forget; receive errors are handled inside the loop itself.
            _ = Task.Run(() => ReceiveLoop(_data, isBeacon: false, ct), ct);
        }
        catch (Exception ex) { Log?.Invoke("X-Plane 数据通道启动失败：" + ex.Message); }

        // Beacon setup is independent of the data channel: either can fail and be logged while the
        // other still runs.
        try
        {
            // 信标收听：multicast 239.255.1.1:49707
            _beacon = new UdpClient();
            // ReuseAddress has to be set before Bind to take effect on this socket.
            _beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _beacon.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
            // A failed multicast join is ignored; the socket stays bound and still receives
            // whatever reaches the port.
            try { _beacon.JoinMulticastGroup(IPAddress.Parse("239.255.1.1")); } catch { /* 非关键 */ }
            _ = Task.Run(() => ReceiveLoop(_beacon, isBeacon: true, ct), ct);
        }
        catch (Exception ex) { Log?.Invoke("X-Plane 信标监听启动失败：" + ex.Message); }

        // Started even if both sockets failed; with no replies the stamps stay zero and the
        // backend never reports connected.
        _ = Task.Run(() => SuperviseLoop(ct), ct);
    }

    /// <summary>本后端由自身 socket 线程驱动，无需泵送。</summary>
    public void PumpMessage() { }

    /// <summary>订阅 dataref（RREF），并记录以便定期重发订阅。</summary>
    public void Subscribe(int id, string dataref, int freqHz = 5)
    {
        // Reusing an id replaces the dataref that SuperviseLoop resends for it.
        // 订阅表与步进缓存由调用线程、接收线程与监督线程共用，都在 _subscriptions 锁内读写
        lock (_subscriptions) _subscriptions[id] = dataref;
        // Sent at once; SuperviseLoop resends it every five seconds, so a subscription made before
        // X-Plane is reachable takes effect later.
        SendRaw(BuildRref(dataref, freqHz, id));
    }

    /// <summary>规格：
    /// cmd:&lt;path&gt; 执行命令；set:&lt;dataref&gt;=&lt;v&gt; 写数据参考（浮点）；
    /// step:/tog:/cyc: 见各自的解析函数。多个规格以 `;` 分隔，依次执行。</summary>
    public void SendRpn(string action)
    {
        // Specs are dropped, not queued, while disconnected.
        if (!_connected || string.IsNullOrWhiteSpace(action)) return;
        // step/tog/cyc 的读-改-写与接收线程、监督线程共用订阅表和缓存，整批在锁内
        lock (_subscriptions) foreach (var spec in SplitSpecs(action)) SendOne(spec);
    }

    /// <summary>按 `;` 拆分规格。</summary>
    public static string[] SplitSpecs(string action)
        => action.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>相对步进状态：dataref → 订阅 id / 最近一次的值。</summary>
    private readonly Dictionary<string, int> _stepIds = new();
    private readonly Dictionary<string, float> _stepCache = new();
    /// <summary>
    /// Ids for step/tog/cyc subscriptions count up from 9100, one per distinct dataref, and are
    /// never released for the life of the instance.
    /// </summary>
    private int _nextStepId = 9100;

    /// <summary>
    /// Runs under the _subscriptions lock taken in SendRpn; prefixes match case-insensitively and
    /// anything unrecognised is logged and skipped.
    /// </summary>
    private void SendOne(string action)
    {
        if (action.StartsWith("cmd:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after "cmd:" is the command path, e.g. "cmd:sim/a/b" sends CMND carrying
            // "sim/a/b".
            var cmd = action[4..].Trim(); SendRaw(BuildCmnd(cmd));
        }
        else if (action.StartsWith("set:", StringComparison.OrdinalIgnoreCase))
        {
            var body = action[4..]; float v;
            // The last '=' splits name from value, so "set:ref=0.5" writes 0.5 to "ref"; eq > 0
            // rejects an empty name, and invariant culture makes "0,5" fail.
            int eq = body.LastIndexOf('=');
            if (eq > 0 && float.TryParse(body[(eq + 1)..].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v))
                SendRaw(BuildDref(body[..eq].Trim(), v));
            else Log?.Invoke("X-Plane 动作规格无效：" + action);
        }
        else if (action.StartsWith("step:", StringComparison.OrdinalIgnoreCase))
        {
            SendStep(action);
        }
        else if (action.StartsWith("tog:", StringComparison.OrdinalIgnoreCase))
        {
            SendToggle(action);
        }
        else if (action.StartsWith("cyc:", StringComparison.OrdinalIgnoreCase))
        {
            SendCycle(action);
        }
        else Log?.Invoke("X-Plane 动作规格无效：" + action);
    }

    /// <summary>解析 step: 规格。格式 <c>step:&lt;ref&gt;:&lt;Delta&gt;</c>；
    /// fractional=true 表示 Delta 含小数点。</summary>
    public static bool ParseStepSpec(string spec, out string dataref, out float delta,
                                     out bool fractional)
    {
        // Outputs are reset first so a false return leaves empty and zero values.
        dataref = ""; delta = 0; fractional = false;
        if (!spec.StartsWith("step:", StringComparison.OrdinalIgnoreCase)) return false;
        var body = spec[5..];
        // The last colon separates the delta, so the dataref may contain colons: "step:ref:-1"
        // gives ref, −1, fractional false, and "step:ref:0.1" sets fractional.
        int sep = body.LastIndexOf(':');
        if (sep <= 0) return false;
        var dStr = body[(sep + 1)..].Trim();
        // Fractional mode follows the text, not the value: a delta written "1.0" counts as
        // fractional and clamps to [0,1].
        fractional = dStr.Contains('.');
        if (!float.TryParse(dStr, NumberStyles.Float,
                CultureInfo.InvariantCulture, out delta)) return false;
        dataref = body[..sep].Trim();
        return dataref.Length > 0;
    }

    /// <summary>step: 计算函数（整数：round(current)+Δ 钳到 [0,12]；
    /// 分数：current+Δ 钳到 [0,1]）。</summary>
    public static float NextStepValue(float current, float delta, bool fractional)
    {
        // Integer mode rounds the current value first (MathF.Round sends halves to even) then
        // clamps: current 2.6, delta 1 gives 4; current 11.8, delta 1 gives 12.
        if (!fractional)
            return Math.Clamp(MathF.Round(current) + delta, 0f, 12f);
        // Fractional mode does not round: 0.95 + 0.1 = 1.05 is clamped to 1, and 0.05 − 0.1 to 0.
        return Math.Clamp(current + delta, 0f, 1f);
    }

    /// <summary>发送相对步进（DREF 写入）。</summary>
    private void SendStep(string action)
    {
        if (!ParseStepSpec(action, out var dataref, out var delta, out var fractional))
        { Log?.Invoke("X-Plane 动作规格无效：" + action); return; }
        // The first press on a new dataref only subscribes and sends nothing; later presses act
        // once a reply has filled the cache.
        if (!TryGetStepCurrent(dataref, out float cur)) return;
        float next = NextStepValue(cur, delta, fractional);
        // Caching the sent value before any reply lets quick repeated presses build on each other
        // instead of all starting from the last reported value; the next reply overwrites it.
        _stepCache[dataref] = next;
        SendRaw(BuildDref(dataref, next));
    }

    /// <summary>按需订阅 RREF 并取缓存值；首次仅订阅并返回 false。</summary>
    private bool TryGetStepCurrent(string dref, out float cur)
    {
        cur = 0f;
        // Called under the _subscriptions lock; Subscribe takes that lock again, which the monitor
        // allows on the same thread.
        if (!_stepIds.TryGetValue(dref, out int sid))
        {
            sid = _nextStepId++;
            _stepIds[dref] = sid;
            Subscribe(sid, dref, 5);
            return false;
        }
        // Having an id is not enough: until the first RREF reply for it arrives the cache has no
        // entry and this returns false.
        return _stepCache.TryGetValue(dref, out cur);
    }

    /// <summary>toggle: 规格——<c>tog:&lt;dataref&gt;:&lt;A&gt;:&lt;B&gt;</c>。
    /// 当前值 ~=A 时发 B、~=B 时发 A（容差 0.01）；其他值不响应。</summary>
    public static bool ParseToggleSpec(string spec, out string dataref, out float a, out float b)
    {
        dataref = ""; a = 0; b = 0;
        if (!spec.StartsWith("tog:", StringComparison.OrdinalIgnoreCase)) return false;
        var body = spec[4..];
        // Two colons are located from the end, so "tog:ref:0:1" yields ref, a = 0, b = 1, and the
        // dataref may contain colons.
        int bSep = body.LastIndexOf(':');
        if (bSep <= 0) return false;
        int aSep = body.LastIndexOf(':', bSep - 1);
        if (aSep <= 0) return false;
        dataref = body[..aSep].Trim();
        return dataref.Length > 0 &&
               float.TryParse(body[(aSep + 1)..bSep].Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out a) &&
               float.TryParse(body[(bSep + 1)..].Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out b);
    }

    /// <summary>cycle: 规格——<c>cyc:&lt;dataref&gt;:&lt;Min&gt;:&lt;Max&gt;:&lt;DIR&gt;</c>。
    /// 整数循环：next = round(current)+DIR；越 Max → Min；越 Min → Max。</summary>
    public static bool ParseCycleSpec(string spec, out string dataref,
                                      out float min, out float max, out float dir)
    {
        dataref = ""; min = 0; max = 0; dir = 0;
        if (!spec.StartsWith("cyc:", StringComparison.OrdinalIgnoreCase)) return false;
        var body = spec[4..];
        // Three colons from the end: "cyc:ref:0:3:-1" gives min 0, max 3, dir −1.
        int dirSep = body.LastIndexOf(':');
        if (dirSep <= 0) return false;
        int maxSep = body.LastIndexOf(':', dirSep - 1);
        if (maxSep <= 0) return false;
        int minSep = body.LastIndexOf(':', maxSep - 1);
        if (minSep <= 0) return false;
        dataref = body[..minSep].Trim();
        return dataref.Length > 0 &&
               float.TryParse(body[(minSep + 1)..maxSep].Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out min) &&
               float.TryParse(body[(maxSep + 1)..dirSep].Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out max) &&
               float.TryParse(body[(dirSep + 1)..].Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out dir);
    }

    /// <summary>cycle: 计算函数。</summary>
    public static float NextCycleValue(float current, float dir, float min, float max)
    {
        // Wraps to the opposite bound rather than by the step: current 3, dir 1, min 0, max 3
        // gives 4 > max, so 0; current 0, dir −1 gives −1, so 3.
        float nv = MathF.Round(current) + dir;
        if (nv > max) nv = min;
        else if (nv < min) nv = max;
        return nv;
    }

    /// <summary>发送 cycle（共享 step 的订阅与缓存）。</summary>
    private void SendCycle(string action)
    {
        if (!ParseCycleSpec(action, out var dataref, out float min, out float max, out float dir))
        { Log?.Invoke("X-Plane 动作规格无效：" + action); return; }
        // Shares _stepIds and _stepCache with step and toggle, so all three kinds act on the same
        // last-known value of a dataref.
        if (!TryGetStepCurrent(dataref, out float cur)) return;
        float nv = NextCycleValue(cur, dir, min, max);
        _stepCache[dataref] = nv;
        SendRaw(BuildDref(dataref, nv));
    }

    /// <summary>发送 toggle 切换（共享 step 的订阅与缓存；首次仅订阅）。</summary>
    private void SendToggle(string action)
    {
        if (!ParseToggleSpec(action, out var dataref, out float a, out float b))
        { Log?.Invoke("X-Plane 动作规格无效：" + action); return; }
        if (!TryGetStepCurrent(dataref, out float cur)) return;
        float? next = null;
        // With a = 0, b = 1, a current value of 0.004 sends 1; a value of 0.5 matches neither, so
        // nothing is sent and the cache is left alone.
        if (MathF.Abs(cur - a) < 0.01f) next = b;
        else if (MathF.Abs(cur - b) < 0.01f) next = a;
        if (next is { } nv) { _stepCache[dataref] = nv; SendRaw(BuildDref(dataref, nv)); }
    }

    // ── 协议构造/解析（纯函数，可单测）────────────────

    /// <summary>CMND：5 字节头 + 命令串（NUL 结尾）。</summary>
    public static byte[] BuildCmnd(string command)
    {
        // Characters outside ASCII become '?' under Encoding.ASCII.
        var s = Encoding.ASCII.GetBytes(command);
        // Header is four letters plus a zero byte; for command "a/b" the packet is 5 + 3 + 1 = 9
        // bytes, with index 4 and the last byte left zero from allocation.
        var p = new byte[5 + s.Length + 1];
        Encoding.ASCII.GetBytes("CMND").CopyTo(p, 0);
        s.CopyTo(p, 5); // p[5+len]=0 已是 NUL
        return p;
    }

    /// <summary>DREF：5 字节头 + float + 500 字节 dataref 名（NUL 填充）。</summary>
    public static byte[] BuildDref(string dataref, float value)
    {
        // Fixed 509 bytes: header at 0–4, float at 5–8 in machine byte order, name from 9 with the
        // unused tail zero; a name over 500 ASCII bytes makes CopyTo throw.
        var p = new byte[5 + 4 + 500];
        Encoding.ASCII.GetBytes("DREF").CopyTo(p, 0);
        BitConverter.GetBytes(value).CopyTo(p, 5);
        Encoding.ASCII.GetBytes(dataref).CopyTo(p, 9);
        return p;
    }

    /// <summary>RREF 订阅：5 字节头 + int32 频率 + int32 id + 400 字节名。</summary>
    public static byte[] BuildRref(string dataref, int freqHz, int id)
    {
        // Fixed 413 bytes: frequency at 5–8, id at 9–12, name from 13 with room for 400 bytes.
        var p = new byte[5 + 4 + 4 + 400];
        Encoding.ASCII.GetBytes("RREF").CopyTo(p, 0);
        BitConverter.GetBytes(freqHz).CopyTo(p, 5);
        BitConverter.GetBytes(id).CopyTo(p, 9);
        Encoding.ASCII.GetBytes(dataref).CopyTo(p, 13);
        return p;
    }

    /// <summary>解析 RREF 应答：5 字节头 + 若干 (int id, float value)。</summary>
    public static List<(int Id, float Value)> ParseRref(byte[] packet)
    {
        var list = new List<(int, float)>();
        // 13 bytes is the header plus one pair; anything shorter or not tagged RREF yields an
        // empty list.
        if (packet.Length < 13 || Encoding.ASCII.GetString(packet, 0, 4) != "RREF") return list;
        // Pairs are read every 8 bytes from offset 5 and a trailing partial pair is ignored: a
        // 25-byte packet gives pairs at 5 and 13, leaving 4 bytes unread.
        for (int i = 5; i + 8 <= packet.Length; i += 8)
        {
            var id = BitConverter.ToInt32(packet, i);
            var val = BitConverter.ToSingle(packet, i + 4);
            list.Add((id, val));
        }
        return list;
    }

    /// <summary>解析 BECN 信标的主版本号（11/12）；无法识别时返回 0。</summary>
    public static int ParseBeaconMajor(byte[] packet)
    {
        if (packet.Length < 9 || Encoding.ASCII.GetString(packet, 0, 4) != "BECN") return 0;
        // 扫描所有 int32 候选点——只对匹配版本号范围的数值返回
        for (int off = 5; off + 4 <= packet.Length; off++)
        {
            var v = BitConverter.ToInt32(packet, off);
            if (v >= 110000 && v <= 129999) return v / 10000;
            if (v >= 11000 && v <= 12999) return v / 1000;
        }
        return 0;
    }

    // ── 网络 ──────────────────────────────────────────

    private void SendRaw(byte[] packet)
    {
        try
        {
            // Does nothing when the socket or endpoint is missing; send errors are swallowed.
            if (_data != null && _targetEp != null) _data.Send(packet, packet.Length, _targetEp);
        }
        catch { /* UDP 尽力发送 */ }
    }

    private static IPAddress? ResolveHost(string host)
    {
        // Literal addresses skip DNS; for names the first IPv4 address is taken, matching the IPv4
        // data socket, and lookup failure returns null.
        if (IPAddress.TryParse(host, out var ip)) return ip;
        try
        {
            foreach (var a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
        }
        catch { }
        return null;
    }

    private async Task ReceiveLoop(UdpClient client, bool isBeacon, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult res;
            // Receive errors other than cancellation are skipped and the loop keeps listening.
            try { res = await client.ReceiveAsync(ct); }
            catch { if (ct.IsCancellationRequested) break; continue; }

            var buf = res.Buffer;
            // Packets too short to hold the tag and its separator byte are dropped before either
            // path reads the tag.
            if (buf.Length < 5) continue;

            if (isBeacon)
            {
                if (Encoding.ASCII.GetString(buf, 0, 4) != "BECN") continue;
                // Any BECN packet counts as liveness, whatever version it reports.
                Interlocked.Exchange(ref _lastBeaconTicks, DateTime.UtcNow.Ticks);
                int major = ParseBeaconMajor(buf);
                if (major is 11 or 12) SimName = $"X-Plane {major}";
            }
            else
            {
                // Only the address is compared, not the port.
                if (_targetAddr != null && !res.RemoteEndPoint.Address.Equals(_targetAddr)) continue;
                foreach (var (id, val) in ParseRref(buf))
                {
                    if (id == ProbeId) Interlocked.Exchange(ref _lastProbeTicks, DateTime.UtcNow.Ticks);
                    // 缓存订阅值，供 step/tog/cyc 使用。
                    lock (_subscriptions) if (_subscriptions.TryGetValue(id, out var dref)) _stepCache[dref] = val;
                    // Raised outside the lock, on the receive thread.
                    DatarefValue?.Invoke(id, val);
                }
            }
        }
    }

    private async Task SuperviseLoop(CancellationToken ct)
    {
        // Zero makes the first pass resend the subscriptions at once.
        long lastSubscribe = 0;
        while (!ct.IsCancellationRequested)
        {
            long now = DateTime.UtcNow.Ticks;

            // After more than 5 s the probe and every table entry are resent, the entries at 5 Hz
            // whatever rate Subscribe was first given.
            if (now - lastSubscribe > TimeSpan.FromSeconds(5).Ticks)
            {
                lastSubscribe = now;
                // 探测 dataref（2Hz 足够活性检测）与已有订阅一并重发
                SendRaw(BuildRref(ProbeRef, 2, ProbeId));
                lock (_subscriptions) foreach (var kv in _subscriptions) SendRaw(BuildRref(kv.Value, 5, kv.Key));
            }

            // Connected means a probe reply within 6 s or a beacon within 10 s, so beacons alone
            // keep the state up even if no RREF reply arrives.
            bool alive = now - Interlocked.Read(ref _lastProbeTicks) < TimeSpan.FromSeconds(6).Ticks
                      || now - Interlocked.Read(ref _lastBeaconTicks) < TimeSpan.FromSeconds(10).Ticks;
            if (alive != _connected)
            {
                _connected = alive;
                // Disconnect clears the last aircraft id so the same aircraft is announced again
                // after reconnecting, and re-arms the detection warning.
                if (!alive) { _lastAircraftId = null; _connectedSinceTicks = 0; _detectWarned = false; }
                else { _connectedSinceTicks = now; }
                // Log and ConnectionChanged fire only on transitions, on the supervise thread.
                Log?.Invoke(alive ? "X-Plane 已连接（" + SimName + "）" : "X-Plane 已断开");
                ConnectionChanged?.Invoke(alive);
            }

            // 已连接时每 4s 读一次 Log.txt 检测机型
            if (_connected && now - _lastLogCheckTicks > TimeSpan.FromSeconds(4).Ticks)
            {
                _lastLogCheckTicks = now;
                // Reads the whole log at most once per 4 s while connected.
                int r = DetectAircraft();
                if (r > 0)
                {
                    _detectWarned = false;
                }
                else if (r < 0 && !_detectWarned && _connectedSinceTicks > 0
                         && now - _connectedSinceTicks > TimeSpan.FromSeconds(20).Ticks)
                {
                    // 连接 20s 后检测仍失败则上报诊断（r==0 是"加载中"，不算失效）。
                    _detectWarned = true;
                    // Raised once per connection when detection returns −1 more than 20 s after
                    // connecting; a 0 result never triggers it and a success re-arms it.
                    AircraftChanged?.Invoke("xp:none:" + (_detectDiag ?? "未知原因"));
                }
            }

            // The 500 ms tick bounds how quickly transitions are noticed; cancellation ends the
            // loop through the catch.
            try { await Task.Delay(500, ct); } catch { break; }
        }
    }

    /// <summary>取 X-Plane Log.txt 中最后一条
    /// "Loading airplane number 0 with &lt;.acf 路径&gt;" 的路径。</summary>
    /// <returns>.acf 路径；没有该行时为 null</returns>
    public static string? ExtractUserAircraft(string logText)
    {
        // The last matching line wins, so a later load in the same log replaces earlier ones; Trim
        // also strips the '\r' left by splitting CRLF text on '\n'.
        string? last = null;
        foreach (var line in logText.Split('\n'))
        {
            const string marker = "Loading airplane number 0 with ";
            int i = line.IndexOf(marker, StringComparison.Ordinal);
            if (i >= 0) last = line[(i + marker.Length)..].Trim();
        }
        return last;
    }

    /// <summary>按路径关键词把 X-Plane .acf 分类为 g1000 或 generic。
    /// 路径含 Entegra/Analog 时判为 generic；未命中关键词的机型可由
    /// <see cref="ScanXpAcfForG1000"/> 再扫描文件内容。</summary>
    /// <returns>(profile, displayName)——profile 为 "g1000" 或 "generic"</returns>
    public static (string Profile, string DisplayName) ClassifyXpAircraft(string acfPath)
    {
        // Case-insensitive substring test over the whole path, folder names included.
        bool Has(string k) => acfPath.Contains(k, StringComparison.OrdinalIgnoreCase);
        // 显示名取 .acf 所在目录名。
        var parts = acfPath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Display name is the parent folder: "Aircraft/Foo/foo.acf" gives "Foo"; a path with one
        // segment is used whole.
        var name = parts.Length >= 2 ? parts[^2] : acfPath;
        // Exclusion keywords are checked first, so a path matching both lists is generic.
        if (Has("Entegra") || Has("Analog"))
            return ("generic", name);
        // 路径关键词命中判为 G1000。
        if (Has("G1000") || Has("SR22") || Has("DA62") || Has("DA42") || Has("DA40") || Has("DA50")
            || Has("TBM900") || Has("TBM 900") || Has("Kodiak") || Has("P2006T") || Has("SF50")
            || Has("E1000") || Has("Citation Mustang") || Has("Digital")
            || Has("Grand Caravan") || Has("CTLS") || Has("Sling") || Has("SR20")
            || Has("TBM850") || Has("TBM 850") || Has("CT182T") || Has("Columbia")
            || Has("Evolution") || Has("Phenom") || Has("Victory") || Has("Pocket Rocket"))
            return ("g1000", name);
        // Unmatched paths fall back to generic; DetectAircraft may still upgrade them by scanning
        // the file.
        return ("generic", name);
    }

    /// <summary>慢路径：读取 .acf 文本，含 "G1000" 或
    /// `_otto_ah_source_type` 与 `_otto_dg_source_type` 均为 10 时判为 G1000。
    /// 结果按完整路径缓存。</summary>
    /// <param name="acfRel">相对 <paramref name="xpRoot"/> 的 .acf 路径</param>
    private static bool ScanXpAcfForG1000(string acfRel, string xpRoot)
    {
        string full;
        // Forward slashes are converted before combining with the root; a path that cannot be
        // built returns false without being cached.
        try { full = Path.GetFullPath(Path.Combine(xpRoot, acfRel.Replace('/', Path.DirectorySeparatorChar))); }
        catch { return false; }
        // The lock is held across the file read, so concurrent scans run one at a time, and the
        // first result for a path is kept for the process lifetime.
        lock (XpScanLock)
        {
            if (XpScanCache.TryGetValue(full, out var cached)) return cached;
            bool result = false;
            try
            {
                // 文件大小上限 32MB。
                if (File.Exists(full) && new FileInfo(full).Length <= 32 * 1024 * 1024)
                {
                    var text = File.ReadAllText(full);
                    // Any case-insensitive occurrence anywhere in the file is enough.
                    if (text.Contains("G1000", StringComparison.OrdinalIgnoreCase))
                        result = true;
                    else
                    {
                        bool ah10 = false, dg10 = false;
                        foreach (var ln in text.Split('\n'))
                        {
                            var t = ln.Trim();
                            // 形态：`P acf/_otto_ah_source_type 10` ← X-Plane acf 属性行格式
                            bool isAh = t.StartsWith("P acf/_otto_ah_source_type", StringComparison.Ordinal);
                            // A line counts as at most one of the two keys; a prefix match means
                            // longer keys starting with these names count too.
                            bool isDg = !isAh && t.StartsWith("P acf/_otto_dg_source_type", StringComparison.Ordinal);
                            if (isAh || isDg)
                            {
                                var toks = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                // The last space-separated token is the value; "10" and anything
                                // starting "10." qualify, e.g. "10.000000".
                                var val = toks[^1];
                                if (val == "10" || val.StartsWith("10.", StringComparison.Ordinal))
                                {
                                    if (isAh) ah10 = true; else dg10 = true;
                                    if (ah10 && dg10) break;
                                }
                            }
                        }
                        // Both keys must be 10; one alone leaves the result false.
                        result = ah10 && dg10;
                    }
                }
            }
            catch { result = false; }
            // Exceptions during reading are cached as false too.
            XpScanCache[full] = result;
            return result;
        }
    }

    private string? FindLogPath()
    {
        string? failure = null;
        // Takes Log.txt beside the executable of each process named X-Plane; reading MainModule
        // can throw for processes the caller cannot inspect.
        var procs = System.Diagnostics.Process.GetProcessesByName("X-Plane");
        if (procs.Length == 0) _detectDiag = "未找到 X-Plane 进程";
        foreach (var p in procs)
        {
            try
            {
                var main = p.MainModule?.FileName;
                // ??= keeps only the first failure reason across processes.
                if (main is null) { failure ??= "进程主模块为空"; continue; }
                var dir = Path.GetDirectoryName(main)!;
                var cand = Path.Combine(dir, "Log.txt");
                // Success clears any earlier reason.
                if (File.Exists(cand)) { _detectDiag = null; return cand; }
                failure ??= $"进程目录下无 Log.txt（{cand}）";
            }
            catch (Exception ex)
            {
                failure ??= $"进程主模块读取失败（{ex.GetType().Name}: {ex.Message}）";
            }
            finally { p.Dispose(); }
        }

        // 进程目录下找不到时，尝试常见安装路径。
        string[] candidates =
        {
            @"C:\xplane12\Log.txt",
            @"C:\X-Plane 12\Log.txt",
            @"D:\X-Plane 12\Log.txt",
            @"E:\X-Plane 12\Log.txt",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "X-Plane 12", "Log.txt"),
        };
        // Fallback paths are tried in order and the first existing file wins.
        foreach (var cand in candidates)
        {
            if (File.Exists(cand)) { _detectDiag = null; return cand; }
        }

        // The process-level reason takes priority over the generic fallback message.
        _detectDiag = failure ?? "常见安装路径下也没有 Log.txt";
        return null;
    }

    /// <returns>
    /// 1 = 检测到新机型并已触发 AircraftChanged。
    /// 0 = 加载中（Log.txt 无"Loading airplane number 0"行）或机型未变。
    /// -1 = 找不到或读取不了 Log.txt（原因记入 _detectDiag）。
    /// </returns>
    private int DetectAircraft()
    {
        try
        {
            // Searched only when not cached, so the process scan runs again after a read failure
            // clears the path.
            _logPath ??= FindLogPath();
            if (_logPath == null) return -1;
            string text;
            try
            {
                // FileShare.ReadWrite：X-Plane 运行中仍在写 Log.txt。
                using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                text = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                // 读取失败时重置 _logPath，下次重新查找。
                _logPath = null;
                _detectDiag = $"日志读取失败（{ex.GetType().Name}: {ex.Message}）";
                return -1;
            }
            var u = ExtractUserAircraft(text);
            // No load line yet is reported as 0, which never triggers the detection warning.
            if (u == null) return 0; // 加载中
            var (profile, name) = ClassifyXpAircraft(u);
            bool scanned = false;
            // 路径未命中且非 Entegra/Analog 时，扫描 .acf 文件内容。
            if (profile == "generic" &&
                !u.Contains("Entegra", StringComparison.OrdinalIgnoreCase) &&
                !u.Contains("Analog", StringComparison.OrdinalIgnoreCase) &&
                _logPath != null && ScanXpAcfForG1000(u, Path.GetDirectoryName(_logPath)!))
            {
                // The content scan can only upgrade generic to g1000, never for keyword-excluded
                // paths, and it uses the Log.txt folder as the root.
                profile = "g1000";
                scanned = true;
            }
            var acId = "xp:" + profile + ":" + name;
            // An unchanged id returns 0, so "xp:g1000:Foo" seen on consecutive checks raises
            // AircraftChanged once.
            if (acId == _lastAircraftId) return 0;
            _lastAircraftId = acId;
            Log?.Invoke($"X-Plane 机型识别（Log.txt）：{name} → {(profile == "g1000" ? "G1000" : "通用")}配置{(scanned ? "（含文件扫描）" : "")}");
            AircraftChanged?.Invoke(acId);
            return 1;
        }
        catch { _logPath = null; return -1; }
    }
    public void Dispose()
    {
        // Cancelling first lets the pending receives and delay end the loops; each step is wrapped
        // separately so one failure does not skip the rest.
        try { _cts?.Cancel(); } catch { }
        try { _data?.Dispose(); } catch { }
        try { _beacon?.Dispose(); } catch { }
    }
}
