// Stand-in for the provider's panel and Hub: serves the subscription at /sub/<token> with the panel's headers and
// answers the Hub token API that HubClient calls (devices, limits, owner PIN), keeping its state in memory.
// Start: dotnet run --project stubs/hub -- --urls http://127.0.0.1:8787 [--sub-file PATH] [--sub-token demo]
//        [--upload N] [--download N] [--total N] [--expire UNIXSECONDS] [--title T] [--announce A]
//        [--support-url U] [--renew-url U] [--web-page-url U] [--dl-dir DIR]
// The Hub's app update feed and downloads (/velrelor/dl/) and its GitHub release mirror (/satra/dl/mirror/) come from
// --dl-dir: DIR/<version>/<file> are releases, DIR/mirror/<owner>/<repo>/releases/... mirrored files. The app reaches
// them at https://hub.example:2097 dialled at SATRA_HUB_ORIGIN, so serve them with --urls https://127.0.0.1:2097
// --Kestrel:Certificates:Default:Path=CERT.pem --Kestrel:Certificates:Default:KeyPath=KEY.pem (a hub.example
// certificate from a CA the app trusts, e.g. through SSL_CERT_FILE).
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var cfg = app.Configuration;
long Num(string k, long d) => long.TryParse(cfg[k], out var v) ? v : d;
var subFile = cfg["sub-file"] ?? Path.Combine(AppContext.BaseDirectory, "sample-sub.txt");
var panelToken = cfg["sub-token"] ?? "demo";
long up = Num("upload", 1L << 30), down = Num("download", 3L << 30), total = Num("total", 50L << 30);
var expire = Num("expire", DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds());
var title = cfg["title"] ?? "Stand-in panel";
var announce = cfg["announce"] ?? "";

var gate = new object();
var devices = new List<Device>();
var limits = new List<JsonObject>();
string? pin = null;

