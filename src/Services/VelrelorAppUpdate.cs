/*
 * Checks for a newer release of the app, downloads the matching package and hands it to the
 * platform's installer. CheckAsync asks the hub's latest.json manifest first and falls back to the
 * GitHub latest-release API. Both checks map the running OS to one expected asset name through
 * WantedAsset and compare versions with IsNewer. The resulting CheckResult gives the URL, file
 * name and optional SHA-256 that a caller passes to DownloadAsync, whose local path then goes to
 * InstallAsync. On the Windows, .deb and .tar.gz paths InstallAsync ends the process through Quit,
 * so it has to be the last step of an update.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace v2rayN.Desktop.Velrelor.Services;

public static class VelrelorAppUpdate
{
    /// <summary>
    /// Owner/name pair used both for the releases API query and for the direct download URLs in the
    /// DownloadAsync fallback.
    /// </summary>
    public const string GitHubRepo = "gitsatra/MelnoVex";

    /// <summary>
    /// True only on Linux when the app runs from the fixed /opt install directory, so WantedAsset
    /// asks for the .deb package instead of the tarball.
    /// </summary>
    public static bool IsDebInstall =>
        OperatingSystem.IsLinux()
        && AppContext.BaseDirectory.StartsWith("/opt/melnovex", StringComparison.Ordinal);

    /// <summary>
    /// Builds the exact asset file name for version ver from the OS and, on macOS, the CPU
    /// architecture. Returns null on any other OS, in which case the hub check reports no update
    /// and the GitHub check matches no asset.
    /// </summary>
    private static string? WantedAsset(string ver)
    {
        if (OperatingSystem.IsWindows())
        {
            return $"MelnoVex-Setup-{ver}.exe";
        }

        if (OperatingSystem.IsLinux())
        {
            return IsDebInstall ? $"melnovex_{ver}_amd64.deb" : $"MelnoVex-{ver}-linux-x64.tar.gz";
        }

        if (OperatingSystem.IsMacOS())
        {
            // Every architecture other than Arm64 gets the x64 build.
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            return $"MelnoVex-{ver}-osx-{arch}.app.zip";
        }

        return null;
    }

    /// <summary>
    /// LatestTag and Version always carry the same string here. LatestTag is null only when a check
    /// threw, which CheckAsync uses to tell a failed source from an up-to-date one.
    /// </summary>
    public record CheckResult(
        bool HasUpdate,
        string? LatestTag,
        string? Version,
        string? AssetUrl,
        string? AssetName,
        string? Sha256 = null);

    public static async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        var hub = await CheckHubAsync(ct);
        if (hub.HasUpdate)
        {
            return hub;
        }

        var gh = await CheckGitHubAsync(ct);
        // If the hub answered "up to date" (LatestTag set) and GitHub has nothing newer or failed,
        // the hub result wins. If the hub failed (LatestTag null), the GitHub result is returned
        // whatever it says.
        return gh.HasUpdate || hub.LatestTag == null ? gh : hub;
    }

    private static async Task<CheckResult> CheckGitHubAsync(CancellationToken ct)
    {
        try
        {
            using var doc =
                JsonDocument.Parse(await UpdNet.GetStringAsync($"https://api.github.com/repos/{GitHubRepo}/releases/latest", ct));
            var root = doc.RootElement;
            // A leading 'v' is stripped, so the tag "v1.4.0" is compared and used in asset names
            // as "1.4.0". A missing tag_name throws and ends in the catch below.
            var tag = (root.GetProperty("tag_name").GetString() ?? "").TrimStart('v');
            if (!IsNewer(tag, Identity.Version))
            {
                return new CheckResult(false, tag, tag, null, null);
            }

            var want = WantedAsset(tag);
            // Only an asset whose name equals want counts. If none matches, a newer tag still
            // yields HasUpdate false.
            foreach (var a in root.GetProperty("assets").EnumerateArray())
            {
                if (a.GetProperty("name").GetString() != want)
                {
                    continue;
                }

                string? sha = null;
                // The digest is used only when it is a string with the "sha256:" prefix, and just
                // the part after the prefix is kept. Otherwise Sha256 stays null.
                if (a.TryGetProperty("digest", out var dg)
                    && dg.ValueKind == JsonValueKind.String
                    && dg.GetString()!.StartsWith("sha256:", StringComparison.Ordinal))
                {
                    sha = dg.GetString()!["sha256:".Length..];
                }

                return new CheckResult(true, tag, tag,
                    a.GetProperty("browser_download_url").GetString(), want, sha);
            }

            return new CheckResult(false, tag, tag, null, null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("VelrelorAppUpdate", ex);
            return new CheckResult(false, null, null, null, null);
        }
    }

    private static async Task<CheckResult> CheckHubAsync(CancellationToken ct)
    {
        try
        {
            // The manifest needs a "version" string and a "files" object keyed by asset name, each
            // entry holding "url" and "sha256". A missing property throws and is logged as a
            // failed check.
            var json = await UpdNet.GetStringAsync("https://hub.example:2097/velrelor/dl/latest.json", ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var ver = root.GetProperty("version").GetString() ?? "";
            if (!IsNewer(ver, Identity.Version))
            {
                return new CheckResult(false, ver, ver, null, null);
            }

            var want = WantedAsset(ver);
            if (want == null
                || !root.GetProperty("files").TryGetProperty(want, out var f))
            {
                return new CheckResult(false, ver, ver, null, null);
            }

            // The manifest url is relative to the download directory. DownloadAsync's fallback
            // reads the version from the first segment of that relative path.
            return new CheckResult(true, ver, ver,
                "https://hub.example:2097/velrelor/dl/" + f.GetProperty("url").GetString(),
                want, f.GetProperty("sha256").GetString());
        }
        catch (Exception ex)
        {
            Logging.SaveLog("VelrelorAppUpdate", ex);
            return new CheckResult(false, null, null, null, null);
        }
    }

    /// <summary>
    /// Downloads from the given url; when a hub download fails, the same file is
    /// fetched from the GitHub release of that version (the asset name carries the version).
    /// </summary>
    public static async Task<(bool ok, string? path, string? err)> DownloadAsync(
        string url, string fileName, IProgress<(long done, long? total)>? progress,
        CancellationToken ct = default, string? sha256 = null)
    {
        try
        {
            // All downloads go to one fixed temp subdirectory under the given fileName.
            var dir = Path.Combine(Path.GetTempPath(), "MelnoVex-update");
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, fileName);
            try
            {
                await UpdNet.DownloadAsync(url, dest, sha256, progress, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested
                && url.StartsWith("https://hub.example:2097/velrelor/dl/", StringComparison.Ordinal))
            {
                // The fallback runs only for hub URLs and not after cancellation. For a relative
                // path "1.2.3/x.exe" the version is "1.2.3", and the GitHub tag becomes "v1.2.3".
                // The same destination and sha256 are reused.
                var ver = url["https://hub.example:2097/velrelor/dl/".Length..].Split('/')[0];
                await UpdNet.DownloadAsync(
                    $"https://github.com/{GitHubRepo}/releases/download/v{ver}/{fileName}",
                    dest, sha256, progress, ct);
            }

            // A failed fallback download is caught by the outer handler, which returns its
            // message.
            return (true, dest, null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("VelrelorAppUpdate", ex);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Hands the downloaded package to the OS installer and exits. Returns null when
    /// the install was handed off, else the error message.
    /// </summary>
    public static async Task<string?> InstallAsync(string path)
    {
        try
        {
            // The runas verb requests elevation and works only with UseShellExecute. The installer
            // is not awaited, and the app quits at once.
            if (OperatingSystem.IsWindows())
            {
                // /S runs the installer silently.
                Process.Start(new ProcessStartInfo(path, "/S")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
                await Quit();
                return null;
            }

            if (OperatingSystem.IsLinux() && path.EndsWith(".deb", StringComparison.OrdinalIgnoreCase))
            {
                // Installed through apt-get under pkexec; exit 126/127 means the prompt was cancelled.
                using var p = Process.Start(new ProcessStartInfo("pkexec",
                    ["apt-get", "install", "-y", "--allow-downgrades", path])
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                })!;
                // Reading stderr starts before stdout is awaited, so neither pipe can fill up and
                // block the child. Both are drained before WaitForExitAsync.
                var err = p.StandardError.ReadToEndAsync();
                await p.StandardOutput.ReadToEndAsync();
                await p.WaitForExitAsync();
                if (p.ExitCode != 0)
                {
                    var msg = (await err).Trim();
                    // For a nonzero exit other than 126/127, the last line of the trimmed stderr
                    // is returned. If stderr was empty, "apt exit N" is returned instead.
                    return p.ExitCode is 126 or 127 ? "cancelled"
                        : msg.Length > 0 ? msg.Split('\n')[^1]
                        : "apt exit " + p.ExitCode;
                }

                // The relaunch helper is started before Quit because it waits for this pid to
                // disappear.
                Relaunch("/opt/melnovex/MelnoVex");
                await Quit();
                return null;
            }

            if (OperatingSystem.IsLinux() && path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
            {
                // The trailing slash is trimmed so that ".new" and ".old" become siblings of the
                // install directory, not children of it.
                var baseDir = AppContext.BaseDirectory.TrimEnd('/');
                var stage = baseDir + ".new";
                // A leftover stage from an earlier attempt is removed so its files do not mix with
                // this extraction.
                if (Directory.Exists(stage))
                {
                    Directory.Delete(stage, true);
                }

                Directory.CreateDirectory(stage);
                // --strip-components=1 drops the archive's top-level folder so files land directly
                // in stage. The executable check below confirms that layout.
                var t = Process.Start("tar", ["-xzf", path, "-C", stage, "--strip-components=1"])!;
                await t.WaitForExitAsync();
                if (t.ExitCode != 0 || !File.Exists(Path.Combine(stage, "MelnoVex")))
                {
                    return "extract failed";
                }

                // After we exit, entries the new tree doesn't bring itself are carried over,
                // the directories are swapped and the new tree is launched.
                var script = $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.3; done; " +
                             $"for e in '{baseDir}'/* '{baseDir}'/.[!.]*; do [ -e \"$e\" ] || continue; n=$(basename \"$e\"); " +
                             $"[ -e '{stage}'/\"$n\" ] || mv \"$e\" '{stage}'/; done; " +
                             $"rm -rf '{baseDir}.old'; mv '{baseDir}' '{baseDir}.old' && mv '{stage}' '{baseDir}' && rm -rf '{baseDir}.old'; " +
                             $"setsid '{baseDir}/MelnoVex' >/dev/null 2>&1 &";
                // The && chain removes ".old" only after both renames succeed. If the old tree
                // cannot be moved, the stage is left in place and the old executable path is
                // launched.
                Process.Start(new ProcessStartInfo("sh", ["-c", script]) { UseShellExecute = false });
                await Quit();
                return null;
            }

            // Any other package, such as the macOS .app.zip or a Linux file with another
            // extension, is just opened with its shell handler, and the app keeps running.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("VelrelorAppUpdate", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// Detached relaunch that outlives us: wait until our pid is gone, then setsid.
    /// </summary>
    private static void Relaunch(string exe)
    {
        // kill -0 polls every 0.3 s until this pid is gone. setsid then starts the executable in
        // its own session, detached from the shell.
        var cmd = $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.3; done; setsid '{exe}' >/dev/null 2>&1 &";
        Process.Start(new ProcessStartInfo("sh", ["-c", cmd]) { UseShellExecute = false });
    }

    private static async Task Quit()
    {
        // State is saved and the app's exit routine runs before Environment.Exit, which would
        // otherwise end the process without them.
        VelrelorState.Save();
        await AppManager.Instance.AppExitAsync(false);
        Environment.Exit(0);
    }

    public static bool IsNewer(string remote, string local)
    {
        // Every run of digits becomes one component, so "1.2.3-beta2" gives [1,2,3,2]. A string
        // without digits gives [0] through DefaultIfEmpty.
        static int[] Parts(string v)
            => Regex.Matches(v, @"\d+").Select(m => int.Parse(m.Value)).DefaultIfEmpty(0).ToArray();

        var r = Parts(remote);
        var l = Parts(local);
        // The shorter list is padded with zeros. "1.2" against "1.2.0" is equal and returns false,
        // while "1.10" against "1.9" returns true at the second component (10 > 9).
        var n = Math.Max(r.Length, l.Length);
        for (var i = 0; i < n; i++)
        {
            var a = i < r.Length ? r[i] : 0;
            var b = i < l.Length ? l[i] : 0;
            if (a != b)
            {
                return a > b;
            }
        }

        return false;
    }
}
