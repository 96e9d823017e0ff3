// Stand-in for the xray and sing-box proxy engines: the Clash-style controller (GET /connections with the
// traffic totals) and the owning-process lookup for each connection (Linux /proc; best effort).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Core;

static class Controller
{
    /// <summary>A bare HTTP/1.1 responder on exactly the configured address (any Host header).</summary>
    public static void Start(string listen)
    {
        var ep = IPEndPoint.Parse(listen.StartsWith(':') ? "0.0.0.0" + listen : listen);
        var ls = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        ls.Bind(ep);
        ls.Listen(64);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var s = await ls.AcceptAsync();
                _ = Task.Run(() => Answer(s));
            }
        });
    }

    static async Task Answer(Socket s)
    {
        using var ns = new NetworkStream(s, true);
        try
        {
            var line = (await Proxy.ReadHead(ns, [])).Head.Split("\r\n")[0].Split(' ');
            // Only GET /connections is answered. Other Clash API paths, such as /version, /traffic
            // or DELETE /connections to close connections, get 404 here.
            var ok = line.Length > 2 && line[0] == "GET" && line[1].Split('?')[0].TrimEnd('/') == "/connections";
            var body = ok ? Connections() : "{\"message\":\"not found\"}"u8.ToArray();
            await ns.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(ok ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\n"
                + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await ns.WriteAsync(body);
        }
        catch (Exception e) { Program.Log(0, "controller: " + e.Message); }
    }

    static byte[] Connections() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        downloadTotal = Interlocked.Read(ref Proxy.DownTotal),
        uploadTotal = Interlocked.Read(ref Proxy.UpTotal),
        connections = Proxy.Conns.Values.OrderBy(c => c.Start).Select(c => new
        {
            id = c.Id,
            metadata = new
            {
                network = "tcp", type = c.Type, sourceIP = c.Src.Address.ToString(), sourcePort = c.Src.Port.ToString(),
                destinationIP = c.DestIp, destinationPort = c.Port.ToString(), host = c.Host, sniffHost = "",
                process = c.Proc, processPath = c.ProcPath,
            },
            upload = Interlocked.Read(ref c.Up),
            download = Interlocked.Read(ref c.Down),
            start = c.Start.ToString("o"),
            chains = new[] { c.Chain },
            rule = c.Rule,
            rulePayload = c.Payload,
        }),
    });
}

static class Owners
{
    /// <summary>The process holding the client end of the connection: its socket inode from /proc/net/tcp{,6},
    /// then the /proc/PID/fd entry naming that socket.</summary>
    public static void Find(Conn c)
    {
        // On other systems Proc stays empty, so process rules never match there. sing-box also
        // finds the owning process on Windows and macOS.
        if (!OperatingSystem.IsLinux()) return;
        try
        {
            var inode = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                .SelectMany(f => File.ReadLines(f).Skip(1))
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(p => p.Length > 9 && p[9] != "0" && ParseProcNetAddress(p[1]) is var (a, port) && port == c.Src.Port && a.Equals(c.Src.Address))?[9];
            if (inode == null) return;
            var tag = $"socket:[{inode}]";
            foreach (var d in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(d), out _)) continue;
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(d + "/fd").Any(fd => new FileInfo(fd).LinkTarget == tag)) continue;
                    c.ProcPath = new FileInfo(d + "/exe").LinkTarget ?? "";
                    c.Proc = File.ReadAllText(d + "/comm").Trim();
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) { Program.Log(0, "process lookup: " + e.Message); }
    }

    /// <summary>"0100007F:1F90" (address words in host byte order) -> 127.0.0.1, 8080.</summary>
    static (IPAddress, int) ParseProcNetAddress(string s)
    {
        var i = s.IndexOf(':');
        var b = Convert.FromHexString(s[..i]);
        for (var k = 0; k < b.Length; k += 4) Array.Reverse(b, k, 4);
        return (Proxy.Norm(new IPAddress(b)), Convert.ToInt32(s[(i + 1)..], 16));
    }
}
