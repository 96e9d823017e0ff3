// Stand-in for the xray and sing-box proxy engines: reads the subset of either engine's config shape that the
// app writes (inbounds, outbounds, routing rules, controller address) and picks an outbound per connection.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Core;

sealed record Inbound(string Tag, string Type, IPEndPoint Ep, Dictionary<string, string> Users);

sealed record Outbound(string Tag, string Type, string Server, int Port, string? User, string? Pass);

/// <summary>All conditions must hold; each returns the pattern that matched, or null.</summary>
sealed record Rule(int N, string Out, List<Func<Conn, string?>> Conds);

sealed class Config
{
    public List<Inbound> Inbounds = [];
    public List<Outbound> Outbounds = [];
    public List<Rule> Rules = [];
    public string? Final, Controller;
    public bool ResolveIps, NeedsProcess;
    /// <summary>Files the rules need (geo lists, rule sets), with what needs them.</summary>
    public List<(string File, string Why)> Files = [];

    static List<string> Strs(JsonNode? n) =>
        n is JsonArray a ? [.. a.Select(x => x!.ToString())] : n == null ? [] : [n.ToString()];

    static int Int(JsonNode? n) => n == null ? 0 : int.Parse(n.ToString());

    public static Config Load(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
        var ins = root["inbounds"]?.AsArray() ?? [];
        var outs = root["outbounds"]?.AsArray() ?? [];
        var c = new Config();
        var singBoxShape = root["route"] != null || ins.Concat(outs).Any(n => n?["type"] != null);
        return singBoxShape ? c.SingBox(root, ins, outs) : c.Xray(root, ins, outs);
    }

    static IPEndPoint Ep(JsonNode? listen, int port) =>
        new(IPAddress.TryParse(listen?.ToString() ?? "", out var a) ? a : IPAddress.Any,
            port is > 0 and < 65536 ? port : throw new FormatException("inbound without a valid port"));

    Config Xray(JsonObject root, JsonArray ins, JsonArray outs)
    {
        Program.Level = Level(root["log"]?["loglevel"]?.ToString() ?? "warning");
        Controller = root["api"]?["listen"]?.ToString();
        foreach (var i in ins)
        {
            var users = (i!["settings"]?["accounts"]?.AsArray() ?? []).ToDictionary(a => a!["user"]!.ToString(), a => a!["pass"]!.ToString());
            Inbounds.Add(new(i["tag"]?.ToString() ?? "", i["protocol"]?.ToString() ?? "", Ep(i["listen"], Int(i["port"])), users));
        }
        foreach (var o in outs)
        {
            var s = o!["settings"]?["servers"]?[0] ?? o["settings"];
            var u = s?["users"]?[0] ?? s;
            Outbounds.Add(new(o["tag"]?.ToString() ?? "", o["protocol"]?.ToString() ?? "", s?["address"]?.ToString() ?? "",
                Int(s?["port"]), u?["user"]?.ToString(), u?["pass"]?.ToString()));
        }
        var routing = root["routing"];
        ResolveIps = (routing?["domainStrategy"]?.ToString() ?? "AsIs") != "AsIs";
        foreach (var r in routing?["rules"]?.AsArray() ?? [])
        {
            if (r!["enabled"]?.GetValue<bool>() == false) continue;
            var conds = new List<Func<Conn, string?>>();
            foreach (var (k, v) in r.AsObject())
                switch (k)
                {
                    case "domain" or "ip": conds.Add(Addr(Strs(v))); break;
                    case "port": conds.Add(Ports(Strs(v).SelectMany(p => p.Split(',')), '-')); break;
                    case "inboundTag": conds.Add(In(Strs(v))); break;
                    case "network": conds.Add(Net(v!.ToString())); break;
                    case "process": conds.Add(Proc(Strs(v))); break;
                    case "type" or "outboundTag" or "ruleTag" or "remarks" or "id" or "enabled" or "domainMatcher": break;
                    default: conds.Add(Never(k)); break;
                }
            AddRule(r["outboundTag"]?.ToString(), conds);
        }
        return this;
    }

