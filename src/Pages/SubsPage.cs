/*
 * Manages the subscriptions page. It builds a header with update-all and add buttons, a search
 * box, and a scrolling list. The list holds a clipboard suggestion bar, a progress bar for
 * updating everything, and one card per subscription. Per-subscription UI state lives in sets and
 * dictionaries keyed by sub id. Every change calls BuildAsync, which merges overlapping calls and
 * rebuilds only the cards whose signature string changed. Updates go through UpdateOneAsync, which
 * UpdateAllAsync runs one sub at a time. Hub-linked subs open device and limit sheets whose hub
 * calls all pass through Try, which asks for a PIN and retries when the hub demands one.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

public partial class SubsPage : IPage
{
    /// <summary>
    /// After the constructor this grid has three rows: the header, the search box and the scroller
    /// that holds _list.
    /// </summary>
    private readonly Grid _root;
    /// <summary>
    /// BuildCoreAsync keeps the children in a fixed order: the clipboard bar, the update-all bar,
    /// then either the empty-state card or one slot per sub.
    /// </summary>
    private readonly StackPanel _list;
    private readonly Button _allBtn;

    public Control View => _root;

    /// <summary>
    /// Takes a control out of its current parent so it can be placed in a new card or bar, since an
    /// Avalonia control may have only one parent. Only content controls, borders and panels are
    /// handled; any other parent leaves the control where it is.
    /// </summary>
    private static void Detach(Control c)
    {
        var p = c.Parent;
        if (p is ContentControl cc) cc.Content = null;
        else if (p is Border b) b.Child = null;
        else if (p is Panel pa) pa.Children.Remove(c);
    }

    /// <summary>
    /// A new ring is created for each update-all run, and its reference identity is what the hide
    /// timer checks to tell one run from the next.
    /// </summary>
    private ProgressRing _allRing = new(26);

    /// <summary>
    /// Holds the ids whose update is running or whose ✓/✕ result is still on screen; while it is
    /// non-empty, update-all refuses to start.
    /// </summary>
    private readonly HashSet<string> _updating = new();
    /// <summary>
    /// Holds the last update outcome per id, and only for the short display window after the update
    /// finishes; Card and CardSig both read it.
    /// </summary>
    private readonly Dictionary<string, bool> _result = new();
    /// <summary>
    /// Holds one ring per updating sub, so each rebuild of that card reuses the same spinning ring
    /// instead of starting a new one.
    /// </summary>
    private readonly Dictionary<string, ProgressRing> _rings = new();
    /// <summary>
    /// Holds the ids of soft-deleted subs, which are kept out of the list and out of update-all
    /// until the undo window ends or undo is pressed.
    /// </summary>
    private readonly HashSet<string> _hidden = new();
    private readonly Border _allBar;
    /// <summary>
    /// _clipBar holds the clipboard suggestion card, and _clipSeen holds the last link offered, so
    /// the same link is not suggested twice.
    /// </summary>
    private readonly ContentControl _clipBar = new();
    private string _clipSeen;

    /// <summary>
    /// Returns the cached ring for this id, or creates one. It always detaches the ring from its
    /// previous card first, because a rebuilt card adds the same ring instance again.
    /// </summary>
    private ProgressRing RingFor(string id, double size)
    {
        if (!_rings.TryGetValue(id, out var r)) _rings[id] = r = new ProgressRing(size);
        Detach(r);
        r.Width = r.Height = size;
        return r;
    }

    /// <summary>
    /// Makes a text glyph spin. It turns 12° every 33 ms, which is 30 ticks of 12°, about one full
    /// turn per second.
    /// </summary>
    private static Control Spinner(Color c, double size = 14)
    {
        var rt = new RotateTransform();
        var t = new TextBlock { Text = "⟳", FontSize = size, Foreground = P.B(c), RenderTransform = rt, RenderTransformOrigin = RelativePoint.Center, VerticalAlignment = VerticalAlignment.Center };
        IDisposable d = null;
        // The timer starts only once the glyph is in the visual tree, and DispatcherTimer.Run
        // stops calling once the callback returns false. Returning IsVisible therefore ends the
        // spin when the glyph is hidden; detaching disposes the timer.
        t.AttachedToVisualTree += (_, _) => d = Avalonia.Threading.DispatcherTimer.Run(() => { rt.Angle = (rt.Angle + 12) % 360; return t.IsVisible; }, TimeSpan.FromMilliseconds(33));
        t.DetachedFromVisualTree += (_, _) => d?.Dispose();
        return t;
    }

    /// <summary>
    /// Prefers a non-empty Title from the saved subscription state and falls back to Remarks; the
    /// chosen text then goes through Ui.CleanName.
    /// </summary>
    private static string DisplayName(SubItem s)
        => Ui.CleanName(VelrelorState.I.Subs.TryGetValue(s.Id, out var m) && !string.IsNullOrEmpty(m.Title) ? m.Title : s.Remarks);

    /// <summary>
    /// _building and _again let BuildAsync merge rebuild requests. _built stays false until the
    /// first build, so only that first build animates the cards in.
    /// </summary>
    private bool _building;
    private bool _built;
    private bool _again;

    private async Task<bool> UpdateOneAsync(SubItem s, bool quiet = false)
    {
        // A sub already being updated is ignored. This stops a second click or update-all from
        // running it twice. The result is whether the update went through.
        if (!_updating.Add(s.Id)) return true;
        // Dropping the old ring makes RingFor create a fresh one. The rebuild is not awaited, so
        // the card switches to its spinner while the network update runs.
        _rings.Remove(s.Id);
        BuildAsync();

        // Failure means either the update threw, or the saved state for this sub carries an Error
        // string after the update.
        var ok = true;
        try { await SatraCore.I.UpdateSubsAsync(s.Id); }
        catch (Exception e) { ok = false; Logging.SaveLog("velrelor sub update", e); }
        VelrelorState.I.Subs.TryGetValue(s.Id, out var app);
        if (!string.IsNullOrEmpty(app?.Error)) ok = false;

        // ✓/✕ ảnh trên đúng cái ring đang quay, rồi mới bỏ nó
        if (_rings.TryGetValue(s.Id, out var ring)) ring.Done(ok);
        // Recording the result changes the card's signature, so the next build redraws the card
        // with the success or failure text.
        _result[s.Id] = ok;
        await BuildAsync();
        // The result stays on the card for 1.3 s. The id is still in _updating during this wait,
        // so clicking again does nothing until the card returns to normal.
        await Task.Delay(1300);
        _updating.Remove(s.Id);
        _result.Remove(s.Id);
        _rings.Remove(s.Id);
        await BuildAsync();
        // UpdateAllAsync passes quiet so it can show its own summary instead of one toast per sub.
        if (quiet) return ok;

        // Counts the profiles that now carry this sub id, so the success toast reports how many
        // configs the update produced.
        var n = SatraCore.I.Profiles.ProfileItems.Count(p => p.Subid == s.Id);
        SatraShell.I.Toast(!ok ? "✕ " + (string.IsNullOrEmpty(app?.Error) ? L.S("sub_fail") : app.Error) : "✓ " + L.F("sub_updated_n", n));
        return ok;
    }

    /// <summary>
    /// Updates every enabled, non-hidden subscription in sort order, one at a time, awaiting each.
    /// It keeps a running failure count for the summary.
    /// </summary>
    private async Task UpdateAllAsync()
    {
        // A null list from AppManager is treated as empty, which makes the run end immediately.
        var subs = (await AppManager.Instance.SubItems() ?? []).Where(x => x.Enabled && !_hidden.Contains(x.Id)).ToList();
        // Any single-sub update still in progress also blocks the whole run, because it leaves
        // _updating non-empty.
        if (subs.Count == 0 || _updating.Count > 0) return; // một lần một lượt thôi

        _allBtn.IsEnabled = false;
        // The ring value before each sub is i / count. With 4 subs it shows 0, 0.25, 0.5 and 0.75,
        // and it reaches 1 after the loop.
        _allRing = new ProgressRing(26) { Value = 0 };
        _allBar.Background = P.B(P.Surface);
        _allBar.IsVisible = true;
        var errors = 0;
        for (var i = 0; i < subs.Count; i++)
        {
            _allRing.Value = (double)i / subs.Count;
            // The bar's child is replaced on every pass, and the same ring goes into the new
            // content, so it must be detached from the previous content first.
            Detach(_allRing);
            _allBar.Child = Ui.H(12, _allRing, Ui.V(2, Ui.T(L.F("updating_n", i + 1, subs.Count), 13.5, FontWeight.SemiBold), Ui.Caption(DisplayName(subs[i]), P.Text3)));
            if (!await UpdateOneAsync(subs[i], true)) errors++;
        }

        _allRing.Value = 1;
        _allRing.Done(errors == 0);
        Detach(_allRing);
        // With 5 subs and 2 failures, the summary formats updated_with_errors with 3 and 2 and
        // uses the warning colour.
        _allBar.Child = Ui.H(12, _allRing, Ui.T(errors == 0 ? L.S("all_updated") : L.F("updated_with_errors", subs.Count - errors, errors), 13.5, FontWeight.SemiBold, errors == 0 ? P.Success : P.Warning));
        _allBtn.IsEnabled = true;
        // The summary stays up for 2.4 s and then the bar hides, unless another run has begun.
        var run = _allRing;
        DispatcherTimer.RunOnce(() => { if (_allRing == run) _allBar.IsVisible = false; }, TimeSpan.FromSeconds(2.4));
    }

    /// <summary>
    /// Opens the edit form for a subscription. AutoUpdateInterval is stored in minutes and shown in
    /// hours, so 90 shows as "1.5". Changes reach the SubItem only when Save is pressed.
    /// </summary>
    private void EditSheet(SubItem s)
    {
        var name = Ui.Input(L.S("name"), s.Remarks ?? "");
        var url = Ui.Input("https://…", s.Url ?? "");
        var ua = Ui.Input(L.S("ua_default"), s.UserAgent ?? "");
        var hrs = Ui.Input("0", s.AutoUpdateInterval > 0 ? (s.AutoUpdateInterval / 60.0).ToString("0.#") : "0");
        var en = s.Enabled;
        // A placeholder so the button lambdas can be built before the sheet exists. They capture
        // the variable, so they call the real closer once Sheet assigns it.
        Action close = () => { };

        static Control Labeled(string label, Control c) => Ui.V(6, Ui.Caption(label, P.Text2), c);

        var save = Ui.Btn(L.S("save"), Ui.Kind.Primary, async () =>
        {
            // Any absolute URI is accepted here, not only http or https.
            if (string.IsNullOrWhiteSpace(url.Text) || !Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out _))
            { SatraShell.I.Toast(L.S("sub_err_url")); return; }
            // A blank name keeps the existing Remarks instead of clearing it.
            s.Remarks = string.IsNullOrWhiteSpace(name.Text) ? s.Remarks : name.Text.Trim();
            s.Url = url.Text.Trim();
            s.UserAgent = ua.Text?.Trim() ?? "";
            // Hours are converted back to minutes with rounding: "2" gives 120 and "0.25" gives
            // 15. Text that is unparsable, zero or negative turns auto-update off.
            s.AutoUpdateInterval = double.TryParse(hrs.Text, out var h) && h > 0 ? (int)Math.Round(h * 60) : 0;
            s.Enabled = en;
            await ConfigHandler.AddSubItem(AppManager.Instance.Config, s);
            close();
            SatraShell.I.Toast(L.S("saved"));
            await BuildAsync();
        });

        close = SatraShell.I.Sheet(L.S("edit_sub"), Ui.V(14,
            Labeled(L.S("name"), name),
            Labeled(L.S("sub_url"), url),
            Labeled(L.S("update_every_h"), hrs),
            Labeled(L.S("user_agent"), ua),
            Ui.Row(Ui.T(L.S("enabled"), 14, FontWeight.Medium), Ui.Switch(en, v => en = v), 12),
            Ui.H(10, save, Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => close()))), 480);
    }

    /// <summary>
    /// Asks for confirmation before deleting, showing the sub's name and how many configs belong to
    /// it; the delete button hands off to SoftDelete.
    /// </summary>
    private void DeleteSheet(SubItem s)
    {
        Action close = () => { };
        // "Xóa" không xóa ngay: giấu khỏi danh sách, có cửa sổ hoàn tác, rồi mới xóa thật.
        // (Thời trước bấm nhầm là mất sạch, phải nhập lại link.)
        var n = SatraCore.I.Profiles.ProfileItems.Count(p => p.Subid == s.Id);
        close = SatraShell.I.Sheet(L.S("delete_sub"), Ui.V(16,
            Ui.T(L.F("delete_sub_q", DisplayName(s), n), 14, FontWeight.Normal, P.Text2, TextWrapping.Wrap),
            Ui.H(10, Ui.Btn(L.S("delete"), Ui.Kind.Danger, () => { close(); SoftDelete(s); }),
                     Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => close()))), 420);
    }

    /// <summary>
    /// Hides the sub at once and shows a 6 s toast with undo. The real deletion runs on a 6.3 s
    /// timer, which fires after the undo window, and skips itself if undo set the flag.
    /// </summary>
    private void SoftDelete(SubItem s)
    {
        _hidden.Add(s.Id);
        BuildAsync();
        bool undone = false;
        SatraShell.I.Toast(L.F("sub_deleted", DisplayName(s)), L.S("undo"), () => { undone = true; _hidden.Remove(s.Id); BuildAsync(); }, 6);
        DispatcherTimer.RunOnce(async () =>
        {
            if (undone) return;
            // The id that was active before deletion is captured here and handed to
            // FollowActiveAsync after the servers are refreshed.
            var active = AppManager.Instance.Config.IndexId;
            await ConfigHandler.DeleteSubItem(AppManager.Instance.Config, s.Id);
            VelrelorState.I.Subs.Remove(s.Id);
            VelrelorState.Save();
            // The id is removed from _hidden after the real delete, since the item no longer
            // exists in the list source.
            _hidden.Remove(s.Id);
            SatraCore.I.Profiles.RefreshServersRequested.Publish();
            await SatraCore.I.FollowActiveAsync(active);
            await BuildAsync();
        }, TimeSpan.FromSeconds(6.3));
    }

    /// <summary>
    /// Builds the fixed page frame. Subscription cards are added later by BuildAsync, which is
    /// triggered through Refresh or the search box.
    /// </summary>
    public SubsPage()
    {
        _root = new Grid { Margin = new Thickness(36, 28, 36, 0), RowDefinitions = new RowDefinitions("Auto,*") };
        _list = new StackPanel { Spacing = 12, Margin = new Thickness(0, 18, 0, 28) };

        // The header row holds the title and the update-all and add buttons; the update-all button
        // is kept in _allBtn so a run can disable it.
        _root.Children.Add(Ui.Row(Ui.Title(L.S("subs")), Ui.H(8,
            _allBtn = Ui.Btn(L.S("update_all"), Ui.Kind.Ghost, () => UpdateAllAsync(), "⟳", 13),
            Ui.Btn(L.S("add"), Ui.Kind.Tinted, () => AddAsync(), "+", 13)), 12));

        // The update-all bar lives in _list from the start and stays hidden until a run begins.
        _allBar = new Border { IsVisible = false, Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(14) };
        _list.Children.Add(_allBar);

        // Có tới ~25 sub rồi (aggregator) — không có ô lọc thì không tìm nổi thằng cần sửa.
        var search = Ui.Input(L.S("search_subs"), "");
        search.Width = 320;
        search.HorizontalAlignment = HorizontalAlignment.Right;
        search.Margin = new Thickness(0, 14, 0, 0);
        // Each keystroke stores the trimmed query and requests a rebuild. Rapid typing is merged
        // by BuildAsync's loop.
        search.TextChanged += (_, _) => { _q = search.Text?.Trim() ?? ""; BuildAsync(); };
        // Replaces the two-row layout set above with three rows, so the search box sits between
        // the header and the scroller.
        _root.RowDefinitions = new RowDefinitions("Auto,Auto,*");
        Grid.SetRow(search, 1);
        _root.Children.Add(search);

        var scroller = new ScrollViewer { Content = _list };
        Grid.SetRow(scroller, 2);
        _root.Children.Add(scroller);
    }

    private static bool LooksLikeImport(string t)
        => t is { Length: < 200_000 } && System.Text.RegularExpressions.Regex.IsMatch(t, @"(https?|vmess|vless|trojan|ss|hysteria2?|hy2|tuic|wireguard)://", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Opens the add sheet, pre-filled with the clipboard text when it passes LooksLikeImport. The
    /// same check guards the Add button, and valid text goes to AddFromClipboardAsync.
    /// </summary>
    private async Task AddAsync()
    {
        var clip = await SatraShell.I.ClipboardText();
        var box = Ui.Input(L.S("paste_link"), LooksLikeImport(clip) ? clip.Trim() : "");
        box.AcceptsReturn = true;
        box.Height = 96;
        box.TextWrapping = TextWrapping.Wrap;
        Action close = () => { };
        var add = Ui.Btn(L.S("add"), Ui.Kind.Primary, async () =>
        {
            var t = box.Text?.Trim();
            if (!LooksLikeImport(t)) { SatraShell.I.Toast(L.S("sub_err_url")); return; }
            close();
            await SatraCore.I.AddFromClipboardAsync(t);
            BuildAsync();
        }, "+", 14);
        // Lets the user pick one image and decodes a QR code into the text box. Cancelling the
        // picker is silent, while an image with no readable code shows a toast.
        var qr = Ui.Btn("QR", Ui.Kind.Ghost, async () =>
        {
            var f = (await SatraShell.I.Window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("Image") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"] }]
            })).FirstOrDefault();
            var path = f?.TryGetLocalPath();
            var qt = path == null ? null : QRCodeUtils.ParseBarcode(path);
            if (string.IsNullOrEmpty(qt)) { if (path != null) SatraShell.I.Toast("QR ✕"); return; }
            box.Text = qt;
        }, "▦", 13);
        close = SatraShell.I.Sheet(L.S("add_sub"), Ui.V(12, box, Ui.H(10, add, qr, Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => close())))
            , 520);
    }

    /// <summary>
    /// Neither call is awaited; the page returns at once while the rebuild and the clipboard check
    /// run.
    /// </summary>
    public void Refresh() { BuildAsync(); CheckClipboardAsync(); }

    // Desktop phải tự đi hỏi clipboard: không nhận được chia sẻ như Android.
    private async Task CheckClipboardAsync()
    {
        // Suggests only a single-line clipboard value that starts with "http", parses as an
        // absolute URI, differs from the last suggestion, and matches no existing sub URL
        // (compared trimmed and case-insensitive). Any exception leaves the bar unchanged.
        try
        {
            var t = (await SatraShell.I.ClipboardText())?.Trim();
            if (t == null || t == _clipSeen || !t.StartsWith("http", StringComparison.OrdinalIgnoreCase) || t.Contains('\n') || !Uri.TryCreate(t, UriKind.Absolute, out _)) return;
            var subs = await AppManager.Instance.SubItems() ?? [];
            if (subs.Any(x => string.Equals(x.Url?.Trim(), t, StringComparison.OrdinalIgnoreCase))) return;
            // Recorded before the bar is shown, so a link the user dismissed is not offered again
            // on the next Refresh.
            _clipSeen = t;
            _clipBar.Content = Ui.Enter(Ui.Card(Ui.Row(
                Ui.V(2, Ui.T(L.S("clip_sub"), 13.5, FontWeight.SemiBold), Ui.Caption(HostOf(t), P.Text3)),
                Ui.H(8, Ui.Btn(L.S("add"), Ui.Kind.Primary, async () =>
                {
                    _clipBar.Content = null;
                    await SatraCore.I.AddFromClipboardAsync(t);
                    BuildAsync();
                }, "+", 13), Ui.IconBtn("✕", () => _clipBar.Content = null, L.S("close"), P.Text3, 13)), 12), new Thickness(16, 10), P.AccentSoft));
        }
        catch { }
    }

    /// <summary>
    /// Merges rebuild requests. A call that arrives during a build only sets _again and returns,
    /// and the running loop then does one more pass. Many calls during a build therefore cost at
    /// most one extra pass, and the finally block clears the flag even when a build throws.
    /// </summary>
    private async Task BuildAsync(bool force = false)
    {
        // HookPills subscribes only once, so calling it on every build is harmless.
        HookPills();
        if (_building) { _again = true; return; }            // đang dựng thì gom lại, dựng lại sau
        _building = true;
        try
        {
            do { _again = false; await BuildCoreAsync(force); } while (_again);
        }
        finally { _building = false; }
    }

    private string _q = "";

    // Thay toàn bộ con thì danh sách flash lên mỗi lần có gì đổi.
    // Card k đổi thì giữ nguyên; đổi thì cross-dissolve.
    private readonly Dictionary<string, (ContentControl Slot, string Sig)> _cards = new();
    /// <summary>
    /// The empty-state card is one reused control, so BuildCoreAsync can keep it in the list by
    /// identity.
    /// </summary>
    private readonly ContentControl _empty = new();
    /// <summary>
    /// Holds the ids of cards whose server list is expanded.
    /// </summary>
    private readonly HashSet<string> _open = new();
    // Mỗi dòng server có đủ ping + tải.
    private readonly Dictionary<string, (ContentControl Pill, ProfileItemModel P)> _pills = new();
    /// <summary>
    /// Makes sure the ping-change handler is attached only once.
    /// </summary>
    private bool _pillHooked;

    /// <summary>
    /// Joins every value that Card reads into one string. A change in any of them, including the UI
    /// language, changes the signature and triggers a redraw of that card. The values are
    /// concatenated without separators.
    /// </summary>
    private string CardSig(SubItem s)
    {
        var st = VelrelorState.I;
        st.Subs.TryGetValue(s.Id, out var m);
        var n = SatraCore.I.Profiles.ProfileItems.Count(p => p.Subid == s.Id);
        return $"{s.Remarks}{s.AutoUpdateInterval}{s.Enabled}{s.Url}{s.Sort}{n}{_updating.Contains(s.Id)}{(_result.TryGetValue(s.Id, out var ok) ? ok : (bool?)null)}{_open.Contains(s.Id)}{st.Hub.ContainsKey(s.Id)}{L.Lang}" +
               (m == null ? "" : $"{m.Fetched}{m.Error}{m.Up + m.Down}{m.Total}{m.Expire}{m.Title}{m.Announce}{m.RenewUrl}{m.SupportUrl}{m.HubBase}");
    }

    /// <summary>
    /// Computes the wanted list of children and reuses each sub's slot. It redraws only the cards
    /// whose signature changed (or all of them when forced), then reorders _list in place instead
    /// of clearing it.
    /// </summary>
    private async Task BuildCoreAsync(bool force)
    {
        var all = await AppManager.Instance.SubItems() ?? [];
        var subs = all.Where(x => !_hidden.Contains(x.Id)).OrderBy(x => x.Sort).ToList();
        // The search matches a substring of the display name or the URL, case-insensitive.
        if (_q.Length > 0) subs = subs.Where(x => (DisplayName(x) + " " + x.Url).Contains(_q, StringComparison.OrdinalIgnoreCase)).ToList();
        var first = !_built; _built = true;

        var items = new List<Control> { _clipBar, _allBar };
        if (subs.Count == 0)
        {
            _empty.Content = Ui.Card(Ui.V(10,
                Ui.T(_q.Length > 0 ? "—" : L.S("no_server"), 16, FontWeight.SemiBold),
                Ui.Caption(L.S("add_hint")),
                Ui.Btn(L.S("add_clip"), Ui.Kind.Primary, () => AddAsync(), null, 14)), new Thickness(20));
            items.Add(_empty);
        }

        var idx = 0;
        foreach (var s in subs)
        {
            var sig = CardSig(s);
            if (!_cards.TryGetValue(s.Id, out var entry))
            {
                // Each new slot fades opacity changes over 180 ms. The empty Sig marks a slot
                // whose card has never been drawn.
                entry = (new ContentControl { Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) }] }, "");
            }
            if (force || entry.Sig != sig)
            {
                var card = Card(s);
                // On the very first build, cards enter with a 40 ms stagger per position, so the
                // third card starts at 80 ms.
                entry.Slot.Content = first ? Ui.Enter(card, idx * 40) : card;
                // When an existing card is redrawn, opacity drops to 0.55 and a
                // background-priority post sets it back to 1. The slot's transition then fades the
                // new content in.
                if (entry.Sig != "" && !first) { entry.Slot.Opacity = 0.55; Avalonia.Threading.Dispatcher.UIThread.Post(() => entry.Slot.Opacity = 1, Avalonia.Threading.DispatcherPriority.Background); }
                entry.Sig = sig;
            }
            _cards[s.Id] = entry;
            items.Add(entry.Slot);
            idx++;
        }
        // Drops slots for subs no longer shown, whether deleted, hidden or filtered out. A
        // filtered sub that comes back gets a fresh slot and a fresh card.
        foreach (var k in _cards.Keys.Where(k => subs.All(s => s.Id != k)).ToList()) _cards.Remove(k);

        // Sắp lại CẢ container cho khớp thứ tự — k chỉ card, cả thanh up-all/clip ở trên.
        for (var i = 0; i < items.Count; i++)
        {
            // Moves a child that already exists into position i, or inserts one that is new. After
            // this loop the first items.Count children match items in order.
            if (i >= _list.Children.Count || _list.Children[i] != items[i])
            {
                var at = _list.Children.IndexOf(items[i]);
                if (at >= 0) _list.Children.Move(at, i); else _list.Children.Insert(i, items[i]);
            }
        }
        while (_list.Children.Count > items.Count) _list.Children.RemoveAt(_list.Children.Count - 1);
    }

    /// <summary>
    /// Swaps the sub with its neighbour in sort order, renumbers every sub from 1 and saves each
    /// one. With A, B, C, moving C up gives A, C, B with Sort values 1, 2, 3. A move past either
    /// end does nothing.
    /// </summary>
    private async Task MoveAsync(SubItem s, int dir)
    {
        var subs = (await AppManager.Instance.SubItems() ?? []).OrderBy(x => x.Sort).ToList();
        var i = subs.FindIndex(x => x.Id == s.Id);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= subs.Count) return;
        (subs[i], subs[j]) = (subs[j], subs[i]);
        for (var k = 0; k < subs.Count; k++) { subs[k].Sort = k + 1; await ConfigHandler.AddSubItem(AppManager.Instance.Config, subs[k]); }
        await BuildAsync();
    }

    /// <summary>
    /// The handler is posted to the UI thread and rewrites every pill currently in _pills from the
    /// latest delay and pending status. Entries are added in ServersOf and are not removed here.
    /// </summary>
    private void HookPills()
    {
        if (_pillHooked) return;
        _pillHooked = true;
        PingEngine.I.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var (pill, p) in _pills.Values)
                pill.Content = ServersPage.PingPill(ServersPage.Delay(p), PingEngine.I.Get(p.IndexId).Status == PingStatus.Pending);
        });
    }

    /// <summary>
    /// Builds the expanded server list for a sub: each row shows the name, a dot for the active
    /// server, traffic from UsageHistory.PerConfig(30) when it is non-zero, and a ping pill
    /// registered in _pills for live updates.
    /// </summary>
    private Control ServersOf(SubItem s)
    {
        var items = SatraCore.I.Profiles.ProfileItems.Where(p => p.Subid == s.Id).ToList();
        var perCfg = UsageHistory.PerConfig(30);
        var panel = new StackPanel { Spacing = 0 };
        foreach (var p in items)
        {
            var id = p.IndexId ?? "";
            perCfg.TryGetValue(id, out var bytes);
            var pill = new ContentControl();
            pill.Content = ServersPage.PingPill(ServersPage.Delay(p), PingEngine.I.Get(id).Status == PingStatus.Pending);
            _pills[id] = (pill, p);
            var usage = Ui.H(8, Ui.Caption(bytes.Up + bytes.Down > 0 ? Ui.Ltr($"↓ {Ui.Bytes(bytes.Down)}  ↑ {Ui.Bytes(bytes.Up)}") : "", P.Text3), pill);
            var title = Ui.T((p.IndexId == SatraCore.I.Active?.IndexId ? "● " : "") + Ui.CleanName(p.Remarks), 13, FontWeight.Medium);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var row = Ui.Row(title, usage, 12);
            panel.Children.Add(new Border { Padding = new Thickness(10, 6), Child = row });
        }
        // The ping button pings every server listed in this panel.
        var ping = Ui.Btn(L.S("ping"), Ui.Kind.Ghost, () => PingGuard.All(items), "◎", 12);
        return new Border { Background = P.B(P.Fill), CornerRadius = Ui.RCtl, Padding = new Thickness(6), Child = Ui.V(4, panel, ping) };
    }

    /// <summary>
    /// Builds one subscription card. It shows a header with icon, name, facts and controls, then an
    /// optional error box, quota and expiry section, badges and announcement, followed by the
    /// command buttons and, when expanded, the server list.
    /// </summary>
    private Control Card(SubItem s)
    {
        var st = VelrelorState.I;
        st.Subs.TryGetValue(s.Id, out var m);
        var name = Ui.CleanName(!string.IsNullOrEmpty(m?.Title) ? m.Title : s.Remarks);
        // A Fetched value of 0, or no saved state at all, counts as never updated.
        var last = m != null && m.Fetched > 0
            ? L.F("updated_ago", RelTime(m.Fetched))
            : L.S("never_updated");
        var n = SatraCore.I.Profiles.ProfileItems.Count(p => p.Subid == s.Id);

        var facts = new WrapPanel { Orientation = Orientation.Horizontal };
        void Fact(Control c) { c.Margin = new Thickness(0, 0, 10, 0); c.VerticalAlignment = VerticalAlignment.Center; facts.Children.Add(c); }
        var updating = _updating.Contains(s.Id);
        // Toggling saves the sub at once, posts a reconnect notice and rebuilds, without waiting
        // for a Save press.
        var sw = Ui.Switch(s.Enabled, async v =>
        {
            s.Enabled = v;
            await ConfigHandler.AddSubItem(AppManager.Instance.Config, s);
            SatraCore.I.Notify(L.S("reconnect_note"));
            BuildAsync();
        });

        // While the sub is updating, the icon turns transparent but keeps its size, and the ring
        // is stacked at the same centre in the panel.
        var markPanel = new Panel();
        markPanel.Children.Add(new TextBlock { Text = "▣", FontSize = 18, Foreground = P.B(s.Enabled ? P.Accent : P.Text3), Opacity = updating ? 0 : 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        if (updating)
        {
            var ring = RingFor(s.Id, 30);
            ring.HorizontalAlignment = HorizontalAlignment.Center;
            ring.VerticalAlignment = VerticalAlignment.Center;
            markPanel.Children.Add(ring);
        }
        var mark = new Border { Width = 42, Height = 42, CornerRadius = Ui.RCtl,
            Background = P.B(s.Enabled ? P.AccentSoft : P.Fill), Child = markPanel };

        var title = Ui.T(name, 15.5, FontWeight.SemiBold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        Fact(Ui.T(L.F("configs_count", n), 12, FontWeight.Medium, P.Text2));
        var pass = _result.TryGetValue(s.Id, out var ok) ? ok : (bool?)null;
        // The status text picks the first case that holds: success result, failure result,
        // updating, then last-updated time.
        Fact(Ui.T(pass == true ? L.S("sub_ok") : pass == false ? L.S("sub_fail") : updating ? L.S("sub_updating") : last,
            12, pass == null ? FontWeight.Normal : FontWeight.SemiBold, pass == true ? P.Success : pass == false ? P.Danger : updating ? P.Accent : P.Text3));
        if (VelrelorState.I.Hub.ContainsKey(s.Id)) Fact(Ui.Pill("Velrelor Hub", P.Info, P.InfoSoft, 10));

        var host = HostOf(s.Url);
        if (!string.IsNullOrEmpty(host)) Fact(Ui.T(Ui.Ltr(host), 12, FontWeight.Normal, P.Text3));

        var upd = Ui.IconBtn("⟳", () => UpdateOneAsync(s), L.S("update"), P.Text2, 15);
        upd.IsEnabled = !updating;
        var controls = Ui.H(10, upd, sw);
        foreach (var c in controls.Children) c.VerticalAlignment = VerticalAlignment.Center;

        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var mid = Ui.V(3, title, facts);
        mid.Margin = new Thickness(12, 0);
        mid.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(mid, 1); Grid.SetColumn(controls, 2);
        inner.Children.Add(mark); inner.Children.Add(mid); inner.Children.Add(controls);

        var parts = new List<Control> { inner };

        // The saved error is shown only when no update is running, so a retry does not show the
        // old error next to the spinner.
        if (!updating && !string.IsNullOrEmpty(m?.Error))
            parts.Add(new Border { Background = P.B(P.DangerSoft), CornerRadius = Ui.RCtl, Padding = new Thickness(12, 8),
                Child = Ui.H(8, Ui.T("⚠", 14, FontWeight.Normal, P.Danger), Ui.V(2,
                    Ui.T(L.S("update_failed"), 13, FontWeight.SemiBold, P.Danger),
                    Ui.T($"{m.Error} · {RelTime(m.ErrorAt)}", 12.5, FontWeight.Normal, P.Text2, TextWrapping.Wrap))) });

        // The quota section appears only when the saved state has a total, an expiry or any
        // traffic.
        if (m != null && (m.Total > 0 || m.Expire > 0 || m.Up + m.Down > 0))
        {
            var used = Math.Max(0, m.Up + m.Down);
            var (frac, label, _) = SubInfo.Describe(m);
            var lc = P.Level(frac);

            if (m.Total > 0)
            {
                var left = Math.Max(0, m.Total - used);
                parts.Add(Ui.Bar(frac, lc, 6));
                // The percent left is 100 × (1 − frac), rounded and clamped to 0–100, using frac
                // from SubInfo.Describe; a frac of 0.3 shows 70.
                parts.Add(Ui.Row(
                    Ui.V(4, Ui.T(L.F("quota_left", Ui.Bytes(left), Ui.Bytes(m.Total)), 13.5, FontWeight.SemiBold, lc, TextWrapping.Wrap), Ui.Caption($"{Ui.Bytes(used)} {L.S("used")} · {L.F("quota_pct", Math.Clamp((int)Math.Round(100 * (1 - frac)), 0, 100))}", P.Text3)),
                    ExpirePill(m), 12));
            }
            else
            {
                // Không có trần (hạn mức 0 = vô hạn): chỉ hiện nhãn.
                parts.Add(Ui.Row(Ui.T(label, 14, FontWeight.SemiBold, P.Text2, TextWrapping.Wrap), ExpirePill(m), 12));
            }

            var badges = new List<Control>();
            if (s.AutoUpdateInterval > 0) badges.Add(Ui.Pill(L.S("auto_update_on"), P.Info, P.InfoSoft, 10.5));
            if (!s.Enabled) badges.Add(Ui.Pill(L.S("sub_off"), P.Text3, P.Fill, 10.5));
            if (badges.Count > 0) parts.Add(new WrapPanel { Orientation = Orientation.Horizontal, Children = { Ui.H(6, badges.ToArray()) } });

            if (!string.IsNullOrWhiteSpace(m.Announce))
                parts.Add(new Border { Background = P.B(P.InfoSoft), CornerRadius = Ui.RCtl, Padding = new Thickness(12, 8),
                    Child = Ui.H(10, Icons.Make("📣", 15, P.Info), Ui.T(m.Announce, 13, FontWeight.Normal, P.Text, TextWrapping.Wrap)) });
        }

        var open = _open.Contains(s.Id);
        var arrow = Ui.T("›", 15, FontWeight.SemiBold, P.Text2);
        arrow.FlowDirection = FlowDirection.LeftToRight;
        // The arrow is forced left-to-right, so the rotation sign alone picks its direction: 90°
        // when open, or −90° in right-to-left layouts.
        arrow.RenderTransform = new RotateTransform(open ? (L.Rtl ? -90 : 90) : 0);
        arrow.RenderTransformOrigin = RelativePoint.Center;
        var view = Ui.Btn(L.S("servers") + $"  {n}", Ui.Kind.Ghost, Toggle, null, 12.5);
        // Replaces the plain label set above with the arrow, the label text and a count pill.
        view.Content = Ui.H(6, arrow, Ui.T(L.S("servers"), 12.5, FontWeight.Medium, P.Text2), Ui.Pill(n.ToString(), P.Text2, P.Fill, 10));

        var btns = new List<Control>
        {
            view,
            Ui.IconBtn("✎", () => EditSheet(s), L.S("edit"), P.Text3, 13),
            Ui.IconBtn("🗑", () => DeleteSheet(s), L.S("delete"), P.Text3, 13)
        };
        var renew = m?.RenewUrl;
        // The renew and support buttons appear only for http or https links, which
        // ProcUtils.ProcessStart opens.
        if (IsWebLink(renew)) btns.Add(Ui.Btn(L.S("renew"), Ui.Kind.Primary, () => ProcUtils.ProcessStart(renew, ""), null, 13));
        var support = m?.SupportUrl;
        if (IsWebLink(support)) btns.Add(Ui.Btn(L.S("support"), Ui.Kind.Tinted, () => ProcUtils.ProcessStart(support, ""), null, 13));
        // Hub-registered subs get the devices and limits buttons, while subs that only carry a
        // HubBase get a one-tap register button instead.
        if (VelrelorState.I.Hub.ContainsKey(s.Id))
        {
            btns.Add(Ui.Btn(L.S("devices"), Ui.Kind.Ghost, () => DevicesSheet(s.Id), "▢", 13));
            btns.Add(Ui.Btn(L.S("limits"), Ui.Kind.Ghost, () => LimitsSheet(s.Id), "◔", 13));
        }
        else if (!string.IsNullOrEmpty(m?.HubBase))
        {
            // Sub có HubBase: một lần chạm là app tự đăng ký vào hub.
            btns.Add(Ui.Btn(L.S("hub_register"), Ui.Kind.Tinted, async () =>
            {
                await HubSync.EnsureRegisteredAsync(s);
                BuildAsync();
            }, null, 13));
        }
        btns.Add(Ui.IconBtn("↑", () => MoveAsync(s, -1), L.S("move_up"), P.Text3, 13));
        btns.Add(Ui.IconBtn("↓", () => MoveAsync(s, 1), L.S("move_down"), P.Text3, 13));

        var cmd = new WrapPanel();
        cmd.Children.Add(Ui.H(8, btns.ToArray()));
        parts.Add(cmd);

        if (open) parts.Add(Ui.Enter(ServersOf(s)));
        // Disabled subs draw their card on a colour halfway between the surface and background
        // colours.
        return Ui.Card(Ui.V(12, parts.ToArray()), new Thickness(18, 14), s.Enabled ? null : P.Lerp(P.Surface, P.Bg, 0.5));

        void Toggle()
        {
            // Remove returns false when the card was closed, so that branch opens the card and
            // pings its servers; otherwise the card just closes.
            if (!_open.Remove(s.Id))
            {
                _open.Add(s.Id);
                // Mở ra là ping ngay các server của sub này.
                PingGuard.All(SatraCore.I.Profiles.ProfileItems.Where(p => p.Subid == s.Id).ToList());
            }
            BuildAsync();
        }
    }

    /// <summary>
    /// Warns when less than 259,200 s (3 days) remain, and shows "expires today" under 86,400 s.
    /// With 216,000 s (2.5 days) it uses the warning colour, and the days count rounds up to 3.
    /// </summary>
    private static Border ExpirePill(SubMeta m)
    {
        if (m.Expire <= 0) return Ui.Pill(L.S("no_expiry"), P.Text3, P.Fill, 10.5);
        long secs = SubInfo.ExpireUnixSeconds(m.Expire) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var c = secs <= 0 ? P.Danger : secs < 259200 ? P.Warning : P.Text2;
        var bg = secs <= 0 ? P.DangerSoft : secs < 259200 ? P.WarningSoft : P.Fill;
        var text = secs <= 0 ? L.S("expired")
                 : secs < 86400 ? L.S("expires_today")
                 : L.F("days_left", Math.Ceiling(secs / 86400.0));
        return Ui.Pill(text, c, bg, 10.5);
    }

    /// <summary>
    /// Shows the largest whole unit: 90 minutes gives ago_h with 1, and 30 hours gives ago_d with
    /// 1. A time in the future gives a negative span, which reads as "now".
    /// </summary>
    private static string RelTime(long unixSec)
    {
        var span = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unixSec);
        if (span.TotalMinutes < 1) return L.S("ago_now");
        if (span.TotalHours < 1) return L.F("ago_m", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return L.F("ago_h", (int)span.TotalHours);
        return L.F("ago_d", (int)span.TotalDays);
    }

    /// <summary>
    /// Returns an empty string for text that is not an absolute URI, which callers treat as "no
    /// host".
    /// </summary>
    private static string HostOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";

    private static bool IsWebLink(string url)
        => !string.IsNullOrEmpty(url)
           && Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Holds entered PINs by sub id. The field is static, so it outlives any one page instance for
    /// the life of the process.
    /// </summary>
    private static readonly Dictionary<string, string> Pins = new();

    /// <summary>
    /// Returns HubSync's client for the sub, with any cached PIN applied; it returns null when
    /// HubSync has no client.
    /// </summary>
    private static HubClient Client(string subId)
    {
        var c = HubSync.ClientFor(subId);
        if (c != null && Pins.TryGetValue(subId, out var p)) c.Pin = p;
        return c;
    }

    /// <summary>
    /// Wraps Client in a completed task, so the owner-only actions can await it.
    /// </summary>
    private static Task<HubClient> Owner(string subId) => Task.FromResult(Client(subId));

    // Mọi lệnh đi qua MỘT đường: hub đòi PIN thì hỏi PIN rồi thử lại.
    private static async Task<T> Try<T>(HubClient c, Func<Task<T>> f, string subId = null)
    {
        // A PIN error prompts for the PIN and retries, up to 3 attempts in total; a PIN error on the
        // last one gives up without prompting. An empty PIN cancels. Every failure path returns
        // default (null or false), which callers treat as "do nothing".
        for (int a = 0; a < 3; a++)                 // thử lại sau khi nhập PIN (tối đa 3 lượt)
        {
            try { return await f(); }
            catch (HubException e) when (e.Code.Contains("pin", StringComparison.OrdinalIgnoreCase))
            {
                // Trace: a PIN error on the first attempt only prompts. On the second it shows
                // "wrong pin" and prompts again. On the third it shows "wrong pin" and returns
                // default.
                if (a > 0) SatraCore.I.Notify(L.S("wrong_pin"));
                if (a == 2) return default;
                var pin = await SatraShell.I.Prompt(L.S("pick_pin"), "PIN", secret: true);
                if (string.IsNullOrEmpty(pin)) return default;
                c.Pin = pin;
                // When no subId is given, it finds the hub entry whose token matches this client,
                // so the PIN can still be cached under the right sub.
                if ((subId ??= VelrelorState.I.Hub.FirstOrDefault(kv => kv.Value.Token == c.Token).Key) is { } k) Pins[k] = pin;
            }
            catch (HubException e) { SatraCore.I.Notify(e.Message); return default; }
            catch (Exception e) { SatraCore.I.Notify(e.Message); return default; }
        }
        return default;
    }

    // ─── Thiết bị ────────────────────────────────────────────

    private async Task DevicesSheet(string subId)
    {
        // A null row list means Try failed or the PIN prompt was cancelled, so no sheet opens.
        var c = Client(subId);
        if (c == null) return;
        var rows = await Try(c, c.Devices);
        if (rows == null) return;

        // The id of this device marks its own row in the list.
        var self = VelrelorState.I.Hub[subId].DeviceId;
        Action close = () => { };
        var list = new List<Control>();

        foreach (var d in rows.OfType<JsonObject>())
        {
            var id = d["id"]?.ToString() ?? "";
            var online = d["online"]?.GetValue<bool>() ?? false;
            var usage = d["usage"];
            // Reads a usage counter as a number, and treats a missing or non-numeric counter as 0.
            long Tot(string k) => long.TryParse(usage?[k]?.ToString(), out var v) ? v : 0;
            var stats = $"{d["os"]} · {Ui.Bytes(Tot("today"))} {L.S("today")} · {Ui.Bytes(Tot("up") + Tot("down"))} {L.S("total")}";
            var dot = new Border { Width = 9, Height = 9, CornerRadius = Ui.RPill, Background = P.B(online ? P.Success : P.Text3) };
            var name = (d["name"]?.ToString() ?? id) + (id == self ? "  (" + L.S("this_device") + ")" : "");
            list.Add(Ui.ListRow(name, stats, Ui.H(4, dot,
                Ui.IconBtn("◔", () => { close(); LimitsSheet(subId, id, d["name"]?.ToString()); }, L.S("limits"), P.Text2, 14),
                Ui.IconBtn("🗑", async () =>
                {
                    var oc = await Owner(subId);
                    // After a successful delete the sheet closes and reopens, so the list is
                    // fetched again.
                    if (oc != null && await Try(oc, async () => { await oc.DeleteDevice(id); return true; })) { close(); await DevicesSheet(subId); }
                }, L.S("delete"), P.Danger, 14))));
        }

        close = SatraShell.I.Sheet(L.S("devices"), Ui.V(14, Ui.Group(list.ToArray()),
            Ui.Btn(L.S("owner_pin"), Ui.Kind.Ghost, () => SetPin(subId), "🔒", 13)), 560);
    }

    /// <summary>
    /// Asks for the old PIN (which may be empty) and a new one. A new PIN shorter than 4 characters
    /// aborts. On success the new PIN is set on the client and cached for this sub.
    /// </summary>
    private static async Task SetPin(string subId)
    {
        var c = Client(subId);
        if (c == null) return;
        var old = await SatraShell.I.Prompt(L.S("pick_pin") + " (old / empty)", "PIN", secret: true);
        var nw = await SatraShell.I.Prompt(L.S("set_pin"), "PIN", secret: true);
        if (string.IsNullOrEmpty(nw) || nw.Length < 4) return;
        if (await Try(c, async () => { await c.SetPin(old, nw); return true; })) { c.Pin = Pins[subId] = nw; SatraCore.I.Notify("PIN · OK"); }
    }

    // ─── Hạn mức ─────────────────────────────────────────────

    public static string PeriodText(string p) => p switch
    {
        "weekly" => L.S("per_week"),
        "monthly" => L.S("per_month"),
        "total" => L.S("total"),
        _ => L.S("per_day")
    };

    /// <summary>
    /// Makes the "MB" unit label shown next to the quota input.
    /// </summary>
    private static TextBlock Mb()
    {
        var t = Ui.T("MB", 13, FontWeight.Medium, P.Text2);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// With no total it shows the used traffic and the unlimited label. Otherwise it shows what
    /// remains plus "used / total", with left-to-right marks stripped from each part so the joined
    /// text goes through Ui.Ltr only once.
    /// </summary>
    private static Control DataLine(SubMeta m)
    {
        var used = m.Up + m.Down;
        if (m.Total <= 0) return Ui.H(5, Dt(Ui.Bytes(used), true), Dt("·"), Dt(L.S("unlimited")));

        var left = Math.Max(0, m.Total - used);
        return Ui.H(5, Dt(Ui.Bytes(left), true), Dt(L.S("remaining")), Dt("·"), Dt(Ui.Bytes(used).Trim('\u200E') + " / " + Ui.Bytes(m.Total).Trim('\u200E'), true));
    }

    internal static Control Dt(string t, bool num = false) => Ui.T(num ? Ui.Ltr(t) : t, 13, FontWeight.Medium, P.Text2);

    /// <summary>
    /// Lists the hub's limits for a sub with a usage bar, top-up and delete buttons, plus a form
    /// for new limits. When deviceId is given, only that device's rows appear and new limits are
    /// scoped to it.
    /// </summary>
    private async Task LimitsSheet(string subId, string deviceId = null, string deviceName = null)
    {
        var c = Client(subId);
        if (c == null) return;
        var rows = await Try(c, c.Limits);
        if (rows == null) return;

        Action close = () => { };
        var list = new List<Control>();

        foreach (var row in rows.OfType<JsonObject>())
        {
            if (deviceId != null && row["deviceId"]?.ToString() != deviceId) continue;  // bảng nhánh thiết bị
            var id = row["id"]?.ToString() ?? "";
            long.TryParse(row["quotaBytes"]?.ToString(), out var quota);
            long.TryParse(row["state"]?["usedBytes"]?.ToString(), out var used);
            var blocked = row["state"]?["exhausted"]?.GetValue<bool>() ?? false;
            // The bar fraction is used / quota capped at 1, and a zero quota fills the bar. For
            // example, 750 MB used of 500 MB gives 1.
            var frac = quota > 0 ? Math.Min(1, (double)used / quota) : 1;
            var values = string.Join(", ", row["match"]?["values"]?.AsArray().Select(x => x?.ToString()) ?? []);
            var line = Ui.H(4,
                blocked ? Ui.Pill(L.S("blocked"), P.Danger, P.DangerSoft, 11) : Ui.Pill($"{Ui.Bytes(used)} / {Ui.Bytes(quota)}", P.Text2, P.Fill, 11),
                Ui.IconBtn("+", async () =>
                {
                    var oc = await Owner(subId);
                    // A top-up adds 500 × 1024 × 1024 = 524,288,000 bytes, then reloads the sheet.
                    if (oc != null && await Try(oc, async () => { await oc.Topup(id, 500L * 1024 * 1024); return true; })) { close(); await LimitsSheet(subId, deviceId, deviceName); }
                }, L.S("topup") + " 500 MB", P.Success, 15),
                Ui.IconBtn("🗑", async () =>
                {
                    var oc = await Owner(subId);
                    if (oc != null && await Try(oc, async () => { await oc.DeleteLimit(id); return true; })) { close(); await LimitsSheet(subId, deviceId, deviceName); }
                }, L.S("delete"), P.Danger, 14));
            var who = row["name"]?.ToString();
            list.Add(new Border { Padding = new Thickness(14, 12), Child = Ui.V(8,
                Ui.Row(
                    Ui.V(2,
                        Ui.T(!string.IsNullOrEmpty(who) ? who : values, 14.5, FontWeight.SemiBold),
                        Ui.Caption(row["match"]?["type"] + " · " + values + " · " + PeriodText(row["period"]?.ToString()) +
                            (row["scope"]?.ToString() == "device" ? " · " + (row["deviceId"]?.ToString() == VelrelorState.I.Hub[subId].DeviceId ? L.S("this_device") : L.S("devices") + " " + row["deviceId"]?.ToString()) : ""), P.Text3)),
                    line, 12),
                Ui.Bar(frac, P.Level(frac), 6)) });
        }
        // A placeholder row keeps the group from rendering empty when there are no limits.
        if (list.Count == 0) list.Add(new Border { Padding = new Thickness(14), Child = Ui.Caption("—") });

        var type = new ComboBox { ItemsSource = new[] { L.S("site"), L.S("category"), L.S("all_traffic") }, SelectedIndex = 0, MinWidth = 130 };
        var vals = Ui.Input("instagram.com, youtube.com", "");
        var mb = Ui.Input("MB", "500");
        mb.Width = 90;
        var per = new ComboBox { ItemsSource = new[] { L.S("per_day"), L.S("per_week"), L.S("per_month") }, SelectedIndex = 0 };
        var create = Ui.Btn(L.S("add_limit"), Ui.Kind.Primary, async () =>
        {
            var oc = await Owner(subId);
            // A non-numeric MB value makes the button do nothing.
            if (oc == null || !long.TryParse(mb.Text, out var n)) return;
            var matchType = type.SelectedIndex switch { 1 => "category", 2 => "all", _ => "domain" };
            // Values can be separated by commas, spaces or newlines, and empty pieces are dropped.
            var values = (vals.Text ?? "").Split([',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
            // The id is "l" followed by the first 8 hex digits of a new GUID. The quota converts
            // MB to bytes, so 500 becomes 524,288,000. The name falls back to the all-traffic
            // label when no values were entered.
            Dictionary<string, object> body = new()
            {
                ["id"] = "l" + Guid.NewGuid().ToString("N")[..8],
                ["v"] = 1,
                ["name"] = values.FirstOrDefault() ?? L.S("all_traffic"),
                ["scope"] = deviceId == null ? "sub" : "device",
                ["deviceId"] = deviceId,
                ["match"] = new { type = matchType, values },
                ["quotaBytes"] = n * 1024 * 1024,
                ["period"] = per.SelectedIndex switch { 1 => "weekly", 2 => "monthly", _ => "daily" },
                ["enabled"] = true
            };
            if (await Try(oc, async () => { await oc.PutLimit(body); return true; })) { close(); await LimitsSheet(subId, deviceId, deviceName); }
        }, "+", 13);

        // The sheet title adds the device name when the sheet was opened from a device row.
        close = SatraShell.I.Sheet(L.S("server_limits") + (deviceName != null ? " · " + deviceName : ""), Ui.V(14, Ui.Group(list.ToArray()),
            Ui.Card(Ui.V(10,
                Ui.Section(L.S("add_limit")),
                Ui.H(8, type, per, mb, Mb()),
                vals,
                create), new Thickness(14), P.Raised)), 620);
    }
}
