/*
 * Tests feed panel input into MappingEngine through OnButton and OnEncoder and check what reaches
 * the simulator. For MSFS they count entries in SimConnect.Written; for X-Plane they inspect the
 * datagrams FakeXPlane captured. SimConnect.SimulatorRunning and Written are static and shared by
 * every test, so each test measures a delta from a count taken before it acts rather than an
 * absolute count. Each test disposes its backend with using.
 */
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using TorveRia.Services;
using Xunit;

namespace TorveRia.Tests;

/// <summary>面板按键 / 旋钮经 MappingEngine 到模拟器：MSFS（SimConnect 替身）与 X-Plane（本机 UDP）。</summary>
public class SimulatorTests
{
    /// <summary>按 MainWindow 的接法启动后端：msfs 决定 SimConnect 替身是否「在运行」，xp 不为空时 X-Plane 指向它。</summary>
    private static (BackendHost, MappingEngine) Started(bool msfs, FakeXPlane? xp = null)
    {
        // Static flag, set before Start so the backend finds MSFS running or absent when it
        // connects.
        SimConnect.SimulatorRunning = msfs;
        var (backend, engine) = Shipped.Engine();
        // Must be set before Start, or the backend would target the default X-Plane port.
        if (xp != null) backend.XPlane.TargetPort = xp.Port;
        backend.Start(IntPtr.Zero);
        return (backend, engine);
    }

    internal static async Task<(BackendHost, MappingEngine)> ConnectedToMsfs()
    {
        var (backend, engine) = Started(msfs: true);
        // 窗口消息泵的替代：反复 PumpMessage，直到 OnRecvOpen 到达、通道就绪
        await Wait.Until(() => { backend.PumpMessage(); return backend.IsConnected; });
        // A fresh serial per call means no role or progress saved by an earlier test matches this
        // unit.
        engine.RegisterModule("hub-msfs", "SN-MSFS-" + Guid.NewGuid().ToString("N"));
        return (backend, engine);
    }

    /// <summary>
    /// Counts exact matches of the prefixed command in the shared log, which grows across tests.
    /// </summary>
    internal static int Sent(string command) => SimConnect.Written.Count(w => w == "MF.SimVars.Set." + command);

    [Fact]
    public async Task Panel_key_reaches_msfs_as_the_mapped_command()
    {
        var (backend, engine) = await ConnectedToMsfs();
        using var _ = backend;
        Assert.Equal("msfs", backend.Kind);
        var key = engine.GetInputItems("PFD").First(i => i.type == "button");
        var command = engine.GetActions("PFD", key.module, key.hw).Single(a => a.Item1 == "onPress").Item2!;
        int before = Sent(command);

        // Value 0 is a press; the held-key test below releases with 255.
        engine.OnButton("hub-msfs", key.module, key.hw, 0);

        await Wait.Until(() => Sent(command) == before + 1);
    }

    [Fact]
    public async Task Divided_encoder_fires_every_second_step_and_on_a_turn_back()
    {
        var (backend, engine) = await ConnectedToMsfs();
        using var _ = backend;
        string right = engine.GetActions("PFD", "L1", "E04_HDG").Single(a => a.Item1 == "onRight").Item2!;
        string left = engine.GetActions("PFD", "L1", "E04_HDG").Single(a => a.Item1 == "onLeft").Item2!;
        int r0 = Sent(right), l0 = Sent(left);

        // Events 2, 2 and the fast 3 are right turns and 0 is left: the divided encoder sends
        // right on the first and third right steps (r0 + 2), and turning back left sends at once
        // (l0 + 1).
        foreach (var ev in new[] { 2, 3, 2, 0 }) engine.OnEncoder("hub-msfs", "L1", "E04_HDG", ev);

        // 右、右快、右 → 第 1、3 格发送；转回左 → 立即发送
        await Wait.Until(() => Sent(right) == r0 + 2 && Sent(left) == l0 + 1);
        // Waiting again and re-checking shows no delayed third right command arrives.
        await Task.Delay(200);
        Assert.Equal(r0 + 2, Sent(right));
    }

