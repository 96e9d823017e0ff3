// Stand-in for the engine library: ServiceLib.Models.Entities.ProfileItem, one server as stored in guiNDB.db.
// Field meanings per protocol are stated on each field; share links, the server editor and the engine
// config writer all read them this way.
using ServiceLib.Enums;

namespace ServiceLib.Models.Entities;

public class ProfileItem
{
    /// <summary>Primary key; empty until ConfigHandler.AddServer gives it one.</summary>
    public string IndexId { get; set; } = "";
    public EConfigType ConfigType { get; set; } = EConfigType.VMess;
    /// <summary>Engine chosen for this server; null = by protocol (AppManager.GetCoreType).</summary>
    public ECoreType? CoreType { get; set; }
    /// <summary>Id of the subscription it came from; "" = added by hand.</summary>
    public string Subid { get; set; } = "";
    public string Remarks { get; set; } = "";
    /// <summary>Server host or IP. Custom: path of the engine config file.</summary>
    public string Address { get; set; } = "";
    public int Port { get; set; }
    /// <summary>Hysteria2/TUIC port hopping: ports or ranges, e.g. "20000-30000,443".</summary>
    public string Ports { get; set; } = "";
    /// <summary>VMess/VLESS/TUIC: user UUID.</summary>
    public string Id { get; set; } = "";
    /// <summary>Trojan, Shadowsocks, Hysteria2, TUIC, SOCKS, HTTP: password.</summary>
    public string Password { get; set; } = "";
    /// <summary>SOCKS/HTTP: user name.</summary>
    public string Username { get; set; } = "";
    /// <summary>VMess: alterId.</summary>
    public int AlterId { get; set; }
    /// <summary>VMess: security (auto, aes-128-gcm, ...). VLESS: encryption ("none"). Shadowsocks: method.</summary>
    public string Security { get; set; } = "";
    /// <summary>VLESS: flow (e.g. xtls-rprx-vision).</summary>
    public string Flow { get; set; } = "";
    /// <summary>Transport: tcp, ws, grpc, h2, httpupgrade, xhttp, kcp, quic; "" = tcp (see GetNetwork()).</summary>
    public string Network { get; set; } = "";
    /// <summary>tcp: header type ("none"/"http"); kcp/quic: header type; grpc: mode (gun/multi); xhttp: mode.</summary>
    public string HeaderType { get; set; } = "";
    /// <summary>Host header (tcp http, ws, h2, httpupgrade, xhttp); comma separated when several.</summary>
    public string RequestHost { get; set; } = "";
    /// <summary>Path (ws, h2, httpupgrade, xhttp); grpc: serviceName; kcp: seed.</summary>
    public string Path { get; set; } = "";
    /// <summary>Xhttp: extra JSON settings.</summary>
    public string Extra { get; set; } = "";
    /// <summary>"" (none), "tls" or "reality".</summary>
    public string StreamSecurity { get; set; } = "";
    /// <summary>TLS: skip certificate checks, "true"/"false"; "" = false (see GetAllowInsecure()).</summary>
    public string AllowInsecure { get; set; } = "";
    /// <summary>TLS/REALITY server name; "" = Address.</summary>
    public string Sni { get; set; } = "";
    /// <summary>TLS ALPN list, comma separated (e.g. "h2,http/1.1").</summary>
    public string Alpn { get; set; } = "";
    /// <summary>TLS/REALITY client fingerprint (chrome, firefox, ...); "" = Config.CoreBasicItem.DefFingerprint.</summary>
    public string Fingerprint { get; set; } = "";
    /// <summary>REALITY: server public key. WireGuard: peer public key.</summary>
    public string PublicKey { get; set; } = "";
    /// <summary>REALITY: short id.</summary>
    public string ShortId { get; set; } = "";
    /// <summary>REALITY: spiderX.</summary>
    public string SpiderX { get; set; } = "";
    /// <summary>WireGuard: local private key.</summary>
    public string PrivateKey { get; set; } = "";
    /// <summary>WireGuard: local interface addresses, comma separated (e.g. "10.0.0.2/32,fd00::2/128").</summary>
    public string LocalAddress { get; set; } = "";
    /// <summary>WireGuard: reserved bytes, e.g. "0,0,0"; "" = none.</summary>
    public string Reserved { get; set; } = "";
    /// <summary>WireGuard: MTU; 0 = engine default.</summary>
    public int Mtu { get; set; }
    /// <summary>TUIC: congestion control (bbr, cubic, new_reno).</summary>
    public string CongestionControl { get; set; } = "";
    /// <summary>Hysteria2: obfs (salamander) password; "" = no obfs.</summary>
    public string ObfsPassword { get; set; } = "";
    /// <summary>Multiplex this server's connections (mux).</summary>
    public bool MuxEnabled { get; set; }

    public bool GetAllowInsecure() => AllowInsecure.Equals("true", StringComparison.OrdinalIgnoreCase);

    public string GetNetwork() => string.IsNullOrEmpty(Network) ? "tcp" : Network;
}
