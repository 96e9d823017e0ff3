using System.Diagnostics;
using System.Net;
using Avalonia;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using Avalonia.Headless.XUnit;
using ServiceLib.Enums;
using ServiceLib.Models.Dto;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

[CollectionDefinition(nameof(EngineTests), DisableParallelization = true)]
public class EngineCollection;

// A second stand-in engine plays the server (socks in, freedom out for loopback only, anything else blocked) and an
// HTTP listener the site, both on 127.0.0.1; the app's engine control runs its own engines from bin/ beside the tests.
[Collection(nameof(EngineTests))]
public class EngineTests : IAsyncLifetime
{
    readonly int _serverPort = FreePort();
    readonly HttpListener _site = new();
    readonly TaskCompletionSource _release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    string _siteUrl = "";
    Process? _server;

    public async ValueTask InitializeAsync()
    {
        var file = Path.Combine(Path.GetTempPath(), $"satra-test-server-{_serverPort}.json");
        await File.WriteAllTextAsync(file, $$$"""
            {"inbounds":[{"tag":"in","listen":"127.0.0.1","port":{{{_serverPort}}},"protocol":"socks","settings":{"auth":"noauth"}}],
             "outbounds":[{"tag":"block","protocol":"blackhole"},{"tag":"direct","protocol":"freedom"}],
             "routing":{"rules":[{"type":"field","ip":["127.0.0.0/8"],"outboundTag":"direct"}]}}
            """);
        _server = Process.Start(new ProcessStartInfo(Utils.GetBinPath("xray", "xray"), ["run", "-c", file])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var sitePort = FreePort();
        _siteUrl = $"http://127.0.0.1:{sitePort}/";
        _site.Prefixes.Add(_siteUrl);
        _site.Start();
        _ = Task.Run(async () =>
        {
            while (_site.IsListening)
            {
                var c = await _site.GetContextAsync();
                if (c.Request.Url!.AbsolutePath == "/stream")
                {
                    // 64 KB, then the connection stays open until the test lets go.
                    await c.Response.OutputStream.WriteAsync(new byte[65536]);
                    await c.Response.OutputStream.FlushAsync();
                    await _release.Task;
                }
                else
                    c.Response.StatusCode = 204;
                c.Response.Close();
            }
        });
        for (var i = 0; i < 100 && !await Listens(_serverPort); i++) await Task.Delay(100);
        AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = _siteUrl + "ping";
    }

    public ValueTask DisposeAsync()
    {
        _release.TrySetResult();
        _server?.Kill();
        _site.Close();
        return ValueTask.CompletedTask;
    }

    static async Task<ProfileItemModel> AddLink(string link)
    {
        var item = FmtHandler.ResolveConfig(link, out var msg) ?? throw new Exception(msg);
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, item));
        return (await AppManager.Instance.ProfileModels("")).Single(p => p.IndexId == item.IndexId);
    }

    [Fact]
    public async Task PingAllGivesTheLiveServerATimeAndTheUnreachableOneATimeout()
    {
        var live = await AddLink($"socks://127.0.0.1:{_serverPort}#live");
        var dead = await AddLink($"socks://127.0.0.1:{FreePort()}#dead");

        await PingEngine.I.PingAllAsync([live, dead]).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(PingStatus.Ok, PingEngine.I.Get(live.IndexId).Status);
        Assert.True(PingEngine.I.Ms(live.IndexId) > 0);
        Assert.Equal(PingStatus.Timeout, PingEngine.I.Get(dead.IndexId).Status);
        Assert.Equal(-1, PingEngine.I.Ms(dead.IndexId));
    }

    /// <summary>The main engine's process (Linux: found by its command line).</summary>
    static Process? MainEngine() => Process.GetProcessesByName("xray").FirstOrDefault(p =>
    {
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Utils.GetBinConfigPath("config.json")); }
        catch (IOException) { return false; }
    });

    /// <summary>Polls until cond holds (at most ~limit seconds).</summary>
    static async Task<bool> Eventually(Func<Task<bool>> cond, int limit = 20)
    {
        for (var i = 0; i < limit * 5; i++)
        {
            if (await cond()) return true;
            await Task.Delay(200);
        }
        return false;
    }

    // Linux: the engine finds a connection's process, and the test its engine, through /proc.
    [AvaloniaFact]
    public async Task ConnectInPortsOnlyModeCarriesTrafficCountedPerAppAndTheWatchdogRestartsADeadEngine()
    {
        var st = VelrelorState.I;
        (st.AutoStart, st.SmartConnect, st.Mode) = (false, false, "socks");
        AppManager.Instance.Config.Inbound[0].LocalPort = LocalPort();
        // Another test's core object may have connected (auto-start) and, made in another headless session, has no
        // running timers (no watchdog): its engine is stopped and this test starts its own core and shell as the app
        // does, so the pages later tests drive follow the current core.
        await CoreManager.Instance.CoreStop();
        ((App)Application.Current!).Boot(() => { }).Show();
        var core = SatraCore.I;
        var tag = Guid.NewGuid().ToString("N");
        await core.Main.AddServerViaClipboardAsync($"socks://127.0.0.1:{_serverPort}#{tag}");
        await core.Profiles.RefreshServers();
        await core.Profiles.SetDefaultServer(core.Profiles.ProfileItems.Single(p => p.Remarks == tag).IndexId);

        await core.ConnectAsync(false);
        Assert.Equal(ConnPhase.On, core.Phase);

        // A request through the local port reaches the site through the server; its connection stays open.
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        using var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}") });
        using var res = await http.GetAsync(_siteUrl + "stream", HttpCompletionOption.ResponseHeadersRead);
        await using var body = await res.Content.ReadAsStreamAsync();
        Assert.True(await body.ReadAtLeastAsync(new byte[65536], 65536) == 65536);

        // The live feed counts it for the session, and the usage poll credits it to this process.
        Assert.True(await Eventually(() => Task.FromResult(core.SessionDown >= 65536)));
        var me = File.ReadAllText("/proc/self/comm").Trim();
        Assert.True(await Eventually(async () =>
        {
            await UsageHistory.PollAsync();
            return UsageHistory.AppTotals(me, 1).Down >= 65536;
        }));
        _release.TrySetResult();

        // The engine dies: the watchdog starts it again and the session stays on.
        var old = MainEngine()!;
        old.Kill();
        Assert.True(await Eventually(() => Task.FromResult(MainEngine() is { } e && e.Id != old.Id && CoreManager.Instance.CoreRunning)));
        Assert.Equal(ConnPhase.On, core.Phase);
        Assert.True(await Eventually(async () =>
        {
            // A fresh client: the pooled connection went down with the old engine.
            using var again = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}") });
            try { return (await again.GetAsync(_siteUrl + "ping")).StatusCode == HttpStatusCode.NoContent; }
            catch (HttpRequestException) { return false; }
        }));

        await core.DisconnectAsync();
        Assert.Equal(ConnPhase.Off, core.Phase);
        Assert.False(CoreManager.Instance.CoreRunning);
    }
}