    Config SingBox(JsonObject root, JsonArray ins, JsonArray outs)
    {
        var log = root["log"];
        Program.Level = log?["disabled"]?.GetValue<bool>() == true ? 4 : Level(log?["level"]?.ToString() ?? "info");
        Controller = root["experimental"]?["clash_api"]?["external_controller"]?.ToString();
        foreach (var i in ins)
        {
            var users = (i!["users"]?.AsArray() ?? []).ToDictionary(a => a!["username"]!.ToString(), a => a!["password"]!.ToString());
            var type = i["type"]?.ToString() ?? "";
            Inbounds.Add(new(i["tag"]?.ToString() ?? "", type, type == "tun" ? new(0, 0) : Ep(i["listen"], Int(i["listen_port"])), users));
        }
        foreach (var o in outs)
            Outbounds.Add(new(o!["tag"]?.ToString() ?? "", o["type"]?.ToString() ?? "", o["server"]?.ToString() ?? "",
                Int(o["server_port"]), o["username"]?.ToString(), o["password"]?.ToString()));
        var route = root["route"];
        Final = route?["final"]?.ToString();
        foreach (var rs in route?["rule_set"]?.AsArray() ?? [])
            if (rs?["path"] is { } p) Files.Add((p.ToString(), "rule-set " + rs["tag"]));
        foreach (var r in route?["rules"]?.AsArray() ?? [])
        {
            var action = r!["action"]?.ToString() ?? "route";
            if (action is not ("route" or "reject")) continue;
            var conds = new List<Func<Conn, string?>>();
            var addr = new List<string>();
            var ports = new List<string>();
            var procs = new List<string>();
            foreach (var (k, v) in r.AsObject())
                switch (k)
                {
                    case "domain": addr.AddRange(Strs(v).Select(d => "full:" + d)); break;
                    case "domain_suffix": addr.AddRange(Strs(v).Select(d => "domain:" + d.TrimStart('.'))); break;
                    case "domain_keyword": addr.AddRange(Strs(v).Select(d => "keyword:" + d)); break;
                    case "domain_regex": addr.AddRange(Strs(v).Select(d => "regexp:" + d)); break;
                    case "geosite" or "geoip": addr.AddRange(Strs(v).Select(d => k + ":" + d)); break;
                    case "ip_cidr": addr.AddRange(Strs(v)); break;
                    case "ip_is_private": if (v!.GetValue<bool>()) addr.Add("geoip:private"); break;
                    case "port": ports.AddRange(Strs(v)); break;
                    case "port_range": ports.AddRange(Strs(v)); break;
                    case "process_name" or "process_path": procs.AddRange(Strs(v)); break;
                    case "inbound": conds.Add(In(Strs(v))); break;
                    case "network": conds.Add(Net(string.Join(',', Strs(v)))); break;
                    case "outbound" or "action": break;
                    default: conds.Add(Never(k)); break;
                }
            if (addr.Count > 0) conds.Add(Addr(addr, ".db"));
            if (ports.Count > 0) conds.Add(Ports(ports, ':'));
            if (procs.Count > 0) conds.Add(Proc(procs));
            AddRule(action == "reject" ? "" : r["outbound"]?.ToString(), conds);
        }
        return this;
    }

    static int Level(string l) => l switch
    {
        "debug" or "trace" => 0, "info" => 1, "warning" or "warn" => 2, "none" => 4, _ => 3
    };

    void AddRule(string? outTag, List<Func<Conn, string?>> conds)
    {
        if (outTag == null) return;  // e.g. a balancer rule
        if (outTag != "" && Outbounds.All(o => o.Tag != outTag))
            Program.Log(2, $"routing rule {Rules.Count + 1}: outbound '{outTag}' not found; its connections will be refused");
        Rules.Add(new(Rules.Count + 1, outTag, conds));
    }

