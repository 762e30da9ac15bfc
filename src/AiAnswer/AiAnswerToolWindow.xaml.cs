/*
 * Part of the answer tool window that hides the window instead of closing it, hosts an embedded
 * WebView2 chat page, and routes screen snips to that chat or to an external desktop chat app.
 * Closing, minimizing and the X button all go through HideForUserDismissal; the window only really
 * closes after CloseForAppExit sets the shutdown flag. The WebView2 control is set up once by
 * EnsureWebViewInitializedAsync, and flag fields stop each event hook from being attached twice.
 * If the browser process dies, those flags are cleared and a fresh control is built. Snip flows
 * show an overlay whose capture events pass the bitmap, and a prompt chosen per action, to
 * clipboard-and-paste helpers driven by dispatcher priorities and timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CalmeFen.AiAnswer;

public partial class AiAnswerToolWindow
{
    /// <summary>Hide without closing so WebView2 session and chat stay intact. <c>X</c> uses the same path.</summary>
    internal void HideForUserDismissal()
    {
        // Bounds are only remembered outside the meeting split layout, so split-mode placement is
        // not saved as the user's own window position.
        if (!_meetingSplitActive)
            RememberUserBoundsIfShown();
        _meetingSplitActive = false;
        try
        {
            // Clearing the owner keeps the hidden window from being tied to the owner's minimize
            // and activation; a failure here is ignored so the hide still happens.
            Owner = null;
        }
        catch
        {
            /* ignore */
        }

        Hide();
        // After hiding, ask the main window to recover its ink session, because the hidden tool
        // window no longer covers it.
        TryRequestMainInkSessionRecovery();
    }

    /// <summary>
    /// Returns true when the rect overlaps the virtual desktop by more than 20 DIPs on every side.
    /// With the desktop starting at 0, a rect spanning Left=-500 to Right=10 fails because 10 is
    /// not greater than 20.
    /// </summary>
    private static bool IsRectOnAnyScreen(Rect r)
    {
        try
        {
            double vl = SystemParameters.VirtualScreenLeft;
            double vt = SystemParameters.VirtualScreenTop;
            double vr = vl + SystemParameters.VirtualScreenWidth;
            double vb = vt + SystemParameters.VirtualScreenHeight;
            return r.Right > vl + 20 && r.Left < vr - 20 && r.Bottom > vt + 20 && r.Top < vb - 20;
        }
        catch
        {
            // If the system metrics cannot be read, the rect is treated as on screen.
            return true;
        }
    }

    /// <summary>Let the window actually close; used at app shutdown.</summary>
    internal void CloseForAppExit()
    {
        // OnClosing checks this flag; without it, Close would be cancelled and turned into a hide.
        _allowCloseForShutdown = true;
        try
        {
            Close();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// The state is reset in a deferred callback at ApplicationIdle instead of directly inside the
    /// StateChanged handler.
    /// </summary>
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimize is treated as dismiss: restore normal state and hide
        if (WindowState == WindowState.Minimized)
        {
            Dispatcher.BeginInvoke(new Action(() => { WindowState = WindowState.Normal; HideForUserDismissal(); }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        else if (WindowState == WindowState.Maximized)
        {
            // Never allow maximize: restore to normal
            Dispatcher.BeginInvoke(new Action(() => { WindowState = WindowState.Normal; }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Any close that is not for app shutdown is cancelled and becomes a hide, so the WebView2
    /// control and its chat page survive the X button.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowCloseForShutdown)
        {
            e.Cancel = true;
            HideForUserDismissal();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>Bind WebView2 size to <see cref="Border"/> actual size: explicit Width/Height keeps the last navigated document width so the pane cannot shrink with the window.</summary>
    private void WebViewHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The host Border decides the size, and the WebView follows it.
        SyncWebViewToHost();
    }

    /// <summary>
    /// Copies the host Border's actual size onto the WebView's explicit Width and Height. Nothing
    /// happens while the host is missing or has zero size, for example before its first layout
    /// pass.
    /// </summary>
    private void SyncWebViewToHost()
    {
        if (WebViewHost == null)
            return;
        double w = WebViewHost.ActualWidth;
        double h = WebViewHost.ActualHeight;
        if (w <= 0 || h <= 0)
            return;
        // Same Width/Height often skips layout invalidation; nudge once so CoreWebView2 viewport matches the host (fixed-size ChatGPT layout).
        if (Math.Abs(WebView.Width - w) < 0.5 && Math.Abs(WebView.Height - h) < 0.5 && WebView.IsLoaded)
        {
            // Example: a host of 800x600 with the WebView already at 800x600 is first set to
            // 799x599 and laid out, then set back to 800x600 below, which forces a real resize.
            WebView.Width = Math.Max(1, w - 1);
            WebView.Height = Math.Max(1, h - 1);
            WebView.UpdateLayout();
        }

        WebView.Width = w;
        WebView.Height = h;
    }

    private void ScheduleSyncWebViewToHostAfterShow()
    {
        // Each call takes a new sequence number, so callbacks queued by an earlier call see a
        // stale seq and do nothing. Only the most recent schedule resizes.
        int seq = ++_syncWebViewSeq;
        void RunSync()
        {
            if (seq != _syncWebViewSeq)
                return;
            SyncWebViewToHost();
        }

        // Syncs right away and again at three dispatcher priorities, because the host's actual
        // size may only settle after loading, rendering or idle layout has run.
        RunSync();
        Dispatcher.BeginInvoke(new Action(RunSync), System.Windows.Threading.DispatcherPriority.Loaded);
        Dispatcher.BeginInvoke(new Action(RunSync), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(new Action(RunSync), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Run the selection capture script and host size sync on every completed navigation.</summary>
    private void EnsureWebViewNavigationSyncHook()
    {
        // The hook is attached at most once for each CoreWebView2 instance;
        // RebuildWebViewAfterBrowserProcessGone clears the flag so a new instance gets its own
        // hook.
        if (_webViewNavigationHooked || WebView.CoreWebView2 == null)
            return;
        _webViewNavigationHooked = true;
        // Stores the id of the navigation that is in progress; it stays non-null until the
        // completion of that same navigation arrives.
        WebView.CoreWebView2.NavigationStarting += (_, args) => { _webNavigationId = args.NavigationId; };
        WebView.CoreWebView2.NavigationCompleted += (_, args) =>
        {
            // A completion for an older navigation leaves the newer pending id in place.
            if (_webNavigationId == args.NavigationId)
                _webNavigationId = null;
            try
            {
                // The selection capture script runs again after every navigation because each new
                // document starts without it; the script result is not awaited.
                _ = this.WebView.ExecuteScriptAsync(CaptureBlurSelectionScript);
            }
            catch
            {
                /* ignore */
            }

            // The resize is only scheduled while the window is visible to the user, since a hidden
            // host has no useful actual size.
            if (IsOnScreenForUser())
                Dispatcher.BeginInvoke(new Action(ScheduleSyncWebViewToHostAfterShow),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
    }

    /// <summary>
    /// Creates the WebView2 environment with the persistent user data folder, attaches the hooks,
    /// and navigates to the portal. Concurrent or repeated calls return early because of the two
    /// flags. showFailureUi=false logs failures without hiding the window or showing a prompt.
    /// </summary>
    private async Task EnsureWebViewInitializedAsync(bool showFailureUi = true)
    {
        if (_webViewReady || _webViewInitInProgress)
            return;
        _webViewInitInProgress = true;
        try
        {
            var options = new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = true,
                EnableTrackingPrevention = false,
            };
            // Using the same user data folder on every start, including rebuilds, keeps the
            // profile's cookies and login state across sessions.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(userDataFolder: _webViewUserDataFolder, options: options);
            await WebView.EnsureCoreWebView2Async(env);
            // Readiness is set as soon as the core exists, before the hooks and the first
            // navigation.
            _webViewReady = true;
            WebView.ZoomFactor = 1.0;
            try
            {
                // Setting the background color is best effort; a failure does not stop
                // initialization.
                WebView.DefaultBackgroundColor = System.Drawing.Color.White;
            }
            catch
            {
            }

            EnsureWebViewNavigationSyncHook();
            EnsurePasteBridgeHook();
            HookWebViewProcessFailed();
            CoreWebView2 core = WebView.CoreWebView2;
            // Subscribe before the first navigation so DOMContentLoaded of the initial document is not missed.
            await RegisterChatGptTurnTrackingAsync(core).ConfigureAwait(true);
            // Navigation starts only after all hooks are attached, so the first document's events
            // reach them.
            core.Navigate(_portalUrl);
            ScheduleSyncWebViewToHostAfterShow();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("AI: WebView2 EnsureCoreWebView2 / Navigate", ex);
            if (showFailureUi)
                ShowWebViewInitFailure(ex);
        }
        finally
        {
            // Clearing the in-progress flag in finally lets a later call try again after a
            // failure, because _webViewReady stays false if core creation failed.
            _webViewInitInProgress = false;
        }
    }

    private void ShowWebViewInitFailure(Exception ex)
    {
        try
        {
            // The broken window is hidden before the prompt so the prompt is not shown over an
            // empty browser pane.
            HideForUserDismissal();
        }
        catch
        {
            /* ignore */
        }

        Window? main = Application.Current?.MainWindow;
        // The main window becomes the prompt's owner only if it is loaded and visible; otherwise
        // the prompt has no owner.
        Window? owner = main != null && main.IsLoaded && main.IsVisible ? main : null;

        // A missing WebView2 runtime gets its own message; any other failure gets the generic
        // failure message, and the exception text is written only to the log.
        if (!WebView2RuntimeHelper.IsRuntimeAvailable())
        {
            Prompt.AppPrompt.Show(
                owner,
                Localizer.GetString("message.ai_answer_webview_missing_still"),
                Localizer.GetString("window.ai_answer"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                Prompt.PromptVisualTone.Standard);
            return;
        }

        Prompt.AppPrompt.Show(
            owner,
            Localizer.GetString("message.ai_answer_webview_fail"),
            Localizer.GetString("window.ai_answer"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning,
            Prompt.PromptVisualTone.Standard);
        CrashLogger.Log($"AI: WebView2 init UI detail: {ex.Message}");
    }

    /// <summary>
    /// Attached at most once for each CoreWebView2, guarded by its own flag, which the rebuild
    /// resets.
    /// </summary>
    private void HookWebViewProcessFailed()
    {
        if (_webViewProcessFailedHooked || WebView.CoreWebView2 == null)
            return;
        _webViewProcessFailedHooked = true;
        WebView.CoreWebView2.ProcessFailed += OnWebViewProcessFailed;
    }

    private void OnWebViewProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Every failure is logged. Only browser-process exit and render-process exit or hang are
        // acted on; other kinds are only logged.
        CrashLogger.Log($"AI: WebView2 ProcessFailed kind={e.ProcessFailedKind} reason={e.Reason} exitCode={e.ExitCode}");
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // Losing the browser process makes the whole CoreWebView2 unusable, so the control is
            // rebuilt on the UI thread instead of reloaded.
            Dispatcher.BeginInvoke(new Action(RebuildWebViewAfterBrowserProcessGone));
            return;
        }

        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
            e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            // A renderer crash or hang keeps the browser process, so reloading the page on the UI
            // thread is enough.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    WebView.Reload();
                }
                catch
                {
                    /* ignore */
                }
            }));
        }
    }

    /// <summary>
    /// Replaces a WebView2 control whose browser process has exited with a new one, then
    /// initializes it again.
    /// </summary>
    private void RebuildWebViewAfterBrowserProcessGone()
    {
        try
        {
            // All readiness and hook flags are reset because they refer to the dead CoreWebView2.
            // Without this, the guards would skip initialization and hooking of the new instance.
            _webViewReady = false;
            _webViewInitInProgress = false;
            _webViewNavigationHooked = false;
            _webNavigationId = null;
            _webViewProcessFailedHooked = false;
            _pasteBridgeHooked = false;
            _aiWebFrames.Clear();
            WebView2 oldWv = WebView;
            // The old control is detached from the host before it is disposed, and the new one is
            // placed in the same host.
            WebViewHost.Child = null;
            try
            {
                oldWv.Dispose();
            }
            catch
            {
                /* ignore */
            }

            var fresh = new WebView2
            {
                MinWidth = 0,
                MinHeight = 0,
            };
            // The new control gets the same user data folder and is not in private mode, so the
            // stored profile data is reused.
            fresh.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = _webViewUserDataFolder,
                IsInPrivateModeEnabled = false,
            };
            WebView = fresh;
            WebViewHost.Child = fresh;
            // Fire and forget; initialization errors are logged there, and a prompt is shown
            // because showFailureUi defaults to true.
            _ = EnsureWebViewInitializedAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("AI: WebView2 rebuild after BrowserProcessExited", ex);
        }
    }

    /// <summary>Region capture that pastes the snipped image into the web chat, with the prompt that matches
    /// the chosen snip action. The window is hidden while the overlay is up and shown again when it closes.</summary>
    public void StartSnippingFlow(bool showWindowOnTapWithoutDrag = false, bool confirmBeforeCapture = false)
    {
        var owner = this;
        // Captured before hiding; the overlay's Closed handler uses it to decide whether to show
        // the window again.
        bool wasVisible = owner.IsVisible;

        if (wasVisible)
        {
            owner.RememberUserBoundsIfShown();
            try { owner.Hide(); } catch { /* ignore */ }
        }

        var snip = new SnippingOverlayWindow
        {
            ShowWindowOnTapWithoutDrag = showWindowOnTapWithoutDrag,
            ConfirmBeforeCapture = confirmBeforeCapture
        };
        // A tap without a drag always shows the window, even if it was hidden before the snip.
        snip.TappedWithoutCapture += () =>
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.ShowForUser();
                owner.Activate();
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
        // A plain capture and an Ask capture act the same: the image is pasted along with the
        // explain prompt.
        snip.RegionCaptured += bmp =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                chatGptImagesOnly: false,
                boardPromptKey: "ai_answer.web_explain_prompt");
        };
        snip.RegionCapturedForAsk += bmp =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                chatGptImagesOnly: false,
                boardPromptKey: "ai_answer.web_explain_prompt");
        };
        // The image-keyword action is the only one that sets chatGptImagesOnly, and it uses the
        // search prompt in place of the explain prompt.
        snip.RegionCapturedWithImageKeywordPrompt += bmp =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                chatGptImagesOnly: true,
                boardPromptKey: "ai_answer.web_search_prompt");
        };
        snip.RegionCapturedWithSolvePrompt += bmp =>
        {
            // The text-prompt actions pass no board key and do not paste images, so
            // PrepareBoardSnipPrompt adds the board suffix to their prompt.
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.solve_prompt"),
                sendAfterPaste: true,
                pasteImages: false,
                chatGptImagesOnly: false);
        };
        snip.RegionCapturedWithLiteraturePrompt += bmp =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.literature_prompt"),
                sendAfterPaste: true,
                pasteImages: false,
                chatGptImagesOnly: false);
        };
        // For translation, the overlay supplies the prompt text itself.
        snip.RegionCapturedWithTranslatePrompt += (bmp, prompt) =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: prompt,
                sendAfterPaste: true,
                pasteImages: false,
                chatGptImagesOnly: false);
        };
        snip.RegionCapturedForOrganizeInk += bmp =>
        {
            HandleWebSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.organize_ink_prompt"),
                sendAfterPaste: true,
                pasteImages: false,
                chatGptImagesOnly: false);
        };
        snip.Closed += (_, _) =>
        {
            // The window is only shown again if it was visible when the snip started; a tap
            // without capture shows it separately.
            if (!wasVisible)
                return;
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.ShowForUser();
                owner.Activate();
            }), System.Windows.Threading.DispatcherPriority.Input);
        };

        ShowSnippingOverlayWithHidRouting(snip);
    }

    /// <summary>Register the snip overlay with the main window while it is open, then show it.</summary>
    private static void ShowSnippingOverlayWithHidRouting(SnippingOverlayWindow snip)
    {
        // The main window knows the active overlay only while it is open; the Closed handler below
        // clears it.
        if (Application.Current?.MainWindow is MainWindow mw)
            mw.SetActiveSnippingOverlay(snip);

        snip.Closed += (_, _) =>
        {
            if (Application.Current?.MainWindow is MainWindow m)
                m.SetActiveSnippingOverlay(null);
        };

        snip.Show();
        snip.Activate();
    }

    /// <summary>Snip the screen and send the captured image, with the prompt that matches the chosen snip
    /// action, to the Doubao desktop app.</summary>
    public void StartSnippingFlowForDoubaoDesktopApp(bool showWindowOnTapWithoutDrag = false, bool confirmBeforeCapture = false)
    {
        var owner = this;

        // If the external app cannot be made ready, a prompt is shown and no overlay opens. Unlike
        // the web flow, this window is not hidden or shown again around the snip.
        if (!DoubaoAppActivator.EnsureDoubaoReadyForSnipping("Doubao"))
        {
            DoubaoAppActivator.ShowDoubaoAppNotRunningPrompt();
            return;
        }

        var snip = new SnippingOverlayWindow
        {
            ShowWindowOnTapWithoutDrag = showWindowOnTapWithoutDrag,
            ConfirmBeforeCapture = confirmBeforeCapture
        };
        snip.TappedWithoutCapture += () =>
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.ActivateDoubaoAppAfterSnipWithoutPaste();
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
        // Action-to-prompt mapping matches StartSnippingFlow, but without the web-only images-only
        // flag.
        snip.RegionCaptured += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                boardPromptKey: "ai_answer.web_explain_prompt");
        };
        snip.RegionCapturedForAsk += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                boardPromptKey: "ai_answer.web_explain_prompt");
        };
        snip.RegionCapturedWithImageKeywordPrompt += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: null,
                sendAfterPaste: true,
                pasteImages: true,
                boardPromptKey: "ai_answer.web_search_prompt");
        };
        snip.RegionCapturedWithSolvePrompt += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.solve_prompt"),
                sendAfterPaste: true,
                pasteImages: false);
        };
        snip.RegionCapturedWithLiteraturePrompt += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.literature_prompt"),
                sendAfterPaste: true,
                pasteImages: false);
        };
        snip.RegionCapturedWithTranslatePrompt += (bmp, prompt) =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: prompt,
                sendAfterPaste: true,
                pasteImages: false);
        };
        snip.RegionCapturedForOrganizeInk += bmp =>
        {
            HandleDoubaoAppSnipRegionCaptured(
                owner,
                bmp,
                followUpText: Localizer.GetString("ai_answer.organize_ink_prompt"),
                sendAfterPaste: true,
                pasteImages: false);
        };

        ShowSnippingOverlayWithHidRouting(snip);
    }

    private static void HandleWebSnipRegionCaptured(
        AiAnswerToolWindow owner,
        System.Drawing.Bitmap bmp,
        string? followUpText,
        bool sendAfterPaste = true,
        bool pasteImages = false,
        bool chatGptImagesOnly = false,
        string? boardPromptKey = null)
    {
        try
        {
            // All work is deferred to the UI dispatcher at Input priority, because capture events
            // may fire while the overlay is still closing.
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.SetCanvasPasteImages(pasteImages, chatGptImagesOnly);
                owner.ShowForUser();
                owner.Activate();

                // The text that is pasted comes from the board key or from the follow-up text plus
                // the board suffix.
                string? effectiveFollowUpText = PrepareBoardSnipPrompt(followUpText, boardPromptKey);

                if (string.IsNullOrEmpty(effectiveFollowUpText))
                {
                    // No prompt: put the snipped image on the clipboard, then paste it into the chat input.
                    try
                    {
                        // The bitmap is disposed right after it is copied to the clipboard, so the
                        // paste call gets no bitmap and pastes the clipboard contents.
                        PutBitmapOnClipboard(bmp);
                    }
                    finally
                    {
                        bmp.Dispose();
                    }

                    owner.SchedulePasteAndSendToWebView(null, null, sendAfterPaste, chatGptImagesOnly, pasteImages);
                }
                else
                {
                    // With a prompt, the bitmap is handed to the send path together with the text.
                    owner.SchedulePasteAndSendToWebView(effectiveFollowUpText, bmp, sendAfterPaste, chatGptImagesOnly, pasteImages);
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch
        {
            // Only reached if queuing the work fails. The bitmap is then disposed here and the
            // window is still shown.
            bmp.Dispose();
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.ShowForUser();
                owner.Activate();
            }));
        }
    }

    /// <summary>
    /// A board key takes priority and replaces any given prompt. A non-empty prompt is trimmed at
    /// the end and followed by a newline and the board suffix: "Solve this  " becomes "Solve
    /// this\n" plus the suffix. A null or empty prompt is returned unchanged.
    /// </summary>
    private static string? PrepareBoardSnipPrompt(string? prompt, string? boardPromptKey)
    {
        if (boardPromptKey != null)
            return Localizer.GetString(boardPromptKey);

        if (!string.IsNullOrEmpty(prompt))
            return prompt.TrimEnd() + "\n" + Localizer.GetString("ai_answer.web_board_prompt_suffix");

        return prompt;
    }

    private static void HandleDoubaoAppSnipRegionCaptured(
        AiAnswerToolWindow owner,
        System.Drawing.Bitmap bmp,
        string? followUpText,
        bool sendAfterPaste = true,
        bool pasteImages = false,
        string? boardPromptKey = null)
    {
        // The prompt is resolved before dispatching, so both nested callbacks see the same final
        // text.
        followUpText = PrepareBoardSnipPrompt(followUpText, boardPromptKey);
        try
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.SetCanvasPasteImages(pasteImages, false);

                // With no text, the image goes to the clipboard now and is disposed; with text,
                // the bitmap is kept for the delayed paste in SchedulePasteToExternalDoubao.
                if (string.IsNullOrEmpty(followUpText))
                {
                    try
                    {
                        PutBitmapOnClipboard(bmp);
                    }
                    finally
                    {
                        bmp.Dispose();
                    }
                }

                // Activation waits for a second dispatch at ApplicationIdle, after the
                // Input-priority work and any pending UI updates are done.
                owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var main = Application.Current?.MainWindow;
                    if (!DoubaoAppActivator.TryActivateAfterSnip("Doubao", TryGetMainWindowHandle()))
                    {
                        // The bitmap is only disposed here when text is present, because in the
                        // no-text case it was already disposed above.
                        if (!string.IsNullOrEmpty(followUpText))
                            bmp.Dispose();
                        DoubaoAppActivator.ShowDoubaoAppNotRunningPrompt();
                        try
                        {
                            owner.HideForUserDismissal();
                        }
                        catch
                        {
                            /* ignore */
                        }

                        return;
                    }
                    // The main window gives up its z-order for a set time, so the external app
                    // stays in front while keys are sent to it.
                    if (main is MainWindow mwDoubao)
                        mwDoubao.RequestYieldZOrderToDoubao(AiAnswerTiming.DoubaoYieldZOrderDuration);

                    // With text present, Enter is always sent; sendAfterPaste only matters for an
                    // image-only paste.
                    bool send = string.IsNullOrEmpty(followUpText) ? sendAfterPaste : true;
                    owner.SchedulePasteToExternalDoubao(followUpText, string.IsNullOrEmpty(followUpText) ? null : bmp, send);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch
        {
            bmp.Dispose();
            owner.Dispatcher.BeginInvoke(new Action(() => owner.ActivateDoubaoAppAfterSnipWithoutPaste()));
        }
    }

    /// <summary>
    /// Returns zero if there is no main window, if its handle has not been created yet, or if the
    /// lookup throws.
    /// </summary>
    private static nint TryGetMainWindowHandle()
    {
        try
        {
            var main = Application.Current?.MainWindow;
            if (main == null)
                return IntPtr.Zero;
            return new System.Windows.Interop.WindowInteropHelper(main).Handle;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>Empty tap without drag: dismiss ASK and bring the running Doubao desktop app to the foreground
    /// without pasting anything.</summary>
    private void ActivateDoubaoAppAfterSnipWithoutPaste()
    {
        try
        {
            HideForUserDismissal();
        }
        catch
        {
            /* ignore */
        }

        var main = Application.Current?.MainWindow;
        // Checks for the running process before activation, so a closed app gets the not-running
        // prompt without an activation attempt.
        if (!DoubaoAppActivator.IsDoubaoRunning("Doubao"))
        {
            DoubaoAppActivator.ShowDoubaoAppNotRunningPrompt();
            return;
        }

        if (!DoubaoAppActivator.TryActivateAfterSnip("Doubao", TryGetMainWindowHandle()))
        {
            DoubaoAppActivator.ShowDoubaoAppNotRunningPrompt();
            return;
        }

        if (main is MainWindow mwDoubaoReact)
            mwDoubaoReact.RequestYieldZOrderToDoubao(AiAnswerTiming.DoubaoYieldZOrderDuration);
    }

    /// <summary>
    /// Drives pasting into the external app with simulated Ctrl+V and Enter keystrokes after it has
    /// been activated. The first 350 ms wait gives the activated app time to take focus.
    /// </summary>
    private void SchedulePasteToExternalDoubao(string? followUpText = null, System.Drawing.Bitmap? snipBitmap = null, bool sendAfterPaste = true)
    {
        var t = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        t.Tick += (_, _) =>
        {
            t.Stop();
            try
            {
                // Text path timeline: text is pasted at 350 ms, the image at about 1150 ms, and
                // Enter at about 1350 ms. Enter is sent here whatever sendAfterPaste says.
                if (!string.IsNullOrEmpty(followUpText))
                {
                    try
                    {
                        Clipboard.SetText(followUpText);
                    }
                    catch
                    {
                        /* ignore */
                    }

                    try
                    {
                        System.Windows.Forms.SendKeys.SendWait("^v");
                    }
                    catch
                    {
                        /* ignore */
                    }

                    var tImage = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(800)
                    };
                    tImage.Tick += (_, _) =>
                    {
                        tImage.Stop();
                        try
                        {
                            if (snipBitmap != null)
                            {
                                try
                                {
                                    // The image replaces the pasted text on the clipboard only
                                    // after the text paste, so the two are pasted one after the
                                    // other into the same input.
                                    PutBitmapOnClipboard(snipBitmap);
                                }
                                finally
                                {
                                    snipBitmap.Dispose();
                                }
                            }

                            try
                            {
                                System.Windows.Forms.SendKeys.SendWait("^v");
                            }
                            catch
                            {
                                /* ignore */
                            }

                            ScheduleDoubaoEnterAfterDelay(200);
                        }
                        catch
                        {
                            try
                            {
                                snipBitmap?.Dispose();
                            }
                            catch
                            {
                                /* ignore */
                            }
                        }
                    };
                    tImage.Start();
                    return;
                }

                // No text: whatever the clipboard already holds, normally the snip image put there
                // by the caller, is pasted.
                try
                {
                    System.Windows.Forms.SendKeys.SendWait("^v");
                }
                catch
                {
                    /* ignore */
                }

                if (sendAfterPaste)
                    ScheduleDoubaoEnterAfterDelay(200);
            }
            catch
            {
                try
                {
                    // On any failure, a bitmap that is still held is disposed so it does not leak.
                    snipBitmap?.Dispose();
                }
                catch
                {
                    /* ignore */
                }
            }
        };
        t.Start();
    }

    /// <summary>
    /// Sends Enter to the foreground window after the delay, then calls
    /// SuppressAutoSendAsUserTyped; a failed keystroke is ignored and the call still runs.
    /// </summary>
    private void ScheduleDoubaoEnterAfterDelay(int delayMs)
    {
        var tEnter = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        tEnter.Tick += (_, _) =>
        {
            tEnter.Stop();
            try
            {
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");
            }
            catch
            {
                /* ignore */
            }

            SuppressAutoSendAsUserTyped();
        };
        tEnter.Start();
    }

    /// <summary>Put the bitmap on the clipboard, then paste it into the Doubao desktop app or the web chat,
    /// depending on the selected model.</summary>
    public void DeliverSnipBitmapToAiPartner(System.Drawing.Bitmap bmp, string modelKey)
    {
        try
        {
            // If the clipboard cannot be written, nothing is delivered and no message is shown.
            PutBitmapOnClipboard(bmp);
        }
        catch
        {
            return;
        }

        if (AiAnswerModelOptions.IsDoubaoAppKey(modelKey))
        {
            // Activation gets a zero owner handle here, unlike the snip flows, which pass the main
            // window handle.
            if (!DoubaoAppActivator.TryActivateAfterSnip("Doubao", 0))
                return;
            if (Application.Current?.MainWindow is MainWindow mwDeliver)
                mwDeliver.RequestYieldZOrderToDoubao(AiAnswerTiming.DoubaoYieldZOrderDuration);
            SchedulePasteToExternalDoubao(null, null, true);
            return;
        }

        ShowForUser();
        Activate();
        // Web path: uses the defaults, so the clipboard image is pasted and sent without extra
        // text.
        SchedulePasteAndSendToWebView();
    }

    /// <summary>Writes the bitmap to the WPF clipboard as PNG and as an image.</summary>
    internal static void PutBitmapOnClipboard(System.Drawing.Bitmap bmp)
    {
        // Two formats are offered: a PNG stream for targets that read "PNG", and a WPF
        // BitmapSource as the standard image format.
        var data = new DataObject();
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            // The PNG bytes are copied into a new stream because the using block disposes ms.
            data.SetData("PNG", new MemoryStream(ms.ToArray()), false);
        }

        var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
        // LockBits converts to Format32bppArgb, whose byte order in memory matches WPF Bgra32, so
        // the pixels can be used as they are.
        var bits = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var bs = System.Windows.Media.Imaging.BitmapSource.Create(
                bmp.Width,
                bmp.Height,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                bits.Scan0,
                bits.Stride * bmp.Height,
                bits.Stride);
            // Freezing makes the BitmapSource read-only so the clipboard can use it off its
            // creating thread.
            bs.Freeze();
            data.SetImage(bs);
        }
        finally
        {
            bmp.UnlockBits(bits);
        }

        // copy=true asks the clipboard to keep the data after this app exits.
        Clipboard.SetDataObject(data, true);
    }

    private void SchedulePasteAndSendToWebView(
        string? followUpText = null,
        System.Drawing.Bitmap? snipBitmap = null,
        bool sendAfterPaste = true,
        bool chatGptImagesOnly = false,
        bool includeChatGptReplyImages = false)
    {
        // Fire and forget. Snips are never meeting explanations here and have no cancellation;
        // includeChatGptReplyImages is passed to the last parameter.
        _ = PasteAndSendToWebViewAsync(followUpText, snipBitmap, sendAfterPaste, chatGptImagesOnly, meetingExplain: false, default, includeChatGptReplyImages);
    }

    internal Task<bool> PasteAndSendToWebViewAsync(
        string? followUpText = null,
        System.Drawing.Bitmap? snipBitmap = null,
        bool sendAfterPaste = true,
        bool chatGptImagesOnly = false,
        bool meetingExplain = false,
        CancellationToken cancellationToken = default,
        bool includeChatGptReplyImages = false)
    {
        // Turns an optional single bitmap into a list of zero or one items, then forwards it to
        // the overload that takes a list.
        IReadOnlyList<System.Drawing.Bitmap> snipBitmaps = snipBitmap == null
            ? Array.Empty<System.Drawing.Bitmap>()
            : new[] { snipBitmap };
        return PasteAndSendToWebViewAsync(followUpText, snipBitmaps, sendAfterPaste, chatGptImagesOnly, meetingExplain, cancellationToken, includeChatGptReplyImages);
    }
}
