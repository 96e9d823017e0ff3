using Avalonia;
using Avalonia.Headless;
using v2rayN.Desktop.Velrelor;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SatraN.Tests.TestApp))]
// The app keeps global state (config, database, the core object): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SatraN.Tests;

/// <summary>The app's own Application (theme and styles) on the headless platform.</summary>
public static class TestApp
{
    /// <summary>No test dials the Hub origin address the code names: it points at this machine. Nor does the update
    /// ladder's direct route look up outside hosts (SATRA_TEST_BLOCK_DIRECT).</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointHubAtThisMachine()
    {
        Environment.SetEnvironmentVariable("SATRA_HUB_ORIGIN", "127.0.0.1");
        Environment.SetEnvironmentVariable("SATRA_TEST_BLOCK_DIRECT", "1");
        // The per-user state key and the autostart entry go to a temp folder, not the real user's ~/.config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("satra-xdg").FullName);
    }

    /// <summary>A port that was free on 127.0.0.1 a moment ago.</summary>
    public static int FreePort()
    {
        using var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        return ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>A port for the app's first inbound, below the system's ephemeral range, so no outgoing connection or
    /// FreePort() listener of the run can hold it or the ports the engine derives from it (up to +3, the controller);
    /// all four were free a moment ago.</summary>
    public static int LocalPort()
    {
        while (true)
        {
            var port = Random.Shared.Next(20000, 32000);
            if (Enumerable.Range(port, 4).All(p =>
                {
                    try { using var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p); l.Start(); return true; }
                    catch (System.Net.Sockets.SocketException) { return false; }
                }))
                return port;
        }
    }

    /// <summary>Whether something accepts on 127.0.0.1:port now (an engine the test started takes its port in its own
    /// time).</summary>
    public static async Task<bool> Listens(int port)
    {
        using var c = new System.Net.Sockets.TcpClient();
        try { await c.ConnectAsync(System.Net.IPAddress.Loopback, port); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>Skia drawing: bitmaps hold real pixels (the LAN share test reads back its QR code).</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