    /// <summary>The rule that picks the connection's outbound: first match wins, else the default outbound
    /// (route.final, or the first one). A rule naming "" rejects.</summary>
    public async Task<(Outbound? Out, string Rule, string Payload)> Route(Conn c)
    {
        if (NeedsProcess) await c.Owner;
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var r in Rules)
            {
                var hits = r.Conds.Select(f => f(c)).TakeWhile(h => h != null).ToList();
                if (hits.Count == r.Conds.Count)
                    return (r.Out == "" ? new("", "block", "", 0, null, null) : Outbounds.FirstOrDefault(o => o.Tag == r.Out),
                        "rule " + r.N, string.Join(' ', hits));
            }
            // Every domainStrategy other than AsIs is handled the same way here. The host is
            // resolved once after no rule has matched, and the rules are run again. In xray,
            // IPOnDemand instead resolves as soon as an IP rule is reached. There, an IP rule
            // placed ahead of a matching domain rule can win; here it cannot.
            if (!ResolveIps || c.Ip != null) break;
            try { c.Ip = (await Dns.GetHostAddressesAsync(c.Host)).FirstOrDefault(); } catch { }
            if (c.Ip == null) break;
        }
        var d = Final != null ? Outbounds.FirstOrDefault(o => o.Tag == Final) : Outbounds.FirstOrDefault();
        return (d, "final", "");
    }

    // -- conditions ----------------------------------------------------------------------------------------

    Func<Conn, string?> Never(string key)
    {
        Program.Log(2, $"routing rule {Rules.Count + 1}: condition '{key}' is not understood by the stand-in engine; the rule never matches");
        return _ => null;
    }

    static Func<Conn, string?> In(List<string> tags) => c => tags.Contains(c.InTag) ? "inbound:" + c.InTag : null;

    /// <summary>
    /// The connection is not looked at, so every connection counts as TCP. A rule that lists only
    /// udp never matches here, while xray and sing-box match UDP traffic against such a rule.
    /// </summary>
    static Func<Conn, string?> Net(string nets) => _ => nets.Contains("tcp") ? "network:tcp" : null;

    Func<Conn, string?> Proc(List<string> names)
    {
        NeedsProcess = true;
        return c => names.FirstOrDefault(n => c.Proc != "" && (n.Equals(c.Proc, StringComparison.OrdinalIgnoreCase)
            || n.Equals(c.ProcPath, StringComparison.OrdinalIgnoreCase)
            || n.Equals(Path.GetFileName(c.ProcPath), StringComparison.OrdinalIgnoreCase)));
    }

    static Func<Conn, string?> Ports(IEnumerable<string> list, char sep)
    {
        var ranges = list.Select(p => p.Trim().Split(sep)).Where(p => p[0].Length + p[^1].Length > 0)
            .Select(p => (Lo: p[0] == "" ? 0 : int.Parse(p[0]), Hi: p[^1] == "" ? 65535 : int.Parse(p[^1]))).ToList();
        return c => ranges.Any(r => c.Port >= r.Lo && c.Port <= r.Hi) ? "port:" + c.Port : null;
    }

    /// <summary>Domain and IP patterns in xray's spelling; sing-box fields are rewritten to it.</summary>
    Func<Conn, string?> Addr(List<string> pats, string geoExt = ".dat")
    {
        var tests = pats.Select(p => (p, Test: Match(p, geoExt))).ToList();
        return c => tests.FirstOrDefault(t => t.Test(c)).p;
    }

    Func<Conn, bool> Match(string p, string geoExt)
    {
        var i = p.IndexOf(':');
        var (kind, v) = i > 0 && p[..i] is "domain" or "full" or "keyword" or "regexp" or "geosite" or "geoip" or "ext"
            ? (p[..i], p[(i + 1)..]) : ("", p);
        v = v.ToLowerInvariant();
        if (kind is "geosite" or "geoip")
        {
            if (kind == "geosite" || v != "private") Files.Add((kind + geoExt, $"{kind}: {v}"));
            if (v != "private")
            {
                Program.Log(2, $"{p}: the stand-in engine only knows the 'private' geo category; this entry never matches");
                return _ => false;
            }
        }
        // ext: entries are only recorded in Files and never match. xray instead reads the named
        // external file and matches against the listed tag's entries in it.
        if (kind == "ext") Files.Add((v.Split(':')[0], p));
        var rx = kind == "regexp" ? new Regex(p[(i + 1)..], RegexOptions.IgnoreCase) : null;
        var cidr = kind == "" ? Cidr(v) : null;
        return kind switch
        {
            "domain" => c => c.Domain is { } h && (h == v || h.EndsWith("." + v)),
            "full" => c => c.Domain == v,
            "keyword" => c => c.Domain?.Contains(v) == true,
            "regexp" => c => c.Domain is { } h && rx!.IsMatch(h),
            "geosite" => c => c.Domain is { } h && PrivateNames.Any(n => h == n || h.EndsWith("." + n)),
            "geoip" => c => c.Ip is { } a && Private.Any(n => n(a)),
            "ext" => _ => false,
            _ when cidr != null => c => c.Ip is { } a && cidr(a),
            _ => c => c.Domain?.Contains(v) == true,
        };
    }

    /// <summary>
    /// These fixed lists stand in for the private categories. xray takes geosite:private and
    /// geoip:private from its geosite and geoip data files, so the entries there can differ from
    /// these.
    /// </summary>
    static readonly string[] PrivateNames = ["localhost", "local", "lan", "internal", "localdomain", "home.arpa"];

    static readonly Func<IPAddress, bool>[] Private = [.. new[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8",
        "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/4", "255.255.255.255/32", "::/127", "fc00::/7",
        "fe80::/10", "ff00::/8" }.Select(s => Cidr(s)!)];

    static Func<IPAddress, bool>? Cidr(string s)
    {
        var p = s.Split('/');
        if (!IPAddress.TryParse(p[0], out var net)) return null;
        var nb = Proxy.Norm(net).GetAddressBytes();
        var bits = Math.Min(p.Length > 1 ? int.Parse(p[1]) : 128, nb.Length * 8);
        return a =>
        {
            var ab = a.GetAddressBytes();
            if (ab.Length != nb.Length) return false;
            for (var k = 0; k < bits; k++)
                if (((ab[k / 8] ^ nb[k / 8]) & (0x80 >> (k % 8))) != 0) return false;
            return true;
        };
    }
}
