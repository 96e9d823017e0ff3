/*
 * Builds a form that edits a ProfileItem and keeps it in step with its share link, in both
 * directions. Each Spec row reads and writes one field, and Fill, Collect and Link move data
 * between the controls, the server and the link box. The busy flag and the last written link keep
 * these updates from feeding back into each other. DevSet and DevSave expose the open form to the
 * QA channel, and Save checks the server with Valid before storing it through ConfigHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Handler.Fmt;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>Adding or editing one server by hand, with its share link kept in step with the fields.</summary>
public static class ServerEditor
{
    /// <summary>QA channel hooks: set a field by its key ("address", "port", ...) and save. Set only while an editor is open.</summary>
    public static Action<string, string>? DevSet;
    /// <summary>
    /// Runs Save through Run, exactly like the Save button.
    /// </summary>
    public static Action? DevSave;

    /// <summary>
    /// The protocols offered in the picker, and the ones whose link box is shown. A stored server
    /// of any other type is appended to the picker in Edit and shows the no-link caption instead.
    /// </summary>
    static readonly EConfigType[] Kinds =
    [
        EConfigType.VLESS, EConfigType.VMess, EConfigType.Trojan, EConfigType.Shadowsocks, EConfigType.Hysteria2,
        EConfigType.TUIC, EConfigType.WireGuard, EConfigType.SOCKS, EConfigType.HTTP,
    ];

    /// <summary>
    /// The first entry becomes the method when a server is switched to Shadowsocks with a method
    /// this list lacks.
    /// </summary>
    static readonly string[] SsMethods = ["aes-256-gcm", "aes-128-gcm", "chacha20-ietf-poly1305", "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305", "none"];
    static readonly string[] VmessSec = ["auto", "aes-128-gcm", "chacha20-poly1305", "none", "zero"];
    /// <summary>
    /// VLESS offers only "none". Fill swaps the encryption picker between this list and VmessSec as
    /// the protocol changes.
    /// </summary>
    static readonly string[] VlessEnc = ["none"];

    static bool Is(EConfigType t, params EConfigType[] of) => of.Contains(t);

    /// <summary>One field: the key DevSet names it by, its label, how it reads and writes the server, and for which protocols it shows.</summary>
    record Spec(string Key, string Label, Func<ProfileItem, string> Read, Action<ProfileItem, string> Write, Func<EConfigType, bool> Shown, bool Advanced = false);

    /// <summary>
    /// Array order is the order of rows on screen and of writes in Collect. "transport" comes
    /// before "header", so header's Write already sees the new Network. "method" and "encryption"
    /// both write Security, but they show for different protocols, so Collect writes only one of
    /// them. Unparsable port text is stored as -1, which Valid rejects.
    /// </summary>
    static readonly Spec[] Specs =
    [
        new("name", "ed_name", p => p.Remarks, (p, v) => p.Remarks = v, _ => true),
        new("address", "ed_address", p => p.Address, (p, v) => p.Address = v, _ => true),
        new("port", "ed_port", p => p.Port > 0 ? p.Port.ToString() : "", (p, v) => p.Port = v.Length == 0 ? 0 : int.TryParse(v, out var n) ? n : -1,
            t => t != EConfigType.Custom),
        // The user is the UUID for VMess, VLESS and TUIC, the user name for SOCKS and HTTP.
        new("user", "ed_user", p => Is(p.ConfigType, EConfigType.SOCKS, EConfigType.HTTP) ? p.Username : p.Id,
            (p, v) => { if (Is(p.ConfigType, EConfigType.SOCKS, EConfigType.HTTP)) p.Username = v; else p.Id = v; },
            t => Is(t, EConfigType.VMess, EConfigType.VLESS, EConfigType.TUIC, EConfigType.SOCKS, EConfigType.HTTP)),
        new("password", "ed_password", p => p.Password, (p, v) => p.Password = v,
            t => Is(t, EConfigType.Trojan, EConfigType.Shadowsocks, EConfigType.Hysteria2, EConfigType.TUIC, EConfigType.SOCKS, EConfigType.HTTP)),
        new("method", "ed_method", p => p.Security, (p, v) => p.Security = v, t => t == EConfigType.Shadowsocks),
        new("encryption", "ed_encryption", p => p.Security, (p, v) => p.Security = v, t => Is(t, EConfigType.VMess, EConfigType.VLESS)),
        new("hop_ports", "ed_hop_ports", p => p.Ports, (p, v) => p.Ports = v, t => t == EConfigType.Hysteria2),
        new("obfs_pass", "ed_obfs_pass", p => p.ObfsPassword, (p, v) => p.ObfsPassword = v, t => t == EConfigType.Hysteria2),
        new("congestion", "ed_congestion", p => p.CongestionControl, (p, v) => p.CongestionControl = v, t => t == EConfigType.TUIC),
        new("wg_priv", "ed_wg_priv", p => p.PrivateKey, (p, v) => p.PrivateKey = v, t => t == EConfigType.WireGuard),
        new("wg_pub", "ed_wg_pub", p => p.PublicKey, (p, v) => p.PublicKey = v, t => t == EConfigType.WireGuard),
        new("wg_addr", "ed_wg_addr", p => p.LocalAddress, (p, v) => p.LocalAddress = v, t => t == EConfigType.WireGuard),
        new("insecure", "ed_insecure", p => p.GetAllowInsecure() ? "true" : "", (p, v) => p.AllowInsecure = v,
            t => Is(t, EConfigType.VMess, EConfigType.VLESS, EConfigType.Trojan, EConfigType.Hysteria2, EConfigType.TUIC)),
        new("transport", "ed_transport", p => p.GetNetwork(), (p, v) => p.Network = v, Streamed, true),
        new("security", "ed_security", p => p.StreamSecurity.Length == 0 ? "none" : p.StreamSecurity,
            (p, v) => p.StreamSecurity = v == "none" ? "" : v, Streamed, true),
        // tcp's "none" header means nothing to grpc and xhttp, whose field holds a mode.
        new("header", "ed_header", p => p.HeaderType, (p, v) => p.HeaderType = v == "none" && p.Network is "grpc" or "xhttp" ? "" : v, Streamed, true),
    ];

    /// <summary>
    /// The protocols with transport and TLS options. It drives the three advanced rows and whether
    /// the expander shows.
    /// </summary>
    static bool Streamed(EConfigType t) => Is(t, EConfigType.VMess, EConfigType.VLESS, EConfigType.Trojan);

    /// <summary>
    /// Keys without a case get a plain text box. Only "name" gets a hint.
    /// </summary>
    static Control Make(string key) => key switch
    {
        "method" => Pick(SsMethods),
        "encryption" => Pick(VmessSec),
        "congestion" => Pick(["bbr", "cubic", "new_reno"]),
        "transport" => Pick(["tcp", "ws", "grpc", "h2", "httpupgrade", "xhttp", "kcp", "quic"]),
        "security" => Pick(["none", "tls", "reality"]),
        "insecure" => new ToggleSwitch { OnContent = "", OffContent = "", Classes = { "velrelor" } },
        "name" => Ui.Input(L.S("ed_name_hint")),
        _ => Ui.Input(""),
    };

    /// <summary>
    /// No option is selected here, so Get reads "" until Set picks one.
    /// </summary>
    static ComboBox Pick(string[] opts)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Background = P.B(P.Fill), CornerRadius = Ui.RCtl };
        foreach (var o in opts) c.Items.Add(o);
        return c;
    }

    /// <summary>
    /// Text is trimmed and no selection reads "". A toggle reads "true" or "", the same forms the
    /// Read functions give, so Changed can compare them directly.
    /// </summary>
    static string Get(Control c) => c switch
    {
        TextBox t => t.Text?.Trim() ?? "",
        ComboBox b => b.SelectedItem as string ?? "",
        ToggleSwitch s => s.IsChecked == true ? "true" : "",
        _ => "",
    };

    /// <summary>
    /// Controls of other types are left unchanged.
    /// </summary>
    static void Set(Control c, string v)
    {
        switch (c)
        {
            case TextBox t: t.Text = v; break;
            case ComboBox b:
                // A value from a link that the list lacks joins the list, so nothing is lost.
                if (v.Length > 0 && !b.Items.Contains(v)) b.Items.Add(v);
                // An empty value clears the selection instead of adding "" as an option.
                b.SelectedItem = v.Length > 0 ? v : null;
                break;
            // Also accepts "True" and "1", as DevSet may pass them.
            case ToggleSwitch s: s.IsChecked = v is "true" or "True" or "1"; break;
        }
    }

    // The stored server is read at once (the database work runs off this thread), so the QA channel's
    // edset lines that follow `editor N` find the editor open.
    public static void Open(ProfileItemModel? p = null)
        => Edit(p == null ? null : AppManager.Instance.GetProfileItem(p.IndexId).GetAwaiter().GetResult());

    /// <summary>
    /// Looks up the stored server off the UI thread and encodes its share link as a PNG QR code. If
    /// there is no link, it only shows a toast.
    /// </summary>
    public static void ShowQr(ProfileItemModel p) => Run(async () =>
    {
        var uri = FmtHandler.GetShareUri(await Task.Run(() => AppManager.Instance.GetProfileItem(p.IndexId)));
        var png = string.IsNullOrEmpty(uri) ? null : ServiceLib.Common.QRCodeUtils.GenQRCode(uri);
        if (png == null) { SatraShell.I!.Toast(L.S("ed_no_link")); return; }
        var qr = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(png)), Width = 240, Height = 240 };
        SatraShell.I!.Sheet(Ui.CleanName(p.Remarks), Ui.V(12,
            new Border { Background = Brushes.White, CornerRadius = Ui.RCtl, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = qr },
            Ui.T(Ui.Ltr(uri!), 12, FontWeight.Normal, P.Text3, TextWrapping.Wrap),
            Ui.Btn(L.S("ed_copy_link"), Ui.Kind.Tinted, () => _ = SatraShell.I.Copy(uri!), "⧉", 13)), 440);
    });

    /// <summary>
    /// Fire and forget for button handlers. A failure is logged under "ServerEditor" and does not
    /// reach the dispatcher.
    /// </summary>
    static async void Run(Func<Task> f)
    {
        try { await f(); }
        catch (Exception ex) { Logging.SaveLog("ServerEditor", ex); }
    }

    /// <summary>
    /// A new server starts as VLESS with Security "none". item is reassigned by FromLink, and every
    /// closure below captures the variable, so later Collect and Save calls work on the parsed
    /// server.
    /// </summary>
    static void Edit(ProfileItem? src)
    {
        var item = src ?? new ProfileItem { ConfigType = EConfigType.VLESS, Security = "none" };
        // busy is set while the editor itself fills the boxes; mine is the link it last wrote. A box raises
        // TextChanged later (posted), so both guards also compare the boxes with the server.
        var busy = true;
        string? mine = null;
        // Example: a stored Custom server gets a picker with the nine Kinds plus Custom, so Fill
        // can select its type.
        var kinds = Kinds.Contains(item.ConfigType) ? Kinds : [.. Kinds, item.ConfigType];
        var proto = Pick(kinds.Select(k => k.ToString()).ToArray());
        // One control per key is built once. Changing protocol only hides or shows rows; nothing
        // is rebuilt.
        var ctl = Specs.ToDictionary(s => s.Key, s => Make(s.Key));
        var rows = Specs.ToDictionary(s => s.Key, s => (Control)Ui.V(6, Ui.Caption(L.S(s.Label), P.Text2), ctl[s.Key]));
        var raw = Ui.Input("");
        raw.TextWrapping = TextWrapping.Wrap;
        raw.FlowDirection = FlowDirection.LeftToRight;
        var noLink = Ui.Caption(L.S("ed_no_link"), P.Text3);
        var adv = new Expander
        {
            Header = Ui.T(L.S("ed_transport_tls"), 13.5, FontWeight.Medium),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Ui.V(10, Specs.Where(s => s.Advanced).Select(s => rows[s.Key]).ToArray()),
        };
        // Address and port share a line.
        var addressPortRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120"), ColumnSpacing = 10, Children = { rows["address"], rows["port"] } };
        Grid.SetColumn(rows["port"], 1);

        // Writes only the rows shown for the current protocol. Hidden fields keep their earlier
        // values, so Id survives a switch from VLESS to Trojan and back.
        void Collect()
        {
            foreach (var s in Specs.Where(s => s.Shown(item.ConfigType)))
                s.Write(item, Get(ctl[s.Key]));
        }
        // Hidden rows are not filled. busy covers the events raised at once by Set; events that
        // arrive later are stopped by the comparison in Changed.
        void Fill()
        {
            busy = true;
            var enc = (ComboBox)ctl["encryption"];
            enc.Items.Clear();
            foreach (var o in item.ConfigType == EConfigType.VLESS ? VlessEnc : VmessSec) enc.Items.Add(o);
            Set(proto, item.ConfigType.ToString());
            foreach (var s in Specs)
            {
                rows[s.Key].IsVisible = s.Shown(item.ConfigType);
                if (rows[s.Key].IsVisible) Set(ctl[s.Key], s.Read(item));
            }
            adv.IsVisible = Streamed(item.ConfigType);
            busy = false;
        }
        // A null share URI becomes "". mine records this text so that FromLink ignores the
        // TextChanged it causes.
        void Link()
        {
            busy = true;
            raw.Text = mine = FmtHandler.GetShareUri(item) ?? "";
            noLink.IsVisible = !Kinds.Contains(item.ConfigType);
            raw.IsVisible = !noLink.IsVisible;
            busy = false;
        }
        // Example: Fill sets port to "443", and the posted TextChanged arrives after busy is
        // false. Get gives "443" and Read gives "443", so nothing is rewritten.
        void Changed()
        {
            if (busy || Specs.Where(s => s.Shown(item.ConfigType)).All(s => Get(ctl[s.Key]) == s.Read(item))) return;
            Collect();
            Link();
        }
        foreach (var c in ctl.Values)
        {
            if (c is TextBox t) t.TextChanged += (_, _) => Changed();
            else if (c is ComboBox b) b.SelectionChanged += (_, _) => Changed();
            else if (c is ToggleSwitch w) w.IsCheckedChanged += (_, _) => Changed();
        }
        proto.SelectionChanged += (_, _) =>
        {
            // Ignores Fill's own selection of the current type and a cleared selection. Fields are
            // collected under the old type before it changes.
            if (busy || proto.SelectedItem is not string k || k == item.ConfigType.ToString()) return;
            Collect();
            item.ConfigType = Enum.Parse<EConfigType>(k);
            // The other protocol's method or encryption means nothing here: the new one's first option replaces it.
            var opts = item.ConfigType switch { EConfigType.Shadowsocks => SsMethods, EConfigType.VMess => VmessSec, EConfigType.VLESS => VlessEnc, _ => null };
            // Example: switching VMess with "auto" to Shadowsocks sets "aes-256-gcm", because
            // SsMethods lacks "auto". Keeping "aes-128-gcm" is allowed because both lists have it.
            if (opts != null && !opts.Contains(item.Security)) item.Security = opts[0];
            Fill();
            Link();
        };
        void FromLink()
        {
            // Skips the link Link wrote and text that FmtHandler cannot parse, so a half-typed
            // link leaves the server as it is.
            if (busy || raw.Text == mine || FmtHandler.ResolveConfig(raw.Text, out _) is not { } r) return;
            // The link describes the server; what it is in this app (id, subscription, engine, mux) stays.
            (r.IndexId, r.Subid, r.CoreType, r.MuxEnabled) = (item.IndexId, item.Subid, item.CoreType, item.MuxEnabled);
            item = r;
            mine = raw.Text;
            // Only Fill, not Link, runs here, so the link box keeps the user's text as typed.
            Fill();
        }
        raw.TextChanged += (_, _) => FromLink();

        // Replaced below by the closer that Sheet returns. The buttons call it through lambdas, so
        // they see that later value.
        Action close = () => { };
        // Order matters: Collect, then Valid, then the default name, then AddServer, where a
        // nonzero result means failure. The sheet closes before the server list is refreshed.
        async Task Save()
        {
            Collect();
            if (!Valid(item)) { SatraShell.I!.Toast(L.S("ed_invalid")); return; }
            // Example: address "host" and port 443 with no name give "host:443".
            if (item.Remarks.Length == 0) item.Remarks = $"{item.Address}:{item.Port}";
            if (await ConfigHandler.AddServer(AppManager.Instance.Config, item) != 0) { SatraShell.I!.Toast(L.S("ed_invalid")); return; }
            close();
            await SatraCore.I.Profiles.RefreshServers();
            SatraCore.I.RaiseChanged();
            SatraShell.I!.Toast(L.S("ed_saved"));
        }
        Action<string, string> set = (k, v) =>
        {
            // Case-insensitive, so "vmess" selects "VMess". Setting the picker raises its
            // SelectionChanged handler above. Keys that are not recognized are ignored.
            if (k == "protocol") Set(proto, Enum.Parse<EConfigType>(v, true).ToString());
            else if (k == "raw") { raw.Text = v; FromLink(); }
            else if (ctl.TryGetValue(k, out var c)) Set(c, v);
        };
        Action save = () => Run(Save);
        var copy = Ui.Btn(L.S("ed_copy_link"), Ui.Kind.Ghost, () =>
        {
            // Also refuses when the link box is hidden for a protocol without a share link.
            if (string.IsNullOrEmpty(raw.Text) || !raw.IsVisible) SatraShell.I!.Toast(L.S("ed_no_link"));
            else _ = SatraShell.I!.Copy(raw.Text);
        }, "⧉", 13);

        // The basic rows other than name, address and port follow in Specs order. The advanced
        // rows go inside the expander.
        var body = Ui.V(12,
            Ui.V(6, Ui.Caption(L.S("ed_protocol"), P.Text2), proto),
            rows["name"], addressPortRow,
            Ui.V(12, Specs.Where(s => !s.Advanced && s.Key is not ("name" or "address" or "port")).Select(s => rows[s.Key]).ToArray()),
            adv,
            Ui.V(6, Ui.Caption(L.S("ed_raw"), P.Text2), raw, noLink),
            Ui.H(10, Ui.Btn(L.S("save"), Ui.Kind.Primary, save), Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => close()), copy));
        // Fill before Link, so the link is built from a fully loaded form. Link's write to the box
        // then matches mine.
        Fill();
        Link();
        // The newest editor owns the hooks. The detach handler below clears them only if they are
        // still this editor's own.
        DevSet = set;
        DevSave = save;
        // However the sheet closes (save, cancel, ✕, backdrop), the hooks go with it unless a newer editor took them.
        body.DetachedFromVisualTree += (_, _) =>
        {
            if (DevSet == set) DevSet = null;
            if (DevSave == save) DevSave = null;
        };
        // The title depends on whether a stored server was passed.
        close = SatraShell.I!.Sheet(L.S(src == null ? "ed_add" : "ed_edit"), body, 520);
    }

    /// <summary>
    /// Custom skips the port check. Every other type needs 1 to 65535, so the -1 from unparsable
    /// port text fails. SOCKS and HTTP need only an address and a port.
    /// </summary>
    static bool Valid(ProfileItem p) => p.Address.Length > 0 && !p.Address.Contains(' ')
        && (p.ConfigType == EConfigType.Custom || p.Port is > 0 and <= 65535)
        && p.ConfigType switch
        {
            EConfigType.VMess or EConfigType.VLESS => p.Id.Length > 0,
            EConfigType.Trojan or EConfigType.Hysteria2 => p.Password.Length > 0,
            EConfigType.Shadowsocks => p.Password.Length > 0 && p.Security.Length > 0,
            EConfigType.TUIC => p.Id.Length > 0 && p.Password.Length > 0,
            EConfigType.WireGuard => p.PrivateKey.Length > 0 && p.PublicKey.Length > 0 && p.LocalAddress.Length > 0,
            _ => true,
        };
}
