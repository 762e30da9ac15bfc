using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DrawingBitmap = System.Drawing.Bitmap;

namespace CalmeFen.Snipping;

/// <summary>Maps an overlay's selection to screen pixels and copies that part of the screen, leaving the overlay out.</summary>
internal static class SnippingScreenCapture
{
    private const uint WdaNone = 0;
    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    public static (int X, int Y, int Width, int Height) LocalRectToScreenPixels(Window overlay, Rect local) =>
        PointsToScreenPixels(overlay, local.TopLeft, local.BottomRight);

    /// <summary>The pixel rectangle spanned by two opposite corners in the overlay's coordinates, rounded outwards.</summary>
    public static (int X, int Y, int Width, int Height) PointsToScreenPixels(Window overlay, Point a, Point b)
    {
        Point pa = overlay.PointToScreen(a);
        Point pb = overlay.PointToScreen(b);
        int x0 = (int)Math.Floor(Math.Min(pa.X, pb.X));
        int y0 = (int)Math.Floor(Math.Min(pa.Y, pb.Y));
        int x1 = (int)Math.Ceiling(Math.Max(pa.X, pb.X));
        int y1 = (int)Math.Ceiling(Math.Max(pa.Y, pb.Y));
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Copies the screen rectangle while the overlay is excluded from capture; null when the copy
    /// fails. The caller owns the bitmap.
    /// </summary>
    public static DrawingBitmap? CaptureRegion(Window overlay, int x, int y, int width, int height)
    {
        if (width < 1 || height < 1)
            return null;
        IntPtr hwnd = new WindowInteropHelper(overlay).Handle;
        bool excluded = hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture);
        try
        {
            if (excluded)
                DwmFlush();
            var bmp = new DrawingBitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                using var g = System.Drawing.Graphics.FromImage(bmp);
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height));
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                return null;
            }
        }
        finally
        {
            if (excluded)
                SetWindowDisplayAffinity(hwnd, WdaNone);
        }
    }

    /// <summary>
    /// Greys out everything outside the lasso in a capture taken at pixel (sx, sy); the lasso points
    /// are in the overlay's coordinates. Paints the given bitmap and returns it, or null without
    /// a polygon.
    /// </summary>
    public static DrawingBitmap? MaskOutsidePolygon(DrawingBitmap bmp, IReadOnlyList<Point> lasso, Window overlay, int sx, int sy)
    {
        if (lasso.Count < 3)
            return null;
        var polygon = new System.Drawing.PointF[lasso.Count];
        for (int i = 0; i < lasso.Count; i++)
        {
            Point p = overlay.PointToScreen(lasso[i]);
            polygon[i] = new System.Drawing.PointF((float)(p.X - sx), (float)(p.Y - sy));
        }

        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddPolygon(polygon);
        using var outside = new System.Drawing.Region(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
        outside.Exclude(path);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        using var grey = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 128, 128, 128));
        g.FillRegion(grey, outside);
        return bmp;
    }
}
