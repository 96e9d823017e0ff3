// Stand-in for the engine library's engine control: reads the running engine's controller (GET /connections).
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Dto;

namespace ServiceLib.Manager;

public class ClashApiManager
{
    public static ClashApiManager Instance { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>The main engine's current connections and traffic totals; null when no controller answers.</summary>
    public async Task<ClashConnections?> GetConnections()
    {
        try
        {
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.api);
            var json = await Http.GetStringAsync($"http://{Global.Loopback}:{port}/connections");
            return JsonSerializer.Deserialize<ClashConnections>(json);
        }
        catch
        {
            return null;
        }
    }
}
