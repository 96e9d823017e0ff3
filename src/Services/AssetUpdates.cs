/*
 * Checks, downloads, validates and installs newer geo data, rule-set files and the two proxy
 * cores, keeping the replaced copies in a per-kind rollback folder so one step can be undone.
 * InfoAsync reports the current version, the latest published version and whether a rollback
 * exists; IsNewer compares them. UpdateAsync fetches into a temporary folder, validates there,
 * then hands files to Swap (data) or InstallCoreAsync (cores), and each of those first fills the
 * rollback folder. RollbackAsync reads that folder back and then deletes it. Replacing a core may
 * stop the connection through PauseCore, and the shared _paused flag makes ReconnectIfOn start it
 * again afterwards.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using ServiceLib.Common;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Updates for geo data, rule sets and cores, each with a one-step rollback.</summary>
public static class AssetUpdates
{
    /// <summary>
    /// Set by PauseCore when it stopped a running connection and cleared by ReconnectIfOn, which
    /// then connects instead of reconnecting; the failure paths also read it to restart a paused
    /// core.
    /// </summary>
    static bool _paused;

    public enum Kind { Geo, Rules, Xray, SingBox }
    public record Info(Kind Kind, string Current, string? Latest, DateTime? UpdatedAt, bool CanRollback);

    // -- where things live --------------------------------------------------------------
    static string Bin(string f = "") => Utils.GetBinPath(f);
    /// <summary>
    /// One folder per kind, named after the lower-cased enum name, for example rollback/singbox; it
    /// holds at most one previous state.
    /// </summary>
    static string RollbackDir(Kind k) => Path.Combine(Utils.StartupPath(), "rollback", k.ToString().ToLowerInvariant());
    static bool Win => OperatingSystem.IsWindows();
    static string Exe(string n) => Win ? n + ".exe" : n;

    // packaged core under bin/<engine> - same anchor as core.dir
    static string PackagedCore(Kind k) => Path.Combine(Utils.GetBaseDirectory("bin"),
        k == Kind.Xray ? "xray" : "sing_box", Exe(k == Kind.Xray ? "xray" : "sing-box"));

    // The running core: what bin/<engine>/<core> resolves to right now.
    static string LiveCore(Kind k)
    {
        var link = k == Kind.Xray ? Utils.GetBinPath(Exe("xray"), "xray") : Utils.GetBinPath(Exe("sing-box"), "sing_box");
        if (File.Exists(link))
        {
            var fi = new FileInfo(link);
            // A relative link target is resolved against the link's own folder, so the returned
            // path always points at the real file that would be overwritten.
            return fi.LinkTarget == null ? link : Path.GetFullPath(fi.LinkTarget, Path.GetDirectoryName(link)!);
        }
        // When the engine path does not exist the packaged location is used, so callers always get
        // a path even if no core file is present.
        return PackagedCore(k);
    }

    public static bool CoreNeedsRoot(Kind k) => NeedsRoot(LiveCore(k));

    /// <summary>True for a core under /opt/ on Linux, which can only be written with root rights.</summary>
    static bool NeedsRoot(string path) =>
        OperatingSystem.IsLinux() && path.StartsWith("/opt/", StringComparison.Ordinal);

    /// <summary>`xray version` -> 26.7.1, `sing-box version` -> 1.14.4. Reads the running core,
    /// not the one a user might have installed to PATH.</summary>
    public static async Task<string> CoreVersionAsync(Kind k)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(LiveCore(k), "version")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var o = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // Splitting on spaces and newlines turns the first output line into words; with the
            // documented examples the version is word 1 for xray and word 2 for sing-box, and too
            // few words yield "?".
            var w = o.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries);
            return k == Kind.Xray ? w.ElementAtOrDefault(1) ?? "?" : w.ElementAtOrDefault(2) ?? "?";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Empty when nothing has been installed by UpdateAsync yet or after a core rollback removed
    /// the entry.
    /// </summary>
    static string StoredVersion(Kind k) => VelrelorState.I.Assets.TryGetValue(k.ToString(), out var v) ? v : "";

    public static async Task<Info> InfoAsync(Kind k, bool online, CancellationToken ct = default)
    {
        // Cores ask the binary itself, so a hand-replaced core is still reported correctly; data
        // kinds fall back to the localized bundled label when no version is stored.
        var cur = k is Kind.Xray or Kind.SingBox ? await CoreVersionAsync(k) : StoredVersion(k) is { Length: > 0 } m ? m : L.S("asset_bundled");
        string? latest = null;
        // A failed online check is only logged; Latest stays null, so IsNewer reports nothing to
        // update.
        if (online) try { latest = await LatestAsync(k, ct); } catch (Exception e) { Logging.SaveLog("asset latest " + k, e); }
        // The ".at" entry is written by UpdateAsync in round-trip format and removed on rollback,
        // which leaves UpdatedAt null.
        DateTime? at = VelrelorState.I.Assets.TryGetValue(k + ".at", out var a) && DateTime.TryParse(a, out var d) ? d : null;
        // Rollback is offered only when the folder exists and is not empty.
        return new Info(k, cur, latest, at, Directory.Exists(RollbackDir(k)) && Directory.EnumerateFileSystemEntries(RollbackDir(k)).Any());
    }

    static async Task<string> GhLatestTag(string repo, CancellationToken ct)
    {
        using var j = JsonDocument.Parse(await UpdNet.GetStringAsync($"https://api.github.com/repos/{repo}/releases/latest", ct));
        // Leading 'v' characters are trimmed, so a tag "v1.14.4" becomes "1.14.4", the form
        // CoreVersionAsync reports.
        return j.RootElement.GetProperty("tag_name").GetString()!.TrimStart('v');
    }

    /// <summary>
    /// Rules have no published tag, so today's UTC date stands in as their version and is what
    /// UpdateAsync stores.
    /// </summary>
    static Task<string?> LatestAsync(Kind k, CancellationToken ct) => k switch
    {
        Kind.Geo => GhLatestTag("Loyalsoldier/v2ray-rules-dat", ct),
        Kind.Xray => GhLatestTag("XTLS/Xray-core", ct),
        Kind.SingBox => GhLatestTag("SagerNet/sing-box", ct),
        _ => Task.FromResult<string?>(DateTime.UtcNow.ToString("yyyy-MM-dd")),
    };

    /// <summary>
    /// Rules count as newer when never updated or last updated more than three days ago; geo counts
    /// as newer on any differing tag; cores also need VelrelorAppUpdate.IsNewer to agree, so a
    /// downgrade is not offered.
    /// </summary>
    public static bool IsNewer(Info i) => i.Latest != null && (i.Kind == Kind.Rules
        ? i.UpdatedAt is not { } t || t < DateTime.Now.AddDays(-3)   // "Current" is a date for rules
        : i.Current != i.Latest && (i.Kind == Kind.Geo || VelrelorAppUpdate.IsNewer(i.Latest, i.Current)));

    /// <summary>Rule-set files fetched from sing-box-rules / Iran-sing-box-rules.</summary>
    static readonly string[] Srs =
    [
        "geoip-private", "geosite-private", "geosite-cn", "geoip-cn", "geosite-category-ru",
        "geoip-ru", "geosite-category-ir", "geoip-ir", "geosite-category-ads-all", "geosite-google",
        "geosite-geolocation-!cn", "geosite-geolocation-cn",
    ];

    // -- update -------------------------------------------------------------------------

    public static async Task<string?> UpdateAsync(Kind k, IProgress<(long, long?)>? prog, CancellationToken ct = default)
    {
        // A unique temporary folder per run; the finally block removes it whatever the outcome.
        var tmp = Path.Combine(Path.GetTempPath(), "satran-asset-" + k + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(tmp);
        try
        {
            var ver = await LatestAsync(k, ct);
            switch (k)
            {
                case Kind.Geo:
                    foreach (var f in new[] { "geoip.dat", "geosite.dat" })
                    {
                        // The first space-separated token of the checksum file is taken as the
                        // hash and passed to the download.
                        var sha256 = (await UpdNet.GetStringAsync($"https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/{f}.sha256sum", ct)).Split(' ')[0].Trim();
                        await UpdNet.DownloadAsync($"https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/{f}", Path.Combine(tmp, f), sha256, prog, ct);
                    }
                    // The pair is tested before Swap, so data the core cannot load never reaches
                    // the live folder or the rollback folder.
                    var err = await ValidateGeoAsync(tmp);
                    if (err != null) return err;
                    Swap(k, tmp, Bin(), ["geoip.dat", "geosite.dat"]);
                    break;
                case Kind.Rules:
                    var got = new List<string>();
                    foreach (var f in Srs)
                    {
                        // The text before the first dash picks the branch, for example
                        // "geosite-cn" gives "geosite".
                        var branch = f[..f.IndexOf('-')];
                        var urls = f.EndsWith("-ir") ? new[] { $"https://raw.githubusercontent.com/chocolate4u/Iran-sing-box-rules/rule-set/{f}.srs" }
                            : new[] { $"https://raw.githubusercontent.com/2dust/sing-box-rules/rule-set-{branch}/{f}.srs" };
                        // The break leaves the loop on the first valid download; a failed one is
                        // logged and the next URL tried, while cancellation is not caught and ends
                        // the update.
                        foreach (var u in urls)
                            try
                            {
                                var dst = Path.Combine(tmp, f + ".srs");
                                await UpdNet.DownloadAsync(u, dst, null, null, ct);
                                var head = new byte[3];
                                await using (var fs = File.OpenRead(dst)) await fs.ReadAsync(head, ct);
                                // The first three bytes must equal the expected header; a file
                                // shorter than three bytes leaves zeros and fails, and failed
                                // files are deleted so they are not swapped in.
                                if (head is [0x53, 0x52, 0x53]) { got.Add(f + ".srs"); break; }
                                File.Delete(dst);
                            }
                            catch (Exception e) when (!ct.IsCancellationRequested) { Logging.SaveLog("srs " + f, e); }
                    }
                    // Partial success is accepted: only the files in got are replaced, and a
                    // failed list keeps its previous file.
                    if (got.Count == 0) return L.S("asset_err_download");
                    Directory.CreateDirectory(Bin("srss"));
                    Swap(k, tmp, Bin("srss"), got);
                    break;
                case Kind.Xray:
                case Kind.SingBox:
                    var (url, exe) = CoreAsset(k, ver!);
                    var archive = Path.Combine(tmp, Path.GetFileName(url));
                    await UpdNet.DownloadAsync(url, archive, await CoreSha(k, url, ct), prog, ct);
                    var unpackDir = Path.Combine(tmp, "x");
                    // Zip archives are unpacked in-process, others with the system tar; a bad
                    // unpack shows up as the missing executable below.
                    if (archive.EndsWith(".zip")) System.IO.Compression.ZipFile.ExtractToDirectory(archive, unpackDir);
                    else { Directory.CreateDirectory(unpackDir); using var t = System.Diagnostics.Process.Start("tar", ["-xzf", archive, "-C", unpackDir])!; await t.WaitForExitAsync(ct); }
                    var found = Directory.GetFiles(unpackDir, exe, SearchOption.AllDirectories).FirstOrDefault();
                    if (found == null) return L.S("asset_err_download");
                    // These flags equal mode 0755, so the extracted core can be run by RunsAsync.
                    if (!Win) File.SetUnixFileMode(found,
                        UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute |
                        UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                    // Running the candidate with "version" proves it executes on this OS and
                    // architecture before anything live is touched.
                    if (!await RunsAsync(found)) return L.S("asset_err_invalid");
                    var cerr = await InstallCoreAsync(k, found);
                    if (cerr != null) return cerr;
                    break;
            }
            // Stored only after a successful install, so Swap's earlier read of StoredVersion
            // captured the previous value for rollback.
            VelrelorState.I.Assets[k.ToString()] = ver!;
            VelrelorState.I.Assets[k + ".at"] = DateTime.Now.ToString("o");
            VelrelorState.Save();
            // A running connection is restarted so it loads the new files; a core paused during
            // install is connected again.
            await ReconnectIfOn();
            return null;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Logging.SaveLog("asset update " + k, e);
            // InstallCoreAsync may have paused the core before failing; this brings it back.
            if (_paused) await ReconnectIfOn();
            // A missing digest from CoreSha throws InvalidDataException and is reported as invalid
            // data rather than as a download error.
            return e is InvalidDataException ? L.S("asset_err_invalid") : L.S("asset_err_download") + " (" + e.Message + ")";
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    static (string url, string exe) CoreAsset(Kind k, string ver)
    {
        var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        if (k == Kind.Xray)
        {
            // Windows always gets the x64 Xray build; macOS and Linux choose by architecture.
            var a = Win ? "Xray-windows-64" : OperatingSystem.IsMacOS() ? (arm ? "Xray-macos-arm64-v8a" : "Xray-macos-64") : (arm ? "Xray-linux-arm64-v8a" : "Xray-linux-64");
            return ($"https://github.com/XTLS/Xray-core/releases/download/v{ver}/{a}.zip", Exe("xray"));
        }
        var os = Win ? "windows" : OperatingSystem.IsMacOS() ? "darwin" : "linux";
        var ext = Win ? "zip" : "tar.gz";
        // For version 1.14.4 on arm64 Linux this yields sing-box-1.14.4-linux-arm64.tar.gz.
        return ($"https://github.com/SagerNet/sing-box/releases/download/v{ver}/sing-box-{ver}-{os}-{(arm ? "arm64" : "amd64")}.{ext}", Exe("sing-box"));
    }

    static async Task<string?> CoreSha(Kind k, string url, CancellationToken ct)
    {
        // Only Xray publishes a digest file here, so sing-box downloads get no expected hash.
        if (k != Kind.Xray) return null;
        // The first line starting with SHA2-256 or SHA256 is used and the text after its last '='
        // is the hash, for example "SHA2-256= ab12" gives "ab12".
        var l = (await UpdNet.GetStringAsync(url + ".dgst", ct)).Split('\n').FirstOrDefault(l => l.StartsWith("SHA2-256", StringComparison.OrdinalIgnoreCase) || l.StartsWith("SHA256", StringComparison.OrdinalIgnoreCase));
        var h = l?.Split('=').LastOrDefault()?.Trim();
        if (string.IsNullOrEmpty(h)) throw new InvalidDataException("no SHA-256 in " + url + ".dgst");
        return h;
    }

    static async Task<bool> RunsAsync(string exe)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, "version") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var o = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // Both a zero exit code and some output are required; a failure to start returns
            // false.
            return p.ExitCode == 0 && o.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Tests a config whose rules reference the candidate's lists, with the candidate
    /// on the asset path. Presence isn't enough.</summary>
    static async Task<string?> ValidateGeoAsync(string dir)
    {
        var cfg = Path.Combine(dir, "t.json");
        // The rules reference the geosite and geoip lists by name, so the test fails unless the
        // candidate files contain and parse those entries.
        await File.WriteAllTextAsync(cfg, """
            {"outbounds":[{"protocol":"freedom","tag":"d"}],"routing":{"rules":[
            {"type":"field","domain":["geosite:category-ir","geosite:cn","geosite:category-ru","geosite:private"],"outboundTag":"d"},
            {"type":"field","ip":["geoip:ir","geoip:cn","geoip:ru","geoip:private"],"outboundTag":"d"}]}}
            """);
        var psi = new System.Diagnostics.ProcessStartInfo(LiveCore(Kind.Xray), ["run", "-test", "-c", cfg])     // the running one
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // Points the core at the candidate folder instead of the live assets.
        psi.Environment["XRAY_LOCATION_ASSET"] = dir;
        using var p = System.Diagnostics.Process.Start(psi)!;
        var o = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        File.Delete(cfg);
        // On failure the last non-empty line of combined output is appended as the reason.
        return p.ExitCode == 0 ? null : L.S("asset_err_invalid") + " " + o.Split('\n').LastOrDefault(l => l.Length > 0);
    }

    // -- files + rollback ----------------------------------------------------------------

    static void Swap(Kind k, string from, string to, IEnumerable<string> names)
    {
        var rb = RollbackDir(k);
        // The previous rollback is discarded, which is why only one step back is kept.
        if (Directory.Exists(rb)) Directory.Delete(rb, true);
        Directory.CreateDirectory(rb);
        foreach (var n in names)
        {
            var cur = Path.Combine(to, n);
            if (File.Exists(cur)) File.Copy(cur, Path.Combine(rb, n), true);
            else File.WriteAllText(Path.Combine(rb, n + ".absent"), "");
            File.Copy(Path.Combine(from, n), cur + ".new", true);
            // Copying to ".new" first means the live name switches to a complete file in one move.
            File.Move(cur + ".new", cur, true);
        }
        // Where the files came from, so rollback doesn't guess.
        File.WriteAllText(Path.Combine(rb, ".target"), to);
        // Still the pre-update value, because UpdateAsync writes the new version only after Swap
        // returns.
        File.WriteAllText(Path.Combine(rb, ".version"), StoredVersion(k));
    }

    static async Task<string?> InstallCoreAsync(Kind k, string exe)
    {
        // The running core: what bin/<engine>/<core> resolves to right now.
        var live = LiveCore(k);
        var rb = RollbackDir(k);
        if (Directory.Exists(rb)) Directory.Delete(rb, true);
        Directory.CreateDirectory(rb);
        // The backup is named after the live file, which RollbackAsync later recovers from
        // ".target".
        if (File.Exists(live)) File.Copy(live, Path.Combine(rb, Path.GetFileName(live)), true);
        File.WriteAllText(Path.Combine(rb, ".target"), live);
        // Read before PauseCore, while the old core is still in place.
        File.WriteAllText(Path.Combine(rb, ".version"), await CoreVersionAsync(k));
        // On Windows a running executable cannot be replaced, so the connection is stopped first.
        await PauseCore();
        if (NeedsRoot(live))
            return await RootCopyAsync(exe, live);
        // The new file must be complete before it appears under the live name.
        File.Copy(exe, live + ".new", true);
        File.Move(live + ".new", live, true);
        return null;
    }

    static async Task<string?> RootCopyAsync(string src, string dst)
    {
        var stage = Path.Combine(Path.GetTempPath(), "satran-core-" + Guid.NewGuid().ToString("N")[..6]);
        // The staged copy lives outside the update's temporary folder, so the privileged shell
        // reads its own file.
        File.Copy(src, stage, true);
        // `$2.new`, then mv: a plain `install` writes `$2` in place, and a running core's file
        // then fails with ETXTBSY.
        const string sh = "set -e; install -m 0755 \"$1\" \"$2.new\"; mv -f \"$2.new\" \"$2\"; S=$(command -v setcap || echo /usr/sbin/setcap); $S cap_net_admin,cap_net_bind_service,cap_net_raw+ep \"$2\" && touch \"$2.caps\"";
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("pkexec", ["/bin/sh", "-c", sh, "sh", stage, dst])
                { UseShellExecute = false, RedirectStandardError = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var e = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            // Exit codes 126 and 127 are shown as a cancelled request; other failures return the
            // shell's error text.
            return p.ExitCode == 0 ? null : p.ExitCode is 126 or 127 ? L.S("asset_err_cancelled") : e.Trim();
        }
        finally { try { File.Delete(stage); } catch { } }
    }

    public static async Task<string?> RollbackAsync(Kind k)
    {
        var rb = RollbackDir(k);
        // Without ".target" the folder's origin is unknown, so no rollback is attempted.
        if (!Directory.Exists(rb) || !File.Exists(Path.Combine(rb, ".target"))) return L.S("asset_no_rollback");
        try
        {
            var target = File.ReadAllText(Path.Combine(rb, ".target"));
            var prevVer = File.Exists(Path.Combine(rb, ".version")) ? File.ReadAllText(Path.Combine(rb, ".version")) : "";
            if (k is Kind.Xray or Kind.SingBox)
            {
                // The backup is found by the target's file name, matching how InstallCoreAsync
                // saved it.
                var src = Path.Combine(rb, Path.GetFileName(target));
                await PauseCore();
                if (NeedsRoot(target))
                {
                    if (await RootCopyAsync(src, target) is { } e) return e;
                }
                else
                {
                    // Through a .new file, as install does: a running core's file can't be written in place.
                    File.Copy(src, target + ".new", true);
                    File.Move(target + ".new", target, true);
                }
            }
            else
                foreach (var f in Directory.GetFiles(rb))
                {
                    var n = Path.GetFileName(f);
                    if (n.StartsWith('.')) continue;      // .target/.version are metadata, not files
                    // A marker name minus ".absent" is the file that the update added and rollback
                    // removes.
                    if (n.EndsWith(".absent")) File.Delete(Path.Combine(target, n[..^".absent".Length]));
                    else File.Copy(f, Path.Combine(target, n), true);
                }
            // The folder is deleted after restoring, so CanRollback turns false and a second
            // rollback is refused.
            Directory.Delete(rb, true);
            // Data kinds get their previous version back; cores lose the entry, since their
            // version is read from the binary, and an empty previous version also removes it so
            // the bundled label shows.
            if (prevVer.Length > 0 && k is not Kind.Xray and not Kind.SingBox) VelrelorState.I.Assets[k.ToString()] = prevVer;
            else VelrelorState.I.Assets.Remove(k.ToString());
            VelrelorState.I.Assets.Remove(k + ".at");
            VelrelorState.Save();
            await ReconnectIfOn();
            return null;
        }
        catch (Exception e)
        {
            Logging.SaveLog("asset rollback " + k, e);
            // A core paused for the copy is started again, even though the copy failed.
            if (_paused) await ReconnectIfOn();
            return e.Message;
        }
    }

    static async Task PauseCore()
    {
        // Only Windows with an active connection needs pausing; elsewhere the file is replaced
        // through a ".new" copy while the core runs.
        if (!Win || SatraCore.I.Phase != ConnPhase.On) return;
        _paused = true;
        await SatraCore.I.DisconnectAsync();
    }

    static async Task ReconnectIfOn()
    {
        // A paused core is connected once and the flag cleared; otherwise an active connection is
        // reconnected and an idle one left alone.
        if (_paused) { _paused = false; await SatraCore.I.ConnectAsync(); }
        else if (SatraCore.I.Phase == ConnPhase.On) await SatraCore.I.ReconnectAsync();
    }
}
