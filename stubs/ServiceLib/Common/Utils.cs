// Stand-in for the engine library: ServiceLib.Common.Utils, the path and environment helpers the app calls.
// All data lives beside the executable (AppContext.BaseDirectory).
using System.Reflection;

namespace ServiceLib.Common;

public static class Utils
{
    public static string StartupPath() => AppContext.BaseDirectory;

    /// <summary>A folder under the startup path ("" = the startup path itself).</summary>
    public static string GetBaseDirectory(string fileName = "") => Path.Combine(StartupPath(), fileName);

    /// <summary>guiConfigs/[file]; the folder is created on first use.</summary>
    public static string GetConfigPath(string fileName = "") => InDir("guiConfigs", fileName);

    /// <summary>bin/[coreType]/[file]; coreType is the engine's folder (e.g. "xray", "sing_box").</summary>
    public static string GetBinPath(string fileName, string? coreType = null)
        => coreType is null ? InDir("bin", fileName) : Path.Combine(InDir(Path.Combine("bin", coreType), ""), fileName);

    /// <summary>binConfigs/[file]: engine configs written for a run.</summary>
    public static string GetBinConfigPath(string fileName = "") => InDir("binConfigs", fileName);

    public static string GetBackupPath(string fileName = "") => InDir("guiBackups", fileName);

    public static string GetLogPath(string fileName = "") => InDir("guiLogs", fileName);

    private static string InDir(string dir, string fileName)
    {
        var d = GetBaseDirectory(dir);
        if (!Directory.Exists(d)) Directory.CreateDirectory(d);
        return fileName.Length == 0 ? d : Path.Combine(d, fileName);
    }

    /// <summary>A new id; full = with dashes, otherwise 32 hex digits.</summary>
    public static string GetGuid(bool full = true) => full ? Guid.NewGuid().ToString("D") : Guid.NewGuid().ToString("N");

    /// <summary>The app's name and version for display, e.g. "SatraN 1.0.0".</summary>
    public static string GetVersionInfo()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var ver = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
                  ?? asm.GetName().Version?.ToString(3);
        return $"{asm.GetName().Name} {ver}";
    }

    public static bool IsWindows() => OperatingSystem.IsWindows();

    /// <summary>Windows: member of Administrators; elsewhere: running as root.</summary>
    public static bool IsAdministrator()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            return Environment.UserName == "root" || geteuid() == 0;
        }
        catch { return false; }
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern uint geteuid();
}
