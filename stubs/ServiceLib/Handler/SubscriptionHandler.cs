// Stand-in for the engine library's subscription downloader (ServiceLib.Handler.SubscriptionHandler):
// fetches a subscription's content, with a settable fallback the app installs, and reads the links in it.
using System.Net;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Handler.Fmt;
using ServiceLib.Models.Entities;
using ServiceLib.Velrelor;

namespace ServiceLib.Handler;

public static class SubscriptionHandler
{
    /// <summary>
    /// Called when a subscription can't be downloaded directly: it gets an attempt that repeats the
    /// same request through a given proxy and returns the content it obtained, or null.
    /// </summary>
    public static Func<Func<IWebProxy, Task<string?>>, Task<string?>>? FallbackFetch { get; set; }

    internal static async Task<string?> DownloadAsync(SubItem sub, IWebProxy? proxy)
    {
        var body = await FetchAsync(sub, proxy);
        if (string.IsNullOrEmpty(body) && FallbackFetch is { } fb)
        {
            Logging.SaveLog($"subscription {sub.Remarks}: direct download failed, trying the fallback");
            body = await fb(p => FetchAsync(sub, p));
        }
        return body;
    }

    private static async Task<string?> FetchAsync(SubItem sub, IWebProxy? proxy)
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null })
            { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Get, sub.Url.Trim());
            foreach (var kv in VelrelorIdentity.Headers)
                req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            if (!string.IsNullOrWhiteSpace(sub.UserAgent))
            {
                req.Headers.Remove("User-Agent");
                req.Headers.TryAddWithoutValidation("User-Agent", sub.UserAgent.Trim());
            }
            using var res = await http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                Logging.SaveLog($"subscription {sub.Remarks}: HTTP {(int)res.StatusCode}");
                return null;
            }
            return await res.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"subscription {sub.Remarks}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The lines of a text, a bare base64 block decoded first.</summary>
    internal static List<string> Lines(string text)
    {
        var t = text.Trim();
        if (!t.Contains("://") && Regex.IsMatch(t, @"^[A-Za-z0-9+/=_\-\s]+$"))
        {
            try
            {
                t = FmtHandler.Unbase64(t);
            }
            catch (FormatException)
            {
            }
        }
        return t.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>The servers of every share link in a text (plain or base64).</summary>
    internal static List<ProfileItem> ParseLinks(string text)
    {
        var list = new List<ProfileItem>();
        foreach (var line in Lines(text))
        {
            if (FmtHandler.ResolveConfig(line, out var msg) is { } item)
                list.Add(item);
            else if (line.Contains("://"))
                Logging.SaveLog($"skipped link: {msg}");
        }
        return list;
    }
}
