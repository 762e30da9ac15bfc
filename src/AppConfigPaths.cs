using System;
using System.IO;

namespace CalmeFen;

/// <summary>
/// Where config.json lives. It is saved under the app data root; an older install kept it beside
/// the program, which is still read while the data root has none.
/// </summary>
public static class AppConfigPaths
{
    public const string FileName = "config.json";

    /// <summary>The file to read at start, or null when no settings file exists yet.</summary>
    public static string? ResolveLoadPath()
    {
        var saved = ResolveSavePath();
        if (File.Exists(saved))
            return saved;
        if (AppSettings.IsolatedHome != null)
            return null;
        var beside = Path.Combine(AppContext.BaseDirectory, FileName);
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>The writable file that settings are saved to.</summary>
    public static string ResolveSavePath() => AppLocalDataPaths.Combine(FileName);
}
