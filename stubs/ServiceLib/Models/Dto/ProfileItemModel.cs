// Stand-in for the engine library: ServiceLib.Models.Dto.ProfileItemModel, a server as a list row, with its latest
// test results (kept by ProfileExManager, read live).
using System.Text.Json.Serialization;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib.Models.Dto;

public class ProfileItemModel : ProfileItem
{
    /// <summary>Last measured delay in ms: 0 = not tested, -1 = failed.</summary>
    [JsonIgnore]
    public int Delay => ProfileExManager.Instance.Get(IndexId).Delay;

    /// <summary>Last measured download speed in MB/s ("" = not tested).</summary>
    [JsonIgnore]
    public string SpeedVal => ProfileExManager.Instance.Get(IndexId).Speed is var s and > 0 ? s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
}
