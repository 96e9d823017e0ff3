using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Satra;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor.Pages;
using ReactiveUI.Avalonia;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Connection brain: UI ➔ handlers; core loss = disconnect (never dead internet).</summary>
public class SatraCore : ReactiveObject
{
    private bool _autoStarted;
    private bool _socksOn;

    public static SatraCore I { get; private set; } = null!;
    public MainWindowViewModel Main { get; }
    public ProfilesViewModel Profiles => Main.ProfilesViewModel;
    public StatusBarViewModel Status => Main.StatusBarViewModel;
    private Config Cfg => AppManager.Instance.Config;
    public event Action? Changed;
    public event Action? Ticked;
    public event Action<double, double>? Speed;
    public event Action<string>? Toast;
    public ConnPhase Phase { get; private set; }
    public DateTime? Since { get; private set; }
    public long SessionUp { get; private set; }
    public long SessionDown { get; private set; }
    public double UpRate { get; private set; }
    public double DownRate { get; private set; }
    public readonly Queue<double> History = new();
    private DateTime _lastStat;
    private int _ticks, _restarts;
    private bool _watching;
    private bool _userOff;
    private DateTime _restartWindow = DateTime.Now;

    public SatraCore(MainWindowViewModel main)
    {
        I = this;
        Main = main;
        Phase = ConnPhase.Off;
        VelrelorState.I.Mode = "socks";
        if (Phase == ConnPhase.On)
            Since = DateTime.Now;
        AppEvents.DispatcherStatisticsRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler) // correct marshal inside events
            .Subscribe(OnStats);
        CoreConfigHandler.MuxPref = n =>
            VelrelorState.I.Mux.TryGetValue(ServersPage.Key(n), out var b) ? b : null;
        CoreConfigHandler.ModePref = () => ProfileModes.Normalize(VelrelorState.I.Profile);
        CoreManager.StartGate = () => Phase is ConnPhase.Connecting or ConnPhase.On;
        // Ignored unless a connect is pending or live, so a late failure report cannot flip an
        // idle or newly disconnected state to Failed.
        CoreManager.TunFailed = e => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            Logging.SaveLog($"TUN failed -> disconnect (network left intact): {e}");
            if (Phase is not (ConnPhase.Connecting or ConnPhase.On)) return;
            await DisconnectAsync(); // un-poison DNS + usable connection
            Toast?.Invoke(L.S("tun_failed"));
            Set(ConnPhase.Failed);
        });
        // Reconnects only if the session was On. The 2.5 s pause sits between the teardown and the
        // new connect.
        TunHelper.SessionLost = () => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (Phase != ConnPhase.On) return;
            Logging.SaveLog("TUN helper session lost -> reconnect");
            await DisconnectAsync();
            await Task.Delay(2500);
            await ConnectAsync();
        });
        try
        {
            // reap stale latency-test configs from a crashed run
            foreach (var f in Directory.EnumerateFiles(Utils.GetBinConfigPath(""), "configTest*.json"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMinutes(-10)) File.Delete(f);
        }
        catch { /* best effort */ }
        DispatcherTimer.Run(() => { Tick(); return true; }, TimeSpan.FromSeconds(1));
        DispatcherTimer.Run(() => { _ = AutoUpdateSubsAsync(); return true; }, TimeSpan.FromMinutes(15));
        SubFallback.Install();
        if (main.ProfilesViewModel?.ProfileItems is { } servers)
        {
            string? lastActive = null;
            // CollectionChanged may fire off the UI thread, so handling is posted. _autoStarted
            // lets only the first of this handler and the 1.5 s timer start the auto-connect.
            servers.CollectionChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Active != null && !_autoStarted)
                {
                    _autoStarted = true;
                    _ = AutoStartAsync();
                }

                // Changed is raised only when the active profile id differs from the last one
                // seen, not on every list change.
                if (Active?.IndexId != lastActive) // active profile moved -> notify
                {
                    lastActive = Active?.IndexId;
                    Changed?.Invoke();
                }
            });
        }
        // first refresh 4s after boot (fresh signal), then every 15 min
        DispatcherTimer.RunOnce(() => _ = AutoUpdateSubsAsync(true), TimeSpan.FromSeconds(4));
        // auto-connect 1.5s after boot (works even before ProfileItems fires)
        DispatcherTimer.RunOnce(() =>
        {
            if (!_autoStarted && Active != null)
            {
                _autoStarted = true;
                _ = AutoStartAsync();
            }
        }, TimeSpan.FromSeconds(1.5));
    }

    /// <summary>Start connect automatically — whatever exists now, or when one arrives.</summary>
    private async Task AutoStartAsync()
    {
        if (!VelrelorState.I.AutoStart || Phase != ConnPhase.Off)
            return;
        Logging.SaveLog("satra: auto-start (ports only)");
        await ConnectAsync(pick: false); // on boot just restore the remembered server
    }

    /// <summary>Switch connection mode. Drops any running session; the user connects
    /// explicitly — consent for the TUN elevation prompt.</summary>
    public async Task SetModeAsync(string mode)
    {
        if (!ConnModes.IsValid(mode)) return;
        var prev = VelrelorState.I.Mode;
        if (prev == mode) return;
        VelrelorState.I.Mode = mode;
        // A preset that the new mode cannot use falls back to "secure".
        if (!ProfileModes.Available(VelrelorState.I.Profile, mode == "tun"))
            VelrelorState.I.Profile = "secure";
        VelrelorState.Save();
        Logging.SaveLog($"Satra mode {prev} -> {mode} (selected, waiting for connect)");
        if (Phase is ConnPhase.On or ConnPhase.Connecting or ConnPhase.Failed)
            await DisconnectAsync(); // user wants suggestions; don't turn anything on by itself
        // Set even when nothing was running, so the UI shows the mode as chosen but not yet
        // connected.
        ModeAwaitingConnect = true;
        Changed?.Invoke();
    }

    /// <summary>Switch the rule preset; live-reapplies while connected.</summary>
    public async Task<bool> SetProfileAsync(string id)
    {
        id = ProfileModes.Normalize(id);
        if (!ProfileModes.Available(id, VelrelorState.I.Mode == "tun"))
            return false; // TUN-only preset outside TUN mode
        if (VelrelorState.I.Profile == id) return true;
        VelrelorState.I.Profile = id;
        VelrelorState.Save();
        Logging.SaveLog($"Satra profile -> {id}");
        ProfileChanged?.Invoke(id);
        // Reconnects with pick false so the new preset is applied to the same server.
        if (Phase == ConnPhase.On)
        {
            await DisconnectAsync();
            await ConnectAsync(false);
        }

        Changed?.Invoke();
        return true;
    }

    public event Action<string>? ProfileChanged;

    /// <summary>Mode was clicked while disconnected: we show the suggestion, but the next
    /// Connect must be a user-approved Connect — never auto-promote to TUN (UAC/root).</summary>
    public bool ModeAwaitingConnect { get; set; }

    /// <summary>True if traffic is being routed: system proxy, real TUN (not tunnel-only
    /// Socks mode), or user SOCKS while connected (Socks mode leaves SystemProxy item Clear).</summary>
    public bool IsRouted =>
        Cfg.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange
        || Cfg.TunModeItem.EnableTun
        || (VelrelorState.I.Mode == "socks" && _socksOn);

    /// <summary>UI-only TUN detection; never used in connect convergence.</summary>
    private static bool TunIfaceUp()
    {
        // On Windows the interface check is skipped and always reports up.
        if (OperatingSystem.IsWindows()) return true;
        try
        {
            foreach (var name in new[] { "singbox_tun", "satra-tun" })
            {
                var iface = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Any status other than Down or NotPresent counts as up.
                if (iface is not null && iface.OperationalStatus is not (OperationalStatus.Down or OperationalStatus.NotPresent))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    public ProfileItemModel? Active => Profiles.ProfileItems.FirstOrDefault(p => p.IndexId == Cfg.IndexId);

    private void Set(ConnPhase p)
    {
        if (Phase != p) Logging.SaveLog($"Satra phase {Phase} -> {p} (mode {VelrelorState.I.Mode})");
        Phase = p;
        Changed?.Invoke();
    }

    // Stats feed arrives on UI thread; it stays 100% silent (no logging)
    // Stats item is a delta, KB/s -> bytes/s
    private void OnStats(ServerSpeedItem s)
    {
        // The feed gives KB/s per interval; × 1024 turns it into bytes. For example, 3 becomes
        // 3072.
        var up = s.ProxyUp * 1024; var down = s.ProxyDown * 1024;
        // live rate display even while disconnected (how to verify a queued profile is sending)
        UpRate = up; DownRate = down;
        _lastStat = DateTime.Now;
        if (Phase == ConnPhase.On)
        {
            SessionUp += up; SessionDown += down;
            var day = VelrelorState.I.Today();
            day.Up += up; day.Down += down;
            UsageHistory.AddConfig(Cfg.IndexId, up, down);
            AccountLocal(up + down);
        }

        History.Enqueue(up + down);
        // History keeps the last 60 samples, one minute at one sample per second.
        while (History.Count > 60)
            History.Dequeue();
        Speed?.Invoke(up, down);
    }

    private void Tick()
    {
        // After 2.5 s without stats the rates drop to zero once. The rate check stops this from
        // repeating every tick.
        if ((DateTime.Now - _lastStat).TotalSeconds > 2.5 && (UpRate > 0 || DownRate > 0))
        {
            UpRate = DownRate = 0;
            History.Enqueue(0);
            while (History.Count > 60) History.Dequeue();
            Speed?.Invoke(0, 0);
        }

        if (Phase == ConnPhase.On) VelrelorState.I.Today().Seconds++;
        // Saves state every 30 ticks (about 30 s) while On.
        if (++_ticks % 30 == 0 && Phase == ConnPhase.On) VelrelorState.Save();
        if (_ticks % 5 == 0)
        {
            _ = WatchCoreAsync();
            if (Phase == ConnPhase.On)
                UsageHistory.PollAsync();
        }

        Ticked?.Invoke();
    }

    private async Task WatchCoreAsync()
    {
        // Runs only while On, not in TUN mode, and never overlapping itself. Tick starts it every
        // 5 s without awaiting it.
        if (_watching || Phase != ConnPhase.On || Cfg.TunModeItem.EnableTun) // TUN helper owns loss
            return;

        if (CoreManager.Instance.CoreRunning)
            return;

        _watching = true;
        try
        {
            // Restart budget: at most 3 reloads per 10-minute window. The window only resets when
            // a core loss is handled more than 10 minutes after it began.
            if ((DateTime.Now - _restartWindow).TotalMinutes > 10)
            {
                _restarts = 0;
                _restartWindow = DateTime.Now;
            }

            if (++_restarts <= 3) // bounded auto-fix, then hand over to the kill-switch
            {
                Logging.SaveLog("satra: core exited, restarting");
                await Main.Reload();
                await Task.Delay(1500);

                if (CoreManager.Instance.CoreRunning)
                {
                    Toast?.Invoke(L.S("core_restarted"));
                    return;
                }
            }

            Toast?.Invoke(L.S("core_failed"));
            if (VelrelorState.I.KillSwitch)
            {
                Set(ConnPhase.Failed);
            }
            else
            {
                await DisconnectAsync();
            }
        }
        catch (Exception ex) { Logging.SaveLog("satra watch", ex); }
        finally { _watching = false; }
    }

    public async Task ToggleAsync()
    {
        // Toggles are ignored while a transition is running.
        if (Phase is ConnPhase.Connecting or ConnPhase.Disconnecting)
            return;

        if (Phase == ConnPhase.On)
        {
            _userOff = true;
            await DisconnectAsync();
        }
        else
        {
            _userOff = false;
            await ConnectAsync();
        }
    }

    public Task ConnectAsync()
    {
        return ConnectAsync(pick: true);
    }

    public async Task ConnectAsync(bool pick)
    {
        ModeAwaitingConnect = false;
        _userOff = false;
        // Returns only when there is no active profile and the list is empty. Having servers but
        // no active one still proceeds.
        if (Active == null && Profiles.ProfileItems.Count == 0)
        {
            Toast?.Invoke(L.S("no_server"));
            return;
        }

        // Every later await is followed by a comparison with this number. DisconnectAsync and any
        // newer connect bump _connGen, so a superseded attempt returns early and leaves the phase
        // and settings to the newer call.
        var gen = ++_connGen; // user can switch setup mid-connect
        Set(ConnPhase.Connecting);
        try
        {
            // The fastest server is picked only when more than one exists. A superseded pick
            // returns right after it.
            if (pick && VelrelorState.I.SmartConnect && Profiles.ProfileItems.Count > 1)
            {
                await SmartPickAsync(quiet: true);
                if (gen != _connGen)
                    return;
            }

            switch (VelrelorState.I.Mode)
            {
                case "tun":
                {
                    if (System.OperatingSystem.IsLinux() && !await TunPrivilege.EnsureAsync())
                    {
                        // The smart pick may have started the engine already.
                        await CoreManager.Instance.CoreStop();
                        Toast?.Invoke(L.S("vpn_denied"));
                        Set(ConnPhase.Failed);
                        return;
                    }

                    // clears the system proxy
                    Status.SystemProxySelected = 0;
                    if (await Status.ApplyTunModeAsync(true) == false)
                    {
                        Toast?.Invoke(L.S("vpn_denied"));
                        Set(ConnPhase.Failed);
                        return;
                    }

                    // Superseded while TUN was being brought up, so TUN is switched back off
                    // before returning.
                    if (gen != _connGen)
                    {
                        await Status.ApplyTunModeAsync(false);
                        return;
                    }

                    break;
                }
                case "socks":
                {
                    // leaving TUN before this turns SOCKS on
                    if (Cfg.TunModeItem.EnableTun)
                        await Status.ApplyTunModeAsync(false);
                    // Set before the reload so IsRouted already reports socks as routed.
                    _socksOn = true;
                    Status.SystemProxySelected = 0;
                    if (!CoreManager.Instance.CoreRunning)
                        await Main.Reload();
                    break;
                }
                default: // V2RayN compatible system proxy
                {
                    if (Cfg.TunModeItem.EnableTun)
                        await Status.ApplyTunModeAsync(false);
                    Status.SystemProxySelected = 1;
                    break;
                }
            }

            var engaged = false;
            var maxSteps = VelrelorState.I.Mode == "tun" ? 80 : 25;
            // Each step waits 200 ms, so TUN gets up to 80 × 200 ms = 16 s to engage and the other
            // modes 25 × 200 ms = 5 s. The loop exits early once the mode's engaged test holds.
            for (var i = 0; i < maxSteps; i++)
            {
                await Task.Delay(200);
                if (gen != _connGen)
                    return;

                // At most one extra reload per attempt if the core is still down: at step 50
                // (about 10 s in) for TUN, step 4 (about 1 s in) otherwise.
                if (i == (VelrelorState.I.Mode == "tun" ? 50 : 4) && !CoreManager.Instance.CoreRunning)
                    await Main.Reload();

                engaged = VelrelorState.I.Mode switch
                {
                    "tun" => Cfg.TunModeItem.EnableTun
                             && CoreManager.Instance.CoreRunning
                             && CoreManager.Instance.TunRunning
                             && TunIfaceUp(),

                    "proxy" => Cfg.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange
                               && CoreManager.Instance.CoreRunning,

                    _ => CoreManager.Instance.CoreRunning,
                };

                if (engaged)
                    break;
            }

            if (gen != _connGen)
                return;

            AvailabilityCheckResult? result = null;
            bool ok;
            if (VelrelorState.I.Mode == "tun")
            {
                ok = engaged && TunIfaceUp()
                             && CoreManager.Instance.CoreRunning && CoreManager.Instance.TunRunning;
                if (ok)
                {
                    try
                    {
                        // Capped at 4 s. A timeout or cancel leaves result null; ok has already
                        // been decided by the adapter checks above.
                        result = await Status.TestServerAvailability().WaitAsync(TimeSpan.FromSeconds(4));
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
            else if (VelrelorState.I.Mode == "socks")
            {
                ok = engaged;
                if (ok)
                    _ = Task.Run(async () =>
                    {
                        var probe = await Status.TestServerAvailability();
                        if ((probe == null || probe.Time <= 0) && IsCurrentConnect(gen))
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                ServerSilent = true;
                                Toast?.Invoke(L.S("srv_no_answer"));
                                Changed?.Invoke();
                            });
                    });
            }
            else
            {
                result = engaged ? await Status.TestServerAvailability() : null;
                ok = engaged && result is { Time: > 0 };
            }

            if (gen != _connGen) // user switched again mid-probe
                return;

            if (ok)
            {
                ServerSilent = false;
                SessionUp = SessionDown = 0;
                Since = DateTime.Now;
                Set(ConnPhase.On);
                _ = RefreshActiveExitAsync();
            }
            else
            {
                // Undoes whatever this attempt switched on before the core is stopped and the
                // config is diagnosed.
                Status.SystemProxySelected = 0; // undo
                if (Cfg.TunModeItem.EnableTun)
                    await Status.ApplyTunModeAsync(false);
                _socksOn = false;
                await CoreManager.Instance.CoreStop();
                LastError = await DiagnoseAsync();
                // TUN or system-proxy failure retries once in socks mode. The recursion stops
                // there because the mode is now "socks". TUN is never picked automatically.
                if (VelrelorState.I.Mode != "socks" && gen == _connGen) // user fallback, never auto-TUN without click
                {
                    var from = VelrelorState.I.Mode;
                    VelrelorState.I.Mode = "socks";
                    Toast?.Invoke(L.F("mode_fell_back", L.S(ConnModes.Label(from))));
                    Set(ConnPhase.Off);
                    await ConnectAsync(pick: false);
                    return;
                }

                if (LastError != null)
                    Toast?.Invoke(LastError);
                Set(ConnPhase.Failed);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("satra connect", ex);
            Set(ConnPhase.Failed);
        }
    }

    /// <summary>The server accepted nothing — show it as offline.</summary>
    public bool ServerSilent { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>The core log already says what's wrong — by the second timeout this is truth.</summary>
    private static async Task<string?> DiagnoseAsync()
    {
        try
        {
            var cfg = Utils.GetBinConfigPath("config.json"); // config.json — never the shared config-test.json
            var path = CoreInfoManager.Instance.GetCoreExecFile(CoreInfoManager.Instance.GetCoreInfo(ECoreType.Xray), out _);
            // a sing-box (TUN) config is never probed with xray
            if (!File.Exists(cfg) || string.IsNullOrEmpty(path) || !File.Exists(path)
                || !File.ReadAllText(cfg).Contains("\"protocol\"")) // native config inbounds are type-based
                return null;
            var psi = new ProcessStartInfo(path, new string[] { "run", "-test", "-c", cfg })
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            psi.Environment["XRAY_LOCATION_ASSET"] = Utils.GetBinPath("");
            using var p = Process.Start(psi)!;
            var output = await p.StandardOutput.ReadToEndAsync();
            var error = await p.StandardError.ReadToEndAsync();
            var msg = output + error;
            // Waits at most 8 s. A TimeoutException lands in the catch below and yields null.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
            // Exit code 0 means the config parsed, so the fault lies outside the config and no
            // reason is shown.
            if (p.ExitCode == 0) // config is fine: the fault is the network/server, not us
                return null;
            // pick the last line that reports a failure
            var line = msg.Split('\n').LastOrDefault(l => l.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                      ?? "";
            Logging.SaveLog("satra diagnose: " + line);
            return L.S("core_refused") + CoreReason(line);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("satra diagnose", ex);
            return null;
        }
    }

    /// <summary>Raw engine errors mean nothing to users — map the common ones.</summary>
    internal static string CoreReason(string line)
    {
        if (line.Length == 0) return "";
        var l = line.ToLowerInvariant();
        // Checks run in this order, so a line mentioning both "geoip" and "invalid" maps to the
        // geo message.
        var key = l.Contains("address already in use") || l.Contains("only one usage of each socket") ? "core_err_port"
                : l.Contains("geosite") || l.Contains("geoip") || l.Contains(".dat") ? "core_err_geo"
                : l.Contains("failed to parse") || l.Contains("invalid") || l.Contains("unknown") || l.Contains("json") ? "core_err_config"
                : l.Contains("permission denied") || l.Contains("operation not permitted") ? "core_err_perm"
                : null;
        if (key != null) return " · " + L.S(key);
        // English build: a trimmed raw line still beats a fixed apology; other languages: no invented text
        return L.Lang == "en" ? " · " + line[(line.LastIndexOf('>') + 1)..].Trim() : "";
    }

    /// <summary>Exit badge for the active profile, no UI.</summary>
    private async Task RefreshActiveExitAsync()
    {
        try
        {
            var p = Active;
            if (p == null)
                return;

            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            var g = await ExitProbe.LookupAsync(port);
            if (g == null)
                return; // Socks proxy not up, or still settling

            try
            {
                // The exit lookup is capped at 25 s and its failure ignored. The location is
                // stored either way.
                await TorExits.GetAsync(port, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(25));
            }
            catch
            {
            }

            // Geo is locked during the write because this method is also run from Task.Run in
            // UseAsync.
            lock (VelrelorState.I.Geo) // remembered so the idle card shows the last location too
                VelrelorState.I.Geo[NetBadges.GeoKey(p)] =
                    new() { Cc = g.Value.Item2, Ip = g.Value.Item1, At = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            VelrelorState.Save();
            // This may run on a pool thread; subscribers such as the tray touch UI objects.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Changed?.Invoke());
        }
        catch
        {
        }
    }

    public void RaiseChanged()
    {
        Changed?.Invoke();
    }

    /// <summary>A removal that took the active server (before it ran, <paramref name="before"/>) moves a live
    /// connection to the new active one; while off nothing starts.</summary>
    public async Task FollowActiveAsync(string before)
    {
        if (Cfg.IndexId != before && Phase == ConnPhase.On)
            await Profiles.SetDefaultServer(Cfg.IndexId);
    }

    /// <summary>Soft profile switch: Reload is live (~1s dip) and unusable while the system
    /// proxy sits on a stopped core — silent failure. Full disconnect+reconnect instead.</summary>
    public async Task ReconnectAsync()
    {
        await DisconnectAsync();
        await ConnectAsync();
    }

    private int _connGen; // bumps on disconnect and on each connect attempt

    internal bool IsCurrentConnect(int gen) => gen == _connGen;

    public async Task DisconnectAsync()
    {
        // Any disconnect, automatic ones included, blocks the auto-connect in UseAsync until the
        // next ConnectAsync.
        _userOff = true;
        ++_connGen; // cancels a pending connect probe if one is in flight
        Set(ConnPhase.Disconnecting);
        _socksOn = false;
        if (Cfg.TunModeItem.EnableTun)
            await Status.ApplyTunModeAsync(false);
        Status.SystemProxySelected = 0;
        // The 450 ms pause comes after the proxy and TUN are released but before the core stops.
        await Task.Delay(450); // let in-flight Socks5 connections finish, not fail abruptly
        await CoreManager.Instance.CoreStop();
        Since = null;
        Set(ConnPhase.Off);
    }

    /// <summary>Probe everything if needed, select lowest latency.</summary>
    public async Task<ProfileItemModel?> SmartPickAsync(bool quiet = false)
    {
        var items = Profiles.ProfileItems.ToList();
        if (items.Count == 0)
            return null;

        // Pings only when fewer than min(3, count) servers have a latency. For example, 2 servers
        // need both measured, while 10 servers need just 3.
        if (items.Count(p => Ms(p) > 0) < Math.Min(3, items.Count)) // fresh signal first
        {
            // A quiet pick (during connect) waits up to 10 s, otherwise 20 s. On timeout the pick
            // uses whatever latencies exist by then.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(quiet ? 10 : 20));
            try
            {
                await PingEngine.I.PingAllAsync(items).WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Ms of 0 or less means unmeasured or failed, and such servers are never picked. If none
        // qualify, the current server stays.
        var best = items.Where(p => Ms(p) > 0).OrderBy(Ms).FirstOrDefault();
        if (best != null && best.IndexId != Cfg.IndexId)
            await Profiles.SetDefaultServer(best.IndexId);

        return best;
    }

    internal static int Ms(ProfileItemModel p) => PingEngine.I.Ms(p.IndexId);

    /// <summary>Run a test over everything or a chosen subset.</summary>
    public async Task RunTestAsync(ESpeedActionType kind, IList<ProfileItemModel>? only = null)
    {
        Profiles.SelectedProfiles = only?.ToList() ?? Profiles.ProfileItems.ToList();
        await Profiles.ServerSpeedtest(kind);
    }

    public async Task UseAsync(ProfileItemModel p)
    {
        if (Phase == ConnPhase.On)
        {
            await Profiles.SetDefaultServer(p.IndexId);
        }
        else if (await ConfigHandler.SetDefaultServerIndex(AppManager.Instance.Config, p.IndexId) == 0)
        {
            // selection is config.json, never filtered by the subscription lists — refresh
            // even uncardable ones, or this click does nothing at all
            await Profiles.RefreshServers();
        }

        Changed?.Invoke();
        if (Phase == ConnPhase.On)
            _ = Task.Run(async () =>
            { // give the engine 1.5 s to settle before asking for the exit IP
                await Task.Delay(1500);
                await RefreshActiveExitAsync();
            });
        else if (Phase is ConnPhase.Off or ConnPhase.Failed
                 && VelrelorState.I.Mode == "socks" && VelrelorState.I.AutoStart && _autoStarted
                 && !_userOff)
            await ConnectAsync(pick: false);
    }

    /// <summary>Detect, deduplicate, update and refresh latency/location for one share link.</summary>
    public async Task<bool> AddFromClipboardAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Toast?.Invoke(L.S("nothing_clip"));
            return false;
        }

        var trimmed = text.Trim();
        // accept share links, JSON blocks or a bare base64 subscription
        if (!(trimmed.Contains("://")
              || trimmed.StartsWith('{') // Nekoray/v2rayN JSON block pasted directly
              || (trimmed.Length >= 16
                  && Regex.IsMatch(trimmed, @"^[A-Za-z0-9+/=_\-\r\n]+$")))) // bare subscription base64
        {
            Toast?.Invoke(L.S("invalid_link"));
            return false;
        }

        var before = (await AppManager.Instance.SubItems())?.Count ?? 0;
        var beforeProfiles = (await AppManager.Instance.ProfileItems(""))?.Count ?? 0;
        await Main.AddServerViaClipboardAsync(text);
        var subs = (await AppManager.Instance.SubItems()) ?? [];
        // Success is detected only by a change in the subscription or profile count. A link that
        // only updates an existing entry is reported as invalid.
        if (subs.Count == before && ((await AppManager.Instance.ProfileItems(""))?.Count ?? 0) == beforeProfiles)
        {
            Toast?.Invoke(L.S("invalid_link"));
            return false;
        }

        // Subscription added -> fetch it once in the foreground.
        if (subs.Count > before)
        {
            // The newest subscription is taken as the one with the highest Sort.
            var s = subs.OrderByDescending(x => x.Sort).First();
            await Main.UpdateSubscriptionProcess(s.Id, false);
            SubInfo.RefreshAsync(s);
        }

        _ = Task.Run(() => ExitProbe.ProbeAsync()); // fresh flags for the new entries
        Toast?.Invoke(L.S("added"));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Update one subscription (or all) in a single V2RayN-compatible step.</summary>
    public async Task UpdateSubsAsync(string? subId = null)
    {
        SubFallback.Install(); // idempotent
        SubFallback.LastVia = null;
        var active = Cfg.IndexId;
        await Main.UpdateSubscriptionProcess(subId ?? "", false);
        await FollowActiveAsync(active);
        // LastVia is cleared just before the update, so a non-null value means this round was
        // served by a fallback.
        var rescued = SubFallback.LastVia != null; // a fallback door served the list
        var subs = (await AppManager.Instance.SubItems()) ?? [];
        foreach (var s in subs)
        {
            if (subId != null && s.Id != subId)
                continue;

            await SubInfo.RefreshAsync(s);
            // A working fallback door makes the round a success — stale door state must not
            // mark its cached list as error (the headers were real, only the ride broke).
            if (rescued && VelrelorState.I.Subs.TryGetValue(s.Id, out var rm) && rm.Error != null)
            {
                rm.Error = null;
                rm.Fetched = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            await HubSync.EnsureRegisteredAsync(s);
            // An http subscription that fetched without error but imported no profile is marked as
            // a format error.
            if (VelrelorState.I.Subs.TryGetValue(s.Id, out var m) && m.Error == null && s.Url.StartsWith("http")
                && !Profiles.ProfileItems.Any(p => p.Subid == s.Id))
            {
                m.Error = L.S("sub_err_format"); // fetched text exists but nothing imported
                m.ErrorAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        VelrelorState.Save(); // persist error/empty state even on failure
        Changed?.Invoke();

        // Fast flags for freshly added servers.
        _ = Task.Run(() => ExitProbe.ProbeAsync());
    }

    /// <summary>One cheap tick every 15 min; fetch only subs past their own interval.</summary>
    private async Task AutoUpdateSubsAsync(bool startup = false)
    {
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var due = new List<SubItem>();
            foreach (var s in await AppManager.Instance.SubItems() ?? [])
            {
                if (!s.Enabled)
                    continue;
                // Interval is in minutes. A subscription without its own interval uses 360 (6 h =
                // 21600 s) when global auto-update is on; otherwise it is skipped.
                var interval = s.AutoUpdateInterval > 0 ? s.AutoUpdateInterval
                             : VelrelorState.I.AutoUpdate ? 360 : 0; // minutes
                if (interval <= 0)
                    continue;
                // A subscription never fetched counts from 0, so it is always due.
                var last = VelrelorState.I.Subs.TryGetValue(s.Id, out var m) ? m.Fetched : 0L;
                if (now - last >= (long)interval * 60)
                    due.Add(s);
            }

            foreach (var s in due)
                await UpdateSubsAsync(s.Id);
            // On boot, exits are probed once even when no subscription is due. Updates run their
            // own probe.
            if (due.Count == 0 && startup) // nothing due; still probe exits once on boot
                _ = Task.Run(() => ExitProbe.ProbeAsync());
        }
        catch (Exception ex)
        {
            Logging.SaveLog("satra auto update", ex);
        }
    }

    public void Notify(string msg)
    {
        Toast?.Invoke(msg);
    }

    /// <summary>Period bucket key — resets there, counter starts at 0.</summary>
    private static string PeriodKey(string period) => period switch
    {
        "weekly" => $"{ISOWeek.GetWeekOfYear(DateTime.Now)}{ISOWeek.GetYear(DateTime.Now)}",
        "monthly" => DateTime.Now.ToString("yyyy-MM"),
        "total" => "total",
        _ => DateTime.Now.ToString("yyyy-MM-dd"), // daily
    };

    /// <summary>Local consumption from the live byte counter.</summary>
    private void AccountLocal(long bytes)
    {
        var changed = false;
        foreach (var l in VelrelorState.I.Limits.Where(x => x.Enabled))
        {
            var key = PeriodKey(l.Period);
            // Entering a new period clears usage and top-up and lifts an exhausted flag. The next
            // check then compares against the fresh counter.
            if (l.PeriodKey != key)
            {
                l.PeriodKey = key;
                l.UsedBytes = 0;
                l.TopupBytes = 0;
                if (l.Exhausted)
                {
                    l.Exhausted = false;
                    changed = true;
                }
            }

            if (l.Type == "all") // proxied traffic can't be attributed per domain
                l.UsedBytes += bytes;
            // Non-"all" limits never gain bytes here. They only trip when QuotaBytes + TopupBytes
            // is 0 or less, and ApplyLocalLimitsAsync treats a zero quota as blocked anyway.
            if (l.UsedBytes >= l.QuotaBytes + l.TopupBytes && !l.Exhausted)
            {
                l.Exhausted = true;
                changed = true;
                Toast?.Invoke(L.F("limit_reached", l.Name));
            }
            // A used-up "all" limit also ends a session connected again in the same period.
            changed |= l.Type == "all" && l.Exhausted;
        }

        if (changed) _ = ApplyLocalLimitsAsync();
    }

    /// <summary>Apply/lift the local "all" cutoff and sync per-domain blocks (asynchronous, for Add).</summary>
    public async Task ApplyLocalLimitsAsync()
    {
        var all = VelrelorState.I.Limits.Where(l => l.Enabled).ToList();
        // Any exhausted "all" limit ends the session. Since an exhausted flag only clears with a
        // new period, a manual reconnect in the same period gets cut again on the next stats tick.
        if (all.Any(l => l.Type == "all" && l.Exhausted) && Phase == ConnPhase.On)
            await DisconnectAsync(); // cutoff is non-negotiable; lift = manual connect with counter at 0
        await LocalRules.SyncAsync(all.Where(l => l.Type != "all" && (l.Exhausted || l.QuotaBytes == 0)).ToList());
        VelrelorState.Save();
        Changed?.Invoke();
    }
}
