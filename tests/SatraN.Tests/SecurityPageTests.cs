using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.LogsPageTests;

namespace SatraN.Tests;

/// <summary>The audit's network checks reach outside addresses, so only its stop is run here: stopped
/// while the temporary engine for the server starts, before any check dials out.</summary>
[Collection(nameof(EngineTests))]
public class SecurityPageTests
{
    /// Temporary engine configs naming the server's port (other tests' engines may come and go meanwhile).
    static bool AnyTestConfigFor(int port) => Directory.GetFiles(Utils.GetBinConfigPath(""), "configTest*.json").Any(f =>
    {
        try { return string.Concat(File.ReadAllText(f).Where(c => !char.IsWhiteSpace(c))).Contains($"\"port\":{port}}}"); } catch (IOException) { return false; }
    });

    [AvaloniaFact]
    public async Task StoppingARunEndsItWithoutAScoreAndLeavesNoTemporaryEngine()
    {
        var shell = Shell();
        // Off, and kept off: a running connection would be audited as it is, and the checks would go out at once.
        var autoStart = VelrelorState.I.AutoStart;
        VelrelorState.I.AutoStart = false;
        if (SatraCore.I.Phase != ConnPhase.Off) await SatraCore.I.DisconnectAsync();
        // The audit's proxy is a temporary engine; without one the checks would go out directly.
        Assert.True(File.Exists(Utils.GetBinPath("xray", "xray")));
        var server = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "audit-" + Guid.NewGuid().ToString("N")[..6], Address = "127.0.0.1", Port = Random.Shared.Next(40000, 60000) };
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, server));
        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(AppManager.Instance.Config, server.IndexId));
        await SatraCore.I.Profiles.RefreshServers();

        shell.Go("security");
        var page = (SecurityPage)shell.Page("security")!;
        Assert.Equal(ConnPhase.Off, SatraCore.I.Phase);
        var verdict = page.View.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == L.S("sc_intro"));
        Click(page.View, L.S("sc_run"), settle: false);
        Assert.Equal(L.S("sc_running"), verdict.Text);
        Click(page.View, L.S("sc_stop"), settle: false);
        await Until(() => verdict.Text == L.S("sc_intro"));
        Assert.Null(page.LastScore);
        Assert.DoesNotContain(page.Results, r => r.Done);
        Assert.Contains(page.View.GetLogicalDescendants().OfType<Button>(),
            b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == L.S("sc_run")));
        // The temporary engine started for the audit is stopped with it (stopping deletes its config).
        await Until(() => !AnyTestConfigFor(server.Port));
        VelrelorState.I.AutoStart = autoStart;
    }
}
