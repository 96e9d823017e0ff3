using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace v2rayN.Desktop.Velrelor.Controls;

/// <summary>
/// Apple segmented control for short labels, with a softly shadowed thumb
/// that slides between positions — the bit that makes a picker feel *alive*.
/// Pure controls: a grid with the thumb (width = 1/n, slid via transition)
/// underneath a uniform row of labels.
/// </summary>
public class SlideSegmented : Border
{
    public int Selected { get; private set; }
    private readonly Border _thumb;
    private readonly Grid _grid = new();
    private readonly List<TextBlock> _labels = new();
    private readonly Action<int> _pick;

    public SlideSegmented(string[] labels, int selected, Action<int> pick)
    {
        _pick = pick;
        // Not range-checked against labels; the thumb is placed at this index as given.
        Selected = selected;
        Background = P.B(P.Fill);
        CornerRadius = Ui.RCtl;
        Padding = new Thickness(3);

        // The thumb
        _thumb = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = P.B(P.Raised),
            HorizontalAlignment = HorizontalAlignment.Left,
            BoxShadow = BoxShadows.Parse("0 2 8 0 #40000000"),                 // the one Apple shadow — earns its keep
            RenderTransform = TransformOperations.Parse("translateX(0px)"),    // set once; animate, never re-layout
            Transitions = new Transitions { new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(260), Easing = new CubicEaseOut() } },
        };

        var cells = new UniformGrid { Rows = 1 };
        for (int i = 0; i < labels.Length; i++)
        {
            // Per-iteration copy, so each handler selects its own index.
            int idx = i;
            var tb = new TextBlock { Text = labels[i], FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _labels.Add(tb);
            // The transparent background makes the whole padded cell hit-testable, not only the
            // text.
            var hit = new Border { Padding = new Thickness(10, 7), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = tb };
            hit.PointerReleased += (_, _) => Select(idx, true);
            cells.Children.Add(hit);
        }
        _grid.Children.Add(_thumb);                 // thumb first, so it sits under the labels
        _grid.Children.Add(cells);
        Child = _grid;

        // Resizing re-places the thumb instantly instead of sliding it.
        _grid.SizeChanged += (_, _) => Place(animate: false);
        Paint();
    }

    public void Select(int i, bool notify)
    {
        // Tapping the current segment does nothing; a silent call always repaints and re-places.
        if (i == Selected && notify) return;
        Selected = i; Paint(); Place(animate: true);
        if (notify) _pick(i);
    }

    private void Paint()
    {
        for (int i = 0; i < _labels.Count; i++)
        {
            bool on = i == Selected;
            _labels[i].FontWeight = on ? FontWeight.SemiBold : FontWeight.Medium;
            _labels[i].Foreground = P.B(on ? P.Text : P.Text2);
        }
    }

    private void Place(bool animate)
    {
        // Max(1) guards an empty label list. Before the first layout the width is 0, and placement
        // waits for SizeChanged.
        double w = _grid.Bounds.Width / Math.Max(1, _labels.Count);
        if (w <= 0) return;
        _thumb.Width = w;
        // The thumb is 1/n of the grid: 300 px with three labels gives w = 100, and index 2 sits
        // at x = 200.
        double x = w * Selected;
        if (!animate)
        {
            // snap without re-triggering the transition
            var tr = _thumb.Transitions;
            // With transitions detached the transform jumps; they are restored for later
            // selections.
            _thumb.Transitions = null;
            _thumb.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translateX({x:0.##}px)"));
            _thumb.Transitions = tr;
            return;
        }
        _thumb.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translateX({x:0.##}px)"));
    }
}
