/*
 * Measures download speed end to end through real engine processes. InitializeAsync starts a
 * second engine that offers a no-auth SOCKS inbound on a free loopback port and starts an
 * HttpListener that serves the download. It then points the first entry of the shared
 * SpeedEngine.Urls list at that listener, and DisposeAsync puts the saved entry back and stops
 * both. Server adds a SOCKS profile for a port, and the tests use it for a reachable and an
 * unreachable server, either through the inline speed card or by calling SpeedEngine.RunAsync
 * directly.
 */
using System.Diagnostics;
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.TestApp;

namespace SatraN.Tests;

/// <summary>Speed tests through a temporary engine per server. A second stand-in engine plays the server (it reaches
/// only 127.0.0.1) and a loopback listener serves the download, put first in the engine's list of test files.</summary>
[Collection(nameof(EngineTests))]
public class SpeedTests : IAsyncLifetime
{
    /// <summary>
    /// Closing this in DisposeAsync turns IsListening false, which ends the accept loop started in
    /// InitializeAsync.
    /// </summary>
    readonly HttpListener _site = new();
    Process? _server;
    int _serverPort;
    /// <summary>
    /// The original first test URL, saved so that DisposeAsync also undoes the "/stall" rewrite one
    /// test makes.
    /// </summary>
    string? _firstUrl;

    public async ValueTask InitializeAsync()
    {
        _serverPort = FreePort();
        // The file name carries the port, so each instance writes its own config.
        var file = Path.Combine(Path.GetTempPath(), $"satra-speed-server-{_serverPort}.json");
        await File.WriteAllTextAsync(file, $$$"""
            {"inbounds":[{"tag":"in","listen":"127.0.0.1","port":{{{_serverPort}}},"protocol":"socks","settings":{"auth":"noauth"}}],
             "outbounds":[{"tag":"block","protocol":"blackhole"},{"tag":"direct","protocol":"freedom"}],
             "routing":{"rules":[{"type":"field","ip":["127.0.0.0/8"],"outboundTag":"direct"}]}}
            """);
        _server = Process.Start(new ProcessStartInfo(Utils.GetBinPath("xray", "xray"), ["run", "-c", file]) { RedirectStandardOutput = true })!;
        // HttpListener prefixes must end in "/", so the request path is appended after it below.
        var site = $"http://127.0.0.1:{FreePort()}/";
        _site.Prefixes.Add(site);
        _site.Start();
        _ = Task.Run(async () =>
        {
            while (_site.IsListening)
            {
                var c = await _site.GetContextAsync();
                // Each request gets its own task, so a stalled response does not hold up the next
                // accept.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // "/stall" sends a trickle and then nothing; anything else 4 MB.
                        var stall = c.Request.Url!.AbsolutePath == "/stall";
                        // The declared length is always 4 MiB (4 << 20 = 4,194,304 bytes), so a
                        // stalled client keeps waiting for the rest.
                        c.Response.ContentLength64 = 4 << 20;
                        // A normal request sends 64 chunks of 65,536 bytes; "/stall" sends 1,000
                        // bytes and then sleeps 5 s before each further chunk.
                        var chunk = new byte[stall ? 1000 : 64 << 10];
                        for (var sent = 0; sent < 4 << 20; sent += chunk.Length)
                        {
                            await c.Response.OutputStream.WriteAsync(chunk);
                            if (stall) await Task.Delay(5000);
                        }
                        // If a write throws, for instance because the client went away, the catch
                        // aborts the response instead.
                        c.Response.Close();
                    }
                    catch { c.Response.Abort(); }
                });
            }
        });
        // Waits up to 100 × 100 ms = 10 s for the server engine to accept on its port.
        for (var i = 0; i < 100 && !await Listens(_serverPort); i++) await Task.Delay(100);
        _firstUrl = SpeedEngine.Urls[0];
        // Any path other than "/stall" gets the full body, so "file" is only a name.
        SpeedEngine.Urls[0] = site + "file";
    }

    public ValueTask DisposeAsync()
    {
        SpeedEngine.Urls[0] = _firstUrl!;
        _server?.Kill();
        _site.Close();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// AddServer returns 0 on success; the new entry's view model is then found by p.IndexId.
    /// </summary>
    static async Task<ProfileItemModel> Server(string name, int port)
    {
        var p = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = name, Address = "127.0.0.1", Port = port };
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, p));
        return (await AppManager.Instance.ProfileModels("")).Single(m => m.IndexId == p.IndexId);
    }

    [AvaloniaFact]
    public async Task SpeedTestOfTwoServersRanksTheLiveOneAndMarksTheDeadOneFailed()
    {
        ServersPageTests.Shell();
        // Six hex characters of a GUID keep this run's names distinct, so the text searches below
        // match only these servers.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var live = await Server("live-" + tag, _serverPort);
        // Nothing listens on this fresh port, so this server fails.
        var dead = await Server("dead-" + tag, FreePort());
        var host = new ContentControl();

        // The dead server is passed first, so the ranking has to reorder the list.
        ServersPage.SpeedInline(host, [dead, live]);
        var card = (Control)host.Content!;
        var retry = card.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == L.S("try_again")));
        // The retry button appears when the run ends; this loop pumps UI jobs for up to 600 × 100
        // ms = 60 s waiting for it.
        for (var i = 0; i < 600 && !retry.IsVisible; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(100); }
        Assert.True(retry.IsVisible);

        // Results are listed fastest first: the live one with its rate, the dead one as failed.
        var texts = card.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
        // This relies on each server's name TextBlock being followed directly by its result text.
        var first = texts.FindIndex(t => t.Contains("live-" + tag));
        var second = texts.FindIndex(t => t.Contains("dead-" + tag));
        Assert.True(first >= 0 && first < second);
        Assert.Contains("Mbps", texts[first + 1]);
        Assert.Equal(L.S("failed"), texts[second + 1]);
        Assert.True(card.GetLogicalDescendants().OfType<SpeedLive>().Single().Peak > 0);
        Assert.True(ProfileExManager.Instance.Get(live.IndexId).Speed > 0);
        Assert.False(ProfileExManager.Instance.Get(dead.IndexId).Speed > 0);
    }

    [AvaloniaFact]
    public async Task AStalledDownloadIsAFailureAndStoresNoSpeed()
    {
        ServersPageTests.Shell();
        var live = await Server("stall-" + Guid.NewGuid().ToString("N")[..6], _serverPort);
        // DisposeAsync restores the saved URL, so this rewrite does not leak into other tests.
        SpeedEngine.Urls[0] = SpeedEngine.Urls[0].Replace("/file", "/stall");
        // The 2 s limit, with an ignored progress callback, makes the slow trickle count as a
        // failure.
        var r = await SpeedEngine.RunAsync(live, (_, _) => { }, CancellationToken.None, TimeSpan.FromSeconds(2));
        // A failure is reported through "server" with -1 Mbps.
        Assert.Equal(("server", -1d), (r.Via, r.Mbps));
        Assert.Contains("almost no data", r.Error);
        Assert.False(ProfileExManager.Instance.Get(live.IndexId).Speed > 0);
    }
}
