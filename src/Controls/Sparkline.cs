/*
 * Draws a speed history as a smoothed line over a fading fill, on a fixed 60-sample width. Render
 * rebuilds both shapes from the data on each paint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>Combined-speed history line; a flat dashed line at the baseline while there is no data.</summary>
public class Sparkline : Control
{
    double[] _data = Array.Empty<double>();

    public Avalonia.Media.Color LineColor { get; set; } = P.Accent;

    public void SetData(IEnumerable<double> d) { _data = d.ToArray(); InvalidateVisual(); }

    public override void Render(DrawingContext ctx)
    {
        using var _ = FlowDirection == FlowDirection.RightToLeft
            ? ctx.PushTransform(Avalonia.Matrix.CreateScale(-1, 1) * Avalonia.Matrix.CreateTranslation(Bounds.Width, 0))
            : (IDisposable?)null;
        // With fewer than two points or nothing above zero there is no shape, so a faint dashed
        // baseline is drawn instead.
        if (_data.Length < 2 || _data.Max() <= 0)
        {
            ctx.DrawLine(new Avalonia.Media.Pen(P.B(LineColor, 0.35), 1.5, dashStyle: new DashStyle(new[] { 3d, 4 }, 0)),
                new Avalonia.Point(0, Bounds.Height - 1), new Avalonia.Point(Bounds.Width, Bounds.Height - 1));
            return;
        }
        var w = Bounds.Width; var h = Bounds.Height;
        // The floor of 1024 keeps small values low, and 15% headroom keeps the peak off the top: a
        // peak of 2000 gives 2300.
        var max = Math.Max(_data.Max(), 1024) * 1.15;
        // Points are w/59 apart and shifted right so the newest lands at x = w; 30 points span
        // 30·w/59 to w.
        var pts = _data.Select((v, i) => new Avalonia.Point(i * w / 59 + (60 - _data.Length) * w / 59, h - v / max * h)).ToList();

        var line = new StreamGeometry();
        using (var gc = line.Open())
        {
            gc.BeginFigure(pts[0], false);
            for (var i = 1; i < pts.Count; i++)
            {
                var mid = new Avalonia.Point((pts[i - 1].X + pts[i].X) / 2, (pts[i - 1].Y + pts[i].Y) / 2);
                // The previous point is the control point and the curve ends midway to the next,
                // which rounds corners; LineTo then reaches the last point.
                gc.QuadraticBezierTo(pts[i - 1], mid);
            }
            gc.LineTo(pts[^1]);
            gc.EndFigure(false);
        }
        var fill = new StreamGeometry();
        using (var gc = fill.Open())
        {
            gc.BeginFigure(new Avalonia.Point(pts[0].X, h), true);
            foreach (var p in pts) gc.LineTo(p);
            gc.LineTo(new Avalonia.Point(pts[^1].X, h));
            gc.EndFigure(true);
        }
        var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
        grad.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(90, LineColor.R, LineColor.G, LineColor.B), 0));
        grad.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(0, LineColor.R, LineColor.G, LineColor.B), 1));
        // The fill is drawn first so the line sits on top.
        ctx.DrawGeometry(grad, null, fill);
        ctx.DrawGeometry(null, new Avalonia.Media.Pen(P.B(LineColor), 2, lineCap: PenLineCap.Round), line);
    }
}
