// Stand-in for the engine library: the app's configuration model (ServiceLib.Models.Configs), kept as
// guiConfigs/guiNConfig.json. Fields are the ones the app reads and writes (AdvancedSettings' dotted paths and
// the services), each with a working default.
using ServiceLib.Enums;

namespace ServiceLib.Models.Configs;

public class Config
{
    /// <summary>IndexId of the active server.</summary>
    public string IndexId { get; set; } = "";
    public List<InItem> Inbound { get; set; } = [new()];
    public UiItem UiItem { get; set; } = new();
    public GuiItem GuiItem { get; set; } = new();
    public CoreBasicItem CoreBasicItem { get; set; } = new();
    public TunModeItem TunModeItem { get; set; } = new();
    public Mux4RayItem Mux4RayItem { get; set; } = new();
    public Mux4SboxItem Mux4SboxItem { get; set; } = new();
    public Fragment4RayItem Fragment4RayItem { get; set; } = new();
    public HysteriaItem HysteriaItem { get; set; } = new();
    /// <summary>Null until set up; callers fill it with ConfigHandler.InitBuiltinSimpleDNS().</summary>
    public SimpleDNSItem? SimpleDNSItem { get; set; }
    public SystemProxyItem SystemProxyItem { get; set; } = new();
    public SpeedTestItem SpeedTestItem { get; set; } = new();
    public ConstItem ConstItem { get; set; } = new();
    public CheckUpdateItem CheckUpdateItem { get; set; } = new();
    public List<KeyEventItem>? GlobalHotkeys { get; set; }
}

/// <summary>A local listener. Only the first is used; its port seeds every local port (AppManager.GetLocalPort).</summary>
public class InItem
{
    public int LocalPort { get; set; } = 10808;
    public bool UdpEnabled { get; set; } = true;
    public bool SniffingEnabled { get; set; } = true;
    public bool RouteOnly { get; set; }
    public List<string>? DestOverride { get; set; } = ["http", "tls"];
    /// <summary>Listen for other devices on the LAN.</summary>
    public bool AllowLANConn { get; set; }
    /// <summary>LAN devices use their own port (socks3) with User/Pass.</summary>
    public bool NewPort4LAN { get; set; }
    public string? User { get; set; }
    public string? Pass { get; set; }
}

public class UiItem
{
    public string? CurrentLanguage { get; set; } = "en";
    public bool AutoHideStartup { get; set; }
    public bool Hide2TrayWhenClose { get; set; } = true;
}

public class GuiItem
{
    /// <summary>Start with the computer (AutoStartupHandler.UpdateTask).</summary>
    public bool AutoRun { get; set; }
    public bool EnableStatistics { get; set; } = true;
    public int TrayMenuServersLimit { get; set; } = 20;
    /// <summary>Hours between automatic subscription updates; 0 = off.</summary>
    public int AutoUpdateInterval { get; set; }
    public bool KeepOlderDedupl { get; set; }
    public bool EnableHWA { get; set; } = true;
    public bool EnableLog { get; set; } = true;
}

public class CoreBasicItem
{
    public bool LogEnabled { get; set; } = true;
    public string Loglevel { get; set; } = "warning";
    public string DefFingerprint { get; set; } = "chrome";
    public string DefUserAgent { get; set; } = "";
    public string? SendThrough { get; set; }
    public string? BindInterface { get; set; }
    public bool EnableCacheFile4Sbox { get; set; } = true;
    public bool EnableFragment { get; set; }
    public bool EnableFinalFragment { get; set; }
}

public class TunModeItem
{
    public bool EnableTun { get; set; }
    public string Stack { get; set; } = "gvisor";
    public int Mtu { get; set; } = 9000;
    public bool StrictRoute { get; set; } = true;
    public bool AutoRoute { get; set; } = true;
    public bool EnableIPv6Address { get; set; }
    public bool EnableLegacyProtect { get; set; } = true;
    public string IcmpRouting { get; set; } = "";
    public string IPv4Address { get; set; } = "";
    public string IPv6Address { get; set; } = "";
    /// <summary>Comma separated addresses/ranges kept outside the tunnel.</summary>
    public string RouteExcludeAddress { get; set; } = "";
}

