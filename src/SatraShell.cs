/*
 * Builds the app window's layout: a fixed-width sidebar of navigation items and a content area
 * that stacks a connection glow, the current page and an overlay layer for toasts and sheets. The
 * constructor registers each page under a key, shows "home", then subscribes to the core's Changed
 * and Toast events, posting both onto the UI thread. OnCoreChanged fades the glow, repaints every
 * logo in the static Logos list and refreshes only the current page. Sheets record their close
 * actions in _sheets, and the count of that list decides whether the overlay catches clicks.
 * Prompt builds on Sheet and completes a task with the typed text or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor;

/// <summary>Sidebar, content host, overlays.</summary>
public class SatraShell : Grid
{
    /// <summary>
    /// Set to the newest shell at the start of its constructor.
    /// </summary>
    public static SatraShell? I { get; private set; }
    public Avalonia.Controls.Window Window { get; }

    readonly ContentControl _host = new();
    /// <summary>
    /// Starts click-through so the page underneath stays usable; it becomes hit-testable only while
    /// an action toast or a sheet is shown.
    /// </summary>
    readonly Panel _overlay = new() { IsHitTestVisible = false };
    readonly StackPanel _nav = new() { Spacing = 4 };
    /// <summary>
    /// Held at opacity 0 or 1 by OnCoreChanged; the transition set in the constructor turns that
    /// switch into a 700 ms fade.
    /// </summary>
    readonly Border _connectGlow = new() { IsHitTestVisible = false, Opacity = 0 };
    readonly Dictionary<string, IPage> _pages = new();
    readonly Dictionary<string, Border> _navItems = new();
    /// <summary>
    /// Empty until Go("home") runs, so an OnCoreChanged before then finds no page to refresh.
    /// </summary>
    string _current = "";
    /// <summary>
    /// Close actions of the open sheets, newest last; each close removes itself, so the count is
    /// the number of sheets still up.
    /// </summary>
    readonly List<Action> _sheets = new();

    /// <summary>
    /// Path coordinates fit the 108×108 canvas built in Logo, and the Viewbox there scales them to
    /// any requested size.
    /// </summary>
    const string Shield = "F0 M54,26 C61,31 68,34 76,35 L76,50 C76,65 67,75 54,82 C41,75 32,65 32,50 L32,35 C40,34 47,31 54,26 Z M54,41 L71,55.5 L67.6,59.3 L54,47.6 L40.4,59.3 L37,55.5 Z M50.4,57 A3.6,3.6 0 1 1 56.9,59.1 L54,73 L51.1,59.1 A3.6,3.6 0 0 1 50.4,57 Z";

    /// <summary>
    /// Returns null for a key that AddNav never registered.
    /// </summary>
    public IPage? Page(string key) => _pages.GetValueOrDefault(key);

    public SatraShell(Avalonia.Controls.Window window)
    {
        I = this;
        // Logos is static, so clearing it stops the previous shell's logos from being repainted by
        // this one.
        Logos.Clear();
        Window = window;
        FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Background = P.B(P.Bg);

        // The sidebar takes 232 px and the content area takes the rest.
        ColumnDefinitions = new ColumnDefinitions("232,*");

        // Sidebar
        var side = new Border
        {
            Background = P.B(Color.Parse("#0E0E11")),
            Padding = new(14, 22, 14, 16),
            BorderBrush = P.B(P.Separator),
            BorderThickness = new(0, 0, 1, 0),
        };
        var sideContent = new StackPanel
        {
            Spacing = 22,
            Children = { Ui.H(10, Logo(34), Ui.T("SatraN", 20, FontWeight.Bold)), _nav },
        };
        // The star row holds the logo and nav, and the Auto row keeps the version stamp pinned to
        // the bottom.
        var sideStack = new Grid { RowDefinitions = new("*,Auto") };
        sideStack.Children.Add(sideContent);
        var stamp = Ui.Caption($"v{Services.Identity.Version} · " + Services.Identity.Os, P.Text3);
        Grid.SetRow(stamp, 1);
        sideStack.Children.Add(stamp);
        side.Child = sideStack;
        Children.Add(side);

        // Content area = page host + app-wide connection glow/overlay
        var content = new Grid();
        // The gradient is centred on the top edge and keeps one colour while its alpha falls from
        // 0x40 to 0, so the glow fades out downward.
        _connectGlow.Background = new RadialGradientBrush
        {
            Center = new(0.5, 0, RelativeUnit.Relative),
            GradientOrigin = new(0.5, 0, RelativeUnit.Relative),
            RadiusX = new(0.9, RelativeUnit.Relative),
            RadiusY = new(0.9, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#4032D768"), 0), new GradientStop(Color.Parse("#0032D768"), 1) },
        };
        _connectGlow.Transitions = new() { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(700), Easing = new CubicEaseInOut() } };
        // Child order sets the stacking: glow behind the page host, overlay above both.
        content.Children.Add(_connectGlow);
        content.Children.Add(_host);
        content.Children.Add(_overlay);
        Grid.SetColumn(content, 1);
        Children.Add(content);

        AddNav("home", "◉", new Pages.HomePage());
        AddNav("servers", "≡", new Pages.ServersPage());
        AddNav("subs", "▣", new Pages.SubsPage());
        AddNav("usage", "▥", new Pages.UsagePage());
        AddNav("security", "🔒", new Pages.SecurityPage());
        AddNav("logs", "☰", new Pages.LogsPage());
        AddNav("settings", "⚙\uFE0E", new Pages.SettingsPage());
        // Runs after every AddNav because Go indexes _pages directly and would throw on a missing
        // key.
        Go("home");

        // Core events may fire off the UI thread; Post moves the work onto it. A later shell (a
        // language switch builds one) unhooks this one, so only the shown shell refreshes and toasts.
        Action changed = () => Avalonia.Threading.Dispatcher.UIThread.Post(OnCoreChanged);
        Action<string> toast = m => Avalonia.Threading.Dispatcher.UIThread.Post(() => Toast(m));
        var core = Services.SatraCore.I;
        // Removes the previous shell's handlers before adding this one's, so each event is handled
        // once.
        _unhook?.Invoke();
        core.Changed += changed;
        core.Toast += toast;
        _unhook = () => { core.Changed -= changed; core.Toast -= toast; };
        // The first sync, so the glow and the logos match the phase the core is already in.
        OnCoreChanged();
    }

    static readonly List<Border> Logos = new();
    /// <summary>Takes the newest shell's core handlers off again.</summary>
    static Action? _unhook;

    /// <summary>The app mark: a shield with a rocket inset. The shield's gradient is told
    /// to match the connection: orange while idle, green once connected.</summary>
    public static Border Logo(double size)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(Shield),
            Transitions = new() { new BrushTransition { Property = Shape.FillProperty, Duration = TimeSpan.FromMilliseconds(600) } },
        };
        // The canvas size matches the 108-unit path data, and the Viewbox scales both to the
        // requested size.
        var canvas = new Canvas { Width = 108, Height = 108, Children = { path } };
        var logo = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new(size * 24 / 108),
            ClipToBounds = true,
            FlowDirection = FlowDirection.LeftToRight,
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0, RelativeUnit.Relative),
                EndPoint = new(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#1E1E21"), 0), new GradientStop(Color.Parse("#121214"), 1) },
            },
            Child = new Viewbox { Child = canvas },
        };
        // With no core instance yet, the comparison is false and the logo starts idle.
        PaintLogo(logo, Services.SatraCore.I?.Phase == Services.ConnPhase.On);
        // Kept in the static list so OnCoreChanged can repaint it on later phase changes.
        Logos.Add(logo);
        return logo;
    }

    static void PaintLogo(Border b, bool on)
    {
        // Returns without painting unless the border holds exactly Viewbox → Canvas → one Path,
        // the shape that Logo builds.
        if (b.Child is not Viewbox { Child: Canvas canvas } || canvas.Children.Count != 1
            || canvas.Children[0] is not Avalonia.Controls.Shapes.Path path) return;
        // A fresh brush on each call, so the Fill transition on the path animates between the two
        // palettes over 600 ms.
        path.Fill = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Relative),
            EndPoint = new(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse(on ? "#4ADE80" : "#FF9A1A"), 0),
                new GradientStop(Color.Parse(on ? "#16A34A" : "#FF4D00"), 1),
            },
        };
    }

    void OnCoreChanged()
    {
        _connectGlow.Opacity = Services.SatraCore.I.Phase == Services.ConnPhase.On ? 1 : 0;
        foreach (var b in Logos) PaintLogo(b, Services.SatraCore.I.Phase == Services.ConnPhase.On);
        // Pages that are not shown are not refreshed here; Go refreshes a page when it is opened.
        if (_pages.TryGetValue(_current, out var p)) p.Refresh();
    }

    void AddNav(string key, string glyph, IPage page)
    {
        // A repeated key replaces the earlier page in _pages and the earlier item in _navItems.
        _pages[key] = page;
        // Labels come from L.S() rather than the key.
        var label = Ui.T(L.S(key), 14.5, FontWeight.Medium, P.Text2);
        var icon = Icons.Make(glyph, 18, P.Text3);
        icon.Width = 18;  // a fixed lane, so labels start on the same line whatever the glyph
        icon.Margin = new(2, 0);
        var item = new Border
        {
            CornerRadius = Ui.RCtl,
            Padding = new(12, 10),
            Child = Ui.H(10, icon, label),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Transitions = new() { new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(180) } },
        };
        // The hover tint is skipped for the current item so its selected background stays.
        item.PointerEntered += (_, _) => { if (_current != key) item.Background = P.B(P.Fill, 0.5); };
        item.PointerExited += (_, _) => { if (_current != key) item.Background = Brushes.Transparent; };
        item.PointerReleased += (_, _) => Go(key);
        // Go casts each item's child to a StackPanel with the icon at index 0 and the label at
        // index 1, so the Ui.H order here must not change.
        _navItems[key] = Ui.Pressable(item);
        _nav.Children.Add(item);
    }

    public void Go(string key)
    {
        // Iterates over a copy because each close removes itself from _sheets during the loop.
        foreach (var close in _sheets.ToList()) close();   // never leave a sheet open behind a new page
        foreach (var (k, item) in _navItems)
        {
            var on = k == key;
            item.Background = on ? P.B(P.AccentSoft) : Brushes.Transparent;
            var sp = (StackPanel)item.Child!;
            Icons.SetFg(sp.Children[0], P.B(on ? P.Accent : P.Text3));
            ((TextBlock)sp.Children[1]).Foreground = P.B(on ? P.Text : P.Text2);
            ((TextBlock)sp.Children[1]).FontWeight = on ? FontWeight.SemiBold : FontWeight.Medium;
        }
        // Set before Refresh so that hover handlers and OnCoreChanged already treat the new key as
        // current.
        _current = key;
        var page = _pages[key];
        page.Refresh();
        _host.Content = Ui.Enter(page.View, 0);
    }

    // ── Overlays ─────────────────────────────────────────────────────────────

    public void Toast(string msg, string action, Action onAction, double secs = 5)
    {
        // Declared first so the button's lambda can capture it; a click runs onAction and removes
        // the toast at once, without waiting for the timer.
        Border? t = null;
        var actionButton = Ui.Btn(action, Ui.Kind.Tinted, () => { onAction(); if (t != null) _overlay.Children.Remove(t); }, null, 12.5);
        t = new Border
        {
            Background = P.B(P.Raised),
            CornerRadius = Ui.RPill,
            Padding = new(18, 6, 6, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 28),
            BoxShadow = BoxShadows.Parse("0 10 30 0 #66000000"),
            Child = Ui.H(14, Ui.T(msg, 13.5, FontWeight.Medium), actionButton),
        };
        _overlay.Children.Add(Ui.Enter(t));
        // Needed so the action button can be clicked; the removal timer restores click-through
        // unless a sheet is still open.
        _overlay.IsHitTestVisible = true;
        // The toast fades at secs and is removed 400 ms later; with the default 5, it fades at 5 s
        // and is gone at 5.4 s.
        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            t.Opacity = 0;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => { _overlay.Children.Remove(t); _overlay.IsHitTestVisible = _sheets.Count > 0; }, TimeSpan.FromMilliseconds(400));
        }, TimeSpan.FromSeconds(secs));
    }

    public void Toast(string msg)
    {
        var toast = new Border
        {
            Background = P.B(P.Raised),
            CornerRadius = Ui.RPill,
            Padding = new(18, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 28),
            BoxShadow = BoxShadows.Parse("0 10 30 0 #66000000"),
            Child = Ui.T(msg, 13.5, FontWeight.Medium),
        };
        // This plain toast leaves the overlay's hit-testing as it is, so it never blocks clicks;
        // it fades at 2.6 s and is removed 400 ms later.
        _overlay.Children.Add(Ui.Enter(toast));
        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            toast.Opacity = 0;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => _overlay.Children.Remove(toast), TimeSpan.FromMilliseconds(400));
        }, TimeSpan.FromSeconds(2.6));
    }

    public Action Sheet(string title, Control body, double width = 560)
    {
        // The backdrop covers the whole content area at 55 % black, and releasing the pointer on
        // it closes the sheet.
        var backdrop = new Border { Background = P.B(Avalonia.Media.Colors.Black, 0.55) };
        var panel = new Border
        {
            Background = P.B(P.Surface),
            CornerRadius = new(22),
            Padding = new(22, 18),
            Width = width,
            MaxHeight = 660,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 24 70 0 #99000000"),
        };
        var host = new Grid();
        // close is a local function declared below, so it can be referenced here before it is
        // defined.
        var hdr = Ui.Row(Ui.T(title, 19, FontWeight.Bold), Ui.IconBtn("✕", () => close()), 12);
        panel.Child = new DockPanel
        {
            Children = { WithDock(hdr, Dock.Top), new ScrollViewer { Content = body, Margin = new(0, 12, 0, 0) } }
        };
        backdrop.PointerReleased += (_, _) => close();
        host.Children.Add(backdrop);
        host.Children.Add(panel);
        _overlay.IsHitTestVisible = true;
        _overlay.Children.Add(Ui.Enter(host));
        // Fades the host at once and removes it 250 ms later; hit-testing is recomputed right away
        // so the overlay stops catching clicks when no sheet remains.
        void close()
        {
            _sheets.Remove(close);
            host.Opacity = 0;
            _overlay.IsHitTestVisible = _sheets.Count > 0;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => _overlay.Children.Remove(host), TimeSpan.FromMilliseconds(250));
        }
        // Registered so that Go, on a page change, closes it too.
        _sheets.Add(close);
        return close;
    }
    static Control WithDock(Control c, Dock d) { DockPanel.SetDock(c, d); return c; }

    /// <summary>A single-field sheet. Anything that needs a name or an address — a profile,
    /// a route, a subscription — goes through here, so they all present and dismiss the
    /// same way: a dimmed backdrop, focus in the field, ✕ out.</summary>
    public Task<string?> Prompt(string title, string watermark, bool secret = false)
    {
        var tcs = new TaskCompletionSource<string?>();
        var box = Ui.Input(watermark);
        if (secret) box.PasswordChar = '•';
        // A no-op placeholder so the button lambdas can capture the variable before Sheet returns
        // the real close action.
        Action close = () => { };
        // TrySetResult lets only the first answer count; the null from the later detach is
        // ignored.
        var save = Ui.Btn(L.S("save"), Ui.Kind.Primary, () => { tcs.TrySetResult(box.Text); close(); });
        var cancel = Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => { tcs.TrySetResult(null); close(); });
        close = Sheet(title, Ui.V(14, box, Ui.H(10, save, cancel)), 420);
        // Focus is requested only once the box is in the visual tree.
        box.AttachedToVisualTree += (_, _) => box.Focus();   // attached late, so the caret lands after the slide-in
        // Closed any other way (✕, the backdrop, another page), the sheet answers null once it leaves the tree.
        box.DetachedFromVisualTree += (_, _) => tcs.TrySetResult(null);
        return tcs.Task;
    }

    public async Task Copy(string text)
    {
        await v2rayN.Desktop.Common.AvaUtils.SetClipboardData(Window, text);
        // The toast is shown only after the clipboard write has been awaited.
        Toast(L.S("copied"));
    }

    /// <summary>The OS clipboard, as text.</summary>
    public Task<string?> ClipboardText()
        => v2rayN.Desktop.Common.AvaUtils.GetClipboardData(Window);
}
