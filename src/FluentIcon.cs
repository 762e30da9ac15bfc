/*
 * Draws a named icon as a filled vector path in a square box whose side equals FontSize, with a
 * default of 16. Setting Icon swaps the path geometry via FluentIconData.Geometry. The fill
 * follows Foreground, and a Viewbox scales the fixed 20×20 path to the box. The control takes no
 * focus and ignores hit testing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen;

public class FluentIcon : ContentControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(string),
            typeof(FluentIcon),
            new FrameworkPropertyMetadata(
                null,
                OnIconChanged));

    static FluentIcon()
    {
        // Overriding the FontSize default and callback makes every size change resize the square
        // box.
        FontSizeProperty.OverrideMetadata(
            typeof(FluentIcon),
            new FrameworkPropertyMetadata(
                16d,
                OnFontSizeChanged));
    }

    private readonly Path _path;

    public FluentIcon()
    {
        Focusable = false;
        IsTabStop = false;
        IsHitTestVisible = false;

        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;

        // With Stretch.None, geometry coordinates stay on a fixed 20×20 canvas, and only the outer
        // Viewbox scales it.
        _path = new Path
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.None,
            SnapsToDevicePixels = true
        };

        // Binding Fill to this control's Foreground makes the glyph take the surrounding text
        // color.
        _path.SetBinding(
            Shape.FillProperty,
            new Binding("Foreground")
            {
                Source = this
            });

        Content = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = _path
        };

        // The constructor applies the default size itself, since the overridden default does not
        // raise the change callback.
        ApplySize(FontSize);
    }

    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private static void OnIconChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var icon = (FluentIcon)d;

        // A non-string or null new value is passed on as null.
        icon._path.Data =
            FluentIconData.Geometry(
                e.NewValue as string);
    }

    /// <summary>
    /// Sizes the outer layout box from the font size; the enclosing Viewbox
    /// scales the glyph uniformly to fit.
    /// </summary>
    private static void OnFontSizeChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not double size)
            return;

        ((FluentIcon)d).ApplySize(size);
    }

    private void ApplySize(double size)
    {
        // WPF can transiently provide invalid values while a control is being
        // constructed or styled. Keep the last valid size in that case.
        if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size))
            return;

        // For example, FontSize 24 gives a 24×24 box, and the Viewbox scales the 20-unit path by
        // 1.2.
        Width = size;
        Height = size;
    }
}
