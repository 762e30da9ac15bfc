namespace CalmeFen.HidDevice;

/// <summary>
/// Refresh latency diagnostics. <see cref="Log"/> does nothing while <see cref="Enabled"/> is false.
/// </summary>
internal static class HidRefreshTrace
{
    /// <summary>
    /// Turns refresh trace logging on or off. Off by default.
    /// </summary>
    public static bool Enabled;

    /// <summary>
    /// Not conditional, so calls remain in release builds and message arguments are still
    /// evaluated.
    /// </summary>
    public static void Log(string message)
    {
        if (!Enabled)
        {
            return;
        }
    }
}
