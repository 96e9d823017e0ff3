// Stand-in for the engine library's engine control: where each engine's executable lives (bin/<folder>/<exe>).
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Dto;

namespace ServiceLib.Manager;

public class CoreInfoManager
{
    public static CoreInfoManager Instance { get; } = new();

    private static readonly List<CoreInfo> Cores =
    [
        new() { CoreType = ECoreType.Xray, CoreExes = ["xray"], Folder = "xray" },
        new() { CoreType = ECoreType.sing_box, CoreExes = ["sing-box"], Folder = "sing_box" },
    ];

    public CoreInfo? GetCoreInfo(ECoreType coreType) => Cores.FirstOrDefault(c => c.CoreType == coreType);

    /// <summary>The engine's executable path, or "" (with the reason in msg) when it is not there.</summary>
    public string GetCoreExecFile(CoreInfo? coreInfo, out string msg)
    {
        msg = "";
        if (coreInfo == null)
        {
            msg = "unknown engine";
            return "";
        }
        foreach (var name in coreInfo.CoreExes)
        {
            var path = Utils.GetBinPath(OperatingSystem.IsWindows() ? name + ".exe" : name, coreInfo.Folder);
            if (File.Exists(path))
                return path;
        }
        msg = $"{coreInfo.CoreType} engine not found in {Utils.GetBinPath("", coreInfo.Folder)}";
        return "";
    }
}
