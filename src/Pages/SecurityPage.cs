/*
 * Builds the security-check screen: a header card with a score ring, verdict, context and progress
 * text, then one rounded panel of expandable check rows per category in SecurityCheck.Cats. One
 * list of CheckResult objects is created with the page, turned into rows once, and handed to every
 * SecurityCheck.RunAsync call. That call fills the list in place and fires a callback; the page
 * posts Tick to the UI thread, which pushes each result into its Row, moves the ring and repaints
 * the per-category point captions. The run button starts a run or, while one is busy, cancels it.
 * The static Last and FocusTor let other code reach the newest page and ask it to scroll to the
 * tor section on the next Refresh.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Models.Dto;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>Security checks. Ring shows the score; each check says what it means, how
/// serious it is and what to do.</summary>
public partial class SecurityPage : IPage
{
    public Control View => _root;
    readonly Grid _root;
    readonly StackPanel _body;
    readonly Button _run;
    /// <summary>
    /// The same list builds the rows in the constructor and is passed to every run, so _rows holds
    /// a Row for each key that Tick looks up.
    /// </summary>
    readonly List<CheckResult> _res = SecurityCheck.Fresh();
    readonly Dictionary<string, Row> _rows = [];
    /// <summary>
    /// Maps a category name to the caption in its section header that PaintHeader fills with earned
    /// and possible points.
    /// </summary>
    readonly Dictionary<string, TextBlock> _catPts = [];
    readonly ScoreRing _ring = new();
    readonly TextBlock _verdict = Ui.T(L.S("sc_intro"), 16, FontWeight.SemiBold),
        _ctx = Ui.Caption("", P.Text2), _progress = Ui.Caption("", P.Text3);
    bool _busy;
    /// <summary>
    /// Stays null while a run is going, after a cancel or failure, and when the address checks all
    /// failed.
    /// </summary>
    int? _lastScore;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Each constructor overwrites this, so it refers to the most recently built page.
    /// </summary>
    public static SecurityPage? Last;
    /// <summary>
    /// True when neither the sc_ip nor the sc_dns check passed; the verdict then shows the
    /// unreachable message instead of a score.
    /// </summary>
    bool _unreach;

    public Task DevRun() => RunAsync();

    /// <summary>Dev-only: expand a row and scroll to it.</summary>
    public void DevOpen(string key)
    {
        if (!_rows.TryGetValue(key, out var row)) return;
        row.Open();
        // The position is measured after a 250 ms delay, once the expanded row can have been laid
        // out. The offset lands 40 pixels above the row and is clamped at zero.
        DispatcherTimer.RunOnce(() =>
        {
            if (_sv == null) return;
            var p = row.View.TranslatePoint(new Avalonia.Point(0, 0), _body);
            if (p.HasValue) _sv.Offset = new Avalonia.Vector(0, Math.Max(0, p.Value.Y - 40));
        }, TimeSpan.FromMilliseconds(250));
    }

    public void DevTop()
    {
        if (_sv != null) _sv.Offset = new Avalonia.Vector(0, 0);
    }
    /// <summary>Last completed run's score.</summary>
    public int? LastScore => _lastScore;
    public IReadOnlyList<CheckResult> Results => _res;

    public SecurityPage()
    {
        Last = this;
        _root = new Grid { Margin = new Avalonia.Thickness(36, 28, 36, 0),
            RowDefinitions = new RowDefinitions("Auto,*") };
        _body = new StackPanel { Spacing = 14, Margin = new Avalonia.Thickness(0, 18, 0, 28) };

        _run = Ui.Btn(L.S("sc_run"), Ui.Kind.Primary, () =>
        {
            // While a run is busy the same button cancels it; RunAsync's finally block then
            // restores the label and the header.
            if (_busy) { _cts?.Cancel(); }
            else _ = RunAsync();
        }, "⟳");
        _root.Children.Add(Ui.Row(Ui.Title(L.S("security")), _run));

        _verdict.TextWrapping = TextWrapping.Wrap;
        _ctx.TextWrapping = TextWrapping.Wrap;
        var sub = Ui.Caption(L.S("sc_desc2"), P.Text3);
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The text column sits in the star column beside the ring, which takes the Auto column.
        var headText = Ui.V(6, _verdict, _ctx, _progress, sub);
        headText.VerticalAlignment = VerticalAlignment.Center;
        headText.Margin = new Avalonia.Thickness(22, 0, 0, 0);
        Grid.SetColumn(headText, 1);
        head.Children.Add(_ring);
        head.Children.Add(headText);
        _body.Children.Add(Ui.Card(head, new Avalonia.Thickness(22, 18)));

        // check rows grouped by category
        foreach (var cat in SecurityCheck.Cats)
        {
            // The header's right-hand caption is stored in _catPts so that PaintHeader can write
            // the category score into it later.
            var hdr = Ui.Row(Ui.H(8, Ui.T(CatIcon(cat), 13, FontWeight.Bold, P.Text2),
                Ui.Section(L.S("sc_cat_" + cat))), _catPts[cat] = Ui.Caption("", P.Text3));
            hdr.Margin = new Avalonia.Thickness(4, 6, 4, 0);
            _body.Children.Add(hdr);
            if (cat == "tor") _torHdr = hdr;
            var panel = new StackPanel();
            // Separators go only between rows. Their 60-pixel indent is the row padding of 14, the
            // dot width of 32 and the column margin of 14, so each line starts under the title
            // text.
            var first = true;
            foreach (var r in _res.Where(r => r.Cat == cat))
            {
                if (!first) panel.Children.Add(new Avalonia.Controls.Border
                {
                    Height = 1, Background = P.B(P.Separator),
                    Margin = new Avalonia.Thickness(60, 0, 0, 0)
                });
                first = false;
                var row = new Row(r);
                _rows[r.Key] = row;
                panel.Children.Add(row.View);
            }
            _body.Children.Add(new Avalonia.Controls.Border
                { Background = P.B(P.Surface), CornerRadius = Ui.RCard, ClipToBounds = true, Child = panel });
            if (cat == "tor")
                _body.Children.Add(Ui.Caption(L.S("sc_tor_note"), P.Text3));
        }
        var sv = new ScrollViewer { Content = _body };
        _sv = sv;
        Grid.SetRow(sv, 1);
        _root.Children.Add(sv);
        // Before any run, the ring shows its finished state with no score.
        _ring.Final(null);
        PaintHeader();
    }
    Control? _torHdr;
    ScrollViewer? _sv;
    /// <summary>
    /// A one-shot request: Refresh clears it as soon as it schedules the scroll to the tor header.
    /// </summary>
    public static bool FocusTor;

    /// <summary>
    /// Any category not listed, including "tor", gets the hourglass glyph. The U+FE0E selector asks
    /// for the text form of the gear rather than an emoji.
    /// </summary>
    static string CatIcon(string c) => c switch
    {
        "leak" => "◎",
        "tls" => "⚿",
        "sys" => "⚙\uFE0E",
        _ => "⧗",
    };

    public void Refresh()
    {
        PaintHeader();
        // The scroll waits 320 ms. It targets 6 pixels above the tor header, and falls back to
        // BringIntoView when there is no scroll viewer or the point cannot be translated.
        if (FocusTor && _torHdr is { } h)
        {
            FocusTor = false;
            DispatcherTimer.RunOnce(() =>
            {
                if (_sv != null)
                {
                    var p = h.TranslatePoint(default, _body);
                    if (p.HasValue) { _sv.Offset = new Avalonia.Vector(0, Math.Max(0, p.Value.Y - 6)); return; }
                }
                h.BringIntoView();
            }, TimeSpan.FromMilliseconds(320));
        }
    }

    void PaintHeader()
    {
        var core = SatraCore.I;
        var node = core.Active;
        // Context text and button state are touched only when idle, so the running message set by
        // RunAsync is not overwritten. Without an active node the button is disabled.
        if (!_busy)
        {
            _ctx.Text = node == null ? L.S("no_server")
                : core.Phase == ConnPhase.On ? L.F("sc_ctx_on", Ui.CleanName(node.Remarks))
                : L.F("sc_ctx_off", Ui.CleanName(node.Remarks));
            _run.IsEnabled = node != null;
        }
        foreach (var cat in SecurityCheck.Cats)
        {
            var all = _res.Where(r => r.Cat == cat).ToList();
            var max = all.Sum(r => r.Max);
            var done = all.Count(r => r.Done);
            // A category worth zero points shows "not scored" once any check is done. Otherwise
            // the caption stays blank until every check is done. It then shows the points over the
            // maximum of the checks that did not end Unknown; for example, maxima of 10, 10 and 5
            // with the 5 Unknown give points over 20.
            _catPts[cat].Text = max == 0 ? done > 0 ? L.S("sc_not_scored") : ""
                : done == all.Count ? L.F("sc_points", all.Sum(r => r.Points),
                    all.Where(r => r.State != CheckState.Unknown).Sum(r => r.Max))
                : "";
        }
    }

    async Task RunAsync()
    {
        // Guards against a second run and a missing node. DevRun reaches this without going
        // through the button's enabled state.
        if (_busy || SatraCore.I.Active == null) return;
        _busy = true;
        _cts = new CancellationTokenSource();
        // The cast relies on the button's content being a StackPanel whose last child is the label
        // text.
        var runRow = (StackPanel)_run.Content!;
        ((TextBlock)runRow.Children[^1]).Text = L.S("sc_stop");
        _verdict.Text = L.S("sc_running");
        // A different context message is chosen when the connection phase is not On.
        _ctx.Text = SatraCore.I.Phase == ConnPhase.On
            ? L.F("sc_ctx_on", Ui.CleanName(SatraCore.I.Active.Remarks))
            : L.F("sc_ctx_temp", Ui.CleanName(SatraCore.I.Active.Remarks));
        _lastScore = null;
        _unreach = false;
        _ring.Scanning(0);
        try
        {
            // Each progress callback is posted to the UI thread because Tick touches controls and
            // the callback may fire elsewhere.
            var (score, ctx) = await SecurityCheck.RunAsync(_res,
                () => Avalonia.Threading.Dispatcher.UIThread.Post(Tick),
                SatraCore.I.Active, _cts.Token);
            // When both address checks fail, the score is discarded so the ring and verdict do not
            // present it.
            _unreach = !Passed("sc_ip") && !Passed("sc_dns");
            _lastScore = _unreach ? null : score;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Logging.SaveLog("security", e); }
        finally
        {
            // _busy is cleared before the posted block runs, so its Tick skips the scanning update
            // and PaintHeader repaints the context and button.
            _busy = false;
            ((TextBlock)runRow.Children[^1]).Text = L.S("sc_run");
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Tick();
                _ring.Final(_lastScore);
                // Thresholds: 85 and up is good, 60 to 84 fair, below 60 bad; a score of 72 reads
                // as fair.
                _verdict.Text = _lastScore is not { } s ? (_unreach ? L.S("sc_unreach") : L.S("sc_intro"))
                    : L.S(s >= 85 ? "sc_good" : s >= 60 ? "sc_fair" : "sc_bad");
                // Failed and warned scored checks are ranked by points lost. Losses of 8, 3 and 5
                // put the 8 and 5 checks first, and their names are joined with a middle dot.
                var focus = _res.Where(r => r.Scored && r.State is CheckState.Fail or CheckState.Warn)
                    .OrderByDescending(r => r.Max - r.Points).Take(2)
                    .Select(r => L.S(r.Key)).ToList();
                // Without a score the progress line is cleared rather than left at the last count.
                _progress.Text = !_lastScore.HasValue ? ""
                    : focus.Count == 0 ? L.S("sc_all_good")
                    : L.F("sc_focus", string.Join(" · ", focus));
                PaintHeader();
            });
        }
    }

    void Tick()
    {
        // Every key in the result list must have a row, or the dictionary lookup throws.
        foreach (var r in _res) _rows[r.Key].Update(r);
        var total = _res.Count;
        var done = _res.Count(r => r.Done);
        // Progress is the done fraction; 5 of 20 gives a ring at 0.25 and the text "5/20".
        if (_busy) { _ring.Scanning(done / (double)total); _progress.Text = $"{done}/{total}"; }
        PaintHeader();
    }

    /// <summary>
    /// A key that is absent from the results counts as not passed.
    /// </summary>
    bool Passed(string k) => _res.FirstOrDefault(r => r.Key == k)?.State == CheckState.Pass;

    /// <summary>One check row: status dot, name, verdict pill and points; clicking it shows
    /// what the check means and the fix.</summary>
    sealed class Row
    {
        public readonly Avalonia.Controls.Border View;
        public Row(CheckResult r)
        {
            _key = r.Key;
            // The maximum is kept so Open can tell an unscored row.
            _max = r.Max;
            _glyph = new TextBlock { Text = "·", FontSize = 14, FontWeight = FontWeight.Bold,
                Foreground = P.B(P.Text3), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            // The transitions animate whatever Update assigns: the background fades over 380 ms,
            // the scale eases back over 420 ms and the opacity changes over 500 ms.
            _dot = new Avalonia.Controls.Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                Background = P.B(P.Fill), Child = _glyph, VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = Avalonia.RelativePoint.Center,
                RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)"),
                Transitions =
                [
                    new BrushTransition { Property = Avalonia.Controls.Border.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(380) },
                    new TransformOperationsTransition { Property = Avalonia.Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(420), Easing = new BackEaseOut() },
                    new DoubleTransition { Property = Avalonia.Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(500), Easing = new SineEaseInOut() },
                ],
            };
            // The summary line starts with the check's description and is later replaced by the
            // result detail. _what keeps the description in the expanded area.
            _detail = Ui.Caption(L.S(r.Key + "_d"), P.Text3);
            _detail.MaxWidth = 560;
            _detail.HorizontalAlignment = HorizontalAlignment.Left;
            _detail.Transitions = [new DoubleTransition { Property = Avalonia.Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(300) }];
            _pts = Ui.T("", 12, FontWeight.SemiBold, P.Text3);
            _pts.MinWidth = 54;
            _pts.TextAlignment = TextAlignment.Right;
            // The pill starts invisible with a space placeholder; Update fades it in only when
            // there is status text.
            _pill = Ui.Pill(" ", P.Text3, P.Fill);
            _pill.Opacity = 0;
            _pill.Transitions = [new DoubleTransition { Property = Avalonia.Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(300) }];
            _what = Ui.Caption(L.S(r.Key + "_d"), P.Text2);
            _what.MaxWidth = 560;
            _what.HorizontalAlignment = HorizontalAlignment.Left;
            _fix = Ui.T("", 12.5, FontWeight.Medium, P.Text, wrap: TextWrapping.Wrap);
            _fix.MaxWidth = 560;
            _more = Ui.V(6,
                _what,
                new Avalonia.Controls.Border { Background = P.B(P.Raised), CornerRadius = new CornerRadius(10),
                    Padding = new Avalonia.Thickness(12, 9), Child = _fix,
                    HorizontalAlignment = HorizontalAlignment.Left });
            _more.IsVisible = false;
            _more.Margin = new Avalonia.Thickness(0, 6, 0, 2);

            var title = Ui.T(L.S(r.Key), 14.5, FontWeight.SemiBold);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            // The title takes the remaining width, and the pill and points size to their content.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            top.Children.Add(title);
            Grid.SetColumn(_pill, 1);
            top.Children.Add(_pill);
            _pts.Margin = new Avalonia.Thickness(10, 0, 0, 0);
            Grid.SetColumn(_pts, 2);
            top.Children.Add(_pts);

            var col = Ui.V(3, top, _detail, _more);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Children.Add(_dot);
            col.Margin = new Avalonia.Thickness(14, 0, 0, 0);
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);
            View = new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(14, 12),
                Background = Avalonia.Media.Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
                Child = grid };
            // A click anywhere on the row toggles the explanation and fix.
            View.PointerReleased += (_, _) => _more.IsVisible = !_more.IsVisible;
        }

        /// <summary>Force-expand the row; an unscored row shows no points.</summary>
        public void Open()
        {
            _more.IsVisible = true;
            // For a zero-point row this blanks the points text that Update would otherwise fill
            // with the info label.
            if (_max == 0) _pts.Text = "";
        }

        readonly string _key;
        readonly int _max;
        public void Update(CheckResult r)
        {
            // The pulse below fires only when the state differs from the previous Update and the
            // result is done, so repeated Ticks with the same result do not pulse again.
            var changed = r.State != _state;
            _state = r.State;
            var (glyph, fg, bg, status) = r.State switch
            {
                CheckState.Pass => ("✓", P.Success, P.SuccessSoft, L.S("sc_status_pass")),
                CheckState.Warn => ("!", P.Warning, P.WarningSoft, L.S("sc_status_warn")),
                CheckState.Fail => ("✕", P.Danger, P.DangerSoft, L.S("sc_status_fail")),
                CheckState.Unknown => ("?", P.Text2, P.Fill, L.S("sc_status_unknown")),
                CheckState.Running => ("•", P.Accent, P.AccentSoft, ""),
                _ => ("·", P.Text3, P.Fill, ""),
            };
            _glyph.Text = glyph;
            _glyph.Foreground = P.B(fg);
            _dot.Background = P.B(bg);
            if (changed && r.Done)
            {
                // Result lands: the dot swells past 1.0 and springs back under the
                // transition's back-ease-out — a small settle, not a bounce.
                _dot.RenderTransform = TransformOperations.Parse("scale(1.18)");
                // After 170 ms the target returns to 1, and the transition settles the dot from
                // wherever the swell had reached.
                DispatcherTimer.RunOnce(() => _dot.RenderTransform = TransformOperations.Parse("scale(1)"),
                    TimeSpan.FromMilliseconds(170));
            }
            // A running check's dot is dimmed to 0.6.
            _dot.Opacity = r.State == CheckState.Running ? 0.6 : 1;
            // An empty status becomes a single space, and the pill is hidden through opacity
            // instead.
            if (_pill.Child is TextBlock pt) { pt.Text = status.Length == 0 ? " " : status; pt.Foreground = P.B(fg); }
            _pill.Background = P.B(bg);
            _pill.Opacity = status.Length == 0 ? 0 : 1;
            _detail.Text = r.State switch
            {
                CheckState.Idle => L.S(r.Key + "_d"),
                CheckState.Running => L.S("sc_checking"),
                _ => string.IsNullOrEmpty(r.Detail) ? L.S(r.Key + "_d") : r.Detail,
            };
            _detail.Foreground = P.B(r.State == CheckState.Running ? P.Accent : r.Done ? P.Text2 : P.Text3);
            // Points stay blank until done. A zero-point check shows the info label, an Unknown
            // result shows a dash over the maximum such as "–/10", and otherwise the text reads
            // like "7/10".
            _pts.Text = !r.Done ? "" : r.Max == 0 ? L.S("sc_info")
                : r.State == CheckState.Unknown ? $"–/{r.Max}" : $"{r.Points}/{r.Max}";
            _pts.Foreground = P.B(!r.Done || r.Max == 0 ? P.Text3 : fg);
            // Before a result there is a placeholder. A pass shows a tick with the reason the
            // check matters, and every other state shows the fix label followed by the check's
            // specific fix.
            _fix.Text = r.State switch
            {
                CheckState.Idle or CheckState.Running => L.S("sc_fix_after"),
                CheckState.Pass => "✓ " + L.S(r.Key + "_why"),
                _ => L.S("sc_fix") + " " + L.S(r.Key + "_fix"),
            };
        }
        /// <summary>
        /// The row starts Idle, so the first Update with any other state counts as a change.
        /// </summary>
        CheckState _state = CheckState.Idle;
        readonly TextBlock _glyph, _detail, _pts, _what, _fix;
        readonly Avalonia.Controls.Border _dot, _pill;
        readonly StackPanel _more;
    }
}
