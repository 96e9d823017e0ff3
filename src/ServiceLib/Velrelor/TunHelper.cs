using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Common;

[assembly: InternalsVisibleTo("SatraN.Tests")]

namespace ServiceLib.Velrelor;

/// <summary>
/// The TUN helper: a privileged process (root, or the Windows service) that runs the TUN engine
/// for the GUI, and the GUI's side of that session. They talk over a local Unix socket, one JSON
/// object a line. The GUI sends {"op":"start","exe":..,"config":..} or {"op":"stop"}; the helper
/// answers {"ok":true} or {"ok":false,"error":..}, and while the engine runs it forwards
/// {"log":line} and, when the engine ends by itself, {"exit":code}. The engine lives as long as
/// the session that started it: closing that connection stops it.
/// </summary>
public static class TunHelper
{
    /// <summary>The helper's messages.</summary>
    public static Action<string>? Log { get; set; } = Console.WriteLine;

    /// <summary>Raised in the GUI process when the session drops while TUN is up.</summary>
    public static Action? SessionLost { get; set; }

    internal static string SocketPath { get; set; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelnoVex", "helper", "helper.sock")
        : "/run/melnovex-helper.sock";

    // ---- helper side ----

    /// <summary>Serves until cancelled; 0 on a clean stop, 1 when the socket can't be opened.</summary>
    public static int RunServer(CancellationToken ct)
    {
        Socket listener;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SocketPath)!);
            File.Delete(SocketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            // The GUI runs as an ordinary user; the socket lives in a root-owned directory.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(SocketPath, (UnixFileMode)0b110_110_110);
            listener.Listen(4);
        }
        catch (Exception e)
        {
            Log?.Invoke($"helper: cannot listen on {SocketPath}: {e.Message}");
            return 1;
        }
        Log?.Invoke($"helper: listening on {SocketPath}");
        var engine = new Engine();
        try
        {
            while (true)
            {
                var s = listener.AcceptAsync(ct).AsTask().GetAwaiter().GetResult();
                _ = Task.Run(() => Serve(new Conn(s), engine, ct));
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            engine.Stop(null);
            listener.Dispose();
            try { File.Delete(SocketPath); } catch { }
            Log?.Invoke("helper: stopped");
        }
        return 0;
    }

    private static async Task Serve(Conn c, Engine engine, CancellationToken ct)
    {
        try
        {
            while (await c.ReadAsync(ct) is { } line)
            {
                var m = JsonNode.Parse(line) as JsonObject;
                var op = (string?)m?["op"];
                if (op == "start")
                {
                    var err = engine.Start(c, (string?)m!["exe"], (string?)m["config"]);
                    c.Send(err is null ? new JsonObject { ["ok"] = true } : new JsonObject { ["ok"] = false, ["error"] = err });
                }
                else if (op == "stop")
                {
                    engine.Stop(null);
                    c.Send(new JsonObject { ["ok"] = true });
                }
                else break;
            }
        }
        catch { /* junk or a dropped connection ends the session */ }
        finally
        {
            engine.Stop(c);
            c.Dispose();
        }
    }

    /// <summary>The one engine process and the session that owns it.</summary>
    private sealed class Engine
    {
        private Process? _p;
        private Conn? _owner;

