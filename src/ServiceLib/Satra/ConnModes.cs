namespace ServiceLib.Satra;

/// <summary>How traffic reaches the tunnel: local ports only, the system proxy, or the whole device (TUN).</summary>
public static class ConnModes
{
    public static readonly IReadOnlyList<string> All = ["socks", "proxy", "tun"];

    public static bool IsValid(string? mode) => mode is not null && All.Contains(mode);

    /// <summary>The text key naming a mode; anything unknown reads as the system proxy.</summary>
    public static string Label(string? mode) => mode switch
    {
        "socks" => "mode_proxy_only",
        "tun" => "mode_vpn",
        _ => "mode_proxy",
    };

    /// <summary>
    /// Up to <paramref name="max"/> servers other than the active one: measured ones by lowest
    /// delay first, then unmeasured ones (delay 0) in list order. Timed-out ones (delay below 0)
    /// are left out.
    /// </summary>
    public static List<T> QuickPicks<T>(IEnumerable<T> items, Func<T, string> id, Func<T, int> delay, string? activeId, int max)
    {
        var rest = items.Where(x => id(x) != activeId).Select(x => (Item: x, Ms: delay(x))).ToList();
        return rest.Where(x => x.Ms > 0).OrderBy(x => x.Ms)
            .Concat(rest.Where(x => x.Ms == 0))
            .Take(Math.Max(0, max)).Select(x => x.Item).ToList();
    }
}
