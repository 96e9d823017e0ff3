using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Pages;

/// <summary>Adds or edits one server by hand. The share link box follows the fields, and a link pasted
/// into it fills the fields.</summary>
public static class ServerEditor
{
    /// <summary>QA hooks (DevDriver edset / edsave), set only while an editor is open. Field names: protocol, name,
    /// address, port, id, password, user, method, encryption, hop, obfs, congestion, wgpriv, wgpub, wgaddr,
    /// transport, security, header, host, path, sni, insecure, raw.</summary>
    public static Action<string, string>? DevSet;
    public static Action? DevSave;

    static readonly EConfigType[] Kinds =
    [
        EConfigType.VLESS, EConfigType.VMess, EConfigType.Trojan, EConfigType.Shadowsocks, EConfigType.Hysteria2,
        EConfigType.TUIC, EConfigType.WireGuard, EConfigType.SOCKS, EConfigType.HTTP,
    ];
    static readonly EConfigType[] Streamed = [EConfigType.VMess, EConfigType.VLESS, EConfigType.Trojan];

    public static void Open() => Open(null);

    public static async void Open(ProfileItemModel? p)
    {
        var item = p == null ? null : await AppManager.Instance.GetProfileItem(p.IndexId);
        var form = new Form(item);
        Action close = () => { };
        var save = Ui.Btn(L.S("save"), Ui.Kind.Primary, async () => { if (await form.SaveAsync()) close(); });
        var body = Ui.V(12, form.View, Ui.H(10, save, Ui.Btn(L.S("cancel"), Ui.Kind.Ghost, () => close())));
        DevSet = form.Set;
        DevSave = async () => { if (await form.SaveAsync()) close(); };
        body.DetachedFromVisualTree += (_, _) => { DevSet = null; DevSave = null; };
        close = SatraShell.I!.Sheet(L.S(item == null ? "ed_add" : "ed_edit"), body, 520);
    }

