/*
 * Builds the servers page: a header with ping-all, speed-all and an add menu, a smart-connect
 * card, an inline speed-test strip, subscription chips with a search box, and a scrolling list of
 * server cards under a thin ping progress bar. Rebuild filters and orders the profile list from
 * SatraCore and compares a signature of what it would draw with the last one. It recreates rows
 * only when that signature differs; otherwise UpdatePingsInPlace patches the ping and speed cells
 * that RowFor registered. Profile collection changes and PingEngine updates are posted onto the UI
 * thread to drive those two paths, and list-changing actions edit the config through
 * ApplyAndRefresh, which reloads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Models.Dto;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>
/// Per-row host controls are kept by profile IndexId so ping and speed results can be redrawn
/// without rebuilding the list.
/// </summary>
public class ServersPage : IPage
{
  readonly Grid _root;
  readonly StackPanel _list;
  readonly WrapPanel _chips;
  readonly TextBox _search;
  readonly Dictionary<string, string> _cdn = new(), _entry = new();
  /// <summary>
  /// Ping and speed cell containers created by RowFor, keyed by IndexId; both maps are cleared on
  /// every full rebuild so detached rows are never updated.
  /// </summary>
  readonly Dictionary<string, ContentControl> _pingHosts = new(), _speedHosts = new();
  /// <summary>
  /// _favOnly limits the list to favourites; _sortBest orders rows by measured delay instead of
  /// favourites-first.
  /// </summary>
  bool _favOnly, _sortBest;
  string _sig = ""; // last rendered signature

  // ── Speed panel (inline, replaces list) ──────────────────────────
  readonly ContentControl _speedPanel = new() { Margin = new Thickness(0, 0, 0, 12), };
  CancellationTokenSource? _speedCts;

  /// <summary>
  /// The most recently constructed page, set in the constructor and exposed statically.
  /// </summary>
  public static ServersPage? Last;

  public Control View => _root;

  public ServersPage()
  {
    // Rows: 0 header, 1 smart-connect card, 2 inline speed panel, 3 chips and search, 4 the list,
    // which takes the remaining height.
    _root = new Grid { Margin = new Thickness(36, 28, 36, 0), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*") };
    _list = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 28) };
    _chips = new WrapPanel();
    _search = Ui.Input(L.S("search"));
    // Thin bar laid over the top of the list row (ZIndex 5) while pings run; SetTesting switches
    // it between indeterminate and counted progress.
    _testBar = new ProgressBar
    {
      IsIndeterminate = true,
      IsVisible = false,
      Height = 3,
      MinHeight = 3,
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, 0, 0, 0),
      ZIndex = 5,
      Foreground = P.B(P.Accent),
      Background = Brushes.Transparent,
      CornerRadius = new CornerRadius(2),
    };

    Last = this;
    // The speed-all button snapshots the whole profile list, so search and chip filters do not
    // limit it.
    _root.Children.Add(Ui.Row(Ui.Title(L.S("servers")),
      Ui.H(8,
        Ui.Btn(L.S("ping_all"), Ui.Kind.Ghost, () => PingAllAsync(), "◎", 13),
        Ui.Btn(L.S("speed_all"), Ui.Kind.Ghost, () => SpeedSheet(SatraCore.I.Profiles.ProfileItems.ToList()), "↯", 13),
        AddButton())));

    // smart connect
    var smart = Ui.Card(
      Ui.Row(
        Ui.H(12,
          new Border
          {
            Width = 36,
            Height = 36,
            CornerRadius = Ui.RCtl,
            Background = P.B(P.AccentSoft),
            Child = Center(Icons.Make("⚡", 18, P.Accent)),
          },
          Ui.V(2,
            Ui.T(L.S("smart"), 15, FontWeight.SemiBold),
            Ui.Caption(L.S("smart_desc")))),
        Ui.H(10,
          Ui.Btn(L.S("sort_best"), Ui.Kind.Ghost, () => { _sortBest = !_sortBest; Rebuild(true); }, size: 13),
          Ui.Switch(VelrelorState.I.SmartConnect, v => { VelrelorState.I.SmartConnect = v; VelrelorState.Save(); }))),
      new Thickness(16, 12));
    smart.Margin = new Thickness(0, 18, 0, 12);
    Grid.SetRow(smart, 1);
    _root.Children.Add(smart);

    _search.Width = 260;
    // Every keystroke forces a rebuild, because the query changes which rows pass the filter.
    _search.TextChanged += (_, _) => Rebuild(true);
    var filterRow = Ui.Row(_chips, _search, 12);
    filterRow.Margin = new Thickness(0, 0, 0, 12);
    Grid.SetRow(filterRow, 3);
    _root.Children.Add(filterRow);

    var scroller = new ScrollViewer { Content = _list };
    Grid.SetRow(scroller, 4);
    _root.Children.Add(scroller);
    // The test bar shares row 4 with the scroller and is added after it, so it draws over the
    // list's top edge.
    Grid.SetRow(_testBar, 4);
    Grid.SetRow(_speedPanel, 2);
    _root.Children.Add(_speedPanel);
    _root.Children.Add(_testBar);
    // Collection changes are posted to the UI thread and rebuild without force, so a change that
    // leaves the signature equal only refreshes the pills.
    SatraCore.I.Profiles.ProfileItems.CollectionChanged += (_, _) =>
        Dispatcher.UIThread.Post(() => Rebuild(false));
    // Each ping engine update refreshes the progress bar and the pill cells in place, never the
    // rows themselves.
    PingEngine.I.Changed += () => Dispatcher.UIThread.Post(() =>
    {
      SetTesting(PingEngine.I.Running);
      UpdatePingsInPlace();
    });
  }

  private readonly ProgressBar _testBar;
  /// <summary>
  /// Last state drawn per IndexId: the delay in ms, or int.MinValue while pending; used to skip
  /// redundant pill redraws.
  /// </summary>
  readonly Dictionary<string, int> _shown = new();
  /// <summary>
  /// Timer that pulses pending pills; it exists only while testing is on.
  /// </summary>
  DispatcherTimer? _pulse;

  static Control Center(Control c)
  {
    c.HorizontalAlignment = HorizontalAlignment.Center;
    c.VerticalAlignment = VerticalAlignment.Center;
    return c;
  }

  Button AddButton()
  {
    var b = Ui.Btn(L.S("add"), Ui.Kind.Tinted, null, "+", 13);
    var menu = new ContextMenu();
    menu.Items.Add(Mi(L.S("add_clip"), () => _ = AddAsync()));
    menu.Items.Add(Mi(L.S("ed_add") + "…", () => ServerEditor.Open()));
    menu.Items.Add(Mi(L.S("qr_image") + "…", () => _ = ImportQrImage()));
    menu.Items.Add(Mi(L.S("qr_screen"), () => _ = ScanScreen()));
    menu.Items.Add(new Separator());
    menu.Items.Add(Mi(L.S("export_all"), () => _ = ExportAll()));
    menu.Items.Add(Mi(L.S("dedup"), () => _ = Dedup()));
    menu.Items.Add(Mi(L.S("remove_dead"), () => _ = RemoveDead()));
    b.ContextMenu = menu;
    // A plain click opens the same context menu, so the add options do not need a right-click.
    b.Click += (_, _) => menu.Open(b);
    return b;
  }

  static MenuItem Mi(string header, Action a)
  {
    var m = new MenuItem { Header = header };
    m.Click += (_, _) => a();
    return m;
  }

  ContextMenu RowMenu(ProfileItemModel p)
  {
    var m = new ContextMenu();
    m.Items.Add(Mi(L.S("cm_connect"), () => _ = UseAndConnect(p)));
    m.Items.Add(Mi(L.S("cm_set_active"), () => _ = SatraCore.I.UseAsync(p)));
    m.Items.Add(new Separator());
    m.Items.Add(Mi(L.S("cm_edit"), () => ServerEditor.Open(p)));
    // Duplicate loads the stored profile first because CopyServer takes entity items rather than
    // the list models.
    m.Items.Add(Mi(L.S("cm_duplicate"), () => _ = ApplyAndRefresh(async c => await ServiceLib.Handler.ConfigHandler.CopyServer(c, new() { await LoadProfileItem(p) }))));
    m.Items.Add(Mi(L.S("ping"), () => _ = PingGuard.One(p)));
    var mux = new MenuItem { Header = L.S("mux"), ToggleType = MenuItemToggleType.CheckBox };
    // The mux check state is re-read on every opening, and the item is disabled when the stored
    // profile's network is xhttp.
    m.Opening += async (_, _) =>
    {
      mux.IsChecked = MuxOn(p);
      mux.IsEnabled = (await LoadProfileItem(p)).GetNetwork() != "xhttp";
    };
    mux.Click += (_, _) => _ = ToggleMux(p);
    m.Items.Add(mux);
    m.Items.Add(Mi(L.S("speed"), () => SpeedSheet([p])));
    m.Items.Add(new Separator());
    m.Items.Add(Mi(L.S("ed_copy_link"), () => _ = CopyLink(p)));
    m.Items.Add(Mi(L.S("cm_qr"), () => ServerEditor.ShowQr(p)));
    var mv = new MenuItem { Header = L.S("cm_move") };
    mv.Items.Add(Mi(L.S("cm_top"), () => _ = Move(p, ServiceLib.Enums.EMove.Top)));
    mv.Items.Add(Mi(L.S("cm_up"), () => _ = Move(p, ServiceLib.Enums.EMove.Up)));
    mv.Items.Add(Mi(L.S("cm_down"), () => _ = Move(p, ServiceLib.Enums.EMove.Down)));
    mv.Items.Add(Mi(L.S("cm_bottom"), () => _ = Move(p, ServiceLib.Enums.EMove.Bottom)));
    m.Items.Add(mv);
    m.Items.Add(new Separator());
    m.Items.Add(Mi(L.S("cm_delete"), () => _ = Delete(p)));
    return m;
  }

  /// <summary>
  /// Looks up the stored ProfileItem by IndexId on a worker thread and awaits the task that
  /// GetProfileItem returns.
  /// </summary>
  static async Task<ServiceLib.Models.Entities.ProfileItem> LoadProfileItem(ProfileItemModel p)
      => await Task.Run(() => ServiceLib.Manager.AppManager.Instance.GetProfileItem(p.IndexId));

  /// <summary>
  /// Runs a config edit, then calls FollowActiveAsync with the active IndexId captured before the
  /// edit, reloads the server list and raises the change event. The edit's int result is ignored;
  /// every list-changing menu action goes through here.
  /// </summary>
  static async Task ApplyAndRefresh(Func<ServiceLib.Models.Configs.Config, Task<int>> f)
  {
    var config = ServiceLib.Manager.AppManager.Instance.Config;
    var active = config.IndexId;
    await f(config);
    await SatraCore.I.FollowActiveAsync(active);
    await SatraCore.I.Profiles.RefreshServers();
    SatraCore.I.RaiseChanged();
  }

  static async Task CopyLink(ProfileItemModel p)
  {
    var u = ServiceLib.Handler.Fmt.FmtHandler.GetShareUri(await LoadProfileItem(p));
    // A profile without a share URI shows a toast instead of copying an empty string.
    if (string.IsNullOrEmpty(u)) { SatraShell.I.Toast(L.S("ed_no_link")); return; }
    await SatraShell.I.Copy(u);
  }

  static async Task Move(ProfileItemModel p, ServiceLib.Enums.EMove how)
  {
    // The position comes from the full profile order, not the filtered view, since MoveServer
    // receives the full id list; a profile no longer in the list is left alone.
    var ids = SatraCore.I.Profiles.ProfileItems.Select(x => x.IndexId).ToList();
    var i = ids.IndexOf(p.IndexId);
    if (i < 0) return;
    await ApplyAndRefresh(c => ServiceLib.Handler.ConfigHandler.MoveServer(c, ids, i, how));
  }

  static async Task Delete(ProfileItemModel p)
  {
    // The profile is loaded before removal so the undo toast can re-add the same entity, with its
    // IndexId blanked.
    var prof = await LoadProfileItem(p);
    await ApplyAndRefresh(c => ServiceLib.Handler.ConfigHandler.RemoveServers(c, [prof]));
    SatraShell.I.Toast(L.S("cm_deleted"), L.S("undo"), () =>
        _ = ApplyAndRefresh(async c => { prof.IndexId = ""; return await ServiceLib.Handler.ConfigHandler.AddServer(c, prof); }));
  }

  // ---- QR import ------------------------------------------------------------

  static async Task ImportQrImage()
  {
    var files = await SatraShell.I.Window.StorageProvider.OpenFilePickerAsync(new()
    {
      AllowMultiple = false,
      FileTypeFilter = [new("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"] }],
    });
    // Cancelling the picker, or choosing a file with no local path, ends the import silently.
    if (files.Count == 0) return;
    var path = files[0].TryGetLocalPath();
    if (path == null) return;
    await ImportQrFile(path);
  }

  public static async Task ScanScreen()
  {
    var r = await Parity.ScanScreenAsync();
    // An empty scan result shows a toast; any text found takes the same path as a clipboard
    // import.
    if (string.IsNullOrEmpty(r)) { SatraShell.I.Toast(L.S("qr_none")); return; }
    await SatraCore.I.AddFromClipboardAsync(r);
  }

  // ---- Mux (per-server XMUX toggle) ----------------------------------------

  public static bool MuxOn(ProfileItemModel p)
      => VelrelorState.I.Mux.TryGetValue(Key(p), out var v) && v;

  /// <summary>
  /// Identity used for favourites and mux flags: config type, address, port and cleaned remarks, so
  /// IndexId plays no part. The ProfileItemModel overload further down builds the same string, so
  /// both kinds of item map to one key.
  /// </summary>
  public static string Key(ServiceLib.Models.Entities.ProfileItem p)
      => $"{p.ConfigType}:{p.Address}:{p.Port}:{Ui.CleanName(p.Remarks)}";

  /// <summary>
  /// Flips the flag held in VelrelorState, saves it, writes it to the stored profile's MuxEnabled
  /// and saves the profile through AddServer. If this server is active and connected, it reconnects
  /// so the new setting takes effect.
  /// </summary>
  public static async Task ToggleMux(ProfileItemModel p)
  {
    var on = !MuxOn(p);
    VelrelorState.I.Mux[Key(p)] = on;
    VelrelorState.Save();
    var prof = await LoadProfileItem(p);
    prof.MuxEnabled = on;
    await ApplyAndRefresh(c => ServiceLib.Handler.ConfigHandler.AddServer(c, prof));
    SatraShell.I.Toast(L.S(on ? "mux_on" : "mux_off"));
    if (SatraCore.I.Active?.IndexId == p.IndexId && SatraCore.I.Phase == ConnPhase.On)
      SatraCore.I.ReconnectAsync();
  }

  public static async Task ImportQrFile(string path)
  {
    // Barcode decoding runs off the UI thread; no result gives the same toast as an empty screen
    // scan.
    var data = await Task.Run(() => ServiceLib.Common.QRCodeUtils.ParseBarcode(path));
    if (string.IsNullOrEmpty(data)) { SatraShell.I.Toast(L.S("qr_none")); return; }
    await SatraCore.I.AddFromClipboardAsync(data);
  }

  public static async Task ExportAll()
  {
    // Exports profiles in list order, skipping ids that no longer resolve and profiles without a
    // share URI, and copies the links joined by newlines.
    var ids = SatraCore.I.Profiles.ProfileItems.Select(x => x.IndexId).ToList();
    var links = await Task.Run(() => ids
        .Select(id => ServiceLib.Manager.AppManager.Instance.GetProfileItem(id).Result)
        .Where(x => x != null)
        .Select(x => ServiceLib.Handler.Fmt.FmtHandler.GetShareUri(x))
        .Where(l => !string.IsNullOrEmpty(l))
        .ToList());
    if (links.Count == 0) { SatraShell.I.Toast(L.S("ed_no_link")); return; }
    await SatraShell.I.Copy(string.Join("\n", links));
    SatraShell.I.Toast(L.F("exported_n", links.Count));
  }

  public static async Task Dedup()
  {
    // The toast counts the drop in list size across the refresh, not DedupServerList's own return.
    // The dedup is scoped to the selected subscription id, or an empty id when none is selected.
    var before = SatraCore.I.Profiles.ProfileItems.Count;
    await ApplyAndRefresh(async c =>
    {
      var (_, n) = await ServiceLib.Handler.ConfigHandler
        .DedupServerList(c, SatraCore.I.Profiles.SelectedSub?.Id ?? "");
      return n;
    });
    SatraShell.I.Toast(L.F("removed_n", before - SatraCore.I.Profiles.ProfileItems.Count));
  }

  public static async Task RemoveDead()
  {
    // Only servers whose ping status is Timeout are picked; each is then loaded one at a time
    // before a single removal.
    var dead = SatraCore.I.Profiles.ProfileItems
        .Where(p => PingEngine.I.Get(p.IndexId).Status == PingStatus.Timeout).ToList();
    if (dead.Count == 0) { SatraShell.I.Toast(L.S("remove_dead_none")); return; }
    var profs = new List<ServiceLib.Models.Entities.ProfileItem>();
    foreach (var p in dead) profs.Add(await LoadProfileItem(p));
    await ApplyAndRefresh(c => ServiceLib.Handler.ConfigHandler.RemoveServers(c, profs));
    SatraShell.I.Toast(L.F("removed_n", profs.Count), L.S("undo"), () =>
        _ = ApplyAndRefresh(async c =>
        {
          // Undo re-adds each removed profile in turn with a blank IndexId; the 0 returned is not
          // used by ApplyAndRefresh.
          foreach (var pr in profs) { pr.IndexId = ""; await ServiceLib.Handler.ConfigHandler.AddServer(c, pr); }
          return 0;
        }));
  }

  private async Task AddAsync()
  {
    await SatraCore.I.AddFromClipboardAsync(await SatraShell.I.ClipboardText());
  }

  // ---- Dev/test hooks: drive the UI without touching it ---------------------

  public void DevCtx(int n)
  {
    // Opens the context menu of the nth list child; an index past the end does nothing.
    if (_list.Children.Count <= n) return;
    if (_list.Children[n] is not Control c) return;
    c.ContextMenu?.Open(c);
  }

  public void DevSpeed(int n)
  {
    // A negative n tests the first three profiles instead of one.
    var list = n >= 0 ? new List<ProfileItemModel> { SatraCore.I.Profiles.ProfileItems[n] }
                      : SatraCore.I.Profiles.ProfileItems.Take(3).ToList();
    SpeedSheet(list);
  }

  void SpeedSheet(List<ProfileItemModel> list)
  {
    // When the run finishes, this page's ping and speed cells are refreshed in place.
    SpeedInline(_speedPanel, list, () => UpdatePingsInPlace());
  }

  /// <summary>Inline speed strip for any host.</summary>
  public static void SpeedInline(ContentControl host, IReadOnlyList<ProfileItemModel> list,
      Action? after = null, bool compact = false)
  {
    // An empty list leaves the host untouched. Otherwise any run still attached to this host
    // through Tag is cancelled, so starting again or pressing Try again replaces the earlier run.
    if (list.Count == 0) return;
    (host.Tag as CancellationTokenSource)?.Cancel();
    var cts = new CancellationTokenSource();
    host.Tag = cts;

    var gauge = new Controls.SpeedLive { HorizontalAlignment = HorizontalAlignment.Stretch };
    if (compact) gauge.Height = 170;
    var now = Ui.T("", 15, FontWeight.SemiBold); now.HorizontalAlignment = HorizontalAlignment.Center;
    var step = Ui.Caption("", P.Text3);
    step.HorizontalAlignment = HorizontalAlignment.Center;
    step.TextWrapping = TextWrapping.Wrap;
    step.TextAlignment = TextAlignment.Center;

    // done is only touched inside posted UI callbacks, so render and the final summary never race
    // the worker loop.
    var results = new StackPanel { Spacing = 6 };
    var done = new List<(ProfileItemModel P, double Mbps, string? Err)>();

    // Redraws all result cards sorted by Mbps. The top card is the hero only when it succeeded and
    // there are at least two results. Bars scale to the best result with a divisor floor of 1:
    // results 50 and 20 give bars 1.0 and 0.4, and a lone 0.5 gives 0.5.
    Action render = () =>
    {
      results.Children.Clear();
      int i = 0;
      foreach (var (p, mbps, err) in done.OrderByDescending(d => d.Mbps))
      {
        var hero = i++ == 0 && mbps > 0 && done.Count > 1;
        var bar = Ui.Bar(mbps > 0
            ? Math.Min(1, mbps / Math.Max(1, done.Max(d => d.Mbps))) : 0,
            mbps <= 0 ? P.Danger : hero ? P.Success : P.Accent);
        var card = Ui.V(6,
            Ui.Row(Ui.T((hero ? "★ " : "") + VpnName(p), 13, FontWeight.SemiBold),
                   Ui.T(mbps > 0 ? Ui.Ltr($"{mbps:0.0} Mbps") : L.S("failed"),
                        13, FontWeight.Bold, mbps <= 0 ? P.Danger : hero ? P.Success : P.Text),
                   gap: 12), bar);
        if (mbps <= 0 && err != null) card.Children.Add(Ui.Caption(err, P.Text3));
        results.Children.Add(Ui.Enter(
            new Border
            {
              Background = P.B(hero ? P.SuccessSoft : P.Fill),
              CornerRadius = Ui.RCtl,
              Padding = new Thickness(12, 8),
              Child = card,
            }, 0));
      }
    };

    // Stop cancels the token; the loop then ends and the summary reports stopped.
    var stop = Ui.Btn(L.S("stop"), Ui.Kind.Ghost, () => cts.Cancel(), size: 13);
    var retry = Ui.Btn(L.S("try_again"), Ui.Kind.Tinted, () => SpeedInline(host, list, after, compact), "↻", 13);
    // Close cancels and clears the host; the finishing callback sees the empty content and draws
    // nothing.
    var close = Ui.Btn(L.S("close"), Ui.Kind.Ghost, () => { cts.Cancel(); host.Content = null; }, size: 13);
    retry.IsVisible = false;
    var actions = new StackPanel
    {
      Orientation = Orientation.Horizontal, Spacing = 8,
      HorizontalAlignment = HorizontalAlignment.Right,
      Children = { stop, retry, close }
    };

    now.HorizontalAlignment = HorizontalAlignment.Left;
    step.HorizontalAlignment = HorizontalAlignment.Left;
    step.TextAlignment = TextAlignment.Left;

    // The results list appears only when more than one server is tested; a single run shows just
    // the gauge.
    var scroll = new ScrollViewer { Content = results, MaxHeight = 260, IsVisible = list.Count > 1 };

    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    header.Children.Add(Ui.V(2,
        Ui.Row(Ui.T(L.S("speed_test"), 15, FontWeight.SemiBold), Ui.Caption(L.S("speed_dl_only"), P.Text3), gap: 12),
        step));
    Grid.SetColumn(actions, 1);
    header.Children.Add(actions);
    host.Content = Ui.Enter(Ui.Card(Ui.V(12, header, gauge, scroll), new Thickness(18, 14)), 0);

    // Servers are tested one after another on a worker thread, with every UI change posted back to
    // the dispatcher.
    _ = Task.Run(async () =>
    {
      for (int i = 0; i < list.Count && !cts.IsCancellationRequested; i++)
      {
        var p = list[i];
        var idx = i;
        Dispatcher.UIThread.Post(() =>
        {
          now.Text = VpnName(p);
          step.Text = (list.Count > 1 ? L.F("speed_n", idx + 1, list.Count) : L.S("speed_dl")) + " · " + VpnName(p);
          gauge.Reset(); gauge.Via = VpnName(p);
        });
        SpeedEngine.Result r;
        try
        {
          // With several servers each run is capped at six seconds; a single server passes no cap.
          r = await SpeedEngine.RunAsync(p, (m, pr) =>
              Dispatcher.UIThread.Post(() => gauge.Set(m, pr)),
              cts.Token, list.Count > 1 ? TimeSpan.FromSeconds(6) : null);
        }
        catch (OperationCanceledException)
        {
          // Cancellation ends the whole loop, not just the current server.
          break;
        }
        Dispatcher.UIThread.Post(() =>
        {
          // The gauge clamps negative Mbps to 0, but the raw value is recorded; render treats
          // anything at or below 0 as failed.
          gauge.Set(Math.Max(0, r.Mbps), 1, done: true);
          done.Add((p, r.Mbps, r.Error));
          if (r.Mbps <= 0) step.Text = L.S("failed") + (r.Error != null ? ": " + r.Error : "");
          render();
        });
        // A half-second gap separates runs in multi-server tests.
        if (list.Count > 1) await Task.Delay(500);
      }
      Dispatcher.UIThread.Post(() =>
      {
        // If the strip was closed, nothing more is drawn.
        if (cts.IsCancellationRequested && host.Content == null) return;
        // When nothing succeeded, FirstOrDefault yields a default tuple with Mbps 0, so the
        // best-result branch is skipped.
        var best = done.Where(d => d.Mbps > 0).OrderByDescending(d => d.Mbps).FirstOrDefault();
        if (best.Mbps > 0)
        {
          now.Text = (done.Count > 1 ? "★ " : "") + VpnName(best.P);
          if (done.Count > 1) { gauge.Reset(); gauge.Via = "★ " + VpnName(best.P); }
          gauge.Set(best.Mbps, 1, done: true);
          step.Text = cts.IsCancellationRequested ? L.S("stopped") : list.Count > 1 ? L.S("speed_done") : L.S("done");
        }
        else if (cts.IsCancellationRequested) step.Text = L.S("stopped");
        // Leave the result in place; swap Stop for Try again.
        stop.IsVisible = false;
        // This also runs after Stop, so the caller's refresh happens unless the strip was closed.
        retry.IsVisible = true;
        after?.Invoke();
      });
    });
  }

  /// <summary>
  /// Pings every profile, including those hidden by search or chips.
  /// </summary>
  Task PingAllAsync() => PingGuard.All(SatraCore.I.Profiles.ProfileItems.ToList());

  void SetTesting(bool on)
  {
    _testBar.IsVisible = on;
    // Counted progress is shown only with more than one target; a single ping stays indeterminate.
    if (on && PingEngine.I.Total > 1)
    {
      _testBar.IsIndeterminate = false;
      _testBar.Maximum = PingEngine.I.Total;
      _testBar.Value = PingEngine.I.Done;
    }
    else _testBar.IsIndeterminate = true;
    if (on && _pulse == null)
    {
      double t = 0;
      // Every 50 ms t grows by 0.05, so one cosine period of 1.1 in t takes 22 ticks, about 1.1 s.
      // Opacity swings between 0.45 and 1.0 and is applied only to pills that PingPill tagged
      // pending.
      _pulse = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (_, _) =>
      {
        t += 0.05;
        var o = 0.45 + 0.55 * (0.5 + 0.5 * Math.Cos(t * Math.PI * 2 / 1.1));
        foreach (var v in _pingHosts.Values)
          if (v.Content is Border b && b.Tag is string s && s == "pending") b.Opacity = o;
      });
      _pulse.Start();
    }
    else if (!on) { _pulse?.Stop(); _pulse = null; }
  }

  // ---- display-name resolution ---------------------------------------------

  public static string SubName(string subId)
  {
    // Prefers the title stored in VelrelorState, then the subscription's cleaned remarks; an empty
    // or unknown id gives an empty string.
    if (string.IsNullOrEmpty(subId)) return "";
    if (VelrelorState.I.Subs.TryGetValue(subId, out var m)
        && !string.IsNullOrWhiteSpace(m.Title)) return m.Title;
    var name = SatraCore.I.Profiles.SubItems.FirstOrDefault(s => s.Id == subId)?.Remarks;
    return name == null ? "" : Ui.CleanName(name);
  }

  public static Border PingPill(int delay, bool spinning = false)
  {
    // Checked in order: spinning, timeout (negative or at least 10000), not measured (0), then
    // green under 150 ms, amber up to and including 250, red above. So 149 is green, 150 and 250
    // amber, 251 red.
    var b = spinning ? Ui.Pill("…", P.Accent, P.AccentSoft, 11)
        : delay < 0 || delay >= 10000 ? Ui.Pill(L.S("ping_to"), P.Danger, P.DangerSoft, 11)
        : delay == 0 ? Ui.Pill("—", P.Text3, P.Fill, 11)
        : delay < 150 ? Ui.Pill(Ui.Ltr($"{delay} ms"), P.Success, P.SuccessSoft, 11)
        : delay <= 250 ? Ui.Pill(Ui.Ltr($"{delay} ms"), P.Warning, P.WarningSoft, 11)
        : Ui.Pill(Ui.Ltr($"{delay} ms"), P.Danger, P.DangerSoft, 11);
    // The tag marks the pill for the pulse timer.
    if (spinning) b.Tag = "pending";
    return b;
  }

  /// <summary>The new pill pops in instead of snapping.</summary>
  static Border Pop(Border b)
  {
    b.Opacity = 0;
    b.RenderTransform = TransformOperations.Parse("scale(0.85)");
    b.Transitions =
    [
      new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) },
      new TransformOperationsTransition
      {
        Property = Visual.RenderTransformProperty,
        Duration = TimeSpan.FromMilliseconds(260),
        Easing = new Avalonia.Animation.Easings.BackEaseOut(),
      },
    ];
    // The final values are set in a later, Background-priority post, so the starting values are
    // already applied and the transitions animate from them.
    Dispatcher.UIThread.Post(() => { b.Opacity = 1; b.RenderTransform = TransformOperations.Parse("scale(1)"); },
        DispatcherPriority.Background);
    return b;
  }

  public void Refresh()
  {
    // Chips are always rebuilt, rows only if the signature changed, and the dynamic cells last.
    RebuildChips();
    Rebuild(false);
    UpdatePingsInPlace(); // refresh only dynamic cells
  }

  void UpdatePingsInPlace()
  {
    FlushPings();
    foreach (var p in SatraCore.I.Profiles.ProfileItems)
    {
      var id = p.IndexId ?? "";
      if (_pingHosts.TryGetValue(id, out var host))
      {
        var ms = Delay(p);
        var pending = PingEngine.I.Get(id).Status == PingStatus.Pending;
        // int.MinValue stands for pending, so it never equals a real delay and moving into or out
        // of pending always redraws.
        var state = pending ? int.MinValue : ms;
        var had = _shown.TryGetValue(id, out var prev);
        if (!had || prev != state || host.Content == null)
        {
          _shown[id] = state;
          var pill = PingPill(ms, pending);
          // Pop is used only when a result replaces an earlier one; first draws and pending
          // spinners appear directly.
          host.Content = had && !pending ? Pop(pill) : pill;
        }
      }
      // Speed shows only for a non-empty value other than 0. A numeric value is multiplied by 8
      // for display, so 12.5 reads ↓ 100 Mbps; anything else is shown as written.
      if (_speedHosts.TryGetValue(id, out var sh) && !string.IsNullOrEmpty(p.SpeedVal) && p.SpeedVal != "0")
      {
        sh.Content = Ui.Caption(
            decimal.TryParse(p.SpeedVal, out var bps)
                ? $"↓ {bps * 8:0.#} Mbps" : p.SpeedVal,
            P.Text2);
      }
    }
  }

  private void RebuildChips()
  {
    _chips.Children.Clear();
    var pv = SatraCore.I.Profiles;
    foreach (var s in pv.SubItems)
    {
      // Disabled subscriptions are skipped, except the entry with an empty Id, which is labelled
      // all.
      if (!string.IsNullOrEmpty(s.Id) && !s.Enabled) continue;
      var name = !string.IsNullOrEmpty(s.Id) ? SubName(s.Id) is { Length: > 0 } sn ? sn : s.Remarks : L.S("all");
      var sel = !_favOnly && pv.SelectedSub?.Id == s.Id;
      // Picking a subscription clears the favourites filter and redraws the chips to move the
      // highlight.
      _chips.Children.Add(Chip(name, sel, () => { _favOnly = false; pv.SelectedSub = s; RebuildChips(); }));
    }
    // The favourites chip toggles the filter and forces a row rebuild, since that filter is
    // applied here rather than in the profile source.
    _chips.Children.Add(Chip(L.S("favorites"), _favOnly, () => { _favOnly = !_favOnly; RebuildChips(); Rebuild(true); }));
  }

  Border Chip(string text, bool on, Action click)
  {
    var box = new Border
    {
      CornerRadius = Ui.RPill,
      Padding = new Thickness(14, 7),
      Margin = new Thickness(0, 0, 8, 6),
      Cursor = new Cursor(StandardCursorType.Hand),
      Background = P.B(on ? P.Accent : P.Fill),
      Child = Ui.T(text, 13, FontWeight.SemiBold, on ? Colors.White : P.Text2),
    };
    var b = Ui.Pressable(box);
    b.PointerReleased += (_, _) => click();
    return b;
  }

  private void Rebuild(bool force)
  {
    var all = SatraCore.I.Profiles.ProfileItems.ToList();
    // Search matches remarks or address, case-insensitively, after trimming the query.
    var q = _search.Text?.Trim() ?? "";
    IEnumerable<ProfileItemModel> filtered = all;
    if (q.Length > 0)
      filtered = filtered.Where(p => (p.Remarks ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
          || (p.Address ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
    if (_favOnly) filtered = filtered.Where(p => VelrelorState.I.Favorites.Contains(Key(p)));
    {
      // favorites float to top; best ordering when sort armed
      var fav = VelrelorState.I.Favorites;
      // With sort armed, lower delay comes first and anything without a positive delay goes last;
      // OrderBy is stable, so delays 120, 0, -1, 80 give 80, 120, 0, -1. Otherwise favourites come
      // first, keeping the original order within each group.
      filtered = _sortBest
          ? filtered.OrderBy(p => Delay(p) > 0 ? Delay(p) : int.MaxValue)
          : filtered.OrderByDescending(p => fav.Contains(Key(p)));
    }
    var list = filtered.ToList();
    var active = ServiceLib.Manager.AppManager.Instance.Config.IndexId;
    // The signature covers row order, ids, exit country, favourite and active flags, plus sort,
    // query and favourites mode; ping values are left out because they are patched in place.
    var sig = string.Join(",", list.Select(p => $"{p.IndexId}:{NetBadges.ExitCc(p)}:{VelrelorState.I.Favorites.Contains(Key(p))}:{p.IndexId == active}")) + $"|{_sortBest}|{q}|{_favOnly}";
    // An unforced rebuild with an unchanged signature only refreshes the dynamic cells.
    if (!force && sig == _sig)
    {
      UpdatePingsInPlace();
      return;
    }

    _sig = sig;
    // Host maps and drawn states are reset along with the rows, so every pill in the new rows is
    // drawn fresh.
    _pingHosts.Clear();
    _shown.Clear();
    _speedHosts.Clear();
    _list.Children.Clear();
    if (list.Count == 0)
    {
      _list.Children.Add(Ui.Card(
          Ui.V(10,
              Ui.T(L.S("no_server"), 16, FontWeight.SemiBold),
              Ui.Caption(L.S("add_hint")),
              Ui.Btn(L.S("add_clip"), Ui.Kind.Primary, () => _ = AddAsync(), size: 14)),
          new Thickness(20)));
      return;
    }
    // At most 300 rows are created; the rest of the filtered list is not shown.
    foreach (var p in list.Take(300))
    {
      _list.Children.Add(RowFor(p, p.IndexId == active));
    }

    UpdatePingsInPlace();
  }

  private Control RowFor(ProfileItemModel p, bool isActive)
  {
    var id = p.IndexId ?? "";
    var fav = VelrelorState.I.Favorites.Contains(Key(p));
    var star = Ui.IconBtn(fav ? "★" : "☆", () =>
    {
      // Remove returns false when the key was absent, which turns the star into a toggle.
      if (!VelrelorState.I.Favorites.Remove(Key(p))) VelrelorState.I.Favorites.Add(Key(p));
      VelrelorState.Save();
      Rebuild(true);
    }, L.S("favorites"), fav ? P.Warning : P.Text3, 15);

    var flag = NetBadges.FlagView(NetBadges.ExitCc(p), 24);
    flag.VerticalAlignment = VerticalAlignment.Center;

    var chips = new List<Control> { Ui.Pill(Proto(p), P.Text2, P.Fill, 10) };
    if (isActive) chips.Add(Ui.Pill(L.S("active"), P.Success, P.SuccessSoft, 10));

    // Falls back to the address when remarks are null.
    var nameBlock = Ui.T(Ui.CleanName(p.Remarks ?? p.Address), 14.5, FontWeight.SemiBold);
    nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;

    var left = Ui.H(12, star, flag, Ui.V(4, nameBlock, Ui.H(6, chips.ToArray())));
    var ping = new ContentControl { Content = PingPill(Delay(p)) };
    var speed = new ContentControl();
    // Registering the cells lets UpdatePingsInPlace replace their content; a repeated IndexId
    // keeps only the last row's cells.
    _pingHosts[id] = ping;
    _speedHosts[id] = speed;

    var tools = new List<Control> { speed, ping };
    tools.Add(Ui.IconBtn("◎", () => _ = PingGuard.One(p), L.S("ping"), P.Text2, 14));
    tools.Add(Ui.IconBtn("↯", () => SpeedSheet([p]), L.S("speed"), P.Text2, 14));

    var box = Ui.Row(left, Ui.H(6, tools.ToArray()), 12);
    var card = Ui.Card(box, new Thickness(12, 10),
      isActive ? P.Lerp(P.Surface, P.Success, .08) : null);
    if (isActive) { card.BorderBrush = P.B(P.Success, .45); card.BorderThickness = new Thickness(1); }
    card.Cursor = new Cursor(StandardCursorType.Hand);
    card.ContextMenu = RowMenu(p);
    card.DoubleTapped += (_, _) => _ = UseAndConnect(p);
    card.PointerReleased += (s, e) =>
    {
      if (e.InitialPressMouseButton != MouseButton.Left) return;
      // Releases that start inside a button are left to that button, so pinging from a row does
      // not also make it active.
      if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) != null) return; // let child buttons run
      _ = SatraCore.I.UseAsync(p);                                               // tap = set active
    };
    return card;
  }

  static async Task UseAndConnect(ProfileItemModel p)
  {
    await SatraCore.I.UseAsync(p);
    // ConnectAsync is skipped when already connected.
    if (SatraCore.I.Phase != ConnPhase.On) await SatraCore.I.ConnectAsync(pick: false);
  }

  static string Proto(ProfileItemModel p)
  {
    // Upper-cased config type, plus the network when it is not tcp and REALITY when that security
    // is set; network ws with reality appends ·WS·REALITY.
    var s = p.ConfigType.ToString().ToUpperInvariant();
    if (!string.IsNullOrEmpty(p.Network) && p.Network != "tcp") s += "·" + p.Network.ToUpperInvariant();
    if (p.StreamSecurity == "reality") s += "·REALITY";
    return s;
  }

  public static string Key(ProfileItemModel p) => $"{p.ConfigType}:{p.Address}:{p.Port}:{Ui.CleanName(p.Remarks)}";

  /// <summary>
  /// Delay comes from PingEngine by IndexId; PingPill reads 0 as not measured and negatives as
  /// timeout.
  /// </summary>
  public static int Delay(ProfileItemModel p)
      => PingEngine.I.Ms(p.IndexId);

  public static void FlushPings() { /* results live in PingEngine, keyed by id */ }

  /// <summary>
  /// A null profile names the route instead: via VPN when connected, direct otherwise.
  /// </summary>
  internal static string VpnName(ProfileItemModel? p)
      => p != null ? Ui.CleanName(p.Remarks)
          : SatraCore.I.Phase == ConnPhase.On ? L.S("speed_via_vpn") : L.S("speed_direct");
}
