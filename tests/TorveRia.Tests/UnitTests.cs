/*
 * Tests role assignment to hubs, profile choice from aircraft titles, self-check progress and
 * AppSettings persistence. Everything writes the one shared settings file under the temporary
 * home, so serials and unit keys get random suffixes to keep them from matching state saved by
 * other tests. A second MappingEngine or tracker built from the same settings stands in for a
 * restart.
 */
using System.Reflection;
using TorveRia.Services;
using Xunit;

namespace TorveRia.Tests;

/// <summary>整机角色、机型配置、自检进度与存档、设置文件。</summary>
public class UnitTests
{
    /// <summary>
    /// Eight hex characters from a Guid keep each serial unique across tests that share the
    /// settings file.
    /// </summary>
    private static string Sn(string tag) => tag + "-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void Units_get_pfd_then_mfd_swap_and_keep_their_saved_roles()
    {
        var engine = new MappingEngine(new BackendHost());
        string a1 = Sn("A1"), a2 = Sn("A2"), b1 = Sn("B1");
        var assigned = new List<(string, string)>();
        engine.RoleAssigned += (g, r) => assigned.Add((g, r));

        engine.RegisterModule("hubA", a2);
        engine.RegisterModule("hubA", a1);
        engine.RegisterModule("hubB", b1);

        // Two modules on hubA give only one event: the first hub gets PFD, the second MFD.
        Assert.Equal(new[] { ("hubA", "PFD"), ("hubB", "MFD") }, assigned);
        // The unit id is the serials sorted ordinally and joined with '+', so registering a2
        // before a1 does not change it.
        Assert.Equal(string.Join("+", new[] { a1, a2 }.OrderBy(s => s, StringComparer.Ordinal)), engine.UnitId("hubA"));
        engine.SetRole("hubA", "MFD");
        engine.SetRole("hubB", "PFD");
        Assert.Equal(("MFD", "PFD"), (engine.RoleOf("hubA"), engine.RoleOf("hubB")));

        // 重启后按序列号记住的角色还原：先到的 hubA 仍是 MFD，即使还没有 PFD
        var restarted = new MappingEngine(new BackendHost());
        restarted.RegisterModule("hubA", a1);
        restarted.RegisterModule("hubB", b1);
        Assert.Equal(("MFD", "PFD"), (restarted.RoleOf("hubA"), restarted.RoleOf("hubB")));
    }

    [Fact]
    public async Task Aircraft_titles_pick_profiles_and_the_pill_switches_between_the_shipped_g1000_and_generic_profiles()
    {
        Assert.Equal("pmdg", MappingEngine.ProfileForAircraft("PMDG 737-800 BBJ2"));
        Assert.Equal("pmdg777", MappingEngine.ProfileForAircraft("Boeing 777-300ER"));
        Assert.Equal("ini350", MappingEngine.ProfileForAircraft("INIBUILDS A350-900"));
        Assert.Equal("g1000", MappingEngine.ProfileForAircraft("DA62 Asobo"));
        Assert.Equal("generic", MappingEngine.ProfileForAircraft("Cessna 152 Asobo"));
        // 标题认不出时，aircraft.cfg 旁的 panel.cfg 提到 AS1000 也算 G1000
        var dir = Path.Combine(Setup.Home, "SimObjects", "Airplanes", "Custom Twin");
        Directory.CreateDirectory(Path.Combine(dir, "panel"));
        File.WriteAllText(Path.Combine(dir, "aircraft.cfg"), "[GENERAL]");
        File.WriteAllText(Path.Combine(dir, "panel", "panel.cfg"), "htmlgauge00=NavSystems/AS1000/PFD/AS1000_PFD.html");
        Assert.Equal("g1000", MappingEngine.ProfileForAircraft(Path.Combine(dir, "aircraft.cfg")));

        var (backend, engine) = await SimulatorTests.ConnectedToMsfs();
        using var _ = backend;
        var changed = new List<string>();
        engine.ProfileChanged += changed.Add;
        // SetProfile returns false for "pmdg", which is never loaded in this test.
        Assert.False(engine.SetProfile("pmdg"));
        // 与 MainWindow 相同：程序旁有通用配置就载入
        engine.LoadProfile("generic", Path.Combine(AppContext.BaseDirectory, "xg1000-mapping-generic.json"));
        const string generic = "(>K:COM_STBY_RADIO_SWAP)", g1000 = "(>H:AS1000_PFD_COM_Switch)";
        int g0 = SimulatorTests.Sent(generic), a0 = SimulatorTests.Sent(g1000);

        Assert.True(engine.SetProfile("generic"));
        // Selecting the profile that is already active returns false, and it raises no
        // ProfileChanged, as the final assertion checks.
        Assert.False(engine.SetProfile("generic"));
        // The same button sends the generic command now and the G1000 one after the switch; the
        // generic count must not grow a second time.
        engine.OnButton("hub-msfs", "R1", "COM_XFER", 0);
        await Wait.Until(() => SimulatorTests.Sent(generic) == g0 + 1);
        Assert.True(engine.SetProfile("g1000"));
        engine.OnButton("hub-msfs", "R1", "COM_XFER", 0);
        await Wait.Until(() => SimulatorTests.Sent(g1000) == a0 + 1);

        Assert.Equal(g0 + 1, SimulatorTests.Sent(generic));
        Assert.Equal(new[] { "generic", "g1000" }, changed);
    }

