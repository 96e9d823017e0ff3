/*
 * Decides how the helper process runs from its arguments and platform. It can register or remove
 * itself as a Windows service through sc.exe, run under the Windows service control dispatcher
 * when launched non-interactively, or run TunHelper's server in the foreground on other systems as
 * root. The Stop token is shared by the POSIX signal handlers, the service control handler and
 * TunHelper.RunServer, so any of them can end the server loop. In service mode, _main registers
 * the control handler before reporting any status, and it reports STOPPED only after RunServer
 * returns.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ServiceLib.Common;
using ServiceLib.Velrelor;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>
/// Runs TunHelper (ServiceLib.Velrelor): Windows-service install/dispatch
/// (sc.exe + advapi32) and the TUN route helper.
/// </summary>
internal static class HelperHost
{
    /// <summary>
    /// One name is used for the sc.exe commands, the dispatcher table entry and the control handler
    /// registration, so all three refer to the same service.
    /// </summary>
    public const string WinServiceName = "MelnoVexHelper";
    /// <summary>
    /// Cancelled by SIGTERM, SIGINT or a service STOP/SHUTDOWN control; it is never reset, so the
    /// helper runs its server once per process.
    /// </summary>
    static readonly CancellationTokenSource Stop = new();

    // ---- Windows service plumbing (advapi32) ----
    delegate void ServiceMainFn(int argc, nint argv);

    // HandlerEx signature: (dwControl, dwEventType, lpEventData, lpContext) -> DWORD
    delegate int HandlerEx(int control, int eventType, nint eventData, nint ctx);

    // SERVICE_TABLE_ENTRYW (two native pointers).
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TableEntry
    {
        public string? Name;
        public ServiceMainFn Fn;
    }

    // SERVICE_STATUS
    [StructLayout(LayoutKind.Sequential)]
    struct Status
    {
        public int Type;      // 0x10 = WIN32_OWN_PROCESS
        public int State;     // 1 STOPPED, 2 START_PEND, 4 RUNNING, 3 STOP_PEND
        public int Accepted;  // 5 = ACCEPT_STOP|ACCEPT_SHUTDOWN
        public int Exit, SvcExit, Checkpoint, Wait;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool StartServiceCtrlDispatcherW([In] TableEntry[] t);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint RegisterServiceCtrlHandlerExW(string name, HandlerEx h, nint ctx);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool SetServiceStatus(nint h, ref Status s);

    /// <summary>
    /// Set inside _main on the dispatcher's service thread. SetState reads it, so status reports
    /// before registration would pass an unset handle.
    /// </summary>
    static nint _statusHandle;
    /// <summary>
    /// The delegates are kept in static fields so they stay alive while native code holds pointers
    /// to them. A delegate collected by the GC would leave advapi32 calling freed code.
    /// </summary>
    static ServiceMainFn? _main;
    static HandlerEx? _handler;

    public static int Run(string[] args)
    {
        if (args.Contains("--helper-install")) return WinInstall(true);
        if (args.Contains("--helper-uninstall")) return WinInstall(false);

        // SIGTERM/SIGINT stop foreground helper cleanly.
        using var tm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Stop.Cancel(); });
        using var im = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; Stop.Cancel(); });

        // A Windows process started without user interaction is taken to be launched by the
        // service control manager.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            return RunWindowsService();

        if (!OperatingSystem.IsWindows() && Environment.UserName != "root")
        {
            Console.Error.WriteLine("helper must run as root");
            return 1;
        }
        return TunHelper.RunServer(Stop.Token); // bare (e.g. terminal/root): foreground
    }

    /// <summary>
    /// Controls are accepted only while RUNNING. For example, SetState(4) sends Accepted=5, while
    /// SetState(3) sends Accepted=0, so a second stop request is not offered during shutdown.
    /// </summary>
    static void SetState(int state)
    {
        var st = new Status { Type = 0x10, State = state, Accepted = state == 4 ? 5 : 0 };
        SetServiceStatus(_statusHandle, ref st);
    }

    static int RunWindowsService()
    {
        _handler = (control, _, _, _) =>
        {
            // STOP_PENDING is reported before cancelling, so the manager waits while RunServer
            // unwinds. Returning 0 reports NO_ERROR for every control, including ones that are
            // ignored.
            if (control is 1 or 5) { SetState(3); Stop.Cancel(); } // STOP/SHUTDOWN
            return 0;
        };
        _main = (_, _) =>
        {
            // The handle must exist before the first SetState, which passes _statusHandle to
            // SetServiceStatus.
            _statusHandle = RegisterServiceCtrlHandlerExW(WinServiceName, _handler!, 0);
            SetState(4); // RUNNING
            TunHelper.Log = m =>
            {
                // Logging failures are swallowed so that a missing folder or a locked file cannot
                // stop the service.
                try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                    "MelnoVex", "helper", "helper.log"), $"{DateTime.Now:s} {m}\n"); } catch { }
            };
            TunHelper.RunServer(Stop.Token); // blocks until stopped
            SetState(1); // STOPPED
        };
        // An empty entry terminates the table. CharSet.Unicode picks the
        // native PCWSTR marshaling that SERVICE_TABLE_ENTRYW (advapi32) expects.
        var table = new[] {
            new TableEntry { Name = WinServiceName, Fn = _main },
            default(TableEntry),
        };
        // The dispatcher call blocks until the service stops. The exit code is 0, or the Win32
        // error, for example when the process was not started by the service manager.
        return StartServiceCtrlDispatcherW(table) ? 0 : Marshal.GetLastWin32Error();
    }

    static int WinInstall(bool install)
    {
        if (!OperatingSystem.IsWindows()) return 1;
        var exe = Environment.ProcessPath!;
        // Any existing service is stopped and deleted first, and those results are ignored.
        // Install therefore replaces an old registration, and uninstall returns 0 even if none
        // existed.
        Sc("stop", WinServiceName);
        Sc("delete", WinServiceName);
        if (!install) return 0;
        // The service runs as LocalSystem, starts automatically, and launches this executable with
        // --helper. The quotes keep paths with spaces intact.
        var rc = Sc("create", WinServiceName, "binPath=", $"\"{exe}\" --helper",
            "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "MelnoVex Helper");
        Sc("description", WinServiceName, "MelnoVex VPN helper: starts the TUN core without a UAC prompt.");
        // The failure counter resets after 86400 seconds, and each failure restarts the service
        // after 2000 ms.
        Sc("failure", WinServiceName, "reset=", "86400", "actions=", "restart/2000");
        // The description and failure results are ignored. The return is create's error code or,
        // after a successful create, the exit code of start.
        return rc == 0 ? Sc("start", WinServiceName) : rc;
    }

    internal static int Sc(params string[] a)
    {
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each element as its own argument, so sc.exe's "key=" and value pairs
        // arrive as separate tokens.
        foreach (var s in a) psi.ArgumentList.Add(s);
        using var p = Process.Start(psi)!;
        // Blocks until sc.exe exits. Callers get its exit code, where 0 means success.
        p.WaitForExit();
        return p.ExitCode;
    }
}
