/*
 * Draws a small ring that shows either an indeterminate spinning arc or a determinate arc easing
 * toward Value. After Done, it plays a completion gesture in which the arc closes, a disc grows
 * and a check or cross strokes in. A 16ms timer runs Step, which advances the shown fraction and
 * the completion clock, and Render reads that state each frame. Kick restarts the timer after any
 * change, and Step stops it once the gesture has settled or the ring is hidden.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>
/// A tiny Apple-feel progress indicator. Busy → softly pulsing arc. Done →
/// the arc completes, the circle fills in and a checkmark (or an "x")
/// draws through — a 420ms gesture, not an animated GIF. 60fps while it
/// animates, then the timer stops.
/// </summary>
public class ProgressRing : Control
{
    public enum St { Busy, Ok, Fail }

    private St _st;
    private double? _target;   // null ⇒ indeterminate
    private double _shown, _doneProgress;
    private DateTime _t0, _doneAt;
    private readonly DispatcherTimer _timer;

    public Color Tint { get; set; } = P.Accent;
    public double Stroke { get; set; } = 2.4;

    public ProgressRing(double size = 18)
    {
        Width = Height = size;
        IsHitTestVisible = false;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Step());
        // Ticks only while in the visual tree; detaching always stops the timer. A ring that was
        // hidden (Step stops it then) starts again with the layout pass that shows it.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        LayoutUpdated += (_, _) => { if (IsEffectivelyVisible) Kick(); };
    }

    /// <summary>0..1, or null for the ambiguous sweep.</summary>
    public double? Value
    {
        get => _target;
        set { _target = value is { } v ? Math.Clamp(v, 0, 1) : null; Kick(); }
    }

    public St State => _st;
    /// <summary>
    /// Ignored unless Busy, so a repeated Done does not restart the 420ms clock; a null Value
    /// becomes 1.
    /// </summary>
    public void Done(bool ok) { if (_st != St.Busy) return; _st = ok ? St.Ok : St.Fail; _doneAt = DateTime.Now; _target ??= 1; Kick(); }
    /// <summary>
    /// Returns to the indeterminate Busy state with an empty arc, so Done can run again.
    /// </summary>
    public void Reset()      { _st = St.Busy; _doneProgress = 0; _target = null; _shown = 0; Kick(); }

    /// <summary>
    /// Starts only while attached, so changes made off-tree don't tick; the attach handler starts
    /// it later.
    /// </summary>
    private void Kick() { if (!_timer.IsEnabled && this.IsAttachedToVisualTree()) _timer.Start(); }

    private void Step()
    {
        double goal = _st != St.Busy ? 1 : _target ?? 0;
        // Each tick closes 14% of the remaining gap, so moving from 0 toward 1 reads 0.14, then
        // 0.26, then 0.36.
        _shown += (goal - _shown) * 0.14;                                      // exponential settle — feels alive
        if (_st != St.Busy) _doneProgress = Math.Min(1, (DateTime.Now - _doneAt).TotalSeconds / 0.42);
        InvalidateVisual();
        // Stops only after the 420ms gesture has finished and the arc is within 0.002 of full.
        if (_st != St.Busy && _doneProgress >= 1 && Math.Abs(goal - _shown) < 0.002) _timer.Stop();
        if (!IsEffectivelyVisible) _timer.Stop();
    }

    /// <summary>
    /// Cubic ease-out, fast first and soft at the end; Ease(0.5) is 0.875.
    /// </summary>
    private static double Ease(double x) => 1 - Math.Pow(1 - x, 3);

    public override void Render(DrawingContext dc)
    {
        double s = Math.Min(Bounds.Width, Bounds.Height);
        if (s <= 0) return;
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // Insets by half the stroke plus half a pixel so the stroke stays inside the bounds: size
        // 18 with stroke 2.4 gives 9 - 1.2 - 0.5 = 7.3.
        double r = s / 2 - Stroke / 2 - 0.5;
        var tint = _st == St.Ok ? P.Success : _st == St.Fail ? P.Danger : Tint;

        // Track
        dc.DrawEllipse(null, new Pen(P.B(tint, 0.18), Stroke), c, r, r);

        double t = (DateTime.Now - _t0).TotalSeconds;
        double start, sweep;
        if (_st == St.Busy && _target is null)                                 // ambiguous: floating arc
        {
            // The arc head turns 324 degrees per second while its length swings between 70 and 230
            // degrees.
            start = t * 360 * 0.9 % 360; sweep = 70 + 160 * (0.5 + 0.5 * Math.Sin(t * 2.6));
        }
        else { start = -90; sweep = 359.9 * _shown; }
        if (sweep > 0.5) dc.DrawGeometry(null, new Pen(P.B(tint), Stroke) { LineCap = PenLineCap.Round }, Arc(c, r, start, sweep));

        if (_st == St.Busy) return;

        // Done: circle fills in, then the glyph draws
        double d = Ease(_doneProgress);
        dc.DrawEllipse(P.B(tint, 0.16 * d), null, c, r * d, r * d);
        var ink = new Pen(P.B(tint), Stroke * 0.95) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var g = new StreamGeometry();
        using (var sc = g.Open())
        {
            if (_st == St.Ok)
            {
                var p1 = new Point(c.X - r * .42, c.Y + r * .02);
                var p2 = new Point(c.X - r * .10, c.Y + r * .34);
                var p3 = new Point(c.X + r * .45, c.Y - r * .30);
                sc.BeginFigure(p1, false);
                // The short stroke of the check takes the first 40% of d and the long stroke the
                // rest; at d = 0.7 the long stroke is half drawn.
                if (d < .4) sc.LineTo(Lerp(p1, p2, d / .4));
                else { sc.LineTo(p2); sc.LineTo(Lerp(p2, p3, (d - .4) / .6)); }
            }
            else
            {
                double q = r * .36;
                sc.BeginFigure(new Point(c.X - q, c.Y - q), false);
                // One diagonal draws over d 0..0.5 and the other over 0.5..1, so at d = 0.75 the
                // second is half drawn.
                sc.LineTo(Lerp(new Point(c.X - q, c.Y - q), new Point(c.X + q, c.Y + q), Math.Min(1, d * 2)));
                if (d > .5) { sc.BeginFigure(new Point(c.X + q, c.Y - q), false); sc.LineTo(Lerp(new Point(c.X + q, c.Y - q), new Point(c.X - q, c.Y + q), (d - .5) * 2)); }
            }
        }
        dc.DrawGeometry(null, ink, g);
    }

    private static Point Lerp(Point a, Point b, double f) => new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);

    private static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
    {
        double R(double d) => d * Math.PI / 180;
        var a = new Point(c.X + r * Math.Cos(R(startDeg)), c.Y + r * Math.Sin(R(startDeg)));
        var b = new Point(c.X + r * Math.Cos(R(startDeg + sweepDeg)), c.Y + r * Math.Sin(R(startDeg + sweepDeg)));
        var g = new StreamGeometry();
        using var s = g.Open();
        s.BeginFigure(a, false);
        // The large-arc flag is needed once the sweep passes 180 degrees, or the short way round
        // would be drawn.
        s.ArcTo(b, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise);
        return g;
    }
}
