namespace ServiceLib.Satra;

/// <summary>
/// Ledger rules over one day bucket of the usage history. Keys are one kind character, ':', then
/// the name: a: app total, d: site total (both read by the Usage page's top lists), o:/i: app
/// upload/download, s:/r: upload/download of one app on one site ("app\tsite"). u:/w: belong to
/// the per-config totals the caller writes itself; nothing here touches them.
/// </summary>
public static class UsageModel
{
    public readonly record struct AppTotals(long Up, long Down)
    {
        public long Total => Up + Down;
    }

    public sealed record HostRow(string Host, long Up, long Down)
    {
        public long Total => Up + Down;
    }

    /// <summary>A launcher entry: display name, icon name or path, and what it can be matched by.</summary>
    public sealed record DesktopEntry(string Name, string Icon, string Exec, string TryExec, string WmClass, string Id);

    /// <summary>Credits bytes to an app and to a site; an empty name is skipped.</summary>
    public static void AddApp(Dictionary<string, long> day, string? app, string? site, long up, long down)
    {
        up = Math.Max(0, up);
        down = Math.Max(0, down);
        if (up + down == 0) return;
        app = app?.Trim() ?? "";
        site = site?.Trim() ?? "";
        if (app.Length > 0)
        {
            Add(day, "a:" + app, up + down);
            Add(day, "o:" + app, up);
            Add(day, "i:" + app, down);
            if (site.Length > 0)
            {
                Add(day, "s:" + app + "\t" + site, up);
                Add(day, "r:" + app + "\t" + site, down);
            }
        }
        if (site.Length > 0) Add(day, "d:" + site, up + down);
    }

    private static void Add(Dictionary<string, long> day, string key, long v)
    {
        if (v > 0) day[key] = day.GetValueOrDefault(key) + v;
    }

    /// <summary>
    /// Caps a day bucket: at most <paramref name="cap"/> apps, sites and app-site pairs each,
    /// keeping the largest. Per-config keys and unknown keys stay.
    /// </summary>
    public static void Prune(Dictionary<string, long> day, int cap)
    {
        foreach (var fam in new[] { "aoi", "d", "sr" })
        {
            var groups = day.Where(kv => kv.Key.Length > 2 && kv.Key[1] == ':' && fam.Contains(kv.Key[0]))
                .GroupBy(kv => kv.Key[2..])
                .Select(g => (Name: g.Key, Total: fam == "aoi" ? g.Where(kv => kv.Key[0] == 'a').Sum(kv => kv.Value) : g.Sum(kv => kv.Value)))
                .ToList();
            if (groups.Count <= cap) continue;
            foreach (var (name, _) in groups.OrderByDescending(g => g.Total).Skip(Math.Max(0, cap)))
                foreach (var k in fam) day.Remove(k + ":" + name);
        }
    }

    /// <summary>An app's upload and download over the given days (names compare ignoring case).</summary>
    public static AppTotals App(IEnumerable<Dictionary<string, long>> days, string app)
    {
        long up = 0, down = 0;
        foreach (var d in days)
            foreach (var (k, v) in d)
            {
                if (k.Length < 3 || k[1] != ':' || !k.AsSpan(2).Equals(app, StringComparison.OrdinalIgnoreCase)) continue;
                if (k[0] == 'o') up += v;
                else if (k[0] == 'i') down += v;
            }
        return new AppTotals(up, down);
    }

    /// <summary>The sites an app talked to over the given days, largest first.</summary>
    public static List<HostRow> Hosts(IEnumerable<Dictionary<string, long>> days, string app, int take)
    {
        var tally = new Dictionary<string, (long Up, long Down)>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in days)
            foreach (var (k, v) in d)
            {
                if (k.Length < 3 || k[1] != ':' || (k[0] != 's' && k[0] != 'r')) continue;
                var tab = k.LastIndexOf('\t');
                if (tab < 2 || !k.AsSpan(2, tab - 2).Equals(app, StringComparison.OrdinalIgnoreCase)) continue;
                var site = k[(tab + 1)..];
                var cur = tally.GetValueOrDefault(site);
                tally[site] = k[0] == 's' ? (cur.Up + v, cur.Down) : (cur.Up, cur.Down + v);
            }
        return tally.Select(kv => new HostRow(kv.Key, kv.Value.Up, kv.Value.Down))
            .OrderByDescending(h => h.Total).ThenBy(h => h.Host, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, take)).ToList();
    }

    /// <summary>A display name for a process name or path; never empty.</summary>
    public static string Pretty(string? process)
    {
        var s = (process ?? "").Trim().TrimEnd('/', '\\');
        var n = s[(s.LastIndexOfAny(['/', '\\']) + 1)..];
        foreach (var ext in (string[])[".exe", ".bin", ".appimage", ".app"])
            if (n.Length > ext.Length && n.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) n = n[..^ext.Length];
        var words = n.Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        var nice = string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        return nice.Length > 0 ? nice : s.Length > 0 ? s : "?";
    }

    /// <summary>
    /// Reads a freedesktop .desktop file's [Desktop Entry] group; null unless it is a shown
    /// application. The name in <paramref name="lang"/> is preferred over the plain Name.
    /// </summary>
    public static DesktopEntry? ParseDesktop(string text, string path, string lang)
    {
        var kv = new Dictionary<string, string>(StringComparer.Ordinal);
        var inMain = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[') { inMain = line == "[Desktop Entry]"; continue; }
            var eq = line.IndexOf('=');
            if (inMain && eq > 0) kv.TryAdd(line[..eq].Trim(), line[(eq + 1)..].Trim());
        }
        if (kv.GetValueOrDefault("Type") != "Application"
            || kv.GetValueOrDefault("NoDisplay") == "true" || kv.GetValueOrDefault("Hidden") == "true") return null;
        var name = kv.GetValueOrDefault($"Name[{lang}]")
                   ?? kv.FirstOrDefault(p => p.Key.StartsWith($"Name[{lang}_", StringComparison.Ordinal)).Value
                   ?? kv.GetValueOrDefault("Name") ?? "";
        var exec = (kv.GetValueOrDefault("Exec") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('"', '\'')).FirstOrDefault(t => t != "env" && !t.Contains('=')) ?? "";
        var id = Path.GetFileName(path);
        if (id.EndsWith(".desktop", StringComparison.OrdinalIgnoreCase)) id = id[..^8];
        return new DesktopEntry(name, kv.GetValueOrDefault("Icon") ?? "", Base(exec),
            Base(kv.GetValueOrDefault("TryExec") ?? ""), kv.GetValueOrDefault("StartupWMClass") ?? "", id);
    }

    /// <summary>The entry for a process path or name: by executable, then WM class, then desktop id.</summary>
    public static DesktopEntry? Match(string? pathOrName, IEnumerable<DesktopEntry> entries)
    {
        var k = Base(pathOrName ?? "");
        if (k.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) k = k[..^4];
        if (k.Length == 0) return null;
        var list = entries as IList<DesktopEntry> ?? entries.ToList();
        bool Eq(string s) => s.Equals(k, StringComparison.OrdinalIgnoreCase);
        return list.FirstOrDefault(e => Eq(e.Exec) || Eq(e.TryExec))
               ?? list.FirstOrDefault(e => Eq(e.WmClass))
               ?? list.FirstOrDefault(e => Eq(e.Id));
    }

    private static string Base(string p) => p.Trim()[(p.Trim().LastIndexOfAny(['/', '\\']) + 1)..];
}
