namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>A security check's state; Idle (not run) is the zero value. Unknown is a check that
/// failed or got no answer, and counts as finished.</summary>
public enum CheckState { Idle, Pending, Running, Pass, Warn, Fail, Unknown }
