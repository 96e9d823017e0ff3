/*
 * Defines a fixed palette for a dark theme as static colors, plus helpers that wrap a color in a
 * solid brush (optionally with an alpha from 0 to 1), blend two colors, and map a usage fraction
 * to a status color. In the usage mapping, 0.6 itself returns Warning and 0.85 itself returns
 * Danger, because each arm uses a strict less-than.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI;

namespace v2rayN.Desktop.Velrelor;

/// <summary>
/// SATRA design tokens.
/// </summary>
public static class P
{
    // Surfaces
    public static readonly Color Bg = Color.Parse("#09090B");
    public static readonly Color Surface = Color.Parse("#151518");
    public static readonly Color Raised = Color.Parse("#1E1E22");
    public static readonly Color Fill = Color.Parse("#232328");
    public static readonly Color FillStrong = Color.Parse("#2E2E34");
    /// <summary>
    /// Avalonia reads eight hex digits as alpha first, then red, green and blue, so this is white
    /// at low opacity rather than an opaque color.
    /// </summary>
    public static readonly Color Separator = Color.Parse("#1FFFFFFF");

    // Text hierarchy
    public static readonly Color Text = Color.Parse("#F6F6F8");
    public static readonly Color Text2 = Color.Parse("#A3A3AC");
    public static readonly Color Text3 = Color.Parse("#6E6E78");

    // Semantic
    public static readonly Color Accent = Color.Parse("#FF6A1A");          // desert orange
    public static readonly Color AccentPressed = Color.Parse("#E85A0C");
    /// <summary>
    /// Each Soft token is a dark, low-brightness partner to the strong color above it.
    /// </summary>
    public static readonly Color AccentSoft = Color.Parse("#2B1709");

    public static readonly Color Success = Color.Parse("#32D768");
    public static readonly Color SuccessSoft = Color.Parse("#0F2A19");

    public static readonly Color Warning = Color.Parse("#FFB524");
    public static readonly Color WarningSoft = Color.Parse("#2E2208");

    public static readonly Color Danger = Color.Parse("#FF4F45");
    public static readonly Color DangerSoft = Color.Parse("#2E1210");

    public static readonly Color Info = Color.Parse("#4DA3FF");
    public static readonly Color InfoSoft = Color.Parse("#10233A");

    /// <summary>Creates a solid-color brush for the given token.</summary>
    public static IBrush B(Color c) => new SolidColorBrush(c);

    /// <summary>Creates a translucent variant of a token.</summary>
    public static IBrush B(Color c, double a) => new SolidColorBrush(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B));

    /// <summary>Linear interpolation between two colors.</summary>
    public static Color Lerp(Color a, Color b, double t)
    {
        // Clamping keeps the blend between the two endpoints, so a t such as 1.5 cannot produce
        // channel values past 255 before the byte cast.
        t = Math.Clamp(t, 0, 1);
        // Each channel is cast to byte, which truncates. For example, blending R from 0 to 255 at
        // t = 0.5 gives 127.5, which becomes 127.
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>Usage-level color: green below 60%, amber 60-85%, red above.</summary>
    public static Color Level(double usedFraction) => usedFraction switch
    {
        < 0.6 => Success,
        < 0.85 => Warning,
        _ => Danger
    };
}
