// Stand-in for the engine library: ServiceLib.Models.Entities.RoutingItem, a routing rule set as stored in guiNDB.db.
namespace ServiceLib.Models.Entities;

public class RoutingItem
{
    public string Id { get; set; } = "";
    public string Remarks { get; set; } = "";
    /// <summary>JSON array of RulesItem, in match order.</summary>
    public string RuleSet { get; set; } = "[]";
    /// <summary>Number of rules in RuleSet.</summary>
    public int RuleNum { get; set; }
    /// <summary>The rule set in use (ConfigHandler.GetDefaultRouting).</summary>
    public bool IsActive { get; set; }
}
