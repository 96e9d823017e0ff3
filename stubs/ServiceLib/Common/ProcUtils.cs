// Stand-in for the engine library: ServiceLib.Common.ProcUtils, opens a URL or file with the system's handler.
using System.Diagnostics;

namespace ServiceLib.Common;

public static class ProcUtils
{
    /// <summary>Opens fileName (URL, file or program) with arguments; failures are logged, never thrown.</summary>
    public static void ProcessStart(string? fileName, string arguments = "")
    {
        if (string.IsNullOrEmpty(fileName)) return;
        try
        {
            if (OperatingSystem.IsWindows() || File.Exists(fileName) && arguments.Length > 0)
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [fileName]) { UseShellExecute = false });
        }
        catch (Exception ex) { Logging.SaveLog("ProcessStart", ex); }
    }
}
