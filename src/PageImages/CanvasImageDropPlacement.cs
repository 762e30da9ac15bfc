using System.Windows;
using System.Windows.Media.Imaging;

namespace CalmeFen.PageImages;

/// <summary>Where an inserted picture lands on the canvas.</summary>
internal static class CanvasImageDropPlacement
{
    /// <summary>
    /// The picture's box centred on <paramref name="center"/>: its own size in DIP, shrunk with
    /// its aspect kept to fit <paramref name="maxCanvasFraction"/> of the canvas on each side, then
    /// moved inside the canvas. False for an empty canvas or an empty picture.
    /// </summary>
    public static bool TryBuildCanvasRectAtCenter(
        BitmapSource source,
        Point center,
        double canvasWidth,
        double canvasHeight,
        out Rect rect,
        double maxCanvasFraction)
    {
        rect = Rect.Empty;
        if (source == null || canvasWidth < 1 || canvasHeight < 1 || source.Width < 0.5 || source.Height < 0.5)
            return false;
        double fit = Math.Min(1.0, Math.Min(
            canvasWidth * maxCanvasFraction / source.Width,
            canvasHeight * maxCanvasFraction / source.Height));
        double w = source.Width * fit;
        double h = source.Height * fit;
        if (w < 0.5 || h < 0.5)
            return false;
        double left = Math.Clamp(center.X - w * 0.5, 0, Math.Max(0, canvasWidth - w));
        double top = Math.Clamp(center.Y - h * 0.5, 0, Math.Max(0, canvasHeight - h));
        rect = new Rect(left, top, w, h);
        return true;
    }
}
