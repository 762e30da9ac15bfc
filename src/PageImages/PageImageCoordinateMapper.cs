using System.Windows;

namespace CalmeFen.PageImages;

/// <summary>Between canvas rectangles and the centre-and-size form a page image is kept in.</summary>
internal static class PageImageCoordinateMapper
{
    public static (double CenterX, double CenterY, double Width, double Height) CanvasRectToImagePlacement(Rect canvasRect) =>
        (canvasRect.X + canvasRect.Width * 0.5, canvasRect.Y + canvasRect.Height * 0.5, canvasRect.Width, canvasRect.Height);
}
