namespace CalmeFen;

/// <summary>
/// Brings a settings file of the older layout (no ConfigVersion) up to version 1. The older layout
/// stored colours as "#RRGGBB"; version 1 reads only "#AARRGGBB", so those get an opaque alpha.
/// </summary>
public static class AppConfigMigration
{
    public const int CurrentVersion = 1;

    /// <summary>Updates <paramref name="config"/> in place; true when it changed and should be saved again.</summary>
    public static bool Migrate(AppConfig config)
    {
        if (config.ConfigVersion is >= CurrentVersion)
            return false;
        config.MainPenColor = WithOpaqueAlpha(config.MainPenColor);
        config.AnnotationPenColor = WithOpaqueAlpha(config.AnnotationPenColor);
        config.LargePenColor = WithOpaqueAlpha(config.LargePenColor);
        config.HighlighterColor = WithOpaqueAlpha(config.HighlighterColor);
        config.LaserColor = WithOpaqueAlpha(config.LaserColor);
        config.BoardBackgroundColor = WithOpaqueAlpha(config.BoardBackgroundColor);
        config.ConfigVersion = CurrentVersion;
        return true;
    }

    static string? WithOpaqueAlpha(string? color)
    {
        var s = color?.Trim();
        return s is { Length: 7 } && s[0] == '#' ? "#FF" + s.Substring(1) : color;
    }
}
