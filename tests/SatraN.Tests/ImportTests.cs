/*
 * Imports servers and subscriptions the way the app's paste, QR and subscription paths do, through
 * SatraCore.AddFromClipboardAsync, ServersPage.ImportQrFile and UpdateSubsAsync. Core builds one
 * SatraCore and a shown SatraShell window the first time, then reuses them. Every test marks what
 * it adds with a random tag, so Tagged can find its entries in the shared profile store. Links
 * yields one share link per protocol in the form GetShareUri produces, so copies can be compared
 * as exact strings. Subscription content comes from an HttpListener on a free loopback port, and
 * in the fallback test through a second engine process.
 */
using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using ServiceLib.Velrelor;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

/// <summary>
/// Joining the EngineTests collection keeps these tests from running alongside the engine tests,
/// which also start and stop the app's engine.
/// </summary>
[Collection(nameof(EngineTests))]
public class ImportTests
{
    /// <summary>SatraCore over a MainWindowViewModel and the shell in a shown window, as the start makes them.</summary>
    private static SatraCore Core()
    {
        // The shell is built once per process; a later call returns the existing SatraCore.I and
        // opens no second window.
        if (SatraShell.I == null)
        {
            // The new core is discarded here and read back through SatraCore.I below, so its
            // constructor is what makes it current.
            _ = new SatraCore(new MainWindowViewModel());
            var w = new Avalonia.Controls.Window { Width = 1100, Height = 760 };
            w.Content = new SatraShell(w);
            w.Show();
        }
        return SatraCore.I;
    }

    /// <summary>
    /// Matching is by substring, so remarks made with tag+"b" or "c"+tag also match Tagged(tag);
    /// each test queries the bare tag before adding those.
    /// </summary>
    private static async Task<List<ProfileItem>> Tagged(string tag)
        => (await AppManager.Instance.ProfileItems("")).Where(p => p.Remarks.Contains(tag)).ToList();

