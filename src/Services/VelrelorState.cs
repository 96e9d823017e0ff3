using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Common;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>our UI state: hardware id, registrations, meta, flags.</summary>
public class VelrelorState
{
    /// <summary>
    /// A new GUID is drawn only when no saved value exists. Load's Save then persists it, so it
    /// stays fixed across runs.
    /// </summary>
    public string Hwid { get; set; } = Guid.NewGuid().ToString();
    public string DeviceName { get; set; } = Environment.MachineName;

    public bool SmartConnect { get; set; } = true;

    public string Mode { get; set; } = "socks";
    public string Profile { get; set; } = "normal";
    public string PingChoice { get; set; } = "";  // saved ping choice; "" = automatic
    public bool AutoStart { get; set; } = true;
    public bool SmartRouting { get; set; } = true;
    public List<string> ViaVpn { get; set; } = new();
    public List<string> Direct { get; set; } = new();
    public string Routing { get; set; } = "iran";
    public bool AutoUpdate { get; set; } = true;
    // app update policy: 0 = manual, 1 = ask once a day (default), 2 = automatic
    public int AppUpdateMode { get; set; } = 1;
    public bool AutoAssets { get; set; } = true;
    public bool Advanced { get; set; }
    public bool KillSwitch { get; set; }
    public long LastAssetCheck { get; set; }
    public long LastAppCheck { get; set; }
    public int Hardened { get; set; }
    public List<string> Favorites { get; set; } = new();
    public Dictionary<string, int> Pings { get; set; } = new(); // id → ms, -1 = connection error
    // link registrations. Key = Hub-prefixed system key: the same panel
    // URL on two Hubs must be two different links — one each.
    public Dictionary<string, HubReg> Hub { get; set; } = new();
    public Dictionary<string, SubMeta> Subs { get; set; } = new();  // system → headers of its panel
    public Dictionary<string, ExitGeo> Geo { get; set; } = new(); // exit geo info (system:indexId → country/IP)
    public Dictionary<string, bool> Mux { get; set; } = new();   // id → MUX on
    public Dictionary<string, DayUsage> Days { get; set; } = new(); // personal, per day
    public Dictionary<string, Dictionary<string, long>> Usage { get; set; } = new(); // per period key (day/week/month) → per domain → bytes
    public Dictionary<string, string> UsageNames { get; set; } = new(); // key → card name
    public Dictionary<string, string> Assets { get; set; } = new(); // geo*.dat → file name
    public Dictionary<string, string> AppPaths { get; set; } = new(); // exe's file name → full path (for the app-based limit)
    public List<LocalLimit> Limits { get; set; } = new(); // local limits

    /// <summary>
    /// Load replaces this instance as a whole, so a reference taken before Load points at the
    /// discarded state.
    /// </summary>
    [JsonIgnore] public static VelrelorState I { get; private set; } = new();
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
    private static readonly object Gate = new();

    private static string PathOf => Utils.GetConfigPath("velrelor.json");

    public static void Load() // velrelor.json holds the link tokens: protected at rest
    {
        try
        {
            if (File.Exists(PathOf))
                I = JsonSerializer.Deserialize<VelrelorState>(SecureStore.Decrypt(File.ReadAllBytes(PathOf))) ?? new();
        }
        catch (Exception e) { Logging.SaveLog("velrelor state load", e); I = new(); }
        // This runs even when no file exists yet, so the first start always creates one.
        Save(); // re-writes it through the protector
    }

    public static void Save()
    {
        // Serialising walks Geo, so code that changes Geo under lock(I.Geo) cannot alter it
        // mid-write.
        lock (Gate) lock (I.Geo) // both taken with the same lock order (Gate, then Geo)
            {
                try
                {
                    // temp-then-move: a crash or a kill mid-write must not truncate
                    // the state (Hubs, links, settings)
                    var tmp = PathOf + ".tmp";
                    File.WriteAllBytes(tmp, SecureStore.Encrypt(JsonSerializer.Serialize(I, Opt)));
                    // Restricted before the move, so the file never appears under its final name
                    // without the restriction.
                    SecureStore.Restrict(tmp);
                    File.Move(tmp, PathOf, true);
                }
                catch (Exception e) { Logging.SaveLog("velrelor state save", e); }
            }
    }

    /// <summary>
    /// Uses local time. Old days are pruned only when a new day's entry is first created, not on
    /// every call.
    /// </summary>
    public DayUsage Today()
    {
        var k = DateTime.Now.ToString("yyyy-MM-dd");
        if (!Days.TryGetValue(k, out var d))
        {
            Days[k] = d = new();
            // The cutoff compares keys ordinally, which works because yyyy-MM-dd sorts in date
            // order. ToList is needed because removing entries while enumerating Keys throws.
            foreach (var old in Days.Keys.Where(x => string.CompareOrdinal(x, DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd")) < 0).ToList()) Days.Remove(old);
        }
        return d;
    }
}
