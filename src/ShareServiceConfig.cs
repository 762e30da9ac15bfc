namespace CalmeFen;

/// <summary>Cloud share base URL, configurable at runtime.</summary>
internal static class ShareServiceConfig
{
    internal const string DefaultBaseUrl = "http://203.0.113.10:5000";

    private static string _baseUrl = DefaultBaseUrl;

    internal static string BaseUrl => _baseUrl;
    /// <summary>
    /// The derived URLs are rebuilt on every read, so they follow later SetBaseUrl calls.
    /// </summary>
    internal static string FileApiUrl => _baseUrl + "/api/File";
    internal static string ShareUploadUrl => _baseUrl + "/share";
    internal static string TranscriptApiUrl => _baseUrl + "/transcript";
    internal static string SignSessionsApiUrl => _baseUrl + "/sign-sessions";

    /// <summary>
    /// Set the active base URL from the user-configured FeatureSettings.CloudShareBaseUrl.
    /// Invalid input (unparseable URI, wrong scheme, or null/empty) falls back to
    /// DefaultBaseUrl. A non-null, non-empty invalid value also logs a crash entry
    /// so misconfiguration is visible in diagnostics.
    /// </summary>
    internal static void SetBaseUrl(string? value)
    {
        string? normalized = TryNormalize(value, out string? error);
        if (normalized is null)
        {
            _baseUrl = DefaultBaseUrl;
            // A null or blank value resets to the default silently; only parse or scheme failures
            // are logged.
            if (!string.IsNullOrWhiteSpace(value) && error is not null)
                CrashLogger.Log($"ShareServiceConfig: invalid CloudShareBaseUrl, using default. {error}");
            return;
        }
        _baseUrl = normalized;
    }

    /// <summary>
    /// Validate + chop trailing slashes. Returns null when the input is
    /// null / empty / not an absolute http(s) URI.
    /// </summary>
    private static string? TryNormalize(string? value, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim().TrimEnd('/');
        // Input made only of slashes, such as "///", is empty after trimming and counts as unset.
        if (trimmed.Length == 0) return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = $"not an absolute http(s) URI: {trimmed}";
            return null;
        }
        return trimmed;
    }
}