static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
static IResult Err(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// Every Hub call but register and profile carries "Authorization: Velrelor <device token>"; owner actions also need
// the PIN (X-Velrelor-Pin) once one is set.
IResult Auth(HttpRequest r, bool owner, Func<Device, IResult> f)
{
    lock (gate)
    {
        var a = r.Headers.Authorization.ToString();
        var me = a.StartsWith("Velrelor ") ? devices.FirstOrDefault(d => d.Token == a[9..]) : null;
        if (me == null) return Err(401, "unauthorized", "Missing or unknown device token");
        me.LastSeen = Now();
        var p = r.Headers["X-Velrelor-Pin"].ToString();
        if (owner && pin != null && p != pin)
            return p.Length == 0 ? Err(403, "pin_required", "Owner PIN required") : Err(403, "wrong_pin", "Wrong owner PIN");
        return f(me);
    }
}

IResult Page(HttpRequest r, string what) => Results.Text($"{title}: {what} (stand-in panel at {Origin(r)})");

app.MapGet("/sub/{token}", (HttpRequest r, HttpResponse res, string token) =>
{
    lock (gate)
    {
        var dev = devices.FirstOrDefault(d => d.Token == token);
        if (token != panelToken && dev == null) return Err(404, "unknown_sub", "No such subscription");
        if (dev != null) dev.LastSeen = Now();
    }
    // Lines starting with '#' are notes in the file, not links.
    var links = File.ReadAllLines(subFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'));
    var o = Origin(r);
    var h = res.Headers;
    h["Subscription-Userinfo"] = $"upload={up}; download={down}; total={total}; expire={expire}";
    h["Profile-Title"] = "base64:" + B64(title);
    if (announce.Length > 0) h["Announce"] = "base64:" + B64(announce);
    h["Support-Url"] = cfg["support-url"] ?? o + "/support";
    h["X-Velrelor-Renew-Url"] = cfg["renew-url"] ?? o + "/renew";
    h["Profile-Web-Page-Url"] = cfg["web-page-url"] ?? o + "/";
    h["X-Velrelor-Hub"] = o;
    return Results.Text(B64(string.Join("\n", links)));
});
app.MapGet("/", (HttpRequest r) => Page(r, "panel"));
app.MapGet("/support", (HttpRequest r) => Page(r, "support"));
app.MapGet("/renew", (HttpRequest r) => Page(r, "renew"));

app.MapGet("/profile", (HttpRequest r, string? sub) => sub != panelToken
    ? Err(404, "unknown_sub", "No such subscription")
    : Results.Json(new { sub, title, upload = up, download = down, total, expire, hub = Origin(r) }));

app.MapPost("/devices/register", (HttpRequest r, JsonObject body) =>
{
    if (body["sub"]?.ToString() != panelToken) return Err(404, "unknown_sub", "No such subscription");
    var hwid = body["hwid"]?.ToString() ?? "";
    lock (gate)
    {
        // The same computer registering again keeps its device and token.
        var d = hwid.Length > 0 ? devices.FirstOrDefault(x => x.Hwid == hwid) : null;
        if (d == null) devices.Add(d = new Device { Id = "d" + Guid.NewGuid().ToString("N")[..8], Token = Guid.NewGuid().ToString("N"), Hwid = hwid });
        d.Name = body["deviceName"]?.ToString() is { Length: > 0 } n ? n : d.Id;
        d.Os = body["os"]?.ToString() ?? "";
        d.OsVersion = body["osVersion"]?.ToString() ?? "";
        d.LastSeen = Now();
        return Results.Json(new { deviceId = d.Id, deviceToken = d.Token, subUrl = Origin(r) + "/sub/" + d.Token });
    }
});

app.MapGet("/me", (HttpRequest r) => Auth(r, false, me =>
    Results.Json(new { deviceId = me.Id, name = me.Name, os = me.Os, sub = panelToken, pinSet = pin != null })));

app.MapGet("/devices", (HttpRequest r) => Auth(r, false, _ => Results.Json(new
{
    devices = devices.Select(d => new { id = d.Id, name = d.Name, os = d.Os, osVersion = d.OsVersion, online = Now() - d.LastSeen < 600 })
})));

app.MapPatch("/devices/{id}", (HttpRequest r, string id, JsonObject body) => Auth(r, true, _ =>
{
    var d = devices.FirstOrDefault(x => x.Id == id);
    if (d == null) return Err(404, "unknown_device", "No such device");
    if (body["name"]?.ToString() is not { Length: > 0 } name) return Err(400, "bad_request", "Name is empty");
    d.Name = name;
    return Results.Json(new { ok = true });
}));

// Deleting a device revokes its token and subscription URL and drops its own limits.
app.MapDelete("/devices/{id}", (HttpRequest r, string id) => Auth(r, true, _ =>
{
    if (devices.RemoveAll(x => x.Id == id) == 0) return Err(404, "unknown_device", "No such device");
    limits.RemoveAll(l => l["deviceId"]?.ToString() == id);
    return Results.Json(new { ok = true });
}));

app.MapGet("/limits", (HttpRequest r) => Auth(r, false, _ => Results.Json(new JsonObject
{
    ["limits"] = new JsonArray(limits.Select(l => l.DeepClone()).ToArray())
})));

// Adds a limit or replaces the one with the same id; nothing here measures traffic, so usage stays as it was.
app.MapPut("/limits", (HttpRequest r, JsonObject body) => Auth(r, true, _ =>
{
    var id = body["id"]?.ToString() ?? "";
    if (id.Length == 0 || !long.TryParse(body["quotaBytes"]?.ToString(), out var quota) || quota < 0 || body["match"]?["type"] == null)
        return Err(400, "bad_request", "A limit needs id, match.type and quotaBytes >= 0");
    var dev = body["deviceId"]?.ToString();
    if (body["scope"]?.ToString() == "device" && !devices.Any(d => d.Id == dev)) return Err(404, "unknown_device", "No such device");
    var old = limits.FirstOrDefault(l => l["id"]?.ToString() == id);
    long used = old?["state"]?["usedBytes"]?.GetValue<long>() ?? 0;
    body["state"] = new JsonObject { ["usedBytes"] = used, ["exhausted"] = used >= quota };
    if (old != null) limits[limits.IndexOf(old)] = body; else limits.Add(body);
    return Results.Json(new { ok = true });
}));

app.MapDelete("/limits/{id}", (HttpRequest r, string id) => Auth(r, true, _ =>
    limits.RemoveAll(l => l["id"]?.ToString() == id) == 0 ? Err(404, "unknown_limit", "No such limit") : Results.Json(new { ok = true })));

// A top-up raises the limit's quota by the bytes given and lifts the block when usage falls below it.
app.MapPost("/limits/{id}/topup", (HttpRequest r, string id, JsonObject body) => Auth(r, true, _ =>
{
    var l = limits.FirstOrDefault(x => x["id"]?.ToString() == id);
    if (l == null) return Err(404, "unknown_limit", "No such limit");
    if (!long.TryParse(body["bytes"]?.ToString(), out var bytes) || bytes <= 0) return Err(400, "bad_request", "bytes must be > 0");
    var quota = long.Parse(l["quotaBytes"]!.ToString()) + bytes;
    l["quotaBytes"] = quota;
    l["state"]!["exhausted"] = l["state"]!["usedBytes"]!.GetValue<long>() >= quota;
    return Results.Json(new { ok = true, quotaBytes = quota });
}));

// Setting the owner PIN needs the current one (in the body's "old" or the PIN header) once one is set.
app.MapPost("/pin", (HttpRequest r, JsonObject body) => Auth(r, false, _ =>
{
    var newPin = body["new"]?.ToString() ?? "";
    if (pin != null && body["old"]?.ToString() != pin && r.Headers["X-Velrelor-Pin"].ToString() != pin)
        return Err(403, "wrong_pin", "Wrong owner PIN");
    if (newPin.Length < 4) return Err(400, "bad_request", "The PIN needs at least 4 characters");
    pin = newPin;
    return Results.Json(new { ok = true });
}));

// latest.json names the highest version under --dl-dir and each of its files with its sha256.
var dlDir = Path.GetFullPath(cfg["dl-dir"] ?? Path.Combine(AppContext.BaseDirectory, "dl"));
app.MapGet("/velrelor/dl/latest.json", () =>
{
    var latest = (Directory.Exists(dlDir) ? Directory.GetDirectories(dlDir) : []).Select(Path.GetFileName)
        .Where(v => Version.TryParse(v, out _)).MaxBy(v => Version.Parse(v!));
    if (latest == null) return Err(404, "no_release", "No release");
    var files = new JsonObject();
    foreach (var f in Directory.GetFiles(Path.Combine(dlDir, latest)))
        files[Path.GetFileName(f)] = new JsonObject
        {
            ["url"] = latest + "/" + Path.GetFileName(f),
            ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
        };
    return Results.Json(new JsonObject { ["version"] = latest, ["files"] = files });
});
IResult DlFile(string path) => File.Exists(Path.Combine(dlDir, path))
    ? Results.File(Path.Combine(dlDir, path), "application/octet-stream") : Err(404, "not_found", "No such file");
app.MapGet("/velrelor/dl/{**path}", (string path) => DlFile(path));
app.MapGet("/satra/dl/mirror/{**path}", (string path) => DlFile(Path.Combine("mirror", path)));

app.Run();

class Device
{
    public string Id = "", Token = "", Hwid = "", Name = "", Os = "", OsVersion = "";
    public long LastSeen;
}
