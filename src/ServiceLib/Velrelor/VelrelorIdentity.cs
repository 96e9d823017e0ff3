using System.Collections.Concurrent;

namespace ServiceLib.Velrelor;

/// <summary>The device headers sent with every provider, Hub and subscription request.</summary>
public static class VelrelorIdentity
{
    public static readonly ConcurrentDictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
}
