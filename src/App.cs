using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.Velrelor.Services;
using v2rayN.Desktop.Velrelor.Themes;

namespace v2rayN.Desktop.Velrelor;

/// <summary>The application: window, core object, shell, tray and the services that wait to be started.</summary>
public class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        Styles.Add(SatraUi.Styles());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            void Quit() { _quitting = true; desktop.Shutdown(); }
            var window = Boot(Quit);
            window.Closing += (_, e) =>
            {
                if (!_quitting && AppManager.Instance.Config.UiItem.Hide2TrayWhenClose)
                {
                    e.Cancel = true;
                    window.Hide();
                }
            };
            // Start hidden in tray: only the tray shows; its Show item opens the window.
            if (!AppManager.Instance.Config.UiItem.AutoHideStartup) desktop.MainWindow = window;
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The engine library asks to close (after a restore, say); closing the window for real exits.
            AppEvents.ShutdownRequested.AsObservable().Subscribe(_ => Avalonia.Threading.Dispatcher.UIThread.Post(Quit));
            window.Closed += async (_, _) =>
            {
                if (!_quitting) await AppManager.Instance.AppExitAsync(false);
                Quit();
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    bool _quitting;

    /// <summary>Creates the main window, the core object and the shell, the tray, and starts the services.</summary>
    internal Window Boot(Action quit)
    {
        var window = new Window { Title = "SatraN", Width = 1180, Height = 760, MinWidth = 900, MinHeight = 600 };
        var vm = new MainWindowViewModel();
        _ = new SatraCore(vm); // installs the engine start gate before anything reloads
        // Routing follows the saved state from the start, as the region picker and smart-routing switch apply it;
        // the engine stays off until the user connects.
        _ = LocalRules.ApplyDirectDnsAsync(VelrelorState.I.Routing);
        _ = SatraCore.I.ApplyLocalLimitsAsync();
        window.Content = new SatraShell(window);
        AddTray(window, quit);
        SatraTray.Attach();
        AutoUpdater.Start();
        DevDriver.Start();
        return window;
    }

    void AddTray(Window window, Action quit)
    {
        NativeMenuItem Item(string key, Action act)
        {
            var i = new NativeMenuItem(L.S(key));
            i.Click += (_, _) => act();
            return i;
        }
        var menu = new NativeMenu
        {
            Item("tray_show", () => { if (window.IsVisible) window.Hide(); else { window.Show(); window.Activate(); } }),
            Item("tray_connect", () => _ = SatraCore.I.ToggleAsync()),
            Item("add_clip", async () => _ = SatraCore.I.AddFromClipboardAsync(await AvaUtils.GetClipboardData(window) ?? "")),
            Item("tray_subs", () => _ = SatraCore.I.UpdateSubsAsync()),
            Item("tray_quit", async () =>
            {
                await AppManager.Instance.AppExitAsync(false);
                quit();
            }),
        };
        // The tray art is missing: a blank placeholder icon.
        var icon = new WindowIcon(new WriteableBitmap(new PixelSize(32, 32), new Vector(96, 96)));
        TrayIcon.SetIcons(this, new TrayIcons { new TrayIcon { Icon = icon, ToolTipText = "SatraN", Menu = menu } });
    }
}
