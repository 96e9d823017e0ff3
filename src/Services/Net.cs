using System.Net;
using System.Net.Http;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Sends a request directly, then, while connected, through the connection's local SOCKS
/// inbound.</summary>
public static class Net
{
    static readonly HttpClient Direct = Make(null);
    static HttpClient? _via;
    static int _viaPort;

    static HttpClient Make(IWebProxy? proxy) => new(new SocketsHttpHandler
    {
        Proxy = proxy,
        UseProxy = proxy != null,
        ConnectTimeout = TimeSpan.FromSeconds(8),
    }) { Timeout = TimeSpan.FromSeconds(20) };

    static HttpClient Via(int port)
    {
        if (_via == null || _viaPort != port)
        {
            _via = Make(new WebProxy($"socks5://127.0.0.1:{port}"));
            _viaPort = port;
        }
        return _via;
    }

    /// <summary>
    /// make builds a fresh request per attempt (a request can be sent only once). Returns the
    /// first response of any status, or null when no route answered; only cancellation throws.
    /// </summary>
    public static async Task<HttpResponseMessage?> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct = default)
    {
        var routes = new List<HttpClient> { Direct };
        if (SatraCore.I?.Phase == ConnPhase.On)
            routes.Add(Via(AppManager.Instance.GetLocalPort(EInboundProtocol.socks)));
        foreach (var c in routes)
        {
            try
            {
                return await c.SendAsync(make(), ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
        }
        return null;
    }
}
