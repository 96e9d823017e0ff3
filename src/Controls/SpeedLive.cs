using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>
/// Hero-number speedometer: current Mbps large, a thin bar racing left → right
/// as the test runs; the bar clears on completion. Cheap and pixel-free —
/// renders in one <see cref="Render"/>.
/// </summary>
public class SpeedLive : Control
{
    private double _target;
    private double _progress;
    private bool _done;

    /// <summary>
    /// Both read 0 before any positive sample.
    /// </summary>
    public double Peak => _samples.Count == 0 ? 0 : _samples.Max();
    public double Avg => _samples.Count == 0 ? 0 : _samples.Average();
    private readonly List<double> _samples = new();
    public string Via { get; set; } = "";
    private DateTime _start = DateTime.UtcNow;

    public SpeedLive()
    {
        Height = 92;
        MinWidth = 240;
    }

    public void Reset() { _samples.Clear(); _target = _progress = 0; _done = false; _start = DateTime.UtcNow; InvalidateVisual(); }

    public void Set(double mbps, double progress, bool done = false)
    {
        _target = Math.Max(0, mbps);
        _progress = Math.Clamp(progress, 0, 1);
        // Zero readings are never sampled. The final reading counts only if nothing was sampled,
        // so it does not skew peak and average.
        if (mbps > 0 && (!done || _samples.Count == 0))
            _samples.Add(mbps);
        _done = done;
        InvalidateVisual();
    }

    private FormattedText Ft(string s, Typeface t, double size, Color c)
        => new(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, t, size, new SolidColorBrush(c));

    public override void Render(DrawingContext dc)
    {
        // Numbers are LTR by nature — "0.0" belongs together as one unit.
        // Under an RTL UI they must not be glyph-flipped or the order inverts
        // into ".0 0". Undo the mirroring so the whole widget draws LTR.
        using var _ = FlowDirection == FlowDirection.RightToLeft
            ? dc.PushTransform(new Matrix(-1, 0, 0, 1, Bounds.Width, 0))
            : default(DrawingContext.PushedState?);
        double w = Bounds.Width, h = Bounds.Height;
        var tint = _done ? Color.Parse("#34C759") : P.Accent;

        // Hero number
        var hero = Ft(_target < 10 ? _target.ToString("0.0") : _target.ToString("0"),
            TBold, 46, P.Text);
        dc.DrawText(hero, new Point(0, 0));
        dc.DrawText(Ft("Mbps ↓", TReg, 14, P.Text3), new Point(hero.Width + 8, 30));

        if (!string.IsNullOrEmpty(Via))
        {
            var via = Ft(Via, TReg, 12, P.Text3);
            // Right-aligned, but never closer than 70 px past the hero number.
            dc.DrawText(via, new Point(Math.Max(hero.Width + 70, w - via.Width), 8));
        }

        double yBar = h - 24;
        dc.DrawLine(new Pen(P.B(P.Separator), 1), new Point(0, yBar), new Point(w, yBar));
        // The bar disappears once done, leaving only the separator.
        if (!_done && _progress > 0)
            dc.DrawLine(new Pen(new SolidColorBrush(tint), 2), new Point(0, yBar), new Point(w * _progress, yBar));

        // Footer
        var footer = Ft($"Peak {Peak:0.0}   ·   Avg {Avg:0.0} Mbps   ·   {(_done ? _samples.Count * 0.2 : (DateTime.UtcNow - _start).TotalSeconds):0.0}s",
            TReg, 12, P.Text3);
        dc.DrawText(footer, new Point(0, h - footer.Height));
    }

    private static readonly FontFamily Inter = new("fonts:Inter#Inter");
    private static readonly Typeface TReg = new(Inter, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    private static readonly Typeface TBold = new(Inter, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
}
