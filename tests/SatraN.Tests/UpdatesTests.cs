using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Headless.XUnit;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

// The app, geo, rules and engine updates. The app's update feed and files come from the Hub stand-in (stubs/hub) serving
// https://hub.example:2097 on 127.0.0.1: UpdNet's last route dials the Hub at SATRA_HUB_ORIGIN, the direct route is off
// (both set in TestApp), and this process trusts a test CA that signs the stand-in's hub.example certificate. Geo, rule
// and engine updates first ask api.github.com (no setting, never dialled here), so their validation with the stand-in
// engine and their rollback are driven below that lookup.
public class UpdatesTests
{
    static readonly string TlsDir = Path.Combine(Path.GetTempPath(), "satran-updtls-" + Environment.ProcessId);
    static readonly string Asset = "MelnoVex-1.9.5-linux-x64.tar.gz"; // the Linux (non-deb) release file

    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    /// The TLS trust store is read natively and once, so the CA is made and named in SSL_CERT_FILE before any TLS.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TrustTestHub()
    {
        if (!OperatingSystem.IsLinux()) return;
        Directory.CreateDirectory(TlsDir);
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=SatraN test CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=hub.example", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("hub.example");
        req.CertificateExtensions.Add(san.Build());
        using var leaf = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(8));
        File.WriteAllText(Path.Combine(TlsDir, "ca.pem"), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(TlsDir, "hub.pem"), leaf.ExportCertificatePem());
        File.WriteAllText(Path.Combine(TlsDir, "hub.key"), key.ExportPkcs8PrivateKeyPem());
        SetEnv("SSL_CERT_FILE", Path.Combine(TlsDir, "ca.pem"), 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(TlsDir, true); } catch { } };
    }

    /// The Hub stand-in on 127.0.0.1:2097 (the port the code names) serving releases from its own temp folder.
    sealed class Hub : IAsyncDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("satran-dl-").FullName;
        Process? _p;

        public byte[] Put(string rel, int size = 40000)
        {
            var f = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            var b = RandomNumberGenerator.GetBytes(size);
            File.WriteAllBytes(f, b);
            return b;
        }

        /// Started once a release is in place; ready when it serves that release (another run may hold the port).
        public async Task StartAsync(string version)
        {
            var dll = typeof(UpdatesTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HubDll").Value!;
            var leaf = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(TlsDir, "hub.pem"))).Thumbprint;
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == leaf })
                { Timeout = TimeSpan.FromSeconds(5) };
            for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(90);)
            {
                if (_p is null || _p.HasExited)
                {
                    _p?.Dispose();
                    var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                        { RedirectStandardOutput = true, RedirectStandardError = true };
                    foreach (var a in new[] { dll, "--urls", "https://127.0.0.1:2097", "--dl-dir", Dir,
                                 "--Kestrel:Certificates:Default:Path=" + Path.Combine(TlsDir, "hub.pem"),
                                 "--Kestrel:Certificates:Default:KeyPath=" + Path.Combine(TlsDir, "hub.key") })
                        psi.ArgumentList.Add(a);
                    _p = Process.Start(psi)!;
                    _p.OutputDataReceived += (_, _) => { };
                    _p.ErrorDataReceived += (_, _) => { };
                    _p.BeginOutputReadLine();
                    _p.BeginErrorReadLine();
                }
                try
                {
                    if ((await http.GetStringAsync("https://127.0.0.1:2097/velrelor/dl/latest.json")).Contains($"\"{version}\"")) return;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
                await Task.Delay(500);
            }
            throw new InvalidOperationException("the Hub stand-in did not start on 127.0.0.1:2097");
        }

        public async ValueTask DisposeAsync()
        {
            if (_p is { HasExited: false }) { _p.Kill(true); await _p.WaitForExitAsync(); }
            _p?.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// No connection and no server in the list while a test runs, so UpdNet's tunnel and temporary-engine routes have
    /// nothing to go through (a loopback server's freedom outbound would leave the machine); the list is read back from
    /// the database afterwards.
    static async Task Isolated(Func<Task> body)
    {
        if (SatraCore.I is null) _ = new SatraCore(new MainWindowViewModel());
        if (SatraCore.I!.Phase != ConnPhase.Off) await SatraCore.I.DisconnectAsync();
        var st = VelrelorState.I;
        var (mode, assets, last) = (st.AppUpdateMode, st.AutoAssets, st.LastAssetCheck);
        SatraCore.I!.Profiles.ProfileItems.Clear();
        try { await body(); }
        finally
        {
            (st.AppUpdateMode, st.AutoAssets, st.LastAssetCheck) = (mode, assets, last);
            await SatraCore.I.Profiles.RefreshServers();
        }
    }

    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    [AvaloniaFact]
    public Task AppUpdateIsCheckedOnTheHubFeedAndDownloadedVerifiedOnlyInAutoMode() => Isolated(async () =>
    {
        VelrelorState.I.AutoAssets = false;
        for (var i = 0; i < 600 && AutoUpdater.State is AutoUpdater.St.Checking or AutoUpdater.St.Downloading; i++) await Task.Delay(100);
        Assert.NotEqual(AutoUpdater.St.Ready, AutoUpdater.State);

        // No Hub answering: the check fails and says so; a second run meanwhile returns at once (the timer's busy guard).
        // A timer run that a start scheduled may still hold the guard: then the pair is tried again after it.
        var (first, second) = (AutoUpdater.RunAsync(false), AutoUpdater.RunAsync(true));
        for (var i = 0; i < 100 && first.IsCompleted; i++)
        {
            await second.WaitAsync(TimeSpan.FromSeconds(90));
            await Task.Delay(200);
            (first, second) = (AutoUpdater.RunAsync(false), AutoUpdater.RunAsync(true));
        }
        Assert.True(second.IsCompleted);
        Assert.False(first.IsCompleted);
        await first.WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal((AutoUpdater.St.Error, L.S("asset_err_check")), (AutoUpdater.State, AutoUpdater.Error));

        await using var hub = new Hub();
        hub.Put("1.9.0/" + Asset.Replace("1.9.5", "1.9.0"));
        await hub.StartAsync("1.9.0");
        await AutoUpdater.RunAsync(true).WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal(AutoUpdater.St.UpToDate, AutoUpdater.State);

        // A newer release: "notify me" only reports it, "download automatically" fetches and verifies it.
        var bytes = hub.Put("1.9.5/" + Asset);
        VelrelorState.I.AppUpdateMode = 0;
        await AutoUpdater.RunAsync(true).WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal(AutoUpdater.St.Available, AutoUpdater.State);
        Assert.Equal(("1.9.5", Asset, Sha(bytes)), (AutoUpdater.Found!.Version, AutoUpdater.Found.AssetName, AutoUpdater.Found.Sha256));
        Assert.Null(AutoUpdater.ReadyPath);

        VelrelorState.I.AppUpdateMode = 1;
        await AutoUpdater.RunAsync(true).WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal(AutoUpdater.St.Ready, AutoUpdater.State);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(AutoUpdater.ReadyPath!));
        Assert.Equal("hub-ip", UpdNet.LastRoute);
    });

    [AvaloniaFact]
    public Task ATamperedHubDownloadIsRefusedAndTheSameReleaseIsTakenFromTheMirror() => Isolated(async () =>
    {
        await using var hub = new Hub();
        var good = hub.Put("mirror/gitsatra/MelnoVex/releases/download/v1.9.5/" + Asset);
        hub.Put("1.9.5/" + Asset);
        await hub.StartAsync("1.9.5");
        var url = "https://hub.example:2097/velrelor/dl/1.9.5/" + Asset;

        var (ok, path, _) = await VelrelorAppUpdate.DownloadAsync(url, Asset, null, sha256: Sha(good)).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(ok);
        Assert.Equal(good, await File.ReadAllBytesAsync(path!));

        // Neither copy matches: nothing is kept and the error is returned.
        File.Delete(path!);
        var (ok2, path2, err) = await VelrelorAppUpdate.DownloadAsync(url, Asset, null, sha256: Sha([1, 2, 3])).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.False(ok2);
        Assert.Null(path2);
        Assert.NotNull(err);
        Assert.False(File.Exists(path));
    });

    [AvaloniaFact]
    public Task AssetsAreCheckedOnAManualRunAndOtherwiseOnlyOnceIn12Hours() => Isolated(async () =>
    {
        VelrelorState.I.AutoAssets = true;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var recent = now - 11 * 3600;
        VelrelorState.I.LastAssetCheck = recent;
        await AutoUpdater.RunAsync(false).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.Equal(recent, VelrelorState.I.LastAssetCheck);

        VelrelorState.I.LastAssetCheck = now - 13 * 3600;
        await AutoUpdater.RunAsync(false).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(VelrelorState.I.LastAssetCheck >= now);

        VelrelorState.I.LastAssetCheck = recent;
        await AutoUpdater.RunAsync(true).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(VelrelorState.I.LastAssetCheck >= now);
    });

    [Fact]
    public void VersionRulesDecideWhatCountsAsAnUpdate()
    {
        // App and engines: numeric parts compared in order, a missing part counts as 0, text around them is ignored.
        Assert.True(VelrelorAppUpdate.IsNewer("1.10.0", "1.9.0"));
        Assert.True(VelrelorAppUpdate.IsNewer("v2.0", "1.9.9"));
        Assert.False(VelrelorAppUpdate.IsNewer("1.9", "1.9.0"));
        Assert.False(VelrelorAppUpdate.IsNewer("1.8.24", "1.9.0"));

        AssetUpdates.Info InfoOf(AssetUpdates.Kind k, string cur, string? latest, DateTime? at = null) => new(k, cur, latest, at, false);
        // Engines update only to a higher version; geo data to any other release; nothing without a known latest.
        Assert.True(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Xray, "1.8.24", "1.8.25")));
        Assert.False(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.SingBox, "1.10.0", "1.9.9")));
        Assert.True(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Geo, "202612140000", "202612010000")));
        Assert.False(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Geo, "202612140000", "202612140000")));
        Assert.False(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Xray, "1.8.24", null)));
        // Rule sets carry a date: due when never updated or last updated more than 3 days ago.
        Assert.True(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Rules, "", "2026-12-14")));
        Assert.True(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Rules, "", "2026-12-14", DateTime.Now.AddDays(-4))));
        Assert.False(AssetUpdates.IsNewer(InfoOf(AssetUpdates.Kind.Rules, "", "2026-12-14", DateTime.Now.AddDays(-1))));
    }

    [AvaloniaFact]
    public async Task GeoFilesAreValidatedWithTheEngineSwappedInAndRolledBack()
    {
        if (SatraCore.I is null) _ = new SatraCore(new MainWindowViewModel());
        var au = typeof(AssetUpdates);
        Task<string?> Validate(string d) => (Task<string?>)au.GetMethod("ValidateGeoAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [d])!;
        void Swap(string from, string to) => au.GetMethod("Swap", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [AssetUpdates.Kind.Geo, from, to, new[] { "geoip.dat", "geosite.dat" }]);
        var bin = ServiceLib.Common.Utils.GetBinPath("");
        var (ip, site) = (Path.Combine(bin, "geoip.dat"), Path.Combine(bin, "geosite.dat"));
        var saved = new[] { ip, site }.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        var cand = Directory.CreateTempSubdirectory("satran-geo-").FullName;
        try
        {
            File.WriteAllText(ip, "old geoip");
            File.Delete(site);
            VelrelorState.I.Assets["Geo"] = "202601010000";

            // The engine's `run -test` needs both lists on the asset path: an incomplete download is refused.
            File.WriteAllText(Path.Combine(cand, "geoip.dat"), "new geoip");
            Assert.NotNull(await Validate(cand));
            File.WriteAllText(Path.Combine(cand, "geosite.dat"), "new geosite");
            Assert.Null(await Validate(cand));

            Swap(cand, bin);
            Assert.Equal(("new geoip", "new geosite"), (File.ReadAllText(ip), File.ReadAllText(site)));
            Assert.True((await AssetUpdates.InfoAsync(AssetUpdates.Kind.Geo, false)).CanRollback);

            // Rollback brings back the old file, removes the one that was not there, and the previous version.
            VelrelorState.I.Assets["Geo"] = "202612140000";
            Assert.Null(await AssetUpdates.RollbackAsync(AssetUpdates.Kind.Geo));
            Assert.Equal("old geoip", File.ReadAllText(ip));
            Assert.False(File.Exists(site));
            Assert.Equal("202601010000", VelrelorState.I.Assets["Geo"]);
            Assert.False((await AssetUpdates.InfoAsync(AssetUpdates.Kind.Geo, false)).CanRollback);
            Assert.Equal(L.S("asset_no_rollback"), await AssetUpdates.RollbackAsync(AssetUpdates.Kind.Geo));
        }
        finally
        {
            Directory.Delete(cand, true);
            VelrelorState.I.Assets.Remove("Geo");
            foreach (var (f, b) in new[] { ip, site }.Zip(saved))
                if (b is null) File.Delete(f); else File.WriteAllBytes(f, b);
        }
    }

    [AvaloniaFact]
    public async Task AnEngineThatRunsIsInstalledOverTheLiveOneAndRolledBack()
    {
        if (SatraCore.I is null) _ = new SatraCore(new MainWindowViewModel());
        var au = typeof(AssetUpdates);
        Task<T> Call<T>(string m, params object[] a) => (Task<T>)au.GetMethod(m, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, a)!;
        var live = ServiceLib.Common.Utils.GetBinPath("xray", "xray");
        var saved = await File.ReadAllBytesAsync(live);
        var dir = Directory.CreateTempSubdirectory("satran-core-").FullName;
        string Script(string name, string body)
        {
            var f = Path.Combine(dir, name);
            File.WriteAllText(f, "#!/bin/sh\n" + body + "\n");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return f;
        }
        try
        {
            Assert.Equal("1.8.24", await AssetUpdates.CoreVersionAsync(AssetUpdates.Kind.Xray));
            // A download that does not run (`version` fails or prints nothing) is never installed.
            Assert.False(await Call<bool>("RunsAsync", Script("broken", "exit 1")));
            Assert.False(await Call<bool>("RunsAsync", Script("silent", "exit 0")));
            var next = Script("xray", "echo 'Xray 1.8.30 (next)'");
            Assert.True(await Call<bool>("RunsAsync", next));

            Assert.Null(await Call<string?>("InstallCoreAsync", AssetUpdates.Kind.Xray, next));
            Assert.Equal("1.8.30", await AssetUpdates.CoreVersionAsync(AssetUpdates.Kind.Xray));
            Assert.True((await AssetUpdates.InfoAsync(AssetUpdates.Kind.Xray, false)).CanRollback);

            Assert.Null(await AssetUpdates.RollbackAsync(AssetUpdates.Kind.Xray));
            Assert.Equal("1.8.24", await AssetUpdates.CoreVersionAsync(AssetUpdates.Kind.Xray));
            Assert.Equal(saved, await File.ReadAllBytesAsync(live));

            // With the installed engine running, the rollback still takes its place (a running program's file can't
            // be written over).
            var copy = Path.Combine(dir, "copy");
            File.Copy(live, copy);
            Assert.Null(await Call<string?>("InstallCoreAsync", AssetUpdates.Kind.Xray, copy));
            var conf = Path.Combine(dir, "run.json");
            File.WriteAllText(conf, $$$"""{"inbounds":[{"listen":"127.0.0.1","port":{{{TestApp.FreePort()}}},"protocol":"socks","settings":{"auth":"noauth"} }],"outbounds":[{"protocol":"freedom"}]}""");
            using var running = Process.Start(new ProcessStartInfo(live, ["run", "-c", conf]) { RedirectStandardOutput = true })!;
            try { Assert.Null(await AssetUpdates.RollbackAsync(AssetUpdates.Kind.Xray)); }
            finally { running.Kill(); running.WaitForExit(); }
            Assert.Equal(saved, await File.ReadAllBytesAsync(live));
        }
        finally
        {
            var now = await File.ReadAllBytesAsync(live);
            if (!now.SequenceEqual(saved)) await File.WriteAllBytesAsync(live, saved);
            Directory.Delete(dir, true);
        }
    }
}
