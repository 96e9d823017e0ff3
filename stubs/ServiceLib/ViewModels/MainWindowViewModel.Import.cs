// Stand-in for the engine library's main view model (ServiceLib.ViewModels), import part: adding servers
// and subscriptions from pasted text and updating subscriptions. The other part is MainWindowViewModel.cs.
using System.Net;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Fmt;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Adds every share link in the text (or in a bare base64 block), a pasted JSON engine config as a
    /// custom server, and each http(s) subscription URL as a new subscription; all stored before it returns.
    /// </summary>
    public async Task AddServerViaClipboardAsync(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t))
            return;
        var config = AppManager.Instance.Config;
        if (t.StartsWith('{'))
        {
            await AddCustomAsync(t);
        }
        else
        {
            var subs = await AppManager.Instance.SubItems() ?? [];
            var sort = subs.Count == 0 ? 0 : subs.Max(s => s.Sort);
            foreach (var line in SubscriptionHandler.Lines(t))
            {
                if (IsSubscriptionUrl(line))
                {
                    if (subs.Any(s => string.Equals(s.Url?.Trim(), line, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var u = new Uri(line);
                    var sub = new SubItem
                    {
                        Remarks = u.Fragment.Length > 1 ? Uri.UnescapeDataString(u.Fragment[1..]) : u.Host,
                        Url = line, Enabled = true, Sort = ++sort,
                    };
                    await ConfigHandler.AddSubItem(config, sub);
                    subs.Add(sub);
                }
                else if (FmtHandler.ResolveConfig(line, out var msg) is { } item)
                {
                    await ConfigHandler.AddServer(config, item);
                }
                else
                {
                    Logging.SaveLog($"import: {msg}");
                }
            }
        }
        await ProfilesViewModel.RefreshServers();
    }

    /// <summary>
    /// Downloads each subscription ("" = every enabled one) with its UserAgent and the device headers,
    /// through the local proxy when blProxy, and replaces its servers with the ones it lists.
    /// </summary>
    public async Task UpdateSubscriptionProcess(string subId, bool blProxy)
    {
        var config = AppManager.Instance.Config;
        var proxy = blProxy ? new WebProxy($"socks5://{Global.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.socks)}") : null;
        foreach (var sub in (await AppManager.Instance.SubItems() ?? []).ToList())
        {
            if (!(string.IsNullOrEmpty(subId) ? sub.Enabled : sub.Id == subId) || string.IsNullOrWhiteSpace(sub.Url))
                continue;
            var body = await SubscriptionHandler.DownloadAsync(sub, proxy);
            var items = string.IsNullOrWhiteSpace(body) ? [] : SubscriptionHandler.ParseLinks(body);
            if (items.Count == 0)
            {
                // a failed or empty download keeps the servers the subscription had
                Logging.SaveLog($"subscription {sub.Remarks}: no servers received");
                continue;
            }
            // a server that is still listed keeps its IndexId, so the active one stays active;
            // overlapping updates replace one after the other
            await _subWrite.WaitAsync();
            try
            {
                var old = (await AppManager.Instance.ProfileItems(sub.Id) ?? []).ToList();
                foreach (var item in items)
                {
                    var same = old.FirstOrDefault(o => Key(o) == Key(item));
                    if (same != null)
                        old.Remove(same);
                    item.IndexId = same?.IndexId ?? "";
                    item.Subid = sub.Id;
                    await ConfigHandler.AddServer(config, item);
                }
                if (old.Count > 0)
                    await ConfigHandler.RemoveServers(config, old);
            }
            finally
            {
                _subWrite.Release();
            }
            Logging.SaveLog($"subscription {sub.Remarks}: {items.Count} servers");
        }
        await ProfilesViewModel.RefreshServers();
    }

    private static readonly SemaphoreSlim _subWrite = new(1, 1);

    private static string Key(ProfileItem p) => $"{p.ConfigType}|{p.Address}|{p.Port}|{p.Id}|{p.Password}|{p.Remarks}";

    // An http(s) line is a subscription unless it reads as an HTTP proxy's share link: no path, a #name.
    private static bool IsSubscriptionUrl(string line)
        => Uri.TryCreate(line, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
           && !(u.AbsolutePath == "/" && u.Query.Length == 0 && line.Contains('#'));

    private static async Task AddCustomAsync(string json)
    {
        JsonObject o;
        try
        {
            o = JsonNode.Parse(json)!.AsObject();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("import: not a JSON engine config", ex);
            return;
        }
        if (o["outbounds"] is not JsonArray outs)
        {
            Logging.SaveLog("import: the JSON config has no outbounds");
            return;
        }
        // xray-shaped outbounds name a "protocol", sing-box-shaped ones a "type"
        var core = outs.OfType<JsonObject>().Any(x => x["protocol"] != null) ? ECoreType.Xray : ECoreType.sing_box;
        var file = Utils.GetConfigPath($"custom_{Utils.GetGuid(false)}.json");
        await File.WriteAllTextAsync(file, json);
        var item = new ProfileItem
        {
            ConfigType = EConfigType.Custom, CoreType = core, Address = file,
            Remarks = o["remarks"]?.ToString() is { Length: > 0 } r ? r : $"custom {DateTime.Now:yyyy-MM-dd HH:mm}",
        };
        await ConfigHandler.AddServer(AppManager.Instance.Config, item);
    }
}
