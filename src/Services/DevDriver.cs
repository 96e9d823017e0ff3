/*
 * Lets an outside process drive the running app through files in the directory named by the
 * SATRA_DRIVER environment variable. Start arms a timer that every 400 ms reads a file called cmd,
 * deletes it, and passes each line to Run as a verb plus an optional argument. Run maps each verb
 * onto an app action such as navigation, pings, speed tests, connecting, editing servers, usage
 * data, language or updates. Query verbs write their results as text, JSON or PNG files into the
 * same directory. Each line's outcome is appended to a log file as ok or ERR with a millisecond
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor.Pages;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// QA control channel. No-op unless SATRA_DRIVER is set. Polls a command file and lets an
/// external operator DO what a person would do — click, use, ping.
/// </summary>
public static class DevDriver
{
    /// <summary>
    /// When the variable is unset or empty, Start returns before creating the directory or the
    /// timer, so the rest of the class never runs. Avalonia's DispatcherTimer raises Tick on the UI
    /// dispatcher, so Run and its UI calls execute on the UI thread.
    /// </summary>
    public static void Start()
    {
        var dir = Environment.GetEnvironmentVariable("SATRA_DRIVER");
        if (string.IsNullOrEmpty(dir)) return;
        // CreateDirectory does nothing if the directory exists; it makes sure the log and result
        // writes below have a place to go.
        Directory.CreateDirectory(dir);
        var cmd = Path.Combine(dir, "cmd");
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400), };
        // The handler is async and the timer does not wait for it, so a new cmd file can be picked
        // up on a later tick while an earlier batch is still awaiting.
        t.Tick += async (_, _) =>
        {
            if (!File.Exists(cmd)) return;
            string[] lines;
            // A file the writer still holds is read on a later tick.
            try { lines = File.ReadAllLines(cmd); File.Delete(cmd); }
            catch (IOException) { return; }
            // Deleting right after reading means each file's commands run once; if Delete throws,
            // the lines are dropped and the same file is read again on a later tick.
            foreach (var l in lines)
            {
                // Splits only at the first space, so "edset port 443" gives verb "edset" and
                // argument "port 443". An empty line gives an empty verb, which Run ignores, and
                // it is still logged as ok.
                var p = l.Trim().Split(' ', 2);
                // Each line has its own try, so a failing command is logged as ERR and the
                // following lines still run.
                try
                {
                    await Run(dir, p[0], p.Length > 1 ? p[1] : "");
                    File.AppendAllText(Path.Combine(dir, "log"),
                        $"{DateTime.Now:HH:mm:ss.fff} ok {l}\n");
                }
                catch (Exception e)
                {
                    File.AppendAllText(Path.Combine(dir, "log"),
                        $"{DateTime.Now:HH:mm:ss.fff} ERR {l}: {e.Message}\n");
                }
            }
        };
        t.Start();
    }

    /// <summary>
    /// The argument is parsed as a zero-based index into the current profile list; a non-numeric or
    /// out-of-range value throws, which Start records as ERR.
    /// </summary>
    private static ServiceLib.Models.Dto.ProfileItemModel Nth(string n)
        => SatraCore.I.Profiles.ProfileItems[int.Parse(n)];

    /// <summary>
    /// Unknown verbs fall through to default and do nothing, so Start logs them as ok. Result files
    /// either overwrite or append, depending on the verb.
    /// </summary>
    private static async Task Run(string dir, string cmd, string arg)
    {
        switch (cmd)
        {
            case "shot":
            {
                // The 300 ms pause gives pending layout and rendering time to finish before the
                // window is captured.
                await Task.Delay(300);
                var w = SatraShell.I.Window;
                // The bitmap size comes from the window bounds truncated to whole numbers, e.g.
                // 1024.6 by 700.2 becomes 1024 by 700 pixels.
                var rtb = new RenderTargetBitmap(new PixelSize((int)w.Bounds.Width, (int)w.Bounds.Height));
                try
                {
                    rtb.Render(w);
                    // The argument names the image, so "shot home" writes home.png.
                    rtb.Save(Path.Combine(dir, arg + ".png"));
                }
                finally { rtb.Dispose(); }
                break;
            }
            case "pingall":
            {
                // The returned task is not awaited, so the command is logged as ok before the
                // pings finish; "pings" reads the results afterwards.
                PingEngine.I.PingAllAsync(SatraCore.I.Profiles.ProfileItems.ToList());
                break;
            }
            case "pingone":
            {
                PingEngine.I.PingOneAsync(Nth(arg));
                break;
            }
            case "pings":
            {
                // Each row takes the ping engine's current status and latency for that profile at
                // the moment of the call.
                var rows = SatraCore.I.Profiles.ProfileItems
                    .Select(p => new
                    {
                        name = p.Remarks,
                        addr = p.Address,
                        port = p.Port,
                        st = PingEngine.I.Get(p.IndexId).Status.ToString(),
                        ms = PingEngine.I.Get(p.IndexId).Ms,
                    }).ToList();
                // The argument tags the file, so "pings after" writes pings-after.json, replacing
                // any earlier file with that name.
                File.WriteAllText(Path.Combine(dir, "pings-" + arg + ".json"),
                    JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }));
                break;
            }
            case "speed":
            {
                // A no-op progress callback and no cancellation token, so the command waits until
                // the speed test returns on its own.
                var r = await SpeedEngine.RunAsync(null, (_, _) => { }, CancellationToken.None);
                File.AppendAllText(Path.Combine(dir, "speed.txt"),
                    $"{DateTime.Now:HH:mm:ss} via={r.Via} mbps={r.Mbps:0.0} bytes={r.Bytes} err={r.Error}\n");
                break;
            }
            case "speedsrv":
            {
                var pick = Nth(arg);
                var r = await SpeedEngine.RunAsync(pick, (_, _) => { }, CancellationToken.None);
                File.AppendAllText(Path.Combine(dir, "speed.txt"),
                    $"{DateTime.Now:HH:mm:ss} srv={Nth(arg).Remarks} via={r.Via} mbps={r.Mbps:0.0} bytes={r.Bytes} err={r.Error}\n");
                break;
            }
            case "connect":
            {
                await SatraCore.I.ConnectAsync();
                break;
            }
            case "disconnect":
            {
                await SatraCore.I.DisconnectAsync();
                break;
            }
            case "homeqa":
            {
                // When no home page exists yet, the facts part of the line is empty.
                File.AppendAllText(Path.Combine(dir, "homeqa.txt"),
                    $"{DateTime.Now:HH:mm:ss.f} {arg} {HomePage.Last?.DevFacts()}\n");
                break;
            }
            case "setmode":
            {
                await SatraCore.I.SetModeAsync(arg);
                break;
            }
            case "profile":
            {
                // Navigates first and waits 200 ms so HomePage.Last can refer to the page now
                // shown before the mode is activated.
                SatraShell.I.Go("home");
                await Task.Delay(200);
                HomePage.Last?.ActivateMode(arg);
                break;
            }
            case "modeinfo":
            {
                SatraShell.I.Go("home");
                await Task.Delay(200);
                HomePage.ModeInfo(arg);
                break;
            }
            case "secopen":
            {
                SecurityPage.Last?.DevOpen(arg);
                break;
            }
            case "sectop":
            {
                SecurityPage.Last?.DevTop();
                break;
            }
            case "secdump":
            {
                var p = SecurityPage.Last;
                if (p == null) break;
                // The header line with time and score is placed before one line per check result;
                // the file is overwritten each time.
                File.WriteAllLines(Path.Combine(dir, "sec.txt"),
                    p.Results.Select(r => $"{r.Cat} {r.Key} {r.State} {r.Points}/{r.Max} {r.Detail}")
                        .Prepend($"{DateTime.Now:HH:mm:ss} score={p.LastScore}"));
                break;
            }
            case "torbadge":
            {
                // The flag is set before navigation so it is already in place when the security
                // page is shown.
                SecurityPage.FocusTor = true;
                SatraShell.I.Go("security");
                break;
            }
            case "profileset":
            {
                await SatraCore.I.SetProfileAsync(arg);
                break;
            }
            case "toggle":
            {
                await SatraCore.I.ToggleAsync();
                break;
            }
            case "secrun":
            {
                SatraShell.I.Go("security");
                await Task.Delay(400);
                // The check is awaited, so the log entry is written only after it completes; with
                // no security page nothing runs.
                if (SecurityPage.Last != null) await SecurityPage.Last.DevRun();
                break;
            }
            case "state":
            {
                // Writes the phase, the mode, and the remarks of the profile whose IndexId matches
                // the config's selected one, left blank if none matches.
                File.AppendAllText(Path.Combine(dir, "state.txt"),
                    $"{DateTime.Now:HH:mm:ss} {SatraCore.I.Phase} {VelrelorState.I.Mode} " +
                    $"{SatraCore.I.Profiles.ProfileItems.FirstOrDefault(p => p.IndexId == ServiceLib.Manager.AppManager.Instance.Config.IndexId)?.Remarks}\n");
                break;
            }
            case "mode":
            {
                // The mode is saved to disk before the home page is shown.
                VelrelorState.I.Mode = arg;
                VelrelorState.Save();
                SatraShell.I.Go("home");
                break;
            }
            case "speedui":
            {
                SatraShell.I.Go("servers");
                await Task.Delay(300);
                ServersPage.Last?.DevSpeed(int.Parse(arg));
                break;
            }
            case "size":
            {
                // "size 1280x800" splits on 'x' into width 1280 and height 800; the window is set
                // to Normal state first so the new size applies to a restored window.
                var p = arg.Split('x');
                var w = SatraShell.I.Window;
                w.WindowState = WindowState.Normal;
                w.Width = double.Parse(p[0]);
                w.Height = double.Parse(p[1]);
                // The 500 ms pause lets the resize and layout settle before the next command, such
                // as a screenshot.
                await Task.Delay(500);
                break;
            }
            case "editor":
            {
                SatraShell.I.Go("servers");
                await Task.Delay(300);
                // An empty argument opens the editor with no profile; otherwise it opens the
                // profile at that index.
                ServerEditor.Open(arg.Length > 0 ? Nth(arg) : null);
                break;
            }
            case "edset":
            {
                // "edset port 443" sets field "port" to "443"; with no editor hook registered,
                // nothing happens.
                var p = arg.Split(' ', 2);
                ServerEditor.DevSet?.Invoke(p[0], p.Length > 1 ? p[1] : "");
                break;
            }
            case "edsave":
            {
                ServerEditor.DevSave?.Invoke();
                await Task.Delay(800);
                break;
            }
            case "ctx":
            {
                // Open the context MENU the user right-clicks.
                SatraShell.I.Go("servers");
                await Task.Delay(300);
                ServersPage.Last?.DevCtx(int.Parse(arg));
                break;
            }
            case "tray":
            {
                File.WriteAllLines(Path.Combine(dir, "tray.txt"), SatraTray.Dump());
                break;
            }
            case "win":
            {
                var w = SatraShell.I.Window;
                // "min" minimises, "hide" hides, and any other argument shows, restores and
                // activates the window.
                if (arg == "min") w.WindowState = WindowState.Minimized;
                else if (arg == "hide") w.Hide();
                else
                {
                    w.Show();
                    w.WindowState = WindowState.Normal;
                    w.Activate();
                }
                break;
            }
            case "scat":
            {
                // The category is stored before navigating so the settings page can pick it up
                // when shown.
                SettingsPage.DevCat = arg;
                SatraShell.I.Go("settings");
                break;
            }
            case "fetch":
            {
                // The stopwatch covers both success and failure, so the elapsed time is written in
                // either case.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                string msg;
                try
                {
                    var s = await UpdNet.GetStringAsync(arg);
                    // LastRoute is read right after the awaited fetch so it refers to this
                    // request.
                    msg = $"ok route={UpdNet.LastRoute} bytes={s.Length}";
                }
                catch (Exception e) { msg = "fail " + e.Message; }
                File.AppendAllText(Path.Combine(dir, "fetch.txt"),
                    $"{DateTime.Now:HH:mm:ss} {arg} {msg} {sw.ElapsedMilliseconds}ms\n");
                break;
            }
            case "click":
            {
                // Finds the first visible button in the shell's visual tree whose first non-empty
                // text contains the argument; Contains is case-sensitive.
                var b = SatraShell.I.GetVisualDescendants().OfType<Button>()
                    .FirstOrDefault(x => x.IsEffectivelyVisible && (FindText(x)?.Contains(arg) ?? false));
                // The click is raised as a routed event on the button, without any pointer input;
                // a missing button throws so the line is logged as ERR.
                b?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (b == null) throw new Exception("button not found");
                break;
            }
            case "go":
            {
                SatraShell.I.Go(arg);
                break;
            }
            case "backup":
            {
                await SettingsPage.BackupAsync(arg);
                break;
            }
            case "restore":
            {
                await SettingsPage.RestoreAsync(arg);
                break;
            }
            case "scanscreen":
            {
                // A null scan result is written as "(none)".
                File.WriteAllText(Path.Combine(dir, "scan.txt"), await Parity.ScanScreenAsync() ?? "(none)");
                break;
            }
            case "mux":
            {
                await ServersPage.ToggleMux(Nth(arg));
                break;
            }
            case "qrfile":
            {
                await ServersPage.ImportQrFile(arg);
                break;
            }
            case "exportall":
            {
                await ServersPage.ExportAll();
                // The export goes to the clipboard, so its text is read back from there into
                // export.txt.
                File.WriteAllText(Path.Combine(dir, "export.txt"), await SatraShell.I.ClipboardText() ?? "");
                break;
            }
            case "dedup":
            {
                await ServersPage.Dedup();
                break;
            }
            case "dumpall":
            {
                // Writes the same file as "dump", but without the network and security columns.
                File.WriteAllLines(Path.Combine(dir, "servers.txt"),
                    SatraCore.I.Profiles.ProfileItems.Select(p =>
                        $"{p.ConfigType} {p.Remarks} {p.Address}:{p.Port}"));
                break;
            }
            case "dump":
            {
                File.WriteAllLines(Path.Combine(dir, "servers.txt"),
                    SatraCore.I.Profiles.ProfileItems.Select(p =>
                        $"{p.ConfigType} {p.Remarks} {p.Address}:{p.Port} {p.Network} {p.StreamSecurity}"));
                break;
            }
            case "delpre":
            {
                // Removes every profile whose remarks start with the argument; an empty argument
                // matches all profiles.
                var cfg = AppManager.Instance.Config;
                var rm = SatraCore.I.Profiles.ProfileItems
                    .Where(p => p.Remarks.StartsWith(arg)).ToList();
                var multi = new List<ProfileItem>();
                foreach (var x in rm)
                {
                    // Each profile is reloaded by IndexId on a worker thread, and ids that return
                    // null are skipped.
                    var it = await Task.Run(() => AppManager.Instance.GetProfileItem(x.IndexId));
                    if (it != null) multi.Add(it);
                }
                await ConfigHandler.RemoveServers(cfg, multi);
                // The list is refreshed after removal so later commands index the shortened list.
                SatraCore.I.Profiles.RefreshServers();
                break;
            }
            case "adv":
            {
                // Flip Advanced mode — the QA hook for the gear switch.
                VelrelorState.I.Advanced = arg == "1";
                VelrelorState.Save();
                break;
            }
            case "advgrp":
            {
                AdvancedSettings.DevOpen(arg);
                break;
            }
            case "useed":
            {
                // Seeds today's per-app usage counters so the usage pages have data to show.
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                // Locking the Usage dictionary makes the bucket lookup, creation and additions one
                // step for any other code locking the same object.
                lock (VelrelorState.I.Usage)
                {
                    if (!VelrelorState.I.Usage.TryGetValue(today, out var d))
                        VelrelorState.I.Usage[today] = d = new Dictionary<string, long>();
                    // Each shift by 20 multiplies by 1,048,576, so 12 << 20 is 12,582,912 bytes
                    // and 840 << 20 is 880,803,840 bytes.
                    ServiceLib.Satra.UsageModel.AddApp(d, "chrome", "youtube.com",
                        12 << 20, 840 << 20);
                    ServiceLib.Satra.UsageModel.AddApp(d, "chrome", "google.com",
                        3 << 20, 41 << 20);
                    ServiceLib.Satra.UsageModel.AddApp(d, "chrome", "github.com",
                        1 << 20, 22 << 20);
                    ServiceLib.Satra.UsageModel.AddApp(d, "Telegram", "telegram.org",
                        18 << 20, 230 << 20);
                    ServiceLib.Satra.UsageModel.AddApp(d, "Telegram", "t.me",
                        1 << 20, 9 << 20);
                    ServiceLib.Satra.UsageModel.AddApp(d, "thunar", "gnome.org",
                        0, 2 << 20);
                }
                // Registers executable paths for two of the seeded app names.
                AppIdentity.Remember("chrome", "/opt/google/chrome/chrome");
                AppIdentity.Remember("thunar", "/usr/bin/thunar");
                break;
            }
            case "uapp":
            {
                // The app detail page, without needing the pointer to land on one row.
                SatraShell.I.Go("usage");
                // Navigation happens first; the app is opened only when the registered usage page
                // is a UsagePage.
                if (SatraShell.I.Page("usage") is UsagePage up) up.DevOpenApp(arg);
                break;
            }
            case "ukind":
            {
                if (SatraShell.I.Page("usage") is UsagePage up) up.DevKind(int.Parse(arg));
                break;
            }
            case "lang":
            {
                // Switch the language through the app's own config and let the shell
                // rebuild itself so every page is retranslated.
                AppManager.Instance.Config.UiItem.CurrentLanguage = arg;
                // The config is saved before the shell is rebuilt, so the new language is in place
                // when the new shell is built.
                await ConfigHandler.SaveConfig(AppManager.Instance.Config);
                SatraTray.Relocalize();
                if (SatraShell.I.Parent is ContentControl host)
                {
                    var win = SatraShell.I.Window;   // the window does not change; the page does
                    // Clearing Content first detaches the old shell before the new one, built on
                    // the same window, is placed. If the shell is not hosted in a ContentControl,
                    // only the config and tray change.
                    host.Content = null;
                    host.Content = new SatraShell(win);
                }
                break;
            }
            case "upcheck":
            {
                await AutoUpdater.RunAsync(true);
                break;
            }
            case "upstate":
            {
                File.AppendAllText(Path.Combine(dir, "up.txt"), $"{DateTime.Now:HH:mm:ss} {AutoUpdater.State} " +
                    $"{AutoUpdater.Found?.Version} {AutoUpdater.Progress:0.00} {AutoUpdater.Error}\n");
                break;
            }
            case "subadd":
            {
                await SatraCore.I.AddFromClipboardAsync(arg);
                break;
            }
            case "subup":
            {
                await SatraCore.I.UpdateSubsAsync();
                // LastVia is read right after the awaited update so it reflects this run.
                File.AppendAllText(Path.Combine(dir, "subs.txt"),
                    $"{DateTime.Now:HH:mm:ss} via={SubFallback.LastVia}\n");
                break;
            }
            case "subs":
            {
                // A null subscription list is treated as empty, so nothing is written.
                var subs = await AppManager.Instance.SubItems() ?? new();
                foreach (var sb in subs)
                {
                    // A subscription with no saved record leaves it null, so err and fetched are
                    // written blank.
                    VelrelorState.I.Subs.TryGetValue(sb.Id, out var it);
                    // n counts the profiles whose Subid matches this subscription.
                    var n = SatraCore.I.Profiles.ProfileItems.Count(p => p.Subid == sb.Id);
                    File.AppendAllText(Path.Combine(dir, "subs.txt"),
                        $"{DateTime.Now:HH:mm:ss} {sb.Remarks} {sb.Url} n={n} err={it?.Error} fetched={it?.Fetched}\n");
                }
                break;
            }
            case "qrgen":
            {
                // The profile at the index is reloaded by IndexId on a worker thread before its
                // share link is built.
                var it = await Task.Run(() => AppManager.Instance.GetProfileItem(Nth(arg).IndexId));
                // Every "#" becomes "#QR-", so a link ending in "#Name" ends in "#QR-Name" inside
                // the image.
                var uri = ServiceLib.Handler.Fmt.FmtHandler.GetShareUri(it!).Replace("#", "#QR-");
                File.WriteAllBytes(Path.Combine(dir, "qr.png"),
                    ServiceLib.Common.QRCodeUtils.GenQRCode(uri));
                break;
            }
            case "use":
            {
                // Uses the first profile whose remarks contain the argument; if none does, First
                // throws and the line is logged as ERR.
                await SatraCore.I.UseAsync(SatraCore.I.Profiles.ProfileItems.First(p => p.Remarks.Contains(arg)));
                break;
            }
            case "pingname":
            {
                // Same selection as "use"; the ping task is not awaited, so the line is logged
                // before it finishes.
                PingEngine.I.PingOneAsync(SatraCore.I.Profiles.ProfileItems.First(p => p.Remarks.Contains(arg)));
                break;
            }
            default: break;
        }
    }

    /// <summary>
    /// The first non-empty text shown inside a control.
    /// </summary>
    private static string FindText(Control c)
        => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)
            .FirstOrDefault(t => !string.IsNullOrEmpty(t));
}
