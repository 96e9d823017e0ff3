/*
 * Checks Hardening.ApplyAsync against the shared app config, and checks how SecureStore seals
 * velrelor.json. OnConfig snapshots the whole Config together with the state's Mode and Hardened,
 * then runs the body. Afterwards it reassigns every writable property and saves both files,
 * because ApplyAsync writes to disk and later tests share that config. The hardening test runs
 * ApplyAsync twice: first from Hardened = 0 to get the full set, then again once current to see
 * what is still repaired.
 */
using System.Text;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using v2rayN.Desktop.Velrelor.Services;
using Avalonia.Headless.XUnit;
using Xunit;

namespace SatraN.Tests;

/// Launch-time hardening of the engine settings, and the encrypted state file.
public class HardeningTests
{
    /// Runs body on the app's config and puts every setting back afterwards.
    static async Task OnConfig(Func<Config, Task> body)
    {
        var cfg = AppManager.Instance.Config;
        // A deep copy, because the body edits nested objects such as Inbound[0] and TunModeItem in
        // place; a shallow snapshot would share them and restore nothing.
        var keep = JsonUtils.DeepCopy(cfg)!;
        var (mode, hardened) = (VelrelorState.I.Mode, VelrelorState.I.Hardened);
        try { await body(cfg); }
        finally
        {
            // Each writable property is reassigned on the same cfg instance that other code holds,
            // so the snapshot's nested objects replace the edited ones.
            foreach (var p in typeof(Config).GetProperties().Where(p => p.CanWrite)) p.SetValue(cfg, p.GetValue(keep));
            await ConfigHandler.SaveConfig(cfg);
            (VelrelorState.I.Mode, VelrelorState.I.Hardened) = (mode, hardened);
            VelrelorState.Save();
        }
    }

    [AvaloniaFact]
    public Task AnInstallBehindTheRevisionGetsTheFullSetOnce() => OnConfig(async cfg =>
    {
        var st = VelrelorState.I;
        // Zero is behind Hardening.Revision, so ApplyAsync takes the full path; each value set
        // below differs from what that path is asserted to leave.
        st.Hardened = 0;
        st.Mode = "tun";
        cfg.Inbound[0].LocalPort = 10808;
        cfg.Inbound[0].DestOverride = ["http"];
        cfg.TunModeItem.Mtu = 1400;
        cfg.SimpleDNSItem = ConfigHandler.InitBuiltinSimpleDNS();
        cfg.SimpleDNSItem.RemoteDNS = "8.8.8.8";
        cfg.SimpleDNSItem.DirectDNS = "";
        cfg.Mux4RayItem.XudpProxyUDP443 = "reject";
        await Hardening.ApplyAsync();

        Assert.Equal(Hardening.Revision, st.Hardened);
        Assert.Equal("socks", st.Mode);
        Assert.Equal(Hardening.VelrelorSocksPort, cfg.Inbound[0].LocalPort);
        Assert.Equal(["http", "tls", "quic"], cfg.Inbound[0].DestOverride);
        Assert.True(cfg.Inbound[0].RouteOnly && cfg.Inbound[0].SniffingEnabled);
        Assert.StartsWith("https://", cfg.SimpleDNSItem.RemoteDNS);
        Assert.Equal(LocalRules.DirectDns(st.Routing), cfg.SimpleDNSItem.DirectDNS);
        Assert.Equal("allow", cfg.Mux4RayItem.XudpProxyUDP443);
        Assert.Equal(9000, cfg.TunModeItem.Mtu);
        // Reading guiNConfig.json back shows that ApplyAsync saved the new port to disk, not only
        // in memory.
        Assert.Equal(Hardening.VelrelorSocksPort, JsonUtils.Deserialize<Config>(File.ReadAllText(Utils.GetConfigPath("guiNConfig.json")))!.Inbound[0].LocalPort);
        foreach (var f in new[] { "guiNConfig.json", "velrelor.json" })
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Utils.GetConfigPath(f)));

        // Once current, the user's own choices stand; only a broken mode and the legacy protect are repaired.
        cfg.TunModeItem.Mtu = 1400;
        cfg.Inbound[0].LocalPort = 10808;
        cfg.TunModeItem.EnableLegacyProtect = false;
        // An empty mode counts as broken, so it is repaired to socks even though Hardened already
        // equals Revision.
        st.Mode = "";
        await Hardening.ApplyAsync();
        Assert.Equal(1400, cfg.TunModeItem.Mtu);
        Assert.Equal(10808, cfg.Inbound[0].LocalPort);
        Assert.True(cfg.TunModeItem.EnableLegacyProtect);
        Assert.Equal("socks", st.Mode);
    });

    [Fact]
    public void StateIsEncryptedOnDiskAndLoadsBack()
    {
        var path = Utils.GetConfigPath("velrelor.json");
        // Saving first makes sure the file exists, so keep holds bytes that the finally block can
        // restore.
        VelrelorState.Save();
        var keep = File.ReadAllBytes(path);
        // A fresh GUID cannot be in the file by chance, so finding it in the raw bytes would mean
        // the state was written as plain text.
        var mark = "device-" + Guid.NewGuid().ToString("N");
        try
        {
            VelrelorState.I.DeviceName = mark;
            VelrelorState.I.Favorites.Add(mark);
            VelrelorState.Save();
            var raw = File.ReadAllBytes(path);
            Assert.True(SecureStore.IsEncrypted(raw));
            Assert.DoesNotContain(mark, Encoding.UTF8.GetString(raw));
            // Empty text seals to the header alone, and opens to empty text again.
            Assert.Equal("", SecureStore.Decrypt(SecureStore.Encrypt("")));

            VelrelorState.I.DeviceName = "not saved";
            VelrelorState.Load();
            Assert.Equal(mark, VelrelorState.I.DeviceName);
            Assert.Contains(mark, VelrelorState.I.Favorites);

            // A plain file from an older build still loads, and is written back encrypted.
            File.WriteAllText(path, $"{{\"DeviceName\":\"{mark}-plain\"}}");
            VelrelorState.Load();
            Assert.Equal(mark + "-plain", VelrelorState.I.DeviceName);
            Assert.True(SecureStore.IsEncrypted(File.ReadAllBytes(path)));

            // A tampered file does not load: the state starts afresh.
            raw = File.ReadAllBytes(path);
            // Flipping every bit of the last byte alters the sealed data; Load then leaves the
            // state fresh instead of loading the plain-file name.
            raw[^1] ^= 0xFF;
            File.WriteAllBytes(path, raw);
            VelrelorState.Load();
            Assert.NotEqual(mark + "-plain", VelrelorState.I.DeviceName);
        }
        finally
        {
            // Writing back the original bytes and reloading returns the process-wide state to how
            // the test found it.
            File.WriteAllBytes(path, keep);
            VelrelorState.Load();
        }
    }
}