    [Fact]
    public void Self_check_counts_encoders_twice_and_its_progress_survives_in_settings()
    {
        var (_, engine) = Shipped.Engine();
        var items = engine.GetInputItems("PFD");
        var tracker = new SelfCheckTracker();
        tracker.Begin("g", "PFD", items);
        int encoders = items.Count(i => i.type == "encoder");
        // Each encoder counts twice, once per direction, so the total is the item count plus the
        // encoder count.
        Assert.Equal((0, items.Count + encoders), tracker.Progress("g"));

        var enc = items.First(i => i.type == "encoder");
        // Value 0 ticks off the L direction, leaving R; value 1 then returns false and the encoder
        // stays incomplete.
        Assert.True(tracker.MarkInput("g", enc.module, enc.hw, 0, isEncoder: true));
        Assert.False(tracker.MarkInput("g", enc.module, enc.hw, 1, isEncoder: true));
        Assert.False(tracker.IsDone("g", enc.module, enc.hw));
        Assert.Contains(tracker.Remaining("g"), r => r.Device == enc.hw && r.Dir == "R");
        Assert.DoesNotContain(tracker.Remaining("g"), r => r.Device == enc.hw && r.Dir == "L");
        foreach (var i in items)
        {
            tracker.MarkInput("g", i.module, i.hw, 0, i.type == "encoder");
            // Values 0 and 2 together cover both directions of every encoder, so everything is
            // done afterwards.
            tracker.MarkInput("g", i.module, i.hw, 2, i.type == "encoder");
        }
        Assert.True(tracker.AllDone("g"));
        Assert.Empty(tracker.Remaining("g"));

        // 列为按键的设备发来编码器帧：仍按 1 个单位记，不能把别的未测项顶成「已完成」
        var key = items.First(i => i.type == "button");
        var plain = new SelfCheckTracker();
        plain.Begin("g", "PFD", items);
        plain.MarkInput("g", key.module, key.hw, 0, isEncoder: true);
        plain.MarkInput("g", key.module, key.hw, 2, isEncoder: true);
        // A device listed as a button counts as one unit even when it sends encoder frames.
        Assert.Equal(1, plain.Progress("g").done);
        Assert.True(plain.IsDone("g", key.module, key.hw));

        // 存档格式与 MainWindow 相同："模块:设备" / "模块:设备:方向"
        var saved = tracker.DoneSnapshot("g").Select(d => d.Item3.Length == 0 ? d.Item1 + ":" + d.Item2 : $"{d.Item1}:{d.Item2}:{d.Item3}").ToList();
        string unit = Sn("U1") + "+" + Sn("U2");
        AppSettings.SetCheckDone(unit.Split('+')[0], new[] { "L1:AP" });
        AppSettings.SetCheckDone(unit, saved);
        // Once the full unit is saved, the entry stored under its first serial alone counts as a
        // subset and is pruned.
        AppSettings.PruneCheckDoneSubsets(unit);
        Assert.DoesNotContain(unit.Split('+')[0], AppSettings.GetCheckDoneKeys());

        var again = new SelfCheckTracker();
        again.Begin("g", "PFD", items);
        // Saved strings are split on ':' back into (module, device, direction), with "" when there
        // is no direction.
        again.Restore("g", AppSettings.GetCheckDone(unit).Select(s => s.Split(':')).Select(p => (p[0], p[1], p.Length > 2 ? p[2] : "")));
        Assert.True(again.AllDone("g"));

        // 复位按钮：不带清单 = 删掉这台的存档，连同模块陆续上线时存下的子组合
        AppSettings.SetCheckDone(unit.Split('+')[0], new[] { "L1:AP" });
        // Passing no list deletes this unit's entry together with every key whose serials all
        // belong to it.
        AppSettings.SetCheckDone(unit);
        Assert.DoesNotContain(AppSettings.GetCheckDoneKeys(), k => k.Split('+').All(unit.Split('+').Contains));
    }

