/*
 * Combines the _msfs and _xplane backends behind one ISimBackend. The constructor forwards both
 * backends' log and aircraft events, and each connection change re-selects the active backend,
 * which reports connection and naming and receives RPN actions.
 */
namespace TorveRia.Services;

/// <summary>
/// MSFS + X-Plane 双路适配，对上层伪装成单一的 ISimBackend：按连接状态选出
/// 当前后端，RPN 转发给它，飞机 ID / 连接状态统一上报。
/// </summary>
public sealed class BackendHost : ISimBackend, IDisposable
{
    private ISimBackend? _active;
    private bool _announcedConnected;

    private readonly MsfsBackend _msfs = new();
    private readonly XPlaneBackend _xplane = new();

    public MsfsBackend Msfs => _msfs;
    public XPlaneBackend XPlane => _xplane;

    public BackendHost()
    {
        _msfs.Log += m => Log?.Invoke(m);
        _xplane.Log += m => Log?.Invoke(m);
        _msfs.ConnectionChanged += _ => RefreshActive();
        _xplane.ConnectionChanged += _ => RefreshActive();
        _msfs.AircraftChanged += id => AircraftChanged?.Invoke(id);
        _xplane.AircraftChanged += id => AircraftChanged?.Invoke(id);
    }

    /// <summary>
    /// 当前生效模拟器。两个都连着时 SimConnect 优先。
    /// </summary>
    void RefreshActive()
    {
        // Example: with _xplane active, _msfs connecting switches the choice to _msfs, because
        // _msfs wins whenever it is connected.
        var chosen = _msfs.IsConnected ? (ISimBackend?)_msfs : (_xplane.IsConnected ? _xplane : null);
        bool changed = !ReferenceEquals(chosen, _active);
        _active = chosen;
        bool connected = chosen is not null;
        // Fires on a switch even when still connected, for example from _xplane to _msfs, so
        // listeners can re-read Kind and SimName.
        if (changed || connected != _announcedConnected)
        {
            _announcedConnected = connected;
            ConnectionChanged?.Invoke(connected);
        }
    }

    // —— ISimBackend ——
    public string Kind => _active?.Kind ?? "msfs";
    /// <summary>
    /// Reports connected exactly when a backend has been selected.
    /// </summary>
    public bool IsConnected => _active is not null;
    public string SimName => _active?.SimName ?? "";
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? Log;
    public event Action<string>? AircraftChanged; // 由 ctor 里转发子后端的实现

    public void Start(nint windowHandle)
    {
        _msfs.Start(windowHandle);
        _xplane.Start(windowHandle);
    }

    /// <summary>
    /// Only _msfs receives pumped messages.
    /// </summary>
    public void PumpMessage() => _msfs.PumpMessage();

    /// <summary>
    /// Actions are dropped silently while no backend is connected.
    /// </summary>
    public void SendRpn(string action) => _active?.SendRpn(action);

    public void Dispose()
    {
        _msfs.Dispose();
        _xplane.Dispose();
    }
}