    // One link of each protocol; each is written the way GetShareUri writes it, so a copied link reads the same.
    private static string[] Links(string tag) =>
    [
        "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"v":"2","ps":"vm {{tag}}","add":"127.0.0.1","port":"1443","id":"11111111-2222-3333-4444-555555555555","aid":"0","scy":"auto","net":"ws","type":"none","host":"h.test","path":"/p","tls":"tls","sni":"s.test","alpn":"","fp":"chrome"}""")),
        $"vless://11111111-2222-3333-4444-555555555555@127.0.0.1:2443?encryption=none&flow=xtls-rprx-vision&type=tcp&security=reality&sni=r.test&fp=chrome&pbk=PK&sid=ab12#vl%20{tag}",
        $"trojan://p%40ss@127.0.0.1:3443?type=grpc&security=tls&sni=t.test&allowInsecure=1&serviceName=svc#tj%20{tag}",
        $"ss://MjAyMi1ibGFrZTMtYWVzLTEyOC1nY206YTJWNT0@127.0.0.1:8388#ss%20{tag}",
        $"socks://dXNlcjpwYXNz@127.0.0.1:1080#s5%20{tag}",
        $"http://u:p@127.0.0.1:8080#http%20{tag}",
        $"hysteria2://pw@127.0.0.1:4443?sni=e.test&insecure=1&obfs=salamander&obfs-password=ob&mport=20000-30000#hy2%20{tag}",
        $"tuic://11111111-2222-3333-4444-555555555555:pw@127.0.0.1:5443?sni=f.test&alpn=h3&congestion_control=bbr#tuic%20{tag}",
        $"wireguard://cHJpdmF0ZQ%3D%3D@127.0.0.1:51820?publickey=cHVi&address=10.0.0.2%2F32&reserved=1%2C2%2C3&mtu=1280#wg%20{tag}",
    ];

    [AvaloniaFact]
    public async Task PastedLinksBase64BlocksAndJsonAreAdded()
    {
        var core = Core();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Joining with CRLF checks that \r\n separates links as well as the \n used in the copy
        // test.
        Assert.True(await core.AddFromClipboardAsync(string.Join("\r\n", Links(tag))));
        var added = await Tagged(tag);
        Assert.Equal(9, added.Count);
        // The sorted sequences must match, so the nine links cover every EConfigType except Custom
        // exactly once; an enum value added without a link here fails this check.
        Assert.Equal(Enum.GetValues<EConfigType>().Where(t => t != EConfigType.Custom).Order(),
            added.Select(p => p.ConfigType).Order());

        // A base64 block of two newline-separated links; the tag+"b" remarks keep them apart from
        // the first nine.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"socks://127.0.0.1:1081#a%20{tag}b\nss://YWVzLTI1Ni1nY206c2VjcmV0QDEyNy4wLjAuMTo4Mzg4#b%20{tag}b\n"));
        Assert.True(await core.AddFromClipboardAsync(b64));
        var fromB64 = await Tagged(tag + "b");
        Assert.Equal(2, fromB64.Count);
        // The pattern checks that the ss link's base64 user info was read into method, password
        // and port.
        Assert.Contains(fromB64, p => p is { ConfigType: EConfigType.Shadowsocks, Security: "aes-256-gcm", Password: "secret", Port: 8388 });

        var json = $$"""{"remarks":"cfg {{tag}}","inbounds":[],"outbounds":[{"tag":"proxy","protocol":"freedom"}]}""";
        Assert.True(await core.AddFromClipboardAsync(json));
        var custom = Assert.Single(await Tagged("cfg " + tag));
        // JSON with inbounds and outbounds becomes a Custom Xray profile whose Address is the path
        // of a file holding the pasted text unchanged.
        Assert.Equal((EConfigType.Custom, ECoreType.Xray), (custom.ConfigType, custom.CoreType));
        Assert.Equal(json, await File.ReadAllTextAsync(custom.Address));

        // nothing readable in it: no change, reported as a failure
        Assert.False(await core.AddFromClipboardAsync("vless://no-port-here#x"));
        Assert.False(await core.AddFromClipboardAsync("just words"));
    }

    [AvaloniaFact]
    public async Task CopiedLinkImportsToTheSameServer()
    {
        var core = Core();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var links = Links(tag);
        Assert.True(await core.AddFromClipboardAsync(string.Join("\n", links)));
        foreach (var p in await Tagged(tag))
        {
            // The stored item, not the list entry, goes through GetShareUri, and the exact pasted
            // string must come back.
            var link = FmtHandler.GetShareUri(await AppManager.Instance.GetProfileItem(p.IndexId));
            Assert.Contains(link, links);
        }
        var copy = FmtHandler.GetShareUri((await Tagged("tj " + tag))[0])!;
        // Replacing the tag renames only the remark, e.g. "tj 1a2b3c4d" to "tj c1a2b3c4d", which
        // no longer contains "tj "+tag, so the two lookups below find different profiles.
        Assert.True(await core.AddFromClipboardAsync(copy.Replace(tag, "c" + tag)));
        var (a, b) = ((await Tagged("tj " + tag))[0], (await Tagged("c" + tag))[0]);
        Assert.Equal((a.Password, a.Network, a.Path, a.Sni, a.StreamSecurity, a.AllowInsecure),
            (b.Password, b.Network, b.Path, b.Sni, b.StreamSecurity, b.AllowInsecure));
        // Same settings with a new IndexId: a re-imported link is added as a second profile, not
        // merged into the first.
        Assert.NotEqual(a.IndexId, b.IndexId);
    }

    [AvaloniaFact]
    public async Task QrImageOfALinkImportsIt()
    {
        Core();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var png = Path.Combine(Path.GetTempPath(), $"qr-{tag}.png");
        // Links(tag)[1] is the VLESS reality link, so the decoded QR must yield its reality
        // security and public key.
        await File.WriteAllBytesAsync(png, QRCodeUtils.GenQRCode(Links(tag)[1])!);
        await ServersPage.ImportQrFile(png);
        File.Delete(png);
        var p = Assert.Single(await Tagged(tag));
        Assert.Equal((EConfigType.VLESS, "reality", "PK"), (p.ConfigType, p.StreamSecurity, p.PublicKey));
    }

    [AvaloniaFact]
    public async Task SubscriptionUrlIsAddedFetchedAndUpdated()
    {
        var core = Core();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Headers is static and the listener records each request's X-HWID, so the subscription
        // fetch must carry the value set here.
        VelrelorIdentity.Headers["X-HWID"] = "hw-" + tag;
        // body is read by the listener task and rewritten by the test; Volatile makes each read
        // see the latest write across threads.
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"socks://127.0.0.1:1091#one%20{tag}\nsocks://127.0.0.1:1092#two%20{tag}"));
        var seen = new List<(string? Ua, string? Hwid)>();
        using var http = new HttpListener();
        var port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serving = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Stop is called, which ends the loop so that awaiting
                // serving in finally completes.
                try { ctx = await http.GetContextAsync(); } catch { return; }
                lock (seen) seen.Add((ctx.Request.UserAgent, ctx.Request.Headers["X-HWID"]));
                var bytes = Encoding.UTF8.GetBytes(Volatile.Read(ref body));
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var url = $"http://127.0.0.1:{port}/sub/{tag}";
        // A pasted http URL is taken as a subscription: it is saved and fetched at once, which is
        // why its two servers are already listed on the next line.
        Assert.True(await core.AddFromClipboardAsync(url));
        var sub = (await AppManager.Instance.SubItems()).Single(s => s.Url == url);
        Assert.Equal(sub.Sort, (await AppManager.Instance.SubItems()).Max(s => s.Sort));
        var first = await AppManager.Instance.ProfileItems(sub.Id);
        Assert.Equal(["one " + tag, "two " + tag], first.Select(p => p.Remarks).Order());
        lock (seen) Assert.Contains(seen, s => s.Hwid == "hw-" + tag);

        // plain content now; "two" is still listed and keeps its id, "one" goes, "three" comes
        sub.UserAgent = "ua-" + tag;
        // AddSubItem saves the edited UserAgent, so the next fetch carries it and the listener
        // records it.
        await ServiceLib.Handler.ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
        Volatile.Write(ref body, $"socks://127.0.0.1:1092#two%20{tag}\r\nsocks://127.0.0.1:1093#three%20{tag}\r\n");
        await core.UpdateSubsAsync(sub.Id);
        var second = await AppManager.Instance.ProfileItems(sub.Id);
        Assert.Equal(["three " + tag, "two " + tag], second.Select(p => p.Remarks).Order());
        // "two" keeps its IndexId across the update, so a server that is still listed is matched,
        // not replaced.
        Assert.Equal(first.Single(p => p.Remarks.StartsWith("two")).IndexId, second.Single(p => p.Remarks.StartsWith("two")).IndexId);
        lock (seen) Assert.Contains(seen, s => s.Ua == "ua-" + tag);

        // While connected, an update that drops the active server moves the engine to the new active one.
        await core.UseAsync(core.Profiles.ProfileItems.Single(p => p.Remarks == "three " + tag));
        try
        {
            await core.SetModeAsync("socks");
            await core.ConnectAsync(pick: false);
            Assert.Equal(ConnPhase.On, core.Phase);
            Volatile.Write(ref body, $"socks://127.0.0.1:1092#two%20{tag}");
            await core.UpdateSubsAsync(sub.Id);
            // Config.IndexId names the active profile after the update, and it must have moved off
            // the dropped "three".
            var now = (await AppManager.Instance.GetProfileItem(AppManager.Instance.Config.IndexId))!;
            Assert.NotEqual("three " + tag, now.Remarks);
            // The first outbound of the running config must point at the new active server's
            // address and port, and the engine must still be running.
            Assert.Contains($"\"address\":\"{now.Address}\",\"port\":{now.Port}", ConnectionTests.Conf()!["outbounds"]![0]!.ToJsonString());
            Assert.True(CoreManager.Instance.CoreRunning);
        }
        finally
        {
            await core.DisconnectAsync();
            await ServiceLib.Handler.ConfigHandler.DeleteSubItem(AppManager.Instance.Config, sub.Id);
            http.Stop();
            await serving;
        }
    }

    [AvaloniaFact]
    public async Task FailedDownloadComesThroughASavedServer()
    {
        var core = Core();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // the saved server: a second engine with a SOCKS inbound and a direct outbound
        var serverPort = FreePort();
        var serverConfig = Path.Combine(Path.GetTempPath(), $"srv-{tag}.json");
        // The helper engine accepts SOCKS without auth and sends everything out through freedom,
        // so it can reach the loopback listener.
        await File.WriteAllTextAsync(serverConfig, $$$"""{"inbounds":[{"tag":"in","listen":"127.0.0.1","port":{{{serverPort}}},"protocol":"socks","settings":{"auth":"noauth"}}],"outbounds":[{"tag":"direct","protocol":"freedom"}]}""");
        using var srv = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "bin", "xray", "xray"), ["run", "-c", serverConfig]) { RedirectStandardOutput = true })!;
        using var http = new HttpListener();
        var port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var hits = 0;
        var serving = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                // the first (direct) download fails
                if (Interlocked.Increment(ref hits) == 1)
                    ctx.Response.StatusCode = 503;
                else
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"socks://127.0.0.1:1095#fetched%20{tag}"));
                ctx.Response.Close();
            }
        });
        var sub = new SubItem { Remarks = tag, Url = $"http://127.0.0.1:{port}/sub" };
        try
        {
            Assert.True(await core.AddFromClipboardAsync($"socks://127.0.0.1:{serverPort}#fb%20{tag}"));
            // The socks profile at the helper engine becomes the active server, which the fallback
            // download then goes through.
            await core.UseAsync(core.Profiles.ProfileItems.Single(p => p.Remarks == "fb " + tag));
            await ServiceLib.Handler.ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
            await core.UpdateSubsAsync(sub.Id);
            // A set LastVia shows that the second, successful fetch went through a saved server
            // rather than directly.
            Assert.NotNull(SubFallback.LastVia);
            Assert.Equal("fetched " + tag, Assert.Single(await AppManager.Instance.ProfileItems(sub.Id)).Remarks);
        }
        finally
        {
            srv.Kill();
            await ServiceLib.Handler.ConfigHandler.DeleteSubItem(AppManager.Instance.Config, sub.Id);
            http.Stop();
            await serving;
        }
    }

}
