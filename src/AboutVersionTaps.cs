using System.Windows;

namespace CalmeFen;

/// <summary>
/// The About pages' session switch: five taps on the version line, each within a second of the one
/// before, run the page's switch. The settings dialog and the meeting's About window wire it.
/// </summary>
internal static class AboutVersionTaps
{
    internal static void Wire(UIElement? versionLine, Action onFifthTap)
    {
        if (versionLine == null)
            return;
        int taps = 0, lastTapTick = 0;
        versionLine.MouseLeftButtonUp += (_, _) =>
        {
            taps = Environment.TickCount - lastTapTick <= 1000 ? taps + 1 : 1;
            lastTapTick = Environment.TickCount;
            if (taps >= 5)
                onFifthTap();
        };
    }
}
