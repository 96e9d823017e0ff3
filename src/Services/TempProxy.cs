using System.Net;
using System.Net.Http;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace v2rayN.Desktop.Velrelor.Services;

// Everything that measures through a port goes through here: it either reuses the running
// connection or starts an isolated core that dies when the measurement does.
public sealed class TempProxy : IAsyncDisposable
{
    /// <summary>
    /// Either the running connection's socks port or the temporary core's port.
    /// </summary>
    public int Port { get; }
    public bool Temporary { get; }
    public ProfileItemModel? Profile { get; }
    private readonly ProcessService? _proc;

    private TempProxy(int port, ProfileItemModel? p, ProcessService? proc)
    {
        Port = port;
        // True only when this instance owns a core. DisposeAsync stops only that core, never the
        // running connection.
        Temporary = proc is not null;
        Profile = p;
        _proc = proc;
    }

    // `want` is the recommended server if it is not the one running; when that start fails or
    // nothing is running, any server that answers is as good as one that does not.
    public static async Task<TempProxy?> AcquireAsync(ProfileItemModel? want = null, bool tryOthers = false, CancellationToken ct = default)
    {
        var core = SatraCore.I;
        // The running connection is reused only when no particular server is wanted or it is the
        // wanted one.
        if (core.Phase == ConnPhase.On && (want is null || want.IndexId == core.Active?.IndexId))
        {
            return new TempProxy(AppManager.Instance.GetLocalPort(EInboundProtocol.socks), core.Active, null);
        }
        var cands = new List<ProfileItemModel>();
        if (want is not null)
        {
            cands.Add(want);
        }
        // Active can be set while the connection is not on. It is then started like any other
        // candidate.
        if (core.Active is { } a && !cands.Contains(a))
        {
            cands.Add(a);
        }
        if (tryOthers)
        {
            // Only known responders, fastest first, three at most.
            cands.AddRange(core.Profiles.ProfileItems
                .Where(p => !cands.Contains(p) && PingEngine.I.Ms(p.IndexId) > 0)
                .OrderBy(p => PingEngine.I.Ms(p.IndexId)).Take(3));
        }
        foreach (var p in cands)
        {
            // Checked between candidates, so no new core starts after cancellation.
            ct.ThrowIfCancellationRequested();
            var t = await StartAsync(p, ct);
            if (t is not null)
            {
                return t;
            }
        }
        return null;
    }

    private static async Task<TempProxy?> StartAsync(ProfileItemModel p, CancellationToken ct)
    {
        TempProxy? t = null;
        try
        {
            var item = await AppManager.Instance.GetProfileItem(p.IndexId);
            if (item is null || item.ConfigType == ServiceLib.Enums.EConfigType.Custom)
            {
                return null;   // custom config, no stream to convert — not every operation targets a node
            }
            // The speedtest config is the converter that understands every stream type.
            var it = new ServiceLib.Models.Dto.ServerTestItem
            {
                IndexId = p.IndexId,
                Address = item.Address,
                Port = item.Port,
                ConfigType = item.ConfigType,
                Profile = item,
                CoreType = AppManager.Instance.GetCoreType(item, item.ConfigType),
                AllowTest = true,
            };
            var proc = await CoreManager.Instance.LoadCoreConfigSpeedtest(it);
            if (proc is null)
            {
                return null;
            }
            t = new TempProxy(it.Port, p, proc);
            // Up to twelve probes, 350 ms apart, while the core starts.
            for (int i = 0; i < 12; i++)
            {
                await Task.Delay(350, ct);
                // That is about 4.2 s of waiting in total, plus up to 6 s per probe.
                if (await WorksAsync(t.Port, ct))
                {
                    return t;
                }
            }
            // A core that never carried traffic is stopped before the next candidate is tried.
            await t.DisposeAsync();
        }
        catch (OperationCanceledException)
        {
            // A stop while the core starts must not leave that core running.
            if (t is not null) await t.DisposeAsync();
            throw;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("temp proxy", ex);
        }
        return null;
    }

    // Whether the port actually carries traffic, not just whether it is open.
    public static async Task<bool> WorksAsync(int port, CancellationToken ct = default)
    {
        try
        {
            using var h = new SocketsHttpHandler
            {
                Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
                UseProxy = true,
                ConnectTimeout = TimeSpan.FromSeconds(4),
            };
            using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(6) };
            using var r = await c.GetAsync("https://www.gstatic.com/generate_204", ct);
            // Only 200 or 204 counts. A redirect or any other status is false.
            return r.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.NoContent;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation propagates. This client's own timeouts become false.
            throw;
        }
        catch
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_proc is not null)
        {
            try
            {
                // Stop errors are swallowed so disposal never throws.
                await _proc.StopAsync();
            }
            catch
            {
            }
        }
    }
}
