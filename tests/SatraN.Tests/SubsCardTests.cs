/*
 * Drives subscription cards on the Subscriptions page with the UI helpers imported from
 * ServersPageTests (Shell, Find, Newest, Click, Says, Until, SubWithServers). Card finds a card by
 * its title text and climbs to its slot, and Stored and Order read subscriptions back from the
 * database to confirm what the UI saved. The tests cover the PIN prompt being dismissed,
 * switching, editing, reordering and expanding a card, and deleting with undo, including deleting
 * while connected through one of the subscription's servers. The class joins the StorageTests
 * collection, which runs without parallelism, because it writes the shared database.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.ServersPageTests;

namespace SatraN.Tests;

/// <summary>A subscription card on the Subscriptions page, driven through its switch, buttons and sheets.</summary>
[Collection(nameof(StorageTests))]
public class SubsCardTests
{
    /// <summary>The card (its slot in the list) whose title is name, on the shown Subscriptions page.</summary>
    static Control Card(string name)
    {
        Layout();
        var page = (SubsPage)Shell().Page("subs")!;
        // The nearest ContentControl above the title TextBlock is the card's slot in the list.
        return Find<TextBlock>(page.View, t => t.Text == name).FindAncestorOfType<ContentControl>()!;
    }

    /// <summary>
    /// Icon buttons carry no text, so they are matched by their tooltip string.
    /// </summary>
    static Button ButtonWithTip(Control card, string tip) => Find<Button>(card, b => ToolTip.GetTip(b) as string == tip);

    static async Task<SubItem?> Stored(string id) => (await AppManager.Instance.SubItems()).FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Subscription ids in Sort order, used to check that move_up swapped neighbours.
    /// </summary>
    static async Task<List<string>> Order() => (await AppManager.Instance.SubItems()).OrderBy(s => s.Sort).Select(s => s.Id).ToList();

    static async Task Open()
    {
        Shell();
        // Selects the entry with an empty Id and refreshes the servers before going to the page.
        SatraCore.I.Profiles.SelectedSub = SatraCore.I.Profiles.SubItems.First(x => x.Id == "");
        await SatraCore.I.Profiles.RefreshServers();
        Shell().Go("subs");
    }

    [AvaloniaFact]
    public async Task APinPromptClosedByItsCrossOrByLeavingThePageAnswersNothing()
    {
        var shell = Shell();
        shell.Go("subs");
        var asked = shell.Prompt(L.S("pick_pin"), "PIN", secret: true);
        var box = Newest<TextBox>(t => t.Watermark == "PIN");
        // The cross is the only button inside the first child of the DockPanel that holds the PIN
        // box.
        Click(box.FindAncestorOfType<DockPanel>()!.Children[0].GetVisualDescendants().OfType<Button>().Single());
        await Until(() => asked.IsCompleted);
        Assert.Null(await asked);

        asked = shell.Prompt(L.S("set_pin"), "PIN", secret: true);
        // Leaving the page must also complete the pending prompt with null.
        shell.Go("servers");
        await Until(() => asked.IsCompleted);
        Assert.Null(await asked);
    }

    [AvaloniaFact]
    public async Task CardSwitchEditReorderAndExpand()
    {
        var tag = "card" + Guid.NewGuid().ToString("N")[..6];
        var a = await SubWithServers(tag + "a", 1);
        var b = await SubWithServers(tag + "b", 2);
        await Open();
        await Until(() => Card(tag + "b") != null);

        // Turning the switch off must be stored as Enabled == false.
        Find<ToggleSwitch>(Card(tag + "a"), _ => true).IsChecked = false;
        await Until(async () => (await Stored(a.Id))?.Enabled == false);

        Click(ButtonWithTip(Card(tag + "a"), L.S("edit")));
        Layout();
        Newest<TextBox>(t => t.Watermark == L.S("name")).Text = tag + "c";
        // The 1.5 typed here comes back as AutoUpdateInterval 90 (1.5 × 60), and saving the edit
        // keeps the Enabled false the switch set.
        Newest<TextBox>(t => t.Watermark == "0").Text = "1.5";
        Click(Newest<Button>(x => Says(x, L.S("save"))));
        await Until(async () => (await Stored(a.Id))?.Remarks == tag + "c");
        var edited = (await Stored(a.Id))!;
        Assert.Equal((90, false), (edited.AutoUpdateInterval, edited.Enabled));
        await Until(() => Card(tag + "c") != null);

        var before = await Order();
        // Before the move, b sits directly after a.
        Assert.Equal(before.IndexOf(a.Id) + 1, before.IndexOf(b.Id));
        Click(ButtonWithTip(Card(tag + "b"), L.S("move_up")));
        // After move_up, b must sit directly before a.
        await Until(async () => (await Order()) is var o && o.IndexOf(b.Id) + 1 == o.IndexOf(a.Id));

        // The servers button lists the subscription's servers inside the card.
        Assert.False(Says(Card(tag + "b"), tag + "b-0"));
        Click(Find<Button>(Card(tag + "b"), x => Says(x, L.S("servers"))));
        await Until(() => Says(Card(tag + "b"), tag + "b-0"));

        foreach (var s in new[] { a, b }) await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, s.Id);
    }

    [AvaloniaFact]
    public async Task DeleteIsHiddenUntilUndoneOrRemovedWithItsServersAfterTheUndoTime()
    {
        var tag = "gone" + Guid.NewGuid().ToString("N")[..6];
        var sub = await SubWithServers(tag, 1, 2);
        await Open();
        await Until(() => Card(tag) != null);

        // The delete icon opens a confirmation, and the newest button that says delete confirms
        // it.
        void Delete()
        {
            Click(ButtonWithTip(Card(tag), L.S("delete")));
            Layout();
            Click(Newest<Button>(x => Says(x, L.S("delete"))));
        }

        Delete();
        // The card disappears at once, while the rows remain stored during the undo time.
        await Until(() => !Says(Shell(), tag));
        Click(Newest<Button>(x => Says(x, L.S("undo"))));
        await Until(() => Says(Shell(), tag));
        // After undo, even a wait past the undo time must leave the subscription and both of its
        // servers in place.
        await Task.Delay(7000);
        Assert.NotNull(await Stored(sub.Id));
        Assert.Equal(2, (await AppManager.Instance.ProfileItems(sub.Id)).Count);

        // Deleted while connected on one of its servers, the engine moves to the server left active.
        var kept = await SubWithServers("kept" + Guid.NewGuid().ToString("N")[..6], 3);
        // Connects in socks mode through "<tag>-0", a server of the subscription about to be
        // deleted; kept supplies another server to fall back on.
        await SatraCore.I.UseAsync(SatraCore.I.Profiles.ProfileItems.Single(p => p.Remarks == $"{tag}-0"));
        try
        {
            await SatraCore.I.SetModeAsync("socks");
            await SatraCore.I.ConnectAsync(pick: false);
            Assert.Equal(ConnPhase.On, SatraCore.I.Phase);
            Delete();
            await Until(() => !Says(Shell(), tag));
            await Task.Delay(7000);
            // Once the undo time passes, the subscription and its servers are removed from
            // storage.
            Assert.Null(await Stored(sub.Id));
            Assert.Empty(await AppManager.Instance.ProfileItems(sub.Id));
            Assert.False(Says(Shell(), tag));
            var now = (await AppManager.Instance.GetProfileItem(AppManager.Instance.Config.IndexId))!;
            // Polls until the running config's first outbound targets the new default server and
            // the engine is running again.
            await Until(() => ConnectionTests.Conf()?["outbounds"]![0]!.ToJsonString().Contains($"\"address\":\"{now.Address}\",\"port\":{now.Port}") == true
                && CoreManager.Instance.CoreRunning);
        }
        finally
        {
            // Always disconnects and removes kept, so later tests start offline without this extra
            // subscription.
            await SatraCore.I.DisconnectAsync();
            await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, kept.Id);
        }
    }
}
