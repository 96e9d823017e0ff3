using System.IO;
using System.Net;
using System.Net.Http;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Velrelor;

namespace v2rayN.Desktop.Velrelor.Services;

// Tor's published list of exit relays, cached on disk for six hours. Loaded in the background:
// the table needs to be draggable and sortable on the first frame, not after a download.
public static class TorExits
{
    /// <summary>
    /// In-memory copy shared by IsKnownExit and GetAsync; it stays null until the file or a
    /// download has been read.
    /// </summary>
    private static List? _mem;
    private static string CachePath => Utils.GetConfigPath("tor-exits.txt");

    // Synchronous and cheap — called per row while sorting and painting. Reads only the cached
    // file, never the network, so "no data" reads as "no tor finding".
    public static bool IsKnownExit(string? ip)
    {
        if (string.IsNullOrEmpty(ip))
        {
            return false;
        }
        try
        {
            // The file is read once and its age is not checked here; refreshing is left to
            // GetAsync, which replaces _mem. Any read or parse error leaves _mem null and the
            // answer false.
            if (_mem is null && File.Exists(CachePath))
            {
                _mem = new List(ConfigAudit.ParseTorList(File.ReadAllText(CachePath)), File.GetLastWriteTimeUtc(CachePath));
            }
        }
        catch
        {
        }
        return _mem?.Set.Contains(ip) ?? false;
    }

    public static async Task<List> GetAsync(int? port, CancellationToken ct)
    {
        // Cache order is memory younger than six hours, then a file written within six hours, then
        // the network.
        if (_mem is not null && DateTime.UtcNow - _mem.At < TimeSpan.FromHours(6))
        {
            return _mem;
        }
        if (File.Exists(CachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) < TimeSpan.FromHours(6))
        {
            return _mem = new List(ConfigAudit.ParseTorList(await File.ReadAllTextAsync(CachePath, ct)), File.GetLastWriteTimeUtc(CachePath));
        }

        // Fetch through our own tunnel when there is one — if the user's network blocks this
        // domain, the direct route is exactly the route that cannot reach it.
        foreach (int? via in port is not null ? new[] { port, null } : new int?[] { null })
        {
            try
            {
                using var h = new SocketsHttpHandler
                {
                    ConnectTimeout = TimeSpan.FromSeconds(8),
                    UseProxy = via is not null,
                    Proxy = via is not null ? new WebProxy($"socks5://127.0.0.1:{via}") : null,
                };
                using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
                string list = await c.GetStringAsync("https://check.torproject.org/torbulkexitlist", ct);
                HashSet<string> set = ConfigAudit.ParseTorList(list);
                // A short list is taken for a wrong page rather than the real list, so the next
                // route is tried and the cached file is not overwritten.
                if (set.Count < 100)
                {
                    continue;
                }
                await File.WriteAllTextAsync(CachePath, list, ct);
                return _mem = new List(set, DateTime.UtcNow);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
            }
        }
        // Every route failed, and a file of any age is better than nothing.
        if (File.Exists(CachePath))
        {
            return _mem = new List(ConfigAudit.ParseTorList(await File.ReadAllTextAsync(CachePath, ct)), File.GetLastWriteTimeUtc(CachePath));
        }
        // This is not stored in _mem, and At = DateTime.MinValue fails every age check, so the
        // next call tries again.
        return new List(new HashSet<string>(), DateTime.MinValue);
    }

    public sealed record List(HashSet<string> Set, DateTime At);
}

// When the user's network no longer reaches their own provider, the subscription has to come
// through a tunnel instead. Try, in order: the running connection, then up to three saved
// servers, each through a short-lived core of its own.
public static class SubFallback
{
    /// <summary>
    /// Holds "active" when the running connection served the body, otherwise the Remarks of the
    /// server that did. It is written only on success, so a failed fetch leaves the previous value.
    /// </summary>
    public static string? LastVia;

    public static void Install() => SubscriptionHandler.FallbackFetch = FetchAsync;

