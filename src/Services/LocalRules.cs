using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace v2rayN.Desktop.Velrelor.Services;

// Rules built from VelrelorState, applied to the default routing profile. Ordering is first-match-wins.
public static class LocalRules
{
    /// <summary>
    /// Any region other than "russia" or "china" gets the last pair.
    /// </summary>
    public static string DirectDns(string region) => region switch
    {
        "russia" => "77.88.8.8,77.88.8.1",
        "china" => "223.5.5.5,119.29.29.29",
        _ => "217.218.155.155,217.218.127.127"
    };

    // Direct traffic resolves through regional resolvers for the selected region.
    public static async Task ApplyDirectDnsAsync(string region)
    {
        var config = AppManager.Instance.Config;
        // A built-in simple DNS item is created when none exists, so DirectDNS has somewhere to
        // go.
        config.SimpleDNSItem ??= ConfigHandler.InitBuiltinSimpleDNS();
        config.SimpleDNSItem.DirectDNS = DirectDns(region);
        await ConfigHandler.SaveConfig(config);
    }

    public static EPresetType Preset(string r) => r switch
    {
        "russia" => EPresetType.Russia,
        "china" => EPresetType.Default,
        _ => EPresetType.Iran
    };

    /// <summary>
    /// Unknown regions fall back to the last branch. geoip:private keeps local network addresses
    /// direct.
    /// </summary>
    public static (List<string> Domains, List<string> Ips) Region(string r) => r switch
    {
        "russia" => (["regexp:\\.ru$", "regexp:\\.su$", "regexp:\\.xn--p1ai$", "geosite:category-ru"],
            ["geoip:ru", "geoip:private"]),
        "china" => (["regexp:\\.cn$", "geosite:cn"],
            ["geoip:cn", "geoip:private"]),
        _ => (["regexp:\\.ir$", "geosite:category-ir",
            "domain:shaparak.ir", "domain:shetab.ir", "domain:digikala.com", "domain:snapp.taxi", "domain:divar.ir",
            "domain:aparat.com", "domain:bale.ai", "domain:eitaa.com", "domain:rubika.ir", "domain:filimo.com",
            "domain:torob.com"],
            ["geoip:ir", "geoip:private"])
    };

    /// <summary>
    /// This replaces every "velrelor:"-remarked rule and puts the new set ahead of all others. The
    /// order is blocks, then via-VPN, then direct, then the region rules or the catch-all.
    /// </summary>
    public static async Task SyncAsync(List<LocalLimit> blocked)
    {
        var cfg = AppManager.Instance.Config;
        var routing = await ConfigHandler.GetDefaultRouting(cfg);
        if (routing is null)
        {
            return;
        }

        var rules = JsonUtils.Deserialize<List<RulesItem>>(routing.RuleSet) ?? [];

        // comparing JSON before/after rather than plain name equality, so a body
        // change under the same remark doesn't silently no-op
        var before = JsonSerializer.Serialize(rules);
        // The match is by remark prefix only, so any rule whose remark starts with "velrelor:" is
        // dropped.
        rules.RemoveAll(r => r.Remarks?.StartsWith("velrelor:") == true);

        var fresh = new List<RulesItem>();
        foreach (var b in blocked)
        {
            var r = new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "block", Enabled = true, Remarks = $"velrelor:{b.Id}" };
            if (b.Type == "domain")
            {
                // Values containing ':' are kept verbatim. Bare names are trimmed, lowercased and
                // prefixed with "domain:".
                r.Domain = [.. b.Values.Select(v => v.Contains(':') ? v : $"domain:{v.Trim().ToLowerInvariant()}")];
            }
            else if (b.Type == "process")
            {
                r.Process = [.. b.Values];
            }
            else
            {
                continue;
            }

            fresh.Add(r);
        }

        var snap = VelrelorState.I;
        if (snap.ViaVpn.Count > 0)
        {
            fresh.Add(new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "proxy", Enabled = true, Remarks = "velrelor:via", Domain = ToDomains(snap.ViaVpn) });
        }

        if (snap.Direct.Count > 0)
        {
            fresh.Add(new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "direct", Enabled = true, Remarks = "velrelor:direct", Domain = ToDomains(snap.Direct) });
        }

        if (snap.SmartRouting)
        {
            var (domains, ips) = Region(snap.Routing);
            fresh.Add(new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "direct", Enabled = true, Remarks = "velrelor:region-d", Domain = domains });
            fresh.Add(new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "direct", Enabled = true, Remarks = "velrelor:region-ip", Ip = ips });
        }

        if (!snap.SmartRouting)
        {
            // all-on-VPN: no preset to route the rest, send everything that's left through
            fresh.Add(new RulesItem { Id = Utils.GetGuid(false), OutboundTag = "proxy", Enabled = true, Remarks = "velrelor:all", Port = "0-65535" });
        }

        rules.InsertRange(0, fresh);

        if (JsonSerializer.Serialize(rules) == before)
        {
            return;
        }

        routing.RuleSet = JsonUtils.Serialize(rules, false, false);
        // RuleNum is kept equal to the stored rule count.
        routing.RuleNum = rules.Count;
        await ConfigHandler.SaveRoutingItem(cfg, routing);
        await SatraCore.I.Main.Reload();
    }

    /// <summary>
    /// Unlike block values, these are not trimmed or lowercased.
    /// </summary>
    internal static List<string> ToDomains(IEnumerable<string> v) =>
        v.Select(x => x.Contains(':') ? x : "domain:" + x).ToList();
}