    [Fact]
    public void Settings_are_read_back_from_the_file_and_a_damaged_file_falls_back_to_its_backup()
    {
        AppSettings.SetStandbyCenter(48.86, 2.35);
        AppSettings.SetLang("en");
        Assert.Contains("\"lang\": \"en\"", File.ReadAllText(AppSettings.FilePath));
        Assert.Equal("en", AppSettings.GetLang());
        Assert.Equal((48.86, 2.35), AppSettings.GetStandbyCenter());

        AppSettings.SetLang("ja");
        // The file is broken after "ja" was saved; the reader falls back to .bak, which holds the
        // save before that, so it gives "en".
        File.WriteAllText(AppSettings.FilePath, "{ broken");

        // .bak 是上一次保存前的版本
        Assert.Equal("en", AppSettings.GetLang());
        // Saving "zh" writes a valid file again before the legacy-file checks.
        AppSettings.SetLang("zh");

        // 程序旁的旧设置文件：比新位置的文件新时合并一次；复位后再启动，不把旧进度补回来
        var legacy = Path.Combine(AppContext.BaseDirectory, "telravel-settings.json");
        // The private path resolver is called through reflection to repeat what happens at
        // startup.
        var start = typeof(AppSettings).GetMethod("ResolveSettingsPath", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            // Back-dating the current file by a minute makes the legacy file written next the
            // newer one, so it gets merged.
            File.SetLastWriteTimeUtc(AppSettings.FilePath, DateTime.UtcNow.AddMinutes(-1));
            File.WriteAllText(legacy, "{\"checkDone\": {\"OLD-UNIT\": [\"L1:AP\", \"L1:FD\"]}}");
            start.Invoke(null, null);
            Assert.Equal(new[] { "L1:AP", "L1:FD" }, AppSettings.GetCheckDone("OLD-UNIT"));
            AppSettings.SetCheckDone("OLD-UNIT");
            start.Invoke(null, null);
            // After the reset the merge is not repeated, and the old progress does not come back.
            Assert.Empty(AppSettings.GetCheckDone("OLD-UNIT"));
        }
        finally { File.Delete(legacy); }
    }

    [Fact]
    public void Settings_readers_fall_back_and_clamp()
    {
        AppSettings.SetBacklightDefault(300);
        // 300 is clamped to 255.
        Assert.Equal(255, AppSettings.GetBacklightDefault());
        AppSettings.SetScreenBrightness(-1);   // -1 = 从不设置
        Assert.Equal(-1, AppSettings.GetScreenBrightness());
        AppSettings.SetLang("xx");
        // An unknown language falls back to "zh".
        Assert.Equal("zh", AppSettings.GetLang());
        AppSettings.SetCheckColor("green");
        // The named colour is read back as its hex value.
        Assert.Equal("#7FC98A", AppSettings.GetCheckColor());
        AppSettings.SetProfileOverride("xp:C172", "generic");
        // Setting null removes the override, so reading it gives null.
        AppSettings.SetProfileOverride("xp:C172", null);
        Assert.Null(AppSettings.GetProfileOverride("xp:C172"));
    }
}
