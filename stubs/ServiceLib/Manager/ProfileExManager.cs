// Stand-in for the engine library: ServiceLib.Manager.ProfileExManager, per-server test results (delay, speed),
// kept in memory for the list rows (ProfileItemModel.Delay/SpeedVal) and written through to guiNDB.db.
using System.Collections.Concurrent;
using System.Globalization;
using ServiceLib.Helper;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

public sealed class ProfileExManager
{
    public static ProfileExManager Instance { get; } = new();

    private readonly Lazy<ConcurrentDictionary<string, ProfileExItem>> _items = new(() => new(SQLiteHelper.Instance.RunAsync(c =>
        SQLiteHelper.Query(c, "SELECT IndexId, Delay, Speed FROM ProfileExItem", r => new ProfileExItem
        {
            IndexId = r.GetString(0), Delay = r.GetInt32(1),
            Speed = decimal.Parse(r.GetString(2), CultureInfo.InvariantCulture),
        })).GetAwaiter().GetResult().ToDictionary(x => x.IndexId)));

    private ConcurrentDictionary<string, ProfileExItem> Items => _items.Value;

    /// <summary>The results for one server (zeros when never tested).</summary>
    public ProfileExItem Get(string? indexId)
        => indexId is not null && Items.TryGetValue(indexId, out var x) ? x : new ProfileExItem { IndexId = indexId ?? "" };

    /// <summary>Stores a delay in ms (-1 = failed).</summary>
    public Task SetTestDelay(string indexId, int delay) => Save(indexId, x => x.Delay = delay);

    /// <summary>Stores a download speed in MB/s.</summary>
    public Task SetTestSpeed(string indexId, decimal speed) => Save(indexId, x => x.Speed = speed);

    private Task Save(string indexId, Action<ProfileExItem> set)
    {
        var item = Items.GetOrAdd(indexId, id => new ProfileExItem { IndexId = id });
        set(item);
        return SQLiteHelper.Instance.RunAsync(c => SQLiteHelper.Exec(c,
            "INSERT OR REPLACE INTO ProfileExItem (IndexId, Delay, Speed) VALUES (@p0, @p1, @p2)",
            item.IndexId, item.Delay, item.Speed.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Forgets the results of removed servers.</summary>
    public Task Remove(IEnumerable<string> indexIds)
    {
        var ids = indexIds.ToList();
        foreach (var id in ids) Items.TryRemove(id, out _);
        return SQLiteHelper.Instance.RunAsync(c => ids.Sum(id => SQLiteHelper.Exec(c, "DELETE FROM ProfileExItem WHERE IndexId = @p0", id)));
    }
}