    [Fact]
    public async Task Held_range_direction_repeats_until_released()
    {
        var (backend, engine) = await ConnectedToMsfs();
        using var _ = backend;
        string up = engine.GetActions("PFD", "R1", "RNG_UP").Single(a => a.Item1 == "onPress").Item2!;
        int before = Sent(up);

        engine.OnButton("hub-msfs", "R1", "RNG_UP", 0);
        // At least three sends while held shows the key repeats rather than firing once.
        await Wait.Until(() => Sent(up) >= before + 3);
        engine.OnButton("hub-msfs", "R1", "RNG_UP", 255);
        // The first 300 ms lets any repeat already in flight land; the count must then stay flat
        // for the next 400 ms.
        await Task.Delay(300);
        int afterRelease = Sent(up);
        await Task.Delay(400);

        Assert.Equal(afterRelease, Sent(up));

        // 按住时整机掉线（与 MainWindow 的 OnModuleLost 相同：按序列号注销）：松开再也不来，重发也要停
        engine.OnButton("hub-msfs", "R1", "RNG_UP", 0);
        await Wait.Until(() => Sent(up) >= afterRelease + 3);
        // Unregistering by the unit id, with no release ever sent, must still stop the repeat.
        engine.UnregisterModule("hub-msfs", engine.UnitId("hub-msfs"));
        await Task.Delay(300);
        int afterLoss = Sent(up);
        await Task.Delay(400);
        Assert.Equal(afterLoss, Sent(up));
    }

    [Fact]
    public async Task Panel_knob_reaches_xplane_when_no_msfs_runs()
    {
        using var xp = new FakeXPlane();
        var (backend, engine) = Started(msfs: false, xp);
        using var _ = backend;
        // With MSFS reported absent, the only connection that can come up is X-Plane.
        await Wait.Until(() => backend.IsConnected);
        Assert.Equal("xplane", backend.Kind);
        engine.RegisterModule("hub-xp", "SN-XP-" + Guid.NewGuid().ToString("N"));
        string spec = XpSpec("PFD", "L1", "E02_NAV_OUTER", "onRight");
        Assert.StartsWith("cmd:", spec);
        // CMND 包：4 字节 "CMND" + 一个 0 字节 + 命令串 + NUL
        var expected = Encoding.ASCII.GetBytes("CMND\0" + spec[4..] + "\0");

        engine.OnEncoder("hub-xp", "L1", "E02_NAV_OUTER", 2);

        await Wait.Until(() => xp.Packets.Any(p => p.SequenceEqual(expected)));
    }

    [Fact]
    public async Task Xplane_log_in_home_raises_the_aircraft_id()
    {
        SimConnect.SimulatorRunning = false;
        // On Unix UserProfile comes from HOME, which Setup pointed at the temporary directory, so
        // the log lands there.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "X-Plane 12");
        Directory.CreateDirectory(logDir);
        File.WriteAllText(Path.Combine(logDir, "Log.txt"),
            "0:00:00.000 I/ACF: Loading airplane number 0 with Aircraft/Laminar Research/Cessna 172 SP/Cessna_172SP.acf\n" +
            "0:00:05.000 I/ACF: Loading airplane number 0 with Aircraft/Laminar Research/Cirrus SR22/SR22.acf\n");
        using var xp = new FakeXPlane();
        var (backend, _) = Shipped.Engine();
        using var __ = backend;
        var ids = new List<string>();
        // The handler is attached before Start so an id raised during startup is not missed.
        backend.AircraftChanged += id => { lock (ids) ids.Add(id); };
        backend.XPlane.TargetPort = xp.Port;
        backend.Start(IntPtr.Zero);

        // 最后一条加载记录生效；路径含 SR22 → G1000 配置
        await Wait.Until(() => { lock (ids) return ids.Contains("xp:g1000:Cirrus SR22"); });
    }

