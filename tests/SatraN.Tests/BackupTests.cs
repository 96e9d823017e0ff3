/*
 * Runs SettingsPage's backup and restore on real zip files in temp folders, and presses the About
 * page's Exit button. A close request is seen through AppEvents.ShutdownRequested. A restore
 * starts a new copy of this program, so Restore sets an environment variable only around the call.
 * The module initializer makes a copy that sees that variable exit before it runs any test.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ServiceLib.Common;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using v2rayN.Desktop.Velrelor.Pages;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// About: exit, backup to a zip and restore from one (which asks for a relaunch).
public class BackupTests
{
    /// <summary>
    /// Set to "1" only while a restore runs, so only the copy it launches sees the value and exits.
    /// </summary>
    const string Relaunched = "SATRA_TEST_RELAUNCHED";

    /// A restore relaunches this program: the copy it starts (this test host) leaves at once.
    [ModuleInitializer]
    internal static void LeaveIfRelaunched()
    {
        // A module initializer runs when the assembly loads, ahead of every test, so the
        // relaunched test host leaves with code 0 without touching the shared config folder.
        if (Environment.GetEnvironmentVariable(Relaunched) == "1") Environment.Exit(0);
    }

    /// Restores as the page does; returns whether the app was asked to close.
    static async Task<bool> Restore(string zip)
    {
        var asked = false;
        // Subscribing before the restore starts means a shutdown request raised during it is
        // counted. Disposing the subscription at the end stops later tests from setting this flag.
        using var sub = AppEvents.ShutdownRequested.AsObservable().Subscribe(_ => asked = true);
        // The variable must be in this process's environment before the relaunch so the child
        // inherits it. The finally block clears it even when the restore throws, so later
        // processes run normally.
        Environment.SetEnvironmentVariable(Relaunched, "1");
        try { await SettingsPage.RestoreAsync(zip); }
        finally { Environment.SetEnvironmentVariable(Relaunched, null); }
        return asked;
    }

    static string Zip(params (string name, string text)[] entries)
    {
        // Each zip gets its own temp folder, so reusing the name b.zip never collides with an
        // earlier one.
        var path = Path.Combine(Directory.CreateTempSubdirectory("satra-zip").FullName, "b.zip");
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (n, t) in entries)
        {
            using var w = new StreamWriter(z.CreateEntry(n).Open());
            w.Write(t);
        }
        return path;
    }

    [AvaloniaFact]
    public async Task BackupThenRestoreBringsBackTheSavedStateAndAsksForARelaunch()
    {
        SettingsTests.Shell();
        var name = VelrelorState.I.DeviceName;
        // The planted lock file lets the test check that the backup leaves it out.
        File.WriteAllText(Utils.GetConfigPath("x.lock"), "");
        var zip = Path.Combine(Directory.CreateTempSubdirectory("satra-backup").FullName, "b.zip");
        await SettingsPage.BackupAsync(zip);
        using (var z = ZipFile.OpenRead(zip))
        {
            var names = z.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("guiConfigs/guiNConfig.json", names);
            Assert.Contains("guiConfigs/guiNDB.db", names);
            Assert.Contains("guiConfigs/velrelor.json", names);
            Assert.DoesNotContain("guiConfigs/x.lock", names);
        }
        File.Delete(Utils.GetConfigPath("x.lock"));

        VelrelorState.I.DeviceName = "changed after the backup";
        VelrelorState.Save();
        // Taken before the restore, so any zip written during it has a later write time. That is
        // how the safety backup of the replaced state is found.
        var started = DateTime.UtcNow;
        Assert.True(await Restore(zip));
        // The restored state is the one in use, so a save on the way out keeps it.
        Assert.Equal(name, VelrelorState.I.DeviceName);
        // Reloading from disk shows the file holds the restored name too, not just the object in
        // memory.
        VelrelorState.Load();
        Assert.Equal(name, VelrelorState.I.DeviceName);
        // The state it replaced was saved first.
        Assert.Contains(Directory.GetFiles(Utils.GetBackupPath(), "*.zip"), f => File.GetLastWriteTimeUtc(f) >= started);
    }

    [AvaloniaFact]
    public async Task RestoreRefusesAZipWithoutConfigAndWritesNothingOutsideTheConfigFolder()
    {
        SettingsTests.Shell();
        // A refused restore must not write a safety backup, so the count of zips before and after
        // has to stay the same.
        var safety = Directory.GetFiles(Utils.GetBackupPath(), "*.zip").Length;
        // Neither entry is guiConfigs/guiNConfig.json, and the test expects a zip like that to be
        // refused with no close request.
        Assert.False(await Restore(Zip(("other/guiNConfig.json", "{}"), ("guiConfigs/readme.txt", "x"))));
        Assert.Equal(safety, Directory.GetFiles(Utils.GetBackupPath(), "*.zip").Length);

        // A zip-slip entry is skipped; the rest is restored.
        var outside = Path.GetFullPath(Path.Combine(Utils.GetConfigPath(), "..", "slip.json"));
        // Deleting first makes the check below meaningful even if an earlier run left the file
        // behind.
        File.Delete(outside);
        // The current config is written back unchanged, so this restore leaves the settings later
        // tests depend on as they were.
        var keep = File.ReadAllText(Utils.GetConfigPath("guiNConfig.json"));
        Assert.True(await Restore(Zip(("guiConfigs/../slip.json", "{}"), ("guiConfigs/guiNConfig.json", keep), ("guiConfigs/extra.json", "{}"))));
        Assert.False(File.Exists(outside));
        Assert.True(File.Exists(Utils.GetConfigPath("extra.json")));
        File.Delete(Utils.GetConfigPath("extra.json"));
    }

    [AvaloniaFact]
    public async Task ExitButtonAsksTheAppToClose()
    {
        var asked = new TaskCompletionSource();
        using var sub = AppEvents.ShutdownRequested.AsObservable().Subscribe(_ => asked.TrySetResult());
        var exit = SettingsTests.OpenCategory("about").GetLogicalDescendants().OfType<Button>()
            .Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Exit"));
        exit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // WaitAsync throws a TimeoutException if no close request arrives within 20 seconds, and
        // that fails the test.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
