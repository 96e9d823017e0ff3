// Stand-in for the engine library's engine control: starts and stops the main engine (directly, or through the TUN
// helper when TUN needs rights the app lacks) and the temporary test engines.
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceLib.Velrelor;

namespace ServiceLib.Manager;

public class CoreManager
{
    public static CoreManager Instance { get; } = new();

    /// <summary>A main-engine start is refused while this says no.</summary>
    public static Func<bool>? StartGate { get; set; }

    /// <summary>Raised with the reason when TUN cannot come up.</summary>
    public static Action<string>? TunFailed { get; set; }

    // Awaits here do not come back to the caller's context: the lock must not wait on a busy (or gone) UI thread.
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly StatisticsManager _stats = new();
    private ProcessService? _main;
    private bool _viaHelper;
    private int _gen; // bumped by every stop, so a late TUN watch of an earlier start stays quiet

    /// <summary>The main engine is alive (the helper's engine counts while its session lasts).</summary>
    public bool CoreRunning => _main?.IsRunning == true || _viaHelper;

    public bool TunRunning { get; private set; }

    /// <summary>Starts or restarts the main engine for node; null only stops it.</summary>
    public async Task LoadCore(ProfileItem? node)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopLocked().ConfigureAwait(false);
            if (node == null) return;
            if (StartGate?.Invoke() == false)
            {
                Logging.SaveLog("engine start skipped: no connection is wanted");
                return;
            }
            var tun = AppManager.Instance.Config.TunModeItem.EnableTun;
            var file = Utils.GetBinConfigPath("config.json");
            var (core, msg) = await CoreConfigHandler.GenerateClientConfig(node, file).ConfigureAwait(false);
            var exe = core is { } c ? CoreInfoManager.Instance.GetCoreExecFile(CoreInfoManager.Instance.GetCoreInfo(c), out msg) : "";
            if (exe.Length == 0)
            {
                Logging.SaveLog($"[Error] engine not started: {msg}");
                if (tun) TunFailed?.Invoke(msg);
                return;
            }
            Logging.SaveLog($"engine start: {Path.GetFileName(exe)} for {node.Remarks} ({node.ConfigType}){(tun ? ", TUN" : "")}");
            if (tun && !Utils.IsAdministrator())
            {
                if (await TunHelper.StartAsync(exe, file).ConfigureAwait(false))
                {
                    _viaHelper = true;
                    StartStats();
                    _ = WatchTunAsync(null, _gen);
                }
                else
                    TunFailed?.Invoke("the TUN helper did not start the engine");
                return;
            }
            var p = _main = ProcessService.Start(exe, file);
            if (p == null)
            {
                if (tun) TunFailed?.Invoke($"{exe} did not start");
                return;
            }
            StartStats();
            if (tun) _ = WatchTunAsync(p, _gen);
            // Callers take a running engine as ready: wait (bounded) until its local port listens.
            else if (node.ConfigType != EConfigType.Custom) await ListensAsync(p, AppManager.Instance.GetLocalPort(EInboundProtocol.socks)).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>TUN is up once the engine's controller answers; an engine that exits or stays silent for 5 s is a
    /// TUN failure.</summary>
    private async Task WatchTunAsync(ProcessService? p, int gen)
    {
        for (var i = 0; i < 25 && p?.IsRunning != false; i++)
        {
            await Task.Delay(200).ConfigureAwait(false);
            if (gen != _gen) return;
            if (await ClashApiManager.Instance.GetConnections().ConfigureAwait(false) != null && gen == _gen)
            {
                TunRunning = true;
                return;
            }
        }
        if (gen == _gen)
            TunFailed?.Invoke(p?.LastLine is { Length: > 0 } l ? l : "the engine did not come up");
    }

    private void StartStats()
    {
        if (AppManager.Instance.Config.GuiItem.EnableStatistics)
            _stats.Start();
    }

    public async Task CoreStop()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try { await StopLocked().ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    private async Task StopLocked()
    {
        _gen++;
        _stats.Stop();
        TunRunning = false;
        if (_main is { } p)
        {
            _main = null;
            await p.StopAsync().ConfigureAwait(false);
            Logging.SaveLog("engine stopped");
        }
        if (_viaHelper)
        {
            _viaHelper = false;
            await TunHelper.StopAsync().ConfigureAwait(false);
        }
    }

    public Task<ProcessService?> LoadCoreConfigSpeedtest(ServerTestItem item) => LoadCoreConfigSpeedtest([item]);

    /// <summary>One temporary engine with a local socks inbound per item (see
    /// CoreConfigHandler.GenerateSpeedtestConfig); null when nothing could start.</summary>
    public async Task<ProcessService?> LoadCoreConfigSpeedtest(List<ServerTestItem> items)
    {
        // One engine serves the whole batch: sing-box when any item needs it.
        var core = items.Any(i => i.CoreType == ECoreType.sing_box) ? ECoreType.sing_box : ECoreType.Xray;
        var exe = CoreInfoManager.Instance.GetCoreExecFile(CoreInfoManager.Instance.GetCoreInfo(core), out var msg);
        if (exe.Length == 0)
        {
            Logging.SaveLog($"[Error] test engine not started: {msg}");
            return null;
        }
        var file = Utils.GetBinConfigPath($"configTest{Utils.GetGuid(false)[..12]}.json");
        if (!CoreConfigHandler.GenerateSpeedtestConfig(items, core, file) || ProcessService.Start(exe, file, file) is not { } p)
        {
            File.Delete(file);
            return null;
        }
        // Ready once the last inbound listens; an engine that exits first could not take the config.
        if (await ListensAsync(p, items.Last(i => i.AllowTest).Port).ConfigureAwait(false))
            return p;
        Logging.SaveLog($"[Error] test engine did not come up: {p.LastLine}");
        await p.StopAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>Waits up to 5 s until the engine accepts on port; false when it exits or never does.</summary>
    private static async Task<bool> ListensAsync(ProcessService p, int port)
    {
        for (var i = 0; i < 50 && p.IsRunning; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(Global.Loopback, port).ConfigureAwait(false);
                return true;
            }
            catch (SocketException)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
        return false;
    }
}
