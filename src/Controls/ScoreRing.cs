/*
 * Draws a score gauge made of a track, an arc easing toward a target fraction, and a centred
 * number. Scanning shows scan progress with an orbiting dot and a percentage. Final switches to a
 * banded colour, and the number counts up with the arc. A 16ms timer moves the shown fraction 9%
 * of the gap each tick and repaints until the final value is reached.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>
/// Speedometer-ambient ring + giant number. The arc eases and the number
/// counts up; the colour switches between bands.
/// </summary>
public class ScoreRing : Control
{
    private double _shown, _target;
    private double _progress;
    private bool _busy;
    private int? _score;
    private Color _col;
    private readonly DispatcherTimer _timer;
    private double _spin;

    public ScoreRing()
    {
        _col = P.FillStrong;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        Width = Height = 132;
        _timer.Tick += (_, _) =>
        {
            var d = _target - _shown;
            _shown += d * 0.09;                                     // exponential ease
            // At 16ms per tick, 2.4 degrees comes to about 150 degrees per second.
            if (_busy) _spin = (_spin + 2.4) % 360;                 // orbiting dot while scanning
            // The timer never stops while scanning, so the dot keeps orbiting; the distance is
            // measured before this tick's step, and the value then snaps to the target.
            if (Math.Abs(d) < 0.001 && !_busy) { _shown = _target; _timer.Stop(); }
            InvalidateVisual();
        };
    }

    public void Scanning(double progress)
    {
        _busy = true; _score = null; _progress = progress;
        _target = progress; _col = P.Accent; _timer.Start();
    }

    public void Final(int? score)
    {
        _busy = false; _score = score;
        _target = (score ?? 0) / 100.0;
        // Scores of 85 and up get one colour, 60 to 84 another and lower scores a third; no score
        // gives a neutral arc easing to 0.
        _col = score is not int s ? P.FillStrong : s >= 85 ? P.Success : s >= 60 ? P.Warning : P.Danger;
        _timer.Start();
    }

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width; var h = Bounds.Height;
        var c = new Point(w / 2, h / 2);
        // The 8-pixel inset leaves room for the 9-wide stroke, which spreads 4.5 each side of the
        // radius.
        var r = Math.Min(w, h) / 2 - 8;
        const double th = 9;

        // Track
        ctx.DrawEllipse(null, new Pen(P.B(P.Fill), th), c, r, r);

        // Arc
        var frac = Math.Clamp(_shown, 0, 1);
        if (frac > 0.002)
        {
            double start = -90, sweep = 359.9 * frac;
            var g = new StreamGeometry();
            using (var sc = g.Open())
            {
                double R(double d) => d * Math.PI / 180;
                var p0 = new Point(c.X + r * Math.Cos(R(start)), c.Y + r * Math.Sin(R(start)));
                var p1 = new Point(c.X + r * Math.Cos(R(start + sweep)), c.Y + r * Math.Sin(R(start + sweep)));
                sc.BeginFigure(p0, false);
                // A sweep past half the circle needs the large-arc flag.
                sc.ArcTo(p1, new Size(r, r), 0, frac > .5, SweepDirection.Clockwise);
            }
            ctx.DrawGeometry(null, new Pen(P.B(_col), th) { LineCap = PenLineCap.Round }, g);
        }
        if (_busy)
        {
            double ang = (_spin - 90) * Math.PI / 180;
            ctx.DrawEllipse(P.B(Color.FromArgb(150, _col.R, _col.G, _col.B)), null,
                new Point(c.X + (r - 16) * Math.Cos(ang), c.Y + (r - 16) * Math.Sin(ang)), 3, 3);
        }

        // Number
        var txt = _busy ? $"{(int)Math.Round(_progress * 100)}%" : _score is int ? ((int)Math.Round(_shown * 100)).ToString() : "–";
        // While scanning the label is the live percent; after Final it is the eased fraction times
        // 100, so it counts up to 72 for a score of 72, and a null score shows a dash.
        var t = new FormattedText(txt, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(GetValue(TextElement.FontFamilyProperty), FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            _busy ? 22 : 40, P.B(_busy ? P.Text2 : _score is null ? P.Text3 : _col));
        ctx.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2));
    }
}
