namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>Where the connection stands; Off is the zero value.</summary>
public enum ConnPhase { Off, Connecting, On, Disconnecting, Failed }
