/*
 * Drives the app as App.Boot starts it, with a window, shell and tray, in SOCKS ("Ports-only")
 * mode. Input goes through the power switch, Ctrl+Enter, tray items and Home presets. A shared
 * setup starts, once, a second xray SOCKS server and a loopback site that answers "ping" and
 * serves "big". BootAsync adds a subscription holding a live profile, plus a dead one when a port
 * is given. It selects the active profile and boots. EndAsync disconnects, resets the shared state
 * and deletes the subscription, and with it the test's profiles. Until polls conditions that
 * change asynchronously, and Conf and Engine inspect the running engine's config file and process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

/// <summary>Connect / disconnect, presets, smart connect, auto-connect and the watchdog in Ports-only mode, through
/// the app's start (App.Boot). A second stand-in engine plays the server (it reaches only 127.0.0.0/8) and a loopback
/// listener answers the ping and serves a download.</summary>
[Collection(nameof(EngineTests))]
public class ConnectionTests
{
    /// <summary>
    /// Started once and shared by all tests in this class. It holds the server's SOCKS port and the
    /// site's base URL.
    /// </summary>
    static readonly Lazy<Task<(int Server, string Site)>> ServerAndSite = new(StartServerAndSiteAsync);
    static Config Cfg => AppManager.Instance.Config;

    static async Task<(int, string)> StartServerAndSiteAsync()
    {
        // Port 0 lets the OS choose a free port. The base URL on return is built from
        // LocalEndpoint.
        var site = new TcpListener(IPAddress.Loopback, 0);
        site.Start();
        // Each connection on its own: one that a stopped engine left open without a request holds up no other.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await site.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var conn = c;
                    var s = conn.GetStream();
                    var buf = new byte[4096];
                    // Only the first chunk of the request is read. It holds the request line,
                    // which is enough to tell "/big" apart.
                    var head = System.Text.Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf));
                    // "/big" gets a 200 with a 200,000-byte zero-filled body. Every other path
                    // gets an empty 204.
                    var body = new byte[head.Contains("/big") ? 200_000 : 0];
                    await s.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(body.Length > 0 ? "200 OK" : "204 No Content")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await s.WriteAsync(body);
                });
            }
        });
        var port = FreePort();
        var file = Path.Combine(Path.GetTempPath(), $"satra-connection-server-{Environment.ProcessId}.json");
        await File.WriteAllTextAsync(file, $$$"""
            {"inbounds":[{"tag":"in","listen":"127.0.0.1","port":{{{port}}},"protocol":"socks","settings":{"auth":"noauth"}}],
             "outbounds":[{"tag":"block","protocol":"blackhole"},{"tag":"direct","protocol":"freedom"}],
             "routing":{"rules":[{"type":"field","ip":["127.0.0.0/8"],"outboundTag":"direct"}]}}
            """);
        var server = Process.Start(new ProcessStartInfo(Utils.GetBinPath("xray", "xray"), ["run", "-c", file]) { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        // Polls up to about 10 s for the SOCKS inbound to accept connections. It continues even if
        // the inbound never does.
        for (var i = 0; i < 100 && !await Listens(port); i++) await Task.Delay(100);
        // The base URL ends in a slash. BootAsync appends "ping" and the traffic test appends
        // "big".
        return (port, $"http://127.0.0.1:{((IPEndPoint)site.LocalEndpoint).Port}/");
    }

    /// <summary>The app started as App.Boot starts it, Off in Ports-only mode with a fresh server (in its own
    /// subscription, so smart connect pings only the servers the test made) active.</summary>
    static async Task<(Window Window, SatraCore Core, ProfileItem Live, SubItem Sub)> BootAsync(bool autoStart = false, int deadPort = 0)
    {
        var (port, site) = await ServerAndSite.Value;
        Cfg.SpeedTestItem.SpeedPingTestUrl = Cfg.SpeedTestItem.IPAPIUrl = site + "ping";
        Cfg.TunModeItem.EnableTun = false;
        Cfg.Inbound[0].LocalPort = LocalPort();
        // A session left from another test is ended, so every boot starts from Off.
        if (SatraCore.I is { Phase: not ConnPhase.Off } old) await old.DisconnectAsync();
        (VelrelorState.I.Profile, VelrelorState.I.Mode) = ("normal", "socks");
        // A new subscription id on every boot keeps each test's servers apart, and EndAsync
        // deletes them together.
        var sub = new SubItem { Id = Utils.GetGuid(false), Remarks = "connection", Url = "" };
        Assert.Equal(0, await ConfigHandler.AddSubItem(Cfg, sub));
        var live = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "connection-live", Address = "127.0.0.1", Port = port, Subid = sub.Id };
        Assert.Equal(0, await ConfigHandler.AddServer(Cfg, live));
        var active = live;
        // With a dead port, the dead profile becomes the active one and smart connect is switched
        // on to move away from it.
        if (deadPort > 0)
        {
            active = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "connection-dead", Address = "127.0.0.1", Port = deadPort, Subid = sub.Id };
            Assert.Equal(0, await ConfigHandler.AddServer(Cfg, active));
        }
        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(Cfg, active.IndexId));
        VelrelorState.I.AutoStart = autoStart;
        VelrelorState.I.SmartConnect = deadPort > 0;
        // Boot is called the way the app starts. The returned window is shown so the shell's
        // controls can be laid out and hit-tested.
        var window = ((App)Application.Current!).Boot(() => { });
        window.Show();
        var core = SatraCore.I;
        // Selecting the subscription limits the profile list to this boot's servers.
        core.Profiles.SelectedSub = sub;
        await core.Profiles.RefreshServers();
        return (window, core, live, sub);
    }

    /// <summary>
    /// Polls every 100 ms for up to seconds×10 tries, then asserts the condition once more, so a
    /// timeout fails the test with the final state.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// Ends any session and resets auto-start, smart connect and the preset. It then asserts the
    /// engine is stopped before deleting the subscription.
    /// </summary>
    static async Task EndAsync(SatraCore core, SubItem sub)
    {
        if (core.Phase != ConnPhase.Off) await core.DisconnectAsync();
        VelrelorState.I.AutoStart = VelrelorState.I.SmartConnect = false;
        VelrelorState.I.Profile = "normal";
        Assert.False(CoreManager.Instance.CoreRunning);
        core.Profiles.SelectedSub = null;
        await ConfigHandler.DeleteSubItem(Cfg, sub.Id);
    }

    /// <summary>A click on a tray menu item, as the tray host reports it.</summary>
    static void Click(NativeMenuItem item) => typeof(NativeMenuItem).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .First(m => m.Name.EndsWith("RaiseClicked")).Invoke(item, null);

    /// <summary>The main engine's config as written, or null while it is being rewritten.</summary>
    internal static JsonNode? Conf()
    {
        // Returns null on a read or parse error. Conditions in Until then just try again after the
        // engine finishes rewriting the file.
        try { return JsonNode.Parse(File.ReadAllText(Utils.GetBinConfigPath("config.json"))); }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The main engine's process (the one running binConfigs/config.json).</summary>
    static Process? Engine() => Process.GetProcessesByName("xray").FirstOrDefault(p =>
    {
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Utils.GetBinConfigPath("config.json")); }
        catch { return false; }
    });

    [AvaloniaFact]
    public async Task PowerSwitchCtrlEnterAndTrayConnectAndDisconnectWithTimerAndLiveRates()
    {
        var (window, core, _, sub) = await BootAsync();
        // The power switch on the Home page, found in the visual tree.
        var power = SatraShell.I!.Page("home")!.View.GetVisualDescendants().OfType<PowerSwitch>().First();
        // Pending UI jobs run first so the switch has its laid-out Bounds before its centre is
        // taken.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The switch's centre is mapped into window coordinates for the simulated mouse press.
        var at = power.TranslatePoint(new Point(power.Bounds.Width / 2, power.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await Until(() => core.Phase == ConnPhase.On);
        Assert.NotNull(core.Since);
        Assert.True(CoreManager.Instance.CoreRunning);

        // Traffic through the local port (open once the engine has bound it) reaches the rates through the engine's
        // statistics feed.
        using (var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{Cfg.Inbound[0].LocalPort}") }))
            for (var i = 0; ; i++)
                try
                {
                    Assert.Equal(200_000, (await http.GetByteArrayAsync((await ServerAndSite.Value).Site + "big")).Length);
                    break;
                }
                catch (HttpRequestException) when (i < 50) { await Task.Delay(100); }
        // Here the feed may arrive off the UI thread: the rate history is waited for as well.
        await Until(() => core.SessionDown >= 190 * 1024 && core.History.ToArray().Any(v => v > 0));

        // Only on Home: on another page Ctrl+Enter leaves the connection as it is.
        SatraShell.I!.Go("logs");
        window.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Assert.Equal(ConnPhase.On, core.Phase);
        SatraShell.I!.Go("home");
        window.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        await Until(() => core.Phase == ConnPhase.Off);
        Assert.Null(core.Since);
        Assert.False(CoreManager.Instance.CoreRunning);

        // The tray's Connect item as App builds it and SatraTray relabels it.
        var toggle = TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items.OfType<NativeMenuItem>().First(i => i.Header == L.S("tray_connect"));
        Click(toggle);
        await Until(() => core.Phase == ConnPhase.On && toggle.Header == L.S("tray_disconnect"));
        Click(toggle);
        await Until(() => core.Phase == ConnPhase.Off && toggle.Header == L.S("tray_connect"));
        await EndAsync(core, sub);
    }

    [AvaloniaFact]
    public async Task PresetPickedOnHomeIsAppliedToTheRunningEngine()
    {
        var (_, core, _, sub) = await BootAsync();
        await core.ConnectAsync(false);
        Assert.Equal(ConnPhase.On, core.Phase);
        var home = (HomePage)SatraShell.I!.Page("home")!;
        // True when any routing rule in the written config deep-equals the given JSON rule.
        static bool Rule(JsonNode? c, string json) => c?["routing"]?["rules"]?.AsArray().Any(r => JsonNode.DeepEquals(r, JsonNode.Parse(json))) == true;

        // The "game" preset must turn mux off, use the AsIs domain strategy and send UDP 443
        // through the proxy. Until waits for the engine to be rewritten with all three.
        home.ActivateMode("game");
        await Until(() => core.Phase == ConnPhase.On && Conf() is { } c && c["outbounds"]![0]!["mux"]!["enabled"]!.GetValue<bool>() == false
            && (string?)c["routing"]!["domainStrategy"] == "AsIs" && Rule(c, """{"type":"field","port":"443","network":"udp","outboundTag":"proxy"}"""));

        // The "eco" preset must set mux concurrency to 8, block the ads category and block UDP
        // 443, with the engine still On.
        home.ActivateMode("eco");
        await Until(() => core.Phase == ConnPhase.On && Conf() is { } c && (int?)c["outbounds"]![0]!["mux"]!["concurrency"] == 8
            && Rule(c, """{"type":"field","domain":["geosite:category-ads-all"],"outboundTag":"block"}""")
            && Rule(c, """{"type":"field","port":"443","network":"udp","outboundTag":"block"}"""));
        Assert.True(CoreManager.Instance.CoreRunning);

        // Fortress needs the whole-device mode: refused here, the running preset stays.
        Assert.False(await core.SetProfileAsync("fortress"));
        Assert.Equal("eco", VelrelorState.I.Profile);
        await EndAsync(core, sub);
    }

    [AvaloniaFact]
    public async Task SmartConnectLeavesADeadServerAndTheWatchdogRestartsAKilledEngine()
    {
        // The dead profile starts active and smart connect is on. Toggling has to end up on the
        // live profile.
        var (_, core, live, sub) = await BootAsync(deadPort: FreePort());
        await core.ToggleAsync();
        await Until(() => core.Phase == ConnPhase.On);
        Assert.Equal(live.IndexId, Cfg.IndexId);

        // The engine is killed, then the test waits for a new main-engine process with a different
        // id and for the core to report running again, with the phase still On.
        var engine = Engine()!;
        engine.Kill();
        await Until(() => Engine() is { } e && e.Id != engine.Id && CoreManager.Instance.CoreRunning);
        Assert.Equal(ConnPhase.On, core.Phase);
        await EndAsync(core, sub);
    }

    [AvaloniaFact]
    public async Task AServerPickedInTheTrayIsTheOneConnectedEvenWithSmartConnectOn()
    {
        var (_, core, live, sub) = await BootAsync(deadPort: FreePort());
        try
        {
            // The dead server picked from the tray's servers submenu must be the one connected,
            // even though smart connect would move away from it.
            var dead = core.Profiles.ProfileItems.Single(p => p.Remarks == "connection-dead");
            var servers = TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items.OfType<NativeMenuItem>().First(i => i.Header == L.S("servers"));
            NativeMenuItem? item = null;
            // The submenu is filled asynchronously, so the test polls until an item with the dead
            // profile's label appears.
            await Until(() => (item = servers.Menu!.Items.OfType<NativeMenuItem>().FirstOrDefault(i => i.Header == dead.Remarks)) != null);
            Click(item!);
            await Until(() => core.Phase == ConnPhase.On);
            Assert.Equal(dead.IndexId, Cfg.IndexId);
            Assert.NotEqual(live.IndexId, Cfg.IndexId);
        }
        finally
        {
            await EndAsync(core, sub);
        }
    }

    [AvaloniaFact]
    public async Task AnEngineThatCannotComeBackLeavesTheSessionFailedUnderTheKillSwitch()
    {
        var (_, core, _, sub) = await BootAsync();
        await core.ConnectAsync(false);
        Assert.Equal(ConnPhase.On, core.Phase);
        // With the kill switch on, an engine that cannot restart must end the session as Failed
        // rather than go Off.
        VelrelorState.I.KillSwitch = true;
        var toasts = new List<string>();
        core.Toast += toasts.Add;
        try
        {
            var engine = Engine()!;
            engine.Kill();
            // The test waits for the killed process to exit so its local port is free for the
            // listener below to take.
            await engine.WaitForExitAsync();
            // The local port taken: every restart exits at once, and after the restart budget the kill switch holds.
            using var taken = new TcpListener(IPAddress.Loopback, Cfg.Inbound[0].LocalPort);
            taken.Start();
            // Up to 60 s is allowed so the whole restart budget can be used up.
            await Until(() => core.Phase == ConnPhase.Failed, 60);
            Assert.Contains(L.S("core_failed"), toasts);
            Assert.False(CoreManager.Instance.CoreRunning);
        }
        finally
        {
            core.Toast -= toasts.Add;
            VelrelorState.I.KillSwitch = false;
        }
        await EndAsync(core, sub);
    }

    [AvaloniaFact]
    public async Task AutoConnectAtStartUsesTheRememberedServer()
    {
        // With auto-start on, Boot connects by itself. No connect call is made, and the remembered
        // live profile must be the one in use.
        var (_, core, live, sub) = await BootAsync(autoStart: true);
        await Until(() => core.Phase == ConnPhase.On);
        Assert.Equal(live.IndexId, Cfg.IndexId);
        await EndAsync(core, sub);
    }
}
