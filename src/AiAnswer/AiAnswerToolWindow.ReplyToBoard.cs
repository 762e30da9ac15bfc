using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalmeFen.AiAnswer;

/// <summary>
/// Reading the AI's reply back: parsing script results, loading reply images, tidying reply
/// Markdown for the board, and the bar's "paste to board" button.
/// </summary>
public partial class AiAnswerToolWindow
{
    private const int MaxReplyImageBytes = 20 * 1024 * 1024;

    private static readonly Regex OpenAiFileId = new(@"(?<![A-Za-z0-9])file[-_][A-Za-z0-9]{6,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// The object a script or DevTools call returned, also when it came back as a JSON string
    /// holding the object; null for anything else.
    /// </summary>
    internal static JsonElement? TryParseScriptObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String)
            {
                string? inner = root.GetString();
                if (string.IsNullOrWhiteSpace(inner))
                    return null;
                using var innerDoc = JsonDocument.Parse(inner);
                return innerDoc.RootElement.ValueKind == JsonValueKind.Object ? innerDoc.RootElement.Clone() : null;
            }

            return root.ValueKind == JsonValueKind.Object ? root.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>One form for an image address, so the same image under two spellings matches.</summary>
    internal static string NormalizeReplyImageAddress(string address)
    {
        string normalized = NormalizeImageReference(address);
        return ResolvedRemoteImageEndpoint(normalized) ?? normalized;
    }

    /// <summary>The OpenAI file id in a generated image's address (file-… or file_…), or null.</summary>
    internal static string? OpenAiGeneratedImageAssetId(string address)
    {
        Match m = OpenAiFileId.Match(address);
        return m.Success ? m.Value : null;
    }

    private static string FormatBoardMarkdownCore(string text, bool includeImages)
    {
        string board = ApplyBoardDisplayMarkdownRules(text.Replace("\r\n", "\n"), includeImages);
        return Regex.Replace(board, @"\n{3,}", "\n\n");
    }

    /// <summary>The pictures that <see cref="ExtractReplyImagesScript"/> finds on the page, each that loads.</summary>
    private async Task<List<BitmapSource>> LoadReplyImagesAsync(bool preferMarks)
    {
        string raw = await WebView.ExecuteScriptAsync(ExtractReplyImagesScript(preferMarks)).ConfigureAwait(true);
        string[] sources;
        try
        {
            sources = JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            sources = Array.Empty<string>();
        }

        var images = new List<BitmapSource>();
        foreach (string src in sources)
            if (await TryLoadReplyImageAsync(src).ConfigureAwait(true) is { } bitmap)
                images.Add(bitmap);
        return images;
    }

