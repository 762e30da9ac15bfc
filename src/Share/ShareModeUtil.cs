namespace CalmeFen.Share;

/// <summary>The share mode as the settings file stores it: "cloud" or "lan".</summary>
public static class ShareModeUtil
{
    /// <summary>"lan" in any case gives Lan; anything else, or nothing, the default Cloud.</summary>
    public static ShareMode Parse(string? value) =>
        string.Equals(value?.Trim(), "lan", StringComparison.OrdinalIgnoreCase) ? ShareMode.Lan : ShareMode.Cloud;

    public static string ToConfigValue(ShareMode mode) => mode == ShareMode.Lan ? "lan" : "cloud";
}
