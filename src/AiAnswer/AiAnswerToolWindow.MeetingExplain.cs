using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace CalmeFen.AiAnswer;

/// <summary>
/// Meeting explain through the split web page: wait for the page, take a baseline of the latest
/// reply, and wait for the new reply after the explain prompt was sent.
/// </summary>
public partial class AiAnswerToolWindow
{
    /// <summary>
    /// The latest reply on any chat page: {text, images (count), generating}; generating while a
    /// ChatGPT stop button shows or a Doubao reply has no action bar yet.
    /// </summary>
    private const string MeetingExplainPeekScript = """
        (() => {
          const visible = el => el.getClientRects().length > 0 && !el.closest('[hidden],[aria-hidden="true"]');
          const reply = [...document.querySelectorAll(
            '[data-message-author-role="assistant"],[data-testid="receive_message"],[data-role="assistant"]')].filter(visible).at(-1);
          if (!reply) return { text: '', images: 0, generating: false };
          const generating = !!document.querySelector('[data-testid="stop-button"],[data-testid="chat_input_stop_button"]')
            || (reply.matches('[data-testid="receive_message"]') && !reply.querySelector('[data-testid="message_action_bar"]'));
          const content = reply.cloneNode(true);
          content.querySelectorAll('[data-testid="message_action_bar"],button,[role="button"]').forEach(el => el.remove());
          return { text: (reply.innerText || content.textContent || '').trim().slice(0, 20000),
                   images: reply.querySelectorAll('img[src]').length, generating };
        })()
        """;

    /// <summary>
    /// Waits (up to the meeting explain timeout) until WebView2 is up and the page has loaded.
    /// Tells whether WebView2 could be had, and whether the page is ChatGPT (native messages) or Doubao.
    /// </summary>
    internal async Task<(bool Webview2Available, bool HasNative, bool HasDoubao)> WaitForMeetingExplainPageAsync(CancellationToken ct)
    {
        await EnsureWebViewInitializedAsync(false).ConfigureAwait(true);
        var sw = Stopwatch.StartNew();
        while ((!_webViewReady || _webNavigationId.HasValue || WebView.CoreWebView2 is null)
               && sw.ElapsedMilliseconds < AiAnswerTiming.MeetExplainTimeoutMs)
        {
            await Task.Delay(AiAnswerTiming.MeetExplainPollMs, ct).ConfigureAwait(true);
            if (!_webViewReady && !_webViewInitInProgress)
                await EnsureWebViewInitializedAsync(false).ConfigureAwait(true);
        }

        if (!_webViewReady || WebView.CoreWebView2 is null)
            return (false, false, false);
        return (true, CanUseChatGptReply(true), CanUseDoubaoReply(true));
    }

    /// <summary>
    /// The latest reply's text and image count. With requireCommittedReply a reply still being
    /// written reads as empty, so only finished replies count.
    /// </summary>
    internal async Task<(string Text, int Images)> PeekMeetingExplainBaselineAsync(
        bool dumpDiagnostics = false, bool requireCommittedReply = false)
    {
        var core = WebView.CoreWebView2;
        if (core is null)
            return (string.Empty, 0);
        try
        {
            string raw = await core.ExecuteScriptAsync(MeetingExplainPeekScript).ConfigureAwait(true);
            if (dumpDiagnostics)
                CrashLogger.Log("MeetExplain: peek " + TruncateLog(raw, 180));
            if (TryParseScriptObject(raw) is not { } peek)
                return (string.Empty, 0);
            bool generating = peek.TryGetProperty("generating", out var g) && g.ValueKind == JsonValueKind.True;
            if (generating && requireCommittedReply)
                return (string.Empty, 0);
            string text = peek.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
            int images = peek.TryGetProperty("images", out var i) && i.TryGetInt32(out int n) ? n : 0;
            return (text, images);
        }
        catch (Exception ex)
        {
            CrashLogger.Log("MeetExplain: peek failed: " + ex.Message);
            return (string.Empty, 0);
        }
    }

    /// <summary>
    /// After the explain prompt went to ChatGPT or Doubao: waits for their new finished reply and
    /// reads it with its images. Empty when none came before the timeout.
    /// </summary>
    internal async Task<MeetingExplainCapture> WaitForNativeMeetingExplainReplyAsync(
        CancellationToken ct, bool hadNativeMessages, string? meetingBaseline)
    {
        var capture = new MeetingExplainCapture();
        await Task.Delay(AiAnswerTiming.MeetExplainMinWaitMs, ct).ConfigureAwait(true);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < AiAnswerTiming.MeetExplainTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (meetingBaseline != null && CanUseDoubaoReply(true))
            {
                var reply = await TryReadDoubaoReplyAsync(false, meetingBaseline).ConfigureAwait(true);
                if (reply is { Generating: false } && (!string.IsNullOrWhiteSpace(reply.Text) || reply.Images.Count > 0))
                {
                    capture.Text = reply.Text;
                    capture.Images.AddRange(reply.Images);
                    return capture;
                }
            }
            else if (hadNativeMessages && CanUseChatGptReply(true))
            {
                var reply = await TryReadChatGptReplyAsync(meetingExplain: true).ConfigureAwait(true);
                if (reply is { Generating: false } && (!string.IsNullOrWhiteSpace(reply.Text) || reply.Images.Count > 0))
                {
                    var addresses = new List<string>();
                    foreach (var image in reply.Images)
                    {
                        capture.Images.Add(image.Bitmap);
                        addresses.AddRange(image.Addresses);
                    }

                    capture.Text = string.IsNullOrEmpty(reply.Text)
                        ? null
                        : FormatChatGptBoardText(RemoveInsertedChatGptImageLinks(reply.Text, addresses));
                    return capture;
                }
            }
            else
                break;

            await Task.Delay(AiAnswerTiming.MeetExplainPollMs, ct).ConfigureAwait(true);
        }

        return capture;
    }

    /// <summary>
    /// For any other page: waits until the latest finished reply differs from the baseline and has
    /// held still, then takes it and its images; on timeout, the last new text seen.
    /// </summary>
    internal async Task<MeetingExplainCapture> WaitForMeetingExplainReplyAsync(
        CancellationToken ct, string baselineText, int baselineImages)
    {
        var capture = new MeetingExplainCapture();
        await Task.Delay(AiAnswerTiming.MeetExplainMinWaitMs, ct).ConfigureAwait(true);
        string last = string.Empty;
        int lastImages = baselineImages;
        long stableSince = 0;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < AiAnswerTiming.MeetExplainTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            var (text, images) = await PeekMeetingExplainBaselineAsync(requireCommittedReply: true).ConfigureAwait(true);
            bool changed = (text.Length > 0 && text != (baselineText ?? string.Empty)) || images != baselineImages;
            if (!changed)
            {
                last = string.Empty;
            }
            else if (text != last || images != lastImages)
            {
                last = text;
                lastImages = images;
                stableSince = sw.ElapsedMilliseconds;
            }
            else if (sw.ElapsedMilliseconds - stableSince >= AiAnswerTiming.MeetExplainStableMs)
            {
                break;
            }

            await Task.Delay(AiAnswerTiming.MeetExplainPollMs, ct).ConfigureAwait(true);
        }

        if (last.Length == 0 && lastImages == baselineImages)
            return capture;
        capture.Text = string.IsNullOrWhiteSpace(last) ? null : RepairMathLineBreaks(last);
        if (lastImages > 0 && WebView.CoreWebView2 is not null)
            capture.Images.AddRange(await LoadReplyImagesAsync(false).ConfigureAwait(true));

        return capture;
    }
}
