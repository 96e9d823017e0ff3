/*
 * Keeps per-day traffic ledgers in VelrelorState.I.Usage, keyed by local date. Each PollAsync call
 * reads the Clash connection list and compares each flow's running upload and download totals with
 * the values saved in Last. It adds the growth to today's bucket through UsageModel.AddApp, and
 * every twelfth poll that completes also prunes old days. AddConfig writes per-config counters
 * into the same buckets under "u:" and "w:" keys. Span, Top and PerConfig read back the last N
 * days. Code here touches the shared Usage dictionary only under a lock on it; Last and the poll
 * flags are not locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dto = ServiceLib.Models.Dto;
using ServiceLib.Satra;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Per-app usage aggregation. Polls Clash /connections while connected, turns each
/// connection's per-flow upload/download counters into per-poll deltas, and credits them to the
/// process that opened the flow. Days are local-date buckets inside VelrelorState.Usage; pruned at 92 days.
/// </summary>
public static class UsageHistory
{
    /// <summary>flow id -> counters seen last poll (to compute deltas)</summary>
    private static readonly Dictionary<string, (ulong Up, ulong Down)> Last = new();
    /// <summary>
    /// Set while a poll is running, so a call that overlaps it returns at once instead of working
    /// on Last at the same time.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Counts only the polls that reach the end of the try block, so pruning runs every twelfth of
    /// those.
    /// </summary>
    private static int _pollCount;

    /// <summary>core display name: mihomo's "process", falling back to the full path's file name</summary>
    public static string AppName(Dto.MetadataItem m) =>
        !string.IsNullOrEmpty(m.process) ? m.process
        : !string.IsNullOrEmpty(m.processPath) ? Path.GetFileName(m.processPath) : "";

    /// <summary>domain only, no port</summary>
    public static string Site(Dto.MetadataItem m)
    {
        var h = (!string.IsNullOrEmpty(m.host) ? m.host : m.sniffHost ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        // An empty value or an IP literal has no labels to shorten, so it is returned as is.
        if (h.Length == 0 || System.Net.IPAddress.TryParse(h, out _))
        {
            return h;
        }

        var p = h.Split('.');
        if (p.Length <= 2)
        {
            return h;
        }

        // Keeps three labels when the second-to-last label has at most 3 characters and the last
        // has exactly 2, so "a.b.co.uk" gives "b.co.uk". Otherwise it keeps two, so
        // "mail.google.com" gives "google.com".
        var tail = p.Length >= 3 && p[^2].Length <= 3 && p[^1].Length == 2 ? 3 : 2;
        return string.Join('.', p[^tail..]);
    }

    public static async Task PollAsync()
    {
        if (_busy)
        {
            return;
        }

        if (SatraCore.I.Phase != ConnPhase.On)
        {
            // Clearing the saved counters means no old values carry over. A flow seen again after
            // reconnecting is compared with (0,0).
            Last.Clear();
            return;
        }

        _busy = true;
        try
        {
            var conns = await ServiceLib.Manager.ClashApiManager.Instance.GetConnections();
            if (conns?.connections == null)
            {
                return;
            }

            // Bytes are credited to the local date of the poll, so a flow that runs past midnight
            // adds its later bytes to the new day.
            var day = DateTime.Today.ToString("yyyy-MM-dd");
            Dictionary<string, long> b;
            lock (VelrelorState.I.Usage)
            {
                if (!VelrelorState.I.Usage.TryGetValue(day, out b))
                {
                    VelrelorState.I.Usage[day] = b = new Dictionary<string, long>();
                }
            }

            var seen = new HashSet<string>();
            foreach (var c in conns.connections)
            {
                if (c.id == null || c.metadata == null)
                {
                    continue;
                }

                seen.Add(c.id);
                // For an unknown id, prev stays (0,0), so the first poll that sees a flow credits
                // its whole running total.
                Last.TryGetValue(c.id, out var prev);
                var du = c.upload >= prev.Up ? (long)(c.upload - prev.Up) : 0;
                var dw = c.download >= prev.Down ? (long)(c.download - prev.Down) : 0;
                // The new totals are saved before the zero check, so idle flows stay in Last.
                Last[c.id] = (c.upload, c.download);
                if (du + dw <= 0)
                {
                    continue;
                }

                var name = AppName(c.metadata);
                var site = Site(c.metadata);
                AppIdentity.Remember(name, c.metadata.processPath);
                lock (VelrelorState.I.Usage)
                {
                    UsageModel.AddApp(b, name, site, du, dw);
                }
            }

            // forget flows that closed
            foreach (var k in Last.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                // Ids that were not in this response are dropped, so Last only tracks live flows.
                // The keys are copied with ToList because the dictionary cannot change while it is
                // being enumerated.
                Last.Remove(k);
            }

            if (++_pollCount % 12 == 0)
            {
                Prune();
            }
        }
        catch (Exception e)
        {
            ServiceLib.Common.Logging.SaveLog("satra usage", e);
        }
        finally
        {
            // Runs on the early return and on exceptions too, so one failed poll does not block
            // all later ones.
            _busy = false;
        }
    }

    /// <summary>92-day window, and a per-day cap applied by UsageModel.Prune.</summary>
    private static void Prune()
    {
        // A plain ordinal comparison is enough because yyyy-MM-dd strings sort in date order. The
        // day exactly 92 days back is kept.
        var cut = DateTime.Today.AddDays(-92).ToString("yyyy-MM-dd");
        lock (VelrelorState.I.Usage)
        {
            foreach (var k in VelrelorState.I.Usage.Keys.Where(k => string.CompareOrdinal(k, cut) < 0).ToList())
            {
                VelrelorState.I.Usage.Remove(k);
            }

            foreach (var b in VelrelorState.I.Usage.Values)
            {
                // Also trims every remaining day to at most 500 entries.
                UsageModel.Prune(b, 500);
            }
        }
    }

    #region aggregate queries (TAB Usage)

    /// <summary>snapshot copies of the last N days, safe to aggregate off the UI thread</summary>
    private static List<Dictionary<string, long>> Span(int days)
    {
        var list = new List<Dictionary<string, long>>();
        lock (VelrelorState.I.Usage)
        {
            for (var i = 0; i < days; i++)
            {
                // Counts back from today: days=1 covers today only, and days with no data are
                // skipped, so the list can be shorter than days.
                if (VelrelorState.I.Usage.TryGetValue(DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd"), out var b))
                {
                    // Copies each day under the lock, so callers can work on the copy without
                    // holding it.
                    list.Add(new Dictionary<string, long>(b));
                }
            }
        }

        return list;
    }

    public static UsageModel.AppTotals AppTotals(string app, int days) => UsageModel.App(Span(days), app);

    public static List<UsageModel.HostRow> AppHosts(string app, int days, int take = 50) =>
        UsageModel.Hosts(Span(days), app, take);

    /// <summary>top entries of the given key kind over the span</summary>
    public static List<(string Name, long Total)> Top(char kind, int days, string? filter = null, int take = 30)
    {
        var tally = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Span(days))
        {
            foreach (var (k, v) in d)
            {
                if (k.Length > 2 && k[0] == kind)
                {
                    // Strips the two-character prefix and sums across days without regard to case,
                    // so names that differ only in case are combined.
                    tally[k[2..]] = tally.GetValueOrDefault(k[2..]) + v;
                }
            }
        }

        // The filter is trimmed and matched as a case-insensitive substring. Results are sorted by
        // total, largest first, and then cut to take.
        return tally.Where(kv => string.IsNullOrWhiteSpace(filter) ||
                                 kv.Key.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(kv => kv.Value).Take(take).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// Credit bytes to a proxy config, on the same day-bucketed ledger.
    /// Keys "u:&lt;configId&gt;"/"w:&lt;configId&gt;".
    /// </summary>
    public static void AddConfig(string id, long up, long down)
    {
        // Skips when the sum is not positive. Inside, only the positive direction is written.
        if (string.IsNullOrEmpty(id) || up + down <= 0)
        {
            return;
        }

        var day = DateTime.Today.ToString("yyyy-MM-dd");
        lock (VelrelorState.I.Usage)
        {
            if (!VelrelorState.I.Usage.TryGetValue(day, out var b))
            {
                VelrelorState.I.Usage[day] = b = new Dictionary<string, long>();
            }

            if (up > 0)
            {
                b["u:" + id] = b.GetValueOrDefault("u:" + id) + up;
            }

            if (down > 0)
            {
                b["w:" + id] = b.GetValueOrDefault("w:" + id) + down;
            }

            // remember a display label for this id even if the profile gets deleted later
            try
            {
                // A label is stored only once per id, and only when the active profile has that
                // id. The value is Remarks and Subid separated by a tab.
                if (!VelrelorState.I.UsageNames.ContainsKey(id) && SatraCore.I.Active is { } p && p.IndexId == id)
                {
                    VelrelorState.I.UsageNames[id] = $"{p.Remarks}\t{p.Subid}";
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>Totals over the span, keyed by config id.</summary>
    public static Dictionary<string, (long Up, long Down)> PerConfig(int days)
    {
        var tally = new Dictionary<string, (long Up, long Down)>();
        lock (VelrelorState.I.Usage)
        {
            for (var i = 0; i < days; i++)
            {
                if (!VelrelorState.I.Usage.TryGetValue(DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd"), out var b))
                {
                    continue;
                }

                foreach (var (k, v) in b)
                {
                    // Only keys with the config prefixes "u:" or "w:" count here; other keys in
                    // the bucket are ignored.
                    if (k.Length < 3 || k[1] != ':' || (k[0] != 'u' && k[0] != 'w'))
                    {
                        continue;
                    }

                    var id = k[2..];
                    var cur = tally.GetValueOrDefault(id);
                    // Adds to Up or Down depending on the prefix. The sum runs over the live
                    // buckets while the lock is held, with no copy.
                    tally[id] = k[0] == 'u' ? (cur.Up + v, cur.Down) : (cur.Up, cur.Down + v);
                }
            }
        }

        return tally;
    }

    #endregion
}
