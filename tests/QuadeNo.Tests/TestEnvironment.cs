using System.Runtime.CompilerServices;

namespace QuadeNo.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME) and the temp folder (TMPDIR) at a fresh folder before
/// any test runs, so no test touches the user's own data, and starts the stand-in servers on a free
/// loopback port with the AI base URLs pointed at them.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    /// <summary>Base URL of the in-process stand-in servers.</summary>
    public static string StandInUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "quadeno-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);

        var app = StandIns.StandInApp.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        StandInUrl = app.Urls.First();
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", StandInUrl);
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", StandInUrl + "/v1");
        Environment.SetEnvironmentVariable("GEMINI_BASE_URL", StandInUrl + "/v1beta");
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
