using System.Collections.Concurrent;
using ServiceLib;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace v2rayN.Desktop.Velrelor.Services;

public readonly record struct PingResult(PingStatus Status, int Ms);

/// <summary>A new full batch cancels the old one;
/// each node also has its own sequence number — the old result's Set() can neither overwrite nor
/// punch a hole in a node that is already in the new batch.</summary>
public sealed class PingEngine // batching: 20 per round,
{  // temp instances + stop before the next round (port conflicts)
    public static readonly PingEngine I = new();
    private CancellationTokenSource? _allCts;

    /// <summary>
    /// _res holds the shown result per node. _ver holds the sequence number of the run that last
    /// claimed each node.
    /// </summary>
    private readonly ConcurrentDictionary<string, PingResult> _res = new();
    private readonly ConcurrentDictionary<string, long> _ver = new();
    private long _seq;
    private int _active; // number of active batches
    private int _done;

    public event Action? Changed;

    /// <summary>A ping batch is running right now.</summary>
    public bool Running => Volatile.Read(ref _active) > 0;
    /// Sweep progress: done (out of total) nodes. Total moves only when a
    /// sweep of more than one node starts.
    public int Total { get; private set; }

    public int Done => Volatile.Read(ref _done);

    /// <summary>State + latency of a node from the last ping. Pending nodes return Status=Pending.</summary>
    public PingResult Get(string? id) => id != null && _res.TryGetValue(id, out var r) ? r : default;

    /// <summary>State of a node from the last ping: positive int = ms, -1 = timeout, 0 = pending, not yet pinged.</summary>
    public int Ms(string? id) => Get(id).Status switch
    {
        PingStatus.Ok => Get(id).Ms,
        PingStatus.Timeout => -1,
        _ => 0,
    };

    public Task PingAllAsync(IList<ProfileItemModel> items)
    {
        // The cancelled sweep stops between chunks and probes. For nodes the new sweep shares, its
        // late results are already blocked by the newer sequence numbers.
        _allCts?.Cancel();
        _allCts = new();
        return RunAsync(items, _allCts.Token);
    }

    /// <summary>Pings a single node; a batch in flight keeps running, only this node's
    /// result is replaced by the new one.</summary>
    public Task PingOneAsync(ProfileItemModel p) => RunAsync([p], CancellationToken.None);

    private async Task RunAsync(IList<ProfileItemModel> items, CancellationToken ct)
    {
        // custom-config nodes are skipped
        var list = items.Where(p => !string.IsNullOrEmpty(p.IndexId) && p.ConfigType != EConfigType.Custom).ToList();
        if (list.Count == 0) return;

        var mine = new Dictionary<string, long>();
        foreach (var p in list)
        {
            // Every claim gets a larger number than all earlier ones, so a later run always wins
            // Current().
            var s = Interlocked.Increment(ref _seq);
            _ver[p.IndexId] = s; mine[p.IndexId] = s; _res[p.IndexId] = new(PingStatus.Pending, 0);
        }
        Interlocked.Increment(ref _active);
        if (list.Count > 1) { Total = list.Count; Volatile.Write(ref _done, 0); } // a one-node ping must not reset the sweep counter
        Changed?.Invoke();

        try
        {
            foreach (var batch in list.Chunk(20))   // 20 temporary xray cores at a time
            {
                // Checked only between chunks; a chunk in progress reacts to the token inside
                // RunBatchAsync.
                if (ct.IsCancellationRequested) break;
                await RunBatchAsync(batch, mine, ct);
            }
        }
        finally
        {
            foreach (var p in list)
            {
                // Only nodes this run still owns are finalised. A node still Pending becomes
                // Timeout, or goes back to default (as for an unknown id) when the sweep was
                // cancelled.
                if (Current(p.IndexId, mine))
                {
                    if (Get(p.IndexId).Status == PingStatus.Pending)
                        _res[p.IndexId] = ct.IsCancellationRequested ? default : new(PingStatus.Timeout, 0);
                }
            }
            Interlocked.Decrement(ref _active);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// mine[id] always exists here, because it is called only with ids from this run's list.
    /// </summary>
    private bool Current(string id, Dictionary<string, long> mine) => _ver.TryGetValue(id, out var v) && v == mine[id];

    private async Task RunBatchAsync(ProfileItemModel[] batch, Dictionary<string, long> mine, CancellationToken ct)
    {
        // temp proxy, one per node
        var profiles = await AppManager.Instance.GetProfileItemsByIndexIdsAsMap(batch.Select(b => b.IndexId).ToList());
        // Nodes missing from the map get no probe. They stay Pending until RunAsync's finally
        // turns them into Timeout.
        var items = batch.Where(p => profiles.ContainsKey(p.IndexId))
            .Select((p, i) =>
            {
                var it = profiles[p.IndexId];
                return new ServerTestItem
                {
                    IndexId = p.IndexId, Address = p.Address, Port = p.Port, ConfigType = p.ConfigType,
                    QueueNum = i, Profile = it, CoreType = AppManager.Instance.GetCoreType(it, p.ConfigType),
                    AllowTest = true,
                };
            }).ToList();

        ProcessService? proc = null;
        try
        {
            proc = await CoreManager.Instance.LoadCoreConfigSpeedtest(items);
            // No core could start, so every node in the chunk counts as failed.
            if (proc == null) { foreach (var it in items) Set(it.IndexId, mine, -1); return; }

            // Cancelling during this wait throws OperationCanceledException, which is caught
            // below. The core is still stopped in finally.
            await Task.Delay(800, ct);   // give the temp cores time to start
            // Every node of the chunk, at most 20, is probed at once.
            await Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = items.Count, CancellationToken = ct },
                async (it, ict) =>
                {
                    int ms;
                    try
                    {
                        // measured through the temp proxy → xray → the node's own link
                        ms = it.AllowTest
                            ? await ConnectionHandler.GetRealPingTime(new System.Net.WebProxy($"socks5://{Global.Loopback}:{it.Port}"), ict)
                            : -1;
                    }
                    catch (OperationCanceledException) { return; }
                    catch { ms = -1; }
                    Set(it.IndexId, mine, ms);
                });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("velrelor ping", ex);
        }
        finally
        {
            // Stopping before the next chunk frees the loopback ports that the next temporary
            // cores bind.
            if (proc != null) await proc.StopAsync();
        }
    }

    private void Set(string id, Dictionary<string, long> mine, int ms)
    {
        if (!Current(id, mine)) return;
        // Only 1 to 9999 ms counts as Ok; for example 0 or 10000 both become Timeout.
        _res[id] = ms is > 0 and < 10000 ? new(PingStatus.Ok, ms) : new(PingStatus.Timeout, 0);
        // The stored delay is capped only below: non-positive values become -1, while 12000 is
        // kept even though _res shows Timeout.
        ProfileExManager.Instance.SetTestDelay(id, ms > 0 ? ms : -1);
        // Counts every settled node from any run, including one-node pings.
        Interlocked.Increment(ref _done);
        Changed?.Invoke();
    }
}
