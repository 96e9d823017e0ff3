using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using Xunit;

namespace SatraN.Tests;

[CollectionDefinition(nameof(StorageTests), DisableParallelization = true)]
public class StorageCollection;

// The config and database are process-wide and live beside the test assembly: these run alone and
// look only at their own tagged items.
[Collection(nameof(StorageTests))]
public class StorageTests
{
    /// Closes the database and reads the config file again, as a new start of the app does.
    static async Task Restart()
    {
        await SQLiteHelper.Instance.DisposeDbConnectionAsync();
        AppManager.Instance.InitConfig();
    }

    [Fact]
    public async Task ServerSubscriptionAndConfigChangeAreThereAfterTheAppStartsAgain()
    {
        var tag = Guid.NewGuid().ToString("N");
        var cfg = AppManager.Instance.Config;
        var sub = new SubItem { Remarks = tag, Url = $"http://127.0.0.1:1/sub/{tag}" };
        Assert.Equal(0, await ConfigHandler.AddSubItem(cfg, sub));
        var server = new ProfileItem { ConfigType = ServiceLib.Enums.EConfigType.SOCKS, Remarks = tag, Address = "127.0.0.1", Port = 1080, Subid = sub.Id };
        Assert.Equal(0, await ConfigHandler.AddServer(cfg, server));
        Assert.Equal(0, await ConfigHandler.SetDefaultServerIndex(cfg, server.IndexId));
        cfg.SpeedTestItem.UdpTestTarget = tag;
        // Several callers save without awaiting; the last state must win.
        _ = ConfigHandler.SaveConfig(cfg);
        await ConfigHandler.SaveConfig(cfg);

        await Restart();
        cfg = AppManager.Instance.Config;
        Assert.Equal(tag, cfg.SpeedTestItem.UdpTestTarget);
        Assert.Equal(server.IndexId, cfg.IndexId);
        Assert.Contains(await AppManager.Instance.SubItems(), s => s.Id == sub.Id && s.Url == sub.Url);
        var back = Assert.Single(await AppManager.Instance.ProfileItems(sub.Id));
        Assert.Equal((tag, "127.0.0.1", 1080), (back.Remarks, back.Address, back.Port));

        // Deleting the subscription takes its servers with it, also across a restart.
        Assert.Equal(0, await ConfigHandler.DeleteSubItem(cfg, sub.Id));
        await Restart();
        Assert.DoesNotContain(await AppManager.Instance.SubItems(), s => s.Id == sub.Id);
        Assert.Null(await AppManager.Instance.GetProfileItem(server.IndexId));
    }
}
