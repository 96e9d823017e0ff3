using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor;

/// <summary>Icons are text glyphs (◉ ≡ ⚙ ⟳ ✕ …) drawn in one colour, centred in their box.</summary>
public static class Icons
{
    public static Control Make(string glyph, double size, Color color) => new TextBlock
    {
        Text = glyph,
        FontSize = size,
        LineHeight = size * 1.2,
        Foreground = P.B(color),
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FlowDirection = FlowDirection.LeftToRight,
    };

    /// <summary>Recolours an icon made by Make; other controls are left as they are.</summary>
    public static void SetFg(Control icon, IBrush brush)
    {
        if (icon is TextBlock t) t.Foreground = brush;
    }
}
