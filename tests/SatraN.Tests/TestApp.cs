using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;

[assembly: AvaloniaTestApplication(typeof(SatraN.Tests.TestApp))]

namespace SatraN.Tests;

/// <summary>The headless application the UI tests run in, and the app's core object and shell made once, as the
/// start makes them.</summary>
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });

    /// <summary>The shell in a shown window, with SatraCore over a MainWindowViewModel (UI thread only).</summary>
    public static SatraShell Shell()
    {
        if (SatraShell.I is { } shell) return shell;
        VelrelorState.I.AutoStart = false;
        _ = new SatraCore(new MainWindowViewModel());
        var w = new Window { Width = 1180, Height = 760 };
        w.Content = new SatraShell(w);
        w.Show();
        return SatraShell.I!;
    }
}
