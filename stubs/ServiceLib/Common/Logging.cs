// Stand-in for the engine library: ServiceLib.Common.Logging. Writes app and engine lines to guiLogs/ (unless
// Config.GuiItem.EnableLog is off) and hands each formatted line to Sink (the start points it at the in-app log
// buffer). Never throws.
namespace ServiceLib.Common;

public static class Logging
{
    /// <summary>Receives every formatted line ("yyyy/MM/dd HH:mm:ss.fff text"; exceptions as "... [Error] text: ex").</summary>
    public static Action<string>? Sink { get; set; }

    private static readonly object Gate = new();

    public static void SaveLog(string strContent) => Write($"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} {strContent}");

    public static void SaveLog(string strTitle, Exception ex)
        => Write($"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} [Error] {strTitle}: {ex}");

    private static void Write(string line)
    {
        try
        {
            // GuiItem.EnableLog turns the log file off; the in-app buffer still gets every line.
            if (Manager.AppManager.Instance.LoadedConfig?.GuiItem.EnableLog != false)
                lock (Gate)
                    File.AppendAllText(Utils.GetLogPath($"{DateTime.Now:yyyy-MM-dd}.txt"), line + Environment.NewLine);
        }
        catch { }
        try { Sink?.Invoke(line); } catch { }
    }
}
