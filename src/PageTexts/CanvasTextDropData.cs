using System.Windows;

namespace CalmeFen.PageTexts;

/// <summary>Extracts plain text from drag/drop or clipboard payload for the floating text widget.</summary>
internal static class CanvasTextDropData
{
    internal const int MaxChars = 4_000;
    internal const int MaxCharsAiReply = 20_000;

    public static bool CanAccept(IDataObject? data)
    {
        if (data == null)
            return false;
        var t = TryGetText(data);
        return !string.IsNullOrWhiteSpace(t);
    }

    public static string? TryGetText(IDataObject? data)
    {
        if (data == null)
            return null;
        string? raw = null;
        // UnicodeText is tried first. Text is used only when Unicode is absent, since ANSI text
        // can lose characters outside its code page.
        if (TryGetString(data, DataFormats.UnicodeText, out var u))
            raw = u;
        else if (TryGetString(data, DataFormats.Text, out var t))
            raw = t;
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
            return null;
        // Trimmed text longer than 4,000 UTF-16 units is cut, not rejected.
        return trimmed.Length > MaxChars
            ? trimmed[..MaxChars]
            : trimmed;
    }

    /// <summary>
    /// Any exception from the data object reads as "not present", so CanAccept returns false during
    /// drag-over instead of throwing.
    /// </summary>
    private static bool TryGetString(IDataObject data, string format, out string? value)
    {
        value = null;
        try
        {
            // autoConvert: same family as DataObject.GetData(format); default true.
            if (!data.GetDataPresent(format, autoConvert: true))
                return false;
            // Do not dispose COM/WinRT-backed RCWs (e.g. IAsyncInfo from packaging) — that throws.
            if (data.GetData(format, autoConvert: true) is string s)
            {
                value = s;
                return true;
            }
        }
        catch
        {
            // ignore
        }
        return false;
    }
}
