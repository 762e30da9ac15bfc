/*
 * Immutable description of what the eraser preview should draw at one ink-space point.
 */
using System.Windows;

namespace CalmeFen.Ink;

/// <summary>
/// Eraser preview at a point in ink space: plain cursor, contact-sized circle, or rotated rectangle.
/// </summary>
public readonly struct InkEraserPreviewInfo
{
    public Point CenterInk { get; }
    public bool IsRectangle { get; }
    public double RectangleWidth { get; }
    public double RectangleHeight { get; }
    public double RotationDegrees { get; }
    public bool IsContactSizedCircle { get; }
    public double ContactCircleDiameter { get; }

    /// <summary>
    /// This is the plain mode: neither flag is set and all sizes are zero. A default-constructed
    /// instance also reads as this mode, centred at (0,0).
    /// </summary>
    public InkEraserPreviewInfo(Point centerInk)
    {
        CenterInk = centerInk;
        IsRectangle = false;
        RectangleWidth = 0;
        RectangleHeight = 0;
        RotationDegrees = 0;
        IsContactSizedCircle = false;
        ContactCircleDiameter = 0;
    }

    /// <summary>
    /// This is the circle mode. Only this constructor sets IsContactSizedCircle, and the rectangle
    /// fields stay zero.
    /// </summary>
    public InkEraserPreviewInfo(Point centerInk, double contactCircleDiameter)
    {
        CenterInk = centerInk;
        IsRectangle = false;
        RectangleWidth = 0;
        RectangleHeight = 0;
        RotationDegrees = 0;
        IsContactSizedCircle = true;
        ContactCircleDiameter = contactCircleDiameter;
    }

    /// <summary>
    /// This is the rectangle mode. Only this constructor sets IsRectangle, so the two flags are
    /// never both true.
    /// </summary>
    public InkEraserPreviewInfo(Point centerInk, double width, double height, double rotationDegrees)
    {
        CenterInk = centerInk;
        IsRectangle = true;
        RectangleWidth = width;
        RectangleHeight = height;
        RotationDegrees = rotationDegrees;
        IsContactSizedCircle = false;
        ContactCircleDiameter = 0;
    }
}
