/*
 * Maps a serial port name to a grouping key: the device instance ID of the USB hub above the
 * port's USB device, so ports behind one hub share a key. On Windows it lists present devices of
 * the Ports class with SetupAPI and matches the PortName value in each device's registry key. It
 * then walks the configuration-manager device tree upwards. Any failure, and any system other than
 * Windows, gives the shared constant key instead.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace TorveRia.Services;

/// <summary>
/// USB 拓扑：一台整机（PFD 或 MFD 面板）是一个 USB 集线器后面的若干个串口模块。
/// 同一集线器下的串口得到同一个组键，MappingEngine 按组键分配角色。
/// </summary>
public static class UsbTopology
{
    /// <summary>读不到设备树时（非 Windows、虚拟串口）所有串口共用的组键：单台整机照样成组。</summary>
    private const string SharedKey = "USB";

    /// <summary>串口 → 组键：Windows 上取该串口所在 USB 设备的父集线器的设备实例 ID。</summary>
    public static string GroupKeyFor(string portName)
    {
        if (!OperatingSystem.IsWindows()) return SharedKey;
        try { return ParentHubOf(portName) ?? SharedKey; }
        catch { return SharedKey; }
    }

    // 设备类 Ports (COM & LPT)
    private static readonly Guid PortsClass = new("4d36e978-e325-11ce-bfc1-08002be10318");
    /// <summary>
    /// DIGCF_PRESENT limits the list to devices currently attached. KEY_READ is the standard read
    /// access mask for the opened device key.
    /// </summary>
    private const int DIGCF_PRESENT = 0x2, DICS_FLAG_GLOBAL = 1, DIREG_DEV = 1, KEY_READ = 0x20019, CR_SUCCESS = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr hwndParent, int flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiOpenDevRegKey(IntPtr set, ref SP_DEVINFO_DATA data, int scope, int profile, int keyType, int access);
    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out int parent, int devInst, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID(int devInst, char[] buffer, int length, int flags);

    private static string? ParentHubOf(string portName)
    {
        var cls = PortsClass;
        IntPtr set = SetupDiGetClassDevs(ref cls, null, IntPtr.Zero, DIGCF_PRESENT);
        // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not zero.
        if (set == new IntPtr(-1)) return null;
        try
        {
            // cbSize must hold the struct size before enumeration. The same struct is reused for
            // every index.
            var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // The loop ends when SetupDiEnumDeviceInfo returns false past the last device. The
            // first port whose name matches decides the result, whether that is a hub ID or null.
            for (int i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                // 设备参数键里的 PortName 就是 COMn
                IntPtr hKey = SetupDiOpenDevRegKey(set, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
                if (hKey == new IntPtr(-1)) continue;
                // The SafeRegistryHandle takes ownership of hKey, and disposing the key closes it,
                // including when the loop continues.
                using (var key = RegistryKey.FromHandle(new SafeRegistryHandle(hKey, true)))
                    if (!string.Equals(key.GetValue("PortName") as string, portName, StringComparison.OrdinalIgnoreCase)) continue;
                // 往上找到 USB 设备本身（跳过复合设备的 &MI_ 接口节点），它的父节点就是集线器
                int node = data.DevInst;
                string id = DeviceId(node);
                // Example: a port node whose ID does not start with USB\ moves to its parent. A
                // parent like USB\VID_xxxx&PID_xxxx&MI_00\… is only one interface of a composite
                // device, so the walk moves up again to USB\VID_xxxx&PID_xxxx\…. That node's
                // parent is then taken as the hub.
                while (!(id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)))
                {
                    // Reaching a node with no parent before any USB device is found returns null,
                    // which GroupKeyFor turns into the shared key.
                    if (CM_Get_Parent(out node, node, 0) != CR_SUCCESS) return null;
                    id = DeviceId(node);
                }
                return CM_Get_Parent(out int hub, node, 0) == CR_SUCCESS ? DeviceId(hub) : null;
            }
            return null;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    private static string DeviceId(int devInst)
    {
        var buf = new char[512];
        // The buffer starts zero-filled, so TrimEnd removes the padding after the ID. On failure
        // this returns an empty string, which the climb above treats as not a USB node.
        return CM_Get_Device_ID(devInst, buf, buf.Length, 0) == CR_SUCCESS ? new string(buf).TrimEnd('\0') : "";
    }
}
