/*
 * Builds one-line diagnostic strings for toolbar pointer arbitration events, such as stylus and
 * touch downs, classic-button and icon-ellipse sessions, and core drag tracking. Each helper hands
 * its string to Log, which returns early unless the static Enabled switch is on. The two
 * down-event helpers check the switch themselves before formatting. The others always format their
 * text and leave the check to Log.
 */
namespace CalmeFen.Toolbar.Pointer;

using System.Windows;

internal static class ToolbarPointerArbiterDebug
{
    internal const string Prefix = "[Arbiter]";
    /// <summary>
    /// Process-wide switch shared by every caller. It starts false, so nothing past the guard in
    /// Log runs until Enabled is set.
    /// </summary>
    private static bool _enabled;

    internal static bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    internal static void Log(string message)
    {
        if (!_enabled)
        {
            return;
        }
    }

    /// <summary>
    /// Formats both coordinates with one decimal in the current culture, so (12.34, 5) becomes
    /// "(12.3,5.0)".
    /// </summary>
    internal static string Pt(Point p) => $"({p.X:F1},{p.Y:F1})";

    internal static void LogStylusDown(
        string window,
        Point posWin,
        ToolbarInputSurface surface,
        PointerIntent intent,
        bool allowsInk,
        bool onCoreWin,
        bool coreTrackingBefore,
        string dispatchDetail)
    {
        if (!_enabled)
        {
            return;
        }

        Log($"StylusDown win={window} pos={Pt(posWin)} surface={surface} intent={intent} allowsInk={allowsInk} " +
            $"onCoreWin={onCoreWin} coreTrackBefore={coreTrackingBefore} {dispatchDetail}");
    }

    internal static void LogTouchDown(
        string window,
        Point posWin,
        ToolbarInputSurface surface,
        PointerIntent intent,
        string dispatchDetail)
    {
        if (!_enabled)
        {
            return;
        }

        Log($"TouchDown win={window} pos={Pt(posWin)} surface={surface} intent={intent} {dispatchDetail}");
    }

    internal static void LogClassicDispatch(string phase, int contactId, Point posWin, string detail)
    {
        Log($"Classic{phase} id={contactId} pos={Pt(posWin)} {detail}");
    }

    internal static void LogIconEllipse(string phase, int contactId, Point posWin, string detail)
    {
        Log($"IconEllipse{phase} id={contactId} pos={Pt(posWin)} {detail}");
    }

    internal static void LogCoreDrag(string phase, Point posHost, bool tracking, bool dragging, int? stylusId)
    {
        // A null stylus id is shown as "-" rather than as an empty field.
        Log($"{phase} posHost={Pt(posHost)} tracking={tracking} dragging={dragging} stylusId={stylusId?.ToString() ?? "-"}");
    }

    internal static void LogCoreTrackBegin(string via, Point posHost, int? contactId = null)
    {
        Log($"BeginCoreTrack via={via} posHost={Pt(posHost)} contactId={contactId?.ToString() ?? "-"}");
    }
}
