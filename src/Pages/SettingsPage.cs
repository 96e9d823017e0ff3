/*
 * Builds the settings screen: a category list on the left and, on the right, the body for the
 * chosen category, rebuilt in code on each change. Build compares a signature string of the state
 * it displays, so Refresh does nothing when nothing shown has changed, while Build(true) always
 * redraws. Controls write straight into VelrelorState or the shared Config, save them, and then
 * ask SatraCore to reapply routing or limits. The updates view, backup and restore, and the LAN
 * sharing sheet each run async work and report results through notifications, toasts or a rebuilt
 * list. AutoUpdater events reach the page only while the updates category is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ReactiveUI.Primitives;
using v2rayN.Desktop.Velrelor.Services;
using v2rayN.Desktop.Velrelor.Themes;

namespace v2rayN.Desktop.Velrelor.Pages;

public class SettingsPage : IPage
{
    public Control View => _root;
    /// <summary>
    /// Shared application config, read fresh on each access; the inbound list, UI language and
    /// autorun flag below are all read and written through it.
    /// </summary>
    static ServiceLib.Models.Configs.Config Cfg => ServiceLib.Manager.AppManager.Instance.Config;
    readonly Grid _root;
    readonly StackPanel _body, _nav;
    /// <summary>
    /// Each entry is a category id, its nav glyph and its localization key. Array order is the nav
    /// order, and the ids match the cases in Build's switch.
    /// </summary>
    static readonly (string id, string glyph, string key)[] Cats =
    {
        ("general", "⚙", "cat_general"), ("connection", "⇄", "cat_connection"), ("sharing", "⇆", "cat_sharing"),
        ("updates", "↓", "updates"), ("advanced", "⌘", "advanced"), ("about", "ⓘ", "about"),
    };
    /// <summary>
    /// Currently shown category. Any id without a case in Build falls to BuildGeneral.
    /// </summary>
    string _cat = "general";
    /// <summary>
    /// One-shot override: the next Build copies it into _cat and clears it, so it selects a
    /// category only once.
    /// </summary>
    public static string? DevCat;
    bool _modeChanged = false;
    /// <summary>
    /// Last signature drawn by Build; starts empty so the first Refresh always builds.
    /// </summary>
    string _sig = "";

    public SettingsPage()
    {
        _root = new Grid { Margin = new Thickness(36, 28, 36, 0), RowDefinitions = new RowDefinitions("Auto,*") };
        _body = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 28), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        _nav = new StackPanel { Spacing = 2, Width = 240, Margin = new Thickness(0, 0, 24, 0) };
        _root.Children.Add(Ui.Title(L.S("settings")));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(_nav);
        // Below 820 px of row width the nav shrinks from 240 to 180 and its gap from 24 to 14,
        // leaving more room for the body.
        row.SizeChanged += (_, e) =>
        {
            bool narrow = e.NewSize.Width < 820;
            _nav.Width = narrow ? 180 : 240;
            _nav.Margin = new Thickness(0, 0, narrow ? 14 : 24, 0);
            return;
        };
        var scroll = new ScrollViewer { Content = _body };
        Grid.SetColumn(scroll, 1);
        row.Children.Add(scroll);
        Grid.SetRow(row, 1);
        _root.Children.Add(row);
        // Updater events arrive here for the life of the page; the handler filters by category.
        AutoUpdater.Changed += OnUpdaterChanged;
    }
    void OnUpdaterChanged()
    {
        // Updater state is not part of Build's signature, so the rebuild is forced, and only when
        // the updates view is the one on screen.
        if (_cat == "updates")
        {
            Build(true);
        }
        return;
    }

    /// <summary>
    /// Draws a row of equal-width choices with one highlighted. A click restyles the existing cells
    /// in place rather than rebuilding, then reports the clicked index to pick.
    /// </summary>
    public static Control Segmented(string[] labels, int selected, System.Action<int> pick)
    {
        var seg = new Border { Background = P.B(P.Fill), CornerRadius = Ui.RCtl, Padding = new Thickness(3) };
        var row = new UniformGrid { Rows = 1 };
        seg.Child = row;
        for (int i = 0; i < labels.Length; i++)
        {
            // Copies the loop variable so each click handler keeps its own index instead of the
            // final value of i.
            int idx = i;
            bool sel = i == selected;
            var cell = new Border { Padding = new Thickness(10, 8), Background = sel ? P.B(P.Raised) : Brushes.Transparent, CornerRadius = new CornerRadius(9), Cursor = new Cursor(StandardCursorType.Hand) };
            var lbl = new TextBlock { Text = labels[i], FontSize = 13, FontWeight = sel ? FontWeight.SemiBold : FontWeight.Medium, Foreground = P.B(sel ? P.Text : P.Text2), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            cell.Child = lbl;
            var pressed = Ui.Pressable(cell);
            pressed.PointerReleased += (_, _) =>
            {
                // Walks the row's Border children by position so only the clicked index keeps the
                // raised background and bold text.
                foreach (var (c, j) in row.Children.OfType<Border>().Select((c, j) => (c, j)))
                {
                    c.Background = j == idx ? P.B(P.Raised) : Brushes.Transparent;
                    if (c.Child is TextBlock t)
                    {
                        t.FontWeight = j == idx ? FontWeight.SemiBold : FontWeight.Medium;
                        t.Foreground = P.B(j == idx ? P.Text : P.Text2);
                    }
                }
                pick(idx);
                return;
            };
            row.Children.Add(pressed);
        }
        return seg;
    }
    public void Refresh() => Build(false);

    /// <summary>
    /// Rebuilds the nav and the body for _cat. Without force, it returns early when the signature
    /// matches the last one drawn.
    /// </summary>
    void Build(bool force)
    {
        if (DevCat != null) { _cat = DevCat; DevCat = null; }
        var st = VelrelorState.I;
        var ib = Cfg.Inbound.First();
        bool lan = ib.AllowLANConn && ib.NewPort4LAN;
        // The signature joins everything the pages display into one string. A change to anything
        // left out of it, such as the kill switch, does not redraw on Refresh.
        var sig = _cat + VelrelorState.I.AppUpdateMode + VelrelorState.I.AutoAssets +
            (SatraCore.I.Phase == ConnPhase.On) + st.Mode + st.Routing + st.SmartRouting +
            st.Advanced + L.Lang + _modeChanged + st.SmartConnect + st.AutoUpdate + lan +
            st.ViaVpn.Count + st.Direct.Count;
        if (!force && sig == _sig)
        {
            return;
        }
        _sig = sig;
        // Clears the body before the category builders add to it, since they only append.
        _body.Children.Clear();
        BuildNav();
        switch (_cat)
        {
            case "connection": BuildConnection(); break;
            case "sharing": BuildSharing(); break;
            case "updates": _body.Children.Add(UpdatesView()); break;
            case "advanced": BuildAdvanced(); break;
            case "about": BuildAbout(); break;
            default: BuildGeneral(); break;
        }
    }

    void BuildNav()
    {
        _nav.Children.Clear();
        foreach (var (id, glyph, key) in Cats)
        {
            bool sel = id == _cat;
            // The updates entry shows a "1" pill whenever the updater has found a release; the
            // other entries get an empty control so the rows line up.
            var dot = id == "updates" && AutoUpdater.Found != null ? Ui.Pill("1", P.Accent, P.AccentSoft, 10) : new Control();
            var b = new Border { CornerRadius = Ui.RCtl, Padding = new Thickness(12, 9), Background = sel ? P.B(P.Raised) : Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            b.Child = Ui.Row(Ui.H(10,
                Ui.T(glyph, 14, FontWeight.Normal, sel ? P.Accent : P.Text3),
                Ui.T(L.S(key), 13.5, sel ? FontWeight.SemiBold : FontWeight.Medium, sel ? P.Text : P.Text2)), dot);
            // Selecting a category forces a rebuild, because the new _cat alone already changes
            // the signature but the nav highlight must move as well.
            b.PointerReleased += (_, _) => { _cat = id; Build(true); return; };
            _nav.Children.Add(Ui.Pressable(b));
        }
    }

    void BuildConnection()
    {
        var st = VelrelorState.I;
        _body.Children.Add(Ui.Section(L.S("routing")));
        var routes = new[] { "iran", "russia", "china" };
        _body.Children.Add(Ui.Card(Ui.V(10,
            Ui.Caption(L.S("routing_region_d"), P.Text3),
            Segmented(new[] { L.S("routing_iran"), L.S("routing_russia"), L.S("routing_china") },
                System.Math.Max(0, System.Array.IndexOf(routes, st.Routing)), async i =>
                {
                    // The region is stored and saved first, so the preset and the signature read
                    // the new value.
                    st.Routing = routes[i];
                    VelrelorState.Save();
                    LocalRules.ApplyDirectDnsAsync(routes[i]);
                    // The regional preset is reapplied only while smart routing is on, and the local
                    // rules with it, so the old region's direct rules go.
                    if (st.SmartRouting)
                    {
                        await SatraCore.I.Main.ApplyRegionalPreset(LocalRules.Preset(routes[i]));
                        await SatraCore.I.ApplyLocalLimitsAsync();
                    }
                    SatraCore.I.Notify(L.S("routing") + " · OK");
                    Refresh();
                })), new Thickness(14)));
        _body.Children.Add(Ui.Group(
            Ui.ListRow(L.S("smart_routing"), st.SmartRouting ? L.S("smart_routing_d") : L.S("smart_routing_off_d"),
                Ui.Switch(st.SmartRouting, v =>
                {
                    st.SmartRouting = v;
                    VelrelorState.Save();
                    if (v)
                    {
                        // Turning smart routing on loads the preset for the stored region. Local
                        // limits are reapplied in both directions so the rules follow the switch
                        // state.
                        SatraCore.I.Main.ApplyRegionalPreset(LocalRules.Preset(st.Routing));
                    }
                    SatraCore.I.ApplyLocalLimitsAsync();
                    Refresh();
                })),
            Ui.ListRow(L.S("kill_switch"), L.S("kill_switch_d"), Ui.Switch(st.KillSwitch, v => { st.KillSwitch = v; VelrelorState.Save(); })))
        );
        _body.Children.Add(Ui.Group(
            Ui.ListRow(L.S("smart"), L.S("smart_desc"), Ui.Switch(st.SmartConnect, v => { st.SmartConnect = v; VelrelorState.Save(); }), glyph: "⚡", accent: P.Accent)
        ));
    }

    void BuildSharing()
    {
        var ib = Cfg.Inbound.First();
        // LAN sharing counts as on only when both inbound flags are set; SetLanAsync always sets
        // them together.
        bool lan = ib.AllowLANConn && ib.NewPort4LAN;
        _body.Children.Add(Ui.Section(L.S("lan_share")));
        var rows = new System.Collections.Generic.List<Control>
        {
            Ui.ListRow(L.S("lan_share"), L.S("lan_share_d"), Ui.Switch(lan, v => SetLanAsync(v))),
        };
        if (lan)
        {
            // The detail row shows the LAN address and the local socks3 port, the same values
            // LanSheet shows.
            rows.Add(Ui.ListRow(L.S("lan_details"), $"{LanIp()}:{ServiceLib.Manager.AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks3)}",
                onTap: LanSheet, glyph: "⇄"));
        }
        _body.Children.Add(Ui.Group(rows.ToArray()));
    }

    void BuildGeneral()
    {
        var st = VelrelorState.I;
        _body.Children.Add(Ui.Section(L.S("cat_general")));
        var langs = new[] { "en", "fa", "ru" };
        // Languages map by index to the three labels; an unknown current language falls back to
        // index 0.
        var langSeg = Segmented(new[] { "English", "فارسی", "Русский" }, System.Math.Max(0, System.Array.IndexOf(langs, L.Lang)), i =>
        {
            // Choosing the language already in use does nothing, avoiding a needless shell
            // rebuild.
            if (Cfg.UiItem.CurrentLanguage == langs[i]) return;
            Cfg.UiItem.CurrentLanguage = langs[i];
            SatraTray.Relocalize();
            // The UI culture is set before the shell is recreated so the new shell builds its text
            // in the new language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(langs[i]);
            _ = ServiceLib.Handler.ConfigHandler.SaveConfig(Cfg);
            // The whole shell is replaced by a fresh instance on the same window, then navigated
            // back to settings so the user stays on this page.
            if (SatraShell.I.Parent is ContentControl cc)
            {
                var win = SatraShell.I.Window;
                cc.Content = null;
                cc.Content = new SatraShell(win);
                SatraShell.I.Go("settings");
            }
            return;
        });
        langSeg.Width = 270;
        var devName = Ui.Input(L.S("this_device"), st.DeviceName);
        devName.Width = 220;
        // The device name is committed on focus loss, not per keystroke. Blank or whitespace-only
        // input keeps the old name, and the stored value is trimmed.
        devName.LostFocus += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(devName.Text) && devName.Text != st.DeviceName)
            {
                st.DeviceName = devName.Text.Trim();
                VelrelorState.Save();
                Identity.Apply();
            }
        };
        _body.Children.Add(Ui.Group(
            Ui.ListRow(L.S("language"), null, langSeg, glyph: "文"),
            Ui.ListRow(L.S("this_device"), "Satra Hub", devName, glyph: "▢"),
            Ui.ListRow(L.S("auto_update"), L.S("auto_update_subs_d"), Ui.Switch(st.AutoUpdate, v => { st.AutoUpdate = v; VelrelorState.Save(); }), glyph: "⟳"),
            Ui.ListRow(L.S("auto_start"), L.S("auto_start_d"), Ui.Switch(st.AutoStart, v => { st.AutoStart = v; VelrelorState.Save(); }), glyph: "⌁"),
            Ui.ListRow(L.S("autostart"), null, Ui.Switch(Cfg.GuiItem.AutoRun, async v => { Cfg.GuiItem.AutoRun = v; await ServiceLib.Handler.AutoStartupHandler.UpdateTask(Cfg); await ServiceLib.Handler.ConfigHandler.SaveConfig(Cfg); }), glyph: "⏻"),
            Ui.ListRow(L.S("updates"), L.S("updates_d"),
                Ui.T("›", 18, FontWeight.Bold, P.Text3),
                onTap: () => { _cat = "updates"; Build(true); return; }, glyph: "↓")
        ));
    }

    void BuildAdvanced()
    {
        var st = VelrelorState.I;
        _body.Children.Add(Ui.Group(
            Ui.ListRow(L.S("show_advanced"), L.S("simple_mode_hint"), Ui.Switch(st.Advanced, v => { st.Advanced = v; VelrelorState.Save(); Build(true); }), glyph: "⚙")
        ));
        // With advanced off, only the hint is shown and the expert sections are skipped.
        if (!st.Advanced)
        {
            _body.Children.Add(Ui.Caption(L.S("adv_off_d"), P.Text3));
            return;
        }
        _body.Children.Add(Ui.Section(L.S("adv_engine_section")));
        // The engine settings view gets a callback that forces this page to rebuild after its own
        // changes.
        _body.Children.Add(AdvancedSettings.View(() => Build(true)));
        var core = SatraCore.I.Main;
        // Builds a list row that runs a core command. ReactiveCommand.Execute only runs once
        // subscribed, hence the empty Subscribe. The arrow is mirrored for Persian's right-to-left
        // layout.
        Control Open(string title, string glyph, ReactiveUI.ReactiveCommand<RxVoid, RxVoid> cmd) => Ui.ListRow(title, null,
            Ui.T(L.Lang == "fa" ? "‹" : "›", 18, FontWeight.Bold, P.Text3),
            onTap: () => { cmd.Execute().Subscribe(_ => { }); return; }, glyph: glyph);
        _body.Children.Add(Ui.Section(L.S("adv_rules_section")));
        _body.Children.Add(Ui.Enter(Ui.Group(
            Ui.ListRow(L.S("exceptions"), L.F("exceptions_d", st.ViaVpn.Count, st.Direct.Count),
                onTap: ExceptionsSheet, glyph: "⇄"),
            Ui.ListRow(L.S("logs"), L.S("adv_logs_d"), Ui.T(L.Lang == "fa" ? "‹" : "›", 18, FontWeight.Bold, P.Text3),
                onTap: () => { SatraShell.I.Go("logs"); return; }, glyph: "▤")
        ), 0));
        _body.Children.Add(Ui.Section(L.S("adv_expert")));
        _body.Children.Add(Ui.Caption(L.S("adv_expert_d"), P.Text3));
        _body.Children.Add(Ui.Enter(Ui.Group(
            Open(L.S("routing_rules"), "⇄", core.RoutingSettingCmd),
            Open(L.S("dns") + " · JSON", "◎", core.DNSSettingCmd),
            Open(L.S("core_settings"), "⚙", core.OptionSettingCmd),
            Open(L.S("sub_settings"), "▣", core.SubSettingCmd),
            Open(L.S("adv_log_folder"), "▤", core.OpenTheFileLocationCmd)
        ), 0));
    }

    void BuildAbout()
    {
        _body.Children.Add(Ui.Section(L.S("about")));
        _body.Children.Add(Ui.Group(
            Ui.ListRow("SatraN", $"v{SatraUi.Version} · Xray · v2rayN " +
                $"{ServiceLib.Common.Utils.GetVersionInfo()} · {Identity.Os}",
                Ui.Btn("Exit", Ui.Kind.Danger, () =>
            {
                // Requests app exit without awaiting; the click handler returns at once.
                _ = ServiceLib.Manager.AppManager.Instance.AppExitAsync(true);
                return;
            }, size: 13), glyph: "S", accent: P.Accent)
        ));
        _body.Children.Add(Ui.Section(L.S("backup")));
        _body.Children.Add(Ui.Group(
            Ui.ListRow(L.S("backup"), L.S("backup_d"), Ui.Btn(L.S("backup_btn"), Ui.Kind.Tinted, () => { _ = BackupAsync(); }, size: 13), glyph: "⇩", accent: P.Accent),
            Ui.ListRow(L.S("restore"), L.S("restore_d"), Ui.Btn(L.S("restore_btn"), Ui.Kind.Ghost, () => { _ = RestoreAsync(); }, size: 13), glyph: "⇧", accent: P.Text2)
        ));
    }

    /// <summary>
    /// Writes a backup ZIP. With no path it asks via a save picker and stops if the user cancels or
    /// the pick has no local path. Parity.BackupAsync returns null on success or a message, which
    /// is toasted.
    /// </summary>
    public static async Task BackupAsync(string? path = null)
    {
        if (path == null)
        {
            var f = await SatraShell.I.Window.StorageProvider.SaveFilePickerAsync(new()
            {
                SuggestedFileName = $"SatraN-backup-{System.DateTime.Now:yyyy-MM-dd}.zip",
                DefaultExtension = "zip",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } } },
            });
            path = f?.TryGetLocalPath();
            if (path == null)
            {
                return;
            }
        }
        // A null result shows the localized done text; anything else is shown as the message
        // itself.
        var res = await Parity.BackupAsync(path);
        SatraShell.I.Toast(res == null ? L.S("backup_done") : res);
        return;
    }

    /// <summary>
    /// Restores from a ZIP, asking with a single-file picker when no path is given; an empty pick
    /// or a non-local file ends it quietly.
    /// </summary>
    public static async Task RestoreAsync(string? path = null)
    {
        if (path == null)
        {
            var files = await SatraShell.I.Window.StorageProvider.OpenFilePickerAsync(new()
            {
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } } },
            });
            if (files.Count == 0)
            {
                return;
            }
            path = files[0].TryGetLocalPath();
            if (path == null)
            {
                return;
            }
        }
        // The restoring toast appears before the work starts. Afterwards a result of "invalid"
        // becomes a localized message, any other non-null text is shown as is, and null shows
        // nothing more.
        SatraShell.I.Toast(L.S("restoring"));
        var res = await Parity.RestoreAsync(path);
        if (res != null)
        {
            SatraShell.I.Toast(res == "invalid" ? L.S("restore_invalid") : res);
        }
        return;
    }

    void UpdatesSheet() => SatraShell.I.Sheet(L.S("updates"), UpdatesView(), 520);

    /// <summary>
    /// Builds the updates panel: an app card, the update-mode controls and a list of the four asset
    /// kinds. kinds and names are parallel arrays indexed by the same i. Rows are built
    /// asynchronously and replace the "checking" placeholder when ready.
    /// </summary>
    Control UpdatesView()
    {
        var kinds = new[] { AssetUpdates.Kind.Geo, AssetUpdates.Kind.Rules, AssetUpdates.Kind.Xray, AssetUpdates.Kind.SingBox };
        var names = new[] { L.S("asset_geo"), L.S("asset_rules"), "Xray", "sing-box" };
        var list = new StackPanel { Spacing = 0 };
        var appRow = new ContentControl();
        // One flag shared by every row button and by update-all, so only one update or rollback
        // runs at a time; a second click while busy is ignored.
        bool busy = false;
        // Starts as a no-op and is reassigned once refresh exists. The closures capture the
        // variable, so they call the real refresh at click time.
        System.Action refreshAll = () => { };
        System.Action refreshLater = () => { Avalonia.Threading.Dispatcher.UIThread.Post(() => refreshAll()); };

        // Builds one asset row from AssetUpdates.InfoAsync: a status caption, a hidden progress
        // bar and buttons for check, update and rollback as the info allows.
        Func<int, bool, Task<Control>> row = async (int i, bool online) =>
        {
            var info = await AssetUpdates.InfoAsync(kinds[i], online);
            var status = Ui.Caption(AssetStatus(info, online), P.Text3);
            var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, IsVisible = false };
            // Runs one update or rollback: marks the shared busy flag, shows an indeterminate bar
            // and a working status, awaits the action, then notifies a null result as done or the
            // returned text, and rebuilds the whole list.
            async Task go(Func<Task<string?>> act, string doing)
            {
                if (busy)
                {
                    return;
                }
                busy = true;
                status.Text = doing;
                status.Foreground = P.B(P.Accent);
                bar.IsVisible = true;
                bar.IsIndeterminate = true;
                var res = await act();
                busy = false;
                bar.IsVisible = false;
                SatraCore.I.Notify(res == null ? names[i] + " · " + L.S("done") : names[i] + " · " + res);
                refreshAll();
                return;
            }
            // Progress comes from the download as bytes received and an optional total. It is
            // marshalled to the UI thread, and with a known total the bar turns determinate; got 5
            // of total 20 sets it to 25.
            var prog = new System.Progress<(long got, long? total)>(p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (p.total is > 0)
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = 100.0 * p.got / p.total.Value;
                    }
                    return;
                }));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Offline rows always get a check button. Online rows get an update button only when
            // the latest version is newer.
            if (!online || AssetUpdates.IsNewer(info))
            {
                actions.Children.Add(Ui.Btn(online ? L.S("update") : L.S("check"),
                    online ? Ui.Kind.Primary : Ui.Kind.Tinted,
                    () => { if (!online) { _ = Task.Run(refreshLater); return; } _ = go(() => AssetUpdates.UpdateAsync(kinds[i], prog), L.S("updating")); }, size: 12));
            }
            // Rollback appears only when the asset info says a previous version can be restored.
            if (info.CanRollback)
            {
                actions.Children.Add(Ui.Btn(L.S("rollback"), Ui.Kind.Ghost, () => _ = go(() => AssetUpdates.RollbackAsync(kinds[i]), L.S("rolling_back")), "↶", 12));
            }
            return new Border
            {
                Padding = new Thickness(14, 10),
                Child = Ui.V(6,
                    Ui.Row(Ui.V(2, Ui.T(names[i], 14, FontWeight.SemiBold), status), actions, 12),
                    bar),
            };
        };

        // Starts the app-update check at once so it runs while the rows load. Rows are created on
        // the UI thread because they build controls, then all are awaited before the list is
        // replaced in one posted step.
        async Task refresh(bool online)
        {
            var check = VelrelorAppUpdate.CheckAsync();
            var rows = await Task.WhenAll(Enumerable.Range(0, kinds.Length)
                .Select(i => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync<Control>(() => row(i, online))));
            var app = await check;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Group inset + hairline dividers, matching every other settings group.
                list.Children.Clear();
                bool first = true;
                foreach (var r in rows)
                {
                    // A separator goes between rows only, so four rows get three dividers.
                    if (!first)
                    {
                        list.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
                    }
                    first = false;
                    list.Children.Add(r);
                }
                // App line: a newer version shows "→ version"; a known version with no update
                // shows up to date; no version at all shows the check error. Update goes to the
                // home page.
                appRow.Content = Ui.Row(Ui.V(2,
                        Ui.T("SatraN", 14, FontWeight.SemiBold),
                        Ui.Caption($"v{SatraUi.Version} · " +
                            (app.HasUpdate ? "→ " + app.Version : app.Version != null ? L.S("up_to_date") : L.S("asset_err_check")) +
                            (VelrelorAppUpdate.IsDebInstall ? " · apt" : ""), P.Text3)),
                    app.HasUpdate ? Ui.Btn(L.S("update"), Ui.Kind.Primary, () => { SatraShell.I.Go("home"); return; }, size: 12) : new Control(), 12);
            });
        }
        refreshAll = () => { _ = refresh(true); };

        list.Children.Add(new Border { Padding = new Thickness(16, 14), Child = Ui.Caption(L.S("checking"), P.Text3) });
        // The first refresh runs online right away; the placeholder above stays until it posts its
        // rows.
        _ = refresh(true);

        // Update-all works through the kinds one by one, checking each online and skipping those
        // not newer. It collects failures as name: error and reports them joined, or done when
        // none failed. It runs without a progress reporter.
        var update = Ui.Btn(L.S("update_all"), Ui.Kind.Tinted, async () =>
        {
            if (busy)
            {
                return;
            }
            busy = true;
            var errs = new System.Collections.Generic.List<string>();
            for (int i = 0; i < kinds.Length; i++)
            {
                var info = await AssetUpdates.InfoAsync(kinds[i], true);
                if (!AssetUpdates.IsNewer(info))
                {
                    continue;
                }
                SatraCore.I.Notify(L.S("updating") + " " + names[i]);
                var e = await AssetUpdates.UpdateAsync(kinds[i], null);
                if (e != null) errs.Add(names[i] + ": " + e);
            }
            busy = false;
            SatraCore.I.Notify(errs.Count == 0 ? L.S("update_all") + " · " + L.S("done") : string.Join(" · ", errs));
            refreshAll();
            return;
        }, "⟳", 13);

        return Ui.V(12,
            Ui.Section("SatraN"), Ui.Card(AppUpdateCard(), new Thickness(16, 12)),
            Ui.Group(Ui.ListRow(L.S("upd_mode"), null, Segmented(new[] { L.S("upd_mode_notify"), L.S("upd_mode_auto") },
                    VelrelorState.I.AppUpdateMode, i =>
                    {
                        VelrelorState.I.AppUpdateMode = i; VelrelorState.Save();
                        if (i == 1 && AutoUpdater.Found != null)
                        {
                            _ = AutoUpdater.DownloadAsync();
                        }
                        this.Build(true);
                        return;
                    }), glyph: "↓"),
                Ui.ListRow(L.S("upd_assets_auto"), L.S("upd_assets_auto_d"), Ui.Switch(VelrelorState.I.AutoAssets, v => { VelrelorState.I.AutoAssets = v; VelrelorState.Save(); }), glyph: "⟳")),
            Ui.Row(Ui.Section(L.S("asset_section")),
                update, 12),
            new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = list },
            Ui.Caption(L.S("updates_hint"), P.Text3));
    }

    /// <summary>
    /// Summarises the app updater: version, a status line from the updater state, the last check
    /// time and the right action button.
    /// </summary>
    static Control AppUpdateCard()
    {
        var r = AutoUpdater.Found;
        var state = AutoUpdater.State;
        // A last-check time of zero or less shows a dash; otherwise Unix seconds become local
        // time.
        string last = VelrelorState.I.LastAppCheck <= 0 ? "—"
            : System.DateTimeOffset.FromUnixTimeSeconds(VelrelorState.I.LastAppCheck).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        // The download status shows Progress times 100 rounded; a Progress of 0.42 reads 42%.
        string status = state switch
        {
            AutoUpdater.St.Checking => L.S("checking"),
            AutoUpdater.St.Downloading => L.S("app_update_downloading") + $" {AutoUpdater.Progress * 100:0}%",
            AutoUpdater.St.Ready => L.F("upd_ready", r?.Version ?? ""),
            AutoUpdater.St.Available => L.F("app_update_available", r?.Version ?? ""),
            AutoUpdater.St.Error => AutoUpdater.Error ?? L.S("asset_err_check"),
            AutoUpdater.St.UpToDate => L.S("up_to_date"),
            _ => "",
        };
        // With no release found the button checks now; with one found it installs, and is labelled
        // restart once the download is ready.
        var act = r == null
            ? Ui.Btn(L.S("check"), Ui.Kind.Tinted, () => { _ = AutoUpdater.RunAsync(true); }, "⟳", 13)
            : Ui.Btn(state == AutoUpdater.St.Ready ? L.S("upd_restart") : L.S("upd_install"),
                Ui.Kind.Primary, () => { _ = AutoUpdater.InstallAsync(); return; }, size: 13);
        var col = new System.Collections.Generic.List<Control>
        {
            Ui.Row(Ui.V(3,
                Ui.T($"v{SatraUi.Version}" + (VelrelorAppUpdate.IsDebInstall ? " · apt" : ""), 15, FontWeight.SemiBold),
                Ui.Caption(status, state == AutoUpdater.St.Error ? P.Danger : P.Text2),
                Ui.Caption(L.F("upd_checked", last), P.Text3)), act, 12),
        };
        if (state == AutoUpdater.St.Downloading)
        {
            col.Add(Ui.Bar(AutoUpdater.Progress, P.Accent));
        }
        // Cores waiting for an update are listed by name as a warning line.
        if (AutoUpdater.PendingCores.Count > 0)
        {
            col.Add(Ui.Caption(L.F("upd_cores_pending", string.Join(", ", AutoUpdater.PendingCores)), P.Warning));
        }
        return Ui.V(8, col.ToArray());
    }

    /// <summary>
    /// Opens a sheet with two multi-line lists, domains always through VPN and always direct, one
    /// per line. Save parses both with SplitList, stores them, reapplies local limits, closes the
    /// sheet and refreshes.
    /// </summary>
    void ExceptionsSheet()
    {
        var st = VelrelorState.I;
        var via = Ui.Input("youtube.com, x.com", ""); via.Text = string.Join("\n", st.ViaVpn);
        var dir = Ui.Input("bank.ir, digikala.com", ""); dir.Text = string.Join("\n", st.Direct);
        via.AcceptsReturn = dir.AcceptsReturn = true; via.Height = dir.Height = 110;
        // Hides the sheet it lives in; forward-declared before Ui.Btn captures it.
        System.Action close = () => { return; };
        // The save handler calls close at click time, after the assignment below has replaced the
        // no-op with the sheet's closer.
        var save = Ui.Btn(L.S("save"), Ui.Kind.Primary, () =>
        {
            st.ViaVpn = SplitList(via.Text);
            st.Direct = SplitList(dir.Text);
            VelrelorState.Save();
            _ = SatraCore.I.ApplyLocalLimitsAsync();
            close();
            Refresh();
            return;
        }, size: 14);
        // Sheet returns the action that hides this sheet; it is kept in close for the save button.
        close = SatraShell.I.Sheet(L.S("exceptions"), Ui.V(10,
            Ui.Section(L.S("always_vpn")), via, Ui.Section(L.S("always_direct")), dir,
            Ui.Caption(L.S("exceptions_hint"), P.Text3), save), 480);
    }

    /// LAN/hotspot address of this machine, for the "share via hotspot" hint.
    /// Skips loopback and tunnel interfaces and returns the first private IPv4 address.
    public static string LanIp()
    {
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down, loopback, or named like tunnels ("tun" in any case, or
                // a "singbox" prefix) are skipped, so the VPN's own addresses are not offered.
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || n.Name.Contains("tun", StringComparison.OrdinalIgnoreCase) || n.Name.StartsWith("singbox"))
                {
                    continue;
                }
                foreach (var u in n.GetIPProperties().UnicastAddresses)
                {
                    var ip = u.Address.ToString();
                    if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && (ip.StartsWith("192.168.") || ip.StartsWith("10.") || u.Address.GetAddressBytes()[..2] is [172, >= 16 and <= 31]))
                    {
                        return ip;
                    }
                }
            }
        }
        catch
        {
            // A host with no usable interface enumeration gets the unspecified
            // placeholder, never an exception out of the settings page.
        }
        // Reached when nothing matched or enumeration failed.
        return "0.0.0.0";
    }

    /// v2rayN's "allow LAN" bundle: a third listener on a fresh port with generated
    /// credentials.
    async Task SetLanAsync(bool on)
    {
        // Both LAN flags follow the switch together. Credentials are made only when user or
        // password is missing, so turning sharing off and on keeps the same login.
        var ib = Cfg.Inbound.First();
        ib.AllowLANConn = on;
        ib.NewPort4LAN = on;
        if (on && (string.IsNullOrEmpty(ib.User) || string.IsNullOrEmpty(ib.Pass)))
        {
            ib.User = "satra";
            // Nine random bytes encode to exactly 12 Base64 characters with no padding; '+' and
            // '/' become 'x' and 'y' so the password can sit in a URL.
            ib.Pass = System.Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(9))
                .Replace('+', 'x').Replace('/', 'y');
        }
        // The config is saved before the core reloads so the reload picks up the new listener,
        // then the page refreshes to show the detail row.
        await ServiceLib.Handler.ConfigHandler.SaveConfig(Cfg);
        await SatraCore.I.Main.Reload();
        Refresh();
        if (on)
        {
            // Enabling sharing opens the details sheet right away so the address and login can be
            // copied.
            LanSheet();
        }
        return;
    }

    void LanSheet()
    {
        var ib = Cfg.Inbound.First();
        var ip = LanIp();
        var port = ServiceLib.Manager.AppManager.Instance.GetLocalPort(ServiceLib.Enums.EInboundProtocol.socks3);
        // The SOCKS5 URL embeds the login and address, and is what the QR code encodes.
        var url = $"socks5://{ib.User}:{ib.Pass}@{ip}:{port}";
        var col = new System.Collections.Generic.List<Control>
        {
            Ui.Caption(L.S("lan_how")),
            Field(L.S("lan_address"), ip),
            Field(L.S("lan_port"), port + "  (SOCKS5 + HTTP)"),
            Field(L.S("lan_user"), ib.User),
            Field(L.S("lan_pass"), ib.Pass),
        };
        // If QR generation fails or returns null, the sheet is shown without a code; on success it
        // goes at index 1, just after the how-to caption.
        try
        {
            var png = ServiceLib.Common.QRCodeUtils.GenQRCode(url);
            if (png != null)
            {
                var qr = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(png)), Width = 180, Height = 180, HorizontalAlignment = HorizontalAlignment.Center };
                col.Insert(1, new Border { Background = Brushes.White, CornerRadius = Ui.RCtl, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = qr });
            }
        }
        catch
        {
        }
        // Only on Windows is there a button to open the system mobile hotspot settings; a launch
        // failure is ignored.
        if (System.OperatingSystem.IsWindows())
        {
            col.Add(Ui.Btn(L.S("lan_hotspot"), Ui.Kind.Tinted, () =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:network-mobilehotspot") { UseShellExecute = true }); } catch { }
                return;
            }, size: 13));
        }
        col.Add(Ui.Caption(L.S("lan_note"), P.Text3));
        SatraShell.I.Sheet(L.S("lan_share"), Ui.V(12, col.ToArray()), 440);
        return;
    }

    /// <summary>
    /// Status text for an asset row: the current version plus update time. Offline stops there;
    /// online adds a check error when no latest is known, up to date when not newer, or "→ latest".
    /// </summary>
    internal static string AssetStatus(AssetUpdates.Info info, bool online)
    {
        var status = info.Current + (info.UpdatedAt is { } u ? " · " + u.ToString("yyyy-MM-dd HH:mm") : "");
        if (!online)
        {
            return status;
        }
        if (info.Latest == null)
        {
            return status + " · " + L.S("asset_err_check");
        }
        return !AssetUpdates.IsNewer(info) ? status + " · " + L.S("up_to_date") : status + " → " + info.Latest;
    }

    // Split on commas, spaces, and newlines; drop empties, lowercase and dedupe.
    internal static List<string> SplitList(string? t) =>
        (t ?? "").Split(new[] { '\n', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant()).Distinct().ToList();

    /// <summary>
    /// A labelled value with a copy button. The value is shown through Ui.Ltr so it keeps
    /// left-to-right order in RTL layouts, while the raw value is what gets copied.
    /// </summary>
    internal static Control Field(string label, string value)
    {
        return Ui.Row(Ui.V(2, Ui.Section(label), Ui.T(Ui.Ltr(value), 14, FontWeight.SemiBold)),
            Ui.IconBtn("⧉", () => SatraShell.I.Copy(value), L.S("copied"), P.Text2, 14));
    }
}
