// Stand-in for the xray and sing-box proxy engines. One console program, placed by the build as
// bin/xray/xray and bin/sing_box/sing-box; it plays the engine its own file name names. It reads the subset of
// both config shapes that the app writes, serves SOCKS5 / HTTP inbounds, speaks only freedom/direct,
// blackhole/block, socks and http outbounds, and serves Clash-style GET /connections on the controller port.
namespace Core;

static class Program
{
    public static readonly bool SingBox = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
        .Equals("sing-box", StringComparison.OrdinalIgnoreCase);
    static readonly string[] Levels = ["Debug", "Info", "Warning", "Error"];
    public static int Level = 1;

    public static void Log(int level, string text)
    {
        if (level >= Level)
            Console.WriteLine($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} [{Levels[level]}] {text}");
    }

    static int Main(string[] args)
    {
        var cmd = args.FirstOrDefault() ?? "";
        if (cmd is "version" or "-version" or "--version")
        {
            Console.WriteLine(SingBox ? $"sing-box version 1.10.0\n\nEnvironment: stand-in engine, .NET {Environment.Version}"
                : $"Xray 1.8.24 (stand-in engine) .NET {Environment.Version}");
            return 0;
        }
        if (cmd is not ("run" or "check"))
        {
            Console.Error.WriteLine("usage: version | run [-test] -c FILE | check -c FILE");
            return 2;
        }
        string file = "config.json";
        var test = cmd == "check";
        for (var i = 1; i < args.Length; i++)
            if (args[i] is "-c" or "-config" or "--config" && i + 1 < args.Length) file = args[++i];
            else if (args[i] is "-test" or "--test") test = true;

        Config cfg;
        try { cfg = Config.Load(file); }
        catch (Exception e)
        {
            Log(3, $"Failed to parse config {file}: {e.Message}");
            return 1;
        }
        if (test) return Check(cfg);
        return Proxy.Start(cfg) ? Sleep() : 1;
    }

    static int Sleep()
    {
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Every geo file the rules name must exist on the asset path.</summary>
    static int Check(Config cfg)
    {
        var env = Environment.GetEnvironmentVariable("XRAY_LOCATION_ASSET");
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
        string[] dirs = string.IsNullOrEmpty(env) ? [exeDir, Path.Combine(exeDir, "..")] : [env];
        foreach (var (f, why) in cfg.Files)
            if (!(Path.IsPathRooted(f) ? File.Exists(f) : dirs.Any(d => File.Exists(Path.Combine(d, f)))))
            {
                Log(3, $"Failed to load config: failed to load {why}: open {Path.Combine(dirs[0], f)}: no such file or directory");
                return 1;
            }
        Console.WriteLine("Configuration OK.");
        return 0;
    }
}
