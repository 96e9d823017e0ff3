// Stand-in for the engine library's share-link codec (ServiceLib.Handler.Fmt): turns a server into its
// share link and a share link back into a server, for each protocol EConfigType names.
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler.Fmt;

public static class FmtHandler
{
    /// <summary>The share link of a server; null for a custom config or what has no link.</summary>
    public static string? GetShareUri(ProfileItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.Address) || item.Port <= 0)
            return null;
        var q = new List<(string, string?)>();
        switch (item.ConfigType)
        {
            case EConfigType.VMess:
                var o = new JsonObject
                {
                    ["v"] = "2", ["ps"] = item.Remarks, ["add"] = item.Address, ["port"] = item.Port.ToString(),
                    ["id"] = item.Id, ["aid"] = item.AlterId.ToString(), ["scy"] = Or(item.Security, "auto"),
                    ["net"] = Or(item.Network, "tcp"), ["type"] = Or(item.HeaderType, "none"), ["host"] = item.RequestHost,
                    ["path"] = item.Path, ["tls"] = item.StreamSecurity, ["sni"] = item.Sni,
                    ["alpn"] = item.Alpn, ["fp"] = item.Fingerprint,
                };
                return "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToJsonString()));
            case EConfigType.VLESS:
                q.Add(("encryption", Or(item.Security, "none")));
                q.Add(("flow", item.Flow));
                Stream(item, q);
                return Build("vless", Esc(item.Id), item, q);
            case EConfigType.Trojan:
                q.Add(("flow", item.Flow));
                Stream(item, q);
                return Build("trojan", Esc(item.Password), item, q);
            case EConfigType.Shadowsocks:
                var ui = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{item.Security}:{item.Password}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return Build("ss", ui, item, q);
            case EConfigType.SOCKS:
                return Build("socks", string.IsNullOrEmpty(item.Username) && string.IsNullOrEmpty(item.Password) ? null
                    : Convert.ToBase64String(Encoding.UTF8.GetBytes($"{item.Username}:{item.Password}")), item, q);
            case EConfigType.HTTP:
                return Build("http", string.IsNullOrEmpty(item.Username) && string.IsNullOrEmpty(item.Password) ? null
                    : $"{Esc(item.Username)}:{Esc(item.Password)}", item, q);
            case EConfigType.Hysteria2:
                q.Add(("sni", item.Sni));
                q.Add(("alpn", item.Alpn));
                q.Add(("insecure", item.GetAllowInsecure() ? "1" : null));
                q.Add(("obfs", string.IsNullOrEmpty(item.ObfsPassword) ? null : "salamander"));
                q.Add(("obfs-password", item.ObfsPassword));
                q.Add(("mport", item.Ports));
                return Build("hysteria2", Esc(item.Password), item, q);
            case EConfigType.TUIC:
                q.Add(("sni", item.Sni));
                q.Add(("alpn", item.Alpn));
                q.Add(("congestion_control", item.CongestionControl));
                q.Add(("allow_insecure", item.GetAllowInsecure() ? "1" : null));
                return Build("tuic", $"{Esc(item.Id)}:{Esc(item.Password)}", item, q);
            case EConfigType.WireGuard:
                q.Add(("publickey", item.PublicKey));
                q.Add(("address", item.LocalAddress));
                q.Add(("reserved", item.Reserved));
                q.Add(("mtu", item.Mtu > 0 ? item.Mtu.ToString() : null));
                return Build("wireguard", Esc(item.PrivateKey), item, q);
            default:
                return null;
        }
    }

    /// <summary>
    /// The server a share link describes (vmess, vless, trojan, ss, socks, http, hysteria2/hy2, tuic,
    /// wireguard); null with the reason in msg when the text is no link this handler reads.
    /// </summary>
    public static ProfileItem? ResolveConfig(string? uri, out string msg)
    {
        msg = "";
        var s = uri?.Trim() ?? "";
        var at = s.IndexOf("://", StringComparison.Ordinal);
        if (at <= 0)
        {
            msg = "not a share link";
            return null;
        }
        try
        {
            var scheme = s[..at].ToLowerInvariant();
            var item = scheme == "vmess" ? Vmess(s[(at + 3)..]) : FromUrl(scheme, s[(at + 3)..]);
            if (item == null)
                msg = $"unsupported link type: {scheme}";
            else if (string.IsNullOrEmpty(item.Address) || item.Port is <= 0 or > 65535)
                (msg, item) = ("the link has no valid address or port", null);
            else if (string.IsNullOrEmpty(item.Remarks))
                item.Remarks = $"{item.Address}:{item.Port}";
            return item;
        }
        catch (Exception ex)
        {
            msg = ex.Message;
            return null;
        }
    }

    private static ProfileItem? Vmess(string body)
    {
        var j = JsonNode.Parse(Unbase64(body.Split('#')[0]))!.AsObject();
        string S(string k) => j[k]?.ToString() ?? "";
        return new ProfileItem
        {
            ConfigType = EConfigType.VMess, Remarks = S("ps"), Address = S("add"),
            Port = int.TryParse(S("port"), out var p) ? p : 0, Id = S("id"),
            AlterId = int.TryParse(S("aid"), out var a) ? a : 0, Security = Or(S("scy"), "auto"),
            Network = Or(S("net"), "tcp"), HeaderType = Or(S("type"), "none"), RequestHost = S("host"),
            Path = S("path"), StreamSecurity = S("tls"), Sni = S("sni"), Alpn = S("alpn"),
            Fingerprint = S("fp"),
        };
    }

    private static ProfileItem? FromUrl(string scheme, string rest)
    {
        var remarks = "";
        var hash = rest.IndexOf('#');
        if (hash >= 0)
            (remarks, rest) = (Uri.UnescapeDataString(rest[(hash + 1)..]), rest[..hash]);
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var qm = rest.IndexOf('?');
        if (qm >= 0)
        {
            foreach (var kv in rest[(qm + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = kv.IndexOf('=');
                q[Uri.UnescapeDataString(eq < 0 ? kv : kv[..eq])] = eq < 0 ? "" : Uri.UnescapeDataString(kv[(eq + 1)..].Replace('+', ' '));
            }
            rest = rest[..qm];
        }
        rest = rest.TrimEnd('/');
        var ai = rest.LastIndexOf('@');
        string? user = ai < 0 ? null : rest[..ai];
        var host = ai < 0 ? rest : rest[(ai + 1)..];
        // legacy shadowsocks: ss://BASE64(method:password@host:port)
        if (scheme == "ss" && user == null)
        {
            var dec = Unbase64(host);
            ai = dec.LastIndexOf('@');
            (user, host) = (dec[..ai], dec[(ai + 1)..]);
        }
        var item = new ProfileItem { Remarks = remarks, Address = HostOf(host, out var port), Port = port };
        string G(string k) => q.TryGetValue(k, out var v) ? v : "";
        string U() => Uri.UnescapeDataString(user ?? "");
        switch (scheme)
        {
            case "vless":
            case "trojan":
                item.ConfigType = scheme == "vless" ? EConfigType.VLESS : EConfigType.Trojan;
                if (scheme == "vless")
                    (item.Id, item.Security) = (U(), Or(G("encryption"), "none"));
                else
                    item.Password = U();
                item.Flow = G("flow");
                item.Network = Or(G("type"), "tcp");
                item.HeaderType = Or(G("headerType"), G("mode"));
                item.Extra = G("extra");
                item.RequestHost = G("host");
                item.Path = item.Network == "grpc" ? Or(G("serviceName"), G("path")) : G("path");
                item.StreamSecurity = G("security") == "none" ? "" : G("security");
                if (scheme == "trojan" && !q.ContainsKey("security"))
                    item.StreamSecurity = "tls";
                item.Sni = Or(G("sni"), G("peer"));
                item.Alpn = G("alpn");
                item.Fingerprint = G("fp");
                item.PublicKey = G("pbk");
                item.ShortId = G("sid");
                item.SpiderX = G("spx");
                item.AllowInsecure = Flag(G("allowInsecure")) ? "true" : "";
                break;
            case "ss":
                var cred = user!.Contains(':') ? Uri.UnescapeDataString(user) : Unbase64(Uri.UnescapeDataString(user));
                var c = cred.IndexOf(':');
                (item.ConfigType, item.Security, item.Password) = (EConfigType.Shadowsocks, cred[..c], cred[(c + 1)..]);
                break;
            case "socks":
            case "socks5":
            case "http":
            case "https":
                item.ConfigType = scheme.StartsWith("socks") ? EConfigType.SOCKS : EConfigType.HTTP;
                if (user != null)
                {
                    var pair = user.Contains(':') || user.Contains('%') ? U() : Unbase64(user);
                    var i = pair.IndexOf(':');
                    (item.Username, item.Password) = i < 0 ? (pair, "") : (pair[..i], pair[(i + 1)..]);
                }
                break;
            case "hysteria2":
            case "hy2":
                item.ConfigType = EConfigType.Hysteria2;
                item.Password = U();
                item.Sni = G("sni");
                item.Alpn = G("alpn");
                item.AllowInsecure = Flag(G("insecure")) ? "true" : "";
                item.ObfsPassword = G("obfs-password");
                item.Ports = G("mport");
                break;
            case "tuic":
                var t = U();
                var ti = t.IndexOf(':');
                (item.ConfigType, item.Id, item.Password) = (EConfigType.TUIC, ti < 0 ? t : t[..ti], ti < 0 ? "" : t[(ti + 1)..]);
                item.Sni = G("sni");
                item.Alpn = G("alpn");
                item.CongestionControl = G("congestion_control");
                item.AllowInsecure = Flag(G("allow_insecure")) || Flag(G("insecure")) ? "true" : "";
                break;
            case "wireguard":
            case "wg":
                item.ConfigType = EConfigType.WireGuard;
                item.PrivateKey = U();
                item.PublicKey = G("publickey");
                item.LocalAddress = G("address");
                item.Reserved = G("reserved");
                item.Mtu = int.TryParse(G("mtu"), out var mtu) ? mtu : 0;
                break;
            default:
                return null;
        }
        return item;
    }

    // the transport and TLS part vless and trojan links share
    private static void Stream(ProfileItem item, List<(string, string?)> q)
    {
        var net = Or(item.Network, "tcp");
        q.Add(("type", net));
        q.Add(("security", Or(item.StreamSecurity, "none")));
        q.Add(("sni", item.Sni));
        q.Add(("alpn", item.Alpn));
        q.Add(("fp", item.Fingerprint));
        q.Add(("pbk", item.PublicKey));
        q.Add(("sid", item.ShortId));
        q.Add(("spx", item.SpiderX));
        q.Add(("allowInsecure", item.GetAllowInsecure() ? "1" : null));
        q.Add((net is "grpc" or "xhttp" ? "mode" : "headerType", item.HeaderType));
        q.Add(("host", item.RequestHost));
        q.Add((net == "grpc" ? "serviceName" : "path", item.Path));
        q.Add(("extra", item.Extra));
    }

    private static string Build(string scheme, string? user, ProfileItem item, List<(string K, string? V)> q)
    {
        var sb = new StringBuilder(scheme).Append("://");
        if (user != null)
            sb.Append(user).Append('@');
        sb.Append(item.Address.Contains(':') ? $"[{item.Address}]" : item.Address).Append(':').Append(item.Port);
        var qs = string.Join('&', q.Where(x => !string.IsNullOrEmpty(x.V)).Select(x => $"{x.K}={Esc(x.V)}"));
        if (qs.Length > 0)
            sb.Append('?').Append(qs);
        return sb.Append('#').Append(Esc(string.IsNullOrEmpty(item.Remarks) ? item.Address : item.Remarks)).ToString();
    }

    private static string HostOf(string hp, out int port)
    {
        var c = hp.LastIndexOf(':');
        port = c > 0 && int.TryParse(hp[(c + 1)..], out var p) ? p : 0;
        var h = c > 0 && !(hp.StartsWith('[') && hp.EndsWith(']')) ? hp[..c] : hp;
        return h.Trim('[', ']');
    }

    internal static string Unbase64(string s)
    {
        s = new string(s.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).Replace('-', '+').Replace('_', '/').TrimEnd('=');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
    }

    private static bool Flag(string v) => v is "1" or "true" or "True";

    private static string Or(string? v, string def) => string.IsNullOrEmpty(v) ? def : v;

    private static string Esc(string? v) => Uri.EscapeDataString(v ?? "");
}
