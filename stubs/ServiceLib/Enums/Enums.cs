// Stand-in for the engine library: the enums the app names (ServiceLib.Enums), with the members its callers use.
namespace ServiceLib.Enums;

/// <summary>The engine that runs a server.</summary>
public enum ECoreType { Xray = 1, sing_box = 2 }

/// <summary>Server protocol; the member names are persisted (ServersPage.Key), so they must not change.</summary>
public enum EConfigType
{
    VMess = 1, Custom = 2, Shadowsocks = 3, SOCKS = 4, VLESS = 5, Trojan = 6, Hysteria2 = 7, TUIC = 8, WireGuard = 9, HTTP = 10,
}

/// <summary>Local listeners; each gets its own port derived from the first inbound's LocalPort (AppManager.GetLocalPort).</summary>
public enum EInboundProtocol
{
    /// <summary>main socks/mixed port (LocalPort)</summary>
    socks = 0,
    /// <summary>LocalPort + 1: second local port (http)</summary>
    socks2 = 1,
    /// <summary>LocalPort + 2: the LAN share port (with user/password)</summary>
    socks3 = 2,
    /// <summary>LocalPort + 3: engine API / controller</summary>
    api = 3,
    /// <summary>LocalPort + 4: second engine's API / controller</summary>
    api2 = 4,
}

/// <summary>What connecting does to the system proxy: clear it, or point it at the local port.</summary>
public enum ESysProxyType { ForcedClear = 0, ForcedChange = 1 }

/// <summary>Which test a batch runs: delay through the server, or download speed.</summary>
public enum ESpeedActionType { Realping, Speedtest }

/// <summary>Built-in routing/DNS preset per region.</summary>
public enum EPresetType { Default = 0, Russia = 1, Iran = 2 }

public enum EMove { Top = 1, Up = 2, Down = 3, Bottom = 4 }

/// <summary>Action bound to a global hotkey.</summary>
public enum EGlobalHotkey { RebuildConnection = 4 }
