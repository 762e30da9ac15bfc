/*
 * Holds one language's translated strings in a process-wide dictionary, filled by Load from an
 * embedded Strings.<lang>.json resource, and exposes settings derived from the current language
 * such as flow direction, HTML lang codes and board fonts. Every incoming code passes through
 * NormalizeLanguage, so anything unsupported becomes "zh". At startup LoadForStartupSplash reads
 * the Language property from the config path chosen by AppConfigPaths and loads it. GetString
 * falls back to the key itself, so a missing entry shows its key rather than failing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace CalmeFen;

/// <summary>Simple runtime localizer backed by Strings.&lt;lang&gt;.json embedded resources.</summary>
public static class Localizer
{
    /// <summary>
    /// Lower-case codes: IsSupportedLanguage and NormalizeLanguage trim and lower-case their input
    /// before searching this array, so entries must stay lower-case.
    /// </summary>
    public static readonly string[] SupportedLanguages = { "ar", "bg", "zh", "zht", "nl", "en", "fr", "de", "hi", "id", "it", "ja", "ko", "pl", "pt", "ru", "es", "th", "tr", "uk", "vi" };

    /// <summary>
    /// Keys compare case-insensitively, so "Menu.Lang_fr" finds "menu.lang_fr"; Load replaces the
    /// whole contents at once.
    /// </summary>
    private static readonly Dictionary<string, string> _strings =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays "zh" until a Load succeeds; every language-dependent property below reads it.
    /// </summary>
    private static string _currentLang = "zh";
    public static string CurrentLanguage => _currentLang;
    public static bool IsSupportedLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return false;
        return Array.IndexOf(SupportedLanguages, language.Trim().ToLowerInvariant()) >= 0;
    }
    public static string NormalizeLanguage(string? language)
    {
        // Example: " FR " becomes "fr", while "xx", null and whitespace all become "zh".
        if (string.IsNullOrWhiteSpace(language)) return "zh";
        language = language.Trim().ToLowerInvariant();
        return Array.IndexOf(SupportedLanguages, language) >= 0 ? language : "zh";
    }
    public static string GetLanguageDisplayName(string? language)
    {
        var selected = NormalizeLanguage(language);
        // Builds a key such as "menu.lang_fr"; with no loaded entry the key text itself is
        // returned.
        return GetString($"menu.lang_{selected}");
    }

    /// <summary>Binding direction for board text-bearing controls.</summary>
    public static FlowDirection UiFlowDirection =>
        string.Equals(_currentLang, "ar", StringComparison.OrdinalIgnoreCase)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    /// <summary>
    /// Board / whiteboard text-bearing WPF controls follow selected language.
    /// </summary>
    public static FlowDirection BoardTextFlowDirection => UiFlowDirection;

    /// <summary>RTL for WebView wrapper HTML hosts inside board chrome.</summary>
    public static string HtmlDir =>
        string.Equals(_currentLang, "ar", StringComparison.OrdinalIgnoreCase)
            ? "rtl"
            : "ltr";

    /// <summary>
    /// Preferred board text typeface. Segoe UI alone leaves CJK lines with inconsistent heights.
    /// </summary>
    public static string BoardTextFontFamily =>
        string.Equals(_currentLang, "zh", StringComparison.OrdinalIgnoreCase)
            ? "Microsoft YaHei UI"
            : string.Equals(_currentLang, "zht", StringComparison.OrdinalIgnoreCase)
                ? "Microsoft JhengHei UI, Microsoft JhengHei, Segoe UI"
                : string.Equals(_currentLang, "ja", StringComparison.OrdinalIgnoreCase)
                    ? "Yu Gothic UI, Meiryo UI, MS Gothic, Segoe UI"
                    : string.Equals(_currentLang, "ko", StringComparison.OrdinalIgnoreCase)
                        ? "Malgun Gothic, Segoe UI"
                        : string.Equals(_currentLang, "th", StringComparison.OrdinalIgnoreCase)
                            ? "Leelawadee UI, Tahoma, Segoe UI"
                            : string.Equals(_currentLang, "hi", StringComparison.OrdinalIgnoreCase)
                                ? "Nirmala UI, Mangal, Segoe UI"
                                : "Segoe UI";

    /// <summary>Base HTML lang code.</summary>
    public static string HtmlLanguage => _currentLang switch
    {
        "en" => "en",
        "zh" => "zh-CN",
        "zht" => "zh-TW",
        "fr" => "fr",
        "de" => "de",
        "ja" => "ja",
        "ko" => "ko",
        "es" => "es",
        "it" => "it",
        "pt" => "pt",
        "nl" => "nl",
        "tr" => "tr",
        "th" => "th",
        "id" => "id",
        "vi" => "vi",
        "hi" => "hi",
        "pl" => "pl",
        "ru" => "ru",
        "uk" => "uk",
        "bg" => "bg",
        "ar" => "ar",
        _ => "zh-CN",
    };

    /// <summary>Two-/three-letter code used in xml:lang / lang on the Local live page.</summary>
    public static string PageLanguageCode => _currentLang switch
    {
        "en" => "en",
        "zh" => "zh",
        "zht" => "zht",
        "fr" => "fr",
        "de" => "de",
        "ja" => "ja",
        "ko" => "ko",
        "es" => "es",
        "it" => "it",
        "pt" => "pt",
        "nl" => "nl",
        "tr" => "tr",
        "th" => "th",
        "id" => "id",
        "vi" => "vi",
        "hi" => "hi",
        "pl" => "pl",
        "ru" => "ru",
        "uk" => "uk",
        "bg" => "bg",
        "ar" => "ar",
        _ => "zh",
    };

    public static void LoadForStartupSplash()
    {
        // The helper returns "zh" for a missing path or unreadable config, so Load always receives
        // a supported code.
        Load(TryReadLanguageFromConfigPath(ResolveStartupConfigPath()));
    }

    public static bool TryPeekStartInMeetingFromStartupConfig() => false;

    public static void Load(string language)
    {
        // Unsupported codes fall back to "zh" here, so a bad value loads the default strings
        // rather than failing.
        language = NormalizeLanguage(language);

        // Entries are gathered in a separate dictionary first, so a missing resource or malformed
        // JSON returns early and leaves the previous strings and language untouched.
        var incoming = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var json = ReadEmbeddedLanguageJson(language);
            if (json == null)
                return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    // Only string values are kept; numbers, arrays, objects and nulls are skipped.
                    if (kv.Value.ValueKind == JsonValueKind.String)
                        incoming[kv.Key] = kv.Value.GetString() ?? kv.Key;
                }
            }
        }
        catch
        {
            return;
        }

        // The swap happens only after parsing succeeded, and UiFlow.RefreshOpenWindows runs after
        // the new language is already current.
        _strings.Clear();
        foreach (var kv in incoming)
            _strings[kv.Key] = kv.Value;
        _currentLang = language;
        UiFlow.RefreshOpenWindows();
    }

    /// <summary>Get translated string by key, fallback to key itself.</summary>
    public static string GetString(string key)
    {
        // Null or empty keys are returned unchanged.
        if (string.IsNullOrEmpty(key)) return key;
        return _strings.TryGetValue(key, out var val) ? val : key;
    }

    private static string? ReadEmbeddedLanguageJson(string language)
    {
        var asm = typeof(Localizer).Assembly;
        var suffix = "Strings." + language + ".json";
        // Matching by suffix ignores the resource's namespace prefix; "Strings.zh.json" does not
        // match a "Strings.zht.json" resource because the whole suffix must end the name. The
        // first match wins.
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
            return null;
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string TryReadLanguageFromConfigPath(string? pathToLoad)
    {
        if (pathToLoad == null) return "zh";
        try
        {
            var raw = File.ReadAllText(pathToLoad);
            using var doc = JsonDocument.Parse(raw);
            // Reads a top-level "Language" string; values outside SupportedLanguages are ignored
            // and the method falls through to "zh", as does any read or parse error.
            if (doc.RootElement.TryGetProperty("Language", out var lang)
                && lang.ValueKind == JsonValueKind.String)
            {
                var value = lang.GetString();
                if (IsSupportedLanguage(value))
                    return value!.Trim().ToLowerInvariant();
            }
        }
        catch
        {
            // Use the default language when the optional config file is missing or invalid.
        }
        return "zh";
    }

    private static string? ResolveStartupConfigPath() => AppConfigPaths.ResolveLoadPath();
}
