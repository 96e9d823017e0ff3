/*
 * Opens the settings page in advanced mode, checks the count on the DNS group's row, then flips
 * the Block IPv6 answers switch in the opened DNS group. It checks that the flip reaches
 * AppManager's config object at once and that it later shows up in guiNConfig.json on disk.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Manager;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.LogsPageTests;

namespace SatraN.Tests;

[Collection(nameof(StorageTests))]
public class AdvancedSettingsTests
{
    static List<string> Texts(Control c) => c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public async Task TheDnsGroupListsItsFieldsAndASwitchIsSavedToTheConfigFile()
    {
        var shell = Shell();
        VelrelorState.I.Advanced = true;
        SettingsPage.DevCat = "advanced";
        shell.Go("settings");
        Dispatcher.UIThread.RunJobs();
        // The DNS row's badge counts the fields the config holds (a fresh config has the built-in DNS settings).
        var dnsRow = shell.GetLogicalDescendants().OfType<Border>().First(b => Texts(b).Contains("DNS") &&
            Texts(b).Any(t => t.StartsWith("Direct/remote DNS")));
        Assert.Contains("18", Texts(dnsRow));

        AdvancedSettings.DevOpen("dns");
        Dispatcher.UIThread.RunJobs();
        // The outer borders that hold this row also contain the text, and logical descendants come
        // ancestors first, so Last picks the innermost border, which is the row itself.
        var row = shell.GetLogicalDescendants().OfType<Border>().Last(b => Texts(b).Contains("Block IPv6 answers"));
        var sw = row.GetLogicalDescendants().OfType<ToggleSwitch>().Single();
        var want = !AppManager.Instance.Config.SimpleDNSItem!.BlockAAAAQuery;
        sw.IsChecked = want;
        Assert.Equal(want, AppManager.Instance.Config.SimpleDNSItem.BlockAAAAQuery);
        var file = Utils.GetConfigPath("guiNConfig.json");
        // Spaces are stripped so the check does not depend on how the JSON is indented. A read
        // that hits an IOException, for example while the file is being written, yields "" so the
        // wait below simply tries again.
        string Saved() { try { return File.ReadAllText(file).Replace(" ", ""); } catch (IOException) { return ""; } }
        await Until(() => Saved().Contains($"\"BlockAAAAQuery\":{want.ToString().ToLowerInvariant()}"));
        shell.Go("home");
    }
}
