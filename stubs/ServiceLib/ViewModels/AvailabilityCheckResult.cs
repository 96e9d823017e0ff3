// Stand-in for the engine library's availability check result (ServiceLib.ViewModels).
namespace ServiceLib.ViewModels;

public class AvailabilityCheckResult
{
    /// <summary>Delay in ms through the running engine; 0 or less when the server did not answer.</summary>
    public int Time { get; set; }
}
