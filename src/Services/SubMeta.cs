namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>usage and details of a link's panel — the panel's headers.</summary>
public class SubMeta
{
    public long Up { get; set; }
    public long Down { get; set; }
    public long Total { get; set; }
    public long Expire { get; set; }
    public long FirstSeen { get; set; }
    public string? Title { get; set; }
    public string? Announce { get; set; }
    public string? SupportUrl { get; set; }
    public string? RenewUrl { get; set; }
    public string? WebPage { get; set; }
    public string? HubBase { get; set; }
    public long Fetched { get; set; }
    public string? Error { get; set; }
    public long ErrorAt { get; set; }
}

/// <summary>
/// Stored in VelrelorState.Geo under "system:indexId", which VelrelorState.Save locks while
/// serialising.
/// </summary>
public class ExitGeo
{
    public string Cc { get; set; } = "";
    public string Ip { get; set; } = "";
    public long At { get; set; }
}

/// <summary>
/// One per local calendar day, keyed "yyyy-MM-dd" in VelrelorState.Days, and pruned after 40 days.
/// </summary>
public class DayUsage
{
    public long Up { get; set; }
    public long Down { get; set; }
    public long Seconds { get; set; }
}

/// <summary>local data limit: a quota per period over all traffic or a set of apps, domains or IPs.</summary>
public class LocalLimit
{
    /// <summary>
    /// Eight hex characters cut from a fresh GUID. Each new limit gets its own value unless it is
    /// loaded from JSON.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Type { get; set; } = "all";    // all | app | domain | ip | iprange | group
    public List<string> Values { get; set; } = new(); // app exe/path; domain "google.com"; ip "203.0.113.5"; iprange "192.0.2.0/24"
    public string Period { get; set; } = "daily"; // daily | weekly | monthly | none
    public long QuotaBytes { get; set; }
    public bool Enabled { get; set; } = true;
    public long UsedBytes { get; set; }
    public long TopupBytes { get; set; }
    public string PeriodKey { get; set; } = "";
    public bool Exhausted { get; set; }
}
