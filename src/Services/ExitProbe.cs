using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Per-node exit identity (country + egress IP) for the location-first node list.
///
/// Each node's SOCKS inbound is brought up in isolation — the same per-node path as a
/// TCP ping, via <see cref="CoreManager.LoadCoreConfigSpeedtest"/>, which writes that
/// node's own runtime config and starts its own process — and the exit IP is read
/// through that single socks port.
///
/// Runs in the background after Test All, and on demand from the detail pane. Only one
/// sweep runs at a time; a failing batch is logged and the sweep goes on.
/// </summary>
public static class ExitProbe
{
    /// <summary>
    /// One permit. WaitAsync(0) makes a second caller return at once instead of queueing behind a
    /// running sweep.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>True while a probe sweep holds the gate. The ping layer reads this to
    /// yield its turn.</summary>
    public static bool Running { get; private set; }

    /// <summary>
    /// Tried in order, and the first answer with both an IP and a two-letter country wins. Each
    /// parser maps that service's own field names.
    /// </summary>
    private static readonly (string url, Func<JsonNode, (string? ip, string? cc)> parse)[] Services =
    {
        ("https://api.ip.sb/geoip", j => (j["ip"]?.ToString(), j["country_code"]?.ToString())),
        ("http://ip-api.com/json/?fields=status,countryCode,query", j => (j["query"]?.ToString(), j["countryCode"]?.ToString())),
        ("https://api.country.is/", j => (j["ip"]?.ToString(), j["country"]?.ToString())),
        ("https://ipwho.is/", j => (j["ip"]?.ToString(), j["country_code"]?.ToString())),
    };

    public static async Task<(string Ip, string Cc)?> LookupAsync(int port, CancellationToken ct = default)
    {
        // ConnectTimeout bounds the SOCKS connect. The 14 s client timeout bounds each whole
        // request, so a dead service costs at most about 14 s before the next one is tried.
        using var h = new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
            UseProxy = true,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        };
        using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(14) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.5");
        foreach (var (url, parse) in Services)
        {
            try
            {
                // A timeout, HTTP error, bad JSON or missing field all fall through to the next
                // service. Only cancellation of the caller's token propagates.
                var body = await c.GetStringAsync(url, ct);
                var (ip, cc) = parse(JsonNode.Parse(body)!);
                // Upper-casing makes "de" and "DE" record the same code.
                if (cc is { Length: 2 } && !string.IsNullOrEmpty(ip))
                    return (ip, cc.ToUpperInvariant());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* try the next service */ }
        }
        // Nothing is recorded on null, so the node stays in Missing() and is probed again next
        // sweep.
        return null;
    }

    /// <summary>Nodes whose exit identity isn't recorded yet.</summary>
    public static IEnumerable<ProfileItemModel> Missing() =>
        SatraCore.I.Profiles.ProfileItems.Where(p => !VelrelorState.I.Geo.ContainsKey(NetBadges.GeoKey(p)));

    public static async Task ProbeAsync(IEnumerable<ProfileItemModel>? which = null)
    {
        if (!await Gate.WaitAsync(0)) return;   // a sweep is already running
        Running = true;
        try
        {
            // Custom nodes are never probed.
            var nodes = (which ?? Missing()).Where(p => p.ConfigType != EConfigType.Custom).ToList();
            var ids = nodes.Select(n => n.IndexId).ToList();
            // The early return still runs the finally below, so the gate is released.
            if (ids.Count == 0) return;
            // The isolated-process path needs the service rows;
            // ProfileItems only carries the ProfileItemModel projection.
            var items = await AppManager.Instance.GetProfileItemsByIndexIdsAsMap(ids);
            // IndexId must be unique among these nodes, or ToDictionary throws before any batch
            // starts.
            var keys = nodes.ToDictionary(p => p.IndexId, NetBadges.GeoKey);
            // Each batch starts one engine with one inbound per node. For example, 50 nodes give
            // batches of 24, 24 and 2.
            foreach (var batch in nodes.Chunk(24))
            {
                List<ServerTestItem> tests = new();
                // QueueNum restarts at 0 for every batch's engine.
                var q = 0;
                foreach (var p in batch)
                {
                    if (!items.TryGetValue(p.IndexId, out var item)) continue;
                    // Complex types are exempt from the port check.
                    if ((!item.ConfigType.IsComplexType() && item.Port <= 0)) continue;
                    tests.Add(new ServerTestItem
                    {
                        IndexId = p.IndexId,
                        Address = item.Address,
                        Port = item.Port,
                        ConfigType = item.ConfigType,
                        QueueNum = q++,
                        Profile = item,
                        CoreType = AppManager.Instance.GetCoreType(item, item.ConfigType),
                    });
                }
                if (tests.Count == 0) continue;

                ProcessService? svc = null;
                try
                {
                    svc = await CoreManager.Instance.LoadCoreConfigSpeedtest(tests);
                    // A null service ends the whole sweep, not only this batch. Results recorded
                    // so far are still saved below.
                    if (svc == null) break;                 // can't start an engine: stop the sweep
                    await Task.Delay(1200);                 // let the inbounds listen

                    // Parallel but capped.
                    await Parallel.ForEachAsync(tests.Where(x => x.AllowTest), new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 4
                    }, async (it, ct) =>
                    {
                    var r = await LookupAsync(it.Port, ct);
                    if (r is (string ip, string cc))
                    {
                        // Up to four lookups finish at once, so writes to Geo are serialised on
                        // the dictionary itself.
                        lock (VelrelorState.I.Geo)
                            VelrelorState.I.Geo[keys[it.IndexId]] = new ExitGeo
                            { Cc = cc, Ip = ip, At = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => { SatraCore.I.RaiseChanged(); });
                    }
                    });
                }
                catch (Exception ex) { Logging.SaveLog("velrelor exit probe", ex); }
                finally
                {
                    // The probe keeps its gate until the engine is gone.
                    if (svc != null) await svc.StopAsync();
                }
            }
            // Saved once per sweep, on the UI thread, after every batch or a break.
            Avalonia.Threading.Dispatcher.UIThread.Post(VelrelorState.Save);
        }
        finally
        {
            // Running is cleared before the gate opens, so a new sweep never sees it false while
            // it holds the gate.
            Running = false;
            Gate.Release();
        }
    }
}
