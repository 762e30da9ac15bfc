namespace CalmeFen.Toolbar.Pointer;

using System;
using System.Windows;
using System.Windows.Media;

/// <summary>DPI-aware slop and hit-test inflation for touch and pen input.</summary>
internal static class ToolbarPointerMetrics
{
    private const double BaseClickSlopDip = 8.0;
    private const double MaxClickSlopDip = 18.0;

    internal static double ResolveWindowDpiScale(Window? window)
    {
        if (window is null)
        {
            return 1.0;
        }

        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(window);
            // Only the horizontal scale is used. A non-positive scale or any failure falls back to
            // 1.0.
            return dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
        }
        catch
        {
            return 1.0;
        }
    }

    internal static double ClickSlopDip(Window? window)
    {
        double dpi = ResolveWindowDpiScale(window);
        // At scale 1.0 the result is 8*max(1,0.85)=8. At scale 2.0 it is 8*1.7=13.6. It reaches
        // the 18 DIP cap near scale 2.65.
        return Math.Clamp(BaseClickSlopDip * Math.Max(1.0, dpi * 0.85), BaseClickSlopDip, MaxClickSlopDip);
    }

    internal static double ClassicToolbarBoundsInflateDip(Window? window)
    {
        double dpi = ResolveWindowDpiScale(window);
        // At scale 1.0 the result is 2. At scale 1.5 it is 2+0.5*4=4. It is capped at 8 from scale
        // 2.5.
        return Math.Clamp(2.0 + ((dpi - 1.0) * 4.0), 2.0, 8.0);
    }

    /// <summary>
    /// Slop for telling a scroll drag apart from a tap on a page-preview thumbnail.
    /// </summary>
    internal static double PagePreviewScrollSlopDip(Window? window)
    {
        double dpi = ResolveWindowDpiScale(window);
        // At scale 2.0 the result is 3*1.1=3.3. It stays at 3 up to about scale 1.82.
        return Math.Clamp(3.0 * Math.Max(1.0, dpi * 0.55), 3.0, 12.0);
    }

    /// <summary>
    /// Extra hit-test inflation for the page-preview scroll bar on touch.
    /// </summary>
    internal static double PagePreviewScrollBarTouchInflateDip(Window? window)
    {
        double dpi = ResolveWindowDpiScale(window);
        // At scale 1.5 the result is 4+0.5*6=7. It is capped at 16 from scale 3.0.
        return Math.Clamp(4.0 + ((dpi - 1.0) * 6.0), 4.0, 16.0);
    }
}
