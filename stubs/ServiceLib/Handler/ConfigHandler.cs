// Stand-in for the engine library: ServiceLib.Handler.ConfigHandler, changes to the configuration
// (guiConfigs/guiNConfig.json) and to the stored servers, subscriptions and routing (guiNDB.db).
// Methods returning Task<int> give 0 on success and -1 on failure.
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

public static class ConfigHandler
{
    private const string ConfigFile = "guiNConfig.json";
    private static readonly SemaphoreSlim SaveGate = new(1, 1);

    internal static Config LoadConfig()
    {
        Config? cfg = null;
        try
        {
            var path = Utils.GetConfigPath(ConfigFile);
            if (File.Exists(path)) cfg = JsonUtils.Deserialize<Config>(File.ReadAllText(path));
        }
        catch (Exception ex) { Logging.SaveLog("LoadConfig", ex); }
        cfg ??= new Config();
        if (cfg.Inbound is not { Count: > 0 }) cfg.Inbound = [new()];
        cfg.UiItem ??= new();
        cfg.UiItem.CurrentLanguage ??= "en";
        cfg.SimpleDNSItem ??= InitBuiltinSimpleDNS();
        return cfg;
    }

    /// <summary>Writes the configuration; concurrent calls are written one after another, each with the state at its turn.</summary>
    public static async Task<int> SaveConfig(Config config)
    {
        await SaveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var path = Utils.GetConfigPath(ConfigFile);
            var tmp = path + ".tmp";
            string json;
            // Another thread may be changing a list in the config right now; that throws, so try again.
            for (var i = 0; ; i++)
                try { json = JsonUtils.Serialize(config, true, false); break; }
                catch (InvalidOperationException) when (i < 3) { await Task.Delay(20).ConfigureAwait(false); }
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            File.Move(tmp, path, true);
            return 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SaveConfig", ex);
            return -1;
        }
        finally { SaveGate.Release(); }
    }

    // ---- servers --------------------------------------------------------------------------------

    /// <summary>Stores a server: a new one (and a new IndexId) when IndexId is empty, else replaces the stored one.</summary>
    public static async Task<int> AddServer(Config config, ProfileItem profile)
    {
        if (profile.IndexId.IsNotEmpty() && await AppManager.Instance.GetProfileItem(profile.IndexId) is not null)
            return await Store(profile, null);
        if (profile.IndexId.Length == 0) profile.IndexId = Utils.GetGuid(false);
        var ret = await Store(profile, await NextSort("ProfileItem"));
        await KeepOneActive(config);
        return ret;
    }

    /// <summary>One server stays active: when IndexId names no stored server, the first stored one becomes active
    /// (none when no server is left).</summary>
    private static async Task KeepOneActive(Config config)
    {
        if (config.IndexId.IsNotEmpty() && await AppManager.Instance.GetProfileItem(config.IndexId) is not null) return;
        var first = (await AppManager.Instance.ProfileItems("")).FirstOrDefault()?.IndexId ?? "";
        if (first == config.IndexId) return;
        config.IndexId = first;
        await SaveConfig(config);
    }

    private static Task<int> Store(ProfileItem p, int? sort)
    {
        var data = JsonUtils.Serialize(Plain(p), false, false);
        return Try(c => sort is int s
            ? SQLiteHelper.Exec(c, "INSERT INTO ProfileItem (IndexId, Subid, Sort, Data) VALUES (@p0, @p1, @p2, @p3)", p.IndexId, p.Subid ?? "", s, data)
            : SQLiteHelper.Exec(c, "UPDATE ProfileItem SET Subid = @p1, Data = @p2 WHERE IndexId = @p0", p.IndexId, p.Subid ?? "", data));
    }

    /// <summary>A ProfileItemModel is stored as its plain ProfileItem fields.</summary>
    private static ProfileItem Plain(ProfileItem p)
        => p.GetType() == typeof(ProfileItem) ? p : JsonUtils.Deserialize<ProfileItem>(JsonUtils.Serialize(p, false, true))!;

    private static Task<int> NextSort(string table) => SQLiteHelper.Instance.RunAsync(c =>
        SQLiteHelper.Query(c, $"SELECT COALESCE(MAX(Sort), 0) + 1 FROM {table}", r => r.GetInt32(0))[0]);

    private static async Task<int> Try(Func<Microsoft.Data.Sqlite.SqliteConnection, int> work)
    {
        try { return await SQLiteHelper.Instance.RunAsync(work) >= 0 ? 0 : -1; }
        catch (Exception ex) { Logging.SaveLog("ConfigHandler", ex); return -1; }
    }

    /// <summary>Adds a copy of each server (new IndexId, remarks marked as a copy).</summary>
    public static async Task<int> CopyServer(Config config, List<ProfileItem> profiles)
    {
        foreach (var p in profiles)
        {
            var copy = JsonUtils.DeepCopy(Plain(p))!;
            copy.IndexId = "";
            copy.Remarks = $"{p.Remarks}-clone";
            if (await AddServer(config, copy) != 0) return -1;
        }
        return 0;
    }

    /// <summary>Moves indexIds[index] to the top, one up, one down or to the bottom of the list indexIds gives;
    /// servers outside that list keep their places.</summary>
    public static async Task<int> MoveServer(Config config, List<string> indexIds, int index, EMove eMove)
    {
        if (index < 0 || index >= indexIds.Count) return -1;
        var order = indexIds.ToList();
        var id = order[index];
        var to = eMove switch
        {
            EMove.Top => 0,
            EMove.Up => index - 1,
            EMove.Down => index + 1,
            _ => order.Count - 1,
        };
        if (to < 0 || to >= order.Count || to == index) return -1;
        order.RemoveAt(index);
        order.Insert(to, id);
        return await Try(c =>
        {
            using var tx = c.BeginTransaction();
            var sorts = order.Select(x => SQLiteHelper.Query(c, "SELECT Sort FROM ProfileItem WHERE IndexId = @p0", r => r.GetInt32(0), x)
                .DefaultIfEmpty(0).First()).Order().ToList();
            for (var i = 0; i < order.Count; i++)
                SQLiteHelper.Exec(c, "UPDATE ProfileItem SET Sort = @p1 WHERE IndexId = @p0", order[i], sorts[i]);
            tx.Commit();
            return 0;
        });
    }

    public static async Task<int> RemoveServers(Config config, List<ProfileItem> profiles)
    {
        var ids = profiles.Select(p => p.IndexId).ToList();
        var ret = await Try(c => ids.Sum(id => SQLiteHelper.Exec(c, "DELETE FROM ProfileItem WHERE IndexId = @p0", id)));
        await ProfileExManager.Instance.Remove(ids);
        await KeepOneActive(config);
        return ret;
    }

    /// <summary>Removes servers of a subscription ("" = all) that repeat another's connection fields; keeps the newest
    /// of each set unless GuiItem.KeepOlderDedupl. Returns (servers before, servers removed).</summary>
    public static async Task<(int, int)> DedupServerList(Config config, string subid)
    {
        var all = await AppManager.Instance.ProfileItems(subid);
        if (!config.GuiItem.KeepOlderDedupl) all.Reverse();
        var seen = new HashSet<string>();
        var dups = all.Where(p =>
        {
            var plain = Plain(p);
            var key = JsonUtils.Serialize(new { plain.ConfigType, plain.Address, plain.Port, plain.Id, plain.Password, plain.Username, plain.Security,
                plain.Flow, Network = plain.GetNetwork(), plain.HeaderType, plain.RequestHost, plain.Path, plain.StreamSecurity, plain.Sni,
                plain.PublicKey, plain.ShortId, plain.PrivateKey }, false, true);
            return !seen.Add(key);
        }).ToList();
        if (dups.Count > 0) await RemoveServers(config, dups);
        return (all.Count, dups.Count);
    }

    /// <summary>Makes a stored server the active one (no engine start). 0 when it exists.</summary>
    public static async Task<int> SetDefaultServerIndex(Config config, string? indexId)
    {
        if (indexId.IsNotEmpty() is false || await AppManager.Instance.GetProfileItem(indexId) is null) return -1;
        config.IndexId = indexId!;
        return await SaveConfig(config);
    }

    // ---- subscriptions --------------------------------------------------------------------------

    /// <summary>Stores a subscription by Id (new Id when empty; Sort 0 puts it last).</summary>
    public static async Task<int> AddSubItem(Config config, SubItem item)
    {
        if (item.Id.Length == 0) item.Id = Utils.GetGuid(false);
        if (item.Sort <= 0) item.Sort = await NextSort("SubItem");
        return await Try(c => SQLiteHelper.Exec(c, "INSERT OR REPLACE INTO SubItem (Id, Sort, Data) VALUES (@p0, @p1, @p2)",
            item.Id, item.Sort, JsonUtils.Serialize(item, false, false)));
    }

    /// <summary>Removes a subscription and its servers.</summary>
    public static async Task<int> DeleteSubItem(Config config, string id)
    {
        if (string.IsNullOrEmpty(id)) return -1;
        await RemoveServers(config, await AppManager.Instance.ProfileItems(id));
        return await Try(c => SQLiteHelper.Exec(c, "DELETE FROM SubItem WHERE Id = @p0", id));
    }

    // ---- routing and DNS ------------------------------------------------------------------------

    /// <summary>The active routing rule set; an empty one is created the first time.</summary>
    public static async Task<RoutingItem?> GetDefaultRouting(Config config)
    {
        var item = await SQLiteHelper.Instance.RunAsync(c => SQLiteHelper.Query(c,
            "SELECT Data FROM RoutingItem WHERE IsActive = 1 ORDER BY rowid LIMIT 1", r => JsonUtils.Deserialize<RoutingItem>(r.GetString(0))).FirstOrDefault());
        if (item is not null) return item;
        item = new RoutingItem { Id = Utils.GetGuid(false), Remarks = "default", IsActive = true };
        return await SaveRoutingItem(config, item) == 0 ? item : null;
    }

    public static Task<int> SaveRoutingItem(Config config, RoutingItem item)
    {
        if (item.Id.Length == 0) item.Id = Utils.GetGuid(false);
        return Try(c => SQLiteHelper.Exec(c, "INSERT OR REPLACE INTO RoutingItem (Id, IsActive, Data) VALUES (@p0, @p1, @p2)",
            item.Id, item.IsActive ? 1 : 0, JsonUtils.Serialize(item, false, false)));
    }

    /// <summary>The built-in DNS settings: encrypted remote DNS through the proxy, plain direct DNS.</summary>
    public static SimpleDNSItem InitBuiltinSimpleDNS() => new()
    {
        RemoteDNS = "https://cloudflare-dns.com/dns-query",
        DirectDNS = "https://dns.google/dns-query",
        BootstrapDNS = "1.1.1.1",
        Strategy4Proxy = "UseIPv4",
        Strategy4Freedom = "UseIP",
        FakeIP = false,
        BlockBindingQuery = true,
        ParallelQuery = false,
        ServeStale = true,
        AddCommonHosts = true,
    };
}
