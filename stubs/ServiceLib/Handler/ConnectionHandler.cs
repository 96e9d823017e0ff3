// Stand-in for the engine library's engine control: the real-delay probe (an HTTP GET of the ping URL through a proxy).
using System.Diagnostics;
using System.Net;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib.Handler;

public static class ConnectionHandler
{
    /// <summary>Milliseconds for a GET of Config.SpeedTestItem.SpeedPingTestUrl through proxy; -1 on failure or
    /// timeout. Cancelling ct throws OperationCanceledException.</summary>
    public static async Task<int> GetRealPingTime(IWebProxy webProxy, CancellationToken ct)
    {
        var cfg = AppManager.Instance.Config.SpeedTestItem;
        using var handler = new SocketsHttpHandler { Proxy = webProxy, UseProxy = true, AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Max(cfg.SpeedTestTimeout, 1)) };
        try
        {
            var sw = Stopwatch.StartNew();
            using var res = await http.GetAsync(cfg.SpeedPingTestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            sw.Stop();
            // Any answer (even 404) proves the path works; a proxy refusal comes back as an exception.
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"ping failed: {ex.GetBaseException().Message}");
            return -1;
        }
    }
}
