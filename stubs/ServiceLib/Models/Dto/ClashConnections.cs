// Stand-in for the engine library: ServiceLib.Models.Dto Clash-style controller DTOs (GET /connections), with the
// controller's lower-case JSON names; only the fields the app reads (the rest of each reply is ignored).
namespace ServiceLib.Models.Dto;

public class ClashConnections
{
    public ulong downloadTotal { get; set; }
    public ulong uploadTotal { get; set; }
    public List<ConnectionItem>? connections { get; set; }
}

public class ConnectionItem
{
    public string? id { get; set; }
    public MetadataItem? metadata { get; set; }
    public ulong upload { get; set; }
    public ulong download { get; set; }
}

public class MetadataItem
{
    public string? host { get; set; }
    public string? sniffHost { get; set; }
    public string? process { get; set; }
    public string? processPath { get; set; }
}
