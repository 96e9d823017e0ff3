/*
 * Builds a usage screen with four parts: summary figures and two bar charts for the last 7 or 30
 * days, a searchable ranked list of configs, apps or sites, a live list of connections polled
 * every 2 seconds, and the local limits with add, top-up, toggle and delete controls. Refresh
 * redraws the charts and then calls BuildLimits, BuildTop and RefreshLiveAsync. Each list keeps a
 * signature string in _topSig, _liveSig or _limSig. The numbers in a signature are coarsened by
 * bit shifts, so a list is only rebuilt once a visible value changes. Blocking or unblocking saves
 * a limit, clears those signatures and rebuilds every list, so buttons and colours change at once.
 */
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Satra;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>
/// Implements IPage by exposing _root as View. All fixed controls are created once in the
/// constructor. The three list panels are cleared and refilled by the Build methods.
/// </summary>
public class UsagePage : IPage
{
    private readonly Grid _root;
    private readonly StackPanel _body;
    /// <summary>
    /// _data charts bytes per day and _hours charts hours online per day, both for the range chosen
    /// in _days.
    /// </summary>
    private readonly BarChart _data, _hours;
    private readonly TextBlock _sumDown, _sumUp, _sumTotal, _sumHours;
    private readonly StackPanel _limits, _live, _top;
    private TextBox? _search;
    /// <summary>
    /// 'c' for configs, 'a' for apps, 'd' for sites. It is set by the _kindSeg callback, and
    /// BuildTop branches on it.
    /// </summary>
    private char _topKind = 'c';
    /// <summary>
    /// Range of the ranked list: 1, 7 or 30 days. It is independent of _days, which drives the
    /// charts and summary.
    /// </summary>
    private int _topDays = 7;
    /// <summary>
    /// Last rendered signature of the ranked list. Both signature forms start with the kind
    /// character, so the first BuildTop never matches this empty value.
    /// </summary>
    private string _topSig = "";
    private SlideSegmented? _kindSeg;
    private readonly Border _topHost;
    /// <summary>
    /// Chart and summary range, set to 7 or 30 by the two header segments.
    /// </summary>
    private int _days = 7;
    private readonly Border _seg7, _seg30;
    private readonly DispatcherTimer _liveTimer;
    /// <summary>
    /// Cumulative up/down bytes per live key from the previous poll, used to turn cumulative
    /// counters into rates. It is replaced wholesale on every successful poll.
    /// </summary>
    private Dictionary<string, (ulong Up, ulong Down)> _prevSnap = new();
    /// <summary>
    /// MinValue means no earlier sample exists yet, and RefreshLiveAsync treats that as the first
    /// poll.
    /// </summary>
    private DateTime _prevAt = DateTime.MinValue;
    private string _liveSig = "", _limSig = "";

    public Control View => _root;

