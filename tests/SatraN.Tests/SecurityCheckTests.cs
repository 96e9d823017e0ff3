using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class SecurityCheckTests
{
    [Fact]
    public void ACheckThatComesBackUnknownStillCompletesTheProgress()
    {
        var res = SecurityCheck.Fresh();
        Assert.DoesNotContain(res, r => r.Done);
        foreach (var r in res) r.State = CheckState.Pass;
        // A check with no exit to test through, or one that threw, is marked Unknown.
        res.First(r => r.Key == "sc_dns").State = CheckState.Unknown;

        // The Security page's ring and "n/total" count the rows that are Done.
        Assert.Equal(res.Count, res.Count(r => r.Done));
    }
}
