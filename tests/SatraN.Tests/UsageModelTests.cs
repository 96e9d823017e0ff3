/*
 * Checks the traffic ledger in UsageModel, which is a per-day dictionary of prefixed string keys.
 * The checks cover how AddApp spreads one connection over app, domain and per-app-host keys
 * without touching per-config totals, and how App and Hosts fold several days together. They also
 * cover Prune's per-family cap, the never-empty display names from Pretty, and the parsing of
 * .desktop entries and matching them to process paths.
 */
using ServiceLib.Satra;
using Xunit;

namespace SatraN.Tests;

public class UsageModelTests
{
    // What the Usage page's top lists read: kind character, separator, name.
    private static Dictionary<string, long> Top(Dictionary<string, long> day, char kind) =>
        day.Where(kv => kv.Key.Length > 2 && kv.Key[0] == kind).ToDictionary(kv => kv.Key[2..], kv => kv.Value);

    [Fact]
    public void LedgerFeedsTopListsAppTotalsAndHosts()
    {
        var day = new Dictionary<string, long> { ["u:cfg1"] = 7, ["w:cfg1"] = 9 };
        UsageModel.AddApp(day, "chrome", "youtube.com", 10, 100);
        UsageModel.AddApp(day, "chrome", "google.com", 1, 5);
        // App keys are case-sensitive, so "Chrome" gets its own entry. The domain youtube.com sums
        // both: 110 + 22 = 132.
        UsageModel.AddApp(day, "Chrome", "youtube.com", 2, 20);
        // An empty app name still counts toward the domain (x.com) but adds no app entry. An empty
        // host does the reverse for "tg", and zero traffic for "idle" adds nothing at all.
        UsageModel.AddApp(day, "", "x.com", 3, 3);
        UsageModel.AddApp(day, "tg", "", 2, 2);
        UsageModel.AddApp(day, "idle", "idle.org", 0, 0);

        var apps = Top(day, 'a');
        Assert.Equal(["Chrome", "chrome", "tg"], apps.Keys.Order(StringComparer.Ordinal));
        Assert.Equal((116L, 22L), (apps["chrome"], apps["Chrome"]));
        Assert.Equal(["google.com", "x.com", "youtube.com"], Top(day, 'd').Keys.Order());
        Assert.Equal(132, Top(day, 'd')["youtube.com"]);
        // Only the app and domain families are checked for tab characters, because Top would
        // otherwise show a combined key as a name.
        Assert.DoesNotContain(day.Keys, k => (k[0] is 'a' or 'd') && k.Contains('\t'));
        // The per-config totals stay as the caller wrote them.
        Assert.Equal(2, day.Keys.Count(k => k[0] is 'u' or 'w'));
        Assert.Equal(7, day["u:cfg1"]);

        var yesterday = new Dictionary<string, long>();
        UsageModel.AddApp(yesterday, "CHROME", "github.com", 1000, 1000);
        var span = new[] { day, yesterday };
        // App lookups ignore case and sum across days: up is 10 + 1 + 2 + 1000 = 1013 and down is
        // 100 + 5 + 20 + 1000 = 1125.
        var t = UsageModel.App(span, "chrome");
        Assert.Equal((1013L, 1125L, 2138L), (t.Up, t.Down, t.Total));
        var hosts = UsageModel.Hosts(span, "chrome", 50);
        // Hosts come largest first: github.com at 2000, youtube.com at 132, google.com at 6.
        Assert.Equal(["github.com", "youtube.com", "google.com"], hosts.Select(h => h.Host));
        // The youtube.com row merges "chrome" and "Chrome": up 10 + 2, down 100 + 20.
        Assert.Equal((12L, 120L), (hosts[1].Up, hosts[1].Down));
        // The third argument caps how many hosts are returned.
        Assert.Single(UsageModel.Hosts(span, "chrome", 1));
        Assert.Empty(UsageModel.Hosts(span, "tg", 50));
        Assert.Equal(0, UsageModel.App(span, "nobody").Total);
    }

