/*
 * Drives a chat web page hosted in WebView2 for two flows, board replies and meeting explain. It
 * checks that the page is one of two known HTTPS chat services, focuses and sends through page
 * scripts, and reads back the latest reply text and images. Each async operation captures the
 * current CoreWebView2, and often its source address, then rechecks them after every await.
 * Results from a page that was replaced or navigated away are therefore dropped as null, false or
 * an empty reply. Reply text is turned into plain board text by FormatBoardMarkdown and
 * FormatBoardMath, and DEBUG builds can attach probes that log page messages.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;

namespace CalmeFen.AiAnswer;

public partial class AiAnswerToolWindow : Window
{
    /// <summary>
    /// Board replies read from the main page only while the meeting split is inactive.
    /// </summary>
    private bool IsChatGptBoardReply => CanUseChatGptReply(false);

    /// <summary>
    /// Meeting-explain mode is allowed only while the meeting split is active, and board mode only
    /// while it is not; in both, the main WebView must be showing the chat page. Passing true while
    /// the split is off gives false.
    /// </summary>
    private bool CanUseChatGptReply(bool meetingExplain)
        => _meetingSplitActive == meetingExplain && IsChatGptPage(WebView.CoreWebView2?.Source);

    /// <summary>
    /// Accepts only absolute https addresses on the default port whose host equals one of the two
    /// exact names; a subdomain, plain http, an explicit non-default port or a null source all
    /// fail.
    /// </summary>
    private static bool IsChatGptPage(string? source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.IsDefaultPort
           && (uri.Host == "chatgpt.com" || uri.Host == "chat.openai.com");

    /// <summary>
    /// Registers ChatGptTurnScript for every document created from now on, so
    /// window.__xsChatGptTurn exists after navigation; a failure is swallowed, and the
    /// optional-chained calls below then evaluate to undefined.
    /// </summary>
    private static async Task RegisterChatGptTurnTrackingAsync(CoreWebView2 core)
    {
        try { await core.AddScriptToExecuteOnDocumentCreatedAsync(ChatGptTurnScript).ConfigureAwait(true); }
        catch (Exception) { }
    }

    private async Task<bool> FocusChatGptComposerAsync(bool sendAfterPaste, bool meetingExplain)
    {
        var core = WebView.CoreWebView2;
        // Returns before touching the page when there is no core or the requested mode does not
        // match the split state.
        if (core is null || !CanUseChatGptReply(meetingExplain)) return false;
        try
        {
            var mode = sendAfterPaste ? "true" : "false";
            // The === true comparison makes the script yield the JSON literal true or false, so
            // the string compare also works when the helper is missing (undefined === true is
            // false).
            var focused = await core.ExecuteScriptAsync("window.__xsChatGptTurn?.focusComposer(" + mode + ") === true")
                .ConfigureAwait(true) == "true";
            // The await can span a navigation or a core swap, so the mode and the identity of the
            // captured core are checked again; a focus on a page no longer shown counts as
            // failure.
            return focused && CanUseChatGptReply(meetingExplain) && ReferenceEquals(core, WebView.CoreWebView2);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Asks the page helper to stage a send and returns a handle pairing the core with the numeric
    /// id the page gives back; a non-integer result, a changed mode or core, or any exception gives
    /// null.
    /// </summary>
    private async Task<ChatGptScreenshotSend?> PrepareChatGptScreenshotSendAsync(
        string prompt, int imageCount, bool imagesOnly, bool includeImages, bool meetingExplain)
    {
        var core = WebView.CoreWebView2;
        if (core is null || !CanUseChatGptReply(meetingExplain)) return null;
        try
        {
            // JSON serialization quotes and escapes the prompt, so the object can be spliced into
            // the call as a JavaScript object literal.
            var args = JsonSerializer.Serialize(new { prompt, imageCount, imagesOnly, includeImages });
            var raw = await core.ExecuteScriptAsync("window.__xsChatGptTurn?.prepareSend(" + args + ")")
                .ConfigureAwait(true);
            // ExecuteScriptAsync returns JSON text, so an id of 7 arrives as "7" and parses, while
            // undefined arrives as "null" and fails.
            if (int.TryParse(raw, out var id) && CanUseChatGptReply(meetingExplain)
                && ReferenceEquals(core, WebView.CoreWebView2))
                return new ChatGptScreenshotSend(core, id);
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Completes a staged send and maps the page status to a bool. In meeting mode only sent gives
    /// true; board mode also gives true for handled-manually and clicked-unconfirmed.
    /// </summary>
    private async Task<bool> SendChatGptScreenshotAsync(
        ChatGptScreenshotSend? send, bool meetingExplain, System.Threading.CancellationToken ct)
    {
        // Cancelled or mode-mismatched calls return before any page work.
        if (ct.IsCancellationRequested || !CanUseChatGptReply(meetingExplain)) return false;
        // Stays not-ready when there is no handle or the core has changed, which leads to the
        // not-ready notice in board mode.
        var status = "not-ready";
        try
        {
            if (send is not null && ReferenceEquals(send.Core, WebView.CoreWebView2))
            {
                // While the send is awaited, cancelling the token posts cancelSend for this id to
                // the UI thread; disposing the registration at block end stops later cancellations
                // from reaching the page.
                using var cancellation = ct.Register(() => Dispatcher.BeginInvoke(async () =>
                {
                    try { await send.Core.ExecuteScriptAsync($"window.__xsChatGptTurn?.cancelSend({send.Id})"); }
                    catch { /* The page may already be gone. */ }
                }));
                // Register runs the callback at once on an already cancelled token, so this check
                // avoids starting a send that was just cancelled.
                if (ct.IsCancellationRequested) return false;
                // Runtime.evaluate through the DevTools protocol lets the promise from
                // sendWhenReady be awaited, returns the value by value, and marks the evaluation
                // as a user gesture.
                var routedArgs = JsonSerializer.Serialize(new
                {
                    expression = $"window.__xsChatGptTurn?.sendWhenReady({send.Id})",
                    awaitPromise = true,
                    returnByValue = true,
                    userGesture = true
                });
                var routed = await send.Core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", routedArgs)
                    .ConfigureAwait(true);
                // A result whose value is an object without a string status keeps not-ready; a
                // result with no object value at all counts as clicked-unconfirmed.
                if (TryParseScriptObject(routed) is { } routedResult
                    && routedResult.TryGetProperty("result", out var result)
                    && result.TryGetProperty("value", out var value)
                    && value.ValueKind == JsonValueKind.Object)
                {
                    if (value.TryGetProperty("status", out var rawStatus)
                        && rawStatus.ValueKind == JsonValueKind.String)
                        status = rawStatus.GetString() ?? status;
                }
                else
                    status = "clicked-unconfirmed";
            }
        }
        catch (Exception) { status = "clicked-unconfirmed"; }
        // Cancellation overrides any status, including sent.
        if (ct.IsCancellationRequested) return false;
        if (status == "sent" || (!meetingExplain && status == "handled-manually")) return true;
        // The board-mode notice separates an unconfirmed click from other failures, stays silent
        // for cancelled, and IsChatGptBoardReply rechecks that the page is still current.
        if (!meetingExplain && status != "cancelled" && IsChatGptBoardReply)
            ShowPasteStatus(Localizer.GetString(
                status == "clicked-unconfirmed" ? "ai_answer.chatgpt_send_unconfirmed"
                                                 : "ai_answer.chatgpt_send_not_ready"),
                true);
        // For example, an evaluate that throws gives clicked-unconfirmed, a notice and true in
        // board mode, but false in meeting mode.
        return !meetingExplain && status == "clicked-unconfirmed";
    }

    /// <summary>
    /// Reads the latest reply through ChatGptNativeCopyScript; every shown path returns a value,
    /// the empty reply standing for a stale page, generating, not copyable or any failure.
    /// </summary>
    private async Task<ChatGptBoardReply?> TryReadChatGptReplyAsync(bool meetingExplain = false)
    {
        var empty = new ChatGptBoardReply(null, false, Array.Empty<ChatGptReplyImage>(), false, false, false);
        var core = WebView.CoreWebView2;
        // The source is captured with the core, so a navigation inside the same core also
        // invalidates the capture.
        var source = core?.Source;
        if (core is null || !CanUseChatGptReply(meetingExplain)) return empty;

        // Rechecked after each await: mode, core identity and page address must all be unchanged.
        bool IsCurrentChatGptReplyCapture()
            => CanUseChatGptReply(meetingExplain) && ReferenceEquals(core, WebView.CoreWebView2)
               && WebView.CoreWebView2?.Source == source;

        try
        {
            var evaluateArgs = JsonSerializer.Serialize(new { expression = ChatGptNativeCopyScript, awaitPromise = true, returnByValue = true, userGesture = true });
            var nativeRaw = await core.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate", evaluateArgs).ConfigureAwait(true);
            // A page change during the evaluate, or any missing link in the result.value.status
            // chain, yields the empty reply.
            if (!IsCurrentChatGptReplyCapture() || TryParseScriptObject(nativeRaw) is not { } nativeResult
                || !nativeResult.TryGetProperty("result", out var nativeOut)
                || !nativeOut.TryGetProperty("value", out var nativeValue)
                || nativeValue.ValueKind != JsonValueKind.Object
                || !nativeValue.TryGetProperty("status", out var statusProperty)
                || statusProperty.ValueKind != JsonValueKind.String)
                return empty;
            var status = statusProperty.GetString();
            var reason = nativeValue.TryGetProperty("reason", out var reasonProperty) && reasonProperty.ValueKind == JsonValueKind.String
                ? reasonProperty.GetString() : null;
            if (nativeValue.TryGetProperty("tracking", out var tracking))
                _ = tracking.ValueKind;
            // A reply still streaming is reported as generating with no content, and any status
            // other than copyable means nothing to read.
            if (status == "generating") return empty with { Generating = true };
            if (status != "copyable") return empty;
            // imagesOnly forces includeImages and also suppresses text, so body stays null in that
            // case.
            var imagesOnly = nativeValue.TryGetProperty("imagesOnly", out var io)
                             && io.ValueKind == JsonValueKind.True;
            var includeImages = imagesOnly || (nativeValue.TryGetProperty("includeImages", out var ii)
                                               && ii.ValueKind == JsonValueKind.True);
            string? body = null;
            // Text is only unwrapped and trimmed here; board formatting is done separately through
            // FormatChatGptBoardText.
            if (!imagesOnly && nativeValue.TryGetProperty("text", out var textProperty)
                && textProperty.ValueKind == JsonValueKind.String)
                body = UnwrapReplyMarks(textProperty.GetString() ?? "").Trim();
            var images = new List<ChatGptReplyImage>();
            var imagesFailed = false;
            // Images are loaded only when the page gave a non-empty array and a string key for the
            // reply, so that key can be rechecked after loading.
            if (includeImages && nativeValue.TryGetProperty("images", out var imagesProperty)
                && imagesProperty.ValueKind == JsonValueKind.Array && imagesProperty.GetArrayLength() > 0
                && nativeValue.TryGetProperty("key", out var keyProperty)
                && keyProperty.ValueKind == JsonValueKind.String)
            {
                // Serializing the key yields a quoted JavaScript string literal for the isCurrent
                // call.
                var currentScript = "window.__xsChatGptTurn?.isCurrent("
                                     + JsonSerializer.Serialize(keyProperty.GetString()) + ") === true";
                foreach (var item in imagesProperty.EnumerateArray())
                {
                    // Each image load awaits, so the page is rechecked before every item and any
                    // change drops the whole reply.
                    if (!IsCurrentChatGptReplyCapture()) return empty;
                    // Malformed entries and empty sources are skipped without marking failure;
                    // only a src that fails to load sets imagesFailed.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    if (!item.TryGetProperty("src", out var sourceProperty)
                        || sourceProperty.ValueKind != JsonValueKind.String) continue;
                    var src = sourceProperty.GetString();
                    if (string.IsNullOrEmpty(src)) continue;
                    var bitmap = await TryLoadReplyImageAsync(src).ConfigureAwait(true);
                    if (bitmap is null) { imagesFailed = true; continue; }
                    // The loaded src comes first; an original address is added only when non-empty
                    // and different, so each image carries one or two addresses.
                    var addresses = new List<string> { src };
                    if (item.TryGetProperty("original", out var originalProperty)
                        && originalProperty.ValueKind == JsonValueKind.String
                        && originalProperty.GetString() is { Length: > 0 } original
                        && original != src)
                        addresses.Add(original);
                    images.Add(new ChatGptReplyImage(bitmap, addresses));
                }
                // After all loads, the page must still be current and isCurrent must confirm the
                // key, or text and images from a superseded reply are discarded.
                if (!IsCurrentChatGptReplyCapture()
                    || await core.ExecuteScriptAsync(currentScript).ConfigureAwait(true) != "true"
                    || !IsCurrentChatGptReplyCapture()) return empty;
            }
            // Failed loads do not discard the reply; they are flagged next to the images that did
            // load.
            return new ChatGptBoardReply(body, false, images, imagesFailed, imagesOnly, includeImages);
        }
        catch (Exception) { }
        return empty;
    }

    /// <summary>
    /// Internal entry point over FormatBoardMarkdown with the same default.
    /// </summary>
    internal static string FormatChatGptBoardText(string text, bool includeImages = true)
        => FormatBoardMarkdown(text, includeImages);

    private static string FormatBoardMarkdown(string text, bool includeImages = true)
    {
        // A RegexMatchTimeoutException from the core pass returns the input unchanged and
        // untrimmed; only a completed pass is trimmed.
        try { return FormatBoardMarkdownCore(text, includeImages).Trim(); }
        catch (RegexMatchTimeoutException) { return text; }
    }

    /// <summary>
    /// Converts a LaTeX math fragment to plain text in a fixed order: strip inline delimiters,
    /// flatten alignment environments into lines, drop sizing commands, convert simple scripts,
    /// unwrap sqrt, frac and style commands, then map named symbols.
    /// </summary>
    private static string FormatBoardMath(string math)
    {
        math = math.Trim();
        // Removes \( and \) delimiters written with one or more backslashes and keeps the content,
        // so \\(x+1\\) becomes x+1.
        math = Regex.Replace(math, @"\\+\((.*?)\\+\)", "$1", RegexOptions.Singleline);
        // Handles aligned, align, gathered, gather and split with one or two leading backslashes;
        // the backreference requires the end tag to name the same environment.
        math = Regex.Replace(math,
            @"(?<escape>\\{1,2})begin\s*\{(?<env>aligned\*?|align\*?|gathered|gather\*?|split)\}(?<rows>[\s\S]*?)\\{1,2}end\s*\{\k<env>\}",
            match =>
            {
                // Alignment ampersands are dropped unless preceded by a backslash, so \& survives.
                var rows = Regex.Replace(match.Groups["rows"].Value, @"(?<!\\)&", "");
                // With single-backslash source a row break is two backslashes; with doubled
                // escaping it is four, or two not followed by a backslash or letter, so a doubled
                // command such as \\frac is not taken as a break.
                var separator = match.Groups["escape"].Length == 2 ? @"(?:\\{4}|\\{2}(?![\\A-Za-z]))" : @"\\{2}";
                // An optional spacing argument such as [2pt] or [.5em] after the break, plus the
                // following newline, is consumed so each break gives exactly one newline.
                rows = Regex.Replace(rows,
                    separator + @"(?:[ \t]*\[[+-]?(?:\d+(?:\.\d*)?|\.\d+)[ \t]*(?:em|ex|pt|mm|cm|in)\])?[ \t]*(?:\r?\n[ \t]*)?",
                    "\n");
                // Each row is trimmed, so "x &= 1 \\ y &= 2" becomes the lines "x = 1" and "y =
                // 2".
                return string.Join("\n", rows.Trim().Split('\n').Select(row => row.Trim()));
            });
        // Removes left, right and displaystyle but keeps their delimiters, so \left( becomes (.
        math = Regex.Replace(math, @"\\{1,2}(?:left|right|displaystyle)\b", "");
        // Runs before the unwrap loop because those patterns only match brace-free arguments;
        // \frac{x^{2}}{2} becomes \frac{x²}{2} here and then (x²)/(2).
        math = Regex.Replace(math, @"([\^_])\{([0-9+\-=()]+)\}", FormatScript);
        // Each pass unwraps only innermost commands, so repeating until nothing changes peels
        // nesting outward, capped at 32 passes: \sqrt{\frac{a}{b}} becomes \sqrt{(a)/(b)} and then
        // √((a)/(b)).
        for (var pass = 0; pass < 32; pass++)
        {
            var before = math;
            math = Regex.Replace(math, @"\\{1,2}sqrt\s*\{([^{}]*)\}", "√($1)");
            math = Regex.Replace(math, @"\\{1,2}(?:dfrac|tfrac|frac)\s*\{([^{}]*)\}\s*\{([^{}]*)\}", "($1)/($2)");
            math = Regex.Replace(math, @"\\{1,2}(?:boxed|boldsymbol|mathbf|mathrm|mathit|text)\s*\{([^{}]*)\}", "$1");
            if (math == before) break;
        }
        // Remaining named commands map to symbols; an unknown name such as \mathcal keeps its
        // original text, backslashes included.
        math = Regex.Replace(math, @"\\{1,2}([A-Za-z]+)", m => m.Groups[1].Value switch
        {
            "cdot" => "·", "times" => "×", "div" => "÷", "pm" => "±", "mp" => "∓",
            "leq" or "le" => "≤", "geq" or "ge" => "≥", "neq" or "ne" => "≠", "approx" => "≈",
            "infty" => "∞", "pi" => "π", "theta" => "θ", "alpha" => "α", "beta" => "β", "gamma" => "γ",
            "sum" => "∑", "int" => "∫", "quad" => "  ", "qquad" => "    ", _ => m.Value
        });
        // Converts a script to Unicode super- or subscripts; if any character has no mapping the
        // whole script falls back to ^(...) or _(...), so ^{2+1} gives ²⁺¹ while ^{n} gives ^(n).
        string FormatScript(Match m)
        {
            var superscript = m.Groups[1].Value == "^";
            // Group 2 holds a braced argument and group 3 a single bare digit from the later
            // pattern.
            var arguments = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            var map = superscript ? "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾" : "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎";
            var chars = arguments.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                // Both maps follow this character order, so the index found here selects the
                // matching Unicode character.
                var index = "0123456789+-=()".IndexOf(chars[i]);
                if (index < 0) return m.Groups[1].Value + "(" + arguments + ")";
                chars[i] = map[index];
            }
            return new string(chars);
        }
        // The spacing commands \, \; \: \! and backslash-space each become one space.
        math = Regex.Replace(math, @"\\{1,2}[,;:! ]", " ");
        // Escaped &, % and # keep just the character.
        math = Regex.Replace(math, @"\\{1,2}([&%#])", "$1");
        // Second script pass after symbol mapping, which also catches bare digits such as x^2;
        // ^{\pi} is now ^{π} and becomes ^(π).
        math = Regex.Replace(math, @"([\^_])(?:\{([^{}]+)\}|([0-9]))", FormatScript);
        // Leftover empty brace pairs are dropped unless the opening brace is escaped.
        return Regex.Replace(math, @"(?<!\\)\{\s*\}", "").Trim();
    }

    /// <summary>
    /// Removes link tokens for images already inserted, matching normalized addresses or, when
    /// OpenAiGeneratedImageAssetId yields one, the same asset id under a different address.
    /// </summary>
    internal static string RemoveInsertedChatGptImageLinks(
        string text, IEnumerable<string> insertedAddresses)
    {
        // Ordinal sets compare normalized addresses exactly, with no case folding.
        var inserted = new HashSet<string>(StringComparer.Ordinal);
        var insertedGalleryAssets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var address in insertedAddresses)
        {
            var normalized = NormalizeReplyImageAddress(address);
            inserted.Add(normalized);
            if (OpenAiGeneratedImageAssetId(normalized) is { } assetId)
                insertedGalleryAssets.Add(assetId);
        }
        // With nothing inserted the text comes back untouched and untrimmed; otherwise the result
        // is trimmed.
        if (inserted.Count == 0) return text;
        return ChatGptReplyLinkTokens.Replace(text, match =>
        {
            // Group 3 of ChatGptReplyLinkTokens is the address; whitespace and angle brackets, as
            // in markdown <url> form, are stripped before normalizing.
            var address = match.Groups[3].Value.Trim().Trim('<', '>');
            var normalized = NormalizeReplyImageAddress(address);
            var assetId = OpenAiGeneratedImageAssetId(normalized);
            // && binds tighter than ||, so the asset check applies only when an id was found; a
            // matching token is replaced by nothing.
            return inserted.Contains(normalized) || assetId is not null && insertedGalleryAssets.Contains(assetId)
                ? ""
                : match.Value;
        }).Trim();
    }

    /// <summary>
    /// Calls to this method are removed from builds without DEBUG, and their argument expressions
    /// are not evaluated there.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void WriteChatGptDebug(string message)
    {
        if (!ChatGptDebugEnabled) return;
    }

    /// <summary>
    /// When enabled, logs probe messages from the chat page and runs ChatGptProbeScript after each
    /// successful navigation to it; calls are also compiled out without DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void AttachChatGptProbe(CoreWebView2 core)
    {
        if (!ChatGptDebugEnabled) return;
        core.WebMessageReceived += (_, args) =>
        {
            // Both the message origin and the core's current page must be the chat site.
            if (!IsChatGptPage(args.Source) || !IsChatGptPage(core.Source)) return;
            try
            {
                var json = args.WebMessageAsJson;
                // Messages over 16,384 characters are ignored before parsing.
                if (json.Length > 16_384) return;
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                // Only an object with kind xs-chatgpt-probe and a state property is logged, and
                // then only the JSON kind of state.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                    && kind.GetString() == "xs-chatgpt-probe"
                    && root.TryGetProperty("state", out var state))
                    WriteChatGptDebug("page " + state.ValueKind);
            }
            catch (JsonException) { }
        };
        core.NavigationCompleted += async (_, args) =>
        {
            // Failed navigations and other sites are skipped; script errors are caught inside this
            // async handler.
            if (!args.IsSuccess || !IsChatGptPage(core.Source)) return;
            try { await core.ExecuteScriptAsync(ChatGptProbeScript).ConfigureAwait(true); }
            catch (Exception) { }
        };
    }

    /// <summary>
    /// Same split rule as the chat-page board mode, applied to the other service.
    /// </summary>
    private bool IsDoubaoBoardReply => CanUseDoubaoReply(false);

    private bool CanUseDoubaoReply(bool meetingExplain)
        => _meetingSplitActive == meetingExplain && IsDoubaoWebPage(WebView.CoreWebView2?.Source);

    /// <summary>
    /// Runs DoubaoSendButtonScript until it reports clicked, polling every 75 ms while it reports
    /// not-ready for about 2 seconds; any other outcome, a stale draft or cancellation returns
    /// false.
    /// </summary>
    private async Task<bool> SendDoubaoDraftAsync(
        string draftSource, string draftId, int images, string prompt,
        bool meetingExplain, System.Threading.CancellationToken ct)
    {
        var core = WebView.CoreWebView2;
        // Started before the first attempt, so the 2-second budget covers script time as well as
        // delays.
        var wait = System.Diagnostics.Stopwatch.StartNew();

        // Meeting mode binds the draft to the split core and its recorded source, board mode to
        // the main core and its current source; cancellation, a mode change, or a different core
        // or address ends polling.
        bool IsCurrentDraft()
            => !ct.IsCancellationRequested && CanUseDoubaoReply(meetingExplain)
               && ((meetingExplain && ReferenceEquals(core, _meetingSplitCore))
                   || (!meetingExplain && ReferenceEquals(core, WebView.CoreWebView2)))
               && ((meetingExplain && _meetingSplitSource == draftSource)
                   || (!meetingExplain && WebView.CoreWebView2?.Source == draftSource))
               && core is not null;

        try
        {
            while (IsCurrentDraft())
            {
                var args = JsonSerializer.Serialize(new { draftId, images, prompt });
                // core cannot be null here because IsCurrentDraft requires it.
                var outcome = await core!.ExecuteScriptAsync(
                    $"({DoubaoSendButtonScript})({args})").ConfigureAwait(true);
                // ExecuteScriptAsync returns JSON, so string results arrive quoted.
                if (outcome == "\"clicked\"") return true;
                // The elapsed check follows each attempt: not-ready at 1,950 ms still waits 75 ms
                // and tries again, so the last try can start past 2 seconds.
                if (outcome != "\"not-ready\"" || wait.ElapsedMilliseconds >= 2_000) break;
                // Task.Delay throws OperationCanceledException on cancellation, which is caught
                // below and returns false without a notice.
                await Task.Delay(75, ct).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception)
        {
            // Other failures show the unconfirmed notice only in board mode and only while the
            // draft is still current.
            if (!meetingExplain && IsCurrentDraft())
                ShowPasteStatus(Localizer.GetString("ai_answer.chatgpt_send_unconfirmed"), true);
            return false;
        }
        // Reached on timeout, an unexpected outcome, or a draft no longer current; the notice
        // needs the draft current and board mode.
        if (IsCurrentDraft() && !meetingExplain)
            ShowPasteStatus(Localizer.GetString("ai_answer.chatgpt_send_not_ready"), true);
        return false;
    }

    /// <summary>
    /// Marks the replies present now in a page-side WeakSet and returns a JSON text describing the
    /// last visible reply.
    /// </summary>
    internal async Task<string?> ReadDoubaoMeetingBaselineAsync()
    {
        var core = WebView.CoreWebView2;
        // Runs only in meeting mode, with the split active.
        if (core is null || !CanUseDoubaoReply(true)) return null;
        // The script returns null off the expected origins and an empty string when no reply is
        // visible; otherwise it returns a JSON array of message id, up to 20,000 characters of
        // text without action bars or buttons, and up to eight image sources of at most 1,024
        // characters each.
        var raw = await core.ExecuteScriptAsync("""
            ((reply = null, remember = false) => {
              if (!['https://doubao.com','https://www.doubao.com'].includes(location.origin)) return null;
              const replies = [...document.querySelectorAll('[data-testid="receive_message"]')];
              if (remember) window.__xsDoubaoPreviousReplies = new WeakSet(replies);
              reply ??= replies.filter(el =>
                el.getClientRects().length && getComputedStyle(el).visibility === 'visible'
                && !el.closest('[hidden],[aria-hidden="true"]')).at(-1);
              if (!reply) return '';
              const content = reply.cloneNode(true);
              content.querySelectorAll('[data-testid="message_action_bar"],button,[role="button"]').forEach(el => el.remove());
              return JSON.stringify([reply.closest('[data-message-id]')?.getAttribute('data-message-id') || '',
                content.textContent.trim().slice(0,20000),
                [...content.querySelectorAll('img[src]')].slice(0, 8).map(el => el.getAttribute('src').slice(0,1024))]);
            })(null, true)
            """).ConfigureAwait(true);
        // The script's result is JSON-encoded again, so deserializing to string yields the inner
        // JSON text, an empty string, or null.
        return JsonSerializer.Deserialize<string>(raw);
    }

    /// <summary>
    /// Reads the latest reply with DoubaoCopyReplyScript; a non-null baseline selects meeting mode.
    /// Gives null on a stale page, a missing field or an exception, a generating marker while
    /// streaming, and otherwise formatted text with the loaded images.
    /// </summary>
    private async Task<DoubaoReply?> TryReadDoubaoReplyAsync(
        bool imagesOnly, string? meetingBaseline = null, bool includeImages = false)
    {
        var meetingExplain = meetingBaseline is not null;
        var core = WebView.CoreWebView2;
        if (core is null || !CanUseDoubaoReply(meetingExplain)) return null;
        var source = core.Source;

        bool IsCurrentDoubaoReplyCapture()
            => CanUseDoubaoReply(meetingExplain) && ReferenceEquals(core, WebView.CoreWebView2)
               && WebView.CoreWebView2?.Source == source;

        try
        {
            // Images are requested when imagesOnly, meeting mode or includeImages is set; in board
            // mode the baseline serializes as null.
            var arguments = JsonSerializer.Serialize(new {
                imagesOnly, includeImages = imagesOnly || meetingExplain || includeImages, baseline = meetingBaseline });
            // The copy script is invoked with the arguments and DoubaoMeetingReplySnapshot spliced
            // in, through Runtime.evaluate so its promise is awaited and it runs as a user
            // gesture.
            var reader = JsonSerializer.Serialize(new
            {
                expression = $"({DoubaoCopyReplyScript})({arguments}, {DoubaoMeetingReplySnapshot})",
                awaitPromise = true, returnByValue = true, userGesture = true
            });
            var raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", reader).ConfigureAwait(true);
            if (!IsCurrentDoubaoReplyCapture() || TryParseScriptObject(raw) is not { } response
                || !response.TryGetProperty("result", out var output)
                || !output.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.Object)
                return null;
            // The generating check comes before the ticket, so a generating result needs no
            // ticket.
            if (value.TryGetProperty("status", out var status)
                && status.ValueKind == JsonValueKind.String && status.GetString() == "generating")
                return new DoubaoReply(null, new List<BitmapSource>(), true, false);
            // The ticket is needed for the final current() check; a missing or non-integer ticket
            // gives null.
            if (!value.TryGetProperty("ticket", out var ticketProperty)
                || !ticketProperty.TryGetInt32(out var ticket)) return null;
            // Text is formatted into board text here with images allowed in the markdown pass;
            // body stays null when no text string is present.
            string? body = value.TryGetProperty("text", out var textProperty)
                           && textProperty.ValueKind == JsonValueKind.String
                ? FormatBoardMarkdown(UnwrapReplyMarks(textProperty.GetString() ?? ""), true)
                : null;
            var images = new List<BitmapSource>();
            var imagesFailed = false;
            // Non-string or empty entries and failed loads set imagesFailed; the reply still
            // returns with whatever loaded.
            if (value.TryGetProperty("images", out var imageSources)
                && imageSources.ValueKind == JsonValueKind.Array)
                foreach (var item in imageSources.EnumerateArray())
                {
                    // Each load awaits, so the page is rechecked before every image.
                    if (!IsCurrentDoubaoReplyCapture()) return null;
                    var sourceUrl = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    var bitmap = string.IsNullOrEmpty(sourceUrl)
                        ? null
                        : await TryLoadReplyImageAsync(sourceUrl).ConfigureAwait(true);
                    if (bitmap is not null) images.Add(bitmap);
                    else imagesFailed = true;
                }
            // The page must stay current on both sides of the ticket check, and current() must
            // confirm the ticket, or the whole capture is discarded.
            return IsCurrentDoubaoReplyCapture()
                   && (await core.ExecuteScriptAsync(
                           $"window.__xsDoubaoCopy?.current({ticket}) === true")
                       .ConfigureAwait(true)) == "true"
                   && IsCurrentDoubaoReplyCapture()
                ? new DoubaoReply(body, images, false, imagesFailed)
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Compiled out without DEBUG, along with its argument expressions.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void WriteDoubaoDebug(string status)
    {
        if (!DoubaoDebugEnabled) return;
    }

    /// <summary>
    /// Same address rule as IsChatGptPage, with this service's two host names.
    /// </summary>
    private static bool IsDoubaoWebPage(string? source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
           && (uri.Host == "www.doubao.com" || uri.Host == "doubao.com");

    /// <summary>
    /// Same probe pattern as for the chat page, but silent while the meeting split is active.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void AttachDoubaoProbe(CoreWebView2 core)
    {
        if (!DoubaoDebugEnabled) return;
        core.WebMessageReceived += (_, args) =>
        {
            if (_meetingSplitActive || !IsDoubaoWebPage(args.Source) || !IsDoubaoWebPage(core.Source)) return;
            var json = args.WebMessageAsJson;
            if (json.Length > 16_384) return;
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                    && kind.GetString() == "xs-doubao-probe"
                    && root.TryGetProperty("state", out var state))
                    WriteDoubaoDebug("page " + state.ValueKind);
            }
            catch (JsonException) { }
        };
        core.NavigationCompleted += async (_, args) =>
        {
            if (!args.IsSuccess || _meetingSplitActive || !IsDoubaoWebPage(core.Source)) return;
            try { await core.ExecuteScriptAsync(DoubaoProbeScript).ConfigureAwait(true); }
            catch (Exception) { }
        };
    }

    /// <summary>
    /// Optional-call syntax in both scripts makes a missing page function yield undefined instead
    /// of a script error.
    /// </summary>
    private static string ExtractReplyImagesScript(bool preferMarks)
        => "window.__xsBoardGetReplyImages?.(" + (preferMarks ? "true" : "false") + ")";

    private static string PeekReplyScript(bool preferMarks)
        => "window.__xsBoardPeekReply?.(" + (preferMarks ? "true" : "false") + ")";

    /// <summary>
    /// Hooks the current core once: attaches the frame handler, registers
    /// CaptureBlurSelectionScript for future documents and runs it on the current one. The flag is
    /// set first and cleared if a call throws synchronously, so a later call can retry.
    /// </summary>
    private void EnsurePasteBridgeHook()
    {
        if (_pasteBridgeHooked || WebView.CoreWebView2 is null) return;
        _pasteBridgeHooked = true;
        try
        {
            // Removing before adding keeps a single subscription even if the handler was attached
            // earlier.
            WebView.CoreWebView2.FrameCreated -= OnAiWebFrameCreated;
            WebView.CoreWebView2.FrameCreated += OnAiWebFrameCreated;
            WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(CaptureBlurSelectionScript);
            WebView.ExecuteScriptAsync(CaptureBlurSelectionScript);
        }
        catch { _pasteBridgeHooked = false; }
    }
}
