using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor.Services;

/// <summary>A server's stored exit country and its flag.</summary>
public static class NetBadges
{
    /// <summary>The VelrelorState.Geo key: "subscription id:indexId".</summary>
    public static string GeoKey(ProfileItemModel p) => $"{p.Subid}:{p.IndexId}";

    public static string? ExitCc(ProfileItemModel p)
    {
        lock (VelrelorState.I.Geo)
            return VelrelorState.I.Geo.TryGetValue(GeoKey(p), out var g) && !string.IsNullOrWhiteSpace(g.Cc) ? g.Cc : null;
    }

    /// <summary>A two-letter code as its flag emoji (regional indicator pair); "" for anything else.</summary>
    public static string Flag(string cc) =>
        cc is { Length: 2 } && char.IsAsciiLetter(cc[0]) && char.IsAsciiLetter(cc[1])
            ? string.Concat(cc.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + c - 'A')))
            : "";

    /// <summary>The flag in a size × size box; a plain round placeholder when the country is unknown.</summary>
    public static Control FlagView(string? cc, double size)
    {
        var flag = Flag(cc ?? "");
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new(size / 2),
            Background = flag.Length == 0 ? P.B(P.Fill) : Brushes.Transparent,
            Child = flag.Length == 0 ? null : new TextBlock
            {
                Text = flag,
                FontSize = size * 0.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
