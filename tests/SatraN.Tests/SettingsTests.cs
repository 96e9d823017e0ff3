/*
 * Drives the settings page through its switches, its text box and its segmented cells, and checks
 * the effect in app state, the stored config, routing rules, the autostart entry, the LAN-share QR
 * code and a live proxy. OpenCategory sets SettingsPage.DevCat before navigating, and Flip first
 * asserts the switch is in the opposite state so every flip is a real change. Each test records
 * the values it changes and puts them back in finally. The last test runs a second engine process
 * as the server and a TCP listener as the site, then fetches through the shared LAN port with
 * right, wrong and no credentials.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Velrelor;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

/// The settings page's general, connection and sharing groups, used through their own switches and fields.
public class SettingsTests
{
    internal static SatraShell Shell()
    {
        // Only when no shell exists yet, the app is booted with an empty callback and the window
        // it returns is shown.
        if (SatraShell.I is null) ((App)Application.Current!).Boot(() => { }).Show();
        return SatraShell.I!;
    }

    internal static async Task Until(Func<Task<bool>> ok)
    {
        // Polls up to 200 times, 50 ms apart (about 10 seconds), then asserts once more.
        for (var i = 0; i < 200 && !await ok(); i++) await Task.Delay(50);
        Assert.True(await ok());
    }

    /// Opens a settings category as the nav does and returns the page's view.
    internal static Control OpenCategory(string cat)
    {
        // DevCat is set before navigating, so the page opens on that category.
        SettingsPage.DevCat = cat;
        Shell().Go("settings");
        Dispatcher.UIThread.RunJobs();
        return Shell().Page("settings")!.View;
    }

    /// The one switch in the row titled title.
    static ToggleSwitch SwitchOf(Control view, string title)
    {
        // Walks up the logical tree from the title to the nearest ancestor holding any
        // ToggleSwitch; Assert.Single then fails if that ancestor holds more than one, so the
        // result is the row's own switch.
        ILogical? p = view.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == title);
        for (; p != null; p = p.LogicalParent)
        {
            var s = p.GetLogicalDescendants().OfType<ToggleSwitch>().ToList();
            if (s.Count > 0) return Assert.Single(s);
        }
        // No ancestor of the title holds a switch.
        throw new InvalidOperationException(title);
    }

    static void Flip(string cat, string key, bool on)
    {
        var s = SwitchOf(OpenCategory(cat), L.S(key));
        // Setting the value the switch already has would change nothing, so it must start in the
        // other state.
        Assert.NotEqual(on, s.IsChecked);
        s.IsChecked = on;
        // Runs posted handlers so the switch's effect is in place when Flip returns.
        Dispatcher.UIThread.RunJobs();
    }

    /// A tap (pointer release) on the segmented control's cell showing text.
    static void Tap(Control view, string text)
    {
        // The cell is the parent of the TextBlock showing the text; the release is raised on it as
        // a left click.
        var cell = (Control)view.GetLogicalDescendants().OfType<TextBlock>().First(x => x.Text == text).Parent!;
        var props = new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased);
        cell.RaiseEvent(new PointerReleasedEventArgs(cell, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            Shell().Window, default, 0, props, KeyModifiers.None, MouseButton.Left));
        Dispatcher.UIThread.RunJobs();
    }

    static async Task<List<RulesItem>> Rules()
    {
        var r = await ConfigHandler.GetDefaultRouting(AppManager.Instance.Config);
        // RuleSet holds JSON text; a null result from deserializing becomes an empty list.
        return JsonUtils.Deserialize<List<RulesItem>>(r!.RuleSet) ?? [];
    }

    [AvaloniaFact]
    public async Task GeneralRowsSetDeviceNameUpdatesAutoStartAndStartWithTheComputer()
    {
        var st = VelrelorState.I;
        var cfg = AppManager.Instance.Config;
        // Kept so finally can restore the name and both switches.
        var (name, autoUpdate, autoStart) = (st.DeviceName, st.AutoUpdate, st.AutoStart);
        try
        {
            var box = OpenCategory("general").GetLogicalDescendants().OfType<TextBox>().Single();
            // The text is set with the box focused and then focus moves to a switch, so the box's
            // lost-focus handling is what applies the name.
            void Type(string text)
            {
                box.Focus();
                box.Text = text;
                SwitchOf(OpenCategory("general"), L.S("auto_update")).Focus();
                Dispatcher.UIThread.RunJobs();
            }
            // "  Lab box " is stored trimmed as "Lab box" and also goes out as the X-Device-Model
            // header.
            Type("  Lab box ");
            Assert.Equal("Lab box", st.DeviceName);
            Assert.Equal("Lab box", VelrelorIdentity.Headers["X-Device-Model"]);
            Type("   "); // a blank name is ignored
            Assert.Equal("Lab box", st.DeviceName);

            Flip("general", "auto_update", !autoUpdate);
            Assert.Equal(!autoUpdate, VelrelorState.I.AutoUpdate);
            Flip("general", "auto_start", !autoStart);
            Assert.Equal(!autoStart, VelrelorState.I.AutoStart);

            // Start with the computer: an autostart entry under XDG_CONFIG_HOME that starts this program.
            var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "SatraN.desktop");
            // If start-with-the-computer is already on it is turned off first, since Flip requires
            // a change.
            if (cfg.GuiItem.AutoRun) Flip("general", "autostart", false);
            Flip("general", "autostart", true);
            await Until(() => Task.FromResult(File.Exists(entry)));
            // The entry's Exec line holds the current process path in quotes.
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", File.ReadAllText(entry));
            Assert.True(cfg.GuiItem.AutoRun);
            Flip("general", "autostart", false);
            await Until(() => Task.FromResult(!File.Exists(entry)));
            Assert.False(cfg.GuiItem.AutoRun);
        }
        finally
        {
            (st.DeviceName, st.AutoUpdate, st.AutoStart) = (name, autoUpdate, autoStart);
            // The restored name and switches are applied and saved, so the identity headers and
            // the stored state agree with them again.
            Identity.Apply();
            VelrelorState.Save();
        }
    }

    [AvaloniaFact]
    public async Task ConnectionRowsPickTheRegionAndSwitchSmartRoutingKillSwitchAndSmartConnect()
    {
        var st = VelrelorState.I;
        var cfg = AppManager.Instance.Config;
        var routing = await ConfigHandler.GetDefaultRouting(cfg);
        // The rule-set JSON, the direct DNS and four state values are captured for finally.
        var (ruleSet, dns, region, smart, kill, smartConnect) =
            (routing!.RuleSet, cfg.SimpleDNSItem?.DirectDNS, st.Routing, st.SmartRouting, st.KillSwitch, st.SmartConnect);
        try
        {
            // Starting from smart routing on with region iran, so tapping Russia is a change.
            st.SmartRouting = true;
            st.Routing = "iran";
            Tap(OpenCategory("connection"), L.S("routing_russia"));
            Assert.Equal("russia", st.Routing);
            // Picking a region sets the direct resolvers to LocalRules.DirectDns for that region.
            Assert.Equal(LocalRules.DirectDns("russia"), cfg.SimpleDNSItem!.DirectDNS);
            // With smart routing on, the region's sites and addresses go direct and the rest through the proxy.
            await Until(async () => (await Rules()).Any(r => r.Remarks == "preset:russia" && r.Ip?.Contains("geoip:ru") == true));

            Flip("connection", "smart_routing", false);
            // With smart routing off, a velrelor:all rule sends everything to the proxy and no
            // velrelor:region rules remain.
            await Until(async () => (await Rules()).Any(r => r.Remarks == "velrelor:all" && r.OutboundTag == "proxy"));
            Assert.DoesNotContain(await Rules(), r => r.Remarks?.StartsWith("velrelor:region") == true);

            // Off, a new region only changes the direct resolvers: no preset for it is applied.
            Tap(OpenCategory("connection"), L.S("routing_china"));
            Assert.Equal(LocalRules.DirectDns("china"), cfg.SimpleDNSItem.DirectDNS);
            // A fixed pause instead of polling, because the expectation is that the preset never
            // appears.
            await Task.Delay(300);
            Assert.DoesNotContain(await Rules(), r => r.Remarks == "preset:china");

            Flip("connection", "smart_routing", true);
            // On again, the rules follow the region now chosen (china), through a
            // velrelor:region-d domain rule holding geosite:cn.
            await Until(async () => (await Rules()).Any(r => r.Remarks == "velrelor:region-d" && r.Domain!.Contains("geosite:cn")));

            Flip("connection", "kill_switch", !kill);
            Assert.Equal(!kill, st.KillSwitch);
            Flip("connection", "smart", !smartConnect);
            Assert.Equal(!smartConnect, st.SmartConnect);
        }
        finally
        {
            (st.Routing, st.SmartRouting, st.KillSwitch, st.SmartConnect) = (region, smart, kill, smartConnect);
            VelrelorState.Save();
            if (cfg.SimpleDNSItem != null) cfg.SimpleDNSItem.DirectDNS = dns;
            await ConfigHandler.SaveConfig(cfg);
            var now = await ConfigHandler.GetDefaultRouting(cfg);
            now!.RuleSet = ruleSet;
            // The saved JSON is written into the current default routing item, restoring the rules
            // as they were.
            await ConfigHandler.SaveRoutingItem(cfg, now);
        }
    }

    [AvaloniaFact]
    public async Task LanShareOpensAThirdListenerWithCredentialsAndShowsItsSocks5LinkAsQr()
    {
        var ib = AppManager.Instance.Config.Inbound[0];
        var shell = Shell();
        // Sharing is turned off first when fully on, so turning it on below is a change.
        if (ib.AllowLANConn && ib.NewPort4LAN) Flip("sharing", "lan_share", false);
        await Until(() => Task.FromResult(!ib.AllowLANConn));
        (ib.User, ib.Pass) = (null, null);
        try
        {
            // Images already shown; the new QR is the 180-wide Image not in this set.
            var old = shell.GetLogicalDescendants().OfType<Image>().ToHashSet();
            Flip("sharing", "lan_share", true);
            Image? qr = null;
            await Until(() => Task.FromResult((qr = shell.GetLogicalDescendants().OfType<Image>().FirstOrDefault(i => i.Width == 180 && !old.Contains(i))) != null));
            Assert.True(ib.AllowLANConn && ib.NewPort4LAN);
            // The user is "satra" and the password is generated, so only its presence is checked.
            Assert.Equal("satra", ib.User);
            Assert.False(string.IsNullOrEmpty(ib.Pass));

            var png = Path.Combine(Directory.CreateTempSubdirectory("satra-lan").FullName, "qr.png");
            ((Bitmap)qr!.Source!).Save(png);
            var port = AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks3);
            Assert.Equal($"socks5://satra:{ib.Pass}@{SettingsPage.LanIp()}:{port}", QRCodeUtils.ParseBarcode(png));
            // The sharing group also shows an address ending in that port.
            Assert.Contains(OpenCategory("sharing").GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.EndsWith($":{port}") == true);

            // Turning sharing off and on again keeps the stored credentials.
            var pass = ib.Pass;
            Flip("sharing", "lan_share", false);
            await Until(() => Task.FromResult(!ib.AllowLANConn));
            Flip("sharing", "lan_share", true);
            await Until(() => Task.FromResult(ib.AllowLANConn));
            // Turning sharing off and on again keeps the password generated the first time.
            Assert.Equal(pass, ib.Pass);
        }
        finally
        {
            OpenCategory("sharing");
            // Sharing is left off for later tests.
            if (ib.AllowLANConn) Flip("sharing", "lan_share", false);
            await Until(() => Task.FromResult(!ib.AllowLANConn));
        }
    }

    [AvaloniaFact]
    public async Task WhileConnectedTheSharedPortLetsInOnlyTheSharedCredentials()
    {
        // A site and a server on this machine (a second stand-in engine: SOCKS in, straight out).
        var site = new TcpListener(IPAddress.Loopback, 0);
        site.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await site.AcceptTcpClientAsync();
                await c.GetStream().ReadAsync(new byte[4096]);
                await c.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\nlan!"u8.ToArray());
            }
        });
        var serverPort = FreePort();
        var file = Path.Combine(Directory.CreateTempSubdirectory("satra-lan").FullName, "server.json");
        // The server engine's config: a SOCKS inbound on serverPort with no auth and a direct
        // outbound.
        File.WriteAllText(file, $$$"""
            {"inbounds":[{"tag":"s","listen":"127.0.0.1","port":{{{serverPort}}},"protocol":"socks","settings":{"auth":"noauth"}}],
             "outbounds":[{"tag":"direct","protocol":"freedom"}]}
            """);
        // Started as a separate process and killed in finally.
        using var server = Process.Start(new ProcessStartInfo(Utils.GetBinPath("xray", "xray"), ["run", "-c", file]) { RedirectStandardOutput = true })!;
        var cfg = AppManager.Instance.Config;
        var ib = cfg.Inbound[0];
        // Captured for finally: inbound port, default server, and the two state switches.
        var (port, index, autoStart, smart) = (ib.LocalPort, cfg.IndexId, VelrelorState.I.AutoStart, VelrelorState.I.SmartConnect);
        var shared = new ProfileItem { ConfigType = ServiceLib.Enums.EConfigType.SOCKS, Remarks = "lan-share-server", Address = "127.0.0.1", Port = serverPort };
        try
        {
            Shell();
            ib.LocalPort = LocalPort();
            // Both are off so the connect below is the test's own, made with the shared server as
            // default.
            VelrelorState.I.AutoStart = VelrelorState.I.SmartConnect = false;
            await SatraCore.I.SetModeAsync("socks");
            Assert.Equal(0, await ConfigHandler.AddServer(cfg, shared));
            Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(cfg, shared.IndexId));
            await SatraCore.I.Profiles.RefreshServers();
            // The server engine takes its port in its own time, on a busy machine later than the app's engine.
            await Until(() => Listens(serverPort));
            if (!ib.AllowLANConn) Flip("sharing", "lan_share", true);
            await Until(() => Task.FromResult(ib.AllowLANConn));
            // The connect must end On for the shared port to exist.
            await SatraCore.I.ConnectAsync(false);
            Assert.Equal(ConnPhase.On, SatraCore.I.Phase);
            // The shared listener is the port of the socks3 inbound.
            var lan = AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks3);
            await Until(() => Listens(lan));

            async Task<string?> Get(string? user, string? pass)
            {
                // Credentials are attached only when a user is given, so the third call below
                // sends none.
                var proxy = new WebProxy($"socks5://127.0.0.1:{lan}")
                    { Credentials = user == null ? null : new NetworkCredential(user, pass) };
                using var http = new HttpClient(new HttpClientHandler { Proxy = proxy }) { Timeout = TimeSpan.FromSeconds(20) };
                // A failed request returns null, so a refused login shows as null rather than an
                // exception.
                try { return await http.GetStringAsync($"http://127.0.0.1:{((IPEndPoint)site.LocalEndpoint).Port}/"); }
                catch (HttpRequestException) { return null; }
            }
            // The stored credentials reach the site; a wrong password or none at all get nothing.
            Assert.Equal("lan!", await Get(ib.User, ib.Pass));
            Assert.Null(await Get(ib.User, "wrong"));
            Assert.Null(await Get(null, null));
        }
        finally
        {
            // Disconnects first, then turns sharing off, restores the captured values, removes the
            // server, saves, and stops the engine process and the listener.
            await SatraCore.I.DisconnectAsync();
            OpenCategory("sharing");
            if (ib.AllowLANConn) Flip("sharing", "lan_share", false);
            await Until(() => Task.FromResult(!ib.AllowLANConn));
            (ib.LocalPort, cfg.IndexId, VelrelorState.I.AutoStart, VelrelorState.I.SmartConnect) = (port, index, autoStart, smart);
            await ConfigHandler.RemoveServers(cfg, [shared]);
            await ConfigHandler.SaveConfig(cfg);
            server.Kill();
            site.Stop();
        }
    }
}
