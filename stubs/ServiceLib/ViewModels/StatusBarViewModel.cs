// Stand-in for the engine library's status bar view model (ServiceLib.ViewModels): system proxy on/off, TUN mode
// on/off and the availability check of the running engine through the local SOCKS port.
using System.Net;
using System.Net.Sockets;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.ViewModels;

public class StatusBarViewModel : ReactiveObject
{
    private readonly MainWindowViewModel _main;
    private int _systemProxySelected = -1;

    private static Config Config => AppManager.Instance.Config;

    public StatusBarViewModel(MainWindowViewModel main) => _main = main;

    /// <summary>1 points the OS proxy at the local inbound, 0 clears it; the choice is recorded in
    /// Config.SystemProxyItem.SysProxyType.</summary>
    public int SystemProxySelected
    {
        get => Math.Max(0, _systemProxySelected);
        set
        {
            if (value == _systemProxySelected)
                return;
            _systemProxySelected = value;
            SystemProxy.Apply(Config, value == 1);
            _ = ConfigHandler.SaveConfig(Config);
            this.RaisePropertyChanged();
        }
    }

    /// <summary>Turns TUN mode on or off, saves and reloads the engine. False when TUN does not come up; TUN is
    /// then switched back off and the engine stopped.</summary>
    public async Task<bool> ApplyTunModeAsync(bool on)
    {
        Config.TunModeItem.EnableTun = on;
        await ConfigHandler.SaveConfig(Config);
        await _main.Reload();
        if (!on)
            return true;
        // The engine reports TUN up or dies; the wait is bounded.
        for (var i = 0; i < 60 && !CoreManager.Instance.TunRunning && CoreManager.Instance.CoreRunning; i++)
            await Task.Delay(100);
        if (CoreManager.Instance.TunRunning)
            return true;
        Logging.SaveLog("TUN mode did not come up");
        Config.TunModeItem.EnableTun = false;
        await ConfigHandler.SaveConfig(Config);
        await CoreManager.Instance.CoreStop();
        return false;
    }

    /// <summary>Pings SpeedPingTestUrl through the local SOCKS port, once it listens (an engine just started may
    /// need a moment); Time is the delay in ms, 0 or less when the server does not answer.</summary>
    public async Task<AvailabilityCheckResult?> TestServerAvailability()
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            for (var i = 0; i < 30; i++)
            {
                using var probe = new TcpClient();
                try
                {
                    await probe.ConnectAsync(Global.Loopback, port, cts.Token);
                    break;
                }
                catch (SocketException)
                {
                    await Task.Delay(100, cts.Token);
                }
            }
            return new() { Time = await ConnectionHandler.GetRealPingTime(new WebProxy($"socks5://{Global.Loopback}:{port}"), cts.Token) };
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TestServerAvailability", ex);
            return new() { Time = -1 };
        }
    }
}
