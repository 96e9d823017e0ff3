using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

[CollectionDefinition(nameof(EngineTests), DisableParallelization = true)]
public class EngineCollection;

// A second stand-in engine plays the server (socks in, freedom out) and an HTTP listener the site, both on
// 127.0.0.1; the app's engine control runs its own engines from bin/ beside the tests.
[Collection(nameof(EngineTests))]
public class EngineTests : IAsyncLifetime
{
    readonly int _serverPort = FreePort();
    readonly HttpListener _site = new();
    string _siteUrl = "";
    Process? _server;

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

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
                c.Response.StatusCode = 204;
                c.Response.Close();
            }
        });
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, _serverPort);
                break;
            }
            catch (SocketException) { await Task.Delay(100); }
        }
        AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = _siteUrl + "ping";
    }

    public ValueTask DisposeAsync()
    {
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
}
