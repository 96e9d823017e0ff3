using Avalonia;
using Avalonia.Headless;
using v2rayN.Desktop.Velrelor;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SatraN.Tests.TestApp))]
// The app keeps global state (config, database, the core object): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SatraN.Tests;

/// <summary>The app's own Application (theme and styles) on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
