using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace CalmeFen;

/// <summary>Brings up the Windows touch keyboard (TabTip) for a text box that got focus by touch or pen.</summary>
internal static class SystemTouchKeyboard
{
    public static bool TryShow(Window? owner)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            var tabTip = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "microsoft shared", "ink", "TabTip.exe");
            if (!File.Exists(tabTip))
                return false;
            Process.Start(new ProcessStartInfo(tabTip) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("SystemTouchKeyboard.TryShow", ex);
            return false;
        }
    }
}
