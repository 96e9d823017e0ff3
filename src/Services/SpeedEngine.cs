/*
 * Measures download throughput over one of three paths: direct, through the already connected
 * tunnel, or through a temporary core started just for a chosen profile. RunAsync picks the path
 * and builds one HttpClient over it. It then probes the test URLs in order until one returns
 * success. Next it runs Streams parallel download loops until the window expires, while a sampler
 * reports smoothed Mbps and progress every 200 ms. The final average is returned and, for a named
 * profile, stored. Caller cancellation propagates as an exception; other failures come back as
 * Result.Error. Any temporary core is stopped on every exit path.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Real achieved throughput, not a latency ping. Four parallel streams to a test endpoint,
/// bytes counted as they actually cross the tunnel, shown live.
///
/// The numbers are measured against public test files. It is a comparable "best case this
/// route can move", which is what a chooser needs: server A 23 Mbps vs server B 80 Mbps.
/// Absolute values depend on the test host.
/// </summary>
public static class SpeedEngine
{
    // Tried in order until one answers.
    public static readonly string[] Urls =
    [
        "https://speed.cloudflare.com/__down?bytes=25000000",
        "https://cachefly.cachefly.net/100mb.test",
        "https://proof.ovh.net/files/100Mb.dat",
        "http://speedtest.tele2.net/100MB.zip"
    ];

    /// <summary>
    /// Each stream is a separate download loop with its own 64 KiB buffer, all adding to one shared
    /// byte counter.
    /// </summary>
    public const int Streams = 4;
    public static readonly TimeSpan Duration = TimeSpan.FromSeconds(10);

    public sealed class Result
    {
        /// <summary>
        /// -1 means no rate was measured; it is replaced only on a successful run, which leaves
        /// Error null.
        /// </summary>
        public double Mbps = -1;
        public string? Error;
        /// <summary>
        /// One of "vpn", "direct" or "server", naming the path the bytes took.
        /// </summary>
        public string? Via;
        /// <summary>
        /// Total bytes received by all streams during the window; it stays 0 on early failures.
        /// </summary>
        public long Bytes;
    }

    /// <summary>
    /// What is being tested, how it is sent, and the measurement window.
    ///
    /// Null profile means "the connection already established" — nothing to spin up, the
    /// measurement just rides the exit the user is on. A profile that differs from that exit
    /// gets its own core and the socket is pointed at it, so the test sees that server's
    /// path rather than whatever happens to be connected.
    ///
    /// Duration falls back to <see cref="Duration"/>; a shorter window lets more than one
    /// server be measured before one is picked.
    /// </summary>
    public static async Task<Result> RunAsync(ProfileItemModel? p, Action<double, double> onSample,
        CancellationToken ct, TimeSpan? duration = null)
    {
        ProcessService? core = null;
        IWebProxy? proxy = null;
        var result = new Result();
        try
        {
            // Reuse the live tunnel only when it is On and the profile is null or the active one.
            // The active profile while not On falls through to its own temporary core, and a null
            // profile while not On is measured direct.
            if (p == null || (SatraCore.I.Phase == ConnPhase.On && p.IndexId == SatraCore.I.Active?.IndexId))
            {
                if (SatraCore.I.Phase == ConnPhase.On)
                {
                    proxy = new WebProxy($"socks5://{IPAddress.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}");
                    result.Via = "vpn";
                }
                else
                {
                    result.Via = "direct";
                }
            }
            else
            {
                // The full stored profile is loaded by id; the passed model supplies only address,
                // port and config type.
                var item = await AppManager.Instance.GetProfileItem(p.IndexId);
                if (item == null)
                {
                    result.Error = "server not found";
                    return result;
                }
                var test = new ServerTestItem
                {
                    IndexId = p.IndexId,
                    Address = p.Address,
                    Port = p.Port,
                    ConfigType = p.ConfigType,
                    Profile = item,
                    CoreType = AppManager.Instance.GetCoreType(item, p.ConfigType),
                    AllowTest = true
                };
                // A null return means no core could be started for this server; the finally block
                // has nothing to stop in that case.
                core = await CoreManager.Instance.LoadCoreConfigSpeedtest(test);
                if (core == null)
                {
                    result.Error = "could not start core for this server";
                    return result;
                }
                // Short pause so the new core is listening before the first request; it still
                // honors cancellation.
                await Task.Delay(900, ct);
                // Uses test.Port as it stands after LoadCoreConfigSpeedtest has run, not
                // necessarily the server's own port.
                proxy = new WebProxy($"socks5://{IPAddress.Loopback}:{test.Port}");
                result.Via = "server";
            }

            using var http = new HttpClient(new SocketsHttpHandler
            {
                Proxy = proxy,
                UseProxy = proxy != null,
                ConnectTimeout = TimeSpan.FromSeconds(6),
                MaxConnectionsPerServer = 8,
                AutomaticDecompression = DecompressionMethods.None
            })
            {
                // No client-wide timeout: only the probe token and the measurement window end
                // requests, so a long download is not cut off mid-window.
                Timeout = Timeout.InfiniteTimeSpan
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SatraN/1.4");

            string? url = null;
            string? last = null;
            foreach (var candidate in Urls)
            {
                // Each candidate gets at most 6 seconds, linked to the caller's token, so four
                // dead hosts cost roughly 24 seconds before giving up.
                using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probe.CancelAfter(TimeSpan.FromSeconds(6));
                try
                {
                    // Only the headers are awaited, and disposing the response drops the body, so
                    // the probe is cheap.
                    using var head = await http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead, probe.Token);
                    if (head.IsSuccessStatusCode)
                    {
                        url = candidate;
                        break;
                    }
                    last = $"HTTP {(int)head.StatusCode}";
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    last = "timeout";
                }
                catch (HttpRequestException ex)
                {
                    last = ex.InnerException?.Message ?? ex.Message;
                }
            }
            if (url == null)
            {
                // last holds the failure of the final candidate tried, for example "HTTP 403" or
                // "timeout".
                result.Error = (proxy != null ? "no route through the tunnel: " : "no internet: ") + last;
                return result;
            }

            long total = 0;
            var sw = Stopwatch.StartNew();
            using var win = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var span = duration ?? Duration;
            win.CancelAfter(span);

            var streams = Enumerable.Range(0, Streams).Select(_ => Task.Run(async () =>
            {
                var buf = new byte[65536];
                // Each stream downloads the whole file repeatedly until the window ends, so a file
                // shorter than the window does not stop the count.
                while (!win.IsCancellationRequested)
                {
                    try
                    {
                        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, win.Token);
                        if (!res.IsSuccessStatusCode)
                        {
                            // A non-success reply waits 300 ms before retrying instead of
                            // spinning.
                            await Task.Delay(300, win.Token);
                            continue;
                        }
                        await using Stream s = await res.Content.ReadAsStreamAsync(win.Token);
                        int n;
                        while ((n = await s.ReadAsync(buf, win.Token)) > 0)
                        {
                            Interlocked.Add(ref total, n);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        // Any other failure also retries after 300 ms; if the window closes during
                        // that wait, the stream ends.
                        try
                        {
                            await Task.Delay(300, win.Token);
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            })).ToArray();

            double smooth = 0;
            long lastBytes = 0;
            double lastTime = 0;
            while (!win.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(200, win.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                var t = sw.Elapsed.TotalSeconds;
                var now = Interlocked.Read(ref total);
                // Bits received since the last sample over the elapsed interval, with a 50 ms
                // floor. Example: 2,500,000 bytes in 0.2 s gives 20,000,000 bits / 1e6 / 0.2 = 100
                // Mbps.
                var instant = checked((now - lastBytes) * 8L) / 1e6 / Math.Max(0.05, t - lastTime);
                // Exponential smoothing, with the first nonzero sample as the seed. With smooth
                // 100 and instant 60, the next value is 65 + 21 = 86.
                smooth = smooth == 0 ? instant : smooth * 0.65 + instant * 0.35;
                lastBytes = now;
                lastTime = t;
                // Progress is elapsed time over the window, capped at 1.0 because sampling can run
                // slightly past it.
                onSample(smooth, Math.Min(1.0, t / span.TotalSeconds));
            }

            await Task.WhenAll(streams);
            // The window's own expiry does not throw here; only the caller's token does, and the
            // outer filter rethrows it.
            ct.ThrowIfCancellationRequested();

            result.Bytes = Interlocked.Read(ref total);
            // Fewer than 64 KiB in the whole window is reported as a failure, since no rate can be
            // read from it.
            if (result.Bytes < 65536)
            {
                result.Error = "connected, but almost no data arrived (blocked or very slow)";
                return result;
            }
            // Average over the whole run, including the wait for the streams to finish, with a 0.5
            // s floor. Example: 100,000,000 bytes in 10 s gives 80 Mbps.
            result.Mbps = checked(result.Bytes * 8L) / 1e6 / Math.Max(0.5, sw.Elapsed.TotalSeconds);
            if (p != null)
            {
                // Stored in megabytes per second rounded to two places, so 80 Mbps is saved as
                // 10.00. Nothing is stored for a run without a profile.
                ProfileExManager.Instance.SetTestSpeed(p.IndexId, (decimal)Math.Round(result.Mbps / 8.0, 2));
            }
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Anything unexpected is logged and returned as a Result with its message instead of
            // thrown.
            Logging.SaveLog("satra speed", ex);
            result.Error = ex.Message;
            return result;
        }
        finally
        {
            if (core != null)
            {
                // Runs on success, on error and on caller cancellation, so a temporary core never
                // outlives the test.
                await core.StopAsync();
            }
        }
    }
}
