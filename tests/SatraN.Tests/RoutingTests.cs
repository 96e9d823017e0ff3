/*
 * Brings up a loopback test rig and checks that routing settings become engine rules that send
 * each site the right way. Rig is set up once through a Lazy task. It starts a fake SOCKS5 server
 * and a local HTTP site, writes an exit list, shapes the app config, builds a shell if none
 * exists, and adds a profile for the fake server. ConnectAsync, GetAsync, Rules and ResetAsync let
 * a test connect, fetch through the app's SOCKS inbound, read the written config.json and return
 * the shared state to defaults. RoutingTests then checks rule order, where each fetch goes, and
 * how LocalRules.SyncAsync rewrites its own rules.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>Everything on 127.0.0.1: a SOCKS5 "server" that answers plain HTTP itself and never dials out
/// (ip-api.com gets an exit identity, any other host "proxy:HOST", port 443 is refused), a local site
/// ("site", or 2 MB at /big), and the app connected through it in Ports-only mode.</summary>
internal static class Rig
{
    /// <summary>
    /// The exit address the fake lookup reports; SetUpAsync also lists it in the exit file.
    /// </summary>
    public const string ExitIp = "185.220.101.7";
    /// <summary>
    /// The lookup reply the fake server sends for ip-api.com requests, with the exit address in its
    /// query field.
    /// </summary>
    public static string ExitJson = $$"""{"status":"success","countryCode":"de","query":"{{ExitIp}}"}""";
    /// <summary>
    /// Set by SetUpAsync, so they hold real ports only after Server has been awaited (through
    /// ServerAsync or ConnectAsync).
    /// </summary>
    public static int ServerPort, SitePort;
    /// <summary>
    /// Lazy runs the setup once per process, and every caller awaits that same task, including a
    /// faulted one.
    /// </summary>
    static readonly Lazy<Task<ProfileItem>> Server = new(SetUpAsync);

    static TcpListener Listen(Func<NetworkStream, Task> serve)
    {
        // Port 0 lets the OS choose a free port; Port reads the chosen one back.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await l.AcceptTcpClientAsync();
                // Each client is served on its own task and disposed afterwards. Exceptions from
                // serving are swallowed, so a dropped client leaves the accept loop running.
                _ = Task.Run(async () =>
                {
                    using (c)
                        try { await serve(c.GetStream()); } catch { }
                });
            }
        });
        return l;
    }

    static async Task<byte[]> Read(Stream s, int n)
    {
        var b = new byte[n];
        // ReadExactlyAsync fills all n bytes or throws if the peer closes first.
        await s.ReadExactlyAsync(b);
        return b;
    }

    static async Task<string> Head(Stream s)
    {
        // Reads one byte at a time up to the blank line ending an HTTP header, so nothing after
        // the header is consumed.
        var sb = new StringBuilder();
        while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)(await Read(s, 1))[0]);
        return sb.ToString();
    }

    /// <summary>
    /// A minimal 200 reply with Content-Length and Connection: close; the using in Listen closes
    /// the socket afterwards.
    /// </summary>
    static Task Reply(Stream s, byte[] body) => s.WriteAsync((byte[])
        [.. Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), .. body]).AsTask();

    static async Task Socks(NetworkStream s)
    {
        // SOCKS5 greeting: version, then the method count; that many method bytes are skipped, and
        // 5,0 answers with no authentication.
        await Read(s, (await Read(s, 2))[1]);
        await s.WriteAsync(new byte[] { 5, 0 });
        // Of the four request header bytes only the address type is kept. Type 3 is a
        // length-prefixed domain, 1 is four IPv4 bytes, and anything else is read as 16 IPv6
        // bytes.
        var t = (await Read(s, 4))[3];
        var host = t == 3 ? Encoding.ASCII.GetString(await Read(s, (await Read(s, 1))[0])) : new IPAddress(await Read(s, t == 1 ? 4 : 16)).ToString();
        var p = await Read(s, 2);
        // The port is big-endian. A request for 443 gets reply code 5 (connection refused) and the
        // stream ends.
        var ok = (p[0] << 8 | p[1]) != 443;
        await s.WriteAsync(new byte[] { 5, (byte)(ok ? 0 : 5), 0, 1, 0, 0, 0, 0, 0, 0 });
        if (!ok) return;
        // After a success reply the same stream carries the client's HTTP request. Its header is
        // read and dropped, and the body names the host asked for, e.g. "proxy:news.example".
        await Head(s);
        await Reply(s, Encoding.UTF8.GetBytes(host == "ip-api.com" ? ExitJson : "proxy:" + host));
    }

    /// <summary>
    /// GET /big gets 2 &lt;&lt; 20 = 2,097,152 zero bytes; any other request gets "site".
    /// </summary>
    static async Task Site(NetworkStream s) =>
        await Reply(s, (await Head(s)).StartsWith("GET /big") ? new byte[2 << 20] : "site"u8.ToArray());

    static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    static async Task<ProfileItem> SetUpAsync()
    {
        ServerPort = Port(Listen(Socks));
        SitePort = Port(Listen(Site));
        // The exit list the Tor badge reads, fresh, so nothing fetches it.
        File.WriteAllLines(Utils.GetConfigPath("tor-exits.txt"),
            ["# exits", ExitIp, .. Enumerable.Range(1, 120).Select(i => $"198.51.100.{i}")]);
        var cfg = AppManager.Instance.Config;
        // The first inbound takes its port from TestApp.LocalPort, and GetAsync later reads the
        // socks port back from AppManager.
        cfg.Inbound[0].LocalPort = TestApp.LocalPort();
        // TUN, auto start and smart connect are off, so connecting uses the plain Ports-only path
        // these tests expect.
        cfg.TunModeItem.EnableTun = false;
        VelrelorState.I.AutoStart = VelrelorState.I.SmartConnect = false;
        // Builds the same core and shown window as LogsPageTests.Shell, but only when no shell
        // exists yet.
        if (SatraShell.I == null)
        {
            _ = new SatraCore(new MainWindowViewModel());
            var w = new Window { Width = 1100, Height = 760 };
            w.Content = new SatraShell(w);
            w.Show();
        }
        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "rig-exit", Address = "127.0.0.1", Port = ServerPort };
        Assert.Equal(0, await ConfigHandler.AddServer(cfg, server));
        return server;
    }

    public static async Task<ProfileItemModel> ServerAsync()
    {
        var s = await Server.Value;
        if (await AppManager.Instance.GetProfileItem(s.IndexId) == null) // another test's cleanup removed it
        {
            // With IndexId cleared, AddServer stores it as a new entry. The id it then holds on s
            // finds the model below.
            s.IndexId = "";
            Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, s));
        }
        // The model list is refreshed first, so Single can see the server; Single throws if it is
        // missing or duplicated.
        await SatraCore.I.Profiles.RefreshServers();
        return SatraCore.I.Profiles.ProfileItems.Single(p => p.IndexId == s.IndexId);
    }

    /// <summary>Connected in Ports-only mode through the rig's server.</summary>
    public static async Task<SatraCore> ConnectAsync()
    {
        var s = await ServerAsync();
        var core = SatraCore.I;
        var cfg = AppManager.Instance.Config;
        // Ping and IP lookup URLs both point at the loopback site.
        cfg.SpeedTestItem.SpeedPingTestUrl = cfg.SpeedTestItem.IPAPIUrl = $"http://127.0.0.1:{SitePort}/";
        // Disconnects first, so the mode and default server are in place before the new connection
        // starts.
        if (core.Phase != ConnPhase.Off) await core.DisconnectAsync();
        await core.SetModeAsync("socks");
        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(cfg, s.IndexId));
        await core.ConnectAsync(false);
        Assert.Equal(ConnPhase.On, core.Phase);
        return core;
    }

    /// <summary>The body fetched through the app's local proxy, or null when the engine refused it.</summary>
    public static async Task<string?> GetAsync(string url)
    {
        // Goes through the app's socks inbound, so each request passes the engine's routing.
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        using var h = new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}"), UseProxy = true };
        using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(15) };
        // The engine may still be restarting after a rule change.
        for (var i = 0; ; i++)
        {
            // A socket or IO inner error is retried up to 20 times, 250 ms apart (about 5
            // seconds). Any other request failure, or one still failing after that, returns null.
            try { return await c.GetStringAsync(url); }
            catch (HttpRequestException e) when (e.InnerException is SocketException or IOException && i < 20) { await Task.Delay(250); }
            catch (HttpRequestException) { return null; }
        }
    }

    /// <summary>The rules of the engine config the app wrote.</summary>
    public static JsonArray Rules()
    {
        // A parse failure is retried up to 20 times, 100 ms apart; the 21st propagates.
        for (var i = 0; ; i++)
            try { return JsonNode.Parse(File.ReadAllText(Utils.GetBinConfigPath("config.json")))!["routing"]!["rules"]!.AsArray(); }
            catch (System.Text.Json.JsonException) when (i < 20) { Thread.Sleep(100); } // caught mid-write
    }

    /// <summary>Back to no local rules, smart routing on, disconnected.</summary>
    public static async Task ResetAsync()
    {
        var st = VelrelorState.I;
        st.Limits.Clear();
        st.ViaVpn.Clear();
        st.Direct.Clear();
        st.SmartRouting = true;
        st.Routing = "iran";
        // Applying the emptied lists rewrites the engine rules before the disconnect.
        await SatraCore.I.ApplyLocalLimitsAsync();
        if (SatraCore.I.Phase != ConnPhase.Off) await SatraCore.I.DisconnectAsync();
    }
}

/// <summary>
/// In the EngineTests collection, so it never runs alongside other engine-driving tests.
/// </summary>
[Collection(nameof(EngineTests))]
public class RoutingTests
{
    [AvaloniaFact]
    public async Task RegionPresetAndExceptionsBecomeEngineRulesThatRouteEachSite()
    {
        var core = await Rig.ConnectAsync();
        var st = VelrelorState.I;
        try
        {
            // What the Exceptions sheet's Save does, then the region picked on the Settings page.
            st.ViaVpn = ["news.ru"];
            st.Direct = ["localhost"];
            // Rules come out in this order: via-VPN exceptions, direct exceptions, the region's
            // domain rule at index 2, its ip rule, and a final catch-all to proxy.
            await core.ApplyLocalLimitsAsync();
            Assert.Contains("shaparak.ir", Rig.Rules()[2]!.ToJsonString());
            // Selects the connection category, so the region segment the test clicks is on screen.
            SettingsPage.DevCat = "connection";
            SatraShell.I.Go("settings");
            TextBlock? cell = null;
            for (var i = 0; i < 100 && cell == null; i++, await Task.Delay(50))
                cell = SatraShell.I.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == L.S("routing_russia"));
            // The label's parent Border is the segment; a left-button pointer release on it picks
            // that region.
            var seg = (Border)cell!.Parent!;
            seg.RaiseEvent(new PointerReleasedEventArgs(seg, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), SatraShell.I.Window,
                default, 0, PointerPointProperties.None, KeyModifiers.None, MouseButton.Left));
            // Waits up to about 10 seconds for the rewritten config's region rule to change.
            for (var i = 0; i < 100 && !Rig.Rules()[2]!.ToJsonString().Contains("xn--p1ai"); i++)
                await Task.Delay(100);

            // Reduces each rule to its outbound tag plus whichever of domain, ip or port it holds,
            // as JSON text.
            var rules = Rig.Rules().Select(r => (r!["outboundTag"]!.ToString(), (r["domain"] ?? r["ip"] ?? r["port"])!.ToJsonString())).ToList();
            Assert.Equal(("proxy", """["domain:news.ru"]"""), rules[0]);
            Assert.Equal(("direct", """["domain:localhost"]"""), rules[1]);
            Assert.Contains("xn--p1ai", rules[2].Item2);
            Assert.Equal(("direct", """["geoip:ru","geoip:private"]"""), rules[3]);
            // The last rule sends every port to the proxy, so anything unmatched goes through the
            // VPN.
            Assert.Equal(("proxy", "\"0-65535\""), rules[^1]);

            // First match wins, so the always-VPN .ru site above beats the region's direct rule (only loopback
            // names are fetched: a wrong direct route would dial out). Always-direct and local addresses go direct.
            Assert.Equal("site", await Rig.GetAsync($"http://localhost:{Rig.SitePort}/"));
            Assert.Equal("site", await Rig.GetAsync($"http://127.0.0.1:{Rig.SitePort}/"));

            // Smart routing off: everything but the exceptions goes through the VPN.
            st.SmartRouting = false;
            await core.ApplyLocalLimitsAsync();
            Assert.Equal($"proxy:127.0.0.1", await Rig.GetAsync($"http://127.0.0.1:{Rig.SitePort}/"));
            Assert.Equal("site", await Rig.GetAsync($"http://localhost:{Rig.SitePort}/"));
        }
        finally
        {
            await Rig.ResetAsync();
        }
    }

    [AvaloniaFact]
    public async Task LocalRulesReplaceOnlyTheirOwnRulesAndSpellValuesForTheEngine()
    {
        // Only needs the rig's profile saved; nothing connects here.
        await Rig.ServerAsync();
        var cfg = AppManager.Instance.Config;
        var routing = (await ConfigHandler.GetDefaultRouting(cfg))!;
        var keep = new RulesItem { Id = "own", Remarks = "mine", OutboundTag = "direct", Domain = ["domain:kept.example"] };
        // The saved set holds a user rule and one with the velrelor: remark prefix. The checks
        // below expect SyncAsync to drop the prefixed one and keep the user's.
        routing.RuleSet = JsonUtils.Serialize(new List<RulesItem> { keep, new() { Remarks = "velrelor:old", OutboundTag = "block", Domain = ["old.example"] } }, false, false);
        await ConfigHandler.SaveRoutingItem(cfg, routing);
        var st = VelrelorState.I;
        (st.SmartRouting, st.Routing, st.ViaVpn, st.Direct) = (true, "mars", ["Full:X.example"], []);
        try
        {
            // Domain values are trimmed and lowercased and gain domain: unless already prefixed: "
            // Ads.Example " becomes "domain:ads.example", while "regexp:^t\." is kept as is.
            await LocalRules.SyncAsync([
                new LocalLimit { Type = "domain", Values = [" Ads.Example ", "regexp:^t\\."] },
                new LocalLimit { Type = "process", Values = ["/usr/bin/App"] },
                new LocalLimit { Type = "ip", Values = ["192.0.2.1"] },
            ]);
            var rules = JsonUtils.Deserialize<List<RulesItem>>((await ConfigHandler.GetDefaultRouting(cfg))!.RuleSet)!;
            Assert.Equal(["domain:ads.example", "regexp:^t\\."], rules[0].Domain!);
            Assert.Equal(["/usr/bin/App"], rules[1].Process!);
            // Via-VPN values keep their case and kind; an unknown region gets Iran's rules; the ip limit makes no rule.
            Assert.Equal(["Full:X.example"], rules[2].Domain!);
            Assert.Contains("domain:shaparak.ir", rules[3].Domain!);
            Assert.Equal(["geoip:ir", "geoip:private"], rules[4].Ip!);
            // After the five generated rules only the user's rule remains.
            Assert.Equal(["mine"], rules.Skip(5).Select(r => r.Remarks));
            // RuleNum is kept equal to the saved rule count.
            Assert.Equal(rules.Count, (await ConfigHandler.GetDefaultRouting(cfg))!.RuleNum);
            // An unknown region maps to Iran's preset, russia to Russia, and china to Default.
            Assert.Equal((EPresetType.Iran, EPresetType.Russia, EPresetType.Default), (LocalRules.Preset("mars"), LocalRules.Preset("russia"), LocalRules.Preset("china")));
            // DirectDns likewise gives an unknown region Iran's value.
            Assert.Equal(LocalRules.DirectDns("iran"), LocalRules.DirectDns("mars"));
        }
        finally
        {
            await Rig.ResetAsync();
        }
    }
}