    /// <summary>The QR code of the server's share link, or ed_no_link.</summary>
    public static async void ShowQr(ProfileItemModel p)
    {
        var uri = Link(await AppManager.Instance.GetProfileItem(p.IndexId));
        var png = uri.Length > 0 ? QRCodeUtils.GenQRCode(uri) : null;
        if (png == null)
        {
            SatraShell.I?.Toast(L.S("ed_no_link"));
            return;
        }
        var qr = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png)), Width = 220, Height = 220 };
        SatraShell.I?.Sheet(p.Remarks, Ui.V(12,
            new Border { Background = Brushes.White, CornerRadius = Ui.RCtl, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = qr },
            Ui.Caption(uri, P.Text3),
            Ui.Btn(L.S("ed_copy_link"), Ui.Kind.Tinted, () => _ = SatraShell.I.Copy(uri), size: 13)), 440);
    }

    static string Link(ProfileItem? item)
    {
        try { return item == null ? "" : FmtHandler.GetShareUri(item) ?? ""; }
        catch { return ""; }
    }

    /// <summary>The editor's fields over one ProfileItem; fields the form does not show (flow, REALITY keys, ...)
    /// stay as the server or the pasted link had them.</summary>
    internal sealed class Form
    {
        readonly bool _edit;
        readonly string _indexId, _subId;
        ProfileItem _item;
        bool _sync;
        readonly ComboBox _kind = Combo(Kinds.Select(k => k.ToString()));
        readonly ComboBox _method = Combo(["aes-128-gcm", "aes-256-gcm", "chacha20-ietf-poly1305", "2022-blake3-aes-128-gcm",
            "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305", "none"]);
        readonly ComboBox _net = Combo(["tcp", "ws", "grpc", "h2", "httpupgrade", "xhttp", "kcp", "quic"]);
        readonly ComboBox _sec = Combo(["none", "tls", "reality"]);
        readonly ToggleSwitch _insecure = new() { OnContent = "", OffContent = "" };
        readonly Dictionary<string, TextBox> _box = new();
        readonly Dictionary<string, Control> _rows = new();
        readonly TextBox _raw = Ui.Input("vless://…");
        readonly TextBlock _noLink = Ui.Caption(L.S("ed_no_link"), P.Text3);
        readonly StackPanel _adv = new() { Spacing = 12, IsVisible = false };
        readonly Border _advGroup;
        bool _fromLink;

        public Control View { get; }

        public Form(ProfileItem? item)
        {
            _edit = item != null;
            _item = item ?? new ProfileItem { ConfigType = EConfigType.VLESS, Security = "none" };
            (_indexId, _subId) = (_item.IndexId, _item.Subid);
            TextBox Box(string key, string hint = "")
            {
                var t = _box[key] = Ui.Input(hint);
                t.TextChanged += (_, _) => Changed();
                return t;
            }
            Control Row(string key, string label, Control c) => _rows[key] = Ui.V(6, Ui.Caption(label, P.Text2), c);
            var main = new StackPanel { Spacing = 12 };
            var port = Box("port", "443");
            port.Width = 110;
            var where = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var portRow = Ui.V(6, Ui.Caption(L.S("ed_port"), P.Text2), port);
            portRow.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(portRow, 1);
            where.Children.Add(Ui.V(6, Ui.Caption(L.S("ed_address"), P.Text2), Box("address", "example.com")));
            where.Children.Add(portRow);
            main.Children.AddRange([
                Row("protocol", L.S("ed_protocol"), _kind), Row("name", L.S("ed_name"), Box("name", L.S("ed_name_hint"))), where,
                Row("id", "UUID", Box("id")), Row("user", L.S("ed_user"), Box("user")),
                Row("password", L.S("ed_password"), Box("password")), Row("method", L.S("ed_method"), _method),
                Row("encryption", L.S("ed_encryption"), Box("encryption", "auto")),
                Row("hop", L.S("ed_hop_ports"), Box("hop", "20000-30000")), Row("obfs", L.S("ed_obfs_pass"), Box("obfs")),
                Row("congestion", L.S("ed_congestion"), Box("congestion", "bbr")),
                Row("wgpriv", L.S("ed_wg_priv"), Box("wgpriv")), Row("wgpub", L.S("ed_wg_pub"), Box("wgpub")),
                Row("wgaddr", L.S("ed_wg_addr"), Box("wgaddr", "10.0.0.2/32")),
            ]);
            _adv.Children.AddRange([
                Row("transport", L.S("ed_transport"), _net), Row("header", L.S("ed_header"), Box("header", "none")),
                Row("host", "Host", Box("host")), Row("path", "Path", Box("path", "/")),
                Row("security", L.S("ed_security"), _sec), Row("sni", "SNI", Box("sni")),
                _rows["insecure"] = Ui.Row(Ui.T(L.S("ed_insecure"), 14, FontWeight.Medium), _insecure, 12),
            ]);
            _advGroup = Ui.Group(Ui.ListRow(L.S("ed_transport_tls"), null, null, () => _adv.IsVisible = !_adv.IsVisible), _adv);
            foreach (var c in new[] { _kind, _method, _net, _sec })
                c.SelectionChanged += (_, _) => Changed(c == _kind);
            _insecure.IsCheckedChanged += (_, _) => Changed();
            _raw.AcceptsReturn = false;
            _raw.TextWrapping = TextWrapping.Wrap;
            _raw.TextChanged += (_, _) => Parse();
            main.Children.AddRange([
                _advGroup, Ui.V(6, Ui.Caption(L.S("ed_raw"), P.Text2), _raw), _noLink,
                Ui.Btn(L.S("ed_copy_link"), Ui.Kind.Tinted, () => { if (_raw.Text is { Length: > 0 } u) _ = SatraShell.I!.Copy(u); }, size: 13),
            ]);
            _adv.Margin = new Thickness(14, 0, 14, 12);
            View = main;
            Load();
        }

        static ComboBox Combo(IEnumerable<string> items) =>
            new() { ItemsSource = items.ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };

        static void Pick(ComboBox c, string? v)
        {
            var list = (List<string>)c.ItemsSource!;
            var i = list.FindIndex(x => x.Equals(string.IsNullOrEmpty(v) ? list[0] : v, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) c.SelectedIndex = i;
        }

        string Text(string key) => _box[key].Text?.Trim() ?? "";

        EConfigType Kind => Kinds[Math.Max(0, _kind.SelectedIndex)];

        /// <summary>Fields from the item, the link from the fields.</summary>
        void Load()
        {
            _sync = true;
            var p = _item;
            Pick(_kind, p.ConfigType.ToString());
            foreach (var (k, v) in new[]
                     {
                         ("name", p.Remarks), ("address", p.Address), ("port", p.Port > 0 ? p.Port.ToString() : ""), ("id", p.Id),
                         ("user", p.Username), ("password", p.Password), ("encryption", p.Security), ("hop", p.Ports),
                         ("obfs", p.ObfsPassword), ("congestion", p.CongestionControl), ("wgpriv", p.PrivateKey), ("wgpub", p.PublicKey),
                         ("wgaddr", p.LocalAddress), ("header", p.HeaderType), ("host", p.RequestHost), ("path", p.Path), ("sni", p.Sni),
                     })
                _box[k].Text = v;
            Pick(_method, p.Security);
            Pick(_net, p.GetNetwork());
            Pick(_sec, p.StreamSecurity);
            _insecure.IsChecked = p.GetAllowInsecure();
            _sync = false;
            Changed();
        }

        /// <summary>A field changed: shows the rows of the protocol, writes them into the item and renews the link.</summary>
        void Changed(bool kindChanged = false)
        {
            if (_sync) return;
            var k = Kind;
            bool Is(params EConfigType[] t) => t.Contains(k);
            var show = new Dictionary<string, bool>
            {
                ["id"] = Is(EConfigType.VMess, EConfigType.VLESS, EConfigType.TUIC),
                ["user"] = Is(EConfigType.SOCKS, EConfigType.HTTP),
                ["password"] = Is(EConfigType.Trojan, EConfigType.Shadowsocks, EConfigType.Hysteria2, EConfigType.TUIC, EConfigType.SOCKS, EConfigType.HTTP),
                ["method"] = Is(EConfigType.Shadowsocks),
                ["encryption"] = Is(EConfigType.VMess, EConfigType.VLESS),
                ["hop"] = Is(EConfigType.Hysteria2), ["obfs"] = Is(EConfigType.Hysteria2), ["congestion"] = Is(EConfigType.TUIC),
                ["wgpriv"] = Is(EConfigType.WireGuard), ["wgpub"] = Is(EConfigType.WireGuard), ["wgaddr"] = Is(EConfigType.WireGuard),
                ["transport"] = Is(Streamed), ["header"] = Is(Streamed), ["host"] = Is(Streamed), ["path"] = Is(Streamed),
                ["security"] = Is(Streamed),
                ["sni"] = Is([.. Streamed, EConfigType.Hysteria2, EConfigType.TUIC]),
                ["insecure"] = Is([.. Streamed, EConfigType.Hysteria2, EConfigType.TUIC]),
            };
            foreach (var (key, on) in show)
                _rows[key].IsVisible = on;
            _advGroup.IsVisible = show["sni"];
            if (kindChanged && k is EConfigType.VMess or EConfigType.VLESS && !Is(_item.ConfigType))
            {
                _sync = true;
                _box["encryption"].Text = k == EConfigType.VMess ? "auto" : "none";
                _sync = false;
            }
            Apply(show);
            var uri = Link(_item);
            _sync = true;
            if (!_fromLink) _raw.Text = uri;
            _sync = false;
            _noLink.IsVisible = uri.Length == 0;
        }

        void Apply(Dictionary<string, bool> show)
        {
            var p = _item;
            p.ConfigType = Kind;
            p.Remarks = Text("name");
            p.Address = Text("address");
            p.Port = int.TryParse(Text("port"), out var port) ? port : 0;
            void To(string key, Action<string> set, string? v = null)
            {
                if (show[key]) set(v ?? Text(key));
            }
            To("id", v => p.Id = v);
            To("user", v => p.Username = v);
            To("password", v => p.Password = v);
            To("method", v => p.Security = v, _method.SelectedItem as string);
            To("encryption", v => p.Security = v);
            To("hop", v => p.Ports = v);
            To("obfs", v => p.ObfsPassword = v);
            To("congestion", v => p.CongestionControl = v);
            To("wgpriv", v => p.PrivateKey = v);
            To("wgpub", v => p.PublicKey = v);
            To("wgaddr", v => p.LocalAddress = v);
            To("transport", v => p.Network = v, _net.SelectedItem as string);
            To("header", v => p.HeaderType = v);
            To("host", v => p.RequestHost = v);
            To("path", v => p.Path = v);
            To("security", v => p.StreamSecurity = v == "none" ? "" : v, _sec.SelectedItem as string);
            To("sni", v => p.Sni = v);
            To("insecure", v => p.AllowInsecure = v, _insecure.IsChecked == true ? "true" : "false");
        }

        /// <summary>A link typed or pasted into the box replaces the fields (the server keeps its IndexId).</summary>
        void Parse()
        {
            if (_sync || string.IsNullOrWhiteSpace(_raw.Text)) return;
            ProfileItem? parsed;
            try { parsed = FmtHandler.ResolveConfig(_raw.Text.Trim(), out _); }
            catch { parsed = null; }
            if (parsed == null || !Kinds.Contains(parsed.ConfigType)) return;
            (parsed.IndexId, parsed.Subid) = (_indexId, _subId);
            _item = parsed;
            _fromLink = true;
            Load();
            _fromLink = false;
        }

        public void Set(string field, string value)
        {
            switch (field)
            {
                case "protocol": Pick(_kind, value); break;
                case "method": Pick(_method, value); break;
                case "transport": Pick(_net, value); break;
                case "security": Pick(_sec, value); break;
                case "insecure": _insecure.IsChecked = value is "1" or "true"; break;
                case "raw": _raw.Text = value; break;
                default:
                    if (!_box.TryGetValue(field, out var box)) throw new ArgumentException("no field " + field);
                    box.Text = value;
                    break;
            }
        }

        /// <summary>Checks the fields and stores the server: a new one when adding, the same IndexId when editing.</summary>
        public async Task<bool> SaveAsync()
        {
            var p = _item;
            if (!Valid(p))
            {
                SatraShell.I?.Toast(L.S("ed_invalid"));
                return false;
            }
            p.IndexId = _edit ? _indexId : "";
            if (p.Remarks.Length == 0) p.Remarks = $"{p.Address}:{p.Port}";
            if (await ConfigHandler.AddServer(AppManager.Instance.Config, p) != 0)
            {
                SatraShell.I?.Toast(L.S("ed_invalid"));
                return false;
            }
            await SatraCore.I.Profiles.RefreshServers();
            SatraCore.I.RaiseChanged();
            SatraShell.I?.Toast(L.S("ed_saved"));
            return true;
        }

        static bool Valid(ProfileItem p)
        {
            if (p.Address.Length == 0 || p.Address.Any(char.IsWhiteSpace) || p.Port is < 1 or > 65535) return false;
            return p.ConfigType switch
            {
                EConfigType.VMess or EConfigType.VLESS => p.Id.Length > 0,
                EConfigType.TUIC => p.Id.Length > 0 && p.Password.Length > 0,
                EConfigType.Trojan or EConfigType.Hysteria2 => p.Password.Length > 0,
                EConfigType.Shadowsocks => p.Password.Length > 0 && p.Security.Length > 0,
                EConfigType.WireGuard => p.PrivateKey.Length > 0 && p.PublicKey.Length > 0 && p.LocalAddress.Length > 0,
                _ => true,
            };
        }
    }
}
