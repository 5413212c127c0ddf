/*
 * xUnit tests that drive the app's services against files they write themselves and against the
 * in-process update server. They cover offline chart-index loading and search, flight display
 * names, and the update check, staging and feedback round trip. They also cover bridge package
 * installation, launch-target choice and the shipped panel mappings. Several tests change shared
 * static state, such as AppSettings values and UpdateService.ServerBase; only the bridge test
 * resets its setting in a finally block.
 */
using System.Text.Json;
using TorveRia.Services;
using TorveRia.Stubs;
using Xunit;

namespace TorveRia.Tests;

/// <summary>航图、呼号、更新与反馈、桥模块、启动、USB 分组与随程序发布的数据。</summary>
public class AppTests
{
    [Fact]
    public async Task Cached_chart_index_loads_offline_and_search_finds_by_icao_prefix_and_city()
    {
        // The index is written straight into the cache folder, and the assertions below expect
        // LoadAsync to return it with offline set.
        Directory.CreateDirectory(ChartLibrary.CacheDir);
        File.WriteAllText(Path.Combine(ChartLibrary.CacheDir, "index.json"), JsonSerializer.Serialize(new
        {
            cycle = "2613", from_edate = "0901Z 12/03/26", to_edate = "0901Z 12/31/26",
            airports = new[]
            {
                new { icao = "KSFO", ident = "SFO", name = "SAN FRANCISCO INTL", city = "SAN FRANCISCO", state = "CA", charts = new Dictionary<string, object[]> { ["IAP"] = new object[] { new { n = "ILS OR LOC RWY 28L", p = "00375IL28L.PDF" } } } },
                new { icao = "KSQL", ident = "SQL", name = "SAN CARLOS", city = "SAN CARLOS", state = "CA", charts = new Dictionary<string, object[]>() },
                new { icao = "KOAK", ident = "OAK", name = "METROPOLITAN OAKLAND INTL", city = "OAKLAND", state = "CA", charts = new Dictionary<string, object[]>() },
            },
        }));

        var (index, offline) = await ChartLibrary.LoadAsync();

        Assert.True(offline);
        Assert.Equal("2613", index!.Cycle);
        Assert.Equal("00375IL28L.PDF", index.Airports[0].Charts["IAP"][0].Pdf);
        // Search is expected to ignore case and match ICAO prefixes in index order ("KS" finds
        // KSFO, then KSQL). It should also match cities ("oakland"), and whitespace-only input
        // should find nothing.
        Assert.Equal(new[] { "KSFO" }, ChartLibrary.Search(index, "ksfo").Select(a => a.Icao));
        Assert.Equal(new[] { "KSFO", "KSQL" }, ChartLibrary.Search(index, "KS").Select(a => a.Icao));
        Assert.Equal(new[] { "KOAK" }, ChartLibrary.Search(index, "oakland").Select(a => a.Icao));
        Assert.Empty(ChartLibrary.Search(index, "  "));
    }

    [Fact]
    public void Flight_names_use_iata_callsigns_then_registration_then_hex()
    {
        // Every flight shares the hex id 780abc and the same other fields; only the callsign and
        // registration vary.
        FlightInfo F(string cs, string reg) => new("780abc", cs, reg, 31, 120, null, null, null, null, "A320", DateTimeOffset.UtcNow);
        // Expected results: "cca 1234" is shown as "CA1234", while "XYZ12" and a bare "CCA" stay
        // as given. A blank callsign falls back to the registration, and with neither the hex id
        // is shown upper-cased.
        Assert.Equal("CA1234", F("cca 1234", "B-1234").DisplayName);
        Assert.Equal("XYZ12", F("XYZ12", "").DisplayName);
        Assert.Equal("CCA", F("CCA", "").DisplayName);
        Assert.Equal("B-1234", F(" ", "B-1234").DisplayName);
        Assert.Equal("780ABC", F("", "").DisplayName);
    }

    [Fact]
    public async Task Update_check_download_and_feedback_go_through_the_server()
    {
        var release = Directory.CreateDirectory(Path.Combine(Setup.Home, "release-" + Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(release.FullName, "TorveRia.exe"), "new build");
        Directory.CreateDirectory(Path.Combine(release.FullName, "BridgeModule"));
        File.WriteAllText(Path.Combine(release.FullName, "BridgeModule", "readme.txt"), "module");
        // The server zips this release folder, so the staged files\ checked below must mirror it,
        // including the BridgeModule subfolder.
        var server = new UpdateServer(release.FullName, "M3.230", "修复若干问题");
        UpdateService.ServerBase = server.BaseUrl;

        // Comparing 3.230 with 3.30 compares 230 with 30, so an update is found. The next line
        // shows that the same version gives null.
        var info = await UpdateService.CheckAsync("M3.30");   // 按版本比较：3.230 比 3.30 新
        Assert.NotNull(info);
        Assert.Equal(("M3.230", "修复若干问题"), (info!.Version, info.Notes));
        Assert.Null(await UpdateService.CheckAsync("M3.230"));

        var workDir = await UpdateService.DownloadAndStageAsync(info);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(workDir, "files", "TorveRia.exe")));
        Assert.Equal("module", File.ReadAllText(Path.Combine(workDir, "files", "BridgeModule", "readme.txt")));

        var (ok, _) = await UpdateService.SendFeedbackAsync("张三", "zs@example.com", "RANGE 摇杆偶尔不灵");
        Assert.True(ok);
        // The server keeps raw request bodies, so this checks the JSON property name produced from
        // the anonymous object.
        using (var post = JsonDocument.Parse(Assert.Single(server.Feedback)))
            Assert.Equal("RANGE 摇杆偶尔不灵", post.RootElement.GetProperty("message").GetString());

