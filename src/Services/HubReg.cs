namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Link registered on the Hub. The registration is
/// per Hub — the same panel URL on two Hubs is two different identities. Links a
/// client had before Hubs appeared live under HubBase "" (Hub:<url> system).</summary>
public class HubReg
{
    /// <summary>
    /// Part of the identity together with the panel URL, so changing it makes a different
    /// registration.
    /// </summary>
    public string HubBase { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Token { get; set; } = "";
    public string DeviceSubUrl { get; set; } = "";
    public string OriginalUrl { get; set; } = "";
    public string ParentSubId { get; set; } = "";
}
