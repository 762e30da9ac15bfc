/*
 * Flags a WPF mouse event as touch-born if its stylus is a touch tablet, or it has none and a
 * touch-down came under 200 ms before.
 */
using System;
using System.Windows.Input;

namespace CalmeFen.Snipping;

internal static class SnippingInputHelpers
{
    internal const long Win32TouchToMouseMaxMs = 200;

    public static bool IsTouchPromotedMouse(MouseEventArgs e, long lastTouchDownTick)
    => e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch
       || (e.StylusDevice == null && Environment.TickCount64 - lastTouchDownTick < Win32TouchToMouseMaxMs);
}
