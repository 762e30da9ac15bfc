/*
 * Helpers for the shapes that preview the eraser. Each setter compares the shape's current value
 * with the target and writes only when the difference exceeds a small tolerance, so repeated calls
 * with nearly equal values leave the element untouched. The chrome methods put one of two looks on
 * a shape, both taken from the frozen brushes in InkEraserPreviewChrome. The contour look uses the
 * teal fill with the framed outline, and the plain look uses the light fill with no outline.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ink;

/// <summary>
/// Eraser preview shape helpers: update size, position, rotation and corner radius only when they change,<br/>
/// and apply the shared fill and ≥3 px <see cref="InkEraserPreviewChrome.FittedFrameBrush"/> frame.
/// </summary>
public static class InkEraserRectPreviewChrome
{
    /// <summary>
    /// The corner radius is this fraction of the shorter side, clamped to 4–14 DIP, then capped at
    /// half that side.
    /// </summary>
    private const double CornerRadiusFraction = 0.14;
    private const double CornerRadiusMax = 14.0;
    private const double CornerRadiusMin = 4.0;

    public static void ApplyCornerRadius(Rectangle rect, double widthDip, double heightDip)
    {
        if (rect == null || widthDip <= 0 || heightDip <= 0)
            return;
        // For 40×100 the shorter side is 40 and 40×0.14 = 5.6, which is inside the clamp. For
        // 200×200, 28 is clamped to 14. For 6×6, 0.84 is raised to 4, then the half-side cap of 3
        // wins, so a tiny shape never gets a radius larger than it can hold.
        double side = Math.Min(widthDip, heightDip);
        double radius = Math.Clamp(side * CornerRadiusFraction, CornerRadiusMin, CornerRadiusMax);
        radius = Math.Min(radius, side * 0.5);
        // The 0.25 DIP tolerance means small jitter in the computed radius does not rewrite
        // RadiusX and RadiusY. A NaN current value always triggers a write.
        if (double.IsNaN(rect.RadiusX) || Math.Abs(rect.RadiusX - radius) > 0.25)
        {
            rect.RadiusX = radius;
            rect.RadiusY = radius;
        }
    }

    public static void SetSizeIfChanged(FrameworkElement el, double width, double height)
    {
        if (el == null)
            return;
        // An unset WPF Width or Height reads as NaN, so the first call always assigns a size.
        if (double.IsNaN(el.Width) || Math.Abs(el.Width - width) > 0.25)
            el.Width = width;
        if (double.IsNaN(el.Height) || Math.Abs(el.Height - height) > 0.25)
            el.Height = height;
    }

    public static void SetCanvasPositionIfChanged(UIElement el, double left, double top)
    {
        if (el == null)
            return;
        // Canvas.GetLeft and GetTop return NaN when the attached property was never set, which
        // forces the first placement.
        double curLeft = System.Windows.Controls.Canvas.GetLeft(el);
        if (double.IsNaN(curLeft) || Math.Abs(curLeft - left) > 0.25)
            System.Windows.Controls.Canvas.SetLeft(el, left);
        double curTop = System.Windows.Controls.Canvas.GetTop(el);
        if (double.IsNaN(curTop) || Math.Abs(curTop - top) > 0.25)
            System.Windows.Controls.Canvas.SetTop(el, top);
    }

    public static void SetRotateAngleIfChanged(RotateTransform? rotate, double degrees)
    {
        if (rotate == null)
            return;
        // Angles within 0.25 degrees of the current one are ignored. There is no NaN check here,
        // unlike the size and position setters.
        if (Math.Abs(rotate.Angle - degrees) > 0.25)
            rotate.Angle = degrees;
    }

    public static void ApplyPreviewStroke(Shape shape)
    {
        if (shape == null)
            return;
        // These are reference comparisons against the single shared frozen brush, so a shape is
        // recognised as already framed only if it holds that exact instance.
        if (shape.Stroke != InkEraserPreviewChrome.FittedFrameBrush)
            shape.Stroke = InkEraserPreviewChrome.FittedFrameBrush;
        if (Math.Abs(shape.StrokeThickness - InkEraserPreviewChrome.FittedFrameThickness) > 0.01)
            shape.StrokeThickness = InkEraserPreviewChrome.FittedFrameThickness;
    }

    public static void ApplyHidContourChrome(Shape shape)
    {
        if (shape == null)
            return;
        if (shape.Fill != InkEraserPreviewChrome.MeetingFillBrush)
            shape.Fill = InkEraserPreviewChrome.MeetingFillBrush;
        ApplyPreviewStroke(shape);
    }

    public static void ApplyPlainChrome(Shape shape)
    {
        if (shape == null)
            return;
        if (shape.Fill != InkEraserPreviewChrome.FillBrush)
            shape.Fill = InkEraserPreviewChrome.FillBrush;
        // Clearing the stroke and zeroing its thickness removes the frame that ApplyPreviewStroke
        // may have set earlier on the same shape.
        if (shape.Stroke != null)
            shape.Stroke = null;
        if (shape.StrokeThickness != 0)
            shape.StrokeThickness = 0;
    }
}

/// <summary>
/// Shared brushes and the frame thickness for the eraser preview.
/// </summary>
internal static class InkEraserPreviewChrome
{
    public const double FittedFrameThickness = 3;

    /// <summary>#EEEEEE</summary>
    public static readonly Color FillColor = Color.FromArgb(255, 0xEE, 0xEE, 0xEE);

    public static readonly SolidColorBrush FillBrush = CreateFrozenBrush(FillColor);

    /// <summary>#0E7A88 — fill for HID contour previews.</summary>
    public static readonly Color MeetingFillColor = Color.FromArgb(255, 0x0E, 0x7A, 0x88);

    public static readonly SolidColorBrush MeetingFillBrush = CreateFrozenBrush(MeetingFillColor);

    /// <summary>#00A8C0 — shared outline for preview frames.</summary>
    public static readonly Color FittedFrameColor = Color.FromArgb(255, 0x00, 0xA8, 0xC0);

    public static readonly SolidColorBrush FittedFrameBrush = CreateFrozenBrush(FittedFrameColor);

    /// <summary>
    /// Freezing makes each brush immutable, which lets one instance be shared by every preview
    /// shape and used from any thread.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
