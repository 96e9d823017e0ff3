using Avalonia;
using ReactiveUI.Avalonia;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The TUN helper runs as a service or root process, with no UI.
        if (args.Any(a => a is "--helper" or "--helper-install" or "--helper-uninstall"))
            return HelperHost.Run(args);

        Logging.Sink = LogBuffer.Add;
        _ = AppManager.Instance.Config; // loads guiNConfig.json; L.Lang reads it
        VelrelorState.Load();
        Identity.Apply();
        Hardening.ApplyAsync().GetAwaiter().GetResult();

        var app = BuildAvaloniaApp();
        // Hardware acceleration off: Avalonia renders in software.
        if (!AppManager.Instance.Config.GuiItem.EnableHWA)
            app = app.With(new X11PlatformOptions { RenderingMode = [X11RenderingMode.Software] })
                .With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] })
                .With(new AvaloniaNativePlatformOptions { RenderingMode = [AvaloniaNativeRenderingMode.Software] });
        app.StartWithClassicDesktopLifetime(args);
        VelrelorState.Save();
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().UseReactiveUI(_ => { });
}
