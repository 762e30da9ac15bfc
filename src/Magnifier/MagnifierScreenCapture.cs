using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalmeFen.Snipping;

namespace CalmeFen.Magnifier;

/// <summary>Finds the board's monitor, takes a still of it, and places the magnifier overlay over it.</summary>
internal static class MagnifierScreenCapture
{
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    public static MagnifierMonitorInfo GetMonitorForWindow(Window window)
    {
        Int32Rect px = SnippingVirtualScreenHelper.GetMonitorPixelBounds(window);
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        return new MagnifierMonitorInfo
        {
            PixelLeft = px.X,
            PixelTop = px.Y,
            PixelWidth = px.Width,
            PixelHeight = px.Height,
            DipToPixelX = dpi.DpiScaleX,
            DipToPixelY = dpi.DpiScaleY,
            DipBounds = new Rect(
                px.X / dpi.DpiScaleX,
                px.Y / dpi.DpiScaleY,
                px.Width / dpi.DpiScaleX,
                px.Height / dpi.DpiScaleY)
        };
    }

    /// <summary>A frozen still of the monitor at full pixel size; null when the screen can't be read.</summary>
    public static BitmapSource? CaptureMonitorBitmap(MagnifierMonitorInfo monitor)
    {
        if (monitor.PixelWidth < 1 || monitor.PixelHeight < 1)
            return null;
        try
        {
            using var bmp = new System.Drawing.Bitmap(monitor.PixelWidth, monitor.PixelHeight);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(monitor.PixelLeft, monitor.PixelTop, 0, 0, bmp.Size);
            IntPtr hbitmap = bmp.GetHbitmap();
            try
            {
                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(hbitmap);
            }
        }
        catch
        {
            return null;
        }
    }

    public static void ApplyMonitorBounds(Window window, MagnifierMonitorInfo monitor)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = monitor.DipBounds.Left;
        window.Top = monitor.DipBounds.Top;
        window.Width = monitor.DipBounds.Width;
        window.Height = monitor.DipBounds.Height;
    }
}
