/*
 * Checks that Flag turns a two-letter country code, in either case, into its two regional
 * indicator symbols, and anything else into an empty string.
 */
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class NetBadgesTests
{
    [Fact]
    public void FlagTurnsATwoLetterCodeIntoItsFlagAndAnythingElseIntoNothing()
    {
        Assert.Equal("\U0001F1E9\U0001F1EA", NetBadges.Flag("DE"));
        Assert.Equal("\U0001F1FA\U0001F1F8", NetBadges.Flag("us"));
        foreach (var bad in new[] { "", "D", "DEU", "1A", "?" })
            Assert.Equal("", NetBadges.Flag(bad));
    }
}
