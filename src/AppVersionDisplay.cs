/*
 * Builds the version and build-time strings shown in the About page from assembly attributes. The
 * version comes from the informational version with any "+" suffix removed, or else from the
 * assembly version. The build time comes from a BuildStamp metadata entry and is formatted per UI
 * language.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace CalmeFen;

/// <summary>关于页展示用版本号（自 <see cref="AssemblyInformationalVersionAttribute"/> 去掉 +commit）。</summary>
internal static class AppVersionDisplay
{
    public static string GetDisplayAssemblyVersion()
    {
        string? info = ReadInformationalVersion();
        if (!string.IsNullOrEmpty(info))
        {
            // Everything from the first "+" onward is dropped, so "1.2.3+abc" becomes "1.2.3".
            int plusIdx = info.IndexOf('+', StringComparison.Ordinal);
            return plusIdx < 0 ? info : info[..plusIdx];
        }

        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// 关于页版本号展示：与 <see cref="GetDisplayAssemblyVersion"/> 相同，不追加后缀。
    /// </summary>
    public static string GetDisplayVersionWithProfileSuffix()
        => GetDisplayAssemblyVersion();

    /// <summary>关于弹窗：当前 UI 语言下的构建时间（程序集元数据 BuildStamp）。</summary>
    public static string FormatBuildTimeLine()
    {
        // Returns an empty line when the stamp is missing or cannot be parsed.
        if (!TryGetBuildLocalTime(out DateTime local))
            return "";

        // Each language code maps to a fixed pattern and culture; any code not listed falls
        // through to the zh-CN format.
        return Localizer.CurrentLanguage switch
        {
            "en" => local.ToString("MMMM d, yyyy HH:mm", CultureInfo.GetCultureInfo("en-US")),
            "es" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("es-ES")),
            "fr" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR")),
            "de" => local.ToString("d. MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")),
            "it" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("it-IT")),
            "pt" => local.ToString("d 'de' MMMM 'de' yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")),
            "nl" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("nl-NL")),
            "ja" => local.ToString("yyyy年M月d日 HH:mm", CultureInfo.GetCultureInfo("ja-JP")),
            "ko" => local.ToString("yyyy년 M월 d일 HH:mm", CultureInfo.GetCultureInfo("ko-KR")),
            "tr" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")),
            "th" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("th-TH")),
            "id" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("id-ID")),
            "vi" => local.ToString("HH:mm d 'tháng' M, yyyy", CultureInfo.GetCultureInfo("vi-VN")),
            "hi" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("hi-IN")),
            "pl" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("pl-PL")),
            "ru" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU")),
            "uk" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("uk-UA")),
            "bg" => local.ToString("d MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("bg-BG")),
            // 阿拉伯语：使用公历与西方数字
            "ar" => local.ToString("d MMMM yyyy HH:mm", ArabicDateCulture),
            "zht" => local.ToString("yyyy年M月d日 HH:mm", CultureInfo.GetCultureInfo("zh-TW")),
            _ => local.ToString("yyyy年M月d日 HH:mm", CultureInfo.GetCultureInfo("zh-CN")),
        };
    }

    static CultureInfo CreateArabicDateCulture()
    {
        // GetCultureInfo returns a read-only culture, so it is cloned before its calendar and
        // digit settings are changed.
        var ci = (CultureInfo)CultureInfo.GetCultureInfo("ar").Clone();
        ci.DateTimeFormat.Calendar = new GregorianCalendar();
        ci.NumberFormat.DigitSubstitution = DigitShapes.None;
        ci.NumberFormat.NativeDigits = new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        return ci;
    }

    /// <summary>
    /// Built once by the static initializer and reused on every Arabic call.
    /// </summary>
    static readonly CultureInfo ArabicDateCulture = CreateArabicDateCulture();

    static bool TryGetBuildLocalTime(out DateTime local)
    {
        local = default;
        string? raw = ReadBuildStamp();
        if (string.IsNullOrEmpty(raw))
            return false;
        // The stamp is parsed with the invariant culture, and a stamp with no offset is treated as
        // local time.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out local);
    }

    static string? ReadBuildStamp()
    {
        foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(attr.Key, "BuildStamp", StringComparison.Ordinal))
                return attr.Value;
        }

        return null;
    }

    static string? ReadInformationalVersion()
        => Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
}
