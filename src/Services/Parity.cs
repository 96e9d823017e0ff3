using System.Runtime.InteropServices;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Media;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Backup and restore of the config folder, relaunching the app, and reading
/// a QR code from a screenshot.
/// </summary>
public static class Parity
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);

    // ---- Backup / Restore ----------------------------------------------
    public static async Task<string?> BackupAsync(string file)
    {
        // Returns null on success, otherwise the exception message; the caller never sees an
        // exception.
        try
        {
            // Flush first, so what is on disk is what the archive holds.
            await ConfigHandler.SaveConfig(AppManager.Instance.Config);
            VelrelorState.Save();
            var dir = Utils.GetConfigPath();
            await Task.Run(() =>
            {
                // ZipArchiveMode.Create refuses an existing file, so an old archive at this path
                // is deleted first.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                using var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create);
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(dir, f);
                    // Skip the core's test config, lock files and backups.
                    if (rel.StartsWith("configTest", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".lock")
                        || rel.Contains(".bak", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Share-everything, not File.OpenRead: files another writer
                    // still has open are archived too.
                    using var src = new FileStream(f, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    // Entry names carry the guiConfigs/ prefix RestoreAsync filters on, with
                    // forward slashes: sub\a.json becomes guiConfigs/sub/a.json.
                    using var entry = zip.CreateEntry(("guiConfigs/" + rel).Replace('\\', '/'))
                        .Open();
                    src.CopyTo(entry);
                }
            });
            return null;
        }
        catch (Exception e)
        {
            Logging.SaveLog("velrelor backup", e);
            return e.Message;
        }
    }

    /// <summary>
    /// Returns null once the relaunch is started, "invalid" when no .json sits under guiConfigs/,
    /// otherwise the exception message.
    /// </summary>
    public static async Task<string?> RestoreAsync(string file)
    {
        try
        {
            // Validate before touching anything: a tapped wrong file must not
            // cost the user their running config.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(file))
            {
                if (!zip.Entries.Any(e => e.FullName.StartsWith("guiConfigs/")
                                          && e.Name.EndsWith(".json")))
                {
                    return "invalid";
                }
            }

            // Safety copy of the state being replaced.
            if ((await BackupAsync(Utils.GetBackupPath(
                    $"melnovex-before-restore-{DateTime.Now:yyyyMMddHHmmss}.zip"))) is { } backupErr)
            {
                // A failed safety backup aborts the restore before anything has been stopped.
                return backupErr;
            }

            // Connection, app services and the database connection are closed before extraction,
            // so nothing holds the config files open while they are overwritten.
            await SatraCore.I.DisconnectAsync();
            await AppManager.Instance.AppExitAsync(false);
            await SQLiteHelper.Instance.DisposeDbConnectionAsync();

            var dir = Utils.GetConfigPath();
            using (var zip = System.IO.Compression.ZipFile.OpenRead(file))
            {
                // Entries with an empty Name are directories; entries outside guiConfigs/ are
                // ignored.
                foreach (var e in zip.Entries.Where(e =>
                             e.FullName.StartsWith("guiConfigs/") && e.Name.Length > 0))
                {
                    // Strips the prefix: guiConfigs/sub/a.json lands at <config>/sub/a.json.
                    var dest = Path.GetFullPath(Path.Combine(
                        dir, e.FullName["guiConfigs/".Length..]));
                    // The trailing separator matters: with config at /home/u/cfg, a path in
                    // /home/u/cfgX would pass a bare prefix check.
                    if (!dest.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar))
                    {
                        continue; // zip-slip
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Existing files are overwritten; files absent from the archive stay in place.
                    e.ExtractToFile(dest, overwrite: true);
                }
            }

            VelrelorState.Load(); // later state saves (the exit's) must write the restored state, not the old one
            Relaunch();
            return null;
        }
        catch (Exception e)
        {
            Logging.SaveLog("velrelor restore", e);
            return e.Message;
        }
    }

    /// <summary>
    /// A shell that starts a copy 2s after we exit, so the new process does
    /// not race this one for its files.
    /// </summary>
    public static void Relaunch()
    {
        var exe = Environment.ProcessPath!;
        if (Utils.IsWindows())
        {
            // The empty quoted argument is start's window title, so the quoted exe path is not
            // taken as one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                $"/c timeout /t 2 >nul & start \"\" \"{exe}\"") { CreateNoWindow = true, UseShellExecute = false });
        }
        else
        {
            // The exe path goes in as $0, not spliced into the script, so spaces or quotes need no
            // escaping; the trailing & lets the shell return at once.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh",
                new[] { "-c", "sleep 2; exec \"$0\" >/dev/null 2>&1 &", exe })
                { UseShellExecute = false });
        }

        AppManager.Instance.Shutdown(true);
    }

    // ---- Scan QR from screen only --------------------------------------
    public static async Task<string?> ScanScreenAsync()
    {
        var window = SatraShell.I.Window;
        // The process id keeps two running instances off the same temp file.
        var png = Path.Combine(Path.GetTempPath(), $"melnovex-scan-{Environment.ProcessId}.png");
        var prev = window.WindowState;
        try
        {
            window.WindowState = WindowState.Minimized;
            await Task.Delay(450); // let the compositor drop the frame
            if (!await CaptureAsync(png))
            {
                return null;
            }

            return await Task.Run(() => QRCodeUtils.ParseBarcode(png));
        }
        finally
        {
            // Runs on every path; a window that started minimized comes back Normal so the result
            // is visible.
            window.WindowState = prev == WindowState.Minimized ? WindowState.Normal : prev;
            window.Activate();
            try { File.Delete(png); } catch { }
        }
    }

    private static async Task<bool> CaptureAsync(string png)
    {
        if (OperatingSystem.IsWindows())
        {
            return await Task.Run(() =>
            {
                // Virtual-screen origin: SM_CXSCREEN on (0,0) misses every
                // monitor left of or above primary.
                var x = GetSystemMetrics(76);
                var y = GetSystemMetrics(77);
                var w = GetSystemMetrics(78);
                var h = GetSystemMetrics(79);
                using var bmp = new System.Drawing.Bitmap(w, h);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // A 1920-wide monitor left of primary gives x = -1920 and w = 3840; the copy
                    // starts at (x, y) and lands at bitmap (0, 0).
                    g.CopyFromScreen(x, y, 0, 0, bmp.Size);
                }

                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return File.Exists(png);
            });
        }

        if (OperatingSystem.IsMacOS())
        {
            // -x silences the capture's own shutter sound.
            return await Run("screencapture", new[] { "-x", png })
                   && File.Exists(png);
        }

        // Portal first (see PortalAsync), then the common screenshot tools in
        // turn until one leaves a non-empty file.
        if (await PortalAsync(png))
        {
            return true;
        }

        // Tried in order; the first with exit code 0 and a non-empty file wins.
        var tried = new[]
        {
            new[] { "gnome-screenshot", "-f", png },
            new[] { "spectacle", "-b", "-n", "-f", "-o", png },
            new[] { "grim", png },
            new[] { "import", "-window", "root", png },
            new[] { "scrot", "-o", png },
        };
        foreach (var cmd in tried)
        {
            if (await Run(cmd[0], cmd[1..]) && File.Exists(png)
                && new FileInfo(png).Length > 0)
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<bool> Run(string exe, string[] args, int timeoutMs = 15000)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null)
            {
                return false;
            }

            // On timeout WaitForExitAsync throws, and the catch turns that into false.
            using var cts = new CancellationTokenSource(timeoutMs);
            await p.WaitForExitAsync(cts.Token);
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Screenshot through the desktop portal: ask for a non-interactive shot
    /// and watch the session bus for its <c>Response(…, file:///…)</c>; while
    /// no line arrives, look for a fresh screenshot file instead. Gives up
    /// after 60s.
    /// </summary>
    private static async Task<bool> PortalAsync(string png)
    {
        System.Diagnostics.Process? sniffer = null;
        try
        {
            // stdbuf: gdbus block-buffers through a pipe. Started first and
            // given a beat to attach, so the reply is not missed.
            var token = "melnovex" + Environment.TickCount64;
            var dest = "org.freedesktop.portal.Desktop";
            var stdbuf = File.Exists("/usr/bin/stdbuf");
            var snifferArgs = new[] { "monitor", "--session", "--dest", dest };
            sniffer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                stdbuf ? "stdbuf" : "gdbus",
                stdbuf ? ["-oL", "gdbus", .. snifferArgs] : snifferArgs)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            if (sniffer is null)
            {
                return false;
            }

            // Files stamped up to one second before the request still count as new.
            var since = DateTime.Now.AddSeconds(-1);
            await Task.Delay(300);

            if (!await Run("gdbus", new[]
                {
                    "call", "--session", "--dest", dest,
                    "--object-path", "/org/freedesktop/portal/desktop",
                    "--method", "org.freedesktop.portal.Screenshot.Screenshot",
                    "",          // parent_window
                    "{'handle_token': <'" + token + "'>, 'interactive': <false>}",
                }))
            {
                return false;
            }

            using var giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Only one read is outstanding at a time; the next starts only after a line arrives.
            var read = sniffer.StandardOutput.ReadLineAsync(giveUp.Token).AsTask();
            while (!giveUp.IsCancellationRequested)
            {
                // Each 500 ms without a line, the Pictures folders are checked instead.
                var done = await Task.WhenAny(read, Task.Delay(500, CancellationToken.None));
                string? from;
                if (ReferenceEquals(done, read))
                {
                    var line = await read;
                    if (line is null)
                    {
                        break;
                    }

                    read = sniffer.StandardOutput.ReadLineAsync(giveUp.Token).AsTask();
                    if (!line.Contains(token) || !line.Contains("Response"))
                    {
                        continue;
                    }

                    var i = line.IndexOf("file://", StringComparison.Ordinal);
                    if (i < 0)
                    {
                        // A Response with no file URI gives false without waiting further.
                        return false;
                    }

                    // UnescapeDataString: the URI may carry escaped characters.
                    from = Uri.UnescapeDataString(
                        new Uri(line[i..line.IndexOf('\'', i)]).LocalPath);
                }
                else
                {
                    from = NewShot(since);
                }

                if (from is null)
                {
                    continue;
                }

                // Writer done, then parse.
                await Task.Delay(200);
                // The shot is copied to our temp path and the portal's own file removed.
                File.Copy(from, png, overwrite: true);
                try { File.Delete(from); } catch { }
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { sniffer?.Kill(); } catch { }
            sniffer?.Dispose();
        }
    }

    /// <summary>
    /// The newest non-empty Screenshot*.png in the Pictures folder or its
    /// Screenshots subfolder written since the request, once it has been
    /// left untouched for 400 ms.
    /// </summary>
    private static string? NewShot(DateTime since)
    {
        // The Pictures dir as the system reports it, ~/Pictures as fallback.
        var pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(pics))
        {
            pics = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
        }

        // The first folder holding a settled file wins, even if the other has a newer one.
        foreach (var dir in new[] { pics, Path.Combine(pics, "Screenshots") })
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }

            var fresh = new DirectoryInfo(dir).GetFiles("Screenshot*.png")
                .Where(f => f.LastWriteTime >= since && f.Length > 0)
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
            // 400 ms without a write counts as finished: a file stamped 12:00:00.000 is returned
            // from 12:00:00.400 on.
            if (fresh is { } && DateTime.Now - fresh.LastWriteTime > TimeSpan.FromMilliseconds(400))
            {
                return fresh.FullName;
            }
        }

        return null;
    }
}
