// Stand-in for the xray and sing-box proxy engines: SOCKS5 / HTTP inbounds, the outbounds it can speak
// (freedom/direct, blackhole/block, socks, http), relaying with per-connection byte counters.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Core;

sealed class Conn
{
    public string Id = Guid.NewGuid().ToString(), InTag = "", Type = "", Host = "", DestIp = "";
    public string Proc = "", ProcPath = "", Chain = "", Rule = "", Payload = "";
    public required IPEndPoint Src;
    public int Port;
    public IPAddress? Ip;
    public string? Domain;
    public long Up, Down;
    public DateTime Start = DateTime.UtcNow;
    public Task Owner = Task.CompletedTask;
}

static class Proxy
{
    public static readonly ConcurrentDictionary<string, Conn> Conns = new();
    public static long UpTotal, DownTotal;
    static Config _cfg = null!;

    public static IPAddress Norm(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    public static bool Start(Config cfg)
    {
        _cfg = cfg;
        if (cfg.Inbounds.FirstOrDefault(i => i.Type == "tun") is { } tun)
        {
            // Any TUN inbound stops the start here. sing-box itself serves TUN inbounds.
            Program.Log(3, $"Failed to start: inbound '{tun.Tag}': TUN is not available in the stand-in engine");
            return false;
        }
        // The real engines also speak protocols such as vmess, vless, trojan and shadowsocks. Here
        // an outbound of any such type is only logged, and each connection routed to it is refused
        // in Dial.
        foreach (var o in cfg.Outbounds.Where(o => o.Type is not ("freedom" or "direct" or "blackhole" or "block" or "socks" or "http")))
            Program.Log(2, $"outbound '{o.Tag}': the stand-in engine cannot speak {o.Type}; its connections will be refused");
        try
        {
            foreach (var ib in cfg.Inbounds)
            {
                // The real engines serve more inbound types than these three. This stub skips the
                // others with a warning instead of failing to start.
                if (ib.Type is not ("socks" or "mixed" or "http"))
                {
                    Program.Log(2, $"inbound '{ib.Tag}': {ib.Type} is not served by the stand-in engine; skipped");
                    continue;
                }
                var ls = new Socket(ib.Ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                if (ib.Ep.Address.Equals(IPAddress.IPv6Any)) ls.DualMode = true;
                try
                {
                    ls.Bind(ib.Ep);
                    ls.Listen(512);
                }
                catch (SocketException e)
                {
                    Program.Log(3, $"Failed to start: inbound '{ib.Tag}': listen tcp {ib.Ep}: {e.Message}");
                    return false;
                }
                _ = Task.Run(() => Accept(ib, ls));
            }
            if (cfg.Controller != null) Controller.Start(cfg.Controller);
        }
        catch (Exception e)
        {
            Program.Log(3, $"Failed to start: controller {cfg.Controller}: {e.Message}");
            return false;
        }
        // The version in this message is fixed, whatever build the real engine would report.
        Program.Log(2, (Program.SingBox ? "sing-box 1.10.0" : "Xray 1.8.24") + " started (stand-in engine)");
        return true;
    }

    static async Task Accept(Inbound ib, Socket ls)
    {
        while (true)
        {
            var s = await ls.AcceptAsync();
            s.NoDelay = true;
            _ = Task.Run(() => Handle(ib, s));
        }
    }

    static async Task Handle(Inbound ib, Socket s)
    {
        var c = new Conn { Src = new(Norm(((IPEndPoint)s.RemoteEndPoint!).Address), ((IPEndPoint)s.RemoteEndPoint!).Port), InTag = ib.Tag };
        c.Owner = Task.Run(() => Owners.Find(c));
        Stream? up = null;
        using var cs = new NetworkStream(s, true);
        try
        {
            var first = new byte[1];
            await cs.ReadExactlyAsync(first);
            if (first[0] == 5 && ib.Type != "http") up = await Socks(ib, c, cs);
            else if (ib.Type != "socks") up = await Http(ib, c, cs, first);
            if (up == null) return;
            Conns[c.Id] = c;
            await Task.WhenAll(Pump(cs, up, n => { Interlocked.Add(ref c.Up, n); Interlocked.Add(ref UpTotal, n); }),
                Pump(up, cs, n => { Interlocked.Add(ref c.Down, n); Interlocked.Add(ref DownTotal, n); }));
        }
        catch (Exception e)
        {
            Program.Log(0, $"from {c.Src}: {e.Message}");
        }
        finally
        {
            Conns.TryRemove(c.Id, out _);
            up?.Dispose();
        }
    }

    static async Task Pump(Stream from, Stream to, Action<int> count)
    {
        var buf = new byte[32768];
        try
        {
            int n;
            while ((n = await from.ReadAsync(buf)) > 0)
            {
                await to.WriteAsync(buf.AsMemory(0, n));
                count(n);
            }
            (to as NetworkStream)?.Socket.Shutdown(SocketShutdown.Send);
        }
        catch
        {
            from.Dispose();
            to.Dispose();
        }
    }

    // -- inbounds ------------------------------------------------------------------------------------------

    /// <summary>SOCKS5 (RFC 1928) with no auth, or username/password (RFC 1929) when the inbound has users.
    /// CONNECT only.</summary>
    static async Task<Stream?> Socks(Inbound ib, Conn c, NetworkStream cs)
    {
        c.Type = "SOCKS5";
        var methods = new byte[(await Read(cs, 1))[0]];
        await cs.ReadExactlyAsync(methods);
        var want = (byte)(ib.Users.Count > 0 ? 2 : 0);
        if (!methods.Contains(want))
        {
            await cs.WriteAsync(new byte[] { 5, 0xFF });
            return null;
        }
        await cs.WriteAsync(new byte[] { 5, want });
        if (want == 2)
        {
            var user = Encoding.UTF8.GetString(await Read(cs, (await Read(cs, 2))[1]));
            var pass = Encoding.UTF8.GetString(await Read(cs, (await Read(cs, 1))[0]));
            var ok = ib.Users.TryGetValue(user, out var p) && p == pass;
            await cs.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) });
            if (!ok)
            {
                Program.Log(2, $"from {c.Src} rejected: socks: wrong username or password for '{user}'");
                return null;
            }
        }
        var req = await Read(cs, 3);
        (c.Host, c.Port) = await ReadAddr(cs);
        // The real xray and sing-box SOCKS inbounds also serve UDP ASSOCIATE. This stub answers
        // every command other than CONNECT with reply 7 (command not supported) and drops the
        // connection.
        if (req[1] != 1)
        {
            Program.Log(2, $"from {c.Src} rejected: socks command {req[1]} (only CONNECT is served by the stand-in engine)");
            await cs.WriteAsync(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 });
            return null;
        }
        var (up, early) = await Dial(c);
        await cs.WriteAsync(new byte[] { 5, (byte)(up == null ? 2 : 0), 0, 1, 0, 0, 0, 0, 0, 0 });
        if (early.Length > 0) await cs.WriteAsync(early);
        return up;
    }

    /// <summary>HTTP proxy: CONNECT tunnels and plain absolute-URI requests (sent on with Connection: close).</summary>
    static async Task<Stream?> Http(Inbound ib, Conn c, NetworkStream cs, byte[] first)
    {
        var (head, rest) = await ReadHead(cs, first);
        var lines = head.Split("\r\n");
        var line = lines[0].Split(' ');
        if (line.Length < 3) return null;
        if (ib.Users.Count > 0)
        {
            var auth = lines.FirstOrDefault(l => l.StartsWith("Proxy-Authorization: Basic ", StringComparison.OrdinalIgnoreCase));
            var userPass = auth == null ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(auth[27..].Trim()));
            var k = userPass.IndexOf(':');
            if (k < 0 || !ib.Users.TryGetValue(userPass[..k], out var p) || p != userPass[(k + 1)..])
            {
                await cs.WriteAsync("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                return null;
            }
        }
        string send;
        if (line[0] == "CONNECT")
        {
            c.Type = "HTTPConnect";
            var i = line[1].LastIndexOf(':');
            if (i < 0) return null;
            (c.Host, c.Port) = (line[1][..i].Trim('[', ']'), int.Parse(line[1][(i + 1)..]));
            send = "";
        }
        else
        {
            c.Type = "HTTP";
            if (!Uri.TryCreate(line[1], UriKind.Absolute, out var uri) || uri.Scheme != "http")
            {
                await cs.WriteAsync("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                return null;
            }
            (c.Host, c.Port) = (uri.Host.Trim('[', ']'), uri.Port);
            send = $"{line[0]} {uri.PathAndQuery} {line[2]}\r\n" + string.Join("", lines.Skip(1).Where(l => l.Length > 0
                && !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l + "\r\n")) + "Connection: close\r\n\r\n";
        }
        var (up, early) = await Dial(c);
        if (up == null)
        {
            await cs.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return null;
        }
        var sent = Encoding.UTF8.GetBytes(send);
        if (send == "") await cs.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        else await up.WriteAsync(sent);
        if (rest.Length > 0) await up.WriteAsync(rest);
        // What is sent on here is upload, as the bytes pumped after it are.
        Interlocked.Add(ref c.Up, sent.Length + rest.Length);
        Interlocked.Add(ref UpTotal, sent.Length + rest.Length);
        if (early.Length > 0) await cs.WriteAsync(early);
        return up;
    }

    // -- outbounds -----------------------------------------------------------------------------------------

    /// <summary>Routes the connection and opens it through the chosen outbound; null when refused. Early holds
    /// bytes the upstream proxy already sent past its handshake.</summary>
    static async Task<(Stream? S, byte[] Early)> Dial(Conn c)
    {
        c.Ip = IPAddress.TryParse(c.Host, out var ip) ? Norm(ip) : null;
        c.Domain = c.Ip == null ? c.Host.TrimEnd('.').ToLowerInvariant() : null;
        var (o, rule, payload) = await _cfg.Route(c);
        (c.Chain, c.Rule, c.Payload) = (o?.Tag ?? "", rule, payload);
        var to = $"tcp:{FormatHost(c.Host)}:{c.Port}";
        Program.Log(1, $"from {c.Src} accepted {to} [{c.InTag} -> {o?.Tag}] ({rule})");
        if (o == null)
        {
            Program.Log(2, $"from {c.Src} {to}: no outbound to send it to; refused");
            return (null, []);
        }
        if (o.Type is "blackhole" or "block")
            return (null, []);
        if (o.Type is not ("freedom" or "direct" or "socks" or "http"))
        {
            Program.Log(2, $"outbound '{o.Tag}': the stand-in engine cannot speak {o.Type}; {to} refused");
            return (null, []);
        }
        NetworkStream? s = null;
        try
        {
            var direct = o.Type is "freedom" or "direct";
            s = await Connect(direct ? c.Host : o.Server, direct ? c.Port : o.Port);
            if (direct)
            {
                c.DestIp = Norm(((IPEndPoint)s.Socket.RemoteEndPoint!).Address).ToString();
                return (s, []);
            }
            c.DestIp = c.Ip?.ToString() ?? "";
            return (s, o.Type == "socks" ? await SocksOut(s, o, c) : await HttpOut(s, o, c));
        }
        catch (Exception e)
        {
            s?.Dispose();
            Program.Log(2, $"outbound '{o.Tag}': {to} failed: {e.Message}");
            return (null, []);
        }
    }

    static async Task<NetworkStream> Connect(string host, int port)
    {
        var s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await s.ConnectAsync(host, port, cts.Token); }
        catch { s.Dispose(); throw; }
        return new NetworkStream(s, true);
    }

    static async Task<byte[]> SocksOut(NetworkStream s, Outbound o, Conn c)
    {
        await s.WriteAsync(o.User != null ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
        var m = await Read(s, 2);
        if (m[1] == 2)
        {
            var u = Encoding.UTF8.GetBytes(o.User ?? "");
            var p = Encoding.UTF8.GetBytes(o.Pass ?? "");
            await s.WriteAsync((byte[])[1, (byte)u.Length, .. u, (byte)p.Length, .. p]);
            if ((await Read(s, 2))[1] != 0) throw new IOException("socks server rejected the username or password");
        }
        else if (m[1] != 0) throw new IOException("socks server accepts none of the offered auth methods");
        var addr = c.Ip is { } a ? [(byte)(a.AddressFamily == AddressFamily.InterNetwork ? 1 : 4), .. a.GetAddressBytes()]
            : (byte[])[3, (byte)Encoding.UTF8.GetByteCount(c.Host), .. Encoding.UTF8.GetBytes(c.Host)];
        await s.WriteAsync((byte[])[5, 1, 0, .. addr, (byte)(c.Port >> 8), (byte)c.Port]);
        var r = await Read(s, 3);
        await ReadAddr(s);
        if (r[1] != 0) throw new IOException($"socks server replied {r[1]}");
        return [];
    }

    static async Task<byte[]> HttpOut(NetworkStream s, Outbound o, Conn c)
    {
        var hp = $"{FormatHost(c.Host)}:{c.Port}";
        var auth = o.User != null ? $"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(o.User + ":" + o.Pass))}\r\n" : "";
        await s.WriteAsync(Encoding.UTF8.GetBytes($"CONNECT {hp} HTTP/1.1\r\nHost: {hp}\r\n{auth}\r\n"));
        var (head, rest) = await ReadHead(s, []);
        var status = head.Split(' ', 3);
        if (status.Length < 2 || status[1] != "200") throw new IOException("http proxy replied " + head.Split("\r\n")[0]);
        return rest;
    }

    // -- wire helpers --------------------------------------------------------------------------------------

    static string FormatHost(string h) => h.Contains(':') ? $"[{h}]" : h;

    static async Task<byte[]> Read(Stream s, int n)
    {
        var b = new byte[n];
        await s.ReadExactlyAsync(b);
        return b;
    }

    /// <summary>SOCKS5 ATYP + address + port.</summary>
    static async Task<(string Host, int Port)> ReadAddr(Stream s)
    {
        var t = (await Read(s, 1))[0];
        var host = t switch
        {
            1 => new IPAddress(await Read(s, 4)).ToString(),
            4 => new IPAddress(await Read(s, 16)).ToString(),
            3 => Encoding.UTF8.GetString(await Read(s, (await Read(s, 1))[0])),
            _ => throw new FormatException("bad socks address type " + t),
        };
        var p = await Read(s, 2);
        return (host, p[0] << 8 | p[1]);
    }

    /// <summary>An HTTP head up to the blank line, and whatever came after it.</summary>
    public static async Task<(string Head, byte[] After)> ReadHead(Stream s, byte[] first)
    {
        var buf = new List<byte>(first);
        var chunk = new byte[4096];
        while (true)
        {
            var end = buf.Count < 4 ? -1 : IndexOfHeadEnd(buf);
            if (end >= 0) return (Encoding.UTF8.GetString(buf.GetRange(0, end).ToArray()), buf.GetRange(end + 4, buf.Count - end - 4).ToArray());
            if (buf.Count > 65536) throw new FormatException("HTTP head too long");
            var n = await s.ReadAsync(chunk);
            if (n == 0) throw new EndOfStreamException("connection closed in the HTTP head");
            buf.AddRange(chunk.AsSpan(0, n));
        }
    }

    static int IndexOfHeadEnd(List<byte> b)
    {
        for (var i = 0; i + 3 < b.Count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }
}
