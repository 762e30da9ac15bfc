/*
 * Tells mouse events that Windows synthesizes from pen or touch input (promoted) apart from
 * genuine mouse input. Every check starts from the event's StylusDevice: a stylus or touch tablet
 * means promoted, and any other stylus device means real. Only events without a stylus device fall
 * back to the count of digitizer contacts down and to whether the last digitizer down was under
 * 200 ms ago. DescribePromotedReason follows IsPromoted's order and returns the deciding reason as
 * text.
 */
namespace CalmeFen.Toolbar.Pointer;

using System;
using System.Windows.Input;

internal static class ToolbarPointerPromotedMousePolicy
{
    /// <summary>Window to ignore follow-up mouse after digitizer (promoted WM_MOUSE* echo).</summary>
    internal const long DigitizerToMouseMaxMs = 200;

    public static PointerSource ClassifyMouse(
        MouseEventArgs e,
        int digitizerContactsDown,
        long lastDigitizerDownTick64)
    {
        if (IsPromoted(e, digitizerContactsDown, lastDigitizerDownTick64))
        {
            return PointerSource.PromotedMouse;
        }

        return PointerSource.RealMouse;
    }

    public static bool IsPromoted(
        MouseEventArgs e,
        int digitizerContactsDown,
        long lastDigitizerDownTick64)
    {
        if (e.StylusDevice?.TabletDevice?.Type is TabletDeviceType.Stylus or TabletDeviceType.Touch)
        {
            return true;
        }

        if (e.StylusDevice is not null)
        {
            return false;
        }

        if (digitizerContactsDown > 0)
        {
            return true;
        }

        // For example, with the last digitizer down at tick 10,000, a mouse event at 10,150 is
        // promoted (150 < 200) and one at 10,200 is not.
        return Environment.TickCount64 - lastDigitizerDownTick64 < DigitizerToMouseMaxMs;
    }

    public static bool IsPromotedForHostMouseHybridGuard(
        MouseEventArgs e,
        int digitizerContactsDown,
        long lastDigitizerDownTick64,
        bool hostDigitizerGestureActive = false,
        bool includePenTipDown = false)
    {
        if (e.StylusDevice?.TabletDevice?.Type is TabletDeviceType.Stylus or TabletDeviceType.Touch)
        {
            return true;
        }

        if (e.StylusDevice is not null)
        {
            return false;
        }

        // The hybrid guard also treats an active host gesture as promoted and, only when asked, a
        // pen touching any stylus tablet.
        if (hostDigitizerGestureActive || digitizerContactsDown > 0)
        {
            return true;
        }

        if (Environment.TickCount64 - lastDigitizerDownTick64 < DigitizerToMouseMaxMs)
        {
            return true;
        }

        if (includePenTipDown && AnyStylusPenTipDown())
        {
            return true;
        }

        return false;
    }

    /// <summary>WPF stylus pen already touching surface with no StylusDevice on WM_LBUTTONDOWN.</summary>
    public static bool AnyStylusPenTipDown()
    {
        try
        {
            // Any stylus device on a stylus-type tablet that is not in the air counts. An
            // exception while enumerating the tablets yields false.
            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                if (tablet.Type != TabletDeviceType.Stylus)
                {
                    continue;
                }

                foreach (StylusDevice device in tablet.StylusDevices)
                {
                    if (!device.InAir)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    public static string DescribePromotedReason(
        MouseEventArgs e,
        int digitizerContactsDown,
        long lastDigitizerDownTick64)
    {
        if (e.StylusDevice?.TabletDevice?.Type is TabletDeviceType.Stylus or TabletDeviceType.Touch)
        {
            return $"stylusTablet={e.StylusDevice.TabletDevice.Type}";
        }

        if (e.StylusDevice is not null)
        {
            return $"stylusTablet={e.StylusDevice.TabletDevice}(realMousePointer)";
        }

        if (digitizerContactsDown > 0)
        {
            return $"digitizerContacts={digitizerContactsDown}";
        }

        long delta = Environment.TickCount64 - lastDigitizerDownTick64;
        if (delta < DigitizerToMouseMaxMs)
        {
            return $"recentDigitizerMs={delta}";
        }

        // Returned exactly when IsPromoted would return false for the same inputs at the same
        // moment.
        return "none";
    }
}
