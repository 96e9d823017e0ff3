/*
 * Drives the server editor through its two test hooks, DevSet to fill a field by key and DevSave
 * to press save, and checks what lands in the profile database. Open waits for DevSet to be
 * replaced, so a hook left by an earlier editor is never used, and Set runs posted UI jobs so each
 * field's change handling finishes before the next. Each test names its server with a fresh GUID
 * and reads it back by that name through Stored. A closed editor shows as DevSave turning null; a
 * refused save leaves it set.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

// The editor saves into the process-wide database, so these run with the storage tests, one at a time.
[Collection(nameof(StorageTests))]
public class ServerEditorTests
{
    static SatraShell Shell()
    {
        // Reuses the shell from any earlier test in the process; only the first caller builds the
        // core and the window.
        if (SatraShell.I is { } s) return s;
        VelrelorState.I.AutoStart = false; // the editor's tests connect nothing
        // The result is discarded; the tests reach the core afterwards through SatraCore.I.
        _ = new SatraCore(new MainWindowViewModel());
        var w = new Window { Width = 1100, Height = 760 };
        w.Content = new SatraShell(w);
        w.Show();
        return SatraShell.I!;
    }

    static async Task Until(Func<Task<bool>> ok)
    {
        // Polls up to 200 times, 50 ms apart (about 10 seconds), then asserts once more, so a
        // condition that never held fails as an assertion instead of falling through.
        for (var i = 0; i < 200 && !await ok(); i++) await Task.Delay(50);
        Assert.True(await ok());
    }

    /// Opens the editor (for p, or a new server) and waits until its hooks are set.
    static async Task Open(ProfileItem? p = null)
    {
        Shell();
        // The current hook is kept so the wait below can tell the new editor's hook from a stale
        // one.
        var before = ServerEditor.DevSet;
        // An existing server is found among all profile models by IndexId; Single throws when none
        // or several match.
        ServerEditor.Open(p == null ? null : (await AppManager.Instance.ProfileModels("")).Single(m => m.IndexId == p.IndexId));
        await Until(() => Task.FromResult(ServerEditor.DevSet != null && ServerEditor.DevSet != before));
    }

    /// Sets a field as the QA channel does; the boxes' posted change events run before the next step.
    static void Set(string k, string v)
    {
        ServerEditor.DevSet!(k, v);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Matches Remarks exactly; with a fresh GUID as the name, the count is this test's saves only.
    /// </summary>
    static async Task<List<ProfileItem>> Stored(string tag) => (await AppManager.Instance.ProfileItems("")).Where(p => p.Remarks == tag).ToList();

    /// <summary>
    /// The last TextBox whose text contains "://" is taken as the link box; null when there is
    /// none.
    /// </summary>
    static string? LinkBox() => Shell().GetLogicalDescendants().OfType<TextBox>().Select(t => t.Text)
        .LastOrDefault(t => t?.Contains("://") == true);

    [AvaloniaFact]
    public async Task AddingAServerStoresItWithTheFieldsGivenAndClosesTheEditor()
    {
        var tag = Guid.NewGuid().ToString("N");
        await Open();
        Set("protocol", "SOCKS");
        Set("name", tag);
        Set("address", "127.0.0.1");
        Set("port", "1080");
        Set("user", "u");
        Set("password", "w");
        // The save runs on its own, so the test polls the database below instead of reading it at
        // once.
        ServerEditor.DevSave!();
        await Until(async () => (await Stored(tag)).Count == 1);
        var p = (await Stored(tag))[0];
        Assert.Equal((EConfigType.SOCKS, "127.0.0.1", 1080, "u", "w"), (p.ConfigType, p.Address, p.Port, p.Username, p.Password));
        // A successful save closes the editor, which shows as the hook becoming null.
        await Until(() => Task.FromResult(ServerEditor.DevSave == null));
    }

    [AvaloniaFact]
    public async Task EditingKeepsTheIndexId()
    {
        var tag = Guid.NewGuid().ToString("N");
        // Stored directly with an sni, so the edit below can show that unseen fields are kept.
        var p = new ProfileItem { ConfigType = EConfigType.Trojan, Remarks = tag, Address = "127.0.0.1", Port = 443, Password = "pw", StreamSecurity = "tls", Sni = "example.org" };
        Assert.Equal(0, await ConfigHandler.AddServer(AppManager.Instance.Config, p));
        await Open(p);
        Set("port", "8443");
        ServerEditor.DevSave!();
        // SingleOrDefault gives null while the row is missing, so the comparison is simply false
        // until the save lands.
        await Until(async () => (await Stored(tag)).SingleOrDefault()?.Port == 8443);
        var e = (await Stored(tag)).Single();
        // Fields the editor shows no box for (sni here) survive the edit.
        Assert.Equal((p.IndexId, "pw", "example.org"), (e.IndexId, e.Password, e.Sni));
    }

    [AvaloniaFact]
    public async Task ABadPortOrAMissingRequiredFieldIsRefused()
    {
        var tag = Guid.NewGuid().ToString("N");
        await Open();
        Set("protocol", "Shadowsocks");
        Set("name", tag);
        Set("address", "127.0.0.1");
        Set("password", "pw");
        // Three refused ports: above 65535, zero, and text that is not a number; each is tried
        // with its own save.
        foreach (var port in new[] { "70000", "0", "x" })
        {
            Set("port", port);
            ServerEditor.DevSave!();
        }
        Set("port", "8388");
        // With a valid port, an emptied password is the missing required field.
        Set("password", "");
        ServerEditor.DevSave!();
        // A fixed pause rather than polling, because the expected outcome is that nothing appears;
        // it gives a wrongly accepted save time to land.
        await Task.Delay(300);
        Assert.Empty(await Stored(tag));
        // The editor stays open for the user to fix the fields.
        Assert.NotNull(ServerEditor.DevSave);
    }

    [AvaloniaFact]
    public async Task TheLinkBoxFollowsTheFieldsAndTheFieldsFollowThePastedLink()
    {
        var tag = Guid.NewGuid().ToString("N");
        await Open();
        Set("protocol", "VLESS");
        Set("name", tag);
        Set("address", "example.org");
        Set("port", "443");
        Set("user", "6f1c2f6e-0d3a-4b51-9d1e-2b7d3f0c9a11");
        Set("security", "tls");
        var link = LinkBox();
        // The generated link is parsed back, so the check is on what it encodes and not on its
        // exact text.
        var parsed = FmtHandler.ResolveConfig(link, out _)!;
        Assert.Equal((EConfigType.VLESS, "example.org", 443, "6f1c2f6e-0d3a-4b51-9d1e-2b7d3f0c9a11", "tls", tag),
            (parsed.ConfigType, parsed.Address, parsed.Port, parsed.Id, parsed.StreamSecurity, parsed.Remarks));

        // A pasted link of another kind refills the fields; saving stores what the link says.
        var hy = new ProfileItem { ConfigType = EConfigType.Hysteria2, Remarks = tag, Address = "127.0.0.1", Port = 8443, Password = "secret", ObfsPassword = "ob", Ports = "20000-30000" };
        // The "raw" key takes a pasted link; a Hysteria2 link replaces the VLESS fields entered
        // above.
        Set("raw", FmtHandler.GetShareUri(hy)!);
        Set("insecure", "true");
        // A field changed after the paste rebuilds the link, so the insecure flag shows in it.
        Assert.Contains("insecure=1", LinkBox());
        ServerEditor.DevSave!();
        await Until(async () => (await Stored(tag)).Count == 1);
        var s = (await Stored(tag))[0];
        Assert.Equal((EConfigType.Hysteria2, 8443, "secret", "ob", "20000-30000", true),
            (s.ConfigType, s.Port, s.Password, s.ObfsPassword, s.Ports, s.GetAllowInsecure()));
    }
}
