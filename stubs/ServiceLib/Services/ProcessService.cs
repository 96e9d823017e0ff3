// Stand-in for the engine library's engine control: one engine child process (`run -c FILE`), its output forwarded
// line by line to the log, stopped with StopAsync.
using System.Diagnostics;
using System.Text.RegularExpressions;
using ServiceLib.Common;

namespace ServiceLib.Services;

public class ProcessService
{
    private readonly Process _proc;
    private readonly string? _dropFile;
    private volatile string _lastLine = "";
    // Engines still running when the app exits are ended with it.
    private static readonly HashSet<ProcessService> Live = [];

    static ProcessService() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (Live)
            foreach (var s in Live)
                try { s._proc.Kill(true); } catch { }
    };

    private static readonly Regex EngineTime = new(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d(\.\d+)? ");

    private ProcessService(Process proc, string? dropFile)
    {
        _proc = proc;
        _dropFile = dropFile;
    }

    /// <summary>The process is alive.</summary>
    public bool IsRunning
    {
        get
        {
            try { return !_proc.HasExited; }
            catch { return false; }
        }
    }

    /// <summary>The last line the engine wrote (why it stopped, when it did).</summary>
    public string LastLine => _lastLine;

    /// <summary>Starts exe with `run -c configPath`; dropFile (a temporary config) is deleted on stop. Null when it
    /// cannot start.</summary>
    internal static ProcessService? Start(string exe, string configPath, string? dropFile = null)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, ["run", "-c", configPath])
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
                WorkingDirectory = Utils.GetBinConfigPath(),
            };
            psi.Environment["XRAY_LOCATION_ASSET"] = Utils.GetBinPath("");
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var svc = new ProcessService(p, dropFile);
            DataReceivedEventHandler onLine = (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                // The log adds its own time, so the engine's is dropped.
                var line = EngineTime.Replace(e.Data, "", 1);
                svc._lastLine = line;
                Logging.SaveLog(line);
            };
            p.OutputDataReceived += onLine;
            p.ErrorDataReceived += onLine;
            if (!p.Start()) return null;
            // An engine never outlives the program that started it.
            EventHandler kill = (_, _) => { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += kill;
            p.Exited += (_, _) => AppDomain.CurrentDomain.ProcessExit -= kill;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            lock (Live) Live.Add(svc);
            return svc;
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"engine start {exe}", ex);
            return null;
        }
    }

    public async Task StopAsync()
    {
        try
        {
            if (IsRunning)
            {
                _proc.Kill(true);
                await _proc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { Logging.SaveLog("engine stop", ex); }
        finally
        {
            lock (Live) Live.Remove(this);
            _proc.Dispose();
            if (_dropFile != null)
                try { File.Delete(_dropFile); } catch { }
        }
    }
}
