/*
 * Checks that an id the shared PingEngine has never seen reads as not pending, with 0 ms.
 */
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class PingEngineTests
{
    [Fact]
    public void AServerNeverPingedIsNotShownAsPending()
    {
        var r = PingEngine.I.Get("no-such-server");
        Assert.NotEqual(PingStatus.Pending, r.Status);
        Assert.Equal(0, PingEngine.I.Ms("no-such-server"));
    }
}
