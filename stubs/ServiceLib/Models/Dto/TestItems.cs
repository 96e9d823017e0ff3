// Stand-in for the engine library: ServiceLib.Models.Dto test and statistics items (ServerTestItem for temporary
// test engines, ServerSpeedItem for the live traffic feed).
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Models.Dto;

/// <summary>One server in a temporary test engine (ping, speed, exit probe).</summary>
public class ServerTestItem
{
    public string IndexId { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>The server's port; the test engine setup replaces it with the local socks port it gives this item.</summary>
    public int Port { get; set; }
    public EConfigType ConfigType { get; set; }
    public ECoreType CoreType { get; set; }
    /// <summary>Position in the batch (makes its inbound tag and port unique).</summary>
    public int QueueNum { get; set; }
    public ProfileItem? Profile { get; set; }
    /// <summary>False when the engine could not take this item.</summary>
    public bool AllowTest { get; set; }
}

/// <summary>One statistics tick: traffic through the proxy in KB during the tick.</summary>
public class ServerSpeedItem
{
    public long ProxyUp { get; set; }
    public long ProxyDown { get; set; }
}
