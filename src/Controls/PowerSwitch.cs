/*
 * A custom-drawn Avalonia control that shows a connection phase as a sliding pill switch, with a
 * label and a sub-label laid out beside the thumb. Setting Phase recolours the text, moves the
 * text block and calls Kick. Kick starts a 16 ms render-priority timer whose Step advances spring
 * values for thumb position and press scale, plus an eased tint. Step stops the timer once
 * everything has settled, the phase is not a transition, and the post-change hold time has passed,
 * or at once if the host window is hidden. Render combines those fields with wall-clock time to
 * draw the body, sweep, thumb, spinner and glyph. Pointer and keyboard input only raise Clicked;
 * the host decides the new Phase.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using v2rayN.Desktop.Velrelor.Services;
using static v2rayN.Desktop.Velrelor.P;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>
/// The hero connection control: a physical two-state switch integrated with the state label — soft
/// ring, subtle drop shadow, smooth thumb slide, sweep and spinner while connecting, gentle
/// failure shake. State lives directly on the switch. Right = on, left = off.
/// </summary>
public class PowerSwitch : Control
{
    ConnPhase _phase = ConnPhase.Off;
    readonly DispatcherTimer _timer;
    /// <summary>
    /// _t0 is fixed at construction and clocks the continuous effects (pulse, sweep, spinner);
    /// _phaseAt resets on every phase change and drives the failure shake and Step's hold window.
    /// </summary>
    DateTime _t0 = DateTime.Now, _phaseAt = DateTime.Now;

    // animation state mutated by the timer tick
    double _pos, _posVel;   // 0 = off (left) → 1 = on (right), damped spring feel
    double _tint;           // accent tint 0..1, eased
    /// <summary>
    /// Press scale factor: 1 at rest, pulled toward 0.97 while the pointer is down.
    /// </summary>
    double _press = 1, _pressVel, _pressTarget = 1; // press squash (spring)
    bool _hover, _pressed;

    readonly TextBlock _label, _sub;
    readonly StackPanel _text;

    /// <summary>
    /// Thumb diameter is the height minus 6 px padding top and bottom, e.g. 68 → 56; Render and
    /// ArrangeOverride use the same formula.
    /// </summary>
    public double Thumb => Bounds.Height - 12;
    public event System.Action? Clicked;

    public PowerSwitch()
    {
        _label = new TextBlock { FontSize = 15.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _sub = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = B(Text3) };
        Cursor = new Cursor(StandardCursorType.Hand);
        Width = 268; Height = 68;
        _label.TextTrimming = _sub.TextTrimming = TextTrimming.CharacterEllipsis;
        _text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { _label, _sub } };
        VisualChildren.Add(_text);
        LogicalChildren.Add(_text);
        // The timer is created stopped; only Kick starts it, and only while attached.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Step());

        AttachedToVisualTree += (_, _) => Kick();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        // Capture makes the release arrive here even after the pointer leaves, so the press state
        // always resets; a release off the switch clicks nothing.
        PointerPressed += (_, e) => { _pressTarget = 0.97; _pressed = true; e.Pointer.Capture(this); Kick(); };
        PointerReleased += (_, e) =>
        {
            // A release counts as a click only if the press began on this control and the release
            // point, in local coordinates, is inside its bounds.
            _pressTarget = 1; if (_pressed && new Rect(Bounds.Size).Contains(e.GetPosition(this))) Clicked?.Invoke();
            _pressed = false; e.Pointer.Capture(null); Kick();
        };
        PointerEntered += (_, _) => { _hover = true; Kick(); };
        PointerExited += (_, _) => { _hover = false; Kick(); };
        Focusable = true;
        GotFocus += (_, _) => InvalidateVisual();
        LostFocus += (_, _) => InvalidateVisual();
        // Keys raise Clicked directly, with no press animation.
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) Clicked?.Invoke(); };
        Apply();
    }

    public bool Compact
    {
        get => !_text.IsVisible;
        set { _text.IsVisible = !value; InvalidateArrange(); }
    }

    public void SetSize(double w, double h)
    {
        Width = w; Height = h;
        // Below 64 px height the label shrinks to 14; below 60 px the sub-label is hidden.
        _label.FontSize = h >= 64 ? 15.5 : 14; _sub.IsVisible = h >= 60;
        InvalidateArrange();
    }

    public ConnPhase Phase
    {
        get => _phase;
        set
        {
            // The early return keeps _phaseAt unchanged, so re-setting the same phase does not
            // restart the shake or the hold window.
            if (_phase == value) return;
            _phase = value; _phaseAt = DateTime.Now;
            Apply(); Kick();
        }
    }

    public void SetText(string label, string sub)
    {
        if (_label.Text != label) _label.Text = label;
        if (_sub.Text != sub) _sub.Text = sub;
        // The automation name follows the main label only.
        AutomationProperties.SetName(this, label);
    }

    /// <summary>
    /// Transition phases park the thumb short of its destination (0.72 or 0.28) while the spinner
    /// runs.
    /// </summary>
    double TargetPos => _phase switch { ConnPhase.On => 1, ConnPhase.Connecting => 0.72, ConnPhase.Disconnecting => 0.28, _ => 0 };
    Color PhaseColor => _phase switch { ConnPhase.On => Success, ConnPhase.Failed => Danger, ConnPhase.Disconnecting => Text3, _ => Accent };

    void Apply()
    {
        _label.Foreground = B(_phase == ConnPhase.On ? Colors.White : _phase == ConnPhase.Failed ? Danger : Text);
        _sub.Foreground = B(_phase == ConnPhase.On ? Color.FromArgb(200, 255, 255, 255) : Text3);
        InvalidateArrange();
    }

    protected override Size MeasureOverride(Size a)
    {
        // text sits beside the switch thumb area
        _text.Measure(new Size(Math.Max(0, Width - Height - 34), Height));
        return new Size(Width, Height);
    }

    protected override Size ArrangeOverride(Size s)
    {
        var thumb = s.Height - 12;
        // On and Connecting place the text at the left, with the thumb heading right; other phases
        // start it right of the thumb, e.g. height 68 → x = 56 + 18 = 74.
        bool wide = _phase is ConnPhase.On or ConnPhase.Connecting;
        double tw = Math.Max(0, s.Width - thumb - 34);
        _text.Arrange(wide ? new Rect(22, 0, tw, s.Height) : new Rect(thumb + 18, 0, tw, s.Height));
        return s;
    }

    // ---- spring animation (semi-implicit Euler) ----
    void Step()
    {
        // A fixed step equal to the timer interval, not measured elapsed time, so late ticks slow
        // the motion.
        const double dt = 0.016;
        // slide spring: stiff enough to settle fast, slightly underdamped for a hint of life
        var k = 170.0; var c = 20.8;
        var force = k * (TargetPos - _pos) - c * _posVel;
        _posVel += force * dt; _pos += _posVel * dt;
        // press spring
        var pk = 700.0; var pc = 32.86;
        var pf = pk * (_pressTarget - _press) - pc * _pressVel;
        _pressVel += pf * dt; _press += _pressVel * dt;
        // tint glow ease toward active
        double targetTint = _phase is not ConnPhase.Off ? 1.0 : 0.0;
        // Each tick closes 10% of the remaining gap, so from 0 the tint reaches ≈0.90 after 22
        // ticks (0.9^22 ≈ 0.10).
        _tint += (targetTint - _tint) * 0.1;
        InvalidateVisual();

        var secs = (DateTime.Now - _phaseAt).TotalSeconds;
        // Keep ticking during transition phases (sweep and spinner are continuous), while any
        // value is unsettled, or within the hold window after a change: 2.4 s for On, 0.7 s
        // otherwise, which covers the 0.45 s shake.
        if (_phase is ConnPhase.Connecting or ConnPhase.Disconnecting
            || Math.Abs(TargetPos - _pos) > 0.001 || Math.Abs(_posVel) > 0.005
            || Math.Abs(_pressTarget - _press) > 0.001 || Math.Abs(targetTint - _tint) > 0.003
            || secs < (_phase == ConnPhase.On ? 2.4 : 0.7))
        {
            // keep animating unless the host window is hidden
            var top = TopLevel.GetTopLevel(this);
            // A hidden window falls through to parking; the timer stays stopped until the next
            // Kick.
            if (top == null || top.IsVisible) return;
        }
        // settle exactly and park
        _pos = TargetPos; _press = _pressTarget;
        _timer.Stop(); InvalidateVisual();
    }

    /// <summary>Wake the animation timer if it is parked.</summary>
    public void Kick()
    {
        // Attaching calls Kick, so a control that was detached while animating resumes.
        if (!_timer.IsEnabled && this.IsAttachedToVisualTree()) _timer.Start();
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        double t = (DateTime.Now - _t0).TotalSeconds;
        var ph = (DateTime.Now - _phaseAt).TotalSeconds;
        // Failure shake: a 38 rad/s sine, 5 px peak, fading linearly to 0 at 0.45 s; e.g. ph = 0.1
        // gives sin(3.8)·5·0.778 ≈ −2.4 px.
        double shake = _phase == ConnPhase.Failed && ph < 0.45 ? Math.Sin(ph * 38) * 5 * (1 - ph / 0.45) : 0;
        var col = PhaseColor;

        // Translate the centre to the origin, scale by press (×1.01 on hover), then translate back
        // plus the shake offset, so scaling is about the centre.
        using var _ = ctx.PushTransform(
            Matrix.CreateTranslation(-w / 2, -h / 2) *
            Matrix.CreateScale(_press * (_hover ? 1.01 : 1.0), _press * (_hover ? 1.01 : 1.0)) *
            Matrix.CreateTranslation(w / 2 + shake, h / 2));

        var r = new Rect(0, 0, w, h);
        double rad = h / 2;

        // focus ring
        if (IsKeyboardFocusWithin)
            ctx.DrawRectangle(null, new Pen(B(Info, 0.85), 2), r.Inflate(3.5), rad + 3.5, rad + 3.5);

        // soft outer glow when active
        if (_tint > 0.02 && _phase == ConnPhase.On)
            ctx.DrawRectangle(B(col, 0.10 * _tint), null, r.Inflate(5), rad + 5, rad + 5);

        // body: dark grey track with a slight accent tint only when active
        var top = Color.Parse("#1D1D22"); var bot = Color.Parse("#151518");
        var tintTop = Lerp(col, Colors.White, 0.10); var tintBot = Lerp(col, Colors.Black, 0.30);
        // Connecting pulses between 0.22 and 0.34 at 3 rad/s; Failed and Disconnecting use fixed
        // amounts; other phases follow the eased _tint.
        double tintAmt = _phase == ConnPhase.Connecting ? 0.28 + 0.06 * Math.Sin(t * 3)
                       : _phase == ConnPhase.Failed ? 0.22
                       : _phase == ConnPhase.Disconnecting ? 0.15 : _tint;
        var bodyBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Lerp(top, tintTop, tintAmt), 0), new GradientStop(Lerp(bot, tintBot, tintAmt), 1) },
        };
        // The border is drawn more strongly toward the phase colour when not Off (0.55 vs 0.35).
        ctx.DrawRectangle(bodyBrush,
            new Pen(B(Lerp(Color.Parse("#2C2C33"), col, _phase == ConnPhase.Off ? 0.35 : 0.55)), 1), r, rad, rad);

        // connect sweep: soft highlight running across the track, continuously
        if (_phase == ConnPhase.Connecting)
        {
            // The sweep centre runs from −60 to w + 60 every 1/0.7 ≈ 1.43 s as a 120 px band; e.g.
            // w = 268, t = 0.5 → 0.35·388 − 60 ≈ 75.8. Clamping keeps the relative gradient points
            // within [−1, 2].
            double sx = ((t * 0.7) % 1) * (w + 120) - 60;
            var sweep = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(Math.Clamp((sx - 60) / w, -1, 2), 0.5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(Math.Clamp((sx + 60) / w, -1, 2), 0.5, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(0, 255, 255, 255), 0), new GradientStop(Color.FromArgb(28, 255, 255, 255), 0.5), new GradientStop(Color.FromArgb(0, 255, 255, 255), 1) },
            };
            ctx.DrawRectangle(sweep, null, r, rad, rad);
        }

        // thumb — a physical pill with a soft drop shadow, sliding horizontally
        double thumbSize = h - 12;
        // _pos 0 centres the thumb 6 px from the left edge and _pos 1 centres it 6 px from the
        // right; e.g. 268×68 gives centres 34 and 234.
        double thumbX = 6 + thumbSize / 2 + _pos * (w - thumbSize - 12);
        var c = new Point(thumbX, h / 2);
        // The shadow is 1 px larger in radius and shifted 2 px down.
        ctx.DrawEllipse(B(Colors.Black, 0.35), null, new Point(c.X, c.Y + 2), thumbSize / 2 + 1, thumbSize / 2 + 1);
        var thumbTop = _phase == ConnPhase.Off ? Color.Parse("#2E2E35") : Color.Parse("#FFFFFF");
        var thumbBot = _phase == ConnPhase.Off ? Color.Parse("#232328") : Color.Parse("#E9E9EE");
        // Stops blend from the dark thumb toward the phase colours by _tint; when Off both ends
        // are the dark colours, so the thumb stays dark.
        var thumbBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Lerp(Color.Parse("#2E2E35"), thumbTop, _tint), 0),
                new GradientStop(Lerp(Color.Parse("#232328"), thumbBot, _tint), 1),
            },
        };
        ctx.DrawEllipse(thumbBrush, new Pen(B(Colors.White, 0.08), 1), c, thumbSize / 2, thumbSize / 2);

        // connecting/disconnecting spinner around the thumb
        if (_phase is ConnPhase.Connecting or ConnPhase.Disconnecting)
        {
            // The spinner is a 90° arc turning at 260°/s just outside the thumb.
            double spinAngle = (t * 260) % 360;
            DrawArc(ctx, c, thumbSize / 2 + 3.5, spinAngle, 90, new Pen(B(col, 0.95), 2.5, lineCap: PenLineCap.Round));
        }

        // power glyph: ⏻ — arc + line, color depends on active state
        var g = new Pen(B(_phase == ConnPhase.Off ? Accent : col), Math.Max(2.4, thumbSize * 0.075), lineCap: PenLineCap.Round);
        // The glyph arc runs from 35° through 290°, leaving a 70° gap centred at the top for the
        // vertical stroke, which starts 3 px above the arc.
        double gr = thumbSize * 0.20;
        DrawArc(ctx, c, gr, 35, 290, g);
        ctx.DrawLine(g, new Point(c.X, c.Y - gr - 3), new Point(c.X, c.Y - gr * 0.2));
    }

    static void DrawArc(DrawingContext ctx, Point c, double r, double startDeg, double sweepDeg, Pen pen)
    {
        // Angles are measured clockwise from 12 o'clock: subtracting 90° moves zero to the top,
        // and screen y grows downward.
        double Rad(double f) => (f - 90) * Math.PI / 180;
        double a0 = Rad(startDeg), a1 = Rad(startDeg + sweepDeg);
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)), false);
            // The large-arc flag follows the sweep, so the 290° glyph arc goes the long way round.
            g.ArcTo(new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geo);
    }
}
