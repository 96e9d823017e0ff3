using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;

namespace v2rayN.Desktop.Velrelor.Themes;

public static class SatraUi
{
    public const string Version = "1.9.0";

    /// <summary>
    /// The styles for the "velrelor" class that Ui.Btn, IconBtn, Input and Switch add: the
    /// backgrounds Ui sets stay through hover, press and focus instead of the Fluent theme's, and
    /// the switch takes the palette. Add once, after the Fluent theme, to the application's styles.
    /// </summary>
    public static Styles Styles()
    {
        // Triggered (:not(:disabled)) so they outrank the theme's :pointerover/:pressed/:focus.
        Selector On<T>(Selector? x) where T : Control => x.OfType<T>().Class("velrelor").Not(y => y.Class(":disabled"));
        Style Part<T, TPart>(string name, params (AvaloniaProperty P, object V)[] set) where T : Control where TPart : Control
        {
            var s = new Style(x => On<T>(x).Template().OfType<TPart>().Name(name));
            foreach (var (p, v) in set) s.Setters.Add(new Setter(p, v));
            return s;
        }
        TemplateBinding Of(AvaloniaProperty p) => new(p);
        return new Styles
        {
            Part<Button, ContentPresenter>("PART_ContentPresenter",
                (ContentPresenter.BackgroundProperty, Of(TemplatedControl.BackgroundProperty)),
                (ContentPresenter.ForegroundProperty, Of(TemplatedControl.ForegroundProperty)),
                (ContentPresenter.BorderBrushProperty, Of(TemplatedControl.BorderBrushProperty))),
            Part<TextBox, Border>("PART_BorderElement",
                (Border.BackgroundProperty, Of(TemplatedControl.BackgroundProperty)),
                (Border.BorderBrushProperty, Of(TemplatedControl.BorderBrushProperty)),
                (Border.BorderThicknessProperty, Of(TemplatedControl.BorderThicknessProperty))),
            Part<ToggleSwitch, Border>("OuterBorder",
                (Border.BackgroundProperty, P.B(P.FillStrong)), (Border.BorderBrushProperty, P.B(P.Separator))),
            Part<ToggleSwitch, Border>("SwitchKnobBounds",
                (Border.BackgroundProperty, P.B(P.Accent)), (Border.BorderBrushProperty, P.B(P.Accent))),
            Part<ToggleSwitch, Ellipse>("SwitchKnobOff", (Shape.FillProperty, P.B(P.Text2))),
            Part<ToggleSwitch, Ellipse>("SwitchKnobOn", (Shape.FillProperty, Brushes.White)),
        };
    }
}
