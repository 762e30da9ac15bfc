/*
 * Pastes a follow-up into the embedded page under _webPasteSendLock. It chooses a mode (ChatGPT,
 * Doubao or generic page), focuses that mode's composer, pastes text, then each bitmap, and
 * optionally sends. Before each step, StillUsable checks that the call is not cancelled, that the
 * portal URL is the one captured at entry, and, for meeting explain, that the split is active with
 * no navigation pending. A failed check ends the call with false. All keystrokes are synthetic
 * DevTools Input events, so the page sees trusted key presses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace CalmeFen.AiAnswer
{
    /// <summary>
    /// 在 WebView2 页面聚焦输入框后，先全选并粘贴追问文本，再将图片逐张写入剪贴板并执行 Ctrl+V 粘贴。
    /// sendAfterPaste 为 true 时，粘贴完成后按当前页面（ChatGPT、豆包或其他页面）的方式发送。
    /// </summary>
    public partial class AiAnswerToolWindow
    {
        /// <summary>
        /// Returns true only when every step ran and, when sending, the chosen send path succeeded.
        /// Any exception becomes false. The bitmaps in images are consumed: each is disposed after
        /// it is put on the clipboard, and any not yet used are disposed in finally, even on early
        /// return.
        /// </summary>
        internal async Task<bool> PasteAndSendToWebViewAsync(string followUpText,
            IReadOnlyList<Bitmap> images,
            bool sendAfterPaste,
            bool chatGptImagesOnly = false,
            bool meetingExplain = false,
            CancellationToken cancellationToken = default,
            bool includeChatGptReplyImages = false)
        {
            // A copy, so consumed entries can be nulled without touching the caller's list;
            // finally disposes only the entries still present.
            var pending = new List<Bitmap>(images);
            // Captured so a portal change during any await makes StillUsable fail.
            var portal = _portalUrl;

            bool StillUsable()
            {
                return !cancellationToken.IsCancellationRequested &&
                       _portalUrl == portal &&
                       (!meetingExplain || _meetingSplitActive && !_webNavigationId.HasValue);
            }

            // Not cancellable; concurrent calls queue here and run one at a time until the Release
            // in finally.
            await _webPasteSendLock.WaitAsync().ConfigureAwait(true);
            try
            {
                var chatGpt = CanUseChatGptReply(meetingExplain);
                var doubao = CanUseDoubaoReply(meetingExplain);
                await Task.Delay(320).ConfigureAwait(true);
                if (!StillUsable()) { return false; }

                // Window activation and WebView focus are skipped while the meeting split is
                // active and the window is not hit-test visible.
                if (!_meetingSplitActive || IsHitTestVisible)
                {
                    try
                    {
                        Activate();
                    }
                    catch
                    {
                    }

                    // TabInto moves keyboard focus into the hosted browser content; its failures
                    // are ignored, just like Activate's.
                    Keyboard.Focus(WebView);
                    WebView.Focus();
                    try
                    {
                        ((System.Windows.Interop.IKeyboardInputSink)WebView).TabInto(new TraversalRequest(FocusNavigationDirection.First));
                    }
                    catch
                    {
                    }
                }

                // Doubao mode is checked again after the delay and focus steps and stays on if it
                // was on earlier. If it no longer holds now, doubaoDraftSource is null and the
                // call stops.
                doubao |= CanUseDoubaoReply(meetingExplain);
                var doubaoDraftSource = doubao && CanUseDoubaoReply(meetingExplain) ? WebView.CoreWebView2?.Source : null;
                if (doubao && doubaoDraftSource is null) { return false; }
                // The same id goes to the Doubao focus script and to SendDoubaoDraftAsync, which
                // ties the send to the draft that was focused.
                var draftId = Guid.NewGuid().ToString("N");
                // With no images and no text, one image is expected, because the branch below
                // pastes whatever is already on the clipboard. With 0 images and text "hi" the
                // count is 0; with 3 images it is 3.
                var expectedImages = images.Count == 0 && string.IsNullOrEmpty(followUpText) ? 1 : images.Count;
                var focused = false;
                // If focusing the ChatGPT composer fails, nothing is pasted; a status message
                // appears only for a visible send that is not meeting explain.
                if (chatGpt || CanUseChatGptReply(meetingExplain))
                {
                    if (!await FocusChatGptComposerAsync(sendAfterPaste, meetingExplain).ConfigureAwait(true))
                    {
                        if (sendAfterPaste && !meetingExplain) { ShowPasteStatus(Localizer.GetString("ai_answer.chatgpt_send_not_ready"), true); }
                        return false;
                    }
                    chatGpt = true;
                    focused = true;
                }
                else if (doubao)
                {
                    focused = await WebView.ExecuteScriptAsync($"({DoubaoFocusDraftScript})('{draftId}')").ConfigureAwait(true) == "true";
                    if (!focused)
                    {
                        // Composer moved or is unsafe: do not reset selection or choose another editor.
                        if (sendAfterPaste && !meetingExplain) { ShowPasteStatus(Localizer.GetString("ai_answer.chatgpt_send_not_ready"), true); }
                        return false;
                    }
                }
                else if (WebView.CoreWebView2 is not null)
                {
                    try
                    {
                        var r = await WebView.ExecuteScriptAsync(FocusLikelyChatInputScript).ConfigureAwait(true);
                        focused = string.Equals(r, "true", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { /* 脚本失败则仍尝试粘贴 */ }
                }

                // Lets queued input and focus changes settle before synthetic keys arrive.
                await Dispatcher.Yield(DispatcherPriority.Input);
                if (!StillUsable()) { return false; }
                // Select-all runs only when focus is confirmed, so pasted text replaces the
                // composer's draft instead of a selection somewhere else.
                if (focused)
                {
                    await DispatchCtrlKeyAsync(65, "KeyA", "a").ConfigureAwait(true);
                }

                if (!string.IsNullOrEmpty(followUpText))
                {
                    try
                    {
                        // If setting the clipboard fails, the Ctrl+V below pastes whatever the
                        // clipboard already held.
                        Clipboard.SetText(followUpText);
                    }
                    catch
                    {
                        /* 剪贴板被占用时仍尽量继续 */
                    }

                    await Dispatcher.Yield(DispatcherPriority.Input);
                    if (!StillUsable()) { return false; }
                    await DispatchCtrlKeyAsync(86, "KeyV", "v").ConfigureAwait(true);
                    await Task.Delay(800).ConfigureAwait(true);
                }

                // Prepared after the text paste and before the images, and only for ChatGPT sends;
                // the count passed is at least 1.
                var chatGptRequest = chatGpt && sendAfterPaste
                    ? await PrepareChatGptScreenshotSendAsync(followUpText,
                            Math.Max(1, pending.Count),
                            chatGptImagesOnly,
                            includeChatGptReplyImages || meetingExplain,
                            meetingExplain)
                        .ConfigureAwait(true)
                    : null;
                if (!StillUsable()) { return false; }
                // With no bitmaps, one more Ctrl+V is sent, except on Doubao pages that already
                // received text.
                if (pending.Count == 0)
                {
                    if (!doubao || string.IsNullOrEmpty(followUpText))
                    {
                        await DispatchCtrlKeyAsync(86, "KeyV", "v").ConfigureAwait(true);
                    }
                }
                else
                {
                    for (var i = 0; i < pending.Count; i++)
                    {
                        var bmpToSend = pending[i];
                        // Cleared before use so finally does not dispose this bitmap a second
                        // time.
                        pending[i] = null!;
                        try
                        {
                            PutBitmapOnClipboard(bmpToSend);
                        }
                        finally
                        {
                            try
                            {
                                bmpToSend.Dispose();
                            }
                            catch
                            {
                            }
                        }

                        await Dispatcher.Yield(DispatcherPriority.Input);
                        if (!StillUsable()) { return false; }
                        await DispatchCtrlKeyAsync(86, "KeyV", "v").ConfigureAwait(true);
                        // The 800 ms pause comes only between images, not after the last one.
                        if (i + 1 < pending.Count)
                        {
                            await Task.Delay(800).ConfigureAwait(true);
                        }
                    }
                }

                await Dispatcher.Yield(DispatcherPriority.Input);
                if (!StillUsable()) { return false; }
                if (sendAfterPaste)
                {
                    if (doubao)
                    {
                        if (!await SendDoubaoDraftAsync(
                                doubaoDraftSource!,
                                draftId,
                                expectedImages,
                                followUpText!,
                                meetingExplain,
                                cancellationToken).ConfigureAwait(true))
                        {
                            return false;
                        }
                    }
                    else if (chatGpt || CanUseChatGptReply(meetingExplain))
                    {
                        var sent = await SendChatGptScreenshotAsync(chatGptRequest!,
                            meetingExplain,
                            cancellationToken).ConfigureAwait(true);
                        if (!sent) { return false; }
                    }
                    else
                    {
                        // 避免图片尚未完成附加就按 Enter。
                        await Task.Delay(3000).ConfigureAwait(true);
                        // After the wait, Enter is not sent if the page has meanwhile become a
                        // ChatGPT or Doubao page, because those need their own send paths.
                        if (!StillUsable() || CanUseChatGptReply(meetingExplain) || CanUseDoubaoReply(meetingExplain)) { return false; }
                        await DispatchEnterAsync().ConfigureAwait(true);
                    }
                    SuppressAutoSendAsUserTyped();
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Disposes bitmaps never reached because of an early return or an exception.
                foreach (var p in pending)
                {
                    try
                    {
                        p?.Dispose();
                    }
                    catch
                    {
                    }
                }

                // Released last, after every bitmap is disposed, so the next caller starts with
                // nothing left over.
                _webPasteSendLock.Release();
            }
        }

        /// <summary>
        /// Sends Ctrl down, the key down and up with Ctrl held, then Ctrl up through the DevTools protocol.
        /// </summary>
        private async Task DispatchCtrlKeyAsync(int vk, string code, string key)
        {
            // 17, 65 and 86 are the Windows virtual-key codes for Ctrl, A and V. Modifier value 2
            // is the Ctrl bit in the protocol's mask, so the key events carry Ctrl held, and the
            // final Ctrl release carries 0.
            await DispatchCdpKeyAsync("keyDown", 17, "ControlLeft", "Control", 2).ConfigureAwait(true);
            await DispatchCdpKeyAsync("keyDown", vk, code, key, 2).ConfigureAwait(true);
            await DispatchCdpKeyAsync("keyUp", vk, code, key, 2).ConfigureAwait(true);
            await DispatchCdpKeyAsync("keyUp", 17, "ControlLeft", "Control", 0).ConfigureAwait(true);
        }

        /// <summary>
        /// Input.dispatchKeyEvent：JS isTrusted=false 的 Enter 被主流站点忽略；CDP 产生 isTrusted=true，
        /// React / Radix 等会像真人 Enter 一样执行。
        /// </summary>
        private async Task DispatchEnterAsync()
        {
            // 13 is the Enter key code. keyDown and char carry the text "\r" so the page inserts
            // or submits as it does for a real key; keyUp carries none.
            await DispatchCdpKeyAsync("keyDown", 13, "Enter", "Enter", 0, "\r").ConfigureAwait(true);
            await DispatchCdpKeyAsync("char", 13, "Enter", "Enter", 0, "\r").ConfigureAwait(true);
            await DispatchCdpKeyAsync("keyUp", 13, "Enter", "Enter", 0, null).ConfigureAwait(true);
        }

        /// <summary>
        /// Builds the protocol JSON by hand, escaping only text. With no CoreWebView2 it returns
        /// silently. Protocol errors are written to debug output and not thrown, so one failed key
        /// does not stop the sequence.
        /// </summary>
        private async Task DispatchCdpKeyAsync(string type, int vk, string code, string key, int modifiers, string? text = null)
        {
            var core = WebView.CoreWebView2;
            if (core is null) { return; }

            string json;
            if (text is null)
            {
                json = $"{{\"type\":\"{type}\"," +
                       $"\"modifiers\":{modifiers}," +
                       $"\"windowsVirtualKeyCode\":{vk}," +
                       $"\"nativeVirtualKeyCode\":{vk}," +
                       $"\"code\":\"{code}\"," +
                       $"\"key\":\"{key}\"}}";
            }
            else
            {
                // "\r" becomes the JSON escape \r. Other text escapes backslashes and quotes, so
                // a"b becomes a\"b.
                var jsonText = text == "\r" ? "\\r" : text.Replace("\\", "\\\\").Replace("\"", "\\\"");
                json = $"{{\"type\":\"{type}\"," +
                       $"\"modifiers\":{modifiers}," +
                       $"\"windowsVirtualKeyCode\":{vk}," +
                       $"\"nativeVirtualKeyCode\":{vk}," +
                       $"\"code\":\"{code}\"," +
                       $"\"key\":\"{key}\"," +
                       $"\"text\":\"{jsonText}\"}}";
            }

            try
            {
                await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", json).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CDP dispatchKeyEvent {type} {key}: {ex.Message}");
            }
        }
    }
}
