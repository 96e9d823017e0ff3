/*
 * Adds status, server, profile-mode and route entries to the application's first tray icon menu
 * and keeps them in step with the connection core. Attach takes the first five non-separator items
 * it finds as the show, connect, add, subscriptions and quit entries, inserts the new entries, and
 * subscribes to core and profile-list changes. Each change queues Refresh on the UI thread.
 * Refresh compares a signature of everything displayed against the last one, and rebuilds headers
 * and submenus only when it differs. Click handlers call into the core and log any exception
 * instead of letting it escape the event.
 */
using Avalonia.Controls;
using ServiceLib.Common;
using ServiceLib.Models.Dto;
using ServiceLib.Satra;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// The tray menu structure: status, server selection, profile mode and connection route,
/// added around the default show / connect / add / subscriptions / quit items.
///
/// Nothing connects behind your back: the user always picks the server, either here or
/// anywhere else. Every label goes through L and is rebuilt when the language changes.
/// </summary>
public static class SatraTray
{
    /// <summary>
    /// Menu and icon are captured once by Attach; Refresh and Dump read them later.
    /// </summary>
    private static NativeMenu? _menu;
    private static TrayIcon? _icon;
    /// <summary>
    /// Default items are held by their position in the original menu, so relabeling in Refresh
    /// depends on that order being show, connect, add, subscriptions, quit.
    /// </summary>
    private static NativeMenuItem? _status, _toggle, _servers, _show, _add, _subs, _quit;
    private static NativeMenuItem? _modes, _conn;
    /// <summary>
    /// Empty means "nothing rendered yet", which forces the next Refresh to rebuild.
    /// </summary>
    private static string _sig = ""; // what is on screen, so a refresh only happens when it changes

