/*
 * Draws one rounded bar per value over a grey track, with labels below and the number shown above
 * one highlighted bar. SetData scales values so the largest becomes 1 and starts a 16 ms timer.
 * Each tick eases the shown heights toward those targets and repaints, and the timer stops once
 * every bar has arrived.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>Bar chart drawn with the theme's colours, end-aligned and animated toward each new height.</summary>
public class BarChart : Control
{
    /// <summary>
    /// _shown and _target hold fractions in 0..1 and have equal length after SetData; _values keeps
    /// the raw numbers for the value label.
    /// </summary>
    double[] _values = Array.Empty<double>();
    double[] _shown = Array.Empty<double>();
    double[] _target = Array.Empty<double>();
    string[] _labels = Array.Empty<string>();
    readonly DispatcherTimer _anim;

    public Avalonia.Media.Color BarColor { get; set; } = P.Accent;
    public Func<double, string> Format { get; set; } = v => v.ToString("0");
    public int Highlight { get; set; } = -1;   // index of the "current" bar; -1 = last

    public BarChart()
    {
        Height = 170;
        _anim = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) =>
        {
            var moving = false;
            for (var i = 0; i < _shown.Length; i++)
            {
                var d = _target[i] - _shown[i];
                // Each tick closes 16% of the remaining gap, e.g. 0 → 0.16 → 0.294 toward 1, and
                // snaps within 0.0005 so the timer can stop.
                if (Math.Abs(d) > 0.0005) { _shown[i] += d * 0.16; moving = true; }
                else _shown[i] = _target[i];
            }
            InvalidateVisual();
            if (!moving) StopAnim();
        });
    }

    void StopAnim() => _anim.Stop();

    public void SetData(double[] values, string[] labels)
    {
        // The 1e-9 floor keeps the division finite for all-zero or empty input; otherwise [2, 4,
        // 8] becomes [0.25, 0.5, 1].
        var max = Math.Max(1e-9, values.DefaultIfEmpty(0).Max());
        var newTarget = values.Select(v => v / max).ToArray();
        if (_shown.Length != newTarget.Length) _shown = new double[newTarget.Length];   // first load / range change
        // otherwise the bars keep their current heights and animate toward the new ones
        _target = newTarget;
        _labels = labels;
        _values = values;
        _anim.Start();
    }

    public override void Render(DrawingContext ctx)
    {
        using var _ = FlowDirection == FlowDirection.RightToLeft
            ? ctx.PushTransform(Avalonia.Matrix.CreateScale(-1, 1) * Avalonia.Matrix.CreateTranslation(Bounds.Width, 0))
            : (IDisposable?)null;
        var n = _shown.Length;
        if (n == 0) return;
        var w = Bounds.Width;
        // 22 px at the bottom hold the labels, and 18 px at the top leave room for the value text
        // above a full bar.
        var chartH = Bounds.Height - 22;
        var slot = w / n;
        // Bars take 62% of their slot, clamped to 3..26 px; e.g. 300 px across 30 values gives 10
        // px slots and 6.2 px bars.
        var barW = Math.Max(3, Math.Min(26, slot * 0.62));
        // With more than 14 bars only every fifth and the last are labelled.
        var labelEvery = n > 14 ? 5 : 1;

        // bars
        for (var i = 0; i < n; i++)
        {
            var x = i * slot + (slot - barW) / 2;
            var h = Math.Max(3, _shown[i] * (chartH - 18));
            var highlighted = i == (Highlight < 0 ? n - 1 : Highlight);
            var color = highlighted ? BarColor : P.Lerp(BarColor, P.Surface, 0.45);
            ctx.DrawRectangle(P.B(P.Fill), null, new RoundedRect(new Avalonia.Rect(x, 18, barW, chartH - 18), barW / 2.6));  // track
            ctx.DrawRectangle(P.B(color), null, new RoundedRect(new Avalonia.Rect(x, chartH - h, barW, h), barW / 2.6));

            if (i % labelEvery == 0 || i == n - 1)
            {
                var t = new FormattedText(_labels.ElementAtOrDefault(i) ?? "", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this)), 10.5, P.B(highlighted ? P.Text : P.Text3));
                ctx.DrawText(t, new Avalonia.Point(x + barW / 2 - t.Width / 2, chartH + 5));
            }
            if (highlighted && _values.Length > i)
            {
                var t = new FormattedText(Format(_values[i]), System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this)), 11, P.B(P.Text));
                // Centred on the bar but clamped inside the control's width and kept below the top
                // edge.
                ctx.DrawText(t, new Avalonia.Point(Math.Clamp(x + barW / 2 - t.Width / 2, 0, Math.Max(0, w - t.Width)), Math.Max(0, chartH - h - 16)));
            }
        }
    }
}