        /// <summary>Starts the engine for a session; null when it runs, else why not.</summary>
        public string? Start(Conn owner, string? exe, string? config)
        {
            // Only the engine shipped beside the helper runs with its rights.
            var home = Path.GetFullPath(AppContext.BaseDirectory);
            exe = exe is null ? null : Path.GetFullPath(exe);
            if (exe is null || !exe.StartsWith(home, StringComparison.Ordinal) || !File.Exists(exe)) return "engine not allowed: " + exe;
            if (config is null || !File.Exists(config)) return "config not found: " + config;
            lock (this)
            {
                Stop(null);
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)!,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                foreach (var a in (string[])["run", "-c", Path.GetFullPath(config)]) psi.ArgumentList.Add(a);
                var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                string? last = null;
                void Line(object _, DataReceivedEventArgs e)
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    last = e.Data;
                    Log?.Invoke(e.Data);
                    owner.Send(new JsonObject { ["log"] = e.Data });
                }
                p.OutputDataReceived += Line;
                p.ErrorDataReceived += Line;
                p.Exited += (_, _) =>
                {
                    lock (this)
                    {
                        if (_p != p) return;
                        _p = null;
                        _owner = null;
                    }
                    Log?.Invoke($"helper: engine exited ({p.ExitCode})");
                    owner.Send(new JsonObject { ["exit"] = p.ExitCode });
                };
                try { p.Start(); }
                catch (Exception e) { return e.Message; }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                _p = p;
                _owner = owner;
                Log?.Invoke($"helper: engine started ({p.Id})");
                // An engine that can't bring TUN up dies at once; report that as the answer.
                if (!p.WaitForExit(2000)) return null;
                p.WaitForExit();
                _p = null;
                _owner = null;
                return last ?? $"engine exited ({p.ExitCode})";
            }
        }

        /// <summary>Stops the engine; with a session given, only if that session owns it.</summary>
        public void Stop(Conn? by)
        {
            Process? p;
            lock (this)
            {
                if (_p is null || (by is not null && _owner != by)) return;
                p = _p;
                _p = null;
                _owner = null;
            }
            try
            {
                p.Kill(true);
                p.WaitForExit(5000);
            }
            catch { }
            p.Dispose();
            Log?.Invoke("helper: engine stopped");
        }
    }

    /// <summary>One end of a session: JSON lines both ways.</summary>
    private sealed class Conn(Socket s) : IDisposable
    {
        private readonly NetworkStream _ns = new(s, true);
        private StreamReader? _r;

        public Task<string?> ReadAsync(CancellationToken ct) => (_r ??= new StreamReader(_ns, Encoding.UTF8)).ReadLineAsync(ct).AsTask();

        public void Send(JsonObject o)
        {
            var b = Encoding.UTF8.GetBytes(o.ToJsonString() + "\n");
            lock (_ns)
            {
                try { _ns.Write(b); } catch { }
            }
        }

        public void Dispose() => _ns.Dispose();
    }

    // ---- GUI side ----

    private static Conn? _gui;
    private static volatile bool _up;
    private static TaskCompletionSource? _stopped;

    /// <summary>Asks the running helper to start the engine; false when no helper answers or it failed.</summary>
    public static async Task<bool> StartAsync(string exe, string configPath)
    {
        await StopAsync();
        var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        Conn? c = null;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await s.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath), cts.Token);
            c = new Conn(s);
            c.Send(new JsonObject { ["op"] = "start", ["exe"] = exe, ["config"] = configPath });
            while (await c.ReadAsync(cts.Token) is { } line)
            {
                var m = JsonNode.Parse(line);
                if (m?["log"] is { } log) Logging.SaveLog(log.ToString());
                if (m?["ok"] is not { } ok) continue;
                if (!ok.GetValue<bool>())
                {
                    Logging.SaveLog($"TUN helper: {m["error"]}");
                    break;
                }
                _gui = c;
                _up = true;
                _ = Task.Run(() => Watch(c));
                return true;
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog($"TUN helper unreachable ({SocketPath}): {e.Message}");
        }
        if (c is null) s.Dispose();
        else c.Dispose();
        return false;
    }

    /// <summary>Stops the helper's engine and ends the session.</summary>
    public static async Task StopAsync()
    {
        if (_gui is not { } c) return;
        _up = false;
        var done = _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        c.Send(new JsonObject { ["op"] = "stop" });
        await Task.WhenAny(done.Task, Task.Delay(10000));
        if (_gui == c) _gui = null;
        c.Dispose();
    }

    private static async Task Watch(Conn c)
    {
        try
        {
            while (await c.ReadAsync(CancellationToken.None) is { } line)
            {
                var m = JsonNode.Parse(line);
                if (m?["log"] is { } log) Logging.SaveLog(log.ToString());
                else if (m?["exit"] is { } code) { Logging.SaveLog($"TUN engine exited ({code})"); break; }
                else if (m?["ok"] is not null) _stopped?.TrySetResult();
            }
        }
        catch { }
        _stopped?.TrySetResult();
        var lost = _gui == c && _up;
        if (_gui == c) { _gui = null; _up = false; }
        c.Dispose();
        if (lost) SessionLost?.Invoke();
    }
}
