/*
 * Exercises connecting through SatraCore in the system-proxy, TUN and SOCKS modes. The first test
 * to await Servers starts a loopback ping listener and a second xray process, then adds two
 * "mode-" profiles, one pointing at each inbound. The setup is shared through a Lazy and reused by
 * every test. ReadyAsync must run before each connect: it disconnects, sets the mode, makes the
 * chosen profile the default and refreshes the profile list. The EngineTests collection keeps
 * these tests from running in parallel with the other engine tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

/// <summary>Connecting in each mode through SatraCore. A second stand-in engine plays the server (SOCKS on one port,
/// HTTP on another; it reaches only 127.0.0.1), and a loopback listener answers the ping.</summary>
[Collection(nameof(EngineTests))]
public class ConnectModeTests
{
    /// <summary>
    /// The Lazy runs SetUpAsync once. Every test awaits the same task and gets the same two
    /// profiles.
    /// </summary>
    static readonly Lazy<Task<(ProfileItem Socks, ProfileItem Http)>> Servers = new(SetUpAsync);
    /// <summary>
    /// Set by SetUpAsync. ReadyAsync copies it into the speed-test and IP-API URLs before each
    /// connect.
    /// </summary>
    static string _pingUrl = "";
    static SatraCore Core => SatraCore.I;

    /// <summary>SatraCore over a MainWindowViewModel and the shell in a shown window, as the start makes them.</summary>
    static void Shell()
    {
        // Builds the core and shell once per process. Later callers find SatraShell.I already set
        // and return.
        if (SatraShell.I != null) return;
        // The instance is discarded here; the tests reach it only through SatraCore.I.
        _ = new SatraCore(new MainWindowViewModel());
        var w = new Avalonia.Controls.Window { Width = 1100, Height = 760 };
        w.Content = new SatraShell(w);
        w.Show();
    }

    static async Task<(ProfileItem, ProfileItem)> SetUpAsync()
    {
        // Port 0 lets the OS choose a free port. The chosen port is read back from LocalEndpoint
        // when _pingUrl is built.
        var ping = new TcpListener(IPAddress.Loopback, 0);
        ping.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each connection on its own, so one left open without a request never stalls the rest.
                var c = await ping.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var conn = c;
                    var s = conn.GetStream();
                    // The request is read once and not parsed. Every path gets the same empty 204
                    // reply.
                    await s.ReadAsync(new byte[4096]);
                    await s.WriteAsync("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                });
            }
        });
        var (socks, http) = (FreePort(), FreePort());
        // The process id in the file name keeps runs on the same machine from overwriting each
        // other's config.
        var file = Path.Combine(Path.GetTempPath(), $"satra-server-{Environment.ProcessId}.json");
        // The triple-dollar raw string interpolates only {{{…}}}, so JSON's own braces stay
        // literal. Loopback traffic goes to the freedom outbound. Anything else falls to the first
        // outbound, the blackhole.
        File.WriteAllText(file, $$$"""
            {"log": {"loglevel":"warning"},
             "inbounds":[{"tag":"s","listen":"127.0.0.1","port":{{{socks}}},"protocol":"socks","settings":{"auth":"noauth"} },
                         {"tag":"h","listen":"127.0.0.1","port":{{{http}}},"protocol":"http"}],
             "outbounds":[{"tag":"block","protocol":"blackhole"},{"tag":"direct","protocol":"freedom"}],
             "routing":{"domainStrategy":"AsIs","rules":[{"type":"field","ip":["127.0.0.0/8"],"outboundTag":"direct"}]}}
            """);
        var server = Process.Start(new ProcessStartInfo(Utils.GetBinPath("xray", "xray"), ["run", "-c", file]) { RedirectStandardOutput = true })!;
        // Kills the server process when the test host exits, so it does not outlive the run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        // Polls up to 100 times at 100 ms, about 10 s, for both inbounds to accept connections.
        // The loop gives up silently; a server that is not up only shows later as a failed
        // connect.
        for (var i = 0; i < 100 && !(await Listens(socks) && await Listens(http)); i++) await Task.Delay(100);

        var cfg = AppManager.Instance.Config;
        cfg.Inbound[0].LocalPort = LocalPort();
        _pingUrl = $"http://127.0.0.1:{((IPEndPoint)ping.LocalEndpoint).Port}/";
        // TUN, auto-start and smart connect are turned off so each connect uses exactly the
        // profile ReadyAsync selects.
        cfg.TunModeItem.EnableTun = false;
        VelrelorState.I.AutoStart = VelrelorState.I.SmartConnect = false;
        Shell();
        // Removes "mode-" profiles left by an earlier run before adding fresh ones with the new
        // ports.
        await ConfigHandler.RemoveServers(cfg, (await AppManager.Instance.ProfileItems("")).Where(p => p.Remarks.StartsWith("mode-")).ToList());
        var a = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "mode-socks", Address = "127.0.0.1", Port = socks };
        var b = new ProfileItem { ConfigType = EConfigType.HTTP, Remarks = "mode-http", Address = "127.0.0.1", Port = http };
        // AddServer returns 0 on success and fills in IndexId, which ReadyAsync later passes to
        // SetDefaultServerIndex.
        Assert.Equal(0, await ConfigHandler.AddServer(cfg, a));
        Assert.Equal(0, await ConfigHandler.AddServer(cfg, b));
        return (a, b);
    }

    /// <summary>Off, in the given mode, with the server active.</summary>
    static async Task<SatraCore> ReadyAsync(string mode, ProfileItem server)
    {
        await Servers.Value;
        // Points both pre-connect checks at the loopback listener, so a connect never needs the
        // outside network.
        AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = AppManager.Instance.Config.SpeedTestItem.IPAPIUrl = _pingUrl;
        // The mode is changed only from Off, so an earlier test's session is ended first.
        if (Core.Phase != ConnPhase.Off) await Core.DisconnectAsync();
        await Core.SetModeAsync(mode);
        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(AppManager.Instance.Config, server.IndexId));
        // Reloads the profile list so Profiles reflects the new default before connecting.
        await Core.Profiles.RefreshServers();
        return Core;
    }

    [AvaloniaFact]
    public async Task SystemProxyModeRecordsTheProxyAndDisconnectClearsIt()
    {
        var (socks, _) = await Servers.Value;
        var core = await ReadyAsync("proxy", socks);
        try
        {
            await core.ConnectAsync(false);
            Assert.Equal(ConnPhase.On, core.Phase);
            // In proxy mode, connecting records the system proxy as forced on. Disconnecting in
            // finally records it as forced clear even when an assertion fails.
            Assert.Equal(ESysProxyType.ForcedChange, AppManager.Instance.Config.SystemProxyItem.SysProxyType);
        }
        finally
        {
            await core.DisconnectAsync();
        }
        Assert.Equal(ESysProxyType.ForcedClear, AppManager.Instance.Config.SystemProxyItem.SysProxyType);
        Assert.False(CoreManager.Instance.CoreRunning);
    }

    [AvaloniaFact]
    public async Task TunModeFailsCleanlyWithAToast()
    {
        var (socks, _) = await Servers.Value;
        var core = await ReadyAsync("tun", socks);
        // FreePort gives a port with nothing listening on it, so this profile cannot connect.
        var dead = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "mode-dead", Address = "127.0.0.1", Port = FreePort() };
        var toasts = new List<string>();
        core.Toast += toasts.Add;
        try
        {
            await core.ConnectAsync(false);
            // The failure can arrive after ConnectAsync returns, so the phase is polled for up to
            // a minute.
            for (var end = DateTime.Now.AddMinutes(1); core.Phase != ConnPhase.Failed && DateTime.Now < end;) await Task.Delay(100);
            Assert.Equal(ConnPhase.Failed, core.Phase);
            // Either toast is accepted: the TUN start can fail on a refused permission or on the
            // TUN itself.
            Assert.Contains(toasts, t => t == L.S("vpn_denied") || t == L.S("tun_failed"));
            // A failed TUN connect turns EnableTun back off.
            Assert.False(AppManager.Instance.Config.TunModeItem.EnableTun);

            // With smart connect the pick moves off a dead active server and starts the engine; the failed
            // connect leaves none running.
            Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, dead));
            Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(AppManager.Instance.Config, dead.IndexId));
            await core.Profiles.RefreshServers();
            VelrelorState.I.SmartConnect = true;
            await core.ConnectAsync();
            Assert.Equal(ConnPhase.Failed, core.Phase);
            // Smart connect moved the default away from the dead profile. Even so, the engine is
            // not left running after the failed connect.
            Assert.NotEqual(dead.IndexId, AppManager.Instance.Config.IndexId);
            Assert.False(CoreManager.Instance.CoreRunning);
        }
        finally
        {
            core.Toast -= toasts.Add;
            VelrelorState.I.SmartConnect = false;
            await core.DisconnectAsync();
            // The dead profile is removed so later tests do not see it.
            await ConfigHandler.RemoveServers(AppManager.Instance.Config, [dead]);
        }
    }

    [AvaloniaFact]
    public async Task ChoosingAServerWhileConnectedSwitchesTheEngineConfig()
    {
        var (socks, http) = await Servers.Value;
        var core = await ReadyAsync("socks", socks);
        try
        {
            await core.ConnectAsync(false);
            Assert.Equal(ConnPhase.On, core.Phase);
            var config = Utils.GetBinConfigPath("config.json");
            // Spaces are stripped so the match does not depend on how the config JSON is
            // formatted.
            Assert.Contains($"\"port\":{socks.Port}", File.ReadAllText(config).Replace(" ", ""));
            // Choosing another server while On rewrites config.json to the HTTP profile's port,
            // drops the SOCKS port and keeps the engine running.
            await core.UseAsync(core.Profiles.ProfileItems.First(p => p.IndexId == http.IndexId));
            Assert.Equal(http.IndexId, AppManager.Instance.Config.IndexId);
            var text = File.ReadAllText(config).Replace(" ", "");
            Assert.Contains($"\"port\":{http.Port}", text);
            Assert.DoesNotContain($"\"port\":{socks.Port}", text);
            Assert.True(CoreManager.Instance.CoreRunning);
        }
        finally
        {
            await core.DisconnectAsync();
        }
    }
}
