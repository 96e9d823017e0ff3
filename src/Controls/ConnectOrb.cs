using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.VisualTree;
using v2rayN.Desktop.Velrelor.Services;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>Connect button: a disc with a soft halo, a rotating ring arc while connecting or
/// disconnecting, expanding rings once connected, and a power glyph in the centre. Colours
/// come from <see cref="P"/>. Raises <see cref="Clicked"/> when a press is released.</summary>
public class ConnectOrb : Control
{
    ConnPhase _phase;
    readonly DispatcherTimer _timer;
    DateTime _t0 = DateTime.Now;       // constant time base for the orb animation
    DateTime _phaseAt = DateTime.Now;
    /// <summary>
    /// _press is the disc scale: 1 at rest, 0.93 pressed. _fill runs from 0 (off) to 1 (any other
    /// phase).
    /// </summary>
    double _press = 1, _pressTarget = 1, _fill;
    // Spring driving the press scale: it settles with a subtle overshoot.
    double _pressVel;
    bool _hover, _pressed;

    public event Action? Clicked;

    public ConnectOrb()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Step());
        AttachedToVisualTree += (_, e) => { Kick(); e.Root.PropertyChanged += OnRootChanged; };
        DetachedFromVisualTree += (_, e) => { _timer.Stop(); e.Root.PropertyChanged -= OnRootChanged; };
        // Capturing the pointer keeps the release coming here even if it leaves the disc.
        PointerPressed += (_, e) => { Kick(); _pressTarget = 0.93; _pressed = true; e.Pointer.Capture(this); };
        // Clicked fires only for a release over the orb that follows a press on it.
        PointerReleased += (_, e) => { _pressTarget = 1; if (_pressed && new Rect(Bounds.Size).Contains(e.GetPosition(this))) Clicked?.Invoke(); _pressed = false; e.Pointer.Capture(null); };
        PointerEntered += (_, _) => { _hover = true; Kick(); };
        PointerExited += (_, _) => { _hover = false; if (!_pressed) _pressTarget = 1; };
    }

    // Step stops the timer while the window is hidden; it starts again when the window shows.
    void OnRootChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty) Kick();
    }

    public ConnPhase Phase
    {
        get => _phase;
        set { if (_phase == value) return; _phase = value; _phaseAt = DateTime.Now; Kick(); }
    }

    void Step()
    {
        // Fixed-step Euler with ω = √700 ≈ 26.5 rad/s and damping ratio 32.86 / (2·26.5) ≈ 0.62.
        // That ratio is underdamped, which gives the overshoot. The step stays 0.016 even at the
        // 33 ms interval.
        const double dt = 0.016, k = 700, damping = 32.86;
        var accel = k * (_pressTarget - _press) - damping * _pressVel;
        _pressVel += accel * dt;
        _press += _pressVel * dt;
        var targetFill = _phase == ConnPhase.Off ? 0d : 1d;
        // Each tick closes 12% of the gap toward the target.
        _fill += (targetFill - _fill) * 0.12;
        InvalidateVisual();
        // Stop the timer once the press spring and the fill have settled and the phase window
        // (3.5 s while connected, 0.8 s otherwise) has elapsed; Connecting / Disconnecting keep
        // animating the rotating ring.
        var idle = Math.Abs(_pressTarget - _press) < 0.001 && Math.Abs(_pressVel) < 0.01 && Math.Abs(targetFill - _fill) < 0.002;
        var settled = idle && (DateTime.Now - _phaseAt).TotalSeconds > (_phase == ConnPhase.On ? 3.5 : 0.8);
        // Also stop while the window isn't visible at all (minimized/hidden to tray).
        var top = TopLevel.GetTopLevel(this);
        // The pattern covers only Off/On/Failed, so Connecting and Disconnecting keep the timer
        // running until the window is hidden. Hovering also keeps it running.
        if ((settled && _phase is ConnPhase.Off or ConnPhase.On or ConnPhase.Failed && !_hover) || (top is not null && !top.IsVisible))
        {
            // Snap the press to its target so the last frame is drawn at rest.
            _press = _pressTarget; _timer.Stop(); InvalidateVisual();
        }
        // Drop to 30fps once settled while connected; everything else runs at 60fps.
        _timer.Interval = _phase == ConnPhase.On && settled && !_hover ? TimeSpan.FromMilliseconds(33) : TimeSpan.FromMilliseconds(16);
    }

    /// <summary>Restart the timer (no-op while one is already running or the orb is not attached),
    /// so the orb repaints at least once more.</summary>
    public void Kick()
    {
        if (!_timer.IsEnabled && this.IsAttachedToVisualTree()) _timer.Start();
    }

    /// <summary>
    /// Always requests 220×220, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(220, 220);

    Avalonia.Media.Color PhaseColor => _phase switch
    {
        ConnPhase.On => P.Success,
        ConnPhase.Failed => P.Danger,
        ConnPhase.Disconnecting => P.Text3,
        _ => P.Accent,
    };

    public override void Render(DrawingContext ctx)
    {
        using var _ = FlowDirection == FlowDirection.RightToLeft
            ? ctx.PushTransform(Avalonia.Matrix.CreateScale(-1, 1) * Avalonia.Matrix.CreateTranslation(Bounds.Width, 0))
            : (IDisposable?)null;
        var t = (DateTime.Now - _t0).TotalSeconds;
        var phaseT = (DateTime.Now - _phaseAt).TotalSeconds;
        var center = new Avalonia.Point(Bounds.Width / 2, Bounds.Height / 2);
        // A short horizontal shake right after a failure.
        var shake = _phase == ConnPhase.Failed && phaseT < 0.5
            ? Math.Sin(phaseT * 50) * 8 * (1 - phaseT / 0.5) : 0;
        center = center.WithX(center.X + shake);
        // The 18 px margin leaves room for the spinner arc at r + 9 with its 4 px pen.
        var r = Math.Min(Bounds.Width, Bounds.Height) / 2 - 18;    // disc
        var scale = _press * (_hover ? 1.015 : 1.0);
        var col = PhaseColor;

        // Connected rings: three staggered rings expanding with fading opacity from the disc,
        // drawn only while the timer is running.
        if (_phase == ConnPhase.On && _timer.IsEnabled)
        {
            for (var i = 0; i < 3; i++)
            {
                // Each ring cycles every 1/0.45 ≈ 2.2 s, offset by a third. It grows to 1.32·r
                // while its opacity drops from 0.35 to 0.
                var age = ((t * 0.45) + i / 3.0) % 1.0;   // 0 at rest → 1 expanded
                var rr = r * (1 + age * 0.32);
                ctx.DrawEllipse(null, new Avalonia.Media.Pen(P.B(col, 0.35 * (1 - age)), 2), center, rr, rr);
            }
        }

        // Outer bloom (soft radial glow behind the disc).
        var glow = _phase switch { ConnPhase.On => _timer.IsEnabled ? 0.28 + 0.08 * Math.Sin(t * 2.2) : 0.3, ConnPhase.Connecting => 0.22, ConnPhase.Failed => 0.25, _ => 0.13 };
        var halo = new RadialGradientBrush();
        halo.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb((byte)(glow * 255), col.R, col.G, col.B), 0));
        halo.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(0, col.R, col.G, col.B), 1));
        ctx.DrawEllipse(halo, null, center, r * 1.45, r * 1.45);

        // Scaling happens about the centre: translate to the origin, scale, translate back. The
        // halo and rings drawn above are not scaled.
        using (ctx.PushTransform(Avalonia.Matrix.CreateTranslation(-center.X, -center.Y) *
                                 Avalonia.Matrix.CreateScale(scale, scale) *
                                 Avalonia.Matrix.CreateTranslation(center.X, center.Y)))
        {
            // Disc fill: dark neutral when off, blending toward the phase colour as it fills.
            var discTop = P.Lerp(Avalonia.Media.Color.Parse("#1B1B1F"), P.Lerp(col, Avalonia.Media.Colors.White, 0.12), _fill);
            var discBottom = P.Lerp(Avalonia.Media.Color.Parse("#141417"), P.Lerp(col, Avalonia.Media.Colors.Black, 0.25), _fill);
            var fillGrad = new LinearGradientBrush { StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative) };
            fillGrad.GradientStops.Add(new GradientStop(discTop, 0));
            fillGrad.GradientStops.Add(new GradientStop(discBottom, 1));
            // When off, the outline sits at least 45% toward the accent; in other phases it
            // follows 60% of the fill.
            ctx.DrawEllipse(fillGrad, new Avalonia.Media.Pen(P.B(P.Lerp(Avalonia.Media.Color.Parse("#2A2A30"), col, Math.Max(_phase == ConnPhase.Off ? 0.45 : 0.0, _fill * 0.6))),
                _phase == ConnPhase.Off ? 2 : 1.5), center, r, r);

            // Rotating ring arc while connecting or disconnecting.
            if (_phase is ConnPhase.Connecting or ConnPhase.Disconnecting)
            {
                // The arc turns 300°/s (one turn per 1.2 s) and its sweep breathes between 20° and
                // 120°. The second arc trails opposite it.
                var spinAngle = (t * 300) % 360;
                var sweep = 70 + 50 * Math.Sin(t * 3);
                DrawArc(ctx, center, r + 9, spinAngle, sweep, new Avalonia.Media.Pen(P.B(col), 4, lineCap: PenLineCap.Round));
                DrawArc(ctx, center, r + 9, spinAngle + 180, sweep * 0.4, new Avalonia.Media.Pen(P.B(col, 0.4), 4, lineCap: PenLineCap.Round));
            }

            // Core glyph: a power symbol (open ring with a vertical stroke through its gap).
            var iconCol = _fill > 0.5 ? Avalonia.Media.Colors.White :
                P.Lerp(_phase == ConnPhase.Off ? P.Lerp(Avalonia.Media.Color.Parse("#B4B4BD"), P.Accent, 0.7) : Avalonia.Media.Color.Parse("#B4B4BD"), Avalonia.Media.Colors.White, _fill * 2);
            var glyphPen = new Avalonia.Media.Pen(P.B(iconCol), 7, lineCap: PenLineCap.Round);
            var gr = r * 0.34;   // ring radius
            // Starting 32° past top and sweeping 296° leaves a 64° gap centred at the top, where
            // the stroke passes.
            DrawArc(ctx, center, gr, 32.0, 296.0, glyphPen);
            ctx.DrawLine(glyphPen, new Avalonia.Point(center.X, center.Y - gr - 6), new Avalonia.Point(center.X, center.Y - gr * 0.25));
        }
    }

    static void DrawArc(DrawingContext ctx, Avalonia.Point c, double r, double startDeg, double sweepDeg, Avalonia.Media.Pen pen)
    {
        // Subtracting 90 puts 0° at twelve o'clock. With y pointing down, angles grow clockwise.
        double Rad(double d) => (d - 90) * Math.PI / 180;
        var a = Rad(startDeg);
        var b = Rad(startDeg + sweepDeg);
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(new Avalonia.Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)), false);
            gc.ArcTo(new Avalonia.Point(c.X + r * Math.Cos(b), c.Y + r * Math.Sin(b)), new Avalonia.Size(r, r), 0,
                sweepDeg > 180, SweepDirection.Clockwise);
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geo);
    }
}
