/*
 * A module initializer runs before any test code in the assembly and points HOME and the XDG data
 * and config variables at a fresh temporary directory, so settings and logs never touch the real
 * user profile.
 */
using System.Runtime.CompilerServices;

// 设置文件路径在 AppSettings 静态初始化时就定下来，所以在任何测试之前把 HOME / XDG_DATA_HOME 指到临时目录；
// 测试共用这一份设置文件，不并行。
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TorveRia.Tests;

internal static class Setup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "torveria-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }
}