    private static async Task<string?> FetchAsync(Func<IWebProxy, Task<string?>> attempt)
    {
        // The running connection costs nothing to try, so it goes before any server that needs a
        // core of its own.
        if (SatraCore.I.Phase == ConnPhase.On)
        {
            int port = AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks);
            var body = await attempt(new WebProxy($"socks5://127.0.0.1:{port}"));
            if (!string.IsNullOrEmpty(body))
            {
                LastVia = "active";
                return body;
            }
        }
        foreach (var pm in Candidates())
        {
            var body = await ThroughAsync(pm, attempt);
            if (!string.IsNullOrEmpty(body))
            {
                LastVia = pm.Remarks;
                return body;
            }
        }
        return null;
    }

    // Saved servers to fetch through: the active one first, then those that answered the last
    // ping, fastest first. Three at most — each failure costs a timeout.
    internal static IEnumerable<ProfileItemModel> Candidates()
    {
        // Custom configs are left out.
        var profiles = SatraCore.I.Profiles.ProfileItems.Where(p => p.ConfigType != ServiceLib.Enums.EConfigType.Custom).ToList();
        ProfileItemModel? act = SatraCore.I.Active;

        // An Ms of 0 or less counts as not measured.
        var measured = profiles.Where(p => PingEngine.I.Ms(p.IndexId) > 0).OrderBy(p => PingEngine.I.Ms(p.IndexId)).ToList();
        var order = new List<ProfileItemModel>();
        if (act is not null)
        {
            order.Add(act);
        }
        order.AddRange(measured.Where(p => p.IndexId != act?.IndexId));
        // Example: the active server plus one measured server makes two, so one unmeasured server
        // is appended in list order.
        if (order.Count < 3)
        {
            // Too few measured — the only way to learn whether a server lives is to use it.
            order.AddRange(profiles.Where(p => !order.Contains(p)).Take(3 - order.Count));
        }
        return order.Take(3);
    }

    private static async Task<string?> ThroughAsync(ProfileItemModel pm, Func<IWebProxy, Task<string?>> attempt)
    {
        var item = await AppManager.Instance.GetProfileItem(pm.IndexId);
        if (item is null)
        {
            return null;
        }
        var it = new ServiceLib.Models.Dto.ServerTestItem
        {
            IndexId = item.IndexId,
            Address = item.Address,
            Port = item.Port,
            ConfigType = item.ConfigType,
            QueueNum = 0,
            Profile = item,
            CoreType = AppManager.Instance.GetCoreType(item, item.ConfigType),
        };
        ServiceLib.Services.ProcessService? proc = null;
        try
        {
            proc = await CoreManager.Instance.LoadCoreConfigSpeedtest([it]);
            // If the core did not start, or the item is left with AllowTest false, this candidate
            // ends without a fetch.
            if (proc is null || !it.AllowTest)
            {
                return null;
            }
            // The core needs a moment to bind its port.
            await Task.Delay(900);
            return await attempt(new WebProxy($"socks5://127.0.0.1:{it.Port}"));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("velrelor sub fallback", ex);
            return null;
        }
        finally
        {
            // The core is stopped whether the fetch succeeded, came back empty or threw, so no
            // core outlives its attempt.
            if (proc is not null)
            {
                await proc.StopAsync();
            }
        }
    }
}

