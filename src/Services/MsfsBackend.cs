/*
 * Connects to the simulator through SimConnect and drives a bridge module by writing text commands
 * into its client data areas, while tracking which aircraft is loaded. Start launches two
 * background loops that share one cancellation source. ConnectLoop creates, health-checks and
 * rebuilds the SimConnect instance every 3 seconds, and RpnPumpLoop drains queued RPN strings at a
 * paced rate. SimConnect callbacks run only when the host window forwards WM_USER_SIMCONNECT to
 * PumpMessage, so OnOpen, OnClientData and the aircraft handlers run on that caller's thread.
 * OnOpen performs the channel handshake and then sets _ready, which SendCommand and the pump both
 * require before anything is written.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace TorveRia.Services;

/// <summary>
/// MSFS 后端。通过 MobiFlight 模块的 Client Data 通道发送 RPN 命令：
/// 优先注册 TELRAVEL 专属客户端，失败时回落到默认通道。
/// 同时根据载入路径与 TITLE 识别当前机型。
/// </summary>
public sealed class MsfsBackend : ISimBackend, IDisposable
{
    /// <summary>
    /// Byte size of every command and response client data area and of the StringData string; the
    /// TELRAVEL LVar area is the exception and is created with 4096 bytes.
    /// </summary>
    private const int MSG_SIZE = 1024;
    /// <summary>
    /// WM_USER + 2; the host window must route this message to PumpMessage, or no SimConnect
    /// callback will ever fire.
    /// </summary>
    public const uint WM_USER_SIMCONNECT = 0x0402;

    /// <summary>
    /// Def* ids map the shared channel names and X* ids map the TELRAVEL channel names; both kinds
    /// are written and read through the one StringCmd layout.
    /// </summary>
    private enum ClientDataId : uint { DefCmd = 1, DefResp = 2, XCmd = 3, XResp = 4, XLvars = 5 }
    /// <summary>
    /// Command area that SendCommand writes to; OnOpen switches it to XCmd only after every
    /// TELRAVEL setup call has succeeded.
    /// </summary>
    private ClientDataId _cmdId = ClientDataId.DefCmd;
    private enum DefinitionId : uint { StringCmd = 10, TitleDef = 11 }
    private enum RequestId : uint { Response = 10, Title = 11 }
    private enum EventId : uint { AircraftLoaded = 20 }

    /// <summary>
    /// Pack = 1 with a fixed 1024-character ByValTStr keeps the marshalled block the same size as
    /// the MSG_SIZE bytes registered for StringCmd.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct StringData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MSG_SIZE)]
        public string Value;
    }

    private SimConnect? _sim;
    private readonly object _simLock = new();
    /// <summary>
    /// Last load path and last TITLE seen, plus the id last reported; EvaluateAircraft compares
    /// against _effectiveId so AircraftChanged fires only on a real change.
    /// </summary>
    private string _pathId = "", _titleId = "", _effectiveId = "";
    private DateTime _lastTitleReqUtc = DateTime.MinValue;

    /// <summary>遥测发送序列化队列：每条 RPN 后追发一条 MF.DummyCmd。</summary>
    private readonly ConcurrentQueue<string> _rpnQueue = new();
    /// <summary>
    /// Released once per SendRpn so the pump wakes up; the pump's inner loop then drains the whole
    /// backlog in one pass.
    /// </summary>
    private readonly SemaphoreSlim _rpnSignal = new(0);
    /// <summary>
    /// Used by the pump to keep at least 55 ms between consecutive RPN sends.
    /// </summary>
    private DateTime _lastRpnSendUtc = DateTime.MinValue;

    public string Kind => "msfs";
    public string SimName { get; private set; } = "";
    public string AircraftId { get; private set; } = "";
    public bool IsConnected => _ready;

    public event Action<bool>? ConnectionChanged;
    public event Action<string>? Log;
    public event Action<string>? AircraftChanged;

    /// <summary>启动自动重连循环（每 3 秒尝试一次），MSFS 先开/后开/重启均能恢复。</summary>
    public void Start(IntPtr windowHandle)
    {
        // Kept so ConnectLoop can recreate SimConnect against the same window after every
        // teardown.
        _hwnd = windowHandle;
        // Cancelled by Dispose, which stops both ConnectLoop and RpnPumpLoop.
        _loopCts = new CancellationTokenSource();
        _ = Task.Run(() => ConnectLoop(_loopCts.Token));

        // 遥测发送泵，和 SimConnect 创建重连完全解耦：模拟器没起时它就只是空转，
        // SendCommand 自身检查 _ready，断了就静默丢弃。
        _ = Task.Run(() => RpnPumpLoop(_loopCts.Token));
    }

    /// <summary>只负责创建与自动重建；SimConnect 销毁的统一入口是 Dispose。
    /// 构造 SimConnect 可能抛异常，故全段兜住。</summary>
    private async Task ConnectLoop(CancellationToken ct)
    {
        bool waitLogged = false;
        while (!ct.IsCancellationRequested)
        {
            // The branches are exclusive per tick, in this order: create, wait for open, liveness
            // ping, title poll.
            if (_sim is null)
            {
                try
                {
                    // The constructor throws while the simulator is not running; the catch leaves
                    // _sim null so the next 3-second tick retries.
                    _sim = new SimConnect("TorveRia", _hwnd, WM_USER_SIMCONNECT, null, 0);
                    _simCreatedUtc = DateTime.UtcNow;
                    _sim.OnRecvOpen += OnOpen;
                    // On quit, the instance is disposed and nulled so the next tick creates a
                    // fresh one.
                    _sim.OnRecvQuit += (_, __) =>
                    {
                        _ready = false; ConnectionChanged?.Invoke(false);
                        Log?.Invoke("模拟器退出，回到等待连接。");
                        lock (_simLock) { try { _sim?.Dispose(); } catch { } _sim = null; }
                    };
                    _sim.OnRecvException += (_, ex) =>
                    {
                        // Exceptions with code 32 are kept out of the log; all other codes are
                        // reported with their send id and index.
                        if (ex.dwException != 32)
                        {
                            Log?.Invoke($"SimConnect 异常 code={ex.dwException} sendID={ex.dwSendID} index={ex.dwIndex}");
                        }
                    };
                    _sim.OnRecvClientData += OnClientData;
                    _sim.OnRecvEventFilename += OnAircraftFile;
                    _sim.OnRecvSimobjectDataBytype += OnTitleData;
                    // waitLogged is never reset inside the loop, so the waiting message appears
                    // once per Start rather than on every retry.
                    if (!waitLogged)
                    {
                        Log?.Invoke("正在等待模拟器（自动重连中）…");
                        waitLogged = true;
                    }
                }
                catch
                {
                    _sim = null;
                }
            }
            else if (!_ready)
            {
                // 实例已创建但 RecvOpen 迟迟不到：超过 15 秒就丢弃旧实例、重建。
                if ((DateTime.UtcNow - _simCreatedUtc).TotalSeconds > 15)
                {
                    Log?.Invoke("连接 15 秒未就绪，自动重建连接…");
                    // Disposal happens under _simLock so PumpMessage never picks up an instance
                    // that is being torn down; a null _sim sends the next tick back to the create
                    // branch.
                    lock (_simLock) { try { _sim?.Dispose(); } catch { } _sim = null; }
                }
            }
            else if (_pongSeen && (DateTime.UtcNow - _lastPingUtc).TotalSeconds >= 10)
            {
                // 链路在线检：只在收到过 MF.Pong 后才开始检活；
                // 10 秒发一次探针、30 秒无回应即重建整个连接。
                _lastPingUtc = DateTime.UtcNow;
                // Example: on a ping tick, a last pong from 31 s ago triggers a rebuild, while one
                // from 25 s ago just sends another ping.
                if ((DateTime.UtcNow - _lastPongUtc).TotalSeconds > 30)
                {
                    Log?.Invoke("桥模块超过 30 秒无回应（疑似睡眠唤醒后链路失效），自动重建连接…");
                    lock (_simLock) { try { _sim?.Dispose(); } catch { } _sim = null; }
                    // Unlike the 15-second branch, this one clears _ready and notifies listeners,
                    // because this connection had reached the ready state.
                    _ready = false; ConnectionChanged?.Invoke(false);
                }
                else
                {
                    SendCommand("MF.Ping", quiet: true);
                }
            }
            else if ((DateTime.UtcNow - _lastTitleReqUtc).TotalSeconds >= 12)
            {
                // 机型检测轮询：定期请求用户机的 TITLE，作为 AircraftLoaded 事件的补充。
                _lastTitleReqUtc = DateTime.UtcNow;
                // Title polling runs only on ticks where no ping is due, because the branches
                // above take precedence.
                try { _sim?.RequestDataOnSimObjectType(RequestId.Title, DefinitionId.TitleDef, 0, SIMCONNECT_SIMOBJECT_TYPE.USER); }
                catch { }
            }

            // Cancellation during the delay ends the loop.
            try { await Task.Delay(3000, ct); } catch { break; }
        }
    }

    /// <summary>SimConnect 结果全部灌在 WM_USER_SIMCONNECT，唯一消费点。</summary>
    public void PumpMessage()
    {
        SimConnect? s;
        // Only the reference is read under the lock; ReceiveMessage runs outside it, and
        // exceptions from a dead instance are swallowed.
        lock (_simLock) { s = _sim; }
        try { s?.ReceiveMessage(); } catch { }
    }

    /// <summary>强制重建整个 SimConnect 连接（用户主动触发，摆脱悬挂实例）。</summary>
    public void ForceReconnect()
    {
        lock (_simLock)
        {
            try { _sim?.Dispose(); } catch { }
            _sim = null;
        }
        if (_ready)
        {
            _ready = false;
            ConnectionChanged?.Invoke(false);
        }
        // Clearing _pongSeen keeps liveness checks off until the next connection receives a pong;
        // ConnectLoop recreates the instance on its next tick.
        _pongSeen = false;
    }

    private void OnOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        SimName = data.szApplicationName;
        try
        {
            // Any failure while mapping the default channel falls to the outer catch and leaves
            // _ready false, so ConnectLoop rebuilds the connection after 15 seconds.
            _sim!.MapClientDataNameToID("MobiFlight.Command", ClientDataId.DefCmd);
            _sim.MapClientDataNameToID("MobiFlight.Response", ClientDataId.DefResp);
            _sim.CreateClientData(ClientDataId.DefCmd, MSG_SIZE, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
            _sim.CreateClientData(ClientDataId.DefResp, MSG_SIZE, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
            _sim.AddToClientDataDefinition(DefinitionId.StringCmd, 0, MSG_SIZE, 0, SimConnect.SIMCONNECT_UNUSED);
            _sim.RegisterDataDefineStruct<StringData>(DefinitionId.StringCmd);

            // 在默认通道上注册专属客户端 TELRAVEL，并建立它的命令/响应/LVar 通道；失败则回落默认通道。
            bool telravelChannel = false;
            try
            {
                // 先发 MF.DummyCmd，再注册客户端。
                SendRaw(ClientDataId.DefCmd, "MF.DummyCmd");
                SendRaw(ClientDataId.DefCmd, "MF.Clients.Add.TELRAVEL");
                _sim.MapClientDataNameToID("TELRAVEL.Command", ClientDataId.XCmd);
                _sim.MapClientDataNameToID("TELRAVEL.Response", ClientDataId.XResp);
                _sim.MapClientDataNameToID("TELRAVEL.LVars", ClientDataId.XLvars);
                _sim.CreateClientData(ClientDataId.XCmd, MSG_SIZE, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
                _sim.CreateClientData(ClientDataId.XResp, MSG_SIZE, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
                _sim.CreateClientData(ClientDataId.XLvars, 4096, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
                // ON_SET makes SimConnect deliver a message to OnClientData each time the module
                // writes the TELRAVEL response area.
                _sim.RequestClientData(ClientDataId.XResp, RequestId.Response, DefinitionId.StringCmd,
                    SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, 0, 0, 0, 0);
                _cmdId = ClientDataId.XCmd;
                telravelChannel = true;
            }
            catch (Exception ex)
            {
                Log?.Invoke("专属通道建立失败，回落默认通道：" + ex.Message);
                // The fallback listens on the default response area instead, so replies still
                // reach OnClientData.
                _sim.RequestClientData(ClientDataId.DefResp, RequestId.Response, DefinitionId.StringCmd,
                    SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, 0, 0, 0, 0);
                _cmdId = ClientDataId.DefCmd;
            }

            // 机型识别：订阅 AircraftLoaded 事件并请求用户机的 TITLE；失败不影响正常收发。
            try
            {
                _sim.SubscribeToSystemEvent(EventId.AircraftLoaded, "AircraftLoaded");
                _sim.AddToDataDefinition(DefinitionId.TitleDef, "TITLE", null,
                    SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
                _sim.RegisterDataDefineStruct<TitleData>(DefinitionId.TitleDef);
                // Stamping the request time holds off ConnectLoop's own title poll for 12 seconds
                // after this first request.
                _lastTitleReqUtc = DateTime.UtcNow;
                _sim.RequestDataOnSimObjectType(RequestId.Title, DefinitionId.TitleDef, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
            }
            catch (Exception ex)
            {
                Log?.Invoke("机型检测订阅失败（不影响面板）：" + ex.Message);
            }

            _ready = true;
            // The pong timestamp starts at now so the 30-second check has a baseline, but checking
            // stays off until the first real pong arrives.
            _lastPingUtc = _lastPongUtc = DateTime.UtcNow; _pongSeen = false;

            // These are sent after _ready is set so they go through SendCommand on whichever
            // channel _cmdId selected.
            SendCommand("MF.DummyCmd", quiet: false);
            SendCommand("MF.Ping", quiet: false);
            ConnectionChanged?.Invoke(true);
            Log?.Invoke($"已连上 {SimName}，桥通道就绪（" + (telravelChannel ? "TELRAVEL 专属通道" : "默认通道") + "）。");
        }
        catch (Exception ex)
        {
            Log?.Invoke("通道映射失败：" + ex.Message);
        }
    }

    /// <summary>直发命令，不受 _ready 影响（握手期 _ready 尚未置真）。</summary>
    private void SendRaw(ClientDataId id, string cmd)
    {
        SimConnect? s;
        lock (_simLock) { s = _sim; }
        // Without an instance, the send is skipped silently.
        if (s is null) return;
        var data = new StringData { Value = cmd };
        s.SetClientData(id, DefinitionId.StringCmd,
            SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, data);
    }

    private void OnClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
    {
        // Only replies for the Response subscription are handled; empty payloads are ignored.
        if (data.dwRequestID != (uint)RequestId.Response) return;
        string s = ExtractString(data.dwData);
        if (s.Length == 0) return;
        // MF.Pong 是链路健康信号而非业务响应：只记录时间，不写日志。
        if (s.Contains("MF.Pong", StringComparison.Ordinal)) { _lastPongUtc = DateTime.UtcNow; _pongSeen = true; return; }
        // Any non-pong reply is logged verbatim.
        Log?.Invoke("← 模块回应：" + s);
    }

    /// <summary>载入新飞机时 MSFS 发事件；只在路径变化时才做判断。</summary>
    private void OnAircraftFile(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data)
    {
        string id = data.szFileName ?? "";
        // Empty paths and repeats of the current path are ignored, so reloading the same aircraft
        // does not re-evaluate.
        if (id.Length == 0 || id == _pathId) return;
        _pathId = id;
        EvaluateAircraft();
    }

    /// <summary>TITLE 轮询结果；只在标题变化时才做判断。</summary>
    private void OnTitleData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        if (data.dwRequestID != (uint)RequestId.Title) return;
        // TITLE is trimmed, and an empty or unchanged title is ignored.
        if (data.dwData is { Length: > 0 } && data.dwData[0] is TitleData td)
        {
            string t = (td.Title ?? "").Trim();
            if (t.Length > 0 && t != _titleId) { _titleId = t; EvaluateAircraft(); }
        }
    }

    /// <summary>路径与标题独立判定：优先采用能匹配到机型档案的一方，
    /// 否则路径优先、其次标题；只在结果变化时通知。</summary>
    private void EvaluateAircraft()
    {
        // Example: if the path maps only to "generic" but the title maps to a profile, the title
        // wins; if both map to "generic", the path is used when non-empty.
        var cands = new[] { _pathId, _titleId };
        string id = "";
        foreach (var x in cands)
            if (x.Length > 0 && MappingEngine.ProfileForAircraft(x) != "generic") { id = x; break; }
        if (id.Length == 0) id = _pathId.Length > 0 ? _pathId : _titleId;
        // No notification is sent when both sources are empty or the chosen id equals the one last
        // reported.
        if (id.Length == 0 || id == _effectiveId) return;
        _effectiveId = id;
        AircraftId = id;
        Log?.Invoke("机型变更：" + id);
        AircraftChanged?.Invoke(id);
    }

    /// <summary>
    /// Safe to call from any thread; nothing is sent until the pump dequeues the item.
    /// </summary>
    public void SendRpn(string rpn) { _rpnQueue.Enqueue(rpn); _rpnSignal.Release(); }

    /// <summary>序列化发送泵：≥55ms/条，每条 RPN 后追发 MF.DummyCmd。</summary>
    private async Task RpnPumpLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _rpnSignal.WaitAsync(ct); } catch { break; }
            while (_rpnQueue.TryDequeue(out var rpn))
            {
                // Items dequeued while disconnected are dropped, not retried later.
                if (!_ready) continue;
                // Example: with the last send 20 ms ago, wait is 35 ms; if 60 ms have passed, wait
                // is negative and the send goes out at once.
                int wait = 55 - (int)(DateTime.UtcNow - _lastRpnSendUtc).TotalMilliseconds;
                if (wait > 0) { try { await Task.Delay(wait, ct); } catch { return; } }
                SendCommand("MF.SimVars.Set." + rpn, quiet: false);
                // The dummy command follows every RPN quietly, and the send time is stamped after
                // both commands go out.
                SendCommand("MF.DummyCmd", quiet: true);
                _lastRpnSendUtc = DateTime.UtcNow;
            }
        }
    }

    private void SendCommand(string cmd, bool quiet = false)
    {
        SimConnect? s;
        lock (_simLock) { s = _sim; }
        // A null instance or a not-ready state drops the command without a log entry.
        if (s is null || !_ready) return;
        try
        {
        var data = new StringData { Value = cmd };
        s.SetClientData(_cmdId, DefinitionId.StringCmd,
            SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, data);
        // Dummy commands and quiet sends stay out of the log.
        if (!quiet && !cmd.StartsWith("MF.DummyCmd")) Log?.Invoke("→ 已发送：" + cmd);
        }
        catch (Exception ex) { Log?.Invoke("发送失败：" + ex.Message); }
    }

    /// <summary>
    /// 从 Client Data 载荷中取出字符串；载荷不是结构体或字符串时，
    /// 拼接原始字节、截至首个 NUL。
    /// </summary>
    private static string ExtractString(object[] dwData)
    {
        // A null or empty payload yields an empty string, which the callers treat as nothing
        // received.
        if (dwData is null || dwData.Length == 0) return "";
        // Marshalled struct and string payloads only have trailing NULs trimmed.
        if (dwData[0] is StringData sd) return (sd.Value ?? "").Trim('\0');
        if (dwData[0] is string s) return s.Trim('\0');
        var list = new System.Collections.Generic.List<byte>();
        foreach (var o in dwData)
        {
            // Other payloads are flattened into bytes; the numeric values are added in the
            // machine's native byte order by BitConverter.
            if (o is byte[] b) list.AddRange(b);
            else if (o is uint u) list.AddRange(BitConverter.GetBytes(u));
            else if (o is int i) list.AddRange(BitConverter.GetBytes(i));
            else if (o is float f) list.AddRange(BitConverter.GetBytes(f));
            else if (o is byte by) list.Add(by);
        }

        // Text stops at the first NUL, or runs to the end when there is none, and is decoded as
        // ASCII.
        int nul = list.IndexOf(0);
        if (nul < 0) nul = list.Count;
        string raw = System.Text.Encoding.ASCII.GetString(list.ToArray(), 0, nul);
        // 剔除首个 MF. 之前的前缀垃圾。
        int idx = raw.IndexOf("MF.", StringComparison.Ordinal);
        // Leading text is trimmed only when MF. appears after position 0; for example, "xyMF.Pong"
        // becomes "MF.Pong".
        if (idx > 0) raw = raw[idx..];
        return raw;
    }

    public void Dispose()
    {
        // Cancelling first stops both loops before the instance is disposed under the lock.
        _loopCts?.Cancel();
        lock (_simLock) { try { _sim?.Dispose(); } catch { } _sim = null; }
        _ready = false;
    }

    /// <summary>
    /// Matches the STRING256 TITLE definition: a 256-byte fixed string with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TitleData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
    }

    // ---- 存活监督（睡眠唤醒后链路失效的自愈）----
    private DateTime _lastPingUtc = DateTime.MinValue, _lastPongUtc = DateTime.MinValue, _simCreatedUtc = DateTime.MinValue;
    /// <summary>
    /// Stays false until OnClientData sees MF.Pong; ConnectLoop's ping branch is gated on it.
    /// </summary>
    private bool _pongSeen;   // 是否收到过 MF.Pong：没收到过就不检活
    private bool _ready;
    private nint _hwnd;
    private CancellationTokenSource? _loopCts;
}
