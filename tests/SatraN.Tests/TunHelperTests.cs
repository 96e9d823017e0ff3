/*
 * Exercises TunHelper's server and client over a Unix socket with a shell script in place of the
 * engine. The script fails with a permission message when its third argument contains "bad";
 * otherwise it writes its PID to "<config>.pid" and loops until "<config>.quit" exists, then exits
 * with 3. The test points SocketPath at a per-process temp path, counts SessionLost calls and runs
 * RunServer on a background task. It then calls StartAsync and StopAsync as a client, and finally
 * checks that cancelling the token ends the server.
 */
using ServiceLib.Velrelor;
using Xunit;

namespace SatraN.Tests;

public class TunHelperTests
{
    [Fact]
    public async Task HelperRunsTheEngineForTheSessionAndReportsItsEnd()
    {
        if (OperatingSystem.IsWindows()) Assert.Skip("the test engine is a shell script");
        // The helper only runs an engine that lies beside it, as the shipped one does.
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "tunhelper-test")).FullName;
        var engine = Path.Combine(dir, "engine.sh");
        File.WriteAllText(engine, """
            #!/bin/sh
            case "$3" in *bad*) echo "FATAL: start service: configure tun interface: operation not permitted"; exit 1;; esac
            echo $$ > "$3.pid"
            while [ ! -f "$3.quit" ]; do sleep 0.1; done
            exit 3
            """);
        // 0b111_101_101 is mode 0755: the owner can read, write and execute, and everyone else can
        // read and execute.
        File.SetUnixFileMode(engine, (UnixFileMode)0b111_101_101);
        string good = Path.Combine(dir, "good.json"), bad = Path.Combine(dir, "bad.json");
        File.WriteAllText(good, "{}");
        File.WriteAllText(bad, "{}");
        // A quit file left from an earlier run would make the script exit at once.
        File.Delete(good + ".quit");
        TunHelper.SocketPath = Path.Combine(Path.GetTempPath(), $"tunhelper-{Environment.ProcessId}.sock");
        var lost = 0;
        TunHelper.SessionLost = () => Interlocked.Increment(ref lost);

        using var cts = new CancellationTokenSource();
        var server = Task.Run(() => TunHelper.RunServer(cts.Token));
        // Waits up to 200 × 50 ms = 10 s for the server to create its socket file.
        for (var i = 0; i < 200 && !File.Exists(TunHelper.SocketPath); i++) await Task.Delay(50);

        // /bin/sh does not lie beside the helper, so it is refused; the bad config is refused
        // because the script exits with 1.
        Assert.False(await TunHelper.StartAsync("/bin/sh", good));
        Assert.False(await TunHelper.StartAsync(engine, bad));
        Assert.True(await TunHelper.StartAsync(engine, good));
        var pid = int.Parse(File.ReadAllText(good + ".pid").Trim());
        await TunHelper.StopAsync();
        // GetProcessById throws ArgumentException for a PID with no running process, which shows
        // that StopAsync ended the engine.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
        // A stop requested through StopAsync does not count as a lost session.
        Assert.Equal(0, lost);

        // The engine ending by itself while TUN is up drops the session.
        Assert.True(await TunHelper.StartAsync(engine, good));
        // The quit file makes the script exit by itself; the loop then polls up to 400 × 50 ms =
        // 20 s for SessionLost.
        File.WriteAllText(good + ".quit", "");
        for (var i = 0; i < 400 && lost == 0; i++) await Task.Delay(50);
        Assert.Equal(1, lost);

        cts.Cancel();
        // RunServer returns 0 after cancellation, and with no server left a further StartAsync
        // fails.
        Assert.Equal(0, await server);
        Assert.False(await TunHelper.StartAsync(engine, good));
    }
}
