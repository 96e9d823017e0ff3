// Stand-in for the engine library: ServiceLib.Manager.AppManager, the loaded configuration and read access to the
// stored servers and subscriptions (guiNDB.db), local ports, and the app's exit path.
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

public sealed class AppManager
{
    public static AppManager Instance { get; } = new();

    private Config? _config;

    /// <summary>The configuration; loaded from guiConfigs/guiNConfig.json on first access (or by InitConfig).</summary>
    public Config Config => _config ?? InitConfig();

    /// <summary>The configuration if it is loaded already (Logging reads it without causing a load).</summary>
    internal Config? LoadedConfig => _config;

    /// <summary>(Re)loads the configuration from disk; a missing or unreadable file gives the defaults.</summary>
    public Config InitConfig()
    {
        var cfg = ConfigHandler.LoadConfig();
        _config = cfg;
        return cfg;
    }

    /// <summary>Subscriptions by Sort.</summary>
    public Task<List<SubItem>> SubItems() => SQLiteHelper.Instance.RunAsync(c =>
        SQLiteHelper.Query(c, "SELECT Data FROM SubItem ORDER BY Sort, rowid", r => JsonUtils.Deserialize<SubItem>(r.GetString(0))!));

    /// <summary>Servers of one subscription in list order; "" = all servers.</summary>
    public Task<List<ProfileItem>> ProfileItems(string subid) => Profiles<ProfileItem>(subid);

    /// <summary>The same as ProfileItems, as list rows (with their test results).</summary>
    public Task<List<ProfileItemModel>> ProfileModels(string subid) => Profiles<ProfileItemModel>(subid);

    private Task<List<T>> Profiles<T>(string? subid) where T : ProfileItem => SQLiteHelper.Instance.RunAsync(c =>
        string.IsNullOrEmpty(subid)
            ? SQLiteHelper.Query(c, "SELECT Data FROM ProfileItem ORDER BY Sort, rowid", r => JsonUtils.Deserialize<T>(r.GetString(0))!)
            : SQLiteHelper.Query(c, "SELECT Data FROM ProfileItem WHERE Subid = @p0 ORDER BY Sort, rowid",
                r => JsonUtils.Deserialize<T>(r.GetString(0))!, subid));

    public Task<ProfileItem?> GetProfileItem(string? indexId) => SQLiteHelper.Instance.RunAsync(c =>
        SQLiteHelper.Query(c, "SELECT Data FROM ProfileItem WHERE IndexId = @p0",
            r => JsonUtils.Deserialize<ProfileItem>(r.GetString(0)), indexId ?? "").FirstOrDefault());

    /// <summary>The stored servers among indexIds, keyed by IndexId (unknown ids are left out).</summary>
    public async Task<Dictionary<string, ProfileItem>> GetProfileItemsByIndexIdsAsMap(IEnumerable<string> indexIds)
    {
        var want = indexIds.ToHashSet();
        return (await ProfileItems("")).Where(p => want.Contains(p.IndexId)).ToDictionary(p => p.IndexId);
    }

    /// <summary>The engine that serves a server: its own choice if set, else by protocol (TUIC needs sing-box).</summary>
    public ECoreType GetCoreType(ProfileItem? profile, EConfigType eConfigType)
        => profile?.CoreType ?? (eConfigType == EConfigType.TUIC ? ECoreType.sing_box : ECoreType.Xray);

    /// <summary>Each local listener's port: the first inbound's LocalPort plus the protocol's offset.</summary>
    public int GetLocalPort(EInboundProtocol protocol) => (Config.Inbound.FirstOrDefault()?.LocalPort ?? 10808) + (int)protocol;

    /// <summary>Saves everything before the app exits; needShutdown also asks the app to close.</summary>
    public async Task AppExitAsync(bool needShutdown)
    {
        try
        {
            Logging.SaveLog("AppExitAsync begin");
            if (Config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange) SystemProxy.Apply(Config, false);
            await CoreManager.Instance.CoreStop();
            await ConfigHandler.SaveConfig(Config);
            Logging.SaveLog("AppExitAsync end");
        }
        catch (Exception ex) { Logging.SaveLog("AppExitAsync", ex); }
        if (needShutdown) Shutdown(true);
    }

    /// <summary>Asks the app to close (AppEvents.ShutdownRequested); the start closes it.</summary>
    public void Shutdown(bool byUser) => AppEvents.ShutdownRequested.Publish(byUser);
}
