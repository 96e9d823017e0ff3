namespace ServiceLib.Satra;

/// <summary>
/// The presets laid over the user's own settings when the engine config is generated. Normal
/// changes nothing; Fortress needs the whole-device (TUN) mode.
/// </summary>
public static class ProfileModes
{
    public enum Act { On, Off, Set }

    /// <summary>One engine setting a preset applies: an md_* text key, the value, and a why_* text key.</summary>
    public sealed record Detail(string Key, Act State, string Value, string Why);

    public static readonly IReadOnlyList<string> All = ["normal", "game", "secure", "fortress", "stream", "eco"];

    public static string Normalize(string? id) => id is not null && All.Contains(id) ? id : "normal";

    public static bool Available(string? id, bool tun) => tun || Normalize(id) != "fortress";

    public static string Emoji(string? id) => Normalize(id) switch
    {
        "game" => "▶",
        "secure" => "⛨",
        "fortress" => "▣",
        "stream" => "≋",
        "eco" => "❀",
        _ => "◉",
    };

    public static string Color(string? id) => Normalize(id) switch
    {
        "game" => "#FF9F0A",
        "secure" => "#30D158",
        "fortress" => "#BF5AF2",
        "stream" => "#FF375F",
        "eco" => "#4FC3A1",
        _ => "#0A84FF",
    };

    // (detail, checklist line, TUN only) per preset, in display order.
    private static readonly Dictionary<string, (Detail D, string Ch, string? Arg, bool Tun)[]> Table = new()
    {
        ["game"] =
        [
            (new("md_mux", Act.Off, "false", "why_game_mux"), "ch_mux_off", null, false),
            (new("md_sniff", Act.Set, "routeOnly", "why_game_sniff"), "ch_sniff_light", null, false),
            (new("md_dstrat", Act.Set, "AsIs", "why_game_dstrat"), "", null, false),
            (new("md_dns_fb", Act.Off, "false", "why_game_dns"), "ch_dns_fast", null, false),
            (new("md_quic", Act.On, "proxy", "why_game_quic"), "ch_quic_allow", null, false),
            (new("md_stack", Act.Set, "system", "why_game_stack"), "ch_stack", "system", true),
            (new("md_mtu", Act.Set, "1400", "why_game_mtu"), "ch_mtu", "1400", true),
        ],
        ["secure"] = Secure,
        ["fortress"] = [.. Secure, (new("md_strict", Act.On, "true", "why_fort_strict"), "ch_strict", null, true)],
        ["stream"] =
        [
            (new("md_mux", Act.Off, "false", "why_stream_mux"), "ch_mux_off", null, false),
            (new("md_quic", Act.On, "proxy", "why_stream_quic"), "ch_quic_allow", null, false),
            (new("md_stack", Act.Set, "mixed", "why_stream_stack"), "ch_stack", "mixed", true),
            (new("md_mtu", Act.Set, "1500", "why_stream_mtu"), "ch_mtu", "1500", true),
        ],
        ["eco"] =
        [
            (new("md_ads", Act.On, "geosite:category-ads-all", "why_eco_ads"), "ch_ads", null, false),
            (new("md_mux", Act.On, "8", "why_eco_mux"), "ch_mux_on", null, false),
            (new("md_quic", Act.Off, "block", "why_eco_quic"), "ch_quic_block", null, false),
        ],
    };

    private static (Detail D, string Ch, string? Arg, bool Tun)[] Secure =>
    [
        (new("md_dns_doh", Act.Set, "https://1.1.1.1/dns-query", "why_sec_dns"), "ch_dns_proxy", null, false),
        (new("md_ipv4", Act.On, "UseIPv4", "why_sec_ipv6"), "ch_ipv6_off", null, false),
        (new("md_tun6", Act.Off, "false", "why_sec_ipv6"), "", null, true),
        (new("md_quic", Act.Off, "block", "why_sec_quic"), "ch_quic_block", null, false),
        (new("md_utls", Act.Set, "chrome", "why_sec_utls"), "ch_utls", null, false),
        (new("md_frag", Act.On, "tlshello", "why_sec_frag"), "ch_fragment", null, false),
        (new("md_insecure", Act.Off, "false", "why_sec_insecure"), "", null, false),
    ];

    private static IEnumerable<(Detail D, string Ch, string? Arg, bool Tun)> Rows(string? id, bool tun) =>
        Table.TryGetValue(Normalize(id), out var rows) ? rows.Where(r => tun || !r.Tun) : [];

    /// <summary>The checklist shown while a preset is applied: (ch_* key, format argument or null).</summary>
    public static List<(string Key, string? Arg)> Changes(string? id, bool tun)
    {
        var list = Rows(id, tun).Where(r => r.Ch.Length > 0).Select(r => (r.Ch, r.Arg)).ToList();
        return list.Count > 0 ? list : [("ch_none", null)];
    }

    /// <summary>
    /// The engine settings a preset applies; rows for the TUN inbound only when <paramref name="tun"/>.
    /// Key and Value, as the engine config generation applies them:
    /// md_mux On "8" (mux on, concurrency 8) / Off "false" (mux off);
    /// md_sniff Set "routeOnly" (sniff http/tls for routing only, destination kept);
    /// md_dstrat Set "AsIs" (routing domainStrategy); md_dns_fb Off "false" (no parallel DNS queries);
    /// md_quic On "proxy" / Off "block" (outbound for UDP port 443);
    /// md_stack Set "system"|"mixed" (TUN stack); md_mtu Set "1400"|"1500" (TUN MTU);
    /// md_dns_doh Set "https://1.1.1.1/dns-query" (remote DNS, through the proxy);
    /// md_ipv4 On "UseIPv4" (DNS query strategy; sing-box "ipv4_only"); md_tun6 Off "false" (no TUN IPv6 address);
    /// md_utls Set "chrome" (TLS fingerprint); md_frag On "tlshello" (fragment packets);
    /// md_insecure Off "false" (allowInsecure); md_strict On "true" (TUN strict_route);
    /// md_ads On "geosite:category-ads-all" (routed to block).
    /// </summary>
    public static List<Detail> Details(string? id, bool tun) => Rows(id, tun).Select(r => r.D).ToList();
}