// Reads the provider's subscription headers: traffic quota, expiry, title and links.
public static class SubInfo
{
    /// <summary>
    /// Values prefixed "base64:" in any case are decoded as UTF-8. Plain values pass through
    /// unchanged, and bad base64 gives "" instead of an exception.
    /// </summary>
    public static string Decode(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return "";
        }
        if (!v.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
        {
            return v;
        }
        try
        {
            // 7 is the length of "base64:".
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v[7..]));
        }
        catch
        {
            return "";
        }
    }

    // The header is 64-bit seconds in practice, but nothing guarantees it and some panels send
    // milliseconds. 10^10 s is the year 2286 — no panel means that, so anything past it is ms.
    public static long ExpireUnixSeconds(long expire) => expire <= 10_000_000_000L ? expire : expire / 1000;

    // A missing header means "no data", never zero.
    public static async Task<SubMeta?> RefreshAsync(ServiceLib.Models.Entities.SubItem sub)
    {
        // The "http" prefix also admits https. Any other scheme returns null without touching
        // stored state.
        if (string.IsNullOrWhiteSpace(sub.Url) || !sub.Url.StartsWith("http"))
        {
            return null;
        }
        using var res = await Net.SendAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, sub.Url);
            Identity.AddTo(req);
            return req;
        });
        // HttpClient keeps content headers in a separate collection, so both are searched.
        string? Header(string k)
        {
            if (res.Headers.TryGetValues(k, out var v))
            {
                return v.FirstOrDefault();
            }
            if (res.Content.Headers.TryGetValues(k, out var c))
            {
                return c.FirstOrDefault();
            }
            return null;
        }
        var st = VelrelorState.I;
        var m = st.Subs.TryGetValue(sub.Id, out var x) ? x : st.Subs[sub.Id] = new SubMeta { FirstSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // On failure only Error and ErrorAt change. Quota, expiry and title from the last good
        // fetch stay.
        if (res is null || !res.IsSuccessStatusCode)
        {
            m.Error = res is null ? await NetReasonAsync(sub.Url) : HttpReason((int)res.StatusCode);
            m.ErrorAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            VelrelorState.Save();
            return null;
        }
        m.Error = null;
        var meta = st.Subs.TryGetValue(sub.Id, out var mx) ? mx : st.Subs[sub.Id] = new SubMeta { FirstSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        if (Header("Subscription-Userinfo") is { Length: > 0 } ui)
        {
            // Example: "upload=1; download=2; total=10; expire=1700000000". Keys match in any
            // case. A key that is unknown or has no whole-number value is skipped, and the old
            // field stays.
            foreach (var part in ui.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && long.TryParse(kv[1].Trim(), out var n))
                {
                    switch (kv[0].Trim().ToLowerInvariant())
                    {
                        case "upload": meta.Up = n; break;
                        case "download": meta.Down = n; break;
                        case "total": meta.Total = n; break;
                        case "expire": meta.Expire = ExpireUnixSeconds(n); break;
                    }
                }
            }
        }
        // An empty or missing title keeps the previous one. The fields below are overwritten, with
        // null or "" when the header is absent.
        meta.Title = Decode(Header("Profile-Title")) is { Length: > 0 } t ? t : meta.Title;
        meta.Announce = Decode(Header("Announce"));
        meta.SupportUrl = Header("Support-Url");
        meta.WebPage = Header("Profile-Web-Page-Url");
        // Several spellings exist; the panel uses the X-Velrelor* family.
        meta.RenewUrl = Header("X-Velrelor-Renew-Url") ?? Header("Sub-Expire-Button-Link");
        meta.HubBase = Header("X-Velrelor-Hub");
        meta.Fetched = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        VelrelorState.Save();
        return meta;
    }

    // "403 forbidden" means the provider refused us — not a broken proxy, so say so.
    public static string HttpReason(int code) => code switch
    {
        401 or 403 => L.F("sub_err_403", code),
        404 or 410 => L.F("sub_err_404", code),
        429 => L.S("sub_err_429"),
        402 => L.F("sub_err_http", code),
        >= 500 => L.F("sub_err_5xx", code),
        _ => L.F("sub_err_http", code),
    };

    // Why a request died with no status at all — say it out loud instead of guessing.
    public static async Task<string> NetReasonAsync(string url)
    {
        try
        {
            string host = new Uri(url).Host;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The name resolves, so the failure is reported as a timeout further down.
            if ((await System.Net.Dns.GetHostAddressesAsync(host, cts.Token)).Length == 0)
            {
                return L.S("sub_err_dns");
            }
        }
        catch (UriFormatException)
        {
            return L.S("sub_err_url");
        }
        catch
        {
            return L.S("sub_err_dns");
        }
        return L.S("sub_err_timeout");
    }

    /// <summary>
    /// fill is the larger of quota used and time elapsed, both 0..1. Example: 30 of 100 GB used
    /// gives 0.3. First seen 20 days ago with 10 days left gives a 30-day window and 1 - 10/30 ≈
    /// 0.67, so fill is 0.67.
    /// </summary>
    public static (double fill, string quota, string time) Describe(SubMeta m)
    {
        // Negative counters are clamped so they cannot lower the fill.
        long used = Math.Max(0, m.Up + m.Down);
        double quotaFill = m.Total > 0 ? Math.Clamp(used / (double)m.Total, 0, 1) : 0;
        double timeFill = 0;
        string timeText;
        if (m.Expire > 0)
        {
            long exp = ExpireUnixSeconds(m.Expire);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Rounded up for display, so 1.2 days left shows as 2.
            long left = exp - now;
            // Without FirstSeen the window is taken to start 30 days ago. A FirstSeen in the
            // future is clamped to now.
            long start = m.FirstSeen > 0 ? Math.Min(m.FirstSeen, now) : now - 30 * 86400;
            // At least 1, so an expiry at or before the start cannot divide by zero.
            long window = Math.Max(1, exp - start);
            timeFill = Math.Clamp(1 - Math.Max(0, left) / (double)window, 0, 1);
            // "0 days left" for both "expires tonight" and "expired weeks ago" is exactly the
            // lie this card exists to end.
            timeText = left <= 0 ? L.S("expired") : L.F("days_left", Math.Ceiling(left / 86400d));
        }
        else
        {
            timeText = L.S("no_expiry");
        }
        string quotaText;
        if (m.Total > 0)
        {
            // Overuse shows zero remaining rather than a negative amount.
            long remaining = Math.Max(0, m.Total - used);
            quotaText = L.F("quota_left", Ui.Bytes(remaining), Ui.Bytes(m.Total));
        }
        else
        {
            quotaText = used > 0 ? $"{Ui.Bytes(used)} {L.S("used")} · {L.S("unlimited")}" : L.S("unlimited");
        }
        return (Math.Max(quotaFill, timeFill), quotaText, timeText);
    }
}