    [Fact]
    public void PruneCapsEachFamilyAndKeepsConfigTotals()
    {
        var day = new Dictionary<string, long> { ["u:cfg"] = 1, ["w:cfg"] = 1 };
        UsageModel.AddApp(day, "big", "a.com", 500, 500);
        UsageModel.AddApp(day, "mid", "b.com", 50, 50);
        UsageModel.AddApp(day, "small", "c.com", 5, 5);
        // A cap of 2 keeps the two largest entries in each family, and the config keys are not
        // counted against it.
        UsageModel.Prune(day, 2);
        Assert.Equal(["big", "mid"], Top(day, 'a').Keys.Order());
        Assert.Equal(["a.com", "b.com"], Top(day, 'd').Keys.Order());
        Assert.DoesNotContain(day.Keys, k => k.Contains("small") || k.Contains("c.com"));
        // The per-app-host data behind a kept app survives, so its total is still 500 + 500.
        Assert.Equal(1000, UsageModel.App([day], "big").Total);
        Assert.True(day.ContainsKey("u:cfg") && day.ContainsKey("w:cfg"));
    }

    [Fact]
    public void PrettyNamesAreNeverEmpty()
    {
        Assert.Equal("Google Chrome", UsageModel.Pretty("/usr/bin/google-chrome"));
        Assert.Equal("Telegram", UsageModel.Pretty(@"C:\Apps\Telegram.exe"));
        Assert.Equal("Thunar", UsageModel.Pretty("thunar"));
        Assert.NotEmpty(UsageModel.Pretty(""));
        Assert.NotEmpty(UsageModel.Pretty("___"));
    }

    [Fact]
    public void DesktopEntriesParseAndMatch()
    {
        const string chrome = """
            [Desktop Entry]
            Type=Application
            Name=Google Chrome
            Name[fa]=گوگل کروم
            Icon=google-chrome
            Exec=env GTK=1 /usr/bin/google-chrome-stable %U
            StartupWMClass=Google-chrome
            [Desktop Action new]
            Name=New Window
            """;
        // The "fa" language picks Name[fa]. For "ru" there is no Name[ru], so the plain Name is
        // used, and the Name in the later [Desktop Action] section is not taken.
        var e = UsageModel.ParseDesktop(chrome, "/usr/share/applications/com.google.Chrome.desktop", "fa")!;
        Assert.Equal(("گوگل کروم", "google-chrome"), (e.Name, e.Icon));
        Assert.Equal("Google Chrome", UsageModel.ParseDesktop(chrome, "/x/chrome.desktop", "ru")!.Name);
        // Non-Application entries and NoDisplay=true entries both parse to null.
        Assert.Null(UsageModel.ParseDesktop(chrome.Replace("Type=Application", "Type=Link"), "/x/a.desktop", "en"));
        Assert.Null(UsageModel.ParseDesktop(chrome.Replace("Icon=", "NoDisplay=true\nIcon="), "/x/a.desktop", "en"));

        var thunar = UsageModel.ParseDesktop("[Desktop Entry]\nType=Application\nName=Thunar\nExec=thunar %F\nIcon=org.xfce.thunar", "/x/thunar.desktop", "en")!;
        var tg = UsageModel.ParseDesktop("[Desktop Entry]\nType=Application\nName=Telegram\nExec=/usr/bin/flatpak run org.telegram.desktop", "/x/org.telegram.desktop.desktop", "en")!;
        List<UsageModel.DesktopEntry> all = [thunar, e, tg];
        // Matches ignore the directory and the "env GTK=1" prefix in Exec, and the second match
        // ignores case.
        Assert.Same(e, UsageModel.Match("/opt/google/chrome/google-chrome-stable", all));
        Assert.Same(e, UsageModel.Match("GOOGLE-CHROME", all));
        Assert.Same(thunar, UsageModel.Match("/usr/bin/thunar", all));
        // The Telegram entry is found by a name that appears only in its flatpak Exec arguments
        // and its file name.
        Assert.Same(tg, UsageModel.Match("org.telegram.desktop", all));
        Assert.Null(UsageModel.Match("firefox", all));
    }
}
