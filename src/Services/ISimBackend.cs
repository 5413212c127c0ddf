using System;

namespace TorveRia.Services;

/// <summary>
/// 模拟器后端抽象。
/// </summary>
public interface ISimBackend : IDisposable
{
    /// <summary>后端类型，例如 "xplane"。</summary>
    string Kind { get; }
    /// <summary>
    /// XPlaneBackend raises ConnectionChanged from a thread-pool loop, not the caller's thread.
    /// </summary>
    bool IsConnected { get; }
    /// <summary>
    /// XPlaneBackend updates this from the beacon, e.g. "X-Plane 12".
    /// </summary>
    string SimName { get; }

    /// <summary>连接状态变化（true = 已连接）。</summary>
    event Action<bool>? ConnectionChanged;
    /// <summary>调试消息（诊断窗口）。</summary>
    event Action<string>? Log;
    /// <summary>标准化机型事件：XP 为 "xp:{g1000|generic}:{name}"。</summary>
    event Action<string>? AircraftChanged;

    /// <summary>
    /// 启动传输层。
    /// </summary>
    void Start(IntPtr windowHandle);
    /// <summary>泵送后端消息（不需要时为空操作）。</summary>
    void PumpMessage();
    /// <summary>执行一条动作规格（不含 "rpn:" 前缀）。</summary>
    void SendRpn(string rpn);
}
