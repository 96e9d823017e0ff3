// Stand-in for the engine library's engine control: the live statistics feed. While the main engine runs it reads
// the controller's traffic totals about once a second and publishes the KB sent and received since the last tick.
using ServiceLib.Events;
using ServiceLib.Models.Dto;

namespace ServiceLib.Manager;

internal sealed class StatisticsManager
{
    private CancellationTokenSource? _cts;

    /// <summary>The controller answered on the last tick.</summary>
    public bool Answering { get; private set; }

    public void Start()
    {
        Stop();
        var cts = _cts = new CancellationTokenSource();
        Answering = true;
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        Answering = false;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        ulong lastUp = 0, lastDown = 0; // totals count from the engine's start
        long restUp = 0, restDown = 0; // bytes below 1 KB carried into the next tick
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var c = await ClashApiManager.Instance.GetConnections();
                if (ct.IsCancellationRequested) return;
                Answering = c != null;
                if (c == null) continue;
                // A lower total means the engine restarted: its whole total is new traffic.
                var up = (long)(c.uploadTotal >= lastUp ? c.uploadTotal - lastUp : c.uploadTotal);
                var down = (long)(c.downloadTotal >= lastDown ? c.downloadTotal - lastDown : c.downloadTotal);
                lastUp = c.uploadTotal;
                lastDown = c.downloadTotal;
                restUp += up;
                restDown += down;
                var item = new ServerSpeedItem { ProxyUp = restUp / 1024, ProxyDown = restDown / 1024 };
                restUp %= 1024;
                restDown %= 1024;
                AppEvents.DispatcherStatisticsRequested.Publish(item);
            }
        }
        catch (OperationCanceledException) { }
    }
}
