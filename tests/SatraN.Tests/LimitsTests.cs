/*
 * Checks that usage limits become engine routing that refuses traffic, using the loopback Rig. A
 * domain or process limit marked exhausted blocks, but one with quota left does not. An
 * all-traffic limit that runs out ends the connection. Each test edits the shared
 * VelrelorState.I.Limits list and pushes it with ApplyLocalLimitsAsync. Each one also ends in
 * Rig.ResetAsync, so the next engine test starts disconnected with no local rules.
 */
using Avalonia.Headless.XUnit;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>
/// In the EngineTests collection, so xUnit never runs these alongside other tests that drive the
/// same engine.
/// </summary>
[Collection(nameof(EngineTests))]
public class LimitsTests
{
    [AvaloniaFact]
    public async Task BlockedSiteAndAppAreRefusedByTheEngineUntilUnblocked()
    {
        var core = await Rig.ConnectAsync();
        var limits = VelrelorState.I.Limits;
        try
        {
            // What the Usage page's Block does for a site, then for an app (this test process).
            limits.Add(new LocalLimit { Name = "ads", Type = "domain", Values = ["ads.example"], QuotaBytes = 0, Exhausted = true });
            await core.ApplyLocalLimitsAsync();
            // A domain value also covers its subdomains: cdn.ads.example is refused (GetAsync
            // gives null), while news.example still reaches the rig server.
            Assert.Null(await Rig.GetAsync("http://cdn.ads.example/"));
            Assert.Equal("proxy:news.example", await Rig.GetAsync("http://news.example/"));

            // A process limit on this test's own executable blocks every request this process
            // makes, whatever the site.
            limits.Add(new LocalLimit { Name = "me", Type = "process", Values = [Environment.ProcessPath!], QuotaBytes = 0, Exhausted = true });
            await core.ApplyLocalLimitsAsync();
            Assert.Null(await Rig.GetAsync("http://news.example/"));

            // A site limit with quota left is no block.
            limits.Clear();
            // 1 << 20 is 1 MiB of quota, not exhausted, so the engine config gets no rule with the
            // block outbound.
            limits.Add(new LocalLimit { Name = "ads", Type = "domain", Values = ["ads.example"], QuotaBytes = 1 << 20 });
            await core.ApplyLocalLimitsAsync();
            Assert.Equal("proxy:cdn.ads.example", await Rig.GetAsync("http://cdn.ads.example/"));
            Assert.DoesNotContain(Rig.Rules(), r => r!["outboundTag"]!.ToString() == "block");
        }
        finally
        {
            await Rig.ResetAsync();
        }
    }

    [AvaloniaFact]
    public async Task AnAllTrafficLimitUsedUpDisconnects()
    {
        var core = await Rig.ConnectAsync();
        var lim = new LocalLimit { Name = "all", Type = "all", QuotaBytes = 1 << 20 };
        VelrelorState.I.Limits.Add(lim);
        try
        {
            // /big is 2 << 20 bytes, twice the 1 MiB quota, so one fetch through the proxy uses
            // the limit up.
            Assert.Equal(2 << 20, (await Rig.GetAsync($"http://127.0.0.1:{Rig.SitePort}/big"))!.Length);
            // Gives the stats tick up to 150 × 100 ms, about 15 seconds, to notice and disconnect.
            for (var i = 0; i < 150 && core.Phase != ConnPhase.Off; i++) await Task.Delay(100);
            Assert.Equal(ConnPhase.Off, core.Phase);
            Assert.True(lim.Exhausted);
            Assert.True(lim.UsedBytes >= 1 << 20);
            // Connecting again in the same period is cut again on the next stats tick.
            await core.ConnectAsync(false);
            for (var end = DateTime.Now.AddSeconds(30); core.Phase != ConnPhase.Off && DateTime.Now < end;) await Task.Delay(100);
            Assert.Equal(ConnPhase.Off, core.Phase);
        }
        finally
        {
            await Rig.ResetAsync();
        }
    }
}