    [Fact]
    public async Task Msfs_wins_while_both_simulators_are_connected()
    {
        using var xp = new FakeXPlane();
        var (backend, _) = Started(msfs: true, xp);
        using var __ = backend;

        // Both connections must be up before Kind is checked, so the preference for MSFS is what
        // the assertion tests.
        await Wait.Until(() => { backend.PumpMessage(); return backend.Msfs.IsConnected && backend.XPlane.IsConnected; });

        Assert.Equal("msfs", backend.Kind);
    }

    [Fact]
    public async Task Xplane_step_first_subscribes_then_writes_from_the_echoed_value()
    {
        // Every RREF is answered with 3, so a step of +1 must write 4.
        using var xp = new FakeXPlane { Value = 3 };
        var (backend, _) = Started(msfs: false, xp);
        using var __ = backend;
        await Wait.Until(() => backend.IsConnected);
        // A DREF packet is matched by its tag at byte 0, float value at byte 5 and dataref name
        // from byte 9.
        bool IsDref(byte[] p, float v) => Encoding.ASCII.GetString(p, 0, 4) == "DREF" && BitConverter.ToSingle(p, 5) == v
                                          && Encoding.ASCII.GetString(p, 9, 8) == "sim/test";

        backend.SendRpn("step:sim/test:1");
        // The name in an RREF request starts at byte 13, after the header, frequency and id.
        await Wait.Until(() => xp.Packets.Any(p => Encoding.ASCII.GetString(p, 0, 4) == "RREF" && Encoding.ASCII.GetString(p, 13, 8) == "sim/test"));
        await Task.Delay(300);
        // The first step only subscribes; no write of 4 may appear before the echoed value is
        // known.
        Assert.DoesNotContain(xp.Packets, p => IsDref(p, 4));
        backend.SendRpn("step:sim/test:1");

        await Wait.Until(() => xp.Packets.Any(p => IsDref(p, 4)));
    }

    /// <summary>映射表里某项的 X-Plane 规格（MappingEngine 只对外给出 MSFS 命令，xp 从同一份发布文件读）。</summary>
    private static string XpSpec(string unit, string module, string device, string action)
    {
        // The X-Plane spec is read straight from the shipped JSON, since MappingEngine only
        // exposes MSFS commands.
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Shipped.Mapping));
        var u = doc.RootElement.GetProperty("units").EnumerateArray().Single(x => x.GetProperty("unit").GetString() == unit);
        var item = u.GetProperty("modules").GetProperty(module).GetProperty("items").EnumerateArray()
            .Single(i => i.GetProperty("device").GetString() == device);
        return item.GetProperty("actions").GetProperty(action).GetProperty("xp").GetString()!;
    }

    [Fact]
    public void Xplane_step_toggle_and_cycle_specs_follow_their_rules()
    {
        Assert.True(XPlaneBackend.ParseStepSpec("step:sim/a/b:-1", out var dref, out var delta, out var frac));
        Assert.Equal(("sim/a/b", -1f, false), (dref, delta, frac));
        // An empty dataref name is rejected.
        Assert.False(XPlaneBackend.ParseStepSpec("step::1", out _, out _, out _));
        // 11.6 + 1 would be 12.6, yet 12 is expected, so the result is not a plain sum.
        Assert.Equal(12f, XPlaneBackend.NextStepValue(11.6f, 1, false));
        Assert.Equal(1f, XPlaneBackend.NextStepValue(0.95f, 0.1f, true));
        Assert.True(XPlaneBackend.ParseToggleSpec("tog:sim/x:0:1", out dref, out var a, out var b));
        Assert.Equal(("sim/x", 0f, 1f), (dref, a, b));
        Assert.True(XPlaneBackend.ParseCycleSpec("cyc:sim/m:0:3:1", out dref, out var min, out var max, out var dir));
        Assert.Equal(("sim/m", 0f, 3f, 1f), (dref, min, max, dir));
        // Cycling up from 3 with max 3 wraps to min 0; cycling down from 0 wraps to max 3.
        Assert.Equal(0f, XPlaneBackend.NextCycleValue(3, 1, 0, 3));
        Assert.Equal(3f, XPlaneBackend.NextCycleValue(0, -1, 0, 3));
    }
}
