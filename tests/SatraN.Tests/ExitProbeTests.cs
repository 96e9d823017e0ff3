using Avalonia.Headless.XUnit;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>The exit services the probe names are asked only through the rig's loopback server, which answers
/// the plain-HTTP one itself and refuses the HTTPS ones.</summary>
[Collection(nameof(EngineTests))]
public class ExitProbeTests
{
    [AvaloniaFact]
    public async Task ProbeRecordsEachServersExitCountryAndTheTorListMarksItsIp()
    {
        var server = await Rig.ServerAsync();
        // Sweeps that earlier tests or the core's start scheduled may still run: a probe while one holds the gate
        // returns at once, so it waits for none to run and probes again until the country is recorded.
        var end = DateTime.Now.AddMinutes(3);
        while (ExitProbe.Running && DateTime.Now < end) await Task.Delay(100);
        lock (VelrelorState.I.Geo) VelrelorState.I.Geo.Remove(NetBadges.GeoKey(server));
        Assert.Contains(ExitProbe.Missing(), p => p.IndexId == server.IndexId);

        while (NetBadges.ExitCc(server) == null && DateTime.Now < end)
        {
            while (ExitProbe.Running && DateTime.Now < end) await Task.Delay(100);
            await ExitProbe.ProbeAsync([server]).WaitAsync(TimeSpan.FromSeconds(90));
        }

        Assert.Equal("DE", NetBadges.ExitCc(server));
        var geo = VelrelorState.I.Geo[NetBadges.GeoKey(server)];
        Assert.Equal(Rig.ExitIp, geo.Ip);
        Assert.DoesNotContain(ExitProbe.Missing(), p => p.IndexId == server.IndexId);

        Assert.Contains(Rig.ExitIp, (await TorExits.GetAsync(null, CancellationToken.None)).Set);
        Assert.True(TorExits.IsKnownExit(geo.Ip));
        Assert.False(TorExits.IsKnownExit("203.0.113.9"));
        Assert.False(TorExits.IsKnownExit(null));
    }

    [AvaloniaFact]
    public async Task LookupTakesOnlyAnAnswerWithIpAndTwoLetterCountry()
    {
        await Rig.ServerAsync();
        var json = Rig.ExitJson;
        try
        {
            Assert.Equal((Rig.ExitIp, "DE"), await ExitProbe.LookupAsync(Rig.ServerPort));
            Rig.ExitJson = """{"status":"success","countryCode":"DEU","query":"192.0.2.7"}""";
            Assert.Null(await ExitProbe.LookupAsync(Rig.ServerPort));
            Rig.ExitJson = """{"status":"fail","countryCode":"DE"}""";
            Assert.Null(await ExitProbe.LookupAsync(Rig.ServerPort));
        }
        finally
        {
            Rig.ExitJson = json;
        }
    }
}
