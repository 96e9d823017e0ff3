using Avalonia.Headless.XUnit;
using v2rayN.Desktop.Velrelor.Controls;
using Xunit;

namespace SatraN.Tests;

public class WorldMapTests
{
    [AvaloniaFact]
    public void TheMapOpensForAKnownCountryAndStaysHiddenForAnUnknownOne()
    {
        // Show hides the map when the land asset can't be read, so this fails without it.
        var m = new WorldMap();
        m.Show("DE");
        Assert.Equal(1, m.Opacity);
        m.Show("ZZ");
        Assert.Equal(0, m.Opacity);
    }
}
