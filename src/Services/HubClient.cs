/*
 * Talks to the Hub's token API and links local subscriptions to per-device Hub registrations.
 * HubClient sends each request with the identity headers, an optional device token and an optional
 * PIN, and turns network failures and non-success replies into HubException with a code. HubSync
 * registers a subscription once, using the Hub base stored in VelrelorState. It then swaps the
 * subscription URL for the returned device URL and persists both the config and the state.
 * Identity.Apply fills the shared header dictionary that AddTo copies onto every request, so Apply
 * must run first for the HWID and model headers to be sent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Handler.Fmt;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace v2rayN.Desktop.Velrelor.Services;

public class HubException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Either the Hub's error.code, the HTTP status name, or "network" when no response arrived.
    /// </summary>
    public string Code => code;
}

/// <summary>Typed client for Velrelor Hub's token API.</summary>
public class HubClient(string baseUrl, string? token = null)
{
    public string Base { get; } = baseUrl.TrimEnd('/');
    public string? Token { get; set; } = token;
    public string? Pin { get; set; }

    async Task<JsonNode?> Call(HttpMethod m, string path, object? body = null)
    {
        // The factory builds a fresh request each time it is called, because an HttpRequestMessage
        // cannot be sent twice. A null response becomes the "network" HubException.
        using var res = await Net.SendAsync(() =>
        {
            var req = new HttpRequestMessage(m, Base + path);
            Identity.AddTo(req);
            // TryAddWithoutValidation lets the custom "Velrelor" scheme through without header
            // parsing.
            if (Token != null) req.Headers.TryAddWithoutValidation("Authorization", "Velrelor " + Token);
            if (Pin != null) req.Headers.TryAddWithoutValidation("X-Velrelor-Pin", Pin);
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            return req;
        }) ?? throw new HubException("network", "Velrelor Hub unreachable");
        var t = await res.Content.ReadAsStringAsync();
        // An empty or whitespace body yields null, so callers must handle a null node even on
        // success.
        var j = string.IsNullOrWhiteSpace(t) ? null : JsonNode.Parse(t);
        if (!res.IsSuccessStatusCode)
            throw new HubException(j?["error"]?["code"]?.ToString() ?? res.StatusCode.ToString(),
                                   j?["error"]?["message"]?.ToString() ?? res.ReasonPhrase ?? "error");
        return j;
    }

    /// <summary>Subscription id = last path segment of the original URL.</summary>
    public static string? SubIdFromUrl(string url)
    {
        try
        {
            var seg = new Uri(url).Segments;
            return seg.Length == 0 ? null : seg[^1].Trim('/');
        }
        catch { return null; }
    }

    public async Task<JsonNode?> Profile(string sub)
        => await Call(HttpMethod.Get, "/profile?sub=" + Uri.EscapeDataString(sub));

    public async Task<HubReg> Register(string sub, string originalUrl)
    {
        var j = await Call(HttpMethod.Post, "/devices/register",
            new { sub, hwid = VelrelorState.I.Hwid, deviceName = VelrelorState.I.DeviceName,
                  os = Identity.Os, osVersion = Environment.OSVersion.Version.ToString(), app = Identity.App });
        // Missing fields become empty strings, and EnsureRegisteredAsync treats an empty Token or
        // DeviceSubUrl as a failed registration.
        return new HubReg
        {
            HubBase = Base,
            DeviceId = j?["deviceId"]?.ToString() ?? "",
            Token = j?["deviceToken"]?.ToString() ?? "",
            DeviceSubUrl = j?["subUrl"]?.ToString() ?? "",
            OriginalUrl = originalUrl,
            ParentSubId = sub,
        };
    }

    public async Task<JsonNode?> Me() => await Call(HttpMethod.Get, "/me");
    /// <summary>
    /// A reply without the array yields an empty JsonArray instead of null.
    /// </summary>
    public async Task<JsonArray> Devices() =>
        (await Call(HttpMethod.Get, "/devices"))?["devices"]?.AsArray() ?? new JsonArray();
    public async Task<JsonArray> Limits() =>
        (await Call(HttpMethod.Get, "/limits"))?["limits"]?.AsArray() ?? new JsonArray();
    public async Task PutLimit(object limit) => await Call(HttpMethod.Put, "/limits", limit);
    public async Task DeleteLimit(string id) => await Call(HttpMethod.Delete, "/limits/" + id);
    public async Task Topup(string id, long bytes) =>
        await Call(HttpMethod.Post, "/limits/" + id + "/topup", new { bytes });
    public async Task SetPin(string old, string @new) =>
        await Call(HttpMethod.Post, "/pin", new { old = old ?? "", @new });
    public async Task RenameDevice(string id, string name) =>
        await Call(HttpMethod.Patch, "/devices/" + id, new { name });
    /// <summary>Deletes the device at the Hub.</summary>
    public async Task DeleteDevice(string id) => await Call(HttpMethod.Delete, "/devices/" + id);
}

public static class HubSync
{
    /// <summary>Registers HWID with Velrelor Hub if needed; swaps URL to device subscription.</summary>
    public static async Task EnsureRegisteredAsync(SubItem sub)
    {
        var st = VelrelorState.I;
        // Only subscriptions with a stored Hub base are registered. A stored non-empty token means
        // registration already happened, which keeps the call idempotent.
        if (!st.Subs.TryGetValue(sub.Id, out var meta) || string.IsNullOrEmpty(meta.HubBase)) return;
        if (st.Hub.TryGetValue(sub.Id, out var reg) && reg.Token.Length > 0) return;

        var velrelorSubId = HubClient.SubIdFromUrl(sub.Url);
        if (velrelorSubId == null) return;

        try
        {
            var r = await new HubClient(meta.HubBase).Register(velrelorSubId, sub.Url);
            // An incomplete reply is dropped without saving, so the next call tries again.
            if (r.Token.Length == 0 || r.DeviceSubUrl.Length == 0) return;
            st.Hub[sub.Id] = r;
            // The original URL survives in the registration record, while the subscription itself
            // now fetches the device-specific URL. The config is written before the state, and an
            // exception at any step is only logged.
            sub.Url = r.DeviceSubUrl;
            await ConfigHandler.AddSubItem(AppManager.Instance.Config, sub);
            VelrelorState.Save();
        }
        catch (Exception ex) { Logging.SaveLog("velrelor hub register", ex); }
    }

    /// <summary>
    /// Returns null when the subscription has no token, so callers cannot make authenticated calls
    /// for unregistered subscriptions.
    /// </summary>
    public static HubClient? ClientFor(string subId)
        => VelrelorState.I.Hub.TryGetValue(subId, out var r) && r.Token.Length > 0
            ? new HubClient(r.HubBase, r.Token) : null;
}

/// <summary>Client identification headers.</summary>
public static class Identity
{
    public const string Version = "1.9.0";

    /// <summary>
    /// Any platform other than Windows or macOS is reported as "linux".
    /// </summary>
    public static string Os =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static string App => $"MelnoVex/{Version}";

    /// <summary>Sets the static X-* headers.</summary>
    public static void Apply()
    {
        var st = VelrelorState.I;
        var h = VelrelorIdentity.Headers;
        h["X-HWID"] = st.Hwid;
        h["X-Device-OS"] = Os;
        h["X-Ver-OS"] = Environment.OSVersion.Version.ToString();
        h["X-Device-Model"] = st.DeviceName;
    }

    /// <summary>
    /// The User-Agent comes out like "MelnoVex/1.9.0 (windows; X64)". TryAddWithoutValidation adds
    /// values without parsing them.
    /// </summary>
    public static void AddTo(HttpRequestMessage req)
    {
        foreach (var kv in VelrelorIdentity.Headers)
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        req.Headers.TryAddWithoutValidation("User-Agent",
            $"{App} ({Os}; {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
    }
}
