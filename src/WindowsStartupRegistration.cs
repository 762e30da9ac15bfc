using System;
using Microsoft.Win32;

namespace CalmeFen;

/// <summary>
/// Run at Windows start: the current user's Run key names the program with --startup, which
/// App_OnStartup takes as "start in desktop mode".
/// </summary>
internal static class WindowsStartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "CalmeFen";

    public static void Apply(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            var exe = Environment.ProcessPath;
            if (enabled && !string.IsNullOrEmpty(exe))
                key.SetValue(ValueName, $"\"{exe}\" --startup");
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("WindowsStartupRegistration.Apply", ex);
        }
    }
}
