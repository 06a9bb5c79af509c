using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// Tests share the process environment, the admin server and the banner store.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveFen.Tests;

/// <summary>
/// Keeps test state out of the user's folders and points the web service at a closed localhost port.
/// </summary>
internal static class TestEnvironment
{
    public const string AdminKey = "test-admin-key";
    public static string ClosedApiUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        string root = Path.Combine(Path.GetTempPath(), "zenvefen-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        ClosedApiUrl = "http://127.0.0.1:" + FreePort();
        Environment.SetEnvironmentVariable("TD_API_BASE_URL", ClosedApiUrl);
        Environment.SetEnvironmentVariable("TD_ADMIN_KEY", AdminKey);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenveFen");
}
