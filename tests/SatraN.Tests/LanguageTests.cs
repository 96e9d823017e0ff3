/*
 * Drives a language change through the QA file channel and checks that the shell is rebuilt with
 * the new strings and reading direction. The test boots the app window only if no shell exists. It
 * points SATRA_DRIVER at a fresh temp directory before starting DevDriver. Run sends commands as
 * files and polls the channel's log for a reply. The test ends back in English, so later tests see
 * the default texts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using v2rayN.Desktop.Velrelor;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

/// The language switch and the QA channel that drives it, as an operator uses them.
public class LanguageTests
{
    [AvaloniaFact]
    public async Task QaChannelSwitchesTheLanguageAndRebuildsTheShell()
    {
        if (SatraShell.I is null) ((App)Application.Current!).Boot(() => { }).Show();
        var dir = Directory.CreateTempSubdirectory("satra-driver").FullName;
        Environment.SetEnvironmentVariable("SATRA_DRIVER", dir);
        DevDriver.Start();
        var log = Path.Combine(dir, "log");

        async Task Run(string cmd)
        {
            // Written aside and moved in, so the channel never reads a half-written file.
            await File.WriteAllTextAsync(Path.Combine(dir, "next"), cmd + "\n");
            File.Move(Path.Combine(dir, "next"), Path.Combine(dir, "cmd"));
            // Polls up to 300 times at 100 ms (about 30 seconds) until the log mentions the
            // command. The next assertion then demands the "ok" form, so a logged failure fails
            // here instead of timing out.
            for (var i = 0; i < 300 && !(File.Exists(log) && (await File.ReadAllTextAsync(log)).Contains(cmd)); i++)
                await Task.Delay(100);
            Assert.Contains("ok " + cmd, await File.ReadAllTextAsync(log));
        }

        try
        {
            var old = SatraShell.I!;
            await Run("lang fa");
            // A switch builds a new shell instance and puts it in the same window's content.
            Assert.NotSame(old, SatraShell.I);
            Assert.Same(SatraShell.I, old.Window.Content);
            // Farsi turns the shell right to left, and Russian turns it back to left to right.
            Assert.Equal(FlowDirection.RightToLeft, SatraShell.I!.FlowDirection);
            Assert.Equal("سرورها", L.S("servers"));

            await Run("lang ru");
            Assert.Equal(FlowDirection.LeftToRight, SatraShell.I!.FlowDirection);
            Assert.Equal("Серверы", L.S("servers"));
        }
        finally
        {
            await Run("lang en");
            Environment.SetEnvironmentVariable("SATRA_DRIVER", null);
        }
        Assert.Equal("Servers", L.S("servers"));
    }
}
