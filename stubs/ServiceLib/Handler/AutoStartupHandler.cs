// Stand-in for the engine library: ServiceLib.Handler.AutoStartupHandler, "start with the computer"
// (Config.GuiItem.AutoRun): a per-user autostart .desktop entry on Linux, the per-user Run key on Windows.
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler;

/// <summary>
/// Off Windows and Linux this stub changes nothing yet returns true, unlike the engine library,
/// which on macOS sets up a per-user launch agent.
/// </summary>
public static class AutoStartupHandler
{
    private const string Name = "SatraN";

    public static Task<bool> UpdateTask(Config config)
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            var on = config.GuiItem.AutoRun && exe.Length > 0;
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (on) key.SetValue(Name, $"\"{exe}\"");
                else key.DeleteValue(Name, false);
            }
            else if (OperatingSystem.IsLinux())
            {
                var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                var file = Path.Combine(home, "autostart", $"{Name}.desktop");
                if (on)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    // Started as "dotnet SatraN.dll", the entry names the host and the app's assembly.
                    var args = Path.GetFileNameWithoutExtension(exe) == "dotnet" ? $" \"{Environment.GetCommandLineArgs()[0]}\"" : "";
                    File.WriteAllText(file, $"[Desktop Entry]\nType=Application\nName={Name}\nExec=\"{exe}\"{args}\nTerminal=false\nX-GNOME-Autostart-enabled=true\n");
                }
                else if (File.Exists(file)) File.Delete(file);
            }
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AutoStartupHandler", ex);
            return Task.FromResult(false);
        }
    }
}
