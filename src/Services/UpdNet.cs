using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Transport for update/dl traffic: try the normal route first, then route through the VPN
/// tunnel (SOCKS inbound), then the hub at its origin IP (last resort, no DNS at all — DPI
/// blocks the domain, not the IP).
/// </summary>
public static class UpdNet
{
    public const string HubDl = "https://hub.example:2097/satra/dl/";
    public static readonly string HubOrigin = Environment.GetEnvironmentVariable("SATRA_HUB_ORIGIN") ?? "203.0.113.10";

    // Bounded connect (7s) so dead paths falling through the ladder don't each wait the OS SYN window.
    static HttpClient Make(IWebProxy proxy, bool origin = false)
    {
        SocketsHttpHandler h = new()
        {
            Proxy = proxy,
            UseProxy = proxy != null,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(7),
        };
        if (origin)
        {
            h.ConnectCallback = async (ctx, ct) =>
            {
                // The hub host is dialed at its origin IP; any other host is dialed as requested.
                string host = ctx.DnsEndPoint.Host == "hub.example" ? HubOrigin : ctx.DnsEndPoint.Host;
                Socket s = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await s.ConnectAsync(host, ctx.DnsEndPoint.Port, ct);
                    return new NetworkStream(s, ownsSocket: true);
                }
                catch
                {
                    // The socket is disposed here by hand because the NetworkStream that would own
                    // it was never created.
                    s.Dispose();
                    throw;
                }
            };
        }
        // This ceiling is looser than the per-route windows set by the callers, which normally end
        // a request first.
        HttpClient c = new(h) { Timeout = TimeSpan.FromMinutes(15) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Identity.App);
        return c;
    }

    static readonly HttpClient Direct = Make(null);
    static readonly HttpClient Origin = Make(null, origin: true);

    static HttpClient ViaProxy(int port)
    {
        // Rebuilt only when the SOCKS inbound port changes, so repeated pulls on the same port
        // share one client.
        if (_viaProxy == null || _proxyPort != port)
        {
            _viaProxy = Make(new WebProxy($"socks5://127.0.0.1:{port}"));
            _proxyPort = port;
        }
        return _viaProxy;
    }

    static HttpClient _viaProxy;
    static int _proxyPort;

    public static string LastRoute { get; private set; } = "";

    /// <summary>
    /// Read once when the type initializes; changing the variable later has no effect.
    /// </summary>
    static readonly bool BlockDirect = Environment.GetEnvironmentVariable("SATRA_TEST_BLOCK_DIRECT") == "1";

    static async IAsyncEnumerable<(string route, HttpClient client)> Routes(string url, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // normal: plain direct connection.
        if (!BlockDirect)
        {
            yield return ("direct", Direct);
        }
        // tunnel up: hub through the VPN's own SOCKS inbound.
        if (SatraCore.I.Phase == ConnPhase.On)
        {
            yield return ("proxy", ViaProxy(AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks)));
        }
        else
        {
            // No exposed SOCKS inbound while the tunnel is down. Bring up a temporary loopback
            // proxy and route the pull through it. It is disposed in the finally below, win or lose.
            TempProxy tp = null;
            // Cancellation still propagates, but any other failure to start the temporary proxy
            // just drops this route.
            try { tp = await TempProxy.AcquireAsync(null, true, ct); } catch (OperationCanceledException) { throw; } catch { }
            if (tp != null)
            {
                try
                {
                    // The finally runs when the caller moves to the next route or leaves its await
                    // foreach early, so the temporary proxy stays up only while this route is in
                    // use.
                    using var viaTemp = Make(new WebProxy($"socks5://127.0.0.1:{tp.Port}"));
                    yield return ("proxy-temp", viaTemp);
                }
                finally
                {
                    await tp.DisposeAsync();
                }
            }
        }
        // last resort: hub at its origin IP. DNS can't be poisoned because no DNS happens.
        // Only for hub urls.
        if (url.StartsWith(HubDl, StringComparison.Ordinal) || url.Contains("hub.example", StringComparison.Ordinal))
        {
            yield return ("hub-ip", Origin);
        }
    }

    /// <summary>
    /// Hub mirror url for a github release url; null for any other url.
    /// </summary>
    public static string HubMirror(string url)
    {
        if (!url.StartsWith("https://github.com/", StringComparison.Ordinal) || !url.Contains("/releases/", StringComparison.Ordinal))
        {
            return null;
        }
        return HubDl + "mirror/" + url["https://github.com/".Length..];
    }

    static bool Missing(Exception ex) =>
        ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound };

    // Mirror first, the original url as fallback. 404 = this url lacks the asset -> skip its
    // remaining routes and keep trying the next candidate.
    static string[] Candidates(string url)
    {
        string mirror = HubMirror(url);
        return mirror != null ? [mirror, url] : [url];
    }

    /// <summary>GET a text/small payload, trying each route (GUI updates.json etc.).</summary>
    public static async Task<string> GetStringAsync(string url, CancellationToken ct = default)
    {
        Exception last = null;
        foreach (string durl in Candidates(url))
        {
            try { return await GetStringOnceAsync(durl, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
        }
        throw last ?? new HttpRequestException("unreachable");
    }

    static async Task<string> GetStringOnceAsync(string url, CancellationToken ct)
    {
        Exception last = null;
        await foreach (var (route, client) in Routes(url, ct))
        {
            // 12s for the direct route, 20s for the others: a request that can't complete inside
            // that window falls through to the next route. (The ConnectCallback has its own 7s
            // bound; this is the whole-request ceiling.)
            try
            {
                using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(route == "direct" ? 12 : 20));
                string s = await client.GetStringAsync(url, cts.Token);
                LastRoute = route;
                Logging.SaveLog($"updnet {route} ok {url}");
                return s;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && !Missing(ex))
            {
                last = ex;
                Logging.SaveLog($"updnet {route} failed {url}: {ex.Message}");
            }
        }
        // last stays null only when no route was yielded, e.g. direct blocked, tunnel down, temp
        // proxy failed and the url is not a hub url.
        throw last ?? new HttpRequestException("unreachable");
    }

    /// <summary>Download to dest (atomic via .part), trying each route; progress in bytes.</summary>
    public static async Task DownloadAsync(string url, string dest, string sha256, IProgress<(long got, long? total)> progress, CancellationToken ct = default)
    {
        Exception last = null;
        foreach (string durl in Candidates(url))
        {
            try { await DownloadOnceAsync(durl, dest, sha256, progress, ct); return; }
            catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
        }
        throw last ?? new HttpRequestException("unreachable");
    }

    static async Task DownloadOnceAsync(string url, string dest, string sha256, IProgress<(long got, long? total)> progress, CancellationToken ct)
    {
        Exception last = null;
        await foreach (var (route, client) in Routes(url, ct))
        {
            string part = dest + ".part";
            try
            {
                // per-route stall bound: a dead hop must not sit forever before falling through to
                // the next route (tunnel vs hub). Timer rearmed on every received block — 25s without
                // a single byte = stalled route. Cancelling just fails this route and moves on.
                using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This first window also covers waiting for the response headers.
                stall.CancelAfter(TimeSpan.FromSeconds(25));
                using (HttpResponseMessage resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token))
                {
                    resp.EnsureSuccessStatusCode();
                    // Null when the server sends no Content-Length, so progress then reports an
                    // unknown total.
                    long? total = resp.Content.Headers.ContentLength;
                    await using Stream input = await resp.Content.ReadAsStreamAsync(stall.Token);
                    // File.Create truncates any .part left over from an earlier attempt.
                    await using FileStream output = File.Create(part);
                    byte[] buf = new byte[65536];
                    long got = 0;
                    int n;
                    while ((n = await input.ReadAsync(buf, stall.Token)) > 0)
                    {
                        // Rearmed after every block, so a slow download that keeps delivering
                        // bytes is never cut off; only 25s of silence is.
                        stall.CancelAfter(TimeSpan.FromSeconds(25));
                        await output.WriteAsync(buf.AsMemory(0, n), ct);
                        got += n;
                        progress?.Report((got, total));
                    }
                }
                // A null or empty sha256 skips verification. The hex comparison ignores case, so
                // either case is accepted.
                if (!string.IsNullOrEmpty(sha256))
                {
                    await using FileStream hs = File.OpenRead(part);
                    byte[] h = await System.Security.Cryptography.SHA256.HashDataAsync(hs, ct);
                    if (!Convert.ToHexString(h).ToLowerInvariant().Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("checksum mismatch");
                    }
                }
                // The .part stream is closed when the response block above ends, so the hash
                // covers the complete file and dest is replaced only after it matches.
                File.Move(part, dest, true);
                LastRoute = route;
                Logging.SaveLog($"updnet {route} ok {url}");
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && !Missing(ex))
            {
                last = ex;
                Logging.SaveLog($"updnet {route} failed {url}: {ex.Message}");
                // A failed route leaves no .part behind; a failed delete is ignored, and the next
                // route's File.Create truncates the file anyway.
                try { File.Delete(part); } catch { }
            }
        }
        throw last ?? new HttpRequestException("unreachable");
    }
}
