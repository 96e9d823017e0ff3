/*
 * Shows the in-memory log as a filterable, auto-scrolling list that can be copied, exported or
 * cleared. The constructor builds the level segments, search box, follow switch and list, then
 * loads everything once through Rebuild. While the page is in the visual tree, a 400 ms timer
 * calls Pump, which appends newly drained lines that pass Match and trims the list to 3000 rows.
 * Changing the level or the search text rebuilds the whole list from the buffer's snapshot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>
/// 日志仅用于排错：只有级别筛选、搜索、跟随、复制、导出与清空。
/// </summary>
public class LogsPage : IPage
{
    /// <summary>
    /// Points to the most recently constructed page, since each constructor overwrites it.
    /// </summary>
    public static LogsPage? I { get; private set; }

    /// <summary>
    /// 去掉消息行首自带的时间戳，显示时另用 Line.At 的时间。
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex LeadingTimestamp =
        new(@"^\d{4}[/-]\d{2}[/-]\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?\s*", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Only the display strips the prefix; ExportText writes the raw text, so exported lines may
    /// carry two timestamps.
    /// </summary>
    public static string Strip(string t) => LeadingTimestamp.Replace(t, "");

    private readonly Grid _root = new() { Margin = new Thickness(36, 28, 36, 24), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
    private readonly System.Collections.ObjectModel.ObservableCollection<LogBuffer.Line> _rows = new();
    private readonly ItemsControl _list;
    private readonly ScrollViewer _sv;
    private readonly TextBox _search;
    private readonly TextBlock _count;
    private readonly ToggleSwitch _follow;
    private readonly List<Border> _segs = new();
    /// <summary>
    /// Segment i sets this to (Lvl)i and PaintSeg lights segment (int)_min, so the segment order
    /// must follow the enum's numeric order.
    /// </summary>
    private LogBuffer.Lvl _min = LogBuffer.Lvl.Info;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public Control View => _root;

    public LogsPage()
    {
        I = this;

        var levels = new[] { "log_all", "log_info", "log_warn", "log_error" };
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (int i = 0; i < levels.Length; i++)
        {
            // Copies the loop variable so each handler keeps its own index rather than the final
            // value of i.
            int idx = i;
            var b = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 7), Cursor = new Cursor(StandardCursorType.Hand), Child = Ui.T(L.S(levels[i]), 13, FontWeight.Medium) };
            b = Ui.Pressable(b);
            b.PointerReleased += (_, _) => SetLevel((LogBuffer.Lvl)idx);
            _segs.Add(b);
            seg.Children.Add(b);
        }
        var segCard = new Border { Background = P.B(P.Fill), CornerRadius = Ui.RCtl, Padding = new Thickness(3), Child = seg };

        _search = Ui.Input(L.S("log_search"), "");
        _search.MinWidth = 160;
        // Every keystroke triggers a full rebuild rather than filtering incrementally.
        _search.TextChanged += (_, _) => { Rebuild(); };

        _follow = new ToggleSwitch { IsChecked = true, OnContent = null, OffContent = null, MinWidth = 0 };
        _follow.IsCheckedChanged += (_, _) => { if (_follow.IsChecked == true) ScrollEnd(); };
        var followRow = Ui.H(8, Ui.H(4, Ui.T(L.S("log_follow"), 13, FontWeight.Medium, P.Text2), _follow),
            Ui.Btn(L.S("log_copy"), Ui.Kind.Ghost, () => CopyAsync(), null, 12.5),
            Ui.Btn(L.S("log_export"), Ui.Kind.Ghost, () => ExportAsync(), null, 12.5),
            Ui.Btn(L.S("log_clear"), Ui.Kind.Ghost, () => { LogBuffer.Clear(); _rows.Clear(); UpdateCount(); }, null, 12.5));
        _root.Children.Add(Ui.Row(Ui.Title(L.S("logs")), followRow, 12));

        var filter = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 14, 0, 12) };
        filter.Children.Add(segCard);
        _search.Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(_search, 1); filter.Children.Add(_search);
        Grid.SetRow(filter, 1); _root.Children.Add(filter);

        /// <b>ItemsControl + VirtualizingStackPanel</b>：日志可能有上万行，
        /// 这里只实例化可见行。
        _list = new ItemsControl { ItemsSource = _rows, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(10, 8) };
        _list.ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel());
        _list.ItemTemplate = new FuncDataTemplate<LogBuffer.Line>((l, _) =>
        {
            if (l == null) return new TextBlock();
            var tb = new SelectableTextBlock
            {
                Text = $"{l.At:HH:mm:ss}  {Strip(l.Text)}",
                Margin = new Thickness(0, 1.5),
                FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            };
            tb.Foreground = P.B(l.Level switch { LogBuffer.Lvl.Error => P.Danger, LogBuffer.Lvl.Warn => P.Warning, LogBuffer.Lvl.Debug => P.Text3, _ => P.Text2 });
            return tb;
        }, supportsRecycling: false);

        _sv = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var logCanvas = new Border { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = _sv };

        var empty = Ui.Caption(L.S("log_empty"), P.Text3);
        empty.HorizontalAlignment = HorizontalAlignment.Center; empty.VerticalAlignment = VerticalAlignment.Center;
        empty.IsHitTestVisible = false;
        var logHost = new Grid();
        logHost.Children.Add(logCanvas); logHost.Children.Add(empty);
        // Toggles the centred placeholder whenever the row count changes, including after Clear.
        _rows.CollectionChanged += (_, _) => empty.IsVisible = _rows.Count == 0;
        Grid.SetRow(logHost, 2); _root.Children.Add(logHost);

        _count = Ui.Caption("", P.Text3);
        _count.Margin = new Thickness(4, 8, 0, 0);
        Grid.SetRow(_count, 3); _root.Children.Add(_count);

        /// <b>向上滚动即停止跟随；计时器只在页面挂到可视树上时运行。</b>
        _sv.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) => { if (e.Delta.Y > 0) _follow.IsChecked = false; }, RoutingStrategies.Tunnel);
        _timer.Tick += (_, _) => Pump();
        // Pumping right after attach shows lines that arrived while the page was hidden, without
        // waiting 400 ms.
        _root.AttachedToVisualTree += (_, _) => { _timer.Start(); Pump(); };
        _root.DetachedFromVisualTree += (_, _) => _timer.Stop();

        PaintSeg();
        Rebuild();
    }

    private bool Match(LogBuffer.Line l)
    {
        // Debug as the minimum lets every level through; otherwise lines below the chosen level
        // are dropped, for example Info is hidden when Warn is selected.
        if (_min != LogBuffer.Lvl.Debug && l.Level < _min) return false;
        var query = _search.Text?.Trim();
        // The trimmed query is searched case-insensitively in the raw text, so it can also match
        // the stripped timestamp prefix.
        return string.IsNullOrEmpty(query) || l.Text.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    public void SetLevel(LogBuffer.Lvl level)
    {
        _min = level;
        PaintSeg();
        Rebuild();
    }

    private void PaintSeg()
    {
        for (int i = 0; i < _segs.Count; i++)
        {
            bool on = (int)_min == i;
            _segs[i].Background = on ? P.B(P.Raised) : Brushes.Transparent;
            ((TextBlock)_segs[i].Child!).Foreground = P.B(on ? P.Text : P.Text2);
        }
    }

    private void Pump()
    {
        // Lines that fail the current filter are drained and discarded, not kept for later.
        var fresh = LogBuffer.Drain().Where(Match).ToList();
        if (fresh.Count == 0) return;
        foreach (var l in fresh) _rows.Add(l);
        /// <b>最多保留 3000 行</b>，多出的从最旧的开始丢弃。
        while (_rows.Count > 3000) _rows.RemoveAt(0);
        UpdateCount();
        if (_follow.IsChecked == true) ScrollEnd();
    }

    private void Rebuild()
    {
        // Drained lines are thrown away here because the rows come from Snapshot, so the next Pump
        // only receives lines that arrive afterwards.
        LogBuffer.Drain();
        _rows.Clear();
        // TakeLast keeps the newest 3000 matches, the same limit Pump enforces.
        foreach (var l in LogBuffer.Snapshot().Where(Match).TakeLast(3000))
            _rows.Add(l);
        UpdateCount();
        if (_follow.IsChecked == true) ScrollEnd();
    }

    private void UpdateCount() => _count.Text = L.F("log_count", _rows.Count);

    private void ScrollEnd()
    {
        // Background priority runs the scroll after the new rows have been laid out, so it reaches
        // the real end.
        if (_rows.Count > 0) Dispatcher.UIThread.Post(() => _sv.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Uses the full date and the unstripped text, one row per line, and covers only the rows
    /// currently shown, not the whole buffer.
    /// </summary>
    private string ExportText() => string.Join(Environment.NewLine, _rows.Select(l => $"{l.At:yyyy-MM-dd HH:mm:ss} {l.Text}"));

    private async Task CopyAsync()
    {
        var clip = TopLevel.GetTopLevel(_root)?.Clipboard;
        // Without a clipboard the method returns and no toast appears.
        if (clip == null) return; await clip.SetTextAsync(ExportText());
        SatraShell.I.Toast(L.S("copied"));
    }

    private async Task ExportAsync()
    {
        try
        {
            var sp = TopLevel.GetTopLevel(_root)?.StorageProvider;
            if (sp == null) return;
            // A cancelled picker returns null, which ends the export quietly.
            var f = await sp.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = $"melnovex-{DateTime.Now:yyyyMMdd-HHmm}.log", DefaultExtension = "log" });
            if (f == null) return;
            using var stream = await f.OpenWriteAsync(); using var w = new StreamWriter(stream); await w.WriteAsync(ExportText());
            SatraShell.I.Toast(L.S("log_saved"));
        }
        catch (Exception ex) { ServiceLib.Common.Logging.SaveLog("logs", ex); }
    }

    public void Refresh() { }
}
