/*
 * Pins the mode tables: six profile modes and three connection modes, with their fallback and
 * gating rules. It also covers the detail and change lists each mode gives with and without TUN,
 * and the fastest-first server picks. Alongside the values, it checks that every key these lists
 * return has a text in L, since the UI shows them by key.
 */
using ServiceLib.Satra;
using v2rayN.Desktop.Velrelor;
using Xunit;

namespace SatraN.Tests;

public class ModesTests
{
    [Fact]
    public void PresetsAndFortressGate()
    {
        Assert.Equal(["normal", "game", "secure", "fortress", "stream", "eco"], ProfileModes.All);
        // An empty or unknown name such as "turbo" falls back to normal.
        Assert.Equal("normal", ProfileModes.Normalize(""));
        Assert.Equal("normal", ProfileModes.Normalize("turbo"));
        // Fortress is the only mode gated by the flag; every other mode is available with it
        // false.
        Assert.False(ProfileModes.Available("fortress", false));
        Assert.True(ProfileModes.Available("fortress", true));
        Assert.All(ProfileModes.All.Where(m => m != "fortress"), m => Assert.True(ProfileModes.Available(m, false)));
        Assert.Equal(["socks", "proxy", "tun"], ConnModes.All);
        Assert.False(ConnModes.IsValid(""));
        // Labels come back in ConnModes.All order, and the next line requires each to have a text.
        Assert.Equal(["mode_proxy_only", "mode_proxy", "mode_vpn"], ConnModes.All.Select(ConnModes.Label));
        Assert.All(ConnModes.All, m => Assert.True(L.Has(ConnModes.Label(m))));
    }

    [Fact]
    public void DetailsInAndOutOfTun()
    {
        Assert.Empty(ProfileModes.Details("normal", true));
        // Normal outside TUN still yields one change, ch_none, with a null value.
        Assert.Equal([("ch_none", (string?)null)], ProfileModes.Changes("normal", false));

        var game = ProfileModes.Details("game", false);
        var gameTun = ProfileModes.Details("game", true);
        // MTU and stack entries exist only in TUN. There game sets MTU to 1400, and Changes
        // reports the same value.
        Assert.DoesNotContain(game, d => d.Key is "md_mtu" or "md_stack");
        Assert.Contains(gameTun, d => d is { Key: "md_mtu", State: ProfileModes.Act.Set, Value: "1400" });
        Assert.Contains(("ch_mtu", (string?)"1400"), ProfileModes.Changes("game", true));
        Assert.DoesNotContain(ProfileModes.Changes("game", false), c => c.Key == "ch_mtu");

        // Fortress is Secure plus the strict route, which exists only in TUN.
        var secure = ProfileModes.Details("secure", true);
        var fortress = ProfileModes.Details("fortress", true);
        // In TUN, fortress is secure's list plus one md_strict entry at the end. Outside TUN the
        // two lists are equal.
        Assert.Equal(secure.Append(new("md_strict", ProfileModes.Act.On, "true", "why_fort_strict")), fortress);
        Assert.Equal(ProfileModes.Details("secure", false), ProfileModes.Details("fortress", false));
        Assert.Contains(secure, d => d is { Key: "md_quic", State: ProfileModes.Act.Off, Value: "block" });
        Assert.Contains(ProfileModes.Details("eco", false), d => d is { Key: "md_mux", State: ProfileModes.Act.On, Value: "8" });

        foreach (var m in ProfileModes.All)
        {
            // No mode has fewer detail entries with TUN on than off.
            Assert.True(ProfileModes.Details(m, true).Count >= ProfileModes.Details(m, false).Count);
            // The info sheet and the checklist show these keys' texts.
            Assert.All(ProfileModes.Details(m, true), d => Assert.True(L.Has(d.Key) && L.Has(d.Why) && d.Value.Length > 0, d.Key));
            Assert.All(ProfileModes.Changes(m, true), c => Assert.True(L.Has(c.Key), c.Key));
            Assert.True(L.Has("mode_" + m) && L.Has("pro_" + m + "_1") && L.Has("con_" + m + "_1"), m);
        }
    }

    [Fact]
    public void QuickPicksFastestFirstThenUnmeasured()
    {
        var servers = new[] { ("a", 0), ("b", 120), ("c", -1), ("d", 40), ("e", 0), ("act", 5), ("f", 300) };
        // Trace with a limit of 3. act is the active server and is left out, and c at -1 is
        // dropped. The measured ones sort by ms: d 40, b 120, f 300. a and e at 0 follow as
        // unmeasured, in input order. The first three are d, b, f.
        var picks = ConnModes.QuickPicks(servers, s => s.Item1, s => s.Item2, "act", 3);
        Assert.Equal(["d", "b", "f"], picks.Select(p => p.Item1));
        picks = ConnModes.QuickPicks(servers, s => s.Item1, s => s.Item2, "act", 6);
        Assert.Equal(["d", "b", "f", "a", "e"], picks.Select(p => p.Item1));
        // A limit of 0 yields an empty list.
        Assert.Empty(ConnModes.QuickPicks(servers, s => s.Item1, s => s.Item2, null, 0));
    }
}
