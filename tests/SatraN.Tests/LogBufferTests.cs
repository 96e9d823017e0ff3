using ServiceLib.Common;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

[CollectionDefinition(nameof(LogBufferTests), DisableParallelization = true)]
public class LogBufferCollection;

// The buffer is process-wide: these run alone and look only at their own tagged lines.
[Collection(nameof(LogBufferTests))]
public class LogBufferTests
{
    static List<string> Mine(IEnumerable<LogBuffer.Line> lines, string tag) =>
        lines.Where(l => l.Text.EndsWith(tag)).Select(l => l.Text.Split(' ')[^2]).ToList();

    [Fact]
    public void DrainHandsOutNewLinesOnceWhileSnapshotKeepsThemAndClearEmptiesBoth()
    {
        var tag = Guid.NewGuid().ToString("N");
        LogBuffer.Add($"2026/12/14 03:20:00.000 first {tag}");
        Assert.Equal(["first"], Mine(LogBuffer.Drain(), tag));
        Assert.Empty(Mine(LogBuffer.Drain(), tag));
        LogBuffer.Add($"2026/12/14 03:20:01.000 second {tag}");
        Assert.Equal(["first", "second"], Mine(LogBuffer.Snapshot(), tag));

        LogBuffer.Clear();
        Assert.Empty(Mine(LogBuffer.Snapshot(), tag));
        Assert.Empty(Mine(LogBuffer.Drain(), tag));
    }

    [Fact]
    public void LevelIsReadFromTheLineAndTheLogsPageFilterKeepsThatLevelAndAbove()
    {
        var tag = Guid.NewGuid().ToString("N");
        // As the start joins them: the app's log lines and the engine output it forwards.
        Logging.Sink = LogBuffer.Add;
        Logging.SaveLog($"2026/12/14 03:20:00 [Warning] warn {tag}");
        Logging.SaveLog($"2026/12/14 03:20:00 [Debug] debug {tag}");
        Logging.SaveLog("boom", new Exception($"error {tag}"));
        Logging.SaveLog($"plain info {tag}");
        var mine = LogBuffer.Drain().Where(l => l.Text.EndsWith(tag)).ToList();
        Assert.Equal([LogBuffer.Lvl.Warn, LogBuffer.Lvl.Debug, LogBuffer.Lvl.Error, LogBuffer.Lvl.Info],
            mine.Select(l => l.Level));

        // The Logs page casts its segment index (all, info, warn, error) to Lvl and keeps Level >= it.
        var warnSegment = (LogBuffer.Lvl)2;
        Assert.Equal(["warn", "error"], Mine(mine.Where(l => l.Level >= warnSegment), tag));
    }

    [Fact]
    public void KeepsOnlyTheNewestLines()
    {
        var tag = Guid.NewGuid().ToString("N");
        for (var i = 0; i < 6000; i++) LogBuffer.Add($"n{i} {tag}");
        var kept = Mine(LogBuffer.Snapshot(), tag);
        Assert.InRange(kept.Count, 3000, 5999);
        Assert.Equal("n5999", kept[^1]);
        Assert.DoesNotContain("n0", kept);
        LogBuffer.Clear();
    }
}
