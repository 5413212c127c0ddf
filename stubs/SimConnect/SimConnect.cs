// 替身（stand-in）：MSFS 的托管 SimConnect 库只随 MSFS SDK 发放、不在 NuGet 上，
// MSFS 本身是宿主程序，这里不重建。本文件只给出 src/Services/MsfsBackend.cs 用到的那部分接口：
// 默认表现为「模拟器未运行」——构造函数抛 COMException，MsfsBackend 照常 3 秒重试、X-Plane 可接管；
// 只有测试把 SimulatorRunning 设为 true 时才表现为「模拟器在运行」：构造成功，下一次 ReceiveMessage
// 触发 OnRecvOpen，SetClientData 写入的每条字符串记进 Written。
// 在 Windows 上对接真模拟器时，改为引用 SDK 自带的 Microsoft.FlightSimulator.SimConnect.dll。
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }
public enum SIMCONNECT_CREATE_CLIENT_DATA_FLAG { DEFAULT }
public enum SIMCONNECT_CLIENT_DATA_PERIOD { ON_SET }
public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG { DEFAULT }
public enum SIMCONNECT_DATATYPE { STRING256 }
public enum SIMCONNECT_CLIENT_DATA_SET_FLAG { DEFAULT }

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = "";
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException, dwSendID, dwIndex;
}

public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = Array.Empty<object>();
}

public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV
{
    public string szFileName = "";
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = Array.Empty<object>();
}

public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    /// <summary>只由测试设置：true = 表现为正在运行的模拟器。</summary>
    public static bool SimulatorRunning { get; set; }

    private static readonly List<string> _written = new();

    /// <summary>SetClientData 写入过的字符串（按写入顺序）的快照。</summary>
    public static IReadOnlyList<string> Written { get { lock (_written) return _written.ToList(); } }

    private bool _openSent;

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvClientDataEventHandler? OnRecvClientData;
    public event RecvEventFilenameEventHandler? OnRecvEventFilename;
    public event RecvSimobjectDataBytypeEventHandler? OnRecvSimobjectDataBytype;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? eventHandle, uint configIndex)
    {
        if (!SimulatorRunning)
            throw new COMException("模拟器未运行（SimConnect 替身）", unchecked((int)0x80004005));
    }

    /// <summary>派发待处理的消息：连接后、已有人订阅 OnRecvOpen 时，第一次调用触发它（之前消息留在队列里）。</summary>
    public void ReceiveMessage()
    {
        // Only the open event is ever raised here, and at most once per instance; the quit,
        // exception and data events never fire. The real library's ReceiveMessage dispatches
        // whatever the simulator has queued.
        if (_openSent || OnRecvOpen is null) return;
        _openSent = true;
        OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect stand-in" });
    }

    /// <summary>
    /// These methods have empty bodies here, so nothing is mapped, created, subscribed or
    /// requested. In the real library each one sends a request to the simulator.
    /// </summary>
    public void MapClientDataNameToID(string clientDataName, Enum clientDataId) { }
    public void CreateClientData(Enum clientDataId, uint size, SIMCONNECT_CREATE_CLIENT_DATA_FLAG flags) { }
    public void AddToClientDataDefinition(Enum defineId, uint offset, uint sizeOrType, float epsilon, uint datumId) { }
    public void RegisterDataDefineStruct<T>(Enum defineId) { }
    public void RequestClientData(Enum clientDataId, Enum requestId, Enum defineId, SIMCONNECT_CLIENT_DATA_PERIOD period,
        SIMCONNECT_CLIENT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) { }
    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) { }
    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType,
        float epsilon, uint datumId) { }
    public void RequestDataOnSimObjectType(Enum requestId, Enum defineId, uint radiusMeters, SIMCONNECT_SIMOBJECT_TYPE type) { }

    /// <summary>记下写入的字符串：参数本身是字符串，或结构体里的第一个字符串字段。</summary>
    public void SetClientData(Enum clientDataId, Enum defineId, SIMCONNECT_CLIENT_DATA_SET_FLAG flags, uint reserved, object data)
    {
        // The real library sends the data to the simulator. Here the first string found is
        // recorded instead, for tests to read back through Written.
        var text = data as string
            ?? data.GetType().GetFields().FirstOrDefault(f => f.FieldType == typeof(string))?.GetValue(data) as string;
        if (text is null) return;
        lock (_written) _written.Add(text.TrimEnd('\0'));
    }

    public void Dispose() { }
}
