using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Velrelor;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Everything Velrelor forces on the engine, re-asserted on EVERY launch. These are
/// correctness/safety settings, not preferences — a user de-hardening them re-opens
/// serious holes (DNS leak to domestic resolvers, mobile-app UDP breakage, loopback
/// bypass in system mode). After a write the main process is reloaded, which
/// regenerates the engine config, so the values reach the running profile.
/// </summary>
public static class Hardening
{
    /// <summary>
    /// Build stamp of the forced settings. An install hardened at a lower revision gets
    /// the full set re-applied once.
    /// </summary>
    public const int Revision = 5;

    /// <summary>Local SOCKS listener port.</summary>
    public const int VelrelorSocksPort = 28888;

    /// <summary>
    /// The first block runs only when the stored revision is behind. The repairs after it run on
    /// every launch.
    /// </summary>
    public static async Task ApplyAsync()
    {
        var st = VelrelorState.I;
        var cfg = AppManager.Instance.Config;

        // Hardened is only raised after the save succeeds. If anything throws, it stays behind and
        // the whole set is retried next launch.
        if (st.Hardened < Revision)
        {
            try
            {
                cfg.SimpleDNSItem ??= ConfigHandler.InitBuiltinSimpleDNS();
                var dns = cfg.SimpleDNSItem;

                // Anything other than DNS-over-HTTPS is replaced with the built-in resolver.
                if (string.IsNullOrEmpty(dns.RemoteDNS) || !dns.RemoteDNS.StartsWith("https://"))
                    dns.RemoteDNS = "https://cloudflare-dns.com/dns-query";
                dns.BlockBindingQuery = true;

                dns.UseSystemHosts = false;

                foreach (var inb in cfg.Inbound ?? new List<InItem>())
                {
                    // Several core builders key QUIC on meeting the LISTENER's UDP flag,
                    // not the global switch — this is what keeps QUIC out of system mode.
                    inb.UdpEnabled = true;
                    // Sniffing has to be on, or DestOverride and RouteOnly below have no effect.
                    inb.SniffingEnabled = true;

                    // Routing still uses the sniffed destination; the original QQ fix —
                    // replacing the connect destination with the sniffed hostname broke
                    // app traffic on mobile sites — stands.
                    inb.RouteOnly = true;
                    // The whole list is replaced, so any user additions are dropped.
                    inb.DestOverride = new() { "http", "tls", "quic" };

                    if (inb.LocalPort is 0 or (10808 or 10809))   // 0 = never saved
                        inb.LocalPort = VelrelorSocksPort;           // rev 2: was 10808, collided with macOS Velrelor
                }

                // The only switch that lets QUIC in at all, and it is shared by both
                // listeners, which is why it is forced on rather than left to the user.
                if (cfg.Mux4RayItem != null)
                    cfg.Mux4RayItem.XudpProxyUDP443 = "allow";

                // Only an empty fingerprint is filled, so a chosen one is kept.
                if (string.IsNullOrEmpty(cfg.CoreBasicItem.DefFingerprint))
                    cfg.CoreBasicItem.DefFingerprint = "chrome";

                // System proxy bypasses this process; only the kernel sees all traffic.
                cfg.TunModeItem.AutoRoute = true;
                cfg.TunModeItem.StrictRoute = true;
                cfg.TunModeItem.EnableIPv6Address = true;
                cfg.TunModeItem.EnableLegacyProtect = true;
                cfg.TunModeItem.Stack = "mixed";
                // Only MTUs at or below 1500 are raised. For example, 1400 becomes 9000, while
                // 9200 is kept.
                if (cfg.TunModeItem.Mtu <= 1500) cfg.TunModeItem.Mtu = 9000;
                // Replaced when empty, or when it still holds that resolver while routing is not
                // "china". Any other user value is kept.
                if (string.IsNullOrEmpty(dns.DirectDNS) ||
                    (dns.DirectDNS.Contains("119.29.29.29") && st.Routing != "china"))
                    dns.DirectDNS = LocalRules.DirectDns(st.Routing);

                // Mode lives in state, never here — v2rayN writes ConnectionMode from every
                // toggle operation, so anything stored here drifts with it.
                st.Mode = "socks";

                // macOS has CGEvent; Linux query_keymap sees no synthetic keys.
                if (OperatingSystem.IsWindows()) EnsureHotkey(cfg);

                // The order is save, then stamp the revision, then reload, so the reload
                // regenerates from the saved values.
                await ConfigHandler.SaveConfig(cfg);
                st.Hardened = Revision;
                VelrelorState.Save();
                // The reload is skipped when the core instance does not exist yet.
                if (SatraCore.I != null) await SatraCore.I.Main.Reload();
            }
            catch (Exception ex)
            {
                ServiceLib.Common.Logging.SaveLog("velrelor hardening", ex);
            }
        }

        // Heal state written by the un-synchronised builds (an empty mode is invalid).
        if (!ConnModes.IsValid(st.Mode))
        {
            // This runs regardless of the revision, so a bad mode is healed even on current
            // installs.
            st.Mode = "socks";
            VelrelorState.Save();
        }
        // This is re-checked on every launch, even when the revision is current.
        if (!cfg.TunModeItem.EnableLegacyProtect)
        {
            cfg.TunModeItem.EnableLegacyProtect = true;
            await ConfigHandler.SaveConfig(cfg);   // direct write: the one hardening field that
                                                   // needs NO core restart.
        }

        // Credentials must never be world-readable on a shared machine.
        foreach (var f in new[] { "guiNConfig.json", "guiNDB.db", "velrelor.json" })
            SecureStore.Restrict(Utils.GetConfigPath(f));
    }

    /// <summary>Global hotkeys live in the same config the engine owns, so they survive rewrites.</summary>
    private static void EnsureHotkey(Config cfg)
    {
        cfg.GlobalHotkeys ??= new();
        // Idempotent: an existing binding for this action is left as it is, even if remapped.
        if (cfg.GlobalHotkeys.Any(k => k.EGlobalHotkey == EGlobalHotkey.RebuildConnection)) return;
        cfg.GlobalHotkeys.Add(new KeyEventItem
        {
            EGlobalHotkey = EGlobalHotkey.RebuildConnection,
            Control = true,
            Alt = true,
            KeyCode = 62
        });
    }
}
