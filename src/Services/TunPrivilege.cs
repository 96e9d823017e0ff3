using System.Diagnostics.CodeAnalysis;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;

namespace v2rayN.Desktop.Velrelor.Services;

// Linux only: CAP_NET_ADMIN on the sing-box binary is what "VPN connected" needs. The package's
// install script grants it; the app never elevates on its own.
public static class TunPrivilege
{
    // Where the package installs the core.
    private const string PackagedSingBox = "/opt/melnovex/bin/sing_box/sing-box";
    public static string SingBox => CoreInfoManager.Instance.GetCoreExecFile(
        CoreInfoManager.Instance.GetCoreInfo(ECoreType.sing_box), out _);

    /// <summary>
    /// Either the configured core path or the packaged one is enough.
    /// </summary>
    public static bool Ready => LinuxCaps.HasNetAdmin(SingBox) || LinuxCaps.HasNetAdmin(PackagedSingBox);

    // No GUI escalation — read-only; the fix is reinstalling the package.
    public static Task<bool> EnsureAsync()
    {
        // Other systems need no capability here and always report ready.
        if (!OperatingSystem.IsLinux())
        {
            return Task.FromResult(true);
        }
        if (Ready)
        {
            return Task.FromResult(true);
        }
        // This is only logged. The caller gets false, and nothing on the system is changed.
        Logging.SaveLog("velrelor tun: CAP_NET_ADMIN missing on packaged cores — reinstall with: sudo dpkg -i melnovex_*.deb");
        return Task.FromResult(false);
    }
}
