/*
 * Checks that P.Lerp blends each channel and clamps the fraction: 0.5 takes 200,100,50 to
 * 100,50,25, and values beyond 1 or below 0 give the end colours.
 */
using Avalonia.Media;
using v2rayN.Desktop.Velrelor;
using Xunit;

namespace SatraN.Tests;

public class PaletteTests
{
    [Fact]
    public void LerpClampsToTheEndColours()
    {
        var a = Color.FromArgb(255, 0, 0, 0);
        var b = Color.FromArgb(255, 200, 100, 50);
        Assert.Equal(b, P.Lerp(a, b, 1.5));
        Assert.Equal(a, P.Lerp(a, b, -1));
        Assert.Equal(Color.FromArgb(255, 100, 50, 25), P.Lerp(a, b, 0.5));
    }
}
