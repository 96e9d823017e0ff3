// Stand-in for the engine library: ServiceLib.Models.Dto.RulesItem, one routing rule inside RoutingItem.RuleSet.
namespace ServiceLib.Models.Dto;

public class RulesItem
{
    public string Id { get; set; } = "";
    public string? Remarks { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>"proxy", "direct" or "block".</summary>
    public string OutboundTag { get; set; } = "proxy";
    /// <summary>Inbound tags the rule applies to; null = all.</summary>
    public List<string>? InboundTag { get; set; }
    /// <summary>"domain:x", "full:x", "keyword:x", "regexp:x", "geosite:x" or a bare name.</summary>
    public List<string>? Domain { get; set; }
    /// <summary>IPs, CIDRs or "geoip:x".</summary>
    public List<string>? Ip { get; set; }
    /// <summary>Ports and ranges, e.g. "443,1000-2000".</summary>
    public string? Port { get; set; }
    /// <summary>Process names or paths.</summary>
    public List<string>? Process { get; set; }
}
