// Stand-in for the engine library: ServiceLib.Models.Dto.CoreInfo, where an engine lives and how it is named.
using ServiceLib.Enums;

namespace ServiceLib.Models.Dto;

public class CoreInfo
{
    public ECoreType CoreType { get; set; }
    /// <summary>Executable base names to look for, in order (e.g. "xray"; ".exe" is added on Windows).</summary>
    public List<string> CoreExes { get; set; } = [];
    /// <summary>Folder under bin/ (e.g. "xray", "sing_box").</summary>
    public string Folder { get; set; } = "";}
