// Stand-in for the engine library: ServiceLib.Models.Entities.ProfileExItem, a server's latest test results.
namespace ServiceLib.Models.Entities;

public class ProfileExItem
{
    public string IndexId { get; set; } = "";
    /// <summary>Delay in ms: 0 = not tested, -1 = failed.</summary>
    public int Delay { get; set; }
    /// <summary>Download speed in MB/s; 0 = not tested.</summary>
    public decimal Speed { get; set; }
}
