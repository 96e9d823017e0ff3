/*
 * Builds the Avalonia controls that pages are put together from: text blocks, stacks, rows, cards,
 * buttons, inputs, bars, switches and grouped list rows, with brushes taken from P.B and the
 * shared corner radii. Direction is steered with the left-to-right mark (U+200E). T lets plain
 * text inherit its parent's direction, while strings that start with the mark, like those from
 * Ltr, Bytes and Speed, stay left-to-right. Pressable and Enter both replace a control's
 * Transitions and drive RenderTransform, so on one control the later call's transitions win.
 * CleanName tidies node names before they are shown.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

namespace v2rayN.Desktop.Velrelor;

/// <summary>Control factories that all draw from the Velrelor palette. Pages assemble from these
/// building blocks (pill buttons, group cards, list rows).</summary>
public static class Ui
{
    public static readonly CornerRadius RCard = new(18);
    public static readonly CornerRadius RCtl = new(12);
    public static readonly CornerRadius RPill = new(999);
    /// <summary>A hand cursor, made on each read so no cursor is built before the platform is up.</summary>
    public static Cursor Hand => new(StandardCursorType.Hand);

    // Panel info appended to node names (traffic and expiry markers) is stripped from the display name.
    private static readonly Regex PanelInfo = new(
        @"\s*[|\-–]?\s*(?:\u23F3|\uD83D\uDCCA|\u231B)[^|]*",
        RegexOptions.Compiled);

    /// <summary>
    /// Removes each match of PanelInfo, which runs from an optional separator and one of the marker
    /// characters up to the next '|', then trims trailing separators. If nothing is left, the
    /// trimmed original is returned, so a name made only of markers still shows. Null or empty
    /// input gives "".
    /// </summary>
    public static string CleanName(string? s) => string.IsNullOrEmpty(s) ? ""
        : PanelInfo.Replace(s, "").Trim().TrimEnd('|', '-', '–', ' ') is { Length: > 0 } c ? c : s.Trim();

    /// <summary>
    /// Wrapping text is never trimmed; single-line text ends in an ellipsis when it runs out of
    /// room.
    /// </summary>
    public static TextBlock T(string text, double size = 14, FontWeight weight = FontWeight.Normal,
        Color? color = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        // Text marked with a leading LRM always reads left-to-right; everything else inherits its parent's direction.
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = P.B(color ?? P.Text),
            TextWrapping = wrap,
            TextTrimming = wrap == TextWrapping.NoWrap ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            FlowDirection = text.StartsWith('\u200E') ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
        };
        // Inherit must run after the initializer, because the initializer always sets a direction
        // explicitly.
        return t.Inherit(text);
    }

    /// <summary>
    /// Clearing the local value, rather than assigning LeftToRight, lets the parent's FlowDirection
    /// flow through again.
    /// </summary>
    private static TextBlock Inherit(this TextBlock t, string text)
    {
        if (!text.StartsWith('\u200E'))
        {
            t.ClearValue(Visual.FlowDirectionProperty);
        }
        return t;
    }

    /// <summary>Ping/byte/speed stat: always read left-to-right.</summary>
    public static TextBlock Num(TextBlock t)
    {
        // This overrides any direction T chose, including an inherited one.
        t.FlowDirection = FlowDirection.LeftToRight;
        // Under L.Rtl the number is pushed to the right edge, so it lines up with the
        // right-to-left text around it while its digits still read left-to-right.
        if (L.Rtl) t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    public static TextBlock Title(string text) => T(text, 30, FontWeight.Bold);

    /// <summary>"Speed / Status" eyebrow above a card – the all-caps gray marker.</summary>
    public static TextBlock Section(string text) => T(text.ToUpperInvariant(), 11.5, FontWeight.SemiBold, P.Text3);

    /// <summary>
    /// Captions wrap, unlike the other text helpers, which keep to one line.
    /// </summary>
    public static TextBlock Caption(string text, Color? c = null)
        => T(text, 12.5, color: c ?? P.Text2, wrap: TextWrapping.Wrap);

    /// <summary>
    /// When no padding is given, the default is 18 horizontal and 16 vertical.
    /// </summary>
    public static Border Card(Control child, Thickness? pad = null, Color? bg = null) => new()
    {
        Background = P.B(bg ?? P.Surface),
        CornerRadius = RCard,
        Padding = pad ?? new Thickness(18, 16),
        Child = child,
        BoxShadow = BoxShadows.Parse("0 6 24 0 #33000000"),
    };

    /// <summary>
    /// Children are added in argument order, top to bottom.
    /// </summary>
    public static StackPanel V(double spacing, params Control[] kids)
    {
        var sp = new StackPanel { Spacing = spacing };
        foreach (var k in kids) sp.Children.Add(k);
        return sp;
    }

    public static StackPanel H(double spacing, params Control[] kids)
    {
        // Centering vertically lines up mixed-height children, such as an icon next to text.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (var k in kids) sp.Children.Add(k);
        return sp;
    }

    /// <summary>
    /// The left control fills the "*" column, and the right one takes only the width it needs. Both
    /// passed controls are changed in place: their VerticalAlignment, and the right one's Margin,
    /// are overwritten.
    /// </summary>
    public static Grid Row(Control left, Control? right = null, double gap = 12)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        left.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(left);
        if (right is not null)
        {
            right.VerticalAlignment = VerticalAlignment.Center;
            // The gap is a left margin on the right control, so without a right control no space
            // is reserved.
            right.Margin = new Thickness(gap, 0, 0, 0);
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
        }
        return g;
    }

    /// <summary>
    /// Text starting with the left-to-right mark always lays out left-to-right. Other text follows
    /// L.Rtl, set on the pill itself rather than inherited.
    /// </summary>
    public static Border Pill(string text, Color fg, Color bg, double size = 11) => new()
    {
        Background = P.B(bg),
        CornerRadius = RPill,
        Padding = new Thickness(8, 2),
        Child = T(text, size, FontWeight.SemiBold, fg),
        VerticalAlignment = VerticalAlignment.Center,
        FlowDirection = text.StartsWith('\u200E') ? FlowDirection.LeftToRight
            : L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
    };

    public static Border Sep() => new() { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(0, 4) };

    public enum Kind { Primary, Tinted, Ghost, Danger, Success }

    // Pressing squashes slightly. Animating the transform instead of Width/Height keeps it on the
    // compositor - nothing re-lays-out.
    public static T Pressable<T>(T c) where T : Control
    {
        // Scaling about the center makes the control shrink toward its middle and not toward its
        // top-left corner.
        c.RenderTransformOrigin = RelativePoint.Center;
        // An explicit scale(1) start value gives the transition a matching transform to animate
        // from on the first press.
        c.RenderTransform = TransformOperations.Parse("scale(1)");
        // Any Transitions already on the control are replaced here.
        c.Transitions = new Transitions
        {
            new TransformOperationsTransition
                { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = new BackEaseOut() },
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) },
        };
        // Press and release are heard even when the control handles them itself, as a Button does.
        c.AddHandler(InputElement.PointerPressedEvent, (_, _) => c.RenderTransform = TransformOperations.Parse("scale(0.95)"), handledEventsToo: true);
        // Release restores full size. Exiting does too, so a press dragged off the control does
        // not leave it shrunk.
        c.AddHandler(InputElement.PointerReleasedEvent, (_, _) => c.RenderTransform = TransformOperations.Parse("scale(1)"), handledEventsToo: true);
        c.PointerExited += (_, _) => c.RenderTransform = TransformOperations.Parse("scale(1)");
        return c;
    }

    public static Button Btn(string text, Kind kind = Kind.Primary, Action? onClick = null,
        string? icon = null, double size = 14)
    {
        // Ghost and any other unlisted Kind fall through to the neutral pair of P.Fill and P.Text.
        var (bg, fg) = kind switch
        {
            Kind.Primary => (P.Accent, Colors.White),
            Kind.Tinted => (P.AccentSoft, P.Accent),
            Kind.Danger => (P.DangerSoft, P.Danger),
            Kind.Success => (P.SuccessSoft, P.Success),
            _ => (P.Fill, P.Text),
        };
        // The icon is drawn one point smaller than the text. For example, size 14 gives a 13-point
        // glyph placed 6 px before the label.
        Control content = icon is null
            ? T(text, size, FontWeight.SemiBold, fg)
            : H(6, Icons.Make(icon, size - 1, fg), T(text, size, FontWeight.SemiBold, fg));
        var b = new Button
        {
            Content = content,
            Background = P.B(bg), Foreground = P.B(fg),
            CornerRadius = RCtl, Padding = new Thickness(16, 9), BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        b.Classes.Add("velrelor");
        // Without onClick the button has no click handler, and the caller can wire Click itself.
        if (onClick is not null) b.Click += (_, _) => onClick();
        return Pressable(b);
    }

    public static Button IconBtn(string glyph, Action onClick, string? tip = null,
        Color? fg = null, double size = 16)
    {
        // A fixed 34 × 34 size with pill corners gives a round button with the glyph centered and
        // no padding.
        var b = new Button
        {
            Content = Icons.Make(glyph, size, fg ?? P.Text2),
            Background = P.B(P.Fill),
            CornerRadius = RPill,
            Width = 34, Height = 34, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        b.Classes.Add("velrelor");
        // The tooltip is attached only when tip text is given.
        if (tip is not null) ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return Pressable(b);
    }

    public static TextBox Input(string watermark, string text = "")
    {
        var t = new TextBox
        {
            Watermark = watermark,
            Text = text,
            Background = P.B(P.Fill),
            Foreground = P.B(P.Text),
            BorderThickness = new Thickness(0),
            CornerRadius = RCtl,
            Padding = new Thickness(12, 9),
            FontSize = 14,
        };
        t.Classes.Add("velrelor");
        return t;
    }

    /// <summary>A thin progress/level bar with a rounded fill - for load bars, byte meters, signal.</summary>
    public static Control Bar(double fraction, Color? color = null, double height = 6)
    {
        // NaN becomes 0, and values outside 0..1 are clamped. For example, 1.4 draws a full bar.
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        // The fill and the remainder become two star columns. For 0.25 this is "0.25*,0.75*".
        // Invariant formatting keeps '.' as the decimal point, since a comma would be read as a
        // column separator. The 0.0001 floor keeps both weights positive at 0 and at 1.
        var g = new Grid { Height = height, ColumnDefinitions = new ColumnDefinitions(FormattableString.Invariant($"{Math.Max(fraction, 0.0001)}*,{Math.Max(1 - fraction, 0.0001)}*")) };
        var track = new Border { Background = P.B(P.Fill), CornerRadius = RPill };
        // The track spans both columns so it forms the full-width background.
        Grid.SetColumnSpan(track, 2);
        g.Children.Add(track);
        // The fill sits in column 0 on top of the track. Without an explicit color, P.Level picks
        // one from the fraction.
        g.Children.Add(new Border { Background = P.B(color ?? P.Level(fraction)), CornerRadius = RPill });
        return g;
    }

    public static ToggleSwitch Switch(bool on, Action<bool> changed)
    {
        // Empty On/Off content leaves only the switch knob, with no state labels.
        var t = new ToggleSwitch { IsChecked = on, OnContent = "", OffContent = "" };
        t.Classes.Add("velrelor");
        // A null IsChecked is reported as false.
        t.IsCheckedChanged += (_, _) => changed(t.IsChecked == true);
        return t;
    }

    /// <summary>A list row: label above an optional caption on the left, an accessory on the right
    /// (or a ›). With onTap the whole row is one hoverable pressable target.</summary>
    public static Border ListRow(string title, string? subtitle, Control? accessory = null,
        Action? onTap = null, string? glyph = null, Color? accent = null)
    {
        var text = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 12, 0) };
        var head = T(title, 14.5, FontWeight.Medium);
        // The title is forced onto one line with an ellipsis so a long name does not push the
        // accessory away.
        head.TextWrapping = TextWrapping.NoWrap;
        head.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(head);
        if (!string.IsNullOrEmpty(subtitle))
        {
            var sub = Caption(subtitle);
            sub.TextWrapping = TextWrapping.Wrap;
            // The caption wraps at 420 px.
            sub.MaxWidth = 420;
            text.Children.Add(sub);
        }
        Control left = text;
        if (glyph is not null)
        {
            var badge = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = P.B(accent ?? P.Accent, 0.16),
                Child = Icons.Make(glyph, 16, accent ?? P.Accent),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            badge.Child!.HorizontalAlignment = HorizontalAlignment.Center;
            badge.Child.VerticalAlignment = VerticalAlignment.Center;
            var withGlyph = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // This margin replaces the one from the initializer, adding 12 px of space between
            // badge and text.
            badge.Margin = new Thickness(0, 2, 12, 0);
            withGlyph.Children.Add(badge);
            // Setting the column moves the text stack into the star column next to the badge.
            Grid.SetColumn(text, 1);
            withGlyph.Children.Add(text);
            left = withGlyph;
        }
        if (accessory is not null) accessory.VerticalAlignment = VerticalAlignment.Top;
        var row = new Border
        {
            Padding = new Thickness(14, 11),
            Background = Brushes.Transparent,
            Child = Row(left, accessory ?? (onTap is null ? null : T("›", 18, FontWeight.Normal, P.Text3))),
        };
        if (onTap is not null)
        {
            row.Cursor = new Cursor(StandardCursorType.Hand);
            row.PointerEntered += (_, _) => row.Background = P.B(P.Fill, 0.6);
            row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
            // The tap fires on pointer release anywhere over the row.
            row.PointerReleased += (_, _) => onTap();
        }
        return row;
    }

    public static Border Group(params Control[] rows)
    {
        // Rows only – the group card is the surface. Hairlines sit between adjacent rows.
        var panel = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            // Each hairline is inset 14 px on the left to match the rows' own left padding. No
            // line goes before the first row or after the last.
            if (i > 0) panel.Children.Add(new Border { Height = 1, Background = P.B(P.Separator), Margin = new Thickness(14, 0, 0, 0) });
            panel.Children.Add(rows[i]);
        }
        // ClipToBounds keeps row hover backgrounds inside the card's rounded shape.
        return new Border { Background = P.B(P.Surface), CornerRadius = RCard, Child = panel, ClipToBounds = true };
    }

    // ¦ POP MOTION – callers opt in (Card, Row and friends stay static) ¦

    /// <summary>Fade + rise into place on first paint.</summary>
    public static T Enter<T>(T c, int delayMs = 0) where T : Control
    {
        // The control starts invisible and 10 px lower than its final place.
        c.Opacity = 0;
        c.RenderTransform = TransformOperations.Parse("translateY(10px)");
        c.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(320), Easing = new CubicEaseOut() },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(420), Easing = new BackEaseOut() },
        };
        // Setting the final values after a short delay lets the starting state take effect first,
        // so the change runs through the transitions instead of jumping. The delay is 30 ms plus
        // delayMs. For example, delayMs 60 fires at 90 ms, which lets callers stagger several
        // items.
        DispatcherTimer.RunOnce(() =>
        {
            c.Opacity = 1;
            c.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, TimeSpan.FromMilliseconds(30 + delayMs));
        return c;
    }

    public static string Bytes(double b)
    {
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // The value is divided by 1024 until it is below 1024 or has reached TB. For example, 1536
        // gives 1.5 KB, and 2^50 stays "1024 TB". Values below 1024, including negatives, stay in
        // B.
        while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
        // Bytes are shown whole. Larger units keep up to two decimals, so 1048576 gives "1 MB".
        return Ltr(i == 0 ? $"{b:0} {u[i]}" : $"{b:0.##} {u[i]}");
    }

    /// <summary>
    /// Bytes already returns a string that starts with the mark, so Ltr here leaves it as is and
    /// "/s" follows the closing mark.
    /// </summary>
    public static string Speed(double bps) => Ltr(Bytes(bps) + "/s");

    /// <summary>
    /// Strings already starting with the mark are returned unchanged. Any other string, including
    /// an empty one, is wrapped in a mark at both ends.
    /// </summary>
    public static string Ltr(string s) => s.Length > 0 && s[0] == '\u200E' ? s : '\u200E' + s + '\u200E';
}
