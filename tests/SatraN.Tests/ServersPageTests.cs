/*
 * Drives the Servers page as a user would, raising click, pointer-release and double-tap events on
 * a shown headless window, and checks both the rows on screen and the stored profiles.
 * SubWithServers seeds a subscription with SOCKS servers named tag-0, tag-1 and so on; Page lists
 * all subscriptions and types the tag into the search box; CleanUpAsync returns to "All", clears
 * the search and deletes the subscription. Rows, Row, Item and Chip find UI by its visible text
 * and by controls that carry a context menu. Until and Layout run pending dispatcher jobs so
 * posted list updates show before each assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>The Servers page as a user drives it: clicks, taps and menu items on the shown shell.</summary>
[Collection(nameof(StorageTests))]
public class ServersPageTests
{
    internal static SatraShell Shell()
    {
        // The core and window are built only once per process; later calls return the existing
        // shell. Unlike the editor tests' Shell, AutoStart is left as it is.
        if (SatraShell.I is null)
        {
            _ = new SatraCore(new MainWindowViewModel());
            var w = new Window { Width = 1100, Height = 760 };
            w.Content = new SatraShell(w);
            w.Show();
        }
        return SatraShell.I!;
    }

    /// <summary>
    /// Wraps a synchronous condition for the polling overload below.
    /// </summary>
    internal static Task Until(Func<bool> ok) => Until(() => Task.FromResult(ok()));

    /// <summary>
    /// Each round runs pending dispatcher jobs before sleeping 50 ms, so list refreshes posted to
    /// the UI thread can land; the last call asserts, so a condition still false after the minute
    /// fails the test.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> ok)
    {
        // Up to a minute: a loaded machine may be slow to start an engine or answer the database.
        for (var end = DateTime.Now.AddMinutes(1); DateTime.Now < end && !await ok();) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.True(await ok());
    }

    /// <summary>
    /// Runs queued UI jobs and then a layout pass, so newly added rows have visual children and
    /// IsEffectivelyVisible reflects the current list.
    /// </summary>
    internal static void Layout() { Dispatcher.UIThread.RunJobs(); Shell().Window.UpdateLayout(); }

    /// <summary>
    /// A MenuItem raises its own Click event and any other control the button click; the event is
    /// raised directly, with no pointer input.
    /// </summary>
    internal static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// One mouse pointer, reused by every tap.
    /// </summary>
    static readonly Pointer Mouse = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);

    /// <summary>A left click released on c (bubbling to the row or chip), or a double tap.</summary>
    internal static void Tap(Control c, bool twice = false)
    {
        // A left-button release with no modifiers at the default position; raised on c, it bubbles
        // up to whichever row or chip handles it.
        var e = new PointerReleasedEventArgs(c, Mouse, Shell().Window, default, 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left);
        c.RaiseEvent(e);
        // The double tap is raised after the release, so a handler sees the single tap first and
        // then the double one.
        if (twice) c.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, e));
        Layout();
    }

    internal static T Find<T>(Control root, Func<T, bool> ok) where T : Control
    {
        Layout();
        // The first visible match in visual-tree order; First throws when nothing matches, failing
        // the test.
        return root.GetVisualDescendants().OfType<T>().First(x => x.IsEffectivelyVisible && ok(x));
    }

    /// <summary>The match in the newest sheet (sheets and toasts are added last to the shell's overlay).</summary>
    internal static T Newest<T>(Func<T, bool> ok) where T : Control
    {
        Layout();
        return Shell().GetVisualDescendants().OfType<T>().Last(x => x.IsEffectivelyVisible && ok(x));
    }

    internal static bool Says(Control c, string text) => c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    /// <summary>A subscription with servers named tag-0.. (the first ones share one address and port).</summary>
    internal static async Task<SubItem> SubWithServers(string tag, params int[] ports)
    {
        Shell();
        var cfg = AppManager.Instance.Config;
        var sub = new SubItem { Remarks = tag, Url = $"http://127.0.0.1:9/{tag}" };
        Assert.Equal(0, await ConfigHandler.AddSubItem(cfg, sub));
        // Server i gets the i-th port and this subscription's Id; equal ports give servers with
        // the same address and port, which the dedup test relies on.
        for (var i = 0; i < ports.Length; i++)
            Assert.Equal(0, await ConfigHandler.AddServer(cfg, new ProfileItem
                { ConfigType = EConfigType.SOCKS, Remarks = $"{tag}-{i}", Address = "127.0.0.1", Port = ports[i], Subid = sub.Id }));
        await SatraCore.I.Profiles.RefreshServers();
        return sub;
    }

    /// <summary>The Servers page with the list narrowed to the tag.</summary>
    static async Task<ServersPage> Page(string tag)
    {
        // The subscription with an empty Id is the "All" entry, the one the "all" chip selects in
        // CleanUpAsync.
        SatraCore.I.Profiles.SelectedSub = SatraCore.I.Profiles.SubItems.First(x => x.Id == "");
        await SatraCore.I.Profiles.RefreshServers();
        Shell().Go("servers");
        var page = (ServersPage)Shell().Page("servers")!;
        // The search box is the visible TextBox whose watermark is the "search" text; the tag
        // narrows the list to this test's servers.
        Find<TextBox>(page.View, t => t.Watermark == L.S("search")).Text = tag;
        Layout();
        return page;
    }

    /// <summary>Back to all servers and no search; the test's subscription and its servers are removed.</summary>
    static async Task CleanUpAsync(ServersPage page, SubItem sub)
    {
        // "All" is selected again so later tests start with every subscription listed.
        Tap(Chip(page, L.S("all")));
        await Until(() => SatraCore.I.Profiles.SelectedSub?.Id == "");
        Find<TextBox>(page.View, t => t.Watermark == L.S("search")).Text = "";
        await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, sub.Id);
        await SatraCore.I.Profiles.RefreshServers();
    }

    /// <summary>Row names in the order shown.</summary>
    static List<string> Rows(ServersPage page) => page.View.GetVisualDescendants().OfType<Control>()
        .Where(c => c.ContextMenu != null && c is not Button && c.IsEffectivelyVisible)
        .Select(c => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).First(t => t!.Contains('-'))!).ToList();

    /// <summary>
    /// Says compares whole texts, so "tag-1" finds only the row named exactly that.
    /// </summary>
    static Control Row(ServersPage page, string name) => Find<Control>(page.View, c => c.ContextMenu != null && Says(c, name));

    /// <summary>
    /// Searches the top-level menu items and one level of their submenus, each parent before its
    /// children.
    /// </summary>
    static MenuItem Item(Control row, string header) => row.ContextMenu!.Items.OfType<MenuItem>()
        .SelectMany(m => m.Items.OfType<MenuItem>().Prepend(m)).First(m => (string?)m.Header == header);

    static Control Chip(ServersPage page, string text) => Find<TextBlock>(page.View, t => t.Text == text);

    /// <summary>
    /// A prefix match, so clones such as tag-0-clone are included; Stored($"{tag}-3") finds only
    /// tag-3.
    /// </summary>
    static async Task<List<ProfileItem>> Stored(string tag) => (await AppManager.Instance.ProfileItems("")).Where(p => p.Remarks.StartsWith(tag)).ToList();

    [AvaloniaFact]
    public async Task SearchChipsFavouritesAndTapOrDoubleTapPickTheServer()
    {
        // A random suffix keeps rows from other tests out of the search.
        var tag = "srv" + Guid.NewGuid().ToString("N")[..6];
        var sub = await SubWithServers(tag, 1, 2, 3);
        var cfg = AppManager.Instance.Config;
        // Both the ping URL and the IP lookup URL are pointed at a local address before any
        // connect happens here.
        cfg.SpeedTestItem.SpeedPingTestUrl = cfg.SpeedTestItem.IPAPIUrl = "http://127.0.0.1:9/";
        VelrelorState.I.AutoStart = false;
        // The tap checks below need the phase to start Off.
        if (SatraCore.I.Phase != ConnPhase.Off) await SatraCore.I.DisconnectAsync();
        var page = await Page(tag);
        // With nothing starred yet, rows follow the order the servers were added.
        Assert.Equal([$"{tag}-0", $"{tag}-1", $"{tag}-2"], Rows(page));

        // The star puts a server first; the Favorites chip shows only starred ones.
        Click(Find<Button>(Row(page, $"{tag}-2"), b => ToolTip.GetTip(b) as string == L.S("favorites")));
        Layout();
        Assert.Equal($"{tag}-2", Rows(page)[0]);
        Tap(Chip(page, L.S("favorites")));
        Assert.Equal([$"{tag}-2"], Rows(page));
        Tap(Chip(page, L.S("favorites")));

        // A subscription chip lists that subscription only; "All" lists everything again.
        Tap(Chip(page, tag));
        // Waits until the selected subscription changes and the core's list holds only that
        // subscription's servers.
        await Until(() => SatraCore.I.Profiles.SelectedSub?.Id == sub.Id && SatraCore.I.Profiles.ProfileItems.All(p => p.Subid == sub.Id));
        Tap(Chip(page, L.S("all")));
        await Until(() => SatraCore.I.Profiles.SelectedSub?.Id == "" && Rows(page).Count == 3);

        // A tap makes the server active; a double tap also connects.
        Layout();
        Tap(Find<TextBlock>(Row(page, $"{tag}-1"), t => t.Text == $"{tag}-1"));
        // A single tap writes the tapped server's IndexId into the config as the default.
        await Until(() => cfg.IndexId == SatraCore.I.Profiles.ProfileItems.First(p => p.Remarks == $"{tag}-1").IndexId);
        await Until(() => Rows(page).Count == 3 && Says(Row(page, $"{tag}-1"), L.S("active")));
        // A single tap must not connect.
        Assert.Equal(ConnPhase.Off, SatraCore.I.Phase);
        try
        {
            Tap(Find<TextBlock>(Row(page, $"{tag}-0"), t => t.Text == $"{tag}-0"), true);
            // The double tap starts a connect and also makes tag-0 the default.
            await Until(() => SatraCore.I.Phase != ConnPhase.Off);
            Assert.Equal(SatraCore.I.Profiles.ProfileItems.First(p => p.Remarks == $"{tag}-0").IndexId, cfg.IndexId);
            // Either On or Failed ends the connect attempt; the test only needs it to have left
            // Connecting.
            await Until(() => SatraCore.I.Phase is ConnPhase.On or ConnPhase.Failed);
        }
        finally
        {
            // Whatever happened, the connect this test began ends here and no later test finds it running.
            for (var end = DateTime.Now.AddMinutes(1); SatraCore.I.Phase == ConnPhase.Connecting && DateTime.Now < end;) await Task.Delay(100);
            await SatraCore.I.DisconnectAsync();
        }
        await CleanUpAsync(page, sub);
    }

    [AvaloniaFact]
    public async Task RowMenuDuplicatesMovesSetsActiveTogglesMuxAndCopiesTheLink()
    {
        var tag = "row" + Guid.NewGuid().ToString("N")[..6];
        var sub = await SubWithServers(tag, 1, 2, 3);
        var page = await Page(tag);
        Tap(Chip(page, tag));
        await Until(() => SatraCore.I.Profiles.SelectedSub?.Id == sub.Id && Rows(page).Count == 3);

        Click(Item(Row(page, $"{tag}-2"), L.S("cm_top")));
        // cm_top puts tag-2 first, giving 2,0,1; cm_down then moves it one place, giving 0,2,1.
        await Until(() => Rows(page).SequenceEqual([$"{tag}-2", $"{tag}-0", $"{tag}-1"]));
        Click(Item(Row(page, $"{tag}-2"), L.S("cm_down")));
        await Until(() => Rows(page).SequenceEqual([$"{tag}-0", $"{tag}-2", $"{tag}-1"]));
        // The stored order matches the shown one, so the moves are saved and not only displayed.
        Assert.Equal([$"{tag}-0", $"{tag}-2", $"{tag}-1"], (await Stored(tag)).Select(p => p.Remarks));

        Click(Item(Row(page, $"{tag}-0"), L.S("cm_duplicate")));
        // Duplicate adds "-clone" to the name and copies type, address and port (port 1, from
        // tag-0).
        await Until(() => Rows(page).Contains($"{tag}-0-clone"));
        var copy = (await Stored(tag)).Single(p => p.Remarks == $"{tag}-0-clone");
        Assert.Equal((EConfigType.SOCKS, "127.0.0.1", 1), (copy.ConfigType, copy.Address, copy.Port));

        Click(Item(Row(page, $"{tag}-1"), L.S("cm_set_active")));
        var one = (await Stored(tag)).Single(p => p.Remarks == $"{tag}-1");
        // cm_set_active makes tag-1 the config's default server.
        await Until(() => AppManager.Instance.Config.IndexId == one.IndexId);

        Click(Item(Row(page, $"{tag}-1"), L.S("mux")));
        // The profile is read back from storage, so the check is on the saved mux flag.
        await Until(async () => (await AppManager.Instance.GetProfileItem(one.IndexId))?.MuxEnabled == true);

        Click(Item(Row(page, $"{tag}-1"), L.S("ed_copy_link")));
        await Until(async () => await Shell().ClipboardText() == $"socks://127.0.0.1:2#{tag}-1");
        await CleanUpAsync(page, sub);
    }

    [AvaloniaFact]
    public async Task DeleteIsUndoneAndTheAddMenuDedupsRemovesDeadAndCopiesAll()
    {
        var tag = "del" + Guid.NewGuid().ToString("N")[..6];
        // Ports 1,1,1,2: tag-0 to tag-2 repeat one address and port, tag-3 differs.
        var sub = await SubWithServers(tag, 1, 1, 1, 2);
        var page = await Page(tag);

        // Deleting the active server leaves another one active.
        await SatraCore.I.UseAsync(SatraCore.I.Profiles.ProfileItems.Single(p => p.Remarks == $"{tag}-3"));
        // tag-3 was made active just above, so this deletes the active server.
        Click(Item(Row(page, $"{tag}-3"), L.S("cm_delete")));
        await Until(() => !Rows(page).Contains($"{tag}-3"));
        await Until(() => SatraCore.I.Active != null);
        // The undo button is taken from the newest toast.
        Click(Newest<Button>(b => Says(b, L.S("undo"))));
        await Until(() => Rows(page).Contains($"{tag}-3"));
        Assert.Single(await Stored($"{tag}-3"));

        // Dedup works on the listed subscription and keeps the newest of the repeated servers.
        Tap(Chip(page, tag));
        await Until(() => SatraCore.I.Profiles.SelectedSub?.Id == sub.Id);
        var add = Find<Button>(page.View, b => b.ContextMenu?.Items.OfType<MenuItem>().Any(m => (string?)m.Header == L.S("dedup")) == true);
        MenuItem Menu(string h) => add.ContextMenu!.Items.OfType<MenuItem>().First(m => (string?)m.Header == h);
        Click(Menu(L.S("dedup")));
        // Of the three repeats, tag-2 (the newest) is kept, along with tag-3.
        await Until(() => Rows(page).SequenceEqual([$"{tag}-2", $"{tag}-3"]));

        Click(Menu(L.S("export_all")));
        // Export joins each listed server's link with "\n", in row order.
        await Until(async () => await Shell().ClipboardText() == $"socks://127.0.0.1:1#{tag}-2\nsocks://127.0.0.1:2#{tag}-3");

        // Only servers whose ping timed out go; undo brings them back.
        var dead = SatraCore.I.Profiles.ProfileItems.Single(p => p.Remarks == $"{tag}-3");
        // Only tag-3 is pinged, with the wait capped at 60 seconds; tag-2 has no result, so
        // removing dead servers must leave it.
        await PingEngine.I.PingAllAsync([dead]).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(PingStatus.Timeout, PingEngine.I.Get(dead.IndexId).Status);
        Click(Menu(L.S("remove_dead")));
        await Until(() => Rows(page).SequenceEqual([$"{tag}-2"]));
        Click(Newest<Button>(b => Says(b, L.S("undo"))));
        await Until(() => Rows(page).Count == 2);

        // While connected, the engine moves to the server that the removal leaves active.
        await SatraCore.I.UseAsync(SatraCore.I.Profiles.ProfileItems.Single(p => p.Remarks == $"{tag}-3"));
        try
        {
            // Mode is set to socks and tag-3 is active when the connect starts.
            await SatraCore.I.SetModeAsync("socks");
            await SatraCore.I.ConnectAsync(pick: false);
            Assert.Equal(ConnPhase.On, SatraCore.I.Phase);
            Click(Item(Row(page, $"{tag}-3"), L.S("cm_delete")));
            await Until(() => !Rows(page).Contains($"{tag}-3"));
            var now = (await AppManager.Instance.GetProfileItem(AppManager.Instance.Config.IndexId))!;
            // Reads the running engine config and waits until its first outbound carries the new
            // default server's address and port while the core is still running.
            await Until(() => ConnectionTests.Conf()?["outbounds"]![0]!.ToJsonString().Contains($"\"address\":\"{now.Address}\",\"port\":{now.Port}") == true
                && CoreManager.Instance.CoreRunning);
        }
        finally
        {
            // Disconnects whatever the connect left, so later tests start Off.
            await SatraCore.I.DisconnectAsync();
        }
        await CleanUpAsync(page, sub);
    }
}