        server.Dispose();
        // Once the server is disposed nothing listens. CheckAsync then throws, while
        // SendFeedbackAsync reports failure with a non-empty reason instead of throwing.
        await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.CheckAsync("M3.223"));
        var (sent, why) = await UpdateService.SendFeedbackAsync("", "", "x");
        Assert.False(sent);
        Assert.NotEmpty(why);
    }

    [Fact]
    public void Bridge_module_is_copied_into_the_community_folder_once_and_updated_when_newer()
    {
        // The package is built under the test's base directory, where ShippedRoot looks. The
        // finally block deletes the whole BridgeModule folder again.
        var shipped = Path.Combine(AppContext.BaseDirectory, "BridgeModule", "test-bridge-module");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This is the config location CommunityDir uses for the "2020-store" id. The expected
        // results assume SimLauncher.Detect reports that install as "MSFS 2020".
        var cache = Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache");
        var packages = Path.Combine(Setup.Home, "MSFS Packages");
        try
        {
            Directory.CreateDirectory(Path.Combine(shipped, "modules"));
            File.WriteAllText(Path.Combine(shipped, "manifest.json"), "{\"package_version\":\"1.0.0\"}");
            File.WriteAllText(Path.Combine(shipped, "modules", "bridge.wasm"), "v1");
            Directory.CreateDirectory(cache);
            Directory.CreateDirectory(packages);
            // The leading "Version 1" line checks that CommunityDir skips lines without the key.
            File.WriteAllText(Path.Combine(cache, "UserCfg.opt"), "Version 1\nInstalledPackagesPath \"" + packages + "\"\n");
            AppSettings.SetLaunchSim("");

            Assert.Equal(new[] { ("MSFS 2020", "installed") }, WasmModuleInstaller.EnsureInstalled());
            var installed = Path.Combine(packages, "Community", "test-bridge-module");
            Assert.Equal("v1", File.ReadAllText(Path.Combine(installed, "modules", "bridge.wasm")));
            // The manifest version is unchanged, so the second run copies nothing and yields
            // nothing.
            Assert.Empty(WasmModuleInstaller.EnsureInstalled());

            File.WriteAllText(Path.Combine(shipped, "manifest.json"), "{\"package_version\":\"1.1.0\"}");
            File.WriteAllText(Path.Combine(shipped, "modules", "bridge.wasm"), "v2");
            AppSettings.SetLaunchSim("2024");
            // With the manifest raised to 1.1.0, a saved 2024 filters this install out, so the
            // newer package is applied only once the setting becomes 2020.
            Assert.Empty(WasmModuleInstaller.EnsureInstalled());   // 记住的是 2024：不动 2020
            AppSettings.SetLaunchSim("2020");
            Assert.Equal(new[] { ("MSFS 2020", "updated") }, WasmModuleInstaller.EnsureInstalled());
            Assert.Equal("v2", File.ReadAllText(Path.Combine(installed, "modules", "bridge.wasm")));
        }
        finally
        {
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "BridgeModule"), recursive: true);
            Directory.Delete(Path.Combine(local, "Packages"), recursive: true);
            AppSettings.SetLaunchSim("");
        }
    }

    [Fact]
    public void Launch_target_follows_the_saved_edition_then_the_saved_target()
    {
        var targets = new List<SimLauncher.Target>
        {
            new("2024-store", "MSFS 2024", "商店版", "FlightSimulator2024", "shell:a"),
            new("2020-store", "MSFS 2020", "商店版", "FlightSimulator", "shell:b"),
            new("2020-steam", "MSFS 2020", "Steam 版", "FlightSimulator", "steam://c"),
        };
        AppSettings.SetLaunchTarget("2020-steam");
        AppSettings.SetLaunchSim("2020");
        // Expected precedence: a saved edition picks the first target of that edition, even over a
        // saved target id. With no edition, the saved id wins; with neither, the first target is
        // used, and an empty list gives null.
        Assert.Equal("2020-store", SimLauncher.Pick(targets)!.Id);
        AppSettings.SetLaunchSim("");
        Assert.Equal("2020-steam", SimLauncher.Pick(targets)!.Id);
        AppSettings.SetLaunchTarget("");
        Assert.Equal("2024-store", SimLauncher.Pick(targets)!.Id);
        Assert.Null(SimLauncher.Pick(new List<SimLauncher.Target>()));
    }

    [Fact]
    public void Every_layout_device_is_mapped_in_both_roles_with_the_kind_its_frames_have()
    {
        var layout = PanelLayout.Load(Shipped.Layout);
        var (_, engine) = Shipped.Engine();
        Assert.Contains(layout.Controls, c => c.Id == "RANGE");
        foreach (var role in new[] { "PFD", "MFD" })
        {
            // Keys are (module, hardware device) pairs for one role, so a missing pair or a wrong
            // input kind fails with the role named. Both roles must map every device of the
            // shipped layout.
            var items = engine.GetInputItems(role).ToDictionary(i => (i.module, i.hw), i => i.type);
            foreach (var c in layout.Controls)
                foreach (var d in c.Devices)
                {
                    // 旋钮上除按压与摇杆方向外的设备发编码器帧（6,…），其余发按键帧（7,…）
                    bool encoder = c.Kind == "knob" && !d.Device.StartsWith("PUSH_") && !d.Device.StartsWith("RNG_");
                    Assert.True(items.TryGetValue((d.Module, d.Device), out var kind), $"{role}: {d.Module}/{d.Device} unmapped");
                    Assert.Equal(encoder ? "encoder" : "button", kind);
                    foreach (var (action, command) in engine.GetActions(role, d.Module, d.Device))
                        Assert.False(string.IsNullOrWhiteSpace(command), $"{role}: {d.Module}/{d.Device} {action}");
                }
        }
    }
}
