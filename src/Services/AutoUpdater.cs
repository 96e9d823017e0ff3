using System.Threading;
using Avalonia.Threading;
using ServiceLib.Common;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// خودکار: بررسی نسخه برنامه هر ۱۲ ساعت (AppUpdateMode)، بروزرسانی دارایی‌ها
/// (geoip/geosite/rules — AutoAssets)؛ هسته‌هایی که نمونهٔ روشن دارند یا نصب ریشه
/// می‌خواهند در PendingCores می‌مانند.
/// </summary>
public static class AutoUpdater
{
    public enum St
    {
        Idle,
        Checking,
        Available,
        Downloading,
        Ready,
        Installing,
        Error,
        UpToDate
    }

    private static int _busy;
    public static St State { get; private set; } = St.Idle;
    public static VelrelorAppUpdate.CheckResult? Found { get; private set; }
    public static string? ReadyPath { get; private set; }
    public static double Progress { get; private set; }
    public static string? Error { get; private set; }
    public static event Action? Changed;

    public static void Start()
    {
        // The first check runs 15 s after start. Returning true keeps the 12-hour timer running.
        DispatcherTimer.RunOnce(() => _ = RunAsync(false), TimeSpan.FromSeconds(15));
        DispatcherTimer.Run(() =>
        {
            _ = RunAsync(false);
            return true;
        }, TimeSpan.FromHours(12));
    }

    private static void Set(St s)
    {
        State = s;
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    public static async Task RunAsync(bool manual)
    {
        // A second run that starts while one is active returns at once, so a manual check during a
        // timer run is dropped rather than queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;
        try
        {
            // Stamped before the app check, and a minute of slack covers the 15 s start delay, so
            // the timer's tick 12 hours after the previous run still updates the assets.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await CheckAppAsync(manual);
            if (VelrelorState.I.AutoAssets && (manual || now - VelrelorState.I.LastAssetCheck > 12 * 3600 - 60))
            {
                // The time is saved before the update, so a failing asset pass is not retried
                // until the next 12-hour window or a manual run.
                VelrelorState.I.LastAssetCheck = now;
                VelrelorState.Save();
                await AssetsAsync();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("satra autoupdate", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private static async Task CheckAppAsync(bool manual)
    {
        // A download or install in progress, or a finished one, keeps Found and ReadyPath from
        // being replaced by a new check.
        if (State is St.Downloading or St.Installing or St.Ready)
            return;
        Set(St.Checking);
        var r = await VelrelorAppUpdate.CheckAsync();
        VelrelorState.I.LastAppCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!r.HasUpdate)
        {
            Found = null;
            // A null Version means the check itself failed. Otherwise there is simply no newer
            // release.
            Error = r.Version == null ? L.S("asset_err_check") : null;
            Set(r.Version == null ? St.Error : St.UpToDate);
            return;
        }
        Found = r;
        Set(St.Available);
        if (VelrelorState.I.AppUpdateMode == 1)
            await DownloadAsync();
    }

    public static async Task DownloadAsync()
    {
        var r = Found;
        if (r?.AssetUrl == null || r.AssetName == null || State is St.Downloading or St.Ready)
            return;
        Set(St.Downloading);
        var last = DateTime.MinValue;
        var prog = new Progress<(long Done, long? Total)>(p =>
        {
            // An unknown or zero total gives no ratio, so the bar is not moved.
            if (p.Total is not > 0)
                return;
            Progress = p.Done / (double)p.Total.Value;
            // Progress is stored on every report, but Changed fires at most once per 250 ms.
            if ((DateTime.Now - last).TotalMilliseconds > 250)
            {
                last = DateTime.Now;
                Dispatcher.UIThread.Post(() => Changed?.Invoke());
            }
        });
        var (ok, path, err) =
            await VelrelorAppUpdate.DownloadAsync(r.AssetUrl, r.AssetName, prog, sha256: r.Sha256);
        if (!ok || path == null)
        {
            Error = err ?? L.S("asset_err_download");
            Set(St.Error);
            return;
        }
        ReadyPath = path;
        Progress = 1;
        Set(St.Ready);
    }

    public static async Task InstallAsync()
    {
        if (State != St.Ready)
            await DownloadAsync();
        if (State != St.Ready || ReadyPath == null)
            return;
        Set(St.Installing);
        var err = await VelrelorAppUpdate.InstallAsync(ReadyPath);
        if (err != null)
        {
            Error = err;
            // After a failed install the state goes back to Ready so the same downloaded file can
            // be installed again.
            Set(St.Ready);
            SatraCore.I.Notify(err);
        }
    }

    /// <summary>دارایی‌ها و هسته‌ها — هسته‌ای که نمونهٔ فعال دارد یا نصب ریشه می‌خواهد در PendingCores می‌ماند.</summary>
    private static async Task AssetsAsync()
    {
        // Rebuilt on every pass, so it lists only what the latest pass held back.
        PendingCores.Clear();
        foreach (var k in new[] { AssetUpdates.Kind.Geo, AssetUpdates.Kind.Rules, AssetUpdates.Kind.Xray, AssetUpdates.Kind.SingBox })
        {
            // Each kind fails on its own, so one bad source does not stop the rest.
            try
            {
                var info = await AssetUpdates.InfoAsync(k, true);
                if (!AssetUpdates.IsNewer(info))
                    continue;
                // هسته روشن → لمس فایل در جای فعال رشتهٔ نمونه‌های روشن را ناقص
                // (undefined behavior) می‌کند؛ می‌ماند تا نمونه‌ها خاموش شوند.
                if (k is AssetUpdates.Kind.Xray or AssetUpdates.Kind.SingBox
                    && (SatraCore.I.Phase != ConnPhase.Off
                        || AssetUpdates.CoreNeedsRoot(k))) // نصب ریشه
                {
                    PendingCores.Add(k);
                    continue;
                }
                var err = await AssetUpdates.UpdateAsync(k, null);
                Logging.SaveLog($"satra auto asset {k}: {err ?? "ok " + info.Latest}");
            }
            catch (Exception ex)
            {
                Logging.SaveLog("satra auto asset " + k, ex);
            }
        }
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    /// <summary>هسته‌هایی که نسخهٔ جدیدشان آماده ولی نمونهٔ جاری از آن‌ها روشن است.</summary>
    public static List<AssetUpdates.Kind> PendingCores { get; } = [];
}