    public static void Attach()
    {
        var app = Avalonia.Application.Current;
        // With no tray icon, or no menu on it, Attach leaves everything null, and every later
        // Refresh exits at its null guard.
        if (app is null || TrayIcon.GetIcons(app) is not { Count: > 0 } icons)
        {
            return;
        }
        _icon = icons[0];
        _menu = _icon.Menu;
        if (_menu is null)
        {
            return;
        }
        var menu = _menu;

        // The defaults we keep, in order: show, connect, add, subscriptions, quit.
        var originals = menu.Items.Where(i => i is NativeMenuItem && i is not NativeMenuItemSeparator)
                                  .Cast<NativeMenuItem>().ToList();
        // Fewer than five entries means the positional mapping below cannot hold, so the menu is
        // left untouched.
        if (originals.Count < 5)
        {
            return;
        }
        _show = originals[0]; _toggle = originals[1]; _add = originals[2]; _subs = originals[3]; _quit = originals[4];

        _modes = new NativeMenuItem { Menu = new NativeMenu() };
        _conn = new NativeMenuItem { Menu = new NativeMenu() };
        _status = new NativeMenuItem { IsEnabled = false };
        _servers = new NativeMenuItem { Header = L.S("servers"), Menu = new NativeMenu() };

        // Insert indexes count every entry, separators included. After status and a separator go
        // in at 0 and 1, index 4 falls after the first two entries of the original list, and
        // servers, modes and route follow in that order.
        menu.Items.Insert(0, _status);
        menu.Items.Insert(1, new NativeMenuItemSeparator());
        menu.Items.Insert(4, _servers);
        menu.Items.Insert(5, _modes);
        menu.Items.Insert(6, _conn);

        // Both events may fire on threads other than the UI thread; Refresh marshals the work
        // itself. The direct call draws the initial state.
        SatraCore.I.Changed += () => Refresh();
        SatraCore.I.Profiles.ProfileItems.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>Language changed — rebuild every label on what is already on screen.</summary>
    public static void Relocalize()
    {
        _sig = ""; // the cache would otherwise skip it
        Refresh();
    }

    private static void Refresh()
    {
        // Post queues the rebuild on the UI thread and returns at once, so callers on any thread
        // never block on menu work.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Also covers a Refresh that runs before, or without, a successful Attach.
            if (_status is null || _toggle is null || _servers?.Menu is null || _icon is null)
            {
                return;
            }
            var c = SatraCore.I;
            var active = c.Active;
            // Only the first 15 profiles get a submenu entry, and the signature below covers the
            // same 15. A change further down the list alone does not trigger a rebuild.
            var list = c.Profiles.ProfileItems.Take(15).ToList();

            // Everything this menu shows, joined. Language has to be in here: without it the
            // menu is only rebuilt when something ELSE happens to change.
            var sig = $"{L.Lang}|{VelrelorState.I.Mode}|{VelrelorState.I.Profile}|{c.Phase}|{active?.IndexId}|{active?.Remarks}|{string.Join(',', list.Select(p => p.IndexId + p.Remarks))}";
            if (sig == _sig)
            {
                return;
            }
            _sig = sig;

            if (_show is not null) _show.Header = L.S("tray_show");
            if (_add is not null) _add.Header = L.S("add_clip");
            if (_subs is not null) _subs.Header = L.S("tray_subs");
            if (_quit is not null) _quit.Header = L.S("tray_quit");
            _servers.Header = L.S("servers");

            var tun = VelrelorState.I.Mode == "tun";
            var mode = ProfileModes.Normalize(VelrelorState.I.Profile);

            if (_modes?.Menu is not null)
            {
                _modes.Header = L.S("mode_title") + ": " + L.S("mode_" + mode);
                _modes.Menu.Items.Clear();
                foreach (var m in ProfileModes.All)
                {
                    // A mode unavailable outside TUN stays listed but disabled, with the gate
                    // label appended, so the user can see why it cannot be chosen.
                    var ok = ProfileModes.Available(m, tun);
                    var item = new NativeMenuItem
                    {
                        Header = L.S("mode_" + m) + (ok ? "" : "  (" + L.S("gate_tun") + ")"),
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = m == mode,
                        IsEnabled = ok
                    };
                    // Each foreach iteration has its own m, so every item's handler applies the
                    // mode it was built for.
                    item.Click += async (_, _) =>
                    {
                        try { await c.SetProfileAsync(m); }
                        catch (Exception ex) { Logging.SaveLog("tray", ex); }
                    };
                    _modes.Menu.Items.Add(item);
                }
            }
            if (_conn?.Menu is not null)
            {
                _conn.Header = L.S("route_title") + ": " + L.S(ConnModes.Label(VelrelorState.I.Mode));
                _conn.Menu.Items.Clear();
                foreach (var m in ConnModes.All)
                {
                    var item = new NativeMenuItem
                    {
                        Header = L.S(ConnModes.Label(m)),
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = m == VelrelorState.I.Mode
                    };
                    item.Click += async (_, _) =>
                    {
                        try { await c.SetModeAsync(m); }
                        catch (Exception ex) { Logging.SaveLog("tray", ex); }
                    };
                    _conn.Menu.Items.Add(item);
                }
            }

            // Any phase not matched here, Off included, reads as disconnected.
            var state = c.Phase switch
            {
                ConnPhase.On => L.S("connected"),
                ConnPhase.Connecting => L.S("connecting"),
                ConnPhase.Disconnecting => L.S("disconnecting"),
                ConnPhase.Failed => L.S("failed"),
                _ => L.S("disconnected")
            };
            // The filled dot appears only when the phase is On. With an active server in any other
            // phase the dot is hollow, and with no active server only the state text is shown.
            _status.Header = active is null ? state : $"{(c.Phase == ConnPhase.On ? "●" : "○")} {state} · {active.Remarks}";
            // Any phase other than On, including Connecting or Failed, labels the shared toggle as
            // connect.
            _toggle.Header = c.Phase == ConnPhase.On ? L.S("tray_disconnect") : L.S("tray_connect");
            _icon.ToolTipText = active is null ? $"SatraN · {state}" : $"SatraN · {state} · {active.Remarks}";

            _servers.Menu.Items.Clear();
            foreach (var p in list)
            {
                var item = new NativeMenuItem
                {
                    Header = p.Remarks,
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = p.IndexId == active?.IndexId
                };
                item.Click += async (_, _) =>
                {
                    try
                    {
                        await c.UseAsync(p);
                        // Picking a server yourself is the user's consent, so connect now.
                        if (c.Phase == ConnPhase.Off)
                        {
                            await c.ConnectAsync(pick: false);
                        }
                    }
                    catch (Exception ex) { Logging.SaveLog("tray", ex); }
                };
                _servers.Menu.Items.Add(item);
            }
        });
    }

    /// <summary>What the tray offers right now — for verification and troubleshooting.</summary>
    public static IEnumerable<string> Dump() => _menu?.Items.Select(i =>
        i is NativeMenuItem m && i is not NativeMenuItemSeparator
            ? m.Header + (m.Menu is null ? "" : $" [{m.Menu.Items.Count}]")
            : "---") ?? [];
}
