using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void StartBuildsTheShellOnTheRealClassesAndLandsOnHome()
    {
        var window = ((App)Application.Current!).Boot(() => { });
        window.Show();

        Assert.Same(SatraShell.I, window.Content);
        Assert.NotNull(SatraCore.I);
        Assert.Equal(ConnPhase.Off, SatraCore.I.Phase);
        Assert.Same(window, TopLevel.GetTopLevel(SatraShell.I!.Page("home")!.View));
        foreach (var page in new[] { "servers", "subs", "usage", "security", "logs", "settings" })
        {
            SatraShell.I.Go(page);
            Assert.Same(window, TopLevel.GetTopLevel(SatraShell.I.Page(page)!.View));
        }
        Assert.NotEmpty(TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items);
    }

    [Fact]
    public void HelperArgumentsGoToTheHelperWithoutAWindow()
    {
        // Off Windows, installing the service is refused with exit code 1, before any UI.
        Assert.Equal(1, Program.Main(["--helper-install"]));
    }
}
