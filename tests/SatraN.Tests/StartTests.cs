/*
 * Boots the app through App.Boot as a start does and checks the result. The first test checks that
 * the shell fills the window, that the core begins in ConnPhase.Off, that each page's view joins
 * that window once Go shows it, and that a tray menu exists. The second saves a default routing
 * with an empty rule set and smart-routing state for "russia", boots, and polls until the rules
 * are rewritten, then checks DNS and that no engine runs; its finally block resets the shared
 * state. The third checks that helper arguments are handled before any window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ServiceLib.Handler;
using ServiceLib.Manager;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void StartBuildsTheShellOnTheRealClassesAndLandsOnHome()
    {
        var window = ((App)Application.Current!).Boot(() => { });
        window.Show();

        Assert.Same(SatraShell.I, window.Content);
        Assert.NotNull(SatraCore.I);
        Assert.Equal(ConnPhase.Off, SatraCore.I.Phase);
        // Home's view is already in the window without a Go call, so the start lands on home.
        Assert.Same(window, TopLevel.GetTopLevel(SatraShell.I!.Page("home")!.View));
        foreach (var page in new[] { "servers", "subs", "usage", "security", "logs", "settings" })
        {
            SatraShell.I.Go(page);
            // GetTopLevel returns this window only while the page's view is attached to its visual
            // tree.
            Assert.Same(window, TopLevel.GetTopLevel(SatraShell.I.Page(page)!.View));
        }
        Assert.NotEmpty(TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items);
    }

    [AvaloniaFact]
    public async Task StartBringsRoutingInLineWithTheSavedStateAndStartsNoEngine()
    {
        // A connection left over from an earlier test would make the CoreRunning check below
        // meaningless, so it is closed first.
        if (SatraCore.I is { Phase: not ConnPhase.Off } old) await old.DisconnectAsync();
        var cfg = AppManager.Instance.Config;
        var routing = (await ConfigHandler.GetDefaultRouting(cfg))!;
        // With an empty rule set, the loop below can only end once the boot has written the region
        // rules.
        routing.RuleSet = "[]";
        await ConfigHandler.SaveRoutingItem(cfg, routing);
        var st = VelrelorState.I;
        (st.SmartRouting, st.Routing, st.AutoStart) = (true, "russia", false);
        try
        {
            ((App)Application.Current!).Boot(() => { }).Show();
            // Polls for up to one minute until the default routing contains "geoip:ru".
            for (var end = DateTime.Now.AddMinutes(1); DateTime.Now < end && !(await ConfigHandler.GetDefaultRouting(cfg))!.RuleSet.Contains("geoip:ru");)
                await Task.Delay(100);
            Assert.Contains("velrelor:region-d", (await ConfigHandler.GetDefaultRouting(cfg))!.RuleSet);
            Assert.Equal(LocalRules.DirectDns("russia"), cfg.SimpleDNSItem.DirectDNS);
            Assert.False(CoreManager.Instance.CoreRunning);
        }
        finally
        {
            // Runs whether or not the asserts passed, so later tests start from the reset state
            // and the direct DNS set for "iran".
            await Rig.ResetAsync();
            await LocalRules.ApplyDirectDnsAsync("iran");
        }
    }

    [Fact]
    public void HelperArgumentsGoToTheHelperWithoutAWindow()
    {
        // Off Windows, installing the service is refused with exit code 1, before any UI.
        Assert.Equal(1, Program.Main(["--helper-install"]));
    }
}
