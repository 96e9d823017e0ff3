/*
 * Exercises the Logs page end to end. Lines written through Logging reach the shared LogBuffer via
 * Logging.Sink, and the page lists them in an ItemsControl. Its level filter, search box and copy
 * and clear buttons all act on what is shown. The internal helpers support this: Shell makes a
 * core and a shown window only when no shell exists, Until polls a condition, and Click presses a
 * visible button found by its text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

// The log buffer is process-wide: this runs with the buffer tests and looks only at its own tagged lines.
[Collection(nameof(LogBufferTests))]
public class LogsPageTests
{
    internal static SatraShell Shell()
    {
        // SatraShell.I is process-wide, so whichever test gets here first builds the core and
        // window, and every later call reuses them.
        if (SatraShell.I is { } s) return s;
        _ = new SatraCore(new MainWindowViewModel());
        var w = new Window { Width = 1100, Height = 760 };
        w.Content = new SatraShell(w);
        w.Show();
        return SatraShell.I!;
    }

    internal static async Task Until(Func<bool> ok)
    {
        // Up to 200 tries 50 ms apart (about 10 seconds). The final assertion re-checks once, so a
        // timeout fails on a clear false.
        for (var i = 0; i < 200 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    internal static void Click(Control root, string text, bool settle = true)
    {
        // Matches a visible button with a TextBlock of exactly this text anywhere inside it. First
        // throws if there is none.
        var b = root.GetLogicalDescendants().OfType<Button>().First(x => x.IsEffectivelyVisible &&
            x.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));
        b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // RunJobs drains the UI dispatcher so the click's handlers have run before the caller
        // asserts. Passing settle as false leaves that to the caller.
        if (settle) Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task LevelSearchCopyAndClearActOnTheShownLines()
    {
        var shell = Shell();
        var tag = Guid.NewGuid().ToString("N");
        Logging.Sink = LogBuffer.Add;
        Logging.SaveLog($"[Info] alpha {tag}");
        Logging.SaveLog($"[Warning] beta {tag}");
        Logging.SaveLog($"[Error] gamma {tag}");
        Logging.SaveLog($"[Debug] delta {tag}");
        shell.Go("logs");
        var page = (LogsPage)shell.Page("logs")!;
        // Read once and enumerated again by Shown, so the checks below rely on the page updating
        // this same collection as filters change.
        var rows = (IEnumerable<LogBuffer.Line>)page.View.GetLogicalDescendants().OfType<ItemsControl>().First().ItemsSource!;
        // Keeps only this test's lines by the random tag and takes the word before it: "[Warning]
        // beta <tag>" gives "beta".
        List<string> Shown() => rows.Where(l => l.Text.EndsWith(tag)).Select(l => l.Text.Split(' ')[^2]).ToList();

        // Info (the default) hides debug lines; "All" shows them; "Errors" keeps only errors.
        await Until(() => Shown().Count == 3);
        Assert.Equal(["alpha", "beta", "gamma"], Shown());
        // Debug is the lowest level, so all four lines show. Error keeps only gamma.
        page.SetLevel(LogBuffer.Lvl.Debug);
        Assert.Equal(["alpha", "beta", "gamma", "delta"], Shown());
        page.SetLevel(LogBuffer.Lvl.Error);
        Assert.Equal(["gamma"], Shown());
        page.SetLevel(LogBuffer.Lvl.Info);

        var search = page.View.GetLogicalDescendants().OfType<TextBox>().First();
        // Search ignores case: "BETA" still finds the beta line.
        search.Text = "BETA";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["beta"], Shown());
        search.Text = "";
        Dispatcher.UIThread.RunJobs();

        // A line logged while away is there on return.
        shell.Go("home");
        // Logged while the home page is shown, so the page must pick it up after returning.
        Logging.SaveLog($"[Info] late {tag}");
        shell.Go("logs");
        await Until(() => Shown().Contains("late"));

        Click(page.View, L.S("log_copy"));
        var clip = TopLevel.GetTopLevel(page.View)!.Clipboard!;
        string? copied = null;
        // Polls the clipboard up to 100 times at 50 ms, until it holds the late line, since the
        // copy may finish after the click.
        for (var i = 0; i < 100 && copied?.Contains("late " + tag) != true; i++)
        {
            copied = await clip.TryGetTextAsync();
            await Task.Delay(50);
        }
        Assert.Contains($" [Warning] beta {tag}", copied);
        // The copied text carries today's date as year-month-day, which the logged lines
        // themselves did not contain.
        Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), copied);

        // Clear empties the page and the shared buffer, so a rebuild does not bring the lines back.
        Click(page.View, L.S("log_clear"));
        Assert.Empty(Shown());
        // Even the Debug level shows nothing, so the lines are gone from the buffer, not just
        // filtered out.
        page.SetLevel(LogBuffer.Lvl.Debug);
        Assert.Empty(Shown());
        page.SetLevel(LogBuffer.Lvl.Info);
    }
}
