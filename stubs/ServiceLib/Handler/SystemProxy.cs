// Stand-in for the engine library's system proxy handling: points the OS proxy at the local inbounds or clears it
// (Linux desktops through gsettings where present, Windows through the user's Internet Settings) and records the
// choice in Config.SystemProxyItem.SysProxyType.
using System.Diagnostics;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler;

public static class SystemProxy
{
    public static void Apply(Config config, bool on)
    {
        config.SystemProxyItem.SysProxyType = on ? ESysProxyType.ForcedChange : ESysProxyType.ForcedClear;
        // The main local inbound is mixed: it takes HTTP and SOCKS on one port.
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        var skip = config.SystemProxyItem.SystemProxyExceptions.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                key.SetValue("ProxyEnable", on ? 1 : 0);
                if (on)
                {
                    key.SetValue("ProxyServer", $"{Global.Loopback}:{port}");
                    key.SetValue("ProxyOverride", string.Join(';', skip.Append("<local>")));
                }
            }
            else if (OperatingSystem.IsLinux() && Which("gsettings") is { } gs)
            {
                if (on)
                {
                    foreach (var schema in new[] { "http", "https", "socks" })
                    {
                        Run(gs, "set", $"org.gnome.system.proxy.{schema}", "host", Global.Loopback);
                        Run(gs, "set", $"org.gnome.system.proxy.{schema}", "port", port.ToString());
                    }
                    Run(gs, "set", "org.gnome.system.proxy", "ignore-hosts",
                        "[" + string.Join(", ", skip.Append("localhost").Append("127.0.0.0/8").Select(h => $"'{h}'")) + "]");
                }
                Run(gs, "set", "org.gnome.system.proxy", "mode", on ? "manual" : "none");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SystemProxy", ex);
        }
    }

    private static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    private static void Run(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true });
        if (p != null && !p.WaitForExit(5000))
            p.Kill();
    }
}