    public UsagePage()
    {
        _root = new Grid { Margin = new Thickness(36, 28, 36, 0), RowDefinitions = new RowDefinitions("Auto,*") };
        _body = new StackPanel { Spacing = 14, Margin = new Thickness(0, 18, 0, 28) };

        // Makes one header segment that stores its day count in _days and refreshes the page.
        // Refresh later restyles the returned Border and its text to mark the selection.
        Border Seg(string t, int k)
        {
            var b = new Border { CornerRadius = Ui.RPill, Padding = new Thickness(14, 6), Cursor = new Cursor(StandardCursorType.Hand), Child = Ui.T(t, 13, FontWeight.SemiBold) };
            var p = Ui.Pressable(b);
            p.PointerReleased += (_, _) => { _days = k; Refresh(); };
            return p;
        }

        var header = Ui.Row(Ui.Title(L.S("usage")),
            new Border { Background = P.B(P.Fill), CornerRadius = Ui.RPill, Padding = new Thickness(3), Child = Ui.H(2, _seg7 = Seg(L.S("last7"), 7), _seg30 = Seg(L.S("last30"), 30)) }, 12);
        _root.Children.Add(header);

        _data = new BarChart { BarColor = P.Accent, Format = Ui.Bytes };
        _hours = new BarChart { BarColor = P.Info, Height = 120, Format = v => $"{v:0.#} h" };
        _sumDown = Ui.Num(Ui.T("", 22, FontWeight.Bold));
        _sumUp = Ui.Num(Ui.T("", 22, FontWeight.Bold));
        _sumTotal = Ui.Num(Ui.T("", 22, FontWeight.Bold));
        _sumHours = Ui.Num(Ui.T("", 22, FontWeight.Bold));

        var sum = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        sum.Children.Add(Stat(L.S("download"), _sumDown, 0));
        sum.Children.Add(Stat(L.S("upload"), _sumUp, 1));
        sum.Children.Add(Stat(L.S("total"), _sumTotal, 2));
        // Only the first space-separated word of the localized hours_per_day text is used as this
        // column's caption.
        sum.Children.Add(Stat(L.S("hours_per_day").Split(' ')[0], _sumHours, 3));
        _body.Children.Add(Ui.Card(sum, new Thickness(20, 16), null));

        _limits = new StackPanel { Spacing = 0 };
        _live = new StackPanel { Spacing = 0 };
        _top = new StackPanel { Spacing = 0 };
        _topHost = new Border { MinHeight = 120 };
        _search = Ui.Input(L.S("search_usage"));
        _search.Width = 220;
        // Typing rebuilds without force. The query is part of the signature, so a changed query
        // still redraws and an unchanged one is skipped.
        _search.TextChanged += (_, _) => BuildTop();
        // Segment index 0, 1, 2 maps to kinds 'c', 'a', 'd'. SwapTop then forces a rebuild with a
        // fade.
        _kindSeg = new SlideSegmented(new[] { L.S("top_configs"), L.S("top_apps"), L.S("top_sites") }, 0,
                i => { _topKind = i == 0 ? 'c' : i == 1 ? 'a' : 'd'; SwapTop(); }) { Width = 330, HorizontalAlignment = HorizontalAlignment.Left };
        // Starts at index 1, which matches the initial _topDays of 7. The indexes map to 1, 7 and
        // 30 days.
        var rangeSeg = new SlideSegmented(new[] { L.S("today"), L.S("week"), L.S("month") }, 1,
                i => { _topDays = i == 0 ? 1 : i == 1 ? 7 : 30; SwapTop(); }) { Width = 260 };
        _body.Children.Add(Ui.Row(Ui.Section(L.S("usage_history")), _search, 12));
        _body.Children.Add(Ui.Row(_kindSeg, rangeSeg, 12));
        _topHost.Background = P.B(P.Surface);
        _topHost.CornerRadius = Ui.RCard;
        _topHost.ClipToBounds = true;
        _topHost.Child = _top;
        // This opacity transition is what SwapTop relies on to fade the rows down and back up.
        _top.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) } };
        _body.Children.Add(_topHost);
        _body.Children.Add(Ui.Section(L.S("live_apps")));
        _body.Children.Add(new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = _live });
        _body.Children.Add(Ui.Card(Ui.V(12, Ui.Section(L.S("data_per_day")), _data), new Thickness(20, 16), null));
        _body.Children.Add(Ui.Card(Ui.V(12, Ui.Section(L.S("hours_per_day")), _hours), new Thickness(20, 16), null));
        _body.Children.Add(Ui.Row(Ui.Section(L.S("local_limits")),
            Ui.Btn(L.S("add_limit"), Ui.Kind.Tinted, AddLimitSheet, "+", 13), 12));
        _body.Children.Add(new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = _limits });
        _body.Children.Add(Ui.Caption(L.S("server_limits") + " → " + L.S("subs") + " · " + L.S("limits"), P.Text3));

        _root.Children.Add(new ScrollViewer { Content = _body, [Grid.RowProperty] = 1 });
        // The live list polls only while the page is in the visual tree. Attaching starts the
        // timer and also polls at once so the list isn't empty for the first 2 s.
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _liveTimer.Tick += (_, _) => RefreshLiveAsync();
        _root.AttachedToVisualTree += (_, _) => { _liveTimer.Start(); RefreshLiveAsync(); };
        _root.DetachedFromVisualTree += (_, _) => _liveTimer.Stop();
    }

    private void SwapTop()
    {
        // Keep the card's height steady so the page doesn't jump, then fade the rows.
        _topHost.MinHeight = System.Math.Max(120, _topHost.Bounds.Height);
        _top.Opacity = 0.35;
        BuildTop(force: true);
        // After 170 ms, just past the 160 ms fade, opacity returns to 1 (animated by the
        // transition) and the height floor drops back to 120.
        DispatcherTimer.RunOnce(() => { _top.Opacity = 1; _topHost.MinHeight = 120; }, TimeSpan.FromMilliseconds(170));
    }

    public void Refresh()
    {
        // Highlights whichever of the two segments matches _days and dims the other.
        foreach (var (b, sel) in new[] { (_seg7, _days == 7), (_seg30, _days == 30) })
        {
            b.Background = sel ? P.B(P.Raised) : Brushes.Transparent;
            ((TextBlock)b.Child!).Foreground = P.B(sel ? P.Text : P.Text2);
        }

        // Oldest day first, ending today. For _days = 7, i = 0 gives Today-6 and i = 6 gives
        // Today.
        var days = Enumerable.Range(0, _days).Select(i => DateTime.Today.AddDays(i - _days + 1)).ToList();
        // Rows are looked up by yyyy-MM-dd key. Days with no stored row become null and count as
        // zero in every sum below.
        var rows = days.Select(d => VelrelorState.I.Days.GetValueOrDefault(d.ToString("yyyy-MM-dd"))).ToList();
        // The 7-day view labels bars with weekday names in L.Culture. The 30-day view uses
        // day-of-month numbers.
        string Label(DateTime d) => _days == 7 ? d.ToString("ddd", L.Culture) : d.Day.ToString();
        var labels = days.Select(Label).ToArray();
        _data.SetData(rows.Select(x => (double)((x?.Up ?? 0) + (x?.Down ?? 0))).ToArray(), labels);
        _hours.SetData(rows.Select(x => (x?.Seconds ?? 0) / 3600.0).ToArray(), labels);
        _sumDown.Text = Ui.Bytes(rows.Sum(x => x?.Down ?? 0));
        _sumUp.Text = Ui.Bytes(rows.Sum(x => x?.Up ?? 0));
        _sumTotal.Text = Ui.Bytes(rows.Sum(x => (x?.Up ?? 0) + (x?.Down ?? 0)));
        // Seconds are shown as hours with at most one decimal, e.g. 5400 s gives "1.5 h".
        _sumHours.Text = $"{rows.Sum(x => x?.Seconds ?? 0) / 3600.0:0.#} h";

        BuildLimits();
        BuildTop();
        RefreshLiveAsync();
    }

    /// <summary>Per-config, per-app or per-site totals for the picked range with optional search.</summary>
    private void BuildTop(bool force = false)
    {
        // The search query is trimmed, and a null Text counts as no query.
        var q = _search!.Text?.Trim() ?? "";
        if (_topKind == 'c')
        {
            var per = UsageHistory.PerConfig(_topDays);
            // The config signature holds range, query, active config id (so the "●" marker moves),
            // and each key with its total shifted right 16 bits. Growth under 64 KiB therefore
            // doesn't rebuild the list.
            var csig = "c" + _topDays + q + SatraCore.I.Active?.IndexId +
                string.Join(",", per.Select(kv => kv.Key + ((kv.Value.Up + kv.Value.Down) >> 16)));
            if (!force && csig == _topSig) return;
            _topSig = csig;
            _top.Children.Clear();
            BuildConfigs(per);
            return;
        }
        // At most 30 rows for apps or sites in the range, filtered by the query.
        var rows = UsageHistory.Top(_topKind, _topDays, q, 30);
        // Besides kind, range, query and coarse totals, this signature holds every enabled limit
        // value and the language. Blocking a site or switching language therefore redraws the
        // buttons and text.
        var sig = $"{_topKind}{_topDays}{q}" +
            string.Join(",", VelrelorState.I.Limits.Where(l => l.Enabled).SelectMany(l => l.Values)) + L.Lang +
            string.Join(",", rows.Select(r => r.Name + (r.Total >> 16)));
        if (!force && sig == _topSig) return;
        _topSig = sig;
        _top.Children.Clear();
        // An empty result shows a single caption instead of rows.
        if (rows.Count == 0) { _top.Children.Add(new Border { Padding = new Thickness(16, 14), Child = Ui.Caption(L.S("usage_history_empty")) }); return; }
        // Bars are scaled against the first row's bytes, floored at 1 so a zero total never
        // becomes the divisor.
        var max = Math.Max(1, rows[0].Item2);
        bool first = true;
        foreach (var (name, bytes) in rows)
        {
            // Separators go between rows only. They are inset 60 for app rows to clear the icon
            // and 14 otherwise.
            if (!first) _top.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(_topKind == 'a' ? 60 : 14, 0, 0, 0) });
            first = false;
            if (_topKind == 'a')
            {
                _top.Children.Add(AppRow(name, bytes, max));
                continue;
            }
            // Site rows use a "host:" key, which BlockProcess turns into a domain limit on the
            // bare name.
            var key = "host:" + name;
            // A site counts as blocked when any enabled limit, of any type, lists the same name
            // ignoring case.
            var blocked = VelrelorState.I.Limits.Any(l => l.Enabled &&
                l.Values.Any(v => v.Equals(name, StringComparison.OrdinalIgnoreCase)));
            var btn = blocked
                ? Ui.Btn(L.S("unblock_site"), Ui.Kind.Tinted, () => UnblockProcess(key, name), null, 12)
                : Ui.Btn(L.S("block_site"), Ui.Kind.Ghost, () => BlockProcess(key, name), null, 12);
            _top.Children.Add(new Border
            {
                Padding = new Thickness(14, 10),
                Child = Ui.V(6, Ui.Row(Ui.H(10, SiteBadge(name), Ui.T(name, 13.5, FontWeight.SemiBold)), Ui.H(10, Ui.T(Ui.Bytes(bytes), 13, FontWeight.Bold, P.Text2), btn), 12),
                    Ui.Bar((double)bytes / max, blocked ? P.Danger : P.Accent, 4))
            });
        }
    }

    /// <summary>One per-app row; tapping it opens the app's detail sheet.</summary>
    private Control AppRow(string name, long bytes, long max)
    {
        // Totals and up to 50 hosts for the current range. The host count feeds the subtitle.
        var app = UsageHistory.AppTotals(name, _topDays);
        var hosts = UsageHistory.AppHosts(name, _topDays, 50);
        // Name is passed as both key and file name, so a process limit on a full path still
        // matches when its file name equals this name.
        var blocked = IsAppBlocked(name, name);

        // The title starts from the cached identity or the pretty name. It is corrected by the
        // async lookup below.
        var title = Ui.T(AppIdentity.Cached(name)?.Name ?? UsageModel.Pretty(name), 14, FontWeight.SemiBold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var sub = Ui.Caption(Ui.Ltr(name ?? "") + (hosts.Count > 0 ? " · " + string.Format(L.S("u_n_sites"), hosts.Count) : ""));
        sub.TextWrapping = TextWrapping.NoWrap;
        sub.TextTrimming = TextTrimming.CharacterEllipsis;

        var meta = Ui.V(2,
            Ui.T(Ui.Bytes(bytes), 13.5, FontWeight.Bold, blocked ? P.Danger : P.Text),
            Ui.Caption(Ui.Ltr("↓ " + Ui.Bytes(app.Down) + "  ↑ " + Ui.Bytes(app.Up)), P.Text3));
        meta.HorizontalAlignment = HorizontalAlignment.Right;
        foreach (var t in meta.Children.OfType<TextBlock>()) t.HorizontalAlignment = HorizontalAlignment.Right;

        var chev = Ui.T("›", 20, FontWeight.Medium, P.Text3);
        chev.VerticalAlignment = VerticalAlignment.Center;
        // The chevron is mirrored for the right-to-left "fa" language.
        if (L.Lang == "fa") chev.Text = "‹";

        // Columns: icon, stretching text and bar, right-aligned byte totals, chevron.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
        var icon = AppIcon(name, 34);
        var text = Ui.V(5, Ui.V(1, title, sub), Ui.Bar((double)bytes / max, blocked ? P.Danger : P.Accent, 4));
        Grid.SetColumn(text, 1); Grid.SetColumn(meta, 2); Grid.SetColumn(chev, 3);
        grid.Children.Add(icon); grid.Children.Add(text); grid.Children.Add(meta); grid.Children.Add(chev);

        var row = new Border { Padding = new Thickness(14, 10), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = grid };
        row.PointerEntered += (_, _) => row.Background = P.B(P.Fill);
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        row.PointerReleased += (_, _) => AppSheet(name);
        // Correct the label once the app's identity is resolved.
        _ = AppIdentity.GetAsync(name).ContinueWith(r => Dispatcher.UIThread.Post(() =>
        {
            // Only a non-empty resolved name replaces the provisional title.
            if (r.Result.Name.Length > 0) title.Text = r.Result.Name;
        }));
        return row;
    }

    /// <summary>
    /// True for an enabled process limit with a value equal to key, or whose file-name part equals
    /// name. For example, "/usr/bin/curl" matches name "curl".
    /// </summary>
    private static bool IsAppBlocked(string key, string name) => VelrelorState.I.Limits.Any(l => l.Enabled && l.Type == "process" &&
        l.Values.Any(v => string.Equals(v, key, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(Path.GetFileName(v), name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The real program icon, with a deterministic monogram while resolving.</summary>
    public static Control AppIcon(string name, double size)
    {
        // A stable hash picks the tint: seed 17, then acc*31 + char over the lower-cased name,
        // cast to uint so the modulo is never negative. For "a": 17*31 + 97 = 624, and 624 % 6 =
        // 0, so the accent colour.
        uint h = (uint)name.ToLowerInvariant().Aggregate(17, (acc, ch) => acc * 31 + ch);
        var tint = (h % 6) switch
        {
            0 => P.Accent, 1 => P.Info, 2 => P.Success, 3 => P.Warning, 4 => Color.Parse("#A78BFA"), _ => Color.Parse("#F472B6")
        };
        // The monogram is the first letter or digit of the pretty name, upper-cased.
        var letter = Ui.T((UsageModel.Pretty(name).FirstOrDefault(char.IsLetterOrDigit)).ToString().ToUpperInvariant(),
            size * 0.44, FontWeight.Bold, tint);
        letter.HorizontalAlignment = HorizontalAlignment.Center;
        letter.VerticalAlignment = VerticalAlignment.Center;
        var box = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26), Background = P.B(tint, 0.16), ClipToBounds = true, Child = letter, VerticalAlignment = VerticalAlignment.Center };

        // A cached identity swaps the icon in immediately. Otherwise the lookup result is posted
        // back to the UI thread before touching the box.
        var cached = AppIdentity.Cached(name);
        if (cached != null) Swap(cached);
        else _ = AppIdentity.GetAsync(name).ContinueWith(t => Dispatcher.UIThread.Post(() => Swap(t.Result)));
        return box;

        void Swap(AppIdentity.Info i)
        {
            // Without an icon the tinted monogram stays.
            if (i.Icon == null) return;
            box.Background = Brushes.Transparent;
            box.Child = new Image { Source = i.Icon, Width = size, Height = size, Stretch = Avalonia.Media.Stretch.Uniform };
        }
    }

    /// <summary>
    /// A 24-pixel badge showing the first letter or digit of the host.
    /// </summary>
    private static Control SiteBadge(string host)
    {
        var d = Ui.T((host.FirstOrDefault(char.IsLetterOrDigit)).ToString().ToUpperInvariant(), 11, FontWeight.Bold, P.Info);
        d.HorizontalAlignment = HorizontalAlignment.Center;
        d.VerticalAlignment = VerticalAlignment.Center;
        return new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(7), Background = P.B(P.InfoSoft), Child = d };
    }

    private void AppSheet(string name)
    {
        // Tile builds one labelled figure for the row of download, upload and total.
        Control Tile(string label, string value, Color color) => new Border
        {
            Background = P.B(P.Fill), CornerRadius = Ui.RCtl, Padding = new Thickness(14, 10),
            Child = Ui.V(2, Ui.Caption(label), Ui.Num(Ui.T(value, 17, FontWeight.Bold, color)))
        };
        var info = AppIdentity.Cached(name);
        var app = UsageHistory.AppTotals(name, _topDays);
        // The sheet lists up to 200 hosts, more than the 50 counted on the row.
        var hosts = UsageHistory.AppHosts(name, _topDays, 200);
        string? path;
        // The stored executable path, if any, is read while holding a lock on the AppPaths
        // dictionary.
        lock (VelrelorState.I.AppPaths) path = VelrelorState.I.AppPaths.GetValueOrDefault(name);

        var tiles = new Avalonia.Controls.Primitives.UniformGrid { Rows = 1, ColumnSpacing = 10 };
        tiles.Children.Add(Tile(L.S("download"), Ui.Bytes(app.Down), P.Text));
        tiles.Children.Add(Tile(L.S("upload"), Ui.Bytes(app.Up), P.Text));
        tiles.Children.Add(Tile(L.S("total"), Ui.Bytes(app.Total), P.Accent));

        var head = Ui.H(14, AppIcon(name, 48),
            Ui.V(2, Ui.T(info?.Name ?? UsageModel.Pretty(name), 18, FontWeight.Bold),
                   Ui.Caption(Ui.Ltr(path ?? name)),
                   Ui.Caption(SpanText())));

        var list = new StackPanel();
        if (hosts.Count == 0) list.Children.Add(new Border { Padding = new Thickness(14, 12), Child = Ui.Caption(L.S("u_no_hosts")) });
        // Host bars scale against the first host's total, or 1 when the list is empty.
        var max = Math.Max(1, hosts.FirstOrDefault()?.Total ?? 1);
        bool first = true;
        foreach (var h in hosts)
        {
            if (!first) list.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
            first = false;
            var site = Ui.T(Ui.Ltr(h.Host), 13, FontWeight.Medium);
            site.TextTrimming = TextTrimming.CharacterEllipsis;
            list.Children.Add(new Border
            {
                Padding = new Thickness(14, 9),
                Child = Ui.V(5, Ui.Row(site, Ui.H(10, Ui.Caption(Ui.Ltr("↓ " + Ui.Bytes(h.Down) + "  ↑ " + Ui.Bytes(h.Up))), Ui.T(Ui.Bytes(h.Total), 13, FontWeight.Bold, P.Text2)), 12),
                    Ui.Bar((double)h.Total / max, P.Info, 3))
            });
        }

        // Starts as a no-op and is replaced by the sheet's close action below. The button lambdas
        // read the variable when clicked, so they close the sheet that is open by then.
        Action close = () => { };
        // When a full path is known, the block targets that path rather than the bare name.
        var blockKey = path ?? name;
        var blocked = IsAppBlocked(blockKey, name);
        var btn = blocked
            ? Ui.Btn(L.S("unblock_app"), Ui.Kind.Tinted, () => { UnblockProcess(blockKey, name); close(); }, null, 14)
            : Ui.Btn(L.S("block_app"), Ui.Kind.Danger, () => { BlockProcess(blockKey, name); close(); }, null, 14);

        var card = Ui.V(14, head, tiles,
            Ui.Row(Ui.Section(string.Format(L.S("u_hosts"), hosts.Count)), btn, 12),
            new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true,
                Child = new ScrollViewer { MaxHeight = 380, Content = list } });
        close = SatraShell.I.Sheet(L.S("u_app_detail"), card, 620);
    }

    /// <summary>
    /// Opens the detail sheet for a named app.
    /// </summary>
    internal void DevOpenApp(string name) => AppSheet(name);
    /// <summary>
    /// Selects a kind segment by index and raises its callback, as a click would.
    /// </summary>
    internal void DevKind(int i) => _kindSeg!.Select(i, true);

    /// <summary>
    /// 1 maps to today, 7 to week, and any other range to month.
    /// </summary>
    private string SpanText() => _topDays switch { 1 => L.S("today"), 7 => L.S("week"), _ => L.S("month") };

    /// <summary>Per-config totals, merged by profile and filtered by the search text.</summary>
    private void BuildConfigs(Dictionary<string, (long Up, long Down)> per)
    {
        // Profiles indexed by IndexId, with null ids grouped under "". Where ids repeat, the first
        // profile wins.
        var profiles = SatraCore.I.Profiles.ProfileItems.GroupBy(p => p.IndexId ?? "").ToDictionary(g => g.Key, g => g.First());
        var q = _search!.Text?.Trim() ?? "";

        // Resolves a usage id to a profile: first by id. If that fails, it uses the
        // "remarks\tsubid" name stored for the id, matching remarks and subscription first and
        // remarks alone second. It returns null when no name was stored or nothing matches.
        ProfileItemModel? Find(string id)
        {
            if (profiles.TryGetValue(id, out var p)) return p;
            if (!VelrelorState.I.UsageNames.TryGetValue(id, out var v)) return null;
            var parts = v.Split('\t');
            var rem = parts[0];
            var sub = parts.Length > 1 ? parts[1] : "";
            return SatraCore.I.Profiles.ProfileItems.FirstOrDefault(x => x.Remarks == rem && x.Subid == sub)
                ?? SatraCore.I.Profiles.ProfileItems.FirstOrDefault(x => x.Remarks == rem);
        }

        // Ids that resolve to the same profile merge into one row. For example, ids x and y both
        // mapping to profile P1 give one P1 row with summed bytes. Unresolved ids keep their own
        // row. Rows are then filtered by name or subscription, sorted by total and cut to 60.
        var rows = per.Select(kv => (Id: kv.Key, Up: kv.Value.Up, Down: kv.Value.Down, Profile: Find(kv.Key)))
            .GroupBy(r => r.Profile?.IndexId ?? r.Id)
            .Select(g => (Id: g.Key, Up: g.Sum(x => x.Up), Down: g.Sum(x => x.Down), Profile: g.First().Profile))
            .Select(r => (r.Id, r.Up, r.Down,
                Name: r.Profile != null ? Ui.CleanName(r.Profile.Remarks) : CfgName(r.Id),
                Sub: r.Profile != null ? ServersPage.SubName(r.Profile.Subid) : ""))
            .Where(r => q.Length == 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Sub.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Up + r.Down)
            .Take(60)
            .ToList();

        if (rows.Count == 0)
        {
            _top.Children.Add(new Border { Padding = new Thickness(16, 14), Child = Ui.Caption(L.S("usage_cfg_empty")) });
            return;
        }
        // Largest total after sorting, floored at 1, used to scale every bar.
        var max = Math.Max(1, rows[0].Up + rows[0].Down);
        bool first = true;
        foreach (var r in rows)
        {
            if (!first) _top.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
            first = false;
            // The active config gets a "●" prefix and a success-coloured bar.
            var active = r.Id == SatraCore.I.Active?.IndexId;
            _top.Children.Add(new Border
            {
                Padding = new Thickness(14, 10),
                Child = Ui.V(6,
                    Ui.Row(Ui.V(2, Ui.T((active ? "● " : "") + r.Name, 13.5, FontWeight.SemiBold), Ui.Caption(r.Sub)),
                        Ui.V(2, Ui.T(Ui.Bytes(r.Up + r.Down), 13, FontWeight.Bold, P.Text2),
                            Ui.Caption(Ui.Ltr("↓ " + Ui.Bytes(r.Down) + "  ↑ " + Ui.Bytes(r.Up)))), 12),
                    Ui.Bar((double)(r.Up + r.Down) / max, active ? P.Success : P.Accent, 4))
            });
        }
    }

    // ---------------- Live apps ----------------

    private async Task RefreshLiveAsync()
    {
        try
        {
            // Every connection is folded into one entry per program or host. The byte counters are
            // cumulative per connection.
            var conn = await ClashApiManager.Instance.GetConnections();
            var now = DateTime.UtcNow;
            var accum = new Dictionary<string, (string Name, ulong Up, ulong Down, string Host)>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in conn?.connections ?? new List<ConnectionItem>())
            {
                var m = c.metadata;
                if (m == null) continue;
                // Grouping key preference: process path, process name, "host:"+host, then
                // "unknown". Paths keep the same program in different folders apart.
                var key = m.processPath.IsNotEmpty() ? m.processPath : m.process.IsNotEmpty() ? m.process : m.host.IsNotEmpty() ? "host:" + m.host : "unknown";
                // Display name preference: process name, file name of the path, host, then
                // "unknown".
                var name = m.process.IsNotEmpty() ? m.process : m.processPath.IsNotEmpty() ? Path.GetFileName(m.processPath) : m.host ?? "unknown";
                // The first connection for a key fixes its name. Later ones add bytes and only
                // fill in a host if none was known.
                if (!accum.TryGetValue(key, out var t)) t = (name, 0, 0, m.host ?? m.sniffHost);
                accum[key] = (t.Name, t.Up + c.upload, t.Down + c.download, t.Host ?? m.host ?? m.sniffHost);
            }
            // Rates are the delta since the previous sample; the poll runs every 2 s. The first
            // sample has no previous one, so its rates are 0 rather than whole lifetimes.
            double dt = _prevAt == DateTime.MinValue ? 2 : Math.Max(0.5, (now - _prevAt).TotalSeconds);
            var rows = accum.Select(kv =>
            {
                _prevSnap.TryGetValue(kv.Key, out var prev);
                // A drop in a cumulative counter, such as when connections close, clamps to 0
                // instead of wrapping the unsigned subtraction.
                ulong dDown = kv.Value.Down >= prev.Down ? kv.Value.Down - prev.Down : 0;
                ulong dUp = kv.Value.Up >= prev.Up ? kv.Value.Up - prev.Up : 0;
                // For example, 3,000,000 new bytes over dt = 2 gives 1,500,000 bytes/s.
                double rate = _prevAt == DateTime.MinValue ? 0 : (dDown + dUp) / dt;
                return (kv.Key, kv.Value.Name, Bytes: kv.Value.Up + kv.Value.Down, rate, kv.Value.Host);
            }).OrderByDescending(r => r.rate).ThenByDescending(r => r.Bytes).Take(20).ToList();
            // The snapshot keeps every key, not only the 20 shown, so a row re-entering the top 20
            // still gets a true delta.
            _prevSnap = accum.ToDictionary(kv => kv.Key, kv => (kv.Value.Up, kv.Value.Down), StringComparer.OrdinalIgnoreCase);
            _prevAt = now;

            // Controls are built on the UI thread because this continuation may not run there.
            await Dispatcher.UIThread.InvokeAsync(() => BuildLive(rows));
        }
        catch (Exception ex) { Logging.SaveLog("UsageLive", ex); }
    }

    private void BuildLive(List<(string Key, string Name, ulong Bytes, double Rate, string? Host)> rows)
    {
        // Rates enter the signature shifted 12 bits (4 KiB/s steps) and bytes 16 bits, plus the
        // limit count. Small jitter therefore doesn't rebuild the rows.
        var sig = string.Join(",", rows.Select(r => r.Key + ((long)r.Rate >> 12) + (r.Bytes >> 16) + r.Host)) + VelrelorState.I.Limits.Count;
        if (sig == _liveSig) return;
        _liveSig = sig;
        _live.Children.Clear();
        if (rows.Count == 0)
        {
            _live.Children.Add(new Border { Padding = new Thickness(16, 14), Child = Ui.Caption(L.S("live_apps_empty")) });
            return;
        }
        bool first = true;
        foreach (var r in rows)
        {
            if (!first) _live.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
            first = false;
            // Same matching rule as IsAppBlocked, using the connection key.
            var blocked = VelrelorState.I.Limits.Any(l => l.Enabled && l.Type == "process" && l.Values.Any(v => string.Equals(v, r.Key, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(v), r.Name, StringComparison.OrdinalIgnoreCase)));
            // The key and name are copied to locals for the button lambdas below.
            var key = r.Key;
            var name = r.Name;
            var meta = Ui.H(6, Ui.Caption(Ui.Speed((long)r.Rate), P.Text2), Ui.Pill(Ui.Bytes((long)r.Bytes), P.Text2, P.Fill, 11),
                blocked ? Ui.Btn(L.S("unblock_app"), Ui.Kind.Tinted, () => UnblockProcess(key, name), null, 12)
                        : Ui.Btn(L.S("block_app"), Ui.Kind.Danger, () => BlockProcess(key, name), null, 12));
            // Subtitle: the host being talked to, otherwise the executable path.
            var subtitle = r.Host.IsNotEmpty() ? r.Host! : r.Key.Contains(Path.DirectorySeparatorChar) || r.Key.Contains('/') ? r.Key : "";
            // Host entries and the "unknown" placeholder are not treated as apps.
            var isApp = !r.Key.StartsWith("host:", StringComparison.OrdinalIgnoreCase) && r.Name != "unknown";
            // The key is remembered as a path only when it contains a path separator.
            if (isApp) AppIdentity.Remember(r.Name, r.Key.Contains('/') || r.Key.Contains('\\') ? r.Key : null);
            var label = isApp ? AppIdentity.Cached(r.Name)?.Name ?? r.Name : r.Name;
            var title = Ui.T(label, 14, FontWeight.SemiBold);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var sub = Ui.Caption(Ui.Ltr(subtitle));
            sub.TextWrapping = TextWrapping.NoWrap;
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            var mid = Ui.H(12,
                isApp ? AppIcon(r.Name, 30) : SiteBadge(r.Name),
                Ui.V(2, title, string.IsNullOrEmpty(subtitle) ? new TextBlock() : sub));
            var row = new Border
            {
                Padding = new Thickness(14, 10),
                Background = Brushes.Transparent,
                Child = Ui.Row(mid, meta, 12)
            };
            // Tapping a live row opens that app's totals; placeholders (unnamed processes,
            // per-site entries) have nothing to show and stay inert.
            if (isApp)
            {
                row.Cursor = new Cursor(StandardCursorType.Hand);
                row.PointerReleased += (_, e) =>
                {
                    // Releases coming from inside a Button are ignored, so the block and unblock
                    // buttons don't also open the sheet.
                    if (e.Source is Visual src && src.FindAncestorOfType<Button>() == null) AppSheet(name);
                };
                _ = AppIdentity.GetAsync(name).ContinueWith(t => Dispatcher.UIThread.Post(() =>
                {
                    if (t.Result.Name.Length > 0) title.Text = t.Result.Name;
                }));
            }
            _live.Children.Add(row);
        }
    }

    private void BlockProcess(string key, string name)
    {
        // A "host:" key becomes a domain limit on the bare host, e.g. "host:example.com" gives
        // "example.com". Any other key becomes a process limit on the key itself.
        var match = key.StartsWith("host:", StringComparison.OrdinalIgnoreCase) ? key["host:".Length..] : key;
        var type = key.StartsWith("host:", StringComparison.OrdinalIgnoreCase) ? "domain" : "process";
        // An existing limit of that type with the same value is reused rather than duplicated.
        var existing = VelrelorState.I.Limits.FirstOrDefault(l => l.Type == type && l.Values.Any(v => string.Equals(v, match, StringComparison.OrdinalIgnoreCase)));
        if (existing != null)
        {
            existing.Enabled = true;
            // Quota 0 together with Exhausted makes BuildLimits show the limit as blocked with a
            // full red bar.
            existing.QuotaBytes = 0;
            existing.Exhausted = true;
        }
        else
        {
            VelrelorState.I.Limits.Add(new LocalLimit { Name = name, Type = type, Values = [match], QuotaBytes = 0, Exhausted = true, Enabled = true });
        }
        // Saved and applied before the UI is rebuilt from the updated list.
        VelrelorState.Save();
        SatraCore.I.ApplyLocalLimitsAsync();
        _limSig = "";   // force the limits list to re-render
        _liveSig = "";  // redraw the live row right away
        BuildLimits();
        BuildTop(force: true);
        RefreshLiveAsync();
    }

    private void UnblockProcess(string key, string name)
    {
        var match = key.StartsWith("host:", StringComparison.OrdinalIgnoreCase) ? key["host:".Length..] : key;
        // Every process or domain limit with a matching value, or a value whose file name equals
        // name, is removed whole. Other values listed in that same limit go with it.
        VelrelorState.I.Limits.RemoveAll(l =>
            (l.Type == "process" || l.Type == "domain") &&
            l.Values.Any(v => string.Equals(v, match, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(Path.GetFileName(v), name, StringComparison.OrdinalIgnoreCase)));
        VelrelorState.Save();
        SatraCore.I.ApplyLocalLimitsAsync();
        _limSig = "";   // force the limits list to re-render
        _liveSig = "";  // redraw the live row right away
        BuildLimits();
        BuildTop(force: true);
        RefreshLiveAsync();
    }

    // ---------------- Local limits ----------------

    private void BuildLimits()
    {
        // Used bytes enter the signature shifted by 20 bits, so progress bars redraw once per MiB
        // consumed. It starts with the count, so even an empty list's signature differs from the ""
        // that forces a redraw.
        var sig = VelrelorState.I.Limits.Count + ":" + string.Join(",", VelrelorState.I.Limits.Select(l => $"{l.Id}{l.UsedBytes >> 20}{l.Exhausted}{l.Enabled}"));
        // The list is also rebuilt when the panel is empty, which covers the first call.
        if (sig == _limSig && _limits.Children.Count > 0) return;
        _limSig = sig;
        _limits.Children.Clear();
        if (VelrelorState.I.Limits.Count == 0)
        {
            _limits.Children.Add(new Border { Padding = new Thickness(16, 14), Child = Ui.Caption(L.S("no_limits")) });
            return;
        }
        bool first = true;
        foreach (var lim in VelrelorState.I.Limits)
        {
            if (!first) _limits.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
            first = false;
            // The effective quota includes top-ups. Used bytes are measured against it.
            var quota = lim.QuotaBytes + lim.TopupBytes;
            var byApp = lim.Type == "process";
            var all = lim.Type == "all";
            // Site and app limits show a full bar when blocked (exhausted or zero quota), else an
            // empty one. All-traffic limits show used/quota capped at 1, e.g. 300 MiB of 1024+500
            // MiB gives about 0.2. A zero quota shows full.
            var frac = !all
                ? (lim.Exhausted || lim.QuotaBytes == 0 ? 1.0 : 0.0)
                : (quota > 0 ? Math.Min(1.0, (double)lim.UsedBytes / quota) : 1);
            // A limit is open when not exhausted and it is all-traffic or has a nonzero quota.
            // Otherwise the pill reads blocked.
            var open = !lim.Exhausted && (all || lim.QuotaBytes != 0);
            var pill = !open
                ? Ui.Pill(L.S("blocked"), P.Danger, P.DangerSoft, 11)
                : all
                    ? Ui.Pill(Ui.Bytes(lim.UsedBytes) + " / " + Ui.Bytes(quota), P.Text2, P.Fill, 11)
                    : Ui.Pill(Ui.Bytes(quota) + " " + SubsPage.PeriodText(lim.Period), P.Text2, P.Fill, 11);
            var right = Ui.H(4, pill,
                Ui.IconBtn("+", () => { lim.TopupBytes += 500L << 20; lim.Exhausted = false; SatraCore.I.ApplyLocalLimitsAsync(); _limSig = ""; BuildLimits(); }, L.S("topup") + " 500 MB", P.Success, 15),
                Ui.Switch(lim.Enabled, v => { lim.Enabled = v; SatraCore.I.ApplyLocalLimitsAsync(); }),
                Ui.IconBtn("🗑", () => { VelrelorState.I.Limits.Remove(lim); SatraCore.I.ApplyLocalLimitsAsync(); _limSig = ""; BuildLimits(); }, L.S("delete"), P.Danger, 14));
            var head = Ui.Row(Ui.V(2,
                Ui.T(lim.Name, 14.5, FontWeight.SemiBold),
                Ui.Caption($"{(byApp ? L.S("app") : lim.Type == "domain" ? L.S("site") : L.S("all_traffic"))} · {string.Join(", ", lim.Values)} · {SubsPage.PeriodText(lim.Period)}")),
                right, 12);
            _limits.Children.Add(new Border { Padding = new Thickness(14, 12), Child = Ui.V(8, head, Ui.Bar(frac, P.Level(frac), 6)) });
        }
    }

    private void AddLimitSheet()
    {
        // Index 0 is all traffic, 1 is site (domain), 2 is app (process).
        var type = new ComboBox { ItemsSource = new[] { L.S("all_traffic"), L.S("site"), L.S("app") }, SelectedIndex = 0, MinWidth = 150 };
        var vals = Ui.Input("youtube.com, instagram.com  /  telegram.exe");
        var mb = Ui.Input("MB", "1024"); mb.Width = 100;
        var per = new ComboBox { ItemsSource = new[] { L.S("per_day"), L.S("per_week"), L.S("per_month") }, SelectedIndex = 0 };
        var note = Ui.Caption("", P.Text3);
        // The values box is hidden for all-traffic limits, which need no names.
        void Sync() { vals.IsVisible = type.SelectedIndex != 0; note.Text = type.SelectedIndex == 0 ? L.S("limit_all_note") : L.S("limit_site_note"); }
        type.SelectionChanged += (_, _) => Sync(); Sync();
        Action? close = null;
        var save = Ui.Btn(L.S("save"), Ui.Kind.Primary, () =>
        {
            // Non-numeric or negative MB is ignored, and the sheet stays open.
            if (!long.TryParse(mb.Text, out var mib) || mib < 0) return;
            var t = type.SelectedIndex == 1 ? "domain" : type.SelectedIndex == 2 ? "process" : "all";
            // Names may be separated by commas, spaces or newlines, and empty pieces are dropped.
            var names = (vals.Text ?? "").Split(new[] { ',', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Site and app limits need at least one name.
            if (t != "all" && names.Count == 0) return;
            VelrelorState.I.Limits.Add(new LocalLimit
            {
                Name = t == "all" ? L.S("all_traffic") : names[0],
                Type = t, Values = names, QuotaBytes = mib << 20,
                Period = per.SelectedIndex == 1 ? "weekly" : per.SelectedIndex == 2 ? "monthly" : "daily"
            });
            SatraCore.I.ApplyLocalLimitsAsync();
            _limSig = "";
            BuildLimits();
            // close is assigned by the Sheet call below before any click can reach this line.
            close!();
        }, null, 14);
        close = SatraShell.I.Sheet(L.S("add_limit"), Ui.V(12,
            Ui.Section(L.S("what")),
            type, vals,
            Ui.H(8, mb, Mb(), per),
            note,
            save), 480);
    }

    private static TextBlock Mb()
    {
        var t = Ui.T("MB", 13, FontWeight.Medium, P.Text2);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    // ---------------- Helpers ----------------

    /// <summary>A section caption over one summary figure, placed in the given grid column.</summary>
    internal static Control Stat(string l, TextBlock v, int col)
    {
        // Grid.SetColumn only takes effect once the caller adds the result to a grid.
        var s = Ui.V(4, Ui.Section(l), v);
        Grid.SetColumn(s, col);
        return s;
    }

    /// <summary>
    /// Labels an id with no matching profile. When a "remarks\tsubid" name was stored, its cleaned
    /// remarks come first. With nothing stored, only the deleted-config text is shown.
    /// </summary>
    internal static string CfgName(string id)
    {
        if (!VelrelorState.I.UsageNames.TryGetValue(id, out var v)) return L.S("deleted_config");
        return Ui.CleanName(v.Split('\t')[0]) + " · " + L.S("deleted_config");
    }
}