    /// <summary>
    /// Loads a reply image: data: addresses are decoded, others are fetched by the page itself
    /// (with its sign-in), and http(s) ones directly when that fails. Null when it can't be had.
    /// </summary>
    private async Task<BitmapSource?> TryLoadReplyImageAsync(string src)
    {
        try
        {
            byte[]? data = null;
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = src.IndexOf(',');
                if (comma > 0 && src[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                    data = Convert.FromBase64String(src[(comma + 1)..]);
            }
            else
            {
                data = await FetchInPageAsync(src).ConfigureAwait(true);
                if (data == null && Uri.TryCreate(src, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    data = await ReplyImageHttp.GetByteArrayAsync(uri).ConfigureAwait(true);
            }

            return data is { Length: > 0 and <= MaxReplyImageBytes } ? DecodeReplyImageBytes(data) : null;
        }
        catch (Exception ex)
        {
            CrashLogger.Log("AI: reply image load failed: " + ex.Message);
            return null;
        }
    }

    private async Task<byte[]?> FetchInPageAsync(string src)
    {
        var core = WebView.CoreWebView2;
        if (core is null)
            return null;
        string expression = "fetch(" + JsonSerializer.Serialize(src) + ", { credentials: 'include' })"
            + ".then(r => r.ok ? r.blob() : null)"
            + ".then(b => b && new Promise(res => { const fr = new FileReader();"
            + " fr.onload = () => res(String(fr.result).split(',')[1] || null); fr.onerror = () => res(null); fr.readAsDataURL(b); }))"
            + ".catch(() => null)";
        string args = JsonSerializer.Serialize(new { expression, awaitPromise = true, returnByValue = true });
        string raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", args).ConfigureAwait(true);
        if (TryParseScriptObject(raw) is { } response
            && response.TryGetProperty("result", out var result)
            && result.TryGetProperty("value", out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } base64)
            return Convert.FromBase64String(base64);
        return null;
    }

    private async void PasteToCanvasButton_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current?.MainWindow is not MainWindow main || !main.CanInsertAiReplyTextOnCanvas())
        {
            ShowPasteStatus(Localizer.GetString("ai_answer.paste_to_canvas_unavailable"), true);
            return;
        }

        PasteToCanvasButton.IsEnabled = false;
        try
        {
            var (text, images, generating) = await ReadReplyForBoardAsync().ConfigureAwait(true);
            if (generating)
            {
                ShowPasteStatus(Localizer.GetString("ai_answer.reply_generating"), true);
                return;
            }

            // Images first; the text then goes below them on the page's next free row.
            double imagesBottom = images.Count > 0 ? main.TryInsertAiReplyImagesOnCanvas(images, this) : 0;
            int texts = string.IsNullOrWhiteSpace(text) ? 0 : main.TryInsertAiReplyTextOnCanvas(text, this);
            bool any = texts > 0 || imagesBottom > 0;
            ShowPasteStatus(Localizer.GetString(any ? "ai_answer.paste_to_canvas_done" : "ai_answer.paste_to_canvas_empty"), !any);
        }
        finally
        {
            PasteToCanvasButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The text selected in the page, else the latest reply, read the way its site allows: ChatGPT
    /// and Doubao through their helpers, any other page through the board bridge.
    /// </summary>
    private async Task<(string? Text, IReadOnlyList<BitmapSource> Images, bool Generating)> ReadReplyForBoardAsync()
    {
        var none = Array.Empty<BitmapSource>();
        // Text the user selected in the page wins, as the bar's hint says.
        if (WebView.CoreWebView2 is not null
            && JsonSerializer.Deserialize<string?>(await WebView.ExecuteScriptAsync("window.__xsBoardSelection?.() || ''").ConfigureAwait(true))
                is { Length: > 0 } selection)
            return (RepairMathLineBreaks(selection), none, false);
        if (IsChatGptBoardReply)
        {
            var reply = await TryReadChatGptReplyAsync().ConfigureAwait(true);
            if (reply is null)
                return (null, none, false);
            if (reply.Generating)
                return (null, none, true);
            string? text = reply.ImagesOnly || string.IsNullOrEmpty(reply.Text)
                ? null
                : FormatChatGptBoardText(RemoveInsertedChatGptImageLinks(reply.Text, reply.Images.SelectMany(i => i.Addresses)));
            bool withImages = reply.IncludeImages || _canvasPasteImages;
            return (text, withImages ? reply.Images.Select(i => i.Bitmap).ToList() : none, false);
        }

        if (IsDoubaoBoardReply)
        {
            var reply = await TryReadDoubaoReplyAsync(_canvasPasteImagesOnly, includeImages: _canvasPasteImages).ConfigureAwait(true);
            if (reply is null)
                return (null, none, false);
            return (_canvasPasteImagesOnly ? null : reply.Text, reply.Images, reply.Generating);
        }

        if (WebView.CoreWebView2 is null)
            return (null, none, false);
        string? plain = await TryExtractFromScriptAsync(() => WebView.ExecuteScriptAsync(PeekReplyScript(true))!).ConfigureAwait(true);
        var images = _canvasPasteImages ? await LoadReplyImagesAsync(true).ConfigureAwait(true) : new List<BitmapSource>();

        return (_canvasPasteImagesOnly ? null : plain, images, false);
    }
}
