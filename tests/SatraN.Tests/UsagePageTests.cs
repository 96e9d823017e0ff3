/*
 * Drives the Usage page and its controls in a headless Avalonia session. One test renders bars, a
 * segmented switch and a chart under a comma decimal culture and at a width narrower than the
 * chart's value text. The page tests share the Shell from LogsPageTests and the VelrelorState
 * singleton, so each test seeds limits, usage and day records, then navigates and reads TextBlock
 * texts. Each test restores what it changed in a finally block and returns the shell to "home" so
 * later tests start from the same page.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ServiceLib.Satra;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Controls;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;
using static SatraN.Tests.LogsPageTests;

namespace SatraN.Tests;

public class UsagePageTests
{
    /// <summary>
    /// Gathers every TextBlock text under the control, with null read as "", for membership checks.
    /// </summary>
    static List<string> Texts(Control c) => c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// A left-button release on the control, as a tap ends (earlier tests may leave an overlay over the window).
    static void Tap(Control c)
    {
        c.RaiseEvent(new PointerReleasedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), c, default, 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        // Runs queued dispatcher jobs so the handler's UI changes are visible before the next
        // assertion.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void BarsAndSegmentedSwitchesLayOutWithADecimalCommaAndTheChartDrawsWhenNarrowerThanItsValue()
    {
        var culture = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // A comma separator makes any number formatted and parsed back through the current culture
        // misread. The original culture is restored in the finally block.
        CultureInfo.CurrentCulture = comma;
        try
        {
            // Ui.Bar splits its fraction into two columns: the filled part and the rest (0.25 and
            // 0.75).
            Assert.Equal([0.25, 0.75], ((Grid)Ui.Bar(0.25)).ColumnDefinitions.Select(c => c.Width.Value));
            // A third of 301 px puts the thumb at a fractional offset.
            var seg = new SlideSegmented(["a", "b", "c"], 1, _ => { });
            var window = new Window { Width = 301, Height = 60, Content = seg };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.NotEqual(0, seg.Bounds.Width);
            window.Close();
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // The highlighted bar's value text is wider than the whole chart.
        var chart = new BarChart { Format = Ui.Bytes };
        // The value 5 << 20 is 5 MiB. Its byte-formatted label cannot fit in 12 px, and rendering
        // must still complete without throwing.
        chart.SetData([1, 5 << 20], ["a", "b"]);
        chart.Measure(new Size(12, 170));
        chart.Arrange(new Rect(0, 0, 12, 170));
        using var bitmap = new RenderTargetBitmap(new PixelSize(12, 170));
        using var ctx = bitmap.CreateDrawingContext();
        chart.Render(ctx);
    }

    [AvaloniaFact]
    public void DeletingTheLastLimitTakesItsRowOffThePage()
    {
        var shell = Shell();
        var limits = VelrelorState.I.Limits;
        limits.Clear();
        // A zero quota with Exhausted set is the only limit, so deleting it leaves the list empty.
        limits.Add(new LocalLimit { Name = "lim-last", Type = "domain", Values = ["last.example"], QuotaBytes = 0, Exhausted = true });
        try
        {
            shell.Go("usage");
            var page = (UsagePage)shell.Page("usage")!;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("lim-last", Texts(page.View));
            // The delete button is picked out by its localized tooltip.
            page.View.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == L.S("delete"))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain("lim-last", Texts(page.View));
            // Once the last row is gone, the page shows the localized "no limits" text in its
            // place.
            Assert.Contains(L.S("no_limits"), Texts(page.View));
        }
        finally
        {
            // Limits live on the shared state, so they are cleared even when an assertion fails.
            limits.Clear();
            shell.Go("home");
        }
    }

    [AvaloniaFact]
    public void ShowsConfigTotalsTopAppsAndSitesTheThirtyDayRangeAndAnAppsDetail()
    {
        var shell = Shell();
        // A random 8-character tag keeps these names distinct from entries left in the shared
        // state by other tests.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var old = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");
        // As the statistics feed and the connection poll record them.
        VelrelorState.I.UsageNames["cfg" + tag] = $"Cfg{tag}\t";
        UsageHistory.AddConfig("cfg" + tag, 2 << 20, 9 << 20);
        // The indexer throws if no dictionary exists for today, so this relies on AddConfig having
        // created it.
        var today = VelrelorState.I.Usage[DateTime.Today.ToString("yyyy-MM-dd")];
        // The lock on the shared Usage map guards this direct ledger write.
        lock (VelrelorState.I.Usage) UsageModel.AddApp(today, "app" + tag, $"site{tag}.com", 1 << 20, 40 << 20);
        // 50L << 40 bytes is 50 TB. It falls outside the default range, so "TB" appears only after
        // switching to 30 days.
        VelrelorState.I.Days[old] = new DayUsage { Down = 50L << 40 };
        try
        {
            shell.Go("usage");
            var page = (UsagePage)shell.Page("usage")!;
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(Texts(page.View), t => t.StartsWith($"Cfg{tag}"));
            // Switches the segmented view: 1 shows top apps and 2 shows top sites.
            page.DevKind(1);
            Assert.Contains(UsageModel.Pretty("app" + tag), Texts(page.View));
            page.DevKind(2);
            Assert.Contains($"site{tag}.com", Texts(page.View));

            // The day ten days back counts in the 30-day range only.
            var sum = page.View.GetLogicalDescendants().OfType<Grid>().First(g => g.ColumnDefinitions.Count == 4);
            // The download figure is the last TextBlock in the first column of the four-column
            // summary grid. The same instance is read after the tap, so the page updates it in
            // place.
            var down = ((StackPanel)sum.Children[0]).Children.OfType<TextBlock>().Last();
            Assert.DoesNotContain("TB", down.Text);
            Tap(page.View.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == L.S("last30")));
            Assert.Contains("50", down.Text);
            Assert.Contains("TB", down.Text);

            page.DevOpenApp("app" + tag);
            Dispatcher.UIThread.RunJobs();
            var sheet = Texts(shell);
            Assert.Contains($"site{tag}.com", sheet);
            // The app's total is 1 MiB up plus 40 MiB down, formatted the same way as on the
            // sheet.
            Assert.Contains(Ui.Bytes(41 << 20), sheet);
        }
        finally
        {
            // Only the seeded old day is removed. The ten-day-old record would otherwise swell the
            // 30-day totals in later tests.
            VelrelorState.I.Days.Remove(old);
            shell.Go("home");
        }
    }
}
