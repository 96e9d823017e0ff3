// Stand-in for the engine library: ServiceLib.Global, the constants and choice lists the app shows
// (AdvancedSettings' combos) and the loopback address.
namespace ServiceLib;

public static class Global
{
    public const string Loopback = "127.0.0.1";

    public static readonly List<string> LogLevels = ["debug", "info", "warning", "error", "none"];
    public static readonly List<string> Fingerprints = ["chrome", "firefox", "safari", "ios", "android", "edge", "random", "randomized", ""];
    public static readonly List<string> TunStacks = ["gvisor", "system", "mixed"];
    public static readonly List<string> SingboxMuxs = ["h2mux", "smux", "yamux", ""];
    public static readonly List<string> DomainStrategy = ["", "AsIs", "UseIP", "UseIPv4", "UseIPv6", "IPIfNonMatch", "IPOnDemand"];
    public static readonly List<string> SpeedPingTestUrls =
        ["https://www.google.com/generate_204", "https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/"];
    public static readonly List<string> SpeedTestUrls =
        ["https://speed.cloudflare.com/__down?bytes=10000000", "https://speed.cloudflare.com/__down?bytes=50000000"];
    public static readonly List<string> IPAPIUrls = ["https://ipinfo.io/json", "https://ipwho.is/"];
}