public class Mux4RayItem
{
    /// <summary>Null = engine default.</summary>
    public int? Concurrency { get; set; } = 8;
    public int? XudpConcurrency { get; set; } = 16;
    /// <summary>reject / allow / skip, "" = engine default.</summary>
    public string XudpProxyUDP443 { get; set; } = "reject";
}

public class Mux4SboxItem
{
    public string Protocol { get; set; } = "h2mux";
    public int MaxConnections { get; set; } = 8;
}

public class Fragment4RayItem
{
    public string Packets { get; set; } = "tlshello";
    public string Lengths { get; set; } = "100-200";
    public string Delays { get; set; } = "10-20";
    public string MaxSplit { get; set; } = "";
}

public class HysteriaItem
{
    public int UpMbps { get; set; } = 100;
    public int DownMbps { get; set; } = 100;
    /// <summary>Seconds between port hops.</summary>
    public int HopInterval { get; set; } = 30;
}

public class SimpleDNSItem
{
    public string RemoteDNS { get; set; } = "";
    public string DirectDNS { get; set; } = "";
    public string BootstrapDNS { get; set; } = "";
    public string Strategy4Proxy { get; set; } = "";
    public string Strategy4Freedom { get; set; } = "";
    public string Strategy4ProxyDial { get; set; } = "";
    public bool FakeIP { get; set; }
    public bool GlobalFakeIp { get; set; }
    public string FakeIPRange { get; set; } = "198.18.0.0/15";
    public bool BlockAAAAQuery { get; set; }
    public bool BlockBindingQuery { get; set; }
    public bool ParallelQuery { get; set; }
    public bool ServeStale { get; set; }
    public bool EnableHappyEyeballs { get; set; }
    public bool UseSystemHosts { get; set; }
    public bool AddCommonHosts { get; set; }
    /// <summary>One "domain ip" per line.</summary>
    public string Hosts { get; set; } = "";
    public string DirectExpectedIPs { get; set; } = "";
}

public class SystemProxyItem
{
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedClear;
    /// <summary>Hosts the system proxy skips, separated by ';'.</summary>
    public string SystemProxyExceptions { get; set; } = "";
    public bool NotProxyLocalAddress { get; set; } = true;
    public string SystemProxyAdvancedProtocol { get; set; } = "";
    public string CustomSystemProxyPacPath { get; set; } = "";
    public string CustomSystemProxyScriptPath { get; set; } = "";
}

public class SpeedTestItem
{
    public string SpeedPingTestUrl { get; set; } = Global.SpeedPingTestUrls[0];
    public string SpeedTestUrl { get; set; } = Global.SpeedTestUrls[0];
    /// <summary>Seconds.</summary>
    public int SpeedTestTimeout { get; set; } = 10;
    public int MixedConcurrencyCount { get; set; } = 5;
    public string IPAPIUrl { get; set; } = Global.IPAPIUrls[0];
    public string UdpTestTarget { get; set; } = "";
}

/// <summary>Where geo files, rule sets and the subscription converter come from; "" = default.</summary>
public class ConstItem
{
    public string GeoSourceUrl { get; set; } = "";
    public string SrsSourceUrl { get; set; } = "";
    public string RouteRulesTemplateSourceUrl { get; set; } = "";
    public string SubConvertUrl { get; set; } = "";
}

public class CheckUpdateItem
{
    public bool UpdateViaProxy { get; set; }
}

public class KeyEventItem
{
    public EGlobalHotkey EGlobalHotkey { get; set; }
    public bool Alt { get; set; }
    public bool Control { get; set; }
    public int? KeyCode { get; set; }
}
