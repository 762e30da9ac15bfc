using System;
using System.IO;

namespace CalmeFen;

/// <summary>
/// Process-wide settings that are read from the environment before any window exists: the
/// settings home and the update feed.
/// </summary>
public static class AppSettings
{
    /// <summary>Names a folder that replaces the LocalAppData folder of AppLocalDataPaths for all settings and data (debug runs, tests).</summary>
    public const string HomeVariable = "CALMEFEN_HOME";

    /// <summary>Base address of the update feed (see <see cref="AppUpdateService"/>); unset turns updates off.</summary>
    public const string UpdateFeedVariable = "CALMEFEN_UPDATE_FEED";

    /// <summary>The isolated settings home, or null for the normal one.</summary>
    public static string? IsolatedHome { get; private set; }

    public static string? UpdateFeedUrl { get; set; } = Environment.GetEnvironmentVariable(UpdateFeedVariable);

    /// <summary>
    /// Uses the folder named by <see cref="HomeVariable"/> as the settings home while it is set,
    /// and the normal home when it is not.
    /// </summary>
    public static void ApplyIsolatedDebugHomeIfRequested()
    {
        var home = Environment.GetEnvironmentVariable(HomeVariable);
        if (string.IsNullOrWhiteSpace(home))
        {
            IsolatedHome = null;
            return;
        }
        IsolatedHome = Path.GetFullPath(home.Trim());
        Directory.CreateDirectory(IsolatedHome);
    }
}
