using System.Net;
using System.Net.Sockets;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Satra;

public enum AuditState { Pass, Warn, Fail, Info }

/// <summary>The security audit's grading and its checks that need only the server's config.</summary>
public static class ConfigAudit
{
    public sealed record Item(string Key, AuditState State, string Detail);

    private static readonly int[] HttpsPorts = [443, 8443, 2053, 2083, 2087, 2096];
    private static readonly string[] Browsers = ["chrome", "firefox", "safari", "edge", "ios", "android", "random", "randomized", "360", "qq"];

    /// <summary>
    /// 0-100: Pass earns Max, Warn half of it rounded down, Fail nothing; rows without a state or
    /// with Info count in neither sum.
    /// </summary>
    public static int Score(IEnumerable<(int Max, AuditState? State)> rows)
    {
        int got = 0, total = 0;
        foreach (var (max, st) in rows)
        {
            if (st is not (AuditState.Pass or AuditState.Warn or AuditState.Fail) || max <= 0) continue;
            total += max;
            got += st == AuditState.Pass ? max : st == AuditState.Warn ? max / 2 : 0;
        }
        return total == 0 ? 0 : (int)Math.Round(100.0 * got / total);
    }

    /// <summary>A TLS or REALITY stream carried over TCP (not QUIC or KCP).</summary>
    public static bool IsTls(ProfileItem p) =>
        p.StreamSecurity is "tls" or "reality"
        && p.ConfigType is not (EConfigType.Hysteria2 or EConfigType.TUIC or EConfigType.WireGuard)
        && p.Network is not ("kcp" or "quic");

    /// <summary>An answer from the filtering sinkhole (10.10.34.x).</summary>
    public static bool IsPoisoned(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        var b = a.GetAddressBytes();
        return a.AddressFamily == AddressFamily.InterNetwork && b[0] == 10 && b[1] == 10 && b[2] == 34;
    }

    /// <summary>The exit-list body: one address a line; blanks, comments and junk skipped.</summary>
    public static HashSet<string> ParseTorList(string text)
    {
        var set = new HashSet<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (IPAddress.TryParse(line, out var a)) set.Add(a.ToString());
        }
        return set;
    }

    /// <summary>The config checks, in the order SecurityCheck shows them.</summary>
    public static List<Item> Run(ProfileItem p)
    {
        var sec = p.StreamSecurity ?? "";
        var tls = IsTls(p);
        var quic = p.ConfigType is EConfigType.Hysteria2 or EConfigType.TUIC;
        var net = string.IsNullOrEmpty(p.Network) ? "tcp" : p.Network;
        var na = AuditState.Info;
        var list = new List<Item>();
        void Add(string k, AuditState s, string d) => list.Add(new Item(k, s, d));

        // Certificate: only a TLS-carrying config has one to verify.
        if (sec == "reality") Add("sc_cert", AuditState.Pass, "REALITY");
        else if (sec == "tls" || quic) Add("sc_cert", p.GetAllowInsecure() ? AuditState.Fail : AuditState.Pass, p.GetAllowInsecure() ? "allowInsecure" : "verified");
        else Add("sc_cert", na, "n/a");

        // Fingerprint: a browser's uTLS hello; REALITY without one uses chrome.
        var fp = (p.Fingerprint ?? "").ToLowerInvariant();
        if (!tls) Add("sc_fp", na, "n/a");
        else if (fp.Length == 0 && sec == "reality") Add("sc_fp", AuditState.Pass, "chrome");
        else Add("sc_fp", Browsers.Contains(fp) ? AuditState.Pass : AuditState.Warn, fp.Length == 0 ? "none" : fp);

        // SNI: a host name, not a bare IP (an empty SNI falls back to the address).
        var sni = string.IsNullOrWhiteSpace(p.Sni) ? p.Address ?? "" : p.Sni.Trim();
        if (!tls && !quic) Add("sc_sni", na, "n/a");
        else Add("sc_sni", IPAddress.TryParse(sni.Trim('[', ']'), out _) || sni.Length == 0 ? AuditState.Warn : AuditState.Pass, sni.Length == 0 ? "none" : sni);

        Add("sc_cipher", Cipher(p, sec, out var cd), cd);

        // Vision flow: VLESS over REALITY on TCP.
        if (p.ConfigType == EConfigType.VLESS && sec == "reality" && net == "tcp")
            Add("sc_flow", (p.Flow ?? "").StartsWith("xtls-rprx-vision") ? AuditState.Pass : AuditState.Warn, string.IsNullOrEmpty(p.Flow) ? "none" : p.Flow);
        else Add("sc_flow", na, "n/a");

        // Port: encrypted traffic on a usual HTTPS port.
        if (tls || quic) Add("sc_port", HttpsPorts.Contains(p.Port) ? AuditState.Pass : AuditState.Warn, p.Port.ToString());
        else Add("sc_port", na, "n/a");

        // ALPN: what browsers send over TCP (h2 / http/1.1); empty means the engine's default.
        var alpn = (p.Alpn ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!tls || sec == "reality") Add("sc_alpn", na, "n/a");
        else if (alpn.Length == 0) Add("sc_alpn", AuditState.Pass, "h2,http/1.1");
        else Add("sc_alpn", alpn.All(a => a is "h2" or "http/1.1") ? AuditState.Pass : AuditState.Warn, string.Join(',', alpn));

        // Transport: TLS/REALITY or an encrypted protocol; plain ones are readable.
        if (sec is "tls" or "reality" && !quic) Add("sc_transport", AuditState.Pass, (sec == "reality" ? "REALITY" : "TLS") + "/" + net);
        else if (quic || p.ConfigType == EConfigType.Shadowsocks) Add("sc_transport", AuditState.Pass, p.ConfigType.ToString());
        else if (p.ConfigType is EConfigType.VMess or EConfigType.WireGuard) Add("sc_transport", AuditState.Warn, p.ConfigType + "/" + net);
        else Add("sc_transport", AuditState.Fail, "plain/" + net);
        return list;
    }

    private static AuditState Cipher(ProfileItem p, string sec, out string d)
    {
        var m = (p.Security ?? "").ToLowerInvariant();
        switch (p.ConfigType)
        {
            case EConfigType.Shadowsocks:
                d = m.Length == 0 ? "none" : m;
                return m.EndsWith("-gcm") || m.Contains("poly1305") || m.StartsWith("2022-") ? AuditState.Pass : AuditState.Fail;
            case EConfigType.VMess:
                d = $"{(m.Length == 0 ? "auto" : m)} · alterId {p.AlterId}";
                if (m is "none" or "zero" && sec is not ("tls" or "reality")) return AuditState.Fail;
                return p.AlterId > 0 ? AuditState.Warn : AuditState.Pass;
            case EConfigType.Hysteria2 or EConfigType.TUIC:
                d = "QUIC TLS 1.3";
                return AuditState.Pass;
            case EConfigType.WireGuard:
                d = "ChaCha20-Poly1305";
                return AuditState.Pass;
            default:
                d = sec is "tls" or "reality" ? "TLS AEAD" : "none";
                return sec is "tls" or "reality" ? AuditState.Pass : AuditState.Fail;
        }
    }
}
