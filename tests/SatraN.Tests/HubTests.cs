/*
 * Drives SubInfo, HubSync and HubClient against a separate Hub process, launched per test from the
 * dll path stored in the test assembly's HubDll metadata. Hub.StartAsync picks a free loopback
 * port, starts the process with dotnet and polls until it answers HTTP; disposing it kills the
 * whole process tree. NewSub records each subscription id in _subs, and DisposeAsync deletes those
 * ids from the database and from VelrelorState's Subs and Hub maps. RegisteredAsync fetches a sub,
 * registers it through HubSync and returns the HubClient kept for it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

// The subscription headers and the Hub calls, through SubInfo, HubSync and HubClient against the Hub stand-in
// (stubs/hub) started here as a process on a free loopback port; each test has its own instance.
public class HubTests : IAsyncDisposable
{
    readonly List<string> _subs = [];

    // Takes this test's subscriptions out of the database and the app state again.
    public async ValueTask DisposeAsync()
    {
        foreach (var id in _subs)
        {
            await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, id);
            VelrelorState.I.Subs.Remove(id);
            VelrelorState.I.Hub.Remove(id);
        }
    }

    sealed class Hub : IAsyncDisposable
    {
        readonly Process _p;
        public string Base { get; }
        Hub(Process p, string b) { _p = p; Base = b; }

        public static async Task<Hub> StartAsync(params string[] args)
        {
            var dll = typeof(HubTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HubDll").Value!;
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // child process can bind that port instead.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var b = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
            l.Stop();
            // DOTNET_HOST_PATH names the dotnet host running the tests when it is set; otherwise
            // dotnet is looked up on PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { dll, "--urls", b }.Concat(args)) psi.ArgumentList.Add(a);
            var p = Process.Start(psi)!;
            // Both redirected streams are read asynchronously and discarded, so the child's output
            // never fills a pipe and stalls it.
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            using var http = new HttpClient();
            // Up to 120 tries 500 ms apart, about a minute. Any HTTP response, even an error
            // status, counts as started, since only HttpRequestException leads to a retry. An
            // exited process ends the loop early.
            for (var i = 0; i < 120 && !p.HasExited; i++)
            {
                try { await http.GetAsync(b + "/"); return new Hub(p, b); }
                catch (HttpRequestException) { await Task.Delay(500); }
            }
            p.Kill(true);
            throw new InvalidOperationException("the Hub stand-in did not start");
        }

        public async ValueTask DisposeAsync()
        {
            _p.Kill(true);
            await _p.WaitForExitAsync();
            _p.Dispose();
        }
    }

    SubItem NewSub(Hub hub)
    {
        // An 8-character slice of a GUID keeps ids distinct across tests; the URL points at the
        // Hub's demo subscription.
        var s = new SubItem { Id = "hub" + Guid.NewGuid().ToString("N")[..8], Remarks = "hub", Url = hub.Base + "/sub/demo" };
        _subs.Add(s.Id);
        return s;
    }

    // A panel sub registered through HubSync, as "connect this computer" does.
    async Task<(SubItem sub, HubClient c)> RegisteredAsync(Hub hub)
    {
        var sub = NewSub(hub);
        await SubInfo.RefreshAsync(sub);
        await HubSync.EnsureRegisteredAsync(sub);
        return (sub, HubSync.ClientFor(sub.Id)!);
    }

    [Fact]
    public async Task SubscriptionUpdateReadsQuotaExpiryTitleAndLinks()
    {
        // The expiry is sent in milliseconds, as some panels do; the title needs UTF-8 (sent as base64:).
        await using var hub = await Hub.StartAsync("--upload", "100", "--download", "200", "--total", "1000",
            "--expire", "1900000000000", "--title", "Панель", "--announce", "Maintenance");
        var m = await SubInfo.RefreshAsync(NewSub(hub));
        Assert.NotNull(m);
        // The expiry is sent as 1900000000000 ms and comes back as 1900000000, divided by 1000, so
        // Expire holds seconds.
        Assert.Equal((100L, 200L, 1000L, 1900000000L), (m.Up, m.Down, m.Total, m.Expire));
        Assert.Equal(("Панель", "Maintenance"), (m.Title, m.Announce));
        Assert.Equal((hub.Base, hub.Base + "/renew", hub.Base + "/support"), (m.HubBase, m.RenewUrl, m.SupportUrl));
        Assert.Null(m.Error);
    }

    [Fact]
    public async Task ConnectThisComputerSwitchesToTheDeviceUrl()
    {
        await using var hub = await Hub.StartAsync();
        var (sub, c) = await RegisteredAsync(hub);
        var reg = VelrelorState.I.Hub[sub.Id];
        Assert.Equal(hub.Base + "/sub/demo", reg.OriginalUrl);
        Assert.Equal(reg.DeviceSubUrl, sub.Url);
        Assert.StartsWith(hub.Base + "/sub/", sub.Url);
        // After registration sub.Url is the device-specific URL, and the original URL is kept in
        // the registration record.
        Assert.NotEqual(reg.OriginalUrl, sub.Url);
        Assert.Equal(reg.DeviceId, (await c.Me())?["deviceId"]?.ToString());
        // The device URL serves the subscription with the same quota.
        Assert.Equal(50L << 30, (await SubInfo.RefreshAsync(sub))?.Total);
    }

    [Fact]
    public async Task DeviceAndLimitAreListedAndRemoved()
    {
        await using var hub = await Hub.StartAsync();
        var (sub, c) = await RegisteredAsync(hub);
        var self = VelrelorState.I.Hub[sub.Id].DeviceId;
        // A second computer on the same subscription.
        var st = VelrelorState.I;
        // The Hwid is swapped so the second Register is seen as another machine, and restored in
        // finally so later calls keep this machine's identity.
        var hwid = st.Hwid;
        HubReg other;
        try
        {
            st.Hwid = Guid.NewGuid().ToString();
            other = await new HubClient(hub.Base).Register("demo", hub.Base + "/sub/demo");
        }
        finally { st.Hwid = hwid; }
        Assert.Equal(new[] { self, other.DeviceId }.Order(), (await c.Devices()).Select(d => d?["id"]?.ToString()).Order());
        // Each registration sends the OS version, not the computer's name.
        Assert.All(await c.Devices(), d => Assert.Equal(Environment.OSVersion.Version.ToString(), d?["osVersion"]?.ToString()));

        // 500L << 20 is 524,288,000 bytes: a 500 MiB daily quota scoped to the other device.
        await c.PutLimit(new Dictionary<string, object?>
        {
            ["id"] = "l1", ["v"] = 1, ["name"] = "example.com", ["scope"] = "device", ["deviceId"] = other.DeviceId,
            ["match"] = new { type = "domain", values = new[] { "example.com" } },
            ["quotaBytes"] = 500L << 20, ["period"] = "daily", ["enabled"] = true,
        });
        var row = Assert.Single(await c.Limits())!;
        Assert.Equal(("l1", other.DeviceId, "example.com"), (row["id"]?.ToString(), row["deviceId"]?.ToString(), row["match"]?["values"]?[0]?.ToString()));
        await c.Topup("l1", 500L << 20);
        await c.DeleteLimit("l1");
        Assert.Empty(await c.Limits());

        await c.DeleteDevice(other.DeviceId);
        Assert.Equal(self, Assert.Single(await c.Devices())?["id"]?.ToString());
    }

    [Fact]
    public async Task OwnerActionsNeedTheRightPin()
    {
        await using var hub = await Hub.StartAsync();
        var (_, c) = await RegisteredAsync(hub);
        // null! passes no current PIN, which sets 1234 as the first PIN on this freshly started
        // Hub.
        await c.SetPin(null!, "1234");
        // SubsPage asks for the PIN when the code names it.
        Assert.Equal("pin_required", (await Assert.ThrowsAsync<HubException>(() => c.DeleteLimit("l1"))).Code);
        c.Pin = "0000";
        var e = await Assert.ThrowsAsync<HubException>(() => c.DeleteLimit("l1"));
        Assert.Equal(("wrong_pin", "Wrong owner PIN"), (e.Code, e.Message));
        // With the right PIN the call gets past the PIN check and fails only because limit l1 does
        // not exist.
        c.Pin = "1234";
        Assert.Equal("unknown_limit", (await Assert.ThrowsAsync<HubException>(() => c.DeleteLimit("l1"))).Code);
    }
}
