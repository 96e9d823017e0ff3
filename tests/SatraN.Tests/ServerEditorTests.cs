using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// <summary>The server editor through its QA hooks, as the QA channel's editor / edset / edsave drive it.</summary>
[Collection(nameof(EngineTests))]
public class ServerEditorTests
{
    static async Task<bool> Until(Func<bool> ok)
    {
        for (var i = 0; i < 100 && !ok(); i++) await Task.Delay(50);
        return ok();
    }

    static async Task OpenAsync(ServiceLib.Models.Dto.ProfileItemModel? p = null)
    {
        TestApp.Shell();
        ServerEditor.Open(p);
        Assert.True(await Until(() => ServerEditor.DevSet != null));
    }

    static void Set(params string[] pairs)
    {
        for (var i = 0; i < pairs.Length; i += 2) ServerEditor.DevSet!(pairs[i], pairs[i + 1]);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs(); // the boxes' change events
    }

    static async Task<List<ProfileItem>> Named(string name) =>
        (await AppManager.Instance.ProfileItems("")).Where(p => p.Remarks == name).ToList();

    /// <summary>Removes what an earlier run stored under these names.</summary>
    static async Task Clean(params string[] names)
    {
        foreach (var n in names)
            await ServiceLib.Handler.ConfigHandler.RemoveServers(AppManager.Instance.Config, await Named(n));
    }

    /// <summary>The link box: the text box that holds a share link.</summary>
    static string LinkBox() => SatraShell.I!.Window.GetLogicalDescendants().OfType<TextBox>()
        .Select(t => t.Text ?? "").Single(t => t.Contains("://"));

    [AvaloniaFact]
    public async Task AddingStoresTheFieldsAndEditingKeepsTheIndexId()
    {
        await Clean("ed-trojan");
        await OpenAsync();
        Set("protocol", "Trojan", "name", "ed-trojan", "address", "ed.example", "port", "8443", "password", "pw1", "security", "tls");
        ServerEditor.DevSave!();
        Assert.True(await Until(() => ServerEditor.DevSet == null));
        var added = Assert.Single(await Named("ed-trojan"));
        Assert.Equal((EConfigType.Trojan, "ed.example", 8443, "pw1", "tls"), (added.ConfigType, added.Address, added.Port, added.Password, added.StreamSecurity));

        await OpenAsync(SatraCore.I.Profiles.ProfileItems.First(p => p.IndexId == added.IndexId));
        Set("port", "9443", "password", "pw2");
        ServerEditor.DevSave!();
        Assert.True(await Until(() => ServerEditor.DevSet == null));
        var edited = Assert.Single(await Named("ed-trojan"));
        Assert.Equal((added.IndexId, 9443, "pw2", "tls"), (edited.IndexId, edited.Port, edited.Password, edited.StreamSecurity));
        await Clean("ed-trojan");
    }

    [AvaloniaFact]
    public async Task AnInvalidPortIsRefused()
    {
        await Clean("ed-badport");
        await OpenAsync();
        Set("protocol", "SOCKS", "name", "ed-badport", "address", "127.0.0.1", "port", "70000");
        ServerEditor.DevSave!();
        await Task.Delay(500);
        Assert.NotNull(ServerEditor.DevSet); // still open
        Assert.Empty(await Named("ed-badport"));
        Set("port", "1080");
        ServerEditor.DevSave!();
        Assert.True(await Until(() => ServerEditor.DevSet == null));
        Assert.Single(await Named("ed-badport"));
        await Clean("ed-badport");
    }

    [AvaloniaFact]
    public async Task TheLinkBoxAndTheFieldsAgree()
    {
        await Clean("ed-ss", "ed-vless");
        await OpenAsync();
        Set("protocol", "Shadowsocks", "name", "ed-ss", "address", "ss.example", "port", "8388", "method", "aes-256-gcm", "password", "sspw");
        var link = LinkBox();
        Assert.Equal(link, FmtHandler.GetShareUri(new ProfileItem
        {
            ConfigType = EConfigType.Shadowsocks, Remarks = "ed-ss", Address = "ss.example", Port = 8388, Security = "aes-256-gcm", Password = "sspw",
        }));

        var vless = "vless://0b9f0b5e-3a4c-4b1e-9a77-1f2d3c4b5a69@v.example:443?encryption=none&security=tls&sni=s.example&type=ws&host=h.example&path=%2Fws#ed-vless";
        Set("raw", vless);
        ServerEditor.DevSave!();
        Assert.True(await Until(() => ServerEditor.DevSet == null));
        var p = Assert.Single(await Named("ed-vless"));
        Assert.Equal((EConfigType.VLESS, "v.example", 443, "0b9f0b5e-3a4c-4b1e-9a77-1f2d3c4b5a69", "tls", "s.example", "ws", "h.example", "/ws"),
            (p.ConfigType, p.Address, p.Port, p.Id, p.StreamSecurity, p.Sni, p.Network, p.RequestHost, p.Path));
        Assert.Empty(await Named("ed-ss"));
        await Clean("ed-vless");
    }
}
