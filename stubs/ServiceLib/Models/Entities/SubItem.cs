// Stand-in for the engine library: ServiceLib.Models.Entities.SubItem, a subscription as stored in guiNDB.db.
namespace ServiceLib.Models.Entities;

public class SubItem
{
    /// <summary>Primary key; empty until ConfigHandler.AddSubItem gives it one.</summary>
    public string Id { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>User-Agent sent when fetching; "" = default.</summary>
    public string UserAgent { get; set; } = "";
    /// <summary>Minutes between automatic updates; 0 = none.</summary>
    public int AutoUpdateInterval { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>Display order, ascending.</summary>
    public int Sort { get; set; }
}
