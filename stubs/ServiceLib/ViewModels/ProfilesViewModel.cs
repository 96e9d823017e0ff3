// Stand-in for the engine library's server list view model (ServiceLib.ViewModels): the servers of the chosen
// subscription, the subscription list, the active server and the latency/speed tests through temporary engines.
using System.Diagnostics;
using System.Net;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.ViewModels;

public class ProfilesViewModel : ReactiveObject
{
    private readonly MainWindowViewModel _main;
    private SubItem? _selectedSub;

    public BulkObservableCollection<ProfileItemModel> ProfileItems { get; } = [];
    public BulkObservableCollection<SubItem> SubItems { get; } = [];
    public IList<ProfileItemModel> SelectedProfiles { get; set; } = [];
    public EventChannel<RxVoid> RefreshServersRequested { get; } = new();

    /// <summary>The subscription whose servers are listed; the "All" entry (Id "") lists every server.</summary>
    public SubItem? SelectedSub
    {
        get => _selectedSub;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSub, value);
            _ = RefreshServers();
        }
    }

    public ProfilesViewModel(MainWindowViewModel main)
    {
        _main = main;
        RefreshServersRequested.AsObservable().Subscribe(x => { _ = RefreshServers(); });
        _selectedSub = new SubItem { Id = "", Remarks = "All" };
        _ = RefreshServers();
    }

    public async Task RefreshServers()
    {
        try
        {
            var subs = await AppManager.Instance.SubItems() ?? [];
            var all = new SubItem { Id = "", Remarks = "All" };
            if (_selectedSub is { Id.Length: > 0 } sel && subs.FirstOrDefault(s => s.Id == sel.Id) is { } cur)
                _selectedSub = cur;
            else
                _selectedSub = all;
            SubItems.Clear();
            SubItems.AddRange([all, .. subs.OrderBy(s => s.Sort)]);
            var list = await AppManager.Instance.ProfileModels(_selectedSub.Id) ?? [];
            ProfileItems.Clear();
            ProfileItems.AddRange(list);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("RefreshServers", ex);
        }
    }

    /// <summary>Makes the server active and restarts the engine with it.</summary>
    public async Task SetDefaultServer(string indexId)
    {
        if (await ConfigHandler.SetDefaultServerIndex(AppManager.Instance.Config, indexId) != 0)
            return;
        await RefreshServers();
        await _main.Reload();
    }

    /// <summary>Runs the test on SelectedProfiles, each through its own inbound of one temporary engine, and stores
    /// the delay (ms, -1 when it fails) and the speed (MB/s) per server.</summary>
    public async Task ServerSpeedtest(ESpeedActionType kind)
    {
        var picked = SelectedProfiles.ToList();
        var map = await AppManager.Instance.GetProfileItemsByIndexIdsAsMap(picked.Select(p => p.IndexId).ToList());
        var items = picked.Where(p => map.ContainsKey(p.IndexId)).Select((p, i) => new ServerTestItem
        {
            IndexId = p.IndexId, Address = p.Address, Port = p.Port, ConfigType = p.ConfigType, QueueNum = i,
            Profile = map[p.IndexId], CoreType = AppManager.Instance.GetCoreType(map[p.IndexId], p.ConfigType), AllowTest = true,
        }).ToList();
        if (items.Count == 0)
            return;
        var core = await CoreManager.Instance.LoadCoreConfigSpeedtest(items);
        try
        {
            await Task.Delay(800);
            await Parallel.ForEachAsync(items, async (it, ct) =>
            {
                var proxy = new WebProxy($"socks5://{Global.Loopback}:{it.Port}");
                // Every kind except Speedtest, Tcping included, measures a real ping through the
                // temporary engine here. In the engine library, Tcping instead times a direct TCP
                // connect to the server's own address and port, with no engine.
                if (kind != ESpeedActionType.Speedtest)
                {
                    var ms = core == null ? -1 : await Safe(() => ConnectionHandler.GetRealPingTime(proxy, ct));
                    await ProfileExManager.Instance.SetTestDelay(it.IndexId, ms > 0 ? ms : -1);
                    if (ms <= 0)
                        return;
                }
                if (kind != ESpeedActionType.Realping)
                    await ProfileExManager.Instance.SetTestSpeed(it.IndexId, core == null ? -1 : await Speed(proxy));
            });
        }
        finally
        {
            if (core != null)
                await core.StopAsync();
        }
        await RefreshServers();
    }

    private static async Task<int> Safe(Func<Task<int>> f)
    {
        try { return await f(); }
        catch { return -1; }
    }

    /// <summary>Downloads SpeedTestUrl through the proxy for up to SpeedTestTimeout seconds; MB/s, -1 on failure.</summary>
    private static async Task<decimal> Speed(IWebProxy proxy)
    {
        var cfg = AppManager.Instance.Config.SpeedTestItem;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, cfg.SpeedTestTimeout)));
        using var http = new HttpClient(new SocketsHttpHandler { Proxy = proxy, UseProxy = true });
        var sw = Stopwatch.StartNew();
        long bytes = 0;
        try
        {
            using var resp = await http.GetAsync(cfg.SpeedTestUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            await using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
            var buf = new byte[81920];
            int n;
            while ((n = await s.ReadAsync(buf, cts.Token)) > 0)
                bytes += n;
        }
        catch (OperationCanceledException) { }
        catch { return -1; }
        return bytes == 0 ? -1 : Math.Round((decimal)(bytes / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds)), 2);
    }
}
