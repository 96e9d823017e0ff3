/*
 * Tests PingGuard's sheet, which stands between a ping and the engine while PingGuard.Matters is
 * true. The test adds a second SOCKS profile on the rig server and pings once while disconnected.
 * It then connects and sets the shared state to tun with an empty PingChoice. It cancels one
 * guarded ping and accepts another with the remember box ticked. InSheet and Btn find the sheet's
 * controls by polling the shell's visual tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>
/// Shares the EngineTests collection, so it never runs beside other tests that connect the engine.
/// </summary>
[Collection(nameof(EngineTests))]
public class PingGuardTests
{
    static async Task<T> InSheet<T>(Func<T, bool> match) where T : Control
    {
        // Polls up to 200 times at 50 ms. LastOrDefault takes the last visible match in tree
        // order.
        for (var i = 0; i < 200; i++)
        {
            if (SatraShell.I.GetVisualDescendants().OfType<T>().LastOrDefault(c => c.IsEffectivelyVisible && match(c)) is { } c)
                return c;
            await Task.Delay(50);
        }
        throw new TimeoutException("the ping guard's sheet did not show");
    }

    /// <summary>A button of the guard's own sheet (other sheets and pages have Cancel buttons too).</summary>
    static Task<Button> Btn(string key) => InSheet<Button>(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == L.S(key))
        && b.GetVisualAncestors().OfType<Panel>().Any(p => p.Children.OfType<CheckBox>().Any(c => c.Content is TextBlock t && t.Text == L.S("pg_remember"))));

    [AvaloniaFact]
    public async Task ConnectedInTunModeAPingAsksFirstAndCanRememberTestAnyway()
    {
        var a = await Rig.ServerAsync();
        var item = new ProfileItem { ConfigType = EConfigType.SOCKS, Remarks = "guard-b", Address = "127.0.0.1", Port = Rig.ServerPort };
        // AddServer returns 0 on success and leaves item.IndexId set, which is how the model is
        // found below.
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, item));
        await SatraCore.I.Profiles.RefreshServers();
        var b = SatraCore.I.Profiles.ProfileItems.Single(p => p.IndexId == item.IndexId);
        var st = VelrelorState.I;
        try
        {
            // Not connected: the ping just runs.
            if (SatraCore.I.Phase != ConnPhase.Off) await SatraCore.I.DisconnectAsync();
            // The ping URL points at the rig's loopback site, so a ping that runs ends Ok without
            // leaving the machine.
            AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = $"http://127.0.0.1:{Rig.SitePort}/";
            await PingGuard.One(a).WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(PingStatus.Ok, PingEngine.I.Get(a.IndexId).Status);

            // Connected, then counted as TUN (what the QA channel's "mode tun" does without reconnecting).
            await Rig.ConnectAsync();
            st.Mode = "tun";
            // An empty choice means nothing is remembered, which together with the tun mode makes
            // the guard ask.
            st.PingChoice = "";
            Assert.True(PingGuard.Matters);

            var ping = PingGuard.One(b);
            (await Btn("cancel")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // After Cancel the ping finishes without testing, so the status stays None.
            await ping.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(PingStatus.None, PingEngine.I.Get(b.IndexId).Status);
            // The closed sheet fades out before it leaves the tree.
            for (var i = 0; i < 100 && SatraShell.I.GetVisualDescendants().OfType<CheckBox>().Any(c => c.Content is TextBlock t && t.Text == L.S("pg_remember")); i++)
                await Task.Delay(50);

            // All takes the same guarded path for a list of servers.
            ping = PingGuard.All([b]);
            var anyway = await Btn("pg_anyway");
            (await InSheet<CheckBox>(c => c.Content is TextBlock t && t.Text == L.S("pg_remember"))).IsChecked = true;
            // Ticking remember before pressing the anyway button is what stores "anyway" in
            // PingChoice.
            anyway.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await ping.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(PingStatus.Ok, PingEngine.I.Get(b.IndexId).Status);
            Assert.Equal("anyway", st.PingChoice);
            // Testing anyway leaves the connection up.
            Assert.Equal(ConnPhase.On, SatraCore.I.Phase);

            // Remembered: the next ping asks nothing.
            await PingGuard.One(b).WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Restores Ports-only mode and an empty choice, so later tests start with nothing
            // remembered.
            st.Mode = "socks";
            st.PingChoice = "";
            await Rig.ResetAsync();
        }
    }
}
