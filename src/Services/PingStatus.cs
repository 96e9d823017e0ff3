namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>A server's ping state. None (never pinged, or its ping was cancelled) is the zero value,
/// so PingEngine's default result is not Pending.</summary>
public enum PingStatus { None, Pending, Ok, Timeout }
