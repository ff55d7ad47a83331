using System.Runtime.CompilerServices;

namespace QuadeNo.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME) and the temp folder (TMPDIR) at a fresh folder before
/// any test runs, so no test touches the user's own data.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "quadeno-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
