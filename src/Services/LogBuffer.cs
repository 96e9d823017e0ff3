using System.Text.RegularExpressions;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// The lines the Logs page shows: the app's own log and the engine's output (the start points
/// Logging.Sink at Add). Thread-safe; keeps the newest Cap lines.
/// </summary>
public static class LogBuffer
{
    /// <summary>Rising severity: the Logs page casts its segment index to this and filters by >=.</summary>
    public enum Lvl { Debug, Info, Warn, Error }

    public sealed record Line(DateTime At, string Text, Lvl Level);

    const int Cap = 5000;
    static readonly object Gate = new();
    static readonly Queue<Line> All = new(), Fresh = new();

    // The first [Level] tag, as in "2026/12/14 03:20:00 [Warning] text"; untagged lines are Info.
    static readonly Regex Tag = new(@"\[(debug|info|warn|warning|error)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static void Add(string text)
    {
        var m = Tag.Match(text);
        var lvl = !m.Success ? Lvl.Info : char.ToLowerInvariant(m.Groups[1].Value[0]) switch
        {
            'd' => Lvl.Debug,
            'w' => Lvl.Warn,
            'e' => Lvl.Error,
            _ => Lvl.Info,
        };
        var l = new Line(DateTime.Now, text.TrimEnd(), lvl);
        lock (Gate)
        {
            foreach (var q in new[] { All, Fresh })
            {
                q.Enqueue(l);
                if (q.Count > Cap) q.Dequeue();
            }
        }
    }

    /// <summary>Lines added since the last Drain.</summary>
    public static List<Line> Drain()
    {
        lock (Gate)
        {
            var r = Fresh.ToList();
            Fresh.Clear();
            return r;
        }
    }

    /// <summary>Every buffered line, oldest first.</summary>
    public static List<Line> Snapshot()
    {
        lock (Gate) return All.ToList();
    }

    public static void Clear()
    {
        lock (Gate)
        {
            All.Clear();
            Fresh.Clear();
        }
    }
}
