/*
 * Maps stored model keys onto built-in identifiers, web addresses and toolbar localization keys.
 * Every helper first passes its input through NormalizeKey, so case differences and blank input
 * resolve the same way. Keys that match no built-in value pass through trimmed and are treated as
 * custom.
 */
using System;

namespace CalmeFen.AiAnswer;

/// <summary>工具栏 AI 答题模型标识（持久化）。</summary>
public static class AiAnswerModelOptions
{
    public const string Doubao = "doubao";
    /// <summary>独立豆包桌面程序。</summary>
    public const string DoubaoApp = "doubao_app";
    public const string ChatGpt = "chatgpt";
    /// <summary>默认模型标识。</summary>
    public const string DefaultKey = Doubao;

    /// <summary>「添加自定义 AI」占位标识。</summary>
    public const string AddCustomTag = "ai_custom_add";

    public const string DoubaoWebUrl = "https://www.doubao.com/";
    public const string ChatGptWebUrl = "https://chatgpt.com/";

    /// <summary>
    /// Null, empty or whitespace yields Doubao. Built-in keys match case-insensitively and return
    /// the canonical constant, so "ChatGPT" becomes "chatgpt". Any other key is returned trimmed.
    /// </summary>
    public static string NormalizeKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Doubao;
        if (string.Equals(key, Doubao, StringComparison.OrdinalIgnoreCase))
            return Doubao;
        if (string.Equals(key, DoubaoApp, StringComparison.OrdinalIgnoreCase))
            return DoubaoApp;
        if (string.Equals(key, ChatGpt, StringComparison.OrdinalIgnoreCase))
            return ChatGpt;
        return key.Trim();
    }

    public static bool IsBuiltInKey(string? key)
    {
        var k = NormalizeKey(key);
        return k is Doubao or DoubaoApp or ChatGpt;
    }

    /// <summary>独立豆包桌面程序（非 WebView2 网页）。</summary>
    public static bool IsDoubaoAppKey(string? key) =>
        string.Equals(NormalizeKey(key), DoubaoApp, StringComparison.Ordinal);

    /// <summary>
    /// Only ChatGpt gets its own address; DoubaoApp and any custom key fall back to the Doubao web
    /// address.
    /// </summary>
    public static string GetUrl(string? key) =>
        NormalizeKey(key) == ChatGpt ? ChatGptWebUrl : DoubaoWebUrl;

    /// <summary>The custom web AI entries (see <see cref="AiCustomModelStore"/>), for model pickers.</summary>
    internal static IReadOnlyList<AiCustomModelStore.Entry> LoadEntries() => AiCustomModelStore.Load();

    /// <summary>
    /// DoubaoApp and ChatGpt get their own labels; Doubao and custom keys share the Doubao label.
    /// </summary>
    public static string GetToolbarModelLocalizationKey(string? key) =>
        NormalizeKey(key) switch
        {
            DoubaoApp => "toolbar.ai_model_doubao_app",
            ChatGpt => "toolbar.ai_model_chatgpt",
            _ => "toolbar.ai_model_doubao"
        };
}
