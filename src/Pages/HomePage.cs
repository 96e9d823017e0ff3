/*
 * Builds and repaints the home dashboard: a header with add and update actions plus an update
 * card, a hero band that shows connection state over a world map beside the power switch, a
 * connection-mode selector, a strip of profile-mode tiles, and a bottom grid holding the
 * active-server card and the usage meters. The constructor creates the fixed controls once.
 * Refresh repaints everything from SatraCore.I and VelrelorState.I, and it rebuilds a section only
 * when a signature string made from the state that section depends on has changed. Fit measures
 * the root at density steps 0 to 4 and keeps the first step whose height fits the host. Core,
 * ping-engine and updater events post repaints to the UI thread, and most of them are gated by
 * Showing().
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Services;
using ServiceLib.Velrelor;
namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>
/// Each constructor call stores the new instance in Last. View wraps _root lazily, and ActivateMode
/// lays overlays on that wrapper.
/// </summary>
public class HomePage : IPage
{
    /// <summary>
    /// Overwritten by every constructor call, so it refers to the newest instance.
    /// </summary>
    public static HomePage? Last;

    /// <summary>
    /// The order of this array sets the order of the tiles in the mode strip. Six entries make six
    /// equal columns in the one-row UniformGrid.
    /// </summary>
    static readonly (string Id, string Emoji)[] ModeGlyphs =
    [
        ("normal", "◉"),
        ("game", "▶"),
        ("secure", "⛨"),
        ("fortress", "▣"),
        ("stream", "≋"),
        ("eco", "❀"),
    ];

    /// <summary>
    /// ApplyDensity overwrites this margin, and the constructor replaces these rows with five:
    /// header, hero, mode selector, mode strip and the bottom grid.
    /// </summary>
    private readonly Avalonia.Controls.Grid _root = new()
    {
        Margin = new Thickness(36, 28, 36, 28),
        RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
    };
    /// <summary>
    /// Holds the ModeSelector output. Refresh replaces it whenever the mode signature changes.
    /// </summary>
    private readonly ContentControl _modeHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 18) };
    /// <summary>
    /// Refresh sets its content to null whenever the routing signature changes.
    /// </summary>
    private readonly ContentControl _routeHost = new() { MaxWidth = 640 };
    /// <summary>
    /// An empty signature never matches a computed one, so setting it to "" forces a rebuild on the
    /// next Refresh.
    /// </summary>
    private string _modeSig = "";
    private string _routeSig = "";
    /// <summary>
    /// Receives the phase and a Kick on every Refresh. Clicking it toggles the connection, just
    /// like the power switch.
    /// </summary>
    private readonly ConnectOrb _orb = new() { Width = 136, Height = 136, HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
    private readonly PowerSwitch _power = new();
    /// <summary>
    /// The active server's ping pill. PaintHeroMeta re-adds it to the hero meta row, and Refresh
    /// fills it only while connected.
    /// </summary>
    private readonly ContentControl _powerPing = new() { VerticalAlignment = VerticalAlignment.Center, Width = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// A single row keeps every tile the same width. The -4 horizontal margin cancels the 4-pixel
    /// margin of each tile panel, so the outer tiles line up with the edges.
    /// </summary>
    private readonly UniformGrid _modesStrip = new() { Rows = 1, Margin = new Thickness(-4, 0) };
    /// <summary>
    /// Made from the current profile, the tun flag and the language. PaintStrip rebuilds the tiles
    /// only when it changes.
    /// </summary>
    private string _stripSig = "";
    /// <summary>
    /// Refresh sets its text and colour, and the same text is copied into _heroState.
    /// </summary>
    private readonly TextBlock _status = Ui.T("", 24, FontWeight.Bold);
    private readonly ContentControl _ports = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Made from the on-state, the mode and the language. A change clears _lastServerKey, which
    /// forces the server card and hero meta to rebuild, because the port chips depend on the mode.
    /// </summary>
    private string _portsSig = "";
    private readonly TextBlock _hint = Ui.T("", 13.5, FontWeight.Normal, P.Text2);
    private readonly TextBlock _timer = Ui.T("", 13.5, FontWeight.Medium, P.Text2);
    /// <summary>
    /// Stays hidden unless PaintUpdate finds an update state worth showing.
    /// </summary>
    private readonly Border _updateCardHost = new() { IsVisible = false };
    /// <summary>
    /// Created on the first read of View. Until then, HostWidth assumes 1000 pixels and Refit and
    /// ActivateMode do nothing visible.
    /// </summary>
    private Avalonia.Controls.Panel? _host;
    /// <summary>
    /// AttachedToVisualTree can fire on every navigation. This flag makes sure the window-level key
    /// handler is added only once for this page.
    /// </summary>
    private bool _keysHooked;

    /// <summary>
    /// The first read creates a clipping panel around _root and hooks SizeChanged to a forced Fit,
    /// so every resize reruns the density search. Later reads return the same panel.
    /// </summary>
    public Avalonia.Controls.Control View
    {
        get
        {
            if (_host is not null) return _host;
            var p = new Panel { ClipToBounds = true }; _host = p;
            p.Children.Add(_root);
            p.SizeChanged += (_, e) => Fit(e.NewSize, true);
            return _host;
        }
    }

    // 0 = roomy, 1 = tiles hide their descriptions, 2 = tighter margins and
    // mode tiles on one line, 3 = smaller headline, 4 = the usage card goes.
    // The page is a dashboard that shrinks until it fits, instead of
    // scrolling in two directions.
    private int _density;
    /// <summary>
    /// The density step that the last ApplyDensity call chose.
    /// </summary>
    public int Density => _density;

    /// <summary>
    /// The last size Fit ran for. A Fit call without force is skipped when the size is the same.
    /// </summary>
    private Avalonia.Size _fitFor;

    /// <summary>
    /// Tries the densities in order, applying each one and measuring the root at the available
    /// width with unlimited height, and stops at the first whose natural height fits. If none fits,
    /// density stays at 4. Example: 700 pixels available and natural heights of 820, 760 and 690
    /// for steps 0, 1 and 2, so the loop stops at 2.
    /// </summary>
    private void Fit(Avalonia.Size avail, bool force = false)
    {
        // Sizes of zero arrive before the first layout. Skipping them keeps the previous density
        // instead of jumping to 4.
        if (avail.Width <= 0 || avail.Height <= 0) return;
        if (!force && avail == _fitFor) return;
        _fitFor = avail;
        for (var d = 0; d <= 4; d++)
        {
            ApplyDensity(d);
            // With infinite height, DesiredSize reports the content's natural height instead of
            // being clamped to the window.
            _root.Measure(new Avalonia.Size(avail.Width, double.PositiveInfinity));
            // The half-pixel slack absorbs layout rounding, so a root that fits exactly is not
            // pushed to a tighter step.
            if (_root.DesiredSize.Height <= avail.Height + 0.5) break;
        }
    }

    /// <summary>
    /// Sets every density-dependent property from d alone, so repeating a call is harmless. Fit
    /// calls it, and so do PaintStrip and Refresh after they rebuild controls, so that new tiles
    /// and captions pick up the current step.
    /// </summary>
    private void ApplyDensity(int d)
    {
        _density = d;
        _root.Margin = d >= 2 ? new Thickness(32, 18, 32, 14) : new Thickness(40, 30, 40, 26);
        _hero.Padding = d >= 2 ? new Thickness(22, 16) : new Thickness(26, 22);
        _hero.Margin = new Thickness(0, d >= 2 ? 12 : 20, 0, d >= 2 ? 14 : 22);
        _heroState.FontSize = d >= 3 ? 19 : 22;
        // The sparkline appears only at the roomiest step.
        _spark.IsVisible = d == 0;
        _spark.Height = 44;
        // What each tile does already lives in the row above it; past the
        // roomiest step the second line is pure duplication.
        foreach (var t in _tileDescs) t.IsVisible = d < 1;
        // Stays null until ModeSelector has built the smart-routing caption.
        if (_smartCaption is not null) _smartCaption.IsVisible = d < 2;
        // The usage card shows below step 4, and only while no inline speed test occupies
        // _speedHost. SetValue through ?. tolerates a card that has not been built yet.
        _statCard?.SetValue(Visual.IsVisibleProperty, d < 4 && _speedHost.Content is null);
        _miniSpeed.IsVisible = false;
        // While not connected the hint survives every density, so the connecting, failure and off
        // instructions stay readable on small windows.
        _hint.IsVisible = d < 3 || SatraCore.I.Phase != ConnPhase.On;
        _hint.MaxLines = d >= 2 ? 1 : 2;
        _modeHint.IsVisible = d < 2;
        _modeHost.Margin = new Thickness(0, 0, 0, d >= 2 ? 12 : 20);
        _modeSection.Margin = new Thickness(0, 0, 0, d >= 2 ? 12 : 20);
        foreach (var t in _modeTiles)
        {
            // From step 2, tiles shrink to 38 pixels and lay the glyph and name side by side. The
            // 22-pixel right padding leaves room for the 18-pixel info badge laid over the tile's
            // edge.
            t.Height = d >= 2 ? 38 : 58;
            t.Padding = d >= 2 ? new Thickness(4, 0, 22, 0) : new Thickness(0);
            if (t.Child is StackPanel s) s.Orientation = d >= 2 ? Orientation.Horizontal : Orientation.Vertical;
        }
        foreach (var b in _modeInfos)
        {
            // Centring the badges matches the single-line tiles used from step 2.
            b.VerticalAlignment = d >= 2 ? VerticalAlignment.Center : VerticalAlignment.Top;
            b.Margin = d >= 2 ? new Thickness(0, 0, 6, 0) : new Thickness(0, 5, 5, 0);
        }
        // When the window can't hold both columns, the server card stays and
        // the live traffic meters go: they mean nothing on a cramped screen.
        var cramped = HostWidth() < 600;
        _bottom.ColumnDefinitions = cramped
            ? new ColumnDefinitions("*,0,0")
            : HostWidth() < 760 ? new ColumnDefinitions("3*,12,2*") : new ColumnDefinitions("3*,16,2*");
        // Children[1] is the stats panel, the second child added in the constructor. The count
        // check guards against an ApplyDensity call before the grid has both children.
        if (_bottom.Children.Count > 1) _bottom.Children[1].IsVisible = !cramped;
    }

    // The page sizes itself from the host's real pixels. That is the only
    // number which stays true inside a panel inside a popup inside a window
    // that can be smaller than its own minimum.
    private double HostWidth()
    {
        // Before the host exists, 1000 selects the widest column layout.
        return _host is null ? 1000 : _host.Bounds.Width;
    }

    /// <summary>
    /// Forced, because the host size may be unchanged while the content height has changed.
    /// </summary>
    private void Refit()
    {
        // The layout passes that get here have not seen the hero's new
        // children yet; the fit runs once they have.
        if (_host is null) return;
        Dispatcher.UIThread.Post(() => Fit(_host.Bounds.Size, true), DispatcherPriority.Background);
    }

    /// <summary>
    /// A diagnostic line: the density, the root's desired height against the host height, the
    /// number of server-card rebuilds, and each pick slot's remarks with its vertical position.
    /// </summary>
    public string DevFacts() =>
        $"density={_density} root={_root.DesiredSize.Height:0}/{_host?.Bounds.Height:0} " +
        $"rebuilds={PickRebuilds} rows=[{string.Join(" | ", _slots.Select(x => $"{x.Item?.Remarks}@{x.View.Bounds.Y:0}"))}]";

    /// <summary>
    /// Builds the fixed controls and adds them to the root's rows in order, then subscribes to
    /// core, ping and updater events. Those handlers capture this instance, and each subsequent
    /// Refresh repaints only what they draw.
    /// </summary>
    public HomePage()
    {
        // Updates the static pointer to this instance, replacing any earlier page.
        Last = this;
        var title = Ui.T(L.S("home"), 22, FontWeight.Bold);
        // The speed button runs an inline test of the active server into _speedHost. The
        // content-change handler below then hides the usage card for as long as that test shows.
        var head = Ui.Row(title, Ui.H(8,
            Ui.Btn(L.S("speed_home"), Ui.Kind.Ghost, () => ServersPage.SpeedInline(_speedHost, [SatraCore.I.Active], null, true), "↯", 13),
            Ui.IconBtn("⟳", () => SatraCore.I.UpdateSubsAsync(null), L.S("update_all"), null, 16),
            Ui.Btn(L.S("add"), Ui.Kind.Tinted, () => { _ = AddAsync(); }, "+", 14)), 12);
        // Five rows: header, hero, connection-mode selector, profile-mode strip, and the bottom
        // grid that takes the rest of the height.
        _root.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*");
        _root.Children.Add(Ui.V(10, head, _updateCardHost));
        // Subscribes to updater changes, and the immediate call paints whatever state the updater
        // is already in.
        AutoUpdater.Changed += PaintUpdate;
        PaintUpdate();

        // The switch and the orb both toggle the connection, so either one can serve as the
        // control.
        _power.Compact = true;
        _power.SetSize(58, 32);
        _power.Clicked += () => SatraCore.I.ToggleAsync();
        ToolTip.SetTip(_power, L.S("pw_tip"));
        _orb.Clicked += () => SatraCore.I.ToggleAsync();

        _heroState.TextTrimming = _heroSub.TextTrimming = TextTrimming.CharacterEllipsis;
        _hint.TextWrapping = TextWrapping.Wrap;
        _hint.MaxWidth = 400;
        _hint.HorizontalAlignment = HorizontalAlignment.Left;
        _hint.TextAlignment = TextAlignment.Start;
        _hint.Margin = new Thickness(0, 4, 0, 0);
        _hint.TextTrimming = TextTrimming.CharacterEllipsis;
        _hint.FontSize = 12.5;
        _hint.Foreground = P.B(P.Text3);
        _heroMeta.Margin = new Thickness(0, 6, 0, 0);
        var stateLine = Ui.H(10, _heroDot, _heroState);
        // Stacks the state line, the subtitle, the meta chips and the hint, left-aligned and
        // centred vertically against the controls.
        _heroText = Ui.V(4, stateLine, _heroSub, _heroMeta, _hint);
        _heroText.VerticalAlignment = VerticalAlignment.Center;
        _heroText.HorizontalAlignment = HorizontalAlignment.Left;
        _secBtn = SecurityButton();
        var controls = Ui.H(14, _secBtn, _power);
        controls.VerticalAlignment = VerticalAlignment.Center;
        // The text takes the remaining width, and the security button and power switch sit in an
        // auto-sized right column.
        var band = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(controls, 1);
        band.Children.Add(_heroText);
        band.Children.Add(controls);
        // Hands the map references to the meta row, the controls and the band that are drawn over
        // it.
        _map.Margin = new Thickness(0);
        _map.Avoid = _heroMeta;
        _map.Controls = controls;
        _map.Band = band;
        _heroMeta.HorizontalAlignment = HorizontalAlignment.Left;
        // The map is added first, so it renders beneath the band.
        var heroLayers = new Panel();
        heroLayers.Children.Add(_map);
        heroLayers.Children.Add(band);
        // Every band layout pass invalidates the map, so the map redraws against the band's new
        // positions.
        band.LayoutUpdated += (_, _) => _map.InvalidateVisual();
        _hero = new Border
        {
            Background = P.B(P.Surface),
            CornerRadius = Ui.RCard,
            Padding = new Thickness(26, 22),
            ClipToBounds = true,
            Child = heroLayers,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // Animates the border colour that Refresh changes on each phase change, over 300 ms.
        _hero.Transitions = [new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(300) }];
        _hero.BorderThickness = new Thickness(1);
        Grid.SetRow(_hero, 1);
        _root.Children.Add(_hero);

        _connSection = _modeHost;
        Grid.SetRow(_modeHost, 2);
        _root.Children.Add(_modeHost);

        // The mode heading, with the description of the highlighted mode on the right.
        var modeHead = Ui.Row(Ui.Section(L.S("mode_title")), _modeHint, 12);
        _modeHint.TextTrimming = TextTrimming.CharacterEllipsis;
        _modeSection = Ui.V(8, modeHead, _modesStrip);
        _modeSection.Margin = new Thickness(0, 0, 0, 18);
        Grid.SetRow(_modeSection, 3);
        _root.Children.Add(_modeSection);

        // Download and upload take two equal columns.
        var meters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        _down.FontSize = _up.FontSize = 19;
        var down = Stat(L.S("download"), _down, _downTot, P.Success);
        var up = Stat(L.S("upload"), _up, _upTot, P.Accent);
        Grid.SetColumn(up, 1);
        meters.Children.Add(down);
        meters.Children.Add(up);
        _today.FontSize = 13;
        var todayHead = Ui.Row(Ui.H(8, Ui.Section(L.S("today")), _modeChip), null, 12);
        var usage = Ui.Btn(L.S("usage") + "  ›", Ui.Kind.Ghost, () => SatraShell.I.Go("usage"), null, 12);
        var statCard = Ui.Card(Ui.V(12,
            Ui.Row(Ui.Section(L.S("usage")), usage, 12),
            meters,
            _spark,
            Ui.V(3, todayHead, _today)), new Thickness(20, 14));
        _statCard = statCard;
        var stats = new Panel();
        stats.Children.Add(statCard);
        stats.Children.Add(_speedHost);
        // Switching between the usage card and an inline speed test changes the height, so the
        // page refits.
        _speedHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty)
            {
                statCard.IsVisible = _speedHost.Content is null;
                Refit();
            }
        };

        // Server card in column 0, stats in column 2, and column 1 is the gutter that ApplyDensity
        // resizes or collapses.
        _bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,16,2*") };
        Grid.SetColumn(stats, 2);
        _bottom.Children.Add(_server);
        _bottom.Children.Add(stats);
        _bottom.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(_bottom, 4);
        _root.Children.Add(_bottom);
        // Caps the dashboard width on wide windows.
        _root.MaxWidth = 980;

        // Ctrl+Enter toggles the connection while the page is showing.
        _root.AttachedToVisualTree += (_, _) =>
        {
            var top = TopLevel.GetTopLevel(_root);
            if (top is null || _keysHooked) return;
            _keysHooked = true;
            // Registered as a tunnel handler, so the window sees Ctrl+Enter before any focused
            // control can consume Enter.
            top.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // The handler stays on the window after the page is hidden. Another page (or a later
                // shell) takes this one out of the tree, so Showing keeps Ctrl+Enter from toggling
                // from other pages.
                if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control) && Showing())
                {
                    e.Handled = true;
                    SatraCore.I.ToggleAsync();
                }
            }, RoutingStrategies.Tunnel);
        };

        // The core event may fire off the UI thread, so it is posted there, and the meters are
        // painted only while the page is visible.
        SatraCore.I.Speed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (Showing()) UpdateSpeed();
        });
        // Repaints the meters on each attach, because speed events are skipped while the page is
        // hidden.
        _root.AttachedToVisualTree += (_, _) => UpdateSpeed();
        // Each tick refreshes the subtitle, which carries the uptime counter.
        SatraCore.I.Ticked += () => Dispatcher.UIThread.Post(() =>
        {
            if (!Showing()) return;
            PaintHeroSub();
        });
        // Ping pills are updated even while hidden; the pick rows only while showing.
        PingEngine.I.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            UpdateHomePing();
            if (Showing()) UpdatePicks();
        });

        // One meter: a coloured dot with a label, the large rate text, and the small total below
        // it.
        static Control Stat(string label, TextBlock big, TextBlock small, Color dot)
        {
            var mark = new Border
            {
                Width = 7, Height = 7, CornerRadius = Ui.RPill,
                Background = P.B(dot), VerticalAlignment = VerticalAlignment.Center,
            };
            return Ui.V(3, Ui.H(6, mark, Ui.Section(label)), big, small);
        }
    }

    /// <summary>Time connected as hh:mm:ss; the hours run past 24 rather than wrapping into days.</summary>
    private static string Uptime(DateTime since)
    {
        // Example: connected 26 h 5 m 9 s ago gives "26:05:09". The cast truncates the hours, and
        // "00" pads them to two digits without limiting them to two.
        var up = DateTime.Now - since;
        return $"{(int)up.TotalHours:00}:{up:mm\\:ss}";
    }

    // Only paint while somebody can see the page.
    private bool Showing()
    {
        // All of these must hold: the root is visible and attached, and the shell window exists,
        // is visible and is not minimized.
        if (!_root.IsEffectivelyVisible || !_root.IsAttachedToVisualTree()) return false;
        var w = SatraShell.I.Window;
        return w is not null && w.IsVisible && w.WindowState != WindowState.Minimized;
    }

    /// <summary>
    /// Joins the connection-mode label, the profile mode when it is not "normal", and the uptime
    /// while connected, separated by dots. The text is assigned only when it differs, so a tick
    /// with no change costs no layout.
    /// </summary>
    private void PaintHeroSub()
    {
        var core = SatraCore.I;
        var profile = ProfileModes.Normalize(VelrelorState.I.Profile);
        var parts = new List<string> { L.S(ConnModes.Label(VelrelorState.I.Mode)) };
        if (profile != "normal") parts.Add(ProfileModes.Emoji(profile) + " " + L.S("mode_" + profile));
        if (core.Phase == ConnPhase.On && core.Since is { } since)
            parts.Add(Ui.Ltr(Uptime(since)));
        var text = string.Join("  ·  ", parts);
        if (_heroSub.Text != text) _heroSub.Text = text;
    }

    /// <summary>
    /// Rebuilds the chip row under the hero state: an IP pill when a geo entry has an IP, a Tor
    /// badge when that IP is a known exit, the ping pill, and the port chips unless the mode is
    /// tun. The row is hidden when the connection is not on or there is no active server.
    /// </summary>
    private void PaintHeroMeta()
    {
        var core = SatraCore.I;
        var active = core.Active;
        // Clearing first means repeated calls never duplicate chips. The reused _powerPing is
        // detached here before it is added again.
        _heroMeta.Children.Clear();
        if (core.Phase != ConnPhase.On || active is null)
        {
            _heroMeta.IsVisible = false;
            return;
        }
        _heroMeta.IsVisible = true;
        // With no geo entry the IP is empty, so no IP pill or Tor badge appears.
        var ip = VelrelorState.I.Geo.TryGetValue(NetBadges.GeoKey(active), out var geo) ? geo.Ip : "";

        // Gives every chip the same vertical centring and right spacing.
        void Add(Control x)
        {
            x.VerticalAlignment = VerticalAlignment.Center;
            x.Margin = new Thickness(0, 2, 8, 2);
            _heroMeta.Children.Add(x);
        }

        if (ip.Length > 0)
        {
            var pill = Ui.Pill("", P.Text, P.Fill, 11);
            pill.Child = Ui.H(6,
                NetBadges.FlagView(NetBadges.ExitCc(active), 14),
                Ui.Num(Ui.T(Ui.Ltr(ip), 11.5, FontWeight.SemiBold, P.Text)),
                Ui.T("⧉", 11, FontWeight.Normal, P.Text3));
            if (pill.Child is StackPanel sp)
                foreach (var c in sp.Children) c.VerticalAlignment = VerticalAlignment.Center;
            pill.Padding = new Thickness(9, 3);
            pill.Cursor = Ui.Hand;
            ToolTip.SetTip(pill, L.S("sc_ip") + " · " + L.S("copy"));
            // Releasing the pill copies the bare IP.
            pill.PointerReleased += (_, _) => SatraShell.I.Copy(ip);
            Add(Ui.Pressable(pill));
            if (TorExits.IsKnownExit(ip)) Add(TorBadge());
        }
        // NaN clears the fixed 72-pixel width, so the pill sizes to its content inside the row.
        _powerPing.Width = double.NaN;
        Add(_powerPing);
        // Port chips appear only in the non-tun modes, aligned left like the other chips.
        if (VelrelorState.I.Mode != "tun" && PortChips() is { } ports)
        {
            ports.HorizontalAlignment = HorizontalAlignment.Left;
            ports.Margin = new Thickness(0);
            Add(ports);
        }
    }

    /// <summary>
    /// Hands the clipboard text to the core's import. Both callers discard the returned task.
    /// </summary>
    private async Task AddAsync()
    {
        var core = SatraCore.I;
        var text = await SatraShell.I.ClipboardText();
        await core.AddFromClipboardAsync(text);
    }

    /// <summary>
    /// Hides the card when nothing was found or the updater is idle, checking or up to date.
    /// Otherwise it picks a title, detail and button per state: a download shows its percentage (a
    /// Progress of 0.42 shows "42%") and a bar, but no button; a ready update offers a restart; an
    /// install in progress has no detail; an error shows its message with a retry; any other state
    /// offers to install. Every button calls InstallAsync.
    /// </summary>
    private void PaintUpdate()
    {
        var found = AutoUpdater.Found;
        var state = AutoUpdater.State;
        if (found is null || state is AutoUpdater.St.Idle or AutoUpdater.St.Checking or AutoUpdater.St.UpToDate)
        {
            _updateCardHost.IsVisible = false;
            return;
        }
        var ver = found.Version ?? "";
        var (title, detail, action) = state switch
        {
            AutoUpdater.St.Downloading => (L.F("app_update_available", ver), L.S("app_update_downloading") + $" {AutoUpdater.Progress * 100:0}%", (string?)null),
            AutoUpdater.St.Ready => (L.F("upd_ready", ver), L.S(VelrelorAppUpdate.IsDebInstall ? "upd_ready_deb" : "upd_ready_d"), L.S("upd_restart")),
            AutoUpdater.St.Installing => (L.S("app_update_installing"), "", (string?)null),
            AutoUpdater.St.Error => (L.F("app_update_available", ver), AutoUpdater.Error ?? "", L.S("try_again")),
            _ => (L.F("app_update_available", ver), L.S("upd_avail_d"), L.S("upd_install")),
        };
        var rows = new List<Control>
        {
            Ui.Row(Ui.H(12,
                    Ui.T("↑", 20, FontWeight.Bold, P.Accent),
                    Ui.V(2, Ui.T(title, 14, FontWeight.SemiBold), Ui.Caption(detail, P.Text2))),
                action is null ? new Control() : Ui.Btn(action, Ui.Kind.Primary, () => AutoUpdater.InstallAsync(), null, 13),
                12),
        };
        if (state == AutoUpdater.St.Downloading) rows.Add(Ui.Bar(AutoUpdater.Progress, P.Accent, 4));
        _updateCardHost.Child = Ui.Card(Ui.V(8, [.. rows]), new Thickness(16, 10), P.AccentSoft);
        _updateCardHost.MaxWidth = 640;
        _updateCardHost.IsVisible = true;
        // The card changes the header's height, so the page refits.
        Refit();
    }

    // ── speed meters ───────────────────────────────────────────
    private readonly TextBlock _miniSpeed = Ui.Num(Ui.T("", 12.5, FontWeight.Medium, P.Text2));

    /// <summary>
    /// The rates read zero unless connected, so a stale rate never lingers after a disconnect. The
    /// session and day totals show in every phase.
    /// </summary>
    private void UpdateSpeed()
    {
        var core = SatraCore.I;
        var on = core.Phase == ConnPhase.On;
        _down.Text = Ui.Speed(on ? core.DownRate : 0);
        _up.Text = Ui.Speed(on ? core.UpRate : 0);
        _downTot.Text = L.S("session") + " " + Ui.Bytes(core.SessionDown);
        _upTot.Text = L.S("session") + " " + Ui.Bytes(core.SessionUp);
        var day = VelrelorState.I.Today();
        // The third figure, marked Σ, is day.Down + day.Up.
        _today.Text = Ui.Ltr($"↓ {Ui.Bytes(day.Down)}  ↑ {Ui.Bytes(day.Up)}  Σ {Ui.Bytes(day.Down + day.Up)}");
        // The sparkline is drawn in the success colour while connected and in the accent colour
        // otherwise.
        _spark.LineColor = core.Phase == ConnPhase.On ? P.Success : P.Accent;
        _spark.SetData(core.History);
        _miniSpeed.Text = Ui.Ltr("↓ " + Ui.Speed(on ? core.DownRate : 0) + "   ↑ " + Ui.Speed(on ? core.UpRate : 0));
    }

    /// <summary>
    /// The main repaint. It updates the orb and switch, pings a newly connected server, repaints
    /// the strip and status, rebuilds the mode selector or server card when their signatures
    /// change, and finally updates the meters. Handlers inside ModeSelector call it again after
    /// clearing a signature.
    /// </summary>
    public void Refresh()
    {
        var core = SatraCore.I;
        _orb.Phase = core.Phase;
        _orb.Kick();
        var mode = VelrelorState.I.Mode;
        _power.Phase = core.Phase;
        var profile = ProfileModes.Normalize(VelrelorState.I.Profile);
        var label = core.Phase switch
        {
            ConnPhase.On => L.S("pw_connected"),
            ConnPhase.Connecting => L.S("pw_connecting"),
            ConnPhase.Disconnecting => L.S("pw_stopping"),
            ConnPhase.Failed => L.S("pw_retry"),
            _ => L.S("pw_connect"),
        };
        // A normal profile shows only the connection-mode label. Otherwise the label shows the
        // profile as active while connected, and the mode joined with the profile before that.
        _power.SetText(label, profile == "normal"
            ? L.S(ConnModes.Label(mode))
            : core.Phase == ConnPhase.On
                ? ProfileModes.Emoji(profile) + "  " + L.F("mode_on", L.S("mode_" + profile))
                : L.S(ConnModes.Label(mode)) + " · " + L.S("mode_" + profile));
        // Fires only on the transition into On, because _lastPhase is updated right after. Each
        // connect therefore pings its server once.
        if (core.Phase == ConnPhase.On && _lastPhase != ConnPhase.On && core.Active is { } justOn)
            PingEngine.I.PingOneAsync(justOn);
        _lastPhase = core.Phase;
        // The switch's ping pill exists only while connected with an active server.
        _powerPing.Content = core.Phase == ConnPhase.On && core.Active is { } live
            ? ServersPage.PingPill(ServersPage.Delay(live), PingEngine.I.Get(live.IndexId).Status == PingStatus.Pending)
            : null;
        PaintStrip();

        var (status, hint, col) = core.Phase switch
        {
            ConnPhase.On when core.ServerSilent => (L.S("st_on_" + ModeKeySuffix(mode)), L.S("srv_no_answer"), P.Warning),
            ConnPhase.On => (L.S("st_on_" + ModeKeySuffix(mode)), L.S("d_on_" + ModeKeySuffix(mode)), P.Success),
            ConnPhase.Connecting => (L.S("connecting"), L.S("d_connecting"), P.Accent),
            ConnPhase.Disconnecting => (L.S("disconnecting"), "", P.Text2),
            ConnPhase.Failed => (L.S("failed"), core.LastError ?? L.S("retry"), P.Danger),
            _ => (L.S("st_off"), core.ModeAwaitingConnect ? L.S("await_connect") : L.S("d_off"), P.Text),
        };
        _status.Text = status;
        _hint.Text = hint;
        // Folding the language into every signature forces a rebuild after a language change.
        var portsSig = $"{core.Phase == ConnPhase.On}{mode}{L.Lang}";
        if (portsSig != _portsSig)
        {
            _portsSig = portsSig;
            _lastServerKey = "";
        }
        _status.Foreground = P.B(col);
        _heroState.Text = _status.Text;
        // The state text is tinted only in the transitional and failed phases. The dot is grey
        // when off and takes the status colour otherwise.
        _heroState.Foreground = P.B(core.Phase is ConnPhase.Off or ConnPhase.On ? P.Text : col);
        _heroDot.Background = P.B(core.Phase == ConnPhase.Off ? P.Text3 : col);
        // While connected, the border moves 45% of the way from the surface colour toward the
        // status colour.
        _hero.BorderBrush = P.B(core.Phase == ConnPhase.On ? P.Lerp(P.Surface, col, 0.45) : P.Separator);
        PaintHeroSub();
        // The timer keeps the text even when disconnected, and the opacity hides it.
        _timer.Text = core.Since is { } since ? Uptime(since) : "";
        _timer.Opacity = core.Phase == ConnPhase.On ? 1 : 0;

        var chip = VelrelorState.I.Mode switch
        {
            "tun" => L.S("mode_vpn"),
            "socks" => L.S("mode_proxy_only"),
            _ => L.S("mode_proxy"),
        };
        _modeChip.Child = Ui.T(chip, 10.5, FontWeight.SemiBold, P.Text2);
        _modeChip.Background = P.B(P.Fill);
        _modeChip.CornerRadius = Ui.RPill;
        _modeChip.Padding = new Thickness(8, 2);
        _modeChip.HorizontalAlignment = HorizontalAlignment.Left;

        var modeSig = $"{VelrelorState.I.Mode}{core.Phase}{L.Lang}";
        var routeSig = $"{VelrelorState.I.SmartRouting}{VelrelorState.I.Routing}{L.Lang}";
        // A routing change also clears _modeSig, so the selector below rebuilds with the new
        // smart-routing region and caption.
        if (routeSig != _routeSig)
        {
            _routeSig = routeSig;
            _routeHost.Content = null;
            _modeSig = "";
        }
        // The mode signature includes the phase, so the selector is rebuilt on every phase change.
        // The following ApplyDensity styles its new description and caption for the current step.
        if (modeSig != _modeSig)
        {
            _modeSig = modeSig;
            _modeHost.Content = ModeSelector();
            ApplyDensity(_density);
            Refit();
        }

        var active = core.Active;
        // The map highlights the exit country only while connected.
        _map.Show(core.Phase == ConnPhase.On && active is not null ? NetBadges.ExitCc(active) : null);
        var ip = active is not null && VelrelorState.I.Geo.TryGetValue(NetBadges.GeoKey(active), out var geo) ? geo.Ip : "";
        // Everything the server card and hero meta show goes into this key: server, phase, exit
        // country, IP, exit status, smart-connect flag and language. A match takes the cheap path
        // that updates only the ping pills and pick rows.
        var key = $"{active?.IndexId}|{core.Phase}|{(active is not null ? NetBadges.ExitCc(active) : null)}|{ip}|{TorExits.IsKnownExit(ip)}|{VelrelorState.I.SmartConnect}|{L.Lang}";
        if (key != _lastServerKey)
        {
            _lastServerKey = key;
            _server.Content = ServerCard(active);
            PaintHeroMeta();
            Refit();
        }
        else
        {
            UpdateHomePing();
            UpdatePicks();
        }
        _miniSpeed.Opacity = core.Phase == ConnPhase.On ? 1 : 0;
        UpdateSpeed();
    }

    /// <summary>
    /// Always refreshes the switch's pill while connected. The card's pill is touched only when the
    /// active server is the one ActiveRow last built, so a stale card never shows another server's
    /// delay.
    /// </summary>
    private void UpdateHomePing()
    {
        var a = SatraCore.I.Active;
        if (a is not null && SatraCore.I.Phase == ConnPhase.On)
            _powerPing.Content = ServersPage.PingPill(ServersPage.Delay(a), PingEngine.I.Get(a.IndexId).Status == PingStatus.Pending);
        if (a is null || a.IndexId != _pingTargetId) return;
        _homePing.Content = ServersPage.PingPill(ServersPage.Delay(a), PingEngine.I.Get(a.IndexId).Status == PingStatus.Pending);
    }

    /// <summary>
    /// Any mode other than "tun" or "proxy", for example "socks", maps to "ports", which selects
    /// the "st_on_ports" and "d_on_ports" texts.
    /// </summary>
    private static string ModeKeySuffix(string mode) => mode switch
    {
        "tun" => "tun",
        "proxy" => "proxy",
        _ => "ports",
    };

    private static Control PortChips()
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        var wrap = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemSpacing = 8,
            LineSpacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };
        wrap.Children.Add(Chip("SOCKS5 · HTTP", $"127.0.0.1:{port}"));
        return wrap;

        static Control Chip(string label, string value)
        {
            var chip = new Border
            {
                Background = P.B(P.Fill),
                CornerRadius = Ui.RPill,
                Padding = new Thickness(12, 5),
                Cursor = Ui.Hand,
                Child = Ui.H(8,
                    Ui.T(label, 11, FontWeight.SemiBold, P.Text3),
                    Ui.Num(Ui.T(Ui.Ltr(value), 12.5, FontWeight.SemiBold, P.Text)),
                    Ui.T("⧉", 12, FontWeight.Normal, P.Text3)),
            };
            ToolTip.SetTip(chip, L.S("copy"));
            chip.PointerReleased += (_, _) => SatraShell.I.Copy(value);
            return Ui.Pressable(chip);
        }
    }

    /// <summary>
    /// Builds the three-way connection-mode control, the description of the current mode, and the
    /// smart-routing switch with its region and caption. An unknown mode makes FindIndex return -1,
    /// which Math.Max turns into 0, the first entry. Clearing _tileDescs first means ApplyDensity
    /// reaches only the description built here.
    /// </summary>
    private Control ModeSelector()
    {
        var st = VelrelorState.I;
        _tileDescs.Clear();
        (string Id, string Desc)[] modes = [("socks", "m_ports_d"), ("proxy", "m_proxy_d"), ("tun", "m_tun_d")];
        var current = Math.Max(0, Array.FindIndex(modes, x => x.Id == st.Mode));
        var seg = new SlideSegmented(modes.Select(x => L.S(ConnModes.Label(x.Id))).ToArray(), current, i =>
        {
            // A switch mid-transition would be lost; snap back to what is real.
            if (SatraCore.I.Phase is ConnPhase.Connecting or ConnPhase.Disconnecting)
            {
                // Clearing the signature makes Refresh rebuild the control with the real mode
                // highlighted again.
                _modeSig = "";
                Refresh();
                return;
            }
            SatraCore.I.SetModeAsync(modes[i].Id);
        });
        // The width is fixed when the control is built, so it follows the density of the last
        // rebuild.
        seg.Width = _density >= 2 ? 390 : 450;
        seg.HorizontalAlignment = HorizontalAlignment.Left;
        seg.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(seg, L.S("route_title"));
        var desc = Ui.T(L.S(modes[current].Desc), 12, FontWeight.Normal, P.Text3);
        desc.TextTrimming = TextTrimming.CharacterEllipsis;
        _tileDescs.Add(desc);

        // Any routing value other than "russia" or "china" gets the Iran label.
        var region = st.Routing switch
        {
            "russia" => L.S("routing_russia"),
            "china" => L.S("routing_china"),
            _ => L.S("routing_iran"),
        };
        // Saves the flag, applies the regional preset when it is switched on, and reapplies the
        // local limits. Clearing _routeSig then makes Refresh rebuild the selector so that the
        // caption and tooltip match the new value.
        var smart = Ui.Switch(st.SmartRouting, v =>
        {
            st.SmartRouting = v;
            VelrelorState.Save();
            if (v) SatraCore.I.Main.ApplyRegionalPreset(LocalRules.Preset(st.Routing));
            SatraCore.I.ApplyLocalLimitsAsync();
            _routeSig = "";
            Refresh();
        });
        ToolTip.SetTip(smart, st.SmartRouting ? L.S("smart_routing_d") : L.S("smart_routing_off_d"));
        var caption = Ui.T(st.SmartRouting ? L.S("smart_routing_d") : L.S("smart_routing_off_d"), 11.5, FontWeight.Normal, P.Text3);
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.MaxWidth = 300;
        _smartCaption = caption;
        var smartRow = Ui.H(10,
            Ui.V(1, Ui.T(L.S("smart_routing") + " · " + region, 12.5, FontWeight.Medium, P.Text2), caption),
            smart);
        foreach (var c in smartRow.Children) c.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(smartRow, 1);
        smartRow.Margin = new Thickness(20, 0, 0, 0);
        grid.Children.Add(seg);
        grid.Children.Add(smartRow);
        // The section heading, the control row, and the description below it.
        return Ui.Enter(Ui.V(8, Ui.Section(L.S("route_title")), grid, desc));
    }

    /// <summary>
    /// Incremented by every ServerCard call that has an active server, and reported by DevFacts.
    /// </summary>
    public static int PickRebuilds;

    /// <summary>
    /// Filled by PaintStrip and restyled by ApplyDensity at each step.
    /// </summary>
    private readonly List<Avalonia.Controls.Border> _modeTiles = [];
    // Info glyphs, laid over the tiles as siblings rather than children, so
    // the three equal columns stay equal whether or not they carry one.
    private readonly List<Avalonia.Controls.Border> _modeInfos = [];
    /// <summary>The last activation, as the mode and its changes, for the
    /// inspector.</summary>
    public static string? LastActivation;

    /// <summary>
    /// The large state line in the hero. Refresh copies _status into it.
    /// </summary>
    private readonly TextBlock _heroState = Ui.T("", 22, FontWeight.SemiBold);
    private readonly TextBlock _heroSub = Ui.T("", 13, FontWeight.Normal, P.Text2);
    private Avalonia.Controls.Border _hero;
    private StackPanel _heroText;
    private readonly Border _heroDot = new() { Width = 10, Height = 10, CornerRadius = Ui.RPill, VerticalAlignment = VerticalAlignment.Center };
    private readonly Avalonia.Controls.Border _modeChip = new();

    private readonly WrapPanel _heroMeta = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _modeHint = Ui.T("", 12, FontWeight.Normal, P.Text3);
    private Control _modeSection;
    private Control _connSection;
    private Grid _bottom;               // server card | meters, collapses side by side when narrow
    public static string? LastInfo;

    private StackPanel _center = new();

    // The map is a backdrop: present from first paint, so adding it later
    // cannot reshuffle what is already positioned.
    private readonly WorldMap _map = new() { Margin = new Thickness(-36, -28), ClipToBounds = true };
    /// <summary>
    /// The mode descriptions. ApplyDensity hides them from step 1 on.
    /// </summary>
    private readonly List<Control> _tileDescs = [];
    private Control? _smartCaption;
    /// <summary>
    /// Kept so ApplyDensity can hide the usage card at step 4.
    /// </summary>
    private Border? _statCard;

    // ── compact with live server (the common layout) ───────────
    // The pick rows are updated in place rather than rebuilt on every ping
    // tick: rebuilding destroyed the rows the pointer was resting on, so a
    // press landed on a different Border than the release. Only what differs
    // from what a row already shows is written.

    sealed class Slot
    {
        /// <summary>
        /// A pick row's fixed parts, created once and refilled by Bind.
        /// </summary>
        public readonly Border Row;
        public readonly ContentControl Flag;
        public readonly TextBlock Name;
        public readonly ContentControl Ping;
        /// <summary>
        /// The profile bound to this row. Null means the row is hidden, and the click handler reads
        /// it at click time.
        /// </summary>
        public ProfileItemModel? Item;
        public string Cc = "";
        /// <summary>
        /// Cc and PillSig hold what the row last displayed, so Bind skips writes that would change
        /// nothing.
        /// </summary>
        public string PillSig = "";
        /// <summary>
        /// The pressable wrapper around Row. Its visibility follows whether Item is set.
        /// </summary>
        public Control View;
        /// <summary>
        /// The fixed 34-pixel height keeps a row from changing size as its contents change.
        /// </summary>
        public Slot()
        {
            Row = new Border
            {
                CornerRadius = Ui.RCtl,
                Padding = new Thickness(8, 6),
                Background = Brushes.Transparent,
                Cursor = Ui.Hand,
                Height = 34,
            };
            Flag = new ContentControl();
            Name = Ui.T("", 13.5, FontWeight.Medium, P.Text);
            Ping = new ContentControl { MinWidth = 64, HorizontalContentAlignment = HorizontalAlignment.Right };
        }
    }

    /// <summary>
    /// Cleared on every server-card rebuild. UpdatePicks returns at once while it is empty.
    /// </summary>
    private readonly List<Slot> _slots = [];
    private Border? _pickSep;

    /// <summary>
    /// Set by ActiveRow. UpdateHomePing compares it with the active server before touching
    /// _homePing.
    /// </summary>
    private string? _pingTargetId;
    /// <summary>
    /// Replaced by each ActiveRow call, and updated in place by UpdateHomePing.
    /// </summary>
    private ContentControl _homePing = new();

    /// <summary>
    /// Target of the inline speed test. Any content here hides the usage card.
    /// </summary>
    private readonly ContentControl _speedHost = new();
    private readonly TextBlock _down = Ui.Num(Ui.T("0 B/s", 22, FontWeight.Bold)),
        _up = Ui.Num(Ui.T("0 B/s", 22, FontWeight.Bold)),
        _downTot = Ui.Caption(""),
        _upTot = Ui.Caption(""),
        _today = Ui.Num(Ui.T("", 15, FontWeight.SemiBold));
    private readonly Sparkline _spark = new() { Height = 54 };

    private readonly ContentControl _server = new();
    /// <summary>
    /// Empty forces the next Refresh to rebuild the server card.
    /// </summary>
    private string _lastServerKey = "";

    /// <summary>
    /// While any profile's ping is pending and rows are showing, the current items are kept so the
    /// rows don't reorder mid-round; otherwise the picks are recomputed. Slots beyond the number of
    /// picks are bound to null and hidden. Example: three slots and two picks leave the third
    /// hidden.
    /// </summary>
    private void UpdatePicks()
    {
        if (_slots.Count == 0) return;
        var pinging = SatraCore.I.Profiles.ProfileItems.Any(p => PingEngine.I.Get(p.IndexId).Status == PingStatus.Pending);
        var shown = _slots.Where(s => s.Item is not null).Select(s => s.Item!).ToList();
        // While a ping round runs the rows keep their order; only the values move.
        var picks = pinging && shown.Count > 0 ? shown : Picks();
        for (var i = 0; i < _slots.Count; i++) Bind(_slots[i], i < picks.Count ? picks[i] : null);
        if (_pickSep is not null) _pickSep.IsVisible = picks.Count > 0;
    }

    /// <summary>
    /// Binding null hides the row. The flag is rebuilt only on a new exit country or an empty flag,
    /// the name only when its text differs, and the pill only when delay and pending change. For
    /// example, a 120 ms delay that is not pending gives the signature "120|False".
    /// </summary>
    private static void Bind(Slot s, ProfileItemModel? p)
    {
        s.Item = p;
        s.View.IsVisible = p is not null;
        if (p is null) return;
        var cc = NetBadges.ExitCc(p) ?? "";
        if (cc != s.Cc || s.Flag.Content is null)
        {
            s.Cc = cc;
            s.Flag.Content = NetBadges.FlagView(NetBadges.ExitCc(p), 18);
        }
        var name = Ui.CleanName(p.Remarks);
        if (s.Name.Text != name) s.Name.Text = name;
        var delay = ServersPage.Delay(p);
        var pending = PingEngine.I.Get(p.IndexId).Status == PingStatus.Pending;
        var pillSig = $"{delay}|{pending}";
        if (pillSig != s.PillSig)
        {
            s.PillSig = pillSig;
            s.Ping.Content = ServersPage.PingPill(delay, pending);
        }
    }

    /// <summary>
    /// Up to three quick picks from every profile, keyed by IndexId and rated by delay, with the
    /// active server's id passed along.
    /// </summary>
    private static List<ProfileItemModel> Picks()
    {
        var core = SatraCore.I;
        var all = core.Profiles.ProfileItems.ToList();
        return ConnModes.QuickPicks(all, p => p.IndexId, ServersPage.Delay, core.Active?.IndexId, 3);
    }

    /// <summary>
    /// Without an active server it returns the empty-state card. Otherwise it counts a rebuild,
    /// adds the active row and a change-server button, drops the old pick slots and separator, and
    /// heads the card with ping-all and all-servers actions.
    /// </summary>
    private Control ServerCard(ProfileItemModel? a)
    {
        if (a is null) return NoServerCard();
        PickRebuilds++;
        var body = new StackPanel { Spacing = 0 };

        body.Children.Add(ActiveRow(a));
        _slots.Clear();
        _pickSep = null;
        var change = Ui.Btn(L.S("home_change_server"), Ui.Kind.Tinted, () => SatraShell.I.Go("servers"), "⇄", 12.5);
        change.HorizontalAlignment = HorizontalAlignment.Left;
        change.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(change);

        var head = Ui.Row(Ui.Section(L.S("server")), Ui.H(4,
            Ui.Btn(L.S("ping_all_short"), Ui.Kind.Ghost, () => PingGuard.All([.. SatraCore.I.Profiles.ProfileItems]), "◎", 12),
            Ui.Btn(L.S("all_servers") + "  ›", Ui.Kind.Ghost, () => SatraShell.I.Go("servers"), null, 12)), 12);
        return Ui.Enter(Ui.V(6,
            head,
            Ui.Card(body, pad: new Thickness(16, 12))));
    }

    // ── compact without a selected server ──────────────────────
    private Control NoServerCard()
    {
        // The empty-state card, offering to add a server from the clipboard.
        return Ui.Card(Ui.Row(Ui.V(4,
                Ui.T(L.S("no_server"), 16, FontWeight.SemiBold),
                Ui.Caption(L.S("add_hint"))),
            Ui.Btn(L.S("add_clip"), Ui.Kind.Primary, () => { _ = AddAsync(); }, null, 14),
            12), new Thickness(18, 14));
    }

    // ── one pick row ───────────────────────────────────────────
    // Built once; afterwards only its contents change, and only when what
    // shows there really differs.
    private static Slot NewSlot()
    {
        // Lays out the flag, the trimmed name and the right-aligned ping in a three-column grid.
        // The handlers read s.Item when they fire, so rebinding a slot changes what a click
        // activates without wiring it again.
        var s = new Slot();
        s.Name.TextTrimming = TextTrimming.CharacterEllipsis;
        s.Flag.VerticalAlignment = s.Ping.VerticalAlignment = s.Name.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        s.Name.Margin = new Thickness(10, 0); Grid.SetColumn(s.Name, 1); Grid.SetColumn(s.Ping, 2);
        grid.Children.Add(s.Flag); grid.Children.Add(s.Name); grid.Children.Add(s.Ping);

        s.Row.Child = grid;
        var row = s.Row;
        // A pick row glows on hover and says what a click does.
        row.PointerEntered += (_, _) => row.Background = P.B(P.Fill);
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        row.PointerReleased += (_, _) => { if (s.Item is not null) SatraCore.I.UseAsync(s.Item); };
        ToolTip.SetTip(row, L.S("cm_set_active"));
        s.View = Ui.Pressable(row);
        return s;
    }

    private Avalonia.Controls.Control ActiveRow(ProfileItemModel a)
    {
        // Recorded so that UpdateHomePing updates this row's pill and no other.
        _pingTargetId = a.IndexId;
        var dotFlag = NetBadges.FlagView(NetBadges.ExitCc(a), 26);
        var sub = ServersPage.SubName(a.Subid);

        // Metadata lives under the name as a wrapping pill row, not as
        // inline text that can push or clip the name.
        var details = new List<Control>();
        // Pills for the subscription name, smart connect and quota, in that order, wrapping under
        // the name.
        if (!string.IsNullOrEmpty(sub)) details.Add(Ui.Caption(sub, P.Text3));
        if (VelrelorState.I.SmartConnect) details.Add(Ui.Pill(L.S("smart"), P.Accent, P.AccentSoft, 10.5));
        // No pill for the exit on purpose: the card's flag already names the
        // country.
        // The servers page's quota warning, at the same size, colour and
        // weight; nothing here speaks first and nothing here is louder.
        if (QuotaPill(a.Subid) is { } quota) details.Add(quota);
        var meta = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var c in details)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            c.Margin = new Thickness(0, 1, 8, 1);
            meta.Children.Add(c);
        }
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        dotFlag.VerticalAlignment = VerticalAlignment.Center;
        var info = Ui.V(3,
            Ui.T(Ui.CleanName(a.Remarks), 15.5, FontWeight.SemiBold),
            meta);
        info.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(info, 1);
        body.Children.Add(dotFlag); body.Children.Add(info);
        // A new ping host each time, seeded with the current delay and pending state.
        _homePing = new ContentControl { Content = ServersPage.PingPill(ServersPage.Delay(a), PingEngine.I.Get(a.IndexId).Status == PingStatus.Pending) };
        // On the desktop the explicit action wears its cost where the thumb
        // rests. Same glyph and wording as the server list — one testing
        // story, two surfaces.
        var testBtn = Ui.IconBtn("◎", () => PingGuard.One(a), L.S("ping"), P.Text2, 15);
        var pingCluster = Ui.H(8, _homePing, testBtn);
        return Ui.Row(body, pingCluster, 12);
    }

    /// <summary>The exit is a known Tor node; a click opens the security
    /// page on that finding.</summary>
    private static Control TorBadge()
    {
        // Sets SecurityPage.FocusTor before navigating, so the security page can open on the exit
        // finding.
        var badge = Ui.Pill("⧗  " + L.S("home_tor_exit"), P.Info, P.Fill, 10.5);
        badge.Cursor = Ui.Hand;
        ToolTip.SetTip(badge, L.S("home_tor_exit_tip"));
        AutomationProperties.SetName(badge, L.S("home_tor_exit"));
        badge.PointerReleased += (_, _) =>
        {
            SecurityPage.FocusTor = true;
            SatraShell.I.Go("security");
        };
        return Ui.Pressable(badge);
    }

    /// <summary>
    /// A pill-shaped button that lightens on hover and opens the security page on release.
    /// </summary>
    private Border SecurityButton()
    {
        var host = new Border
        {
            Height = 44, Padding = new Thickness(16, 0), CornerRadius = Ui.RPill,
            Background = P.B(P.Surface), BorderBrush = P.B(P.Separator), BorderThickness = new Thickness(1),
            Cursor = Ui.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.H(8, Ui.T("\u26E8", 15, FontWeight.Normal, P.Info), Ui.T(L.S("security_short"), 13.5, FontWeight.SemiBold)),
        };
        if (host.Child is StackPanel hp)
            foreach (var c in hp.Children) c.VerticalAlignment = VerticalAlignment.Center;
        host.PointerEntered += (_, _) => host.Background = P.B(P.Raised);
        host.PointerExited += (_, _) => host.Background = P.B(P.Surface);
        host.PointerReleased += (_, _) => SatraShell.I.Go("security");
        AutomationProperties.SetName(host, L.S("security_short"));
        return Ui.Pressable(host);
    }

    private Border _secBtn;
    /// <summary>
    /// Refresh compares it with the current phase to detect the move into On.
    /// </summary>
    private v2rayN.Desktop.Velrelor.Services.ConnPhase _lastPhase;

    /// <summary>The strip is the mode control; the caption beside it always
    /// carries a sentence about what the highlighted mode does to the
    /// connection.</summary>
    private void PaintStrip()
    {
        // The hint follows the current profile on every call. The tiles are rebuilt only when the
        // signature changes, and the closing ApplyDensity sizes the new tiles.
        var tun = VelrelorState.I.Mode == "tun";
        var cur = ProfileModes.Normalize(VelrelorState.I.Profile);
        _modeHint.Text = L.S("mode_" + cur + "_d");
        // Concatenates the profile, the tun flag as "True" or "False", and the language.
        var sig = cur + tun + L.Lang;
        if (sig == _stripSig) return;
        _stripSig = sig;
        _modesStrip.Children.Clear();
        _modeInfos.Clear();
        _modeTiles.Clear();
        // Glyph above, name below, always an equal tile.
        foreach (var (id, _) in ModeGlyphs)
        {
            // Selected tiles get a tint and a thicker, coloured border. Tiles that are unavailable
            // in this mode drop to 40% opacity and an arrow cursor.
            var sel = id == cur;
            var ok = ProfileModes.Available(id, tun);
            var mc = Color.Parse(ProfileModes.Color(id));
            // The info badge is visible only on the selected tile, or on a tile under the pointer,
            // with a 150 ms fade.
            var info = new Border
            {
                Width = 18, Height = 18, CornerRadius = Ui.RPill,
                Background = P.B(P.Lerp(P.Surface, mc, sel ? 0.30 : 0.14)),
                Cursor = new Cursor(StandardCursorType.Help), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 5, 0),
                Opacity = sel ? 1 : 0,
                Child = new TextBlock { Text = "!", FontSize = 10.5, FontWeight = FontWeight.Bold,
                    Foreground = P.B(mc), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center },
            };
            info.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) }];
            ToolTip.SetTip(info, L.F("mode_info", L.S("mode_" + id)));
            AutomationProperties.SetName(info, L.F("mode_info", L.S("mode_" + id)));
            // Marking the event handled makes the tile panel's own release handler return early,
            // so opening the info sheet never also switches mode.
            info.PointerReleased += (_, e) => { e.Handled = true; ModeInfo(id); };
            var glyph = Ui.T(ProfileModes.Emoji(id), 17, FontWeight.Normal, P.Text);
            var name = Ui.T(L.S("mode_" + id), 12.5, sel ? FontWeight.SemiBold : FontWeight.Medium, sel ? P.Text : P.Text2);
            glyph.HorizontalAlignment = name.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = name.VerticalAlignment = VerticalAlignment.Center;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var content = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { glyph, name } };
            var tile = new Border
            {
                Height = 58, CornerRadius = Ui.RCtl, Child = content,
                Background = P.B(sel ? P.Lerp(P.Surface, mc, 0.16) : P.Surface),
                BorderBrush = P.B(sel ? P.Lerp(P.Surface, mc, 0.7) : P.Separator),
                BorderThickness = new Thickness(sel ? 1.5 : 1),
                Transitions = [new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(180) }],
            };
            _modeTiles.Add(tile);
            _modeInfos.Add(info);
            var tilePanel = new Panel { Margin = new Thickness(4, 0), Cursor = ok ? Ui.Hand : new Cursor(StandardCursorType.Arrow),
                Opacity = ok ? 1 : 0.40, Children = { tile, info } };
            tilePanel.PointerEntered += (_, _) =>
            {
                info.Opacity = 1;
                // Only unselected tiles that are available tint on hover.
                if (!sel & ok) tile.Background = P.B(P.Lerp(P.Surface, mc, 0.07));
            };
            tilePanel.PointerExited += (_, _) =>
            {
                info.Opacity = sel ? 1 : 0;
                if (!sel) tile.Background = P.B(P.Surface);
            };
            ToolTip.SetTip(tile, ok ? L.S("mode_" + id + "_d")
                : L.S("gate_tun") + " — " + L.S("mode_gate_d"));
            AutomationProperties.SetName(tilePanel, L.S("mode_" + id));
            // A click needs the window open and somebody watching; the
            // inspector's route into the same activation is ActivateMode()
            // below, and it exercises exactly what the tile does.
            tilePanel.PointerReleased += (_, e) =>
            {
                if (e.Handled) return;
                // An unavailable tile only posts a notice. Clicking the current mode does nothing.
                if (!ok) { SatraCore.I.Notify(L.S("gate_tun")); return; }
                if (id == ProfileModes.Normalize(VelrelorState.I.Profile)) return;
                ActivateMode(id);
            };
            _modesStrip.Children.Add(Ui.Pressable(tilePanel));
        }
        ApplyDensity(_density);
    }

    /// <summary>Pick a mode the way the tile does.</summary>
    public void ActivateMode(string id)
    {
        // Records LastActivation as "id:key1,key2", overlays a card on the host, and animates its
        // checklist, then asks the core to switch the profile without awaiting it, so the
        // animation runs alongside the switch. Example with three changes: the rows appear at 260,
        // 460 and 660 ms, and their ticks fill 160 ms later. The title switches at settles = 260 +
        // 3 × 200 + 250 = 1110 ms, the card fades at 2610 ms and is removed at 2960 ms.
        var tun = VelrelorState.I.Mode == "tun";
        var changes = ProfileModes.Changes(id, tun);
        LastActivation = id + ":" + string.Join(",", changes.Select(c => c.Item1));
        // One sentence naming the mode, then a checklist whose lines arrive
        // one after another before the card fades away.
        var mcol = Color.Parse(ProfileModes.Color(id));
        var title = Ui.T(L.F("mode_applying", L.S("mode_" + id)), 15, FontWeight.SemiBold);
        var glyph = new Border { Width = 34, Height = 34, CornerRadius = Ui.RPill, Background = P.B(P.Lerp(P.Raised, mcol, 0.25)),
            Child = new TextBlock { Text = ProfileModes.Emoji(id), FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        title.VerticalAlignment = VerticalAlignment.Center;
        var rows = new StackPanel { Spacing = 7, Margin = new Thickness(0, 10, 0, 0) };
        var ticks = new List<(Border Tick, Control Row)>();
        foreach (var (key, arg) in changes)
        {
            var tick = new Border { Width = 18, Height = 18, CornerRadius = Ui.RPill, Background = P.B(P.Fill),
                Child = Ui.T("✓", 10.5, FontWeight.Bold, P.Bg), VerticalAlignment = VerticalAlignment.Center,
                Transitions = [new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(200) }] };
            if (tick.Child is TextBlock tt) { tt.HorizontalAlignment = HorizontalAlignment.Center; tt.VerticalAlignment = VerticalAlignment.Center; tt.Opacity = 0; }
            // A change with an argument fills it into the text, and one without uses the key's
            // text alone.
            var name = Ui.T(arg is null ? L.S(key) : L.F(key, arg), 13, FontWeight.Medium, P.Text2);
            name.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.H(10, tick, name);
            // Every row starts transparent, and a timer below fades it in.
            row.Opacity = 0;
            row.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(260) }];
            ticks.Add((tick, row));
            rows.Children.Add(row);
        }
        // When not connected, the caption notes that the change takes effect on the next connect.
        var sub = Ui.Caption(SatraCore.I.Phase == ConnPhase.On ? "" : L.S("mode_applies_next"), P.Text3);
        sub.Margin = new Thickness(0, 10, 0, 0);
        var card = new Border
        {
            Width = 340, Padding = new Thickness(22, 18), CornerRadius = new CornerRadius(20),
            Background = P.B(P.Raised), BorderBrush = P.B(P.Lerp(P.Raised, mcol, 0.45)), BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 24 60 0 #AA000000"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = Ui.V(0, Ui.H(12, glyph, title), rows, sub),
            Opacity = 0, RenderTransform = TransformOperations.Parse("scale(0.96)"),
            Transitions =
            [
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(240) },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(320), Easing = new CubicEaseOut() },
            ],
        };
        // With no host yet, the card never shows, but the timers and the profile switch still run.
        _host?.Children.Add(card);
        // The 16 ms delay lets the starting opacity of 0 and scale of 0.96 apply first, so the
        // change animates instead of jumping.
        DispatcherTimer.RunOnce(() => { card.Opacity = 1; card.RenderTransform = TransformOperations.Parse("scale(1)"); },
            TimeSpan.FromMilliseconds(16));
        for (var k = 0; k < ticks.Count; k++)
        {
            var (tick, row) = ticks[k];
            DispatcherTimer.RunOnce(() =>
            {
                row.Opacity = 1;
                DispatcherTimer.RunOnce(() =>
                {
                    tick.Background = P.B(mcol);
                    if (tick.Child is TextBlock tt) tt.Opacity = 1;
                }, TimeSpan.FromMilliseconds(160));
            }, TimeSpan.FromMilliseconds(260 + k * 200));
        }
        var settles = 260 + ticks.Count * 200 + 250;
        DispatcherTimer.RunOnce(() => { title.Text = L.F("mode_on", L.S("mode_" + id)); title.Foreground = P.B(mcol); },
            TimeSpan.FromMilliseconds(settles));
        DispatcherTimer.RunOnce(() =>
        {
            card.Opacity = 0; card.RenderTransform = TransformOperations.Parse("scale(0.98)");
        }, TimeSpan.FromMilliseconds(settles + 1500));
        // Removed 350 ms after the fade starts, once the 320 ms scale transition has finished.
        DispatcherTimer.RunOnce(() => _host?.Children.Remove(card), TimeSpan.FromMilliseconds(settles + 1850));
        SatraCore.I.SetProfileAsync(id);
    }

    /// <summary>
    /// Opens a sheet describing a mode: a header, pros and cons cards, a list of the settings it
    /// touches with each one's state, and notes about tun and availability. LastInfo records
    /// "id:key1,key2".
    /// </summary>
    public static void ModeInfo(string id)
    {
        var tun = VelrelorState.I.Mode == "tun";
        var mcol = Color.Parse(ProfileModes.Color(id));
        var details = ProfileModes.Details(id, tun);
        LastInfo = id + ":" + string.Join(",", details.Select(d => d.Key));
        var head = Ui.H(12,
            new Border { Width = 44, Height = 44, CornerRadius = Ui.RPill, Background = P.B(P.Lerp(P.Surface, mcol, 0.25)),
                Child = new TextBlock { Text = ProfileModes.Emoji(id), FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
            Ui.V(2, Ui.T(L.S("mode_" + id), 17, FontWeight.SemiBold, mcol), Ui.Caption(L.S("mode_" + id + "_d"), P.Text2)));

        var list = new StackPanel();
        var first = true;
        foreach (var d in details)
        {
            // Separators go only between rows, never above the first.
            if (!first) list.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0) });
            first = false;
            // On shows green, Off shows grey, and any other state shows the mode's colour as a
            // value the mode sets.
            var (st, col) = d.State switch
            {
                ProfileModes.Act.On => ("act_on", P.Success),
                ProfileModes.Act.Off => ("act_off", P.Text2),
                _ => ("act_set", mcol),
            };
            var why = Ui.T(L.S(d.Why), 12.5, FontWeight.Normal, P.Text2);
            why.TextWrapping = TextWrapping.Wrap;
            var value = Ui.T(Ui.Ltr(d.Value), 11, FontWeight.Normal, P.Text3);
            value.FontFamily = new Avalonia.Media.FontFamily("monospace");
            value.TextWrapping = TextWrapping.Wrap;
            list.Children.Add(new Border
            {
                Padding = new Thickness(14, 11),
                Child = Ui.V(4,
                    Ui.Row(Ui.T(L.S(d.Key), 13.5, FontWeight.SemiBold), Ui.Pill(L.S(st), col, P.Lerp(P.Surface, col, 0.16), 10.5), 12),
                    value,
                    why),
            });
        }
        if (details.Count == 0)
            list.Children.Add(new Border
            {
                Padding = new Thickness(14, 14),
                Child = Ui.T(L.S("mode_info_none"), 13, FontWeight.Normal, P.Text2),
            });

        // Reads lines for j = 1, 2, ... while L.Has accepts the key "{kind}_{id}_{j}", stopping at
        // the first gap. For example, pro_game_1 and pro_game_2 present with pro_game_3 absent
        // gives two lines.
        Control ProsConsCard(string kind, Color col, string glyph)
        {
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(Ui.T(L.S("mode_" + kind + "s"), 12, FontWeight.SemiBold, col));
            for (var j = 1; L.Has($"{kind}_{id}_{j}"); j++)
            {
                var line = Ui.T(L.S($"{kind}_{id}_{j}"), 12.5, FontWeight.Normal, P.Text);
                line.TextWrapping = TextWrapping.Wrap;
                var dash = Ui.T(glyph, 12, FontWeight.Bold, col);
                dash.Width = 14;
                var row = new DockPanel();
                DockPanel.SetDock(dash, Dock.Left);
                row.Children.Add(dash);
                row.Children.Add(line);
                body.Children.Add(row);
            }
            return new Border
            {
                Background = P.B(P.Lerp(P.Surface, col, 0.07)), BorderBrush = P.B(P.Lerp(P.Surface, col, 0.30)),
                BorderThickness = new Thickness(1), CornerRadius = Ui.RCard, Padding = new Thickness(14, 12),
                Child = body,
            };
        }

        var prosCons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        var pros = ProsConsCard("pro", P.Success, "+");
        var cons = ProsConsCard("con", P.Warning, "−");
        Grid.SetColumn(cons, 2);
        prosCons.Children.Add(pros);
        prosCons.Children.Add(cons);

        var sheetBody = new List<Control> { head,
            prosCons,
            Ui.Section(L.S("mode_settings")),
            new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = list } };

        // Outside tun, a caption is added when the tun variant would list more settings.
        if (!tun && ProfileModes.Details(id, true).Count > details.Count) sheetBody.Add(Ui.Caption(L.S("mode_info_tun"), P.Text3));
        if (!ProfileModes.Available(id, tun)) sheetBody.Add(Ui.Caption(L.S("gate_tun"), P.Warning));
        var note = Ui.Caption(L.S("mode_info_note"), P.Text3);
        note.TextWrapping = TextWrapping.Wrap;
        sheetBody.Add(note);

        // The sheet's content scrolls within a maximum of 520 pixels.
        SatraShell.I.Sheet(L.F("mode_info", L.S("mode_" + id)), new ScrollViewer { MaxHeight = 520, Content = Ui.V(12, [.. sheetBody]) }, 520);
    }

    /// <summary>The detail that makes a subscription's warning hard to miss:
    /// which one has nearly run out, without opening anything. On the servers
    /// page the same rule paints the whole group; here it names the one that
    /// matters. Absent when the subscription reported no quota at all.</summary>
    static Control? QuotaPill(string? subId)
    {
        // Returns null with no subscription id, no stored record, or neither a total nor an
        // expiry. Otherwise Describe yields a fraction, a size text and a days text; the colour
        // comes from the fraction, and only the non-empty texts are joined with a dot.
        if (subId is null || !VelrelorState.I.Subs.TryGetValue(subId, out var m)
            || (m.Total <= 0 && m.Expire <= 0)) return null;
        var (frac, size, days) = SubInfo.Describe(m);
        var col = P.Level(frac);
        return Ui.Pill(
            string.Join(" · ", new[] { size, days }.Where(x => !string.IsNullOrEmpty(x))),
            col, P.Lerp(P.Surface, col, 0.15), 10.5);
    }
}
