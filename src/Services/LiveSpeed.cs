/*
 * Measures download speed through one profile. RunAsync loads the stored profile and starts a
 * speedtest core for it. It then streams a download through a local SOCKS5 proxy from the first
 * URL that answers with a success status. While reading, it reports smoothed Mbps samples and
 * progress. After Duration it returns the average Mbps and stores the result. Failures return -1,
 * and the core is stopped once it has been loaded.
 */
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using System.Diagnostics;
using System.Net.Http;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace v2rayN.Desktop.Velrelor.Services;

public static class LiveSpeed
{
    /// <summary>
    /// The URLs are tried in this order, and the first response with a success status is used.
    /// </summary>
    public static readonly string[] Urls =
    [
        "https://speed.cloudflare.com/__down?bytes=50000000",
        "https://cachefly.cachefly.net/100mb.test",
    ];

    /// <summary>
    /// This is the read window. The client timeout is set to this plus 8 s, so 16 s in total.
    /// </summary>
    public static readonly TimeSpan Duration = TimeSpan.FromSeconds(8);

    public static async Task<double> RunAsync(ProfileItemModel p, Action<double, double> onSample, CancellationToken ct)
    {
        var profile = await AppManager.Instance.GetProfileItem(p.IndexId);
        if (profile is null)
        {
            return -1;
        }

        var item = new ServerTestItem
        {
            IndexId = p.IndexId,
            Address = p.Address,
            Port = p.Port,
            ConfigType = p.ConfigType,
            Profile = profile,
            CoreType = AppManager.Instance.GetCoreType(profile, p.ConfigType),
            AllowTest = true
        };

        var core = await CoreManager.Instance.LoadCoreConfigSpeedtest(item);
        if (core is null)
        {
            return -1;
        }

        try
        {
            // Cancelling ct here, or later, lets the OperationCanceledException escape, because
            // the outer catch filter excludes it.
            await Task.Delay(900, ct);

            using var http = new SocketsHttpHandler { Proxy = new System.Net.WebProxy($"socks5://127.0.0.1:{item.Port}"), UseProxy = true };
            using var client = new HttpClient(http) { Timeout = Duration + TimeSpan.FromSeconds(8) };
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

            HttpResponseMessage? res = null;
            foreach (var u in Urls)
            {
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed rather than buffered.
                    res = await client.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                    if (res.IsSuccessStatusCode)
                    {
                        break;
                    }

                    res.Dispose();
                    res = null;
                }
                catch (HttpRequestException ex)
                {
                    Logging.SaveLog($"velrelor speed {u}", ex);
                }
            }

            if (res is null)
            {
                return -1;
            }

            using (res)
            {
                await using (var body = await res.Content.ReadAsStreamAsync(linked.Token))
                {
                    var buf = new byte[1 << 16];
                    long total = 0, reported = 0;
                    var sw = Stopwatch.StartNew();
                    double lastT = 0, ema = 0;
                    // The timer starts only once the body is open, so connecting does not use up
                    // the 8 s window.
                    linked.CancelAfter(Duration);
                    try
                    {
                        int n;
                        while ((n = await body.ReadAsync(buf, linked.Token)) > 0)
                        {
                            total += n;
                            var t = sw.Elapsed.TotalSeconds;
                            if (t - lastT >= 0.2)
                            {
                                // For example, 1,250,000 bytes received in 0.25 s gives 1.25e6 × 8
                                // / 1e6 / 0.25 = 40 Mbps.
                                var now = (total - reported) * 8 / 1e6 / (t - lastT);
                                // The first sample is taken as it is. After that, with ema 40 and
                                // now 60, ema becomes 24 + 24 = 48.
                                ema = ema == 0 ? now : ema * 0.6 + now * 0.4;
                                reported = total;
                                lastT = t;
                                onSample(ema, Math.Min(1, t / Duration.TotalSeconds));
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // time's up — take what we have
                    }

                    // The elapsed time is floored at 0.5 s, so a very short read cannot give an
                    // inflated rate.
                    var el = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                    var mbps = total * 8 / 1e6 / el;
                    // The value stored is Mbps ÷ 8, rounded to 2 places. The returned task is
                    // discarded.
                    _ = ProfileExManager.Instance.SetTestSpeed(p.IndexId, (decimal)Math.Round(mbps / 8, 2));
                    return mbps;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("velrelor speed", ex);
            return -1;
        }
        finally
        {
            // This runs on every exit after the core has loaded, including a rethrown
            // cancellation.
            await core.StopAsync();
        }
    }
}
