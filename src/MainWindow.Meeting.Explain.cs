/*
 * Drives the meeting-mode AI explain feature and the switch between meeting and classroom
 * sessions. A snipping overlay hands a captured region to OnMeetingExplainRegionCaptured, which
 * shows a web-portal window beside an explain window inside the meeting window's safe area and
 * starts a cancellable explain turn; TranscribeMeetingPagesViaDoubaoWebAsync pastes page images
 * into the same web window and polls its page text for a settled reply. _aiAnswerToolWindow,
 * _meetingExplainWindow and _meetingExplainCts are shared by these paths, and every call that
 * pastes or shows the web window runs EnsureMeetingExplainWebWindow first. EnterMeetingSession
 * parks the classroom window off-screen, and LeaveMeetingToClassroom and
 * RestoreClassroomAfterMeeting bring it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalmeFen.AiAnswer;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>The meeting window, created on the first meeting and kept until the app exits.</summary>
    private MeetingWindow? _meetingWindow;
    /// <summary>A meeting is running (read from the HID threads too).</summary>
    private bool _meetingSessionActive;
    /// <summary>A settings, device or about dialog of the meeting is open.</summary>
    private bool _meetingChromeDialogOpen;
    /// <summary>Tells windows that wait for the board to come back that the meeting was left.</summary>
    private readonly MeetingFlowEvents _meetingFlow = new();
    /// <summary>
    /// Right-column explain window. It is reused across turns while hidden, and set to null when it
    /// closes or is disposed, so the next layout creates a new one.
    /// </summary>
    private MeetingExplainWindow? _meetingExplainWindow;
    /// <summary>The newest explain turn; cancelling it ends that turn.</summary>
    private CancellationTokenSource? _meetingExplainCts;

    /// <summary>
    /// Starts a capture from the meeting. A second call while the overlay is still open cancels
    /// that overlay instead of opening another one.
    /// </summary>
    private void StartMeetingExplainSnippingFlow()
    {
        // While an explain window is visible, no new capture starts. The window itself must be
        // dismissed first.
        if (_meetingExplainWindow != null && _meetingExplainWindow.IsVisible)
        {
            return;
        }

        if (_activeAiSnippingOverlay != null && _activeAiSnippingOverlay.IsVisible)
        {
            try
            {
                _activeAiSnippingOverlay.CancelAndClose();
            }
            catch
            {
            }

            return;
        }

        // Without a usable meeting owner window there is no surface to lay the pair out on.
        if (!TryGetMeetingAiOwnerWindow(out var owner))
        {
            return;
        }

        if (!WebView2RuntimeHelper.EnsureAvailableOrOfferInstall(owner))
        {
            return;
        }

        // Creates or points the web window at the current model before the overlay opens, so the
        // page is already loading when a region arrives.
        EnsureMeetingExplainWebWindow();

        // A plain tap without a drag raises TappedWithoutCapture, which shows the pair without
        // starting a turn. FreeformCapture allows non-rectangular selections, and nothing is
        // confirmed before the capture.
        var overlay = new SnippingOverlayWindow
        {
            ShowWindowOnTapWithoutDrag = true,
            ConfirmBeforeCapture = false,
            FreeformCapture = true
        };
        overlay.TappedWithoutCapture += OnMeetingExplainTappedWithoutCapture;
        overlay.RegionCaptured += OnMeetingExplainRegionCaptured;
        SetActiveSnippingOverlay(overlay);
        // When the overlay closes, HID input returns to the explain window if one is still
        // visible. Otherwise the target is left as the overlay close set it.
        overlay.Closed += (_, _) =>
        {
            SetActiveSnippingOverlay(null);
            if (_meetingExplainWindow != null && _meetingExplainWindow.IsVisible)
            {
                SetActiveSnippingHidTarget(_meetingExplainWindow);
            }
        };
        overlay.Show();
        overlay.Activate();
    }

    private void OnMeetingExplainTappedWithoutCapture()
    {
        // Runs later on the UI thread at Input priority instead of inside the overlay's own event.
        // The default activateParkedExplain=true activates the explain window when no web column
        // is shown.
        Dispatcher.BeginInvoke(() =>
        {
            if (!TryGetMeetingAiOwnerWindow(out var meet))
            {
                return;
            }

            if (!TryGetMeetingSplitBounds(meet, out var left, out var right))
            {
                return;
            }

            LayoutAndShowMeetingExplainPair(meet, left, right);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Picks the key, URL and display name the web window should use. The doubao app key maps to a
    /// fixed key and URL with no display name. Any other key is normalized and resolved from the
    /// current settings.
    /// </summary>
    private void ResolveMeetingWebPortal(out string key, out string url, out string? displayName)
    {
        if (AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
        {
            key = "doubao";
            url = "https://www.doubao.com/";
            displayName = null;
            return;
        }

        key = AiAnswerModelOptions.NormalizeKey(_aiAnswerModelKey);
        url = ResolveAiAnswerUrl();
        displayName = ResolveAiAnswerDisplayName();
    }

    /// <summary>创建或切换到会议菜单当前模型的网页（登录/切换模型共用）。</summary>
    private void EnsureMeetingExplainWebWindow()
    {
        ResolveMeetingWebPortal(out var portalKey, out var url, out var displayName);
        // The first call creates the window and preloads its WebView while hidden. The Closed
        // handler clears the field, so a later call creates a fresh window.
        if (_aiAnswerToolWindow == null)
        {
            _aiAnswerToolWindow = new AiAnswerToolWindow(url, portalKey, displayName);
            _aiAnswerToolWindow.Closed += (_, _) => _aiAnswerToolWindow = null;
            _aiAnswerToolWindow.PreloadWebViewHidden();
            return;
        }

        // Skips navigation when the window already shows this portal, so an open conversation is
        // not reloaded.
        if (_aiAnswerToolWindow.IsOnPortal(url, portalKey))
        {
            return;
        }

        _aiAnswerToolWindow.ApplyPortalUrl(url, portalKey, displayName);
    }

    /// <summary>会议 AI 模型菜单：选择后保存配置，模型或网页变化时切换网页窗。</summary>
    internal void ShowMeetingAiModelsDialog(Window owner)
    {
        // The dialog is modal. The model choice is applied through ApplyAiModelFromMenu, and its
        // login action is routed to ShowAiWebForLogin.
        new MeetingAiModelsWindow(
            _aiAnswerModelKey,
            ApplyAiModelFromMenu,
            (url, key, name, modalOwner) => ShowAiWebForLogin(url, key, name, modalOwner))
        { Owner = owner }.ShowDialog();

        // These values are captured after the dialog returns. The comparisons below therefore
        // detect changes made by the fallback and by RememberSelectedAiPortal.
        var previousKey = _aiAnswerModelKey;
        var previousUrl = _aiAnswerPortalUrl;
        var previousName = _aiAnswerPortalName;
        // A key that is neither built in nor found in the custom model store falls back to
        // "doubao", so the saved config never points at a missing model.
        if (!AiAnswerModelOptions.IsBuiltInKey(_aiAnswerModelKey)
            && !AiCustomModelStore.TryGet(_aiAnswerModelKey, out _))
        {
            _aiAnswerModelKey = "doubao";
        }

        RememberSelectedAiPortal();
        SaveConfig();
        var keyChanged = !string.Equals(previousKey, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase);
        var portalChanged = !string.Equals(previousUrl, _aiAnswerPortalUrl, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previousName, _aiAnswerPortalName, StringComparison.Ordinal);
        var windowOnModel = _aiAnswerToolWindow != null
            && string.Equals(_aiAnswerToolWindow.PortalKey, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase);
        // The web window switches when the model key changed. It also switches when only the
        // portal URL or name changed, but only if the window currently shows this model.
        if (keyChanged || (portalChanged && windowOnModel))
        {
            ApplySelectedAiPortalToWindow();
        }

        RebuildAiModelMenu();
    }

    /// <summary>会议 AI 菜单「登录」：打开对应网页；已打开则顶置。</summary>
    internal void ShowAiWebForLogin(string url, string portalKey, string? displayName, Window modalOwner)
    {
        // Needs both a URL and a modal owner, because the window is shown owned by that dialog.
        if (string.IsNullOrWhiteSpace(url) || modalOwner == null)
        {
            return;
        }

        if (_aiAnswerToolWindow == null)
        {
            _aiAnswerToolWindow = new AiAnswerToolWindow(url, portalKey, displayName);
            _aiAnswerToolWindow.Closed += (_, _) => _aiAnswerToolWindow = null;
            _aiAnswerToolWindow.PreloadWebViewHidden();
        }
        else if (!_aiAnswerToolWindow.IsOnPortal(url, portalKey))
        {
            _aiAnswerToolWindow.ApplyPortalUrl(url, portalKey, displayName);
        }

        _aiAnswerToolWindow.ShowOwnedByModal(modalOwner);
    }

    /// <summary>
    /// Receives the captured region. The caller's bitmap is disposed on each path here: on the
    /// early returns, after copying, or in the catch block.
    /// </summary>
    private void OnMeetingExplainRegionCaptured(Bitmap? bmp)
    {
        if (bmp == null)
        {
            return;
        }

        try
        {
            if (!TryGetMeetingAiOwnerWindow(out var meet))
            {
                bmp.Dispose();
                return;
            }

            if (!TryGetMeetingSplitBounds(meet, out var left, out var right))
            {
                bmp.Dispose();
                return;
            }

            // 复制到 WPF 后原图与副本都须 Dispose。
            var frozenForLeft = MeetingExplainWindow.FreezeFromGdiBitmap(bmp);
            Bitmap? pasteBmp = null;
            try
            {
                pasteBmp = (Bitmap)bmp.Clone();
            }
            catch
            {
                pasteBmp = null;
            }

            bmp.Dispose();
            // Set to null so the catch block does not dispose the bitmap a second time.
            bmp = null;

            // startTurn=true calls BeginTurn with the frozen crop, so the explain window shows the
            // image before any reply arrives.
            ShowMeetingExplainPair(meet, left, right, frozenForLeft, true);

            var web = _aiAnswerToolWindow;
            // Without a web window or a paste bitmap, no request can be sent. The remaining clone
            // is disposed and the new turn shows as failed.
            if (web == null || pasteBmp == null)
            {
                pasteBmp?.Dispose();
                _meetingExplainWindow?.SetFailed();
                return;
            }

            web.SetCanvasPasteImages(canvasOpen: true, docRef: false);

            // Only one turn runs at a time. Cancelling the previous token ends that turn before
            // the new one replaces it. The pasteBmp is handed to ExplainMeetingAIAsync_A and is
            // not disposed here.
            _meetingExplainCts?.Cancel();
            var turn = new CancellationTokenSource();
            _meetingExplainCts = turn;
            // Fire-and-forget: the discard means exceptions from the task are not observed here.
            _ = ExplainMeetingAIAsync_A(turn.Token, web, pasteBmp);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetExplain: region captured", ex);
            try
            {
                bmp?.Dispose();
            }
            catch
            {
            }
        }
    }

    private void ShowMeetingExplainPair(
        Window meet,
        Rect left,
        Rect right,
        BitmapSource crop,
        bool startTurn)
    {
        // Passes false so the explain window is not activated when the web column is hidden during
        // a turn start.
        LayoutAndShowMeetingExplainPair(meet, left, right, false);

        if (startTurn)
        {
            _meetingExplainWindow?.BeginTurn(crop);
        }
    }

    /// <summary>
    /// Shows the explain window in the right column. Depending on ShowMeetingDoubaoWindow, it then
    /// either shows the web window in the left column or parks it in the background.
    /// </summary>
    private void LayoutAndShowMeetingExplainPair(Window meet, Rect left, Rect right, bool activateParkedExplain = true)
    {
        if (_meetingExplainWindow == null)
        {
            _meetingExplainWindow = new MeetingExplainWindow { Owner = meet };
            _meetingExplainWindow.HideRequested += MeetingExplainWindow_HideRequested;
            _meetingExplainWindow.Closed += MeetingExplainWindow_Closed;
        }
        else
        {
            // Owner is reassigned on every call, so the reused window always follows the meeting
            // window passed in.
            _meetingExplainWindow.Owner = meet;
        }

        _meetingExplainWindow.ApplyLanguage();
        PlaceMeetingExplainWindow(meet, right);

        if (!_meetingExplainWindow.IsVisible)
        {
            _meetingExplainWindow.Show();
        }

        // Routes HID pointer input to the explain window while the pair is on screen.
        SetActiveSnippingHidTarget(_meetingExplainWindow);

        try
        {
            // Clears any cursor override left by the snipping overlay.
            Mouse.OverrideCursor = null;
        }
        catch
        {
        }

        if (ShowMeetingDoubaoWindow)
        {
            var web = EnsureAndShowMeetingDoubaoLeft(meet, left);
            try
            {
                web?.Activate();
            }
            catch
            {
            }
        }
        else
        {
            ParkMeetingDoubaoInBackground();
            if (activateParkedExplain)
            {
                try
                {
                    _meetingExplainWindow.Activate();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>解答框位置：有豆包窗时放右列，否则在会议窗内居中。</summary>
    private void PlaceMeetingExplainWindow(Window meet, Rect right)
    {
        if (_meetingExplainWindow == null)
        {
            return;
        }

        // The rect keeps the right column's size but is centered when there is no web column.
        var r = ShowMeetingDoubaoWindow ? right : CenterRectOnWindow(meet, right);
        _meetingExplainWindow.Left = r.X;
        _meetingExplainWindow.Top = r.Y;
        _meetingExplainWindow.Width = r.Width;
        _meetingExplainWindow.Height = r.Height;
    }

    /// <summary>
    /// Centers the rect horizontally in the meeting window and vertically between the safe insets,
    /// clamping the height to the space left. Example: a 1920x1080 window with insets 56/96 and a
    /// size of 800x1200 gives availH=928 and height=928, x=origin+560 and y=origin+56.
    /// </summary>
    private static Rect CenterRectOnWindow(Window meet, Rect size)
    {
        // ActualWidth and ActualHeight are 0 before the first layout, so the requested Width and
        // Height are used instead.
        var w = meet.ActualWidth > 1 ? meet.ActualWidth : meet.Width;
        var h = meet.ActualHeight > 1 ? meet.ActualHeight : meet.Height;
        double topInset = 56;
        double bottomInset = 96;
        if (meet is MeetingWindow mw)
        {
            mw.GetExplainSafeVerticalInsets(out topInset, out bottomInset);
        }

        // At least 200 is reserved even when the insets eat the whole height. The rect may then
        // extend past the window.
        var availH = Math.Max(200, h - topInset - bottomInset);
        var height = Math.Min(size.Height, availH);
        MeetingVisibleOrigin(meet, out var originX, out var originY);
        var x = originX + Math.Max(0, (w - size.Width) / 2);
        var y = originY + topInset + Math.Max(0, (availH - height) / 2);
        return new Rect(x, y, size.Width, height);
    }

    /// <summary>无豆包窗时将网页窗停在后台。</summary>
    private void ParkMeetingDoubaoInBackground()
    {
        // The web window still has to exist when hidden, because transcription and explain turns
        // paste into it.
        EnsureMeetingExplainWebWindow();
        try
        {
            _aiAnswerToolWindow?.ParkMeetingSplitInBackground();
        }
        catch
        {
        }
    }

    /// <summary>确保网页窗存在并显示在左列。</summary>
    private AiAnswerToolWindow? EnsureAndShowMeetingDoubaoLeft(Window meet, Rect left)
    {
        EnsureMeetingExplainWebWindow();
        var web = _aiAnswerToolWindow;
        web?.ShowForMeetingSplit(meet, left);
        return web;
    }

    /// <summary>会议页面截图（最多10页）经网页粘贴发送并等待转写结果。</summary>
    internal Task<ArkTranscriptResult> TranscribeMeetingPageViaDoubaoWebAsync(BitmapSource pageImage)
    {
        // A single page is wrapped as a one-item batch.
        return TranscribeMeetingPagesViaDoubaoWebAsync(new[] { pageImage });
    }

    internal async Task<ArkTranscriptResult> TranscribeMeetingPagesViaDoubaoWebAsync(
        IReadOnlyList<BitmapSource> pageImages,
        bool followOnBatch = false)
    {
        // Accepts 1 to 10 images. Any other count fails without touching the web window.
        if (pageImages == null || pageImages.Count == 0 || pageImages.Count > 10)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed);
        }

        EnsureMeetingExplainWebWindow();
        var web = _aiAnswerToolWindow;
        if (web == null)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed);
        }

        // Transcription runs with the web window parked and not shown to the user.
        ParkMeetingDoubaoInBackground();

        var bmps = new List<Bitmap>(pageImages.Count);
        try
        {
            foreach (var pageImage in pageImages)
            {
                // Null entries are skipped. If every entry is null, the call fails below.
                if (pageImage != null)
                {
                    bmps.Add(CopyToGdiBitmap(pageImage));
                }
            }

            if (bmps.Count == 0)
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed);
            }

            // Reads the current page text before sending, so the reply can be detected as text
            // that differs from this baseline.
            var (baselineText, baselineImages) = await web.PeekMeetingExplainBaselineAsync(requireCommittedReply: true)
                .ConfigureAwait(true);
            var sent = await web.PasteAndSendToWebViewAsync(
                    MeetingTranscriptPrompt.DoubaoWebForCurrentLanguage(followOnBatch),
                    bmps,
                    sendAfterPaste: true,
                    meetingExplain: true)
                .ConfigureAwait(true);
            // The list is emptied after the paste call, so the finally block only disposes bitmaps
            // when the paste never ran or threw.
            bmps.Clear();
            if (!sent)
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed);
            }

            var reply = await WaitDoubaoHtmlReplyAsync(web, baselineText, baselineImages)
                .ConfigureAwait(true);
            // A null or blank reply after polling is reported as TimedOut, not Failed.
            return string.IsNullOrWhiteSpace(reply)
                ? ArkTranscriptResult.Fail(MeetingArkTranscriptError.TimedOut)
                : ArkTranscriptResult.Ok(reply!);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetTranscript: doubao web", ex);
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, ex.Message);
        }
        finally
        {
            foreach (var bmp in bmps)
            {
                try
                {
                    bmp.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// 轮询网页回复：内容稳定且出现新的完整 HTML 后返回；超时则返回最后一次的新内容。
    /// </summary>
    private async Task<string?> WaitDoubaoHtmlReplyAsync(
        AiAnswerToolWindow web,
        string baselineText,
        int baselineImages)
    {
        // The first poll waits 400 ms, giving the page time to start responding after the send.
        await Task.Delay(400).ConfigureAwait(true);

        var last = string.Empty;
        var stable = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls roughly every 400 ms plus the peek time, for up to 60 seconds.
        while (sw.ElapsedMilliseconds < 60_000)
        {
            var (text, _) = await web
                .PeekMeetingExplainBaselineAsync(requireCommittedReply: true)
                .ConfigureAwait(true);
            var safeText = text ?? string.Empty;
            var changed = !string.Equals(safeText, baselineText ?? string.Empty, StringComparison.Ordinal);

            // Text equal to the baseline means no reply yet, so the stability count stays at zero.
            if (!changed)
            {
                stable = 0;
            }
            else if (string.Equals(safeText, last, StringComparison.Ordinal))
            {
                // Each unchanged poll adds 400. Reaching 2500 takes seven identical polls after
                // the text first changes (6x400=2400, 7x400=2800), so the text has to hold still
                // for about 2.8 seconds.
                stable += 400;
            }
            else
            {
                stable = 0;
                last = safeText;
            }

            // Returns early only when the text has changed, has settled, and
            // MeetingDoubaoHtml.HasNewClosedHtml finds new closed HTML relative to the baseline.
            if (changed
                && stable >= 2500
                && MeetingDoubaoHtml.HasNewClosedHtml(baselineText, safeText))
            {
                return safeText;
            }

            if (sw.ElapsedMilliseconds >= 60_000)
            {
                break;
            }

            await Task.Delay(400).ConfigureAwait(true);
        }

        // On timeout, returns the last new text even if its HTML is not closed. Returns null when
        // nothing beyond the baseline was seen.
        return string.IsNullOrWhiteSpace(last) || string.Equals(last, baselineText ?? string.Empty, StringComparison.Ordinal)
            ? null
            : last;
    }

    /// <summary>
    /// Copies a WPF bitmap into a GDI+ bitmap through a PNG stream. A Bitmap built from a stream
    /// needs that stream for its lifetime, so it is copied into a new Bitmap and the stream and the
    /// first bitmap are disposed.
    /// </summary>
    private static Bitmap CopyToGdiBitmap(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        ms.Position = 0;
        using var open = new Bitmap(ms);
        return new Bitmap(open);
    }

    private void MeetingExplainWindow_HideRequested(object? sender, EventArgs e)
    {
        // The close or hide request from the explain window only hides the pair, keeping the
        // window for reuse.
        DismissMeetingExplainPair();
    }

    /// <summary>
    /// Runs when the explain window really closes. It unhooks handlers, releases the HID target,
    /// ends the turn and hides the web window.
    /// </summary>
    private void MeetingExplainWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is MeetingExplainWindow w)
        {
            w.HideRequested -= MeetingExplainWindow_HideRequested;
            w.Closed -= MeetingExplainWindow_Closed;
            ClearActiveSnippingHidTargetIf(w);
        }

        // The field is cleared only if it still refers to this window, so a replacement window is
        // not dropped.
        if (_meetingExplainWindow == sender)
        {
            _meetingExplainWindow = null;
        }

        _meetingExplainCts?.Cancel();
        try
        {
            _aiAnswerToolWindow?.HideForUserDismissal();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides both windows and keeps the explain window for the next capture. FailPending ends any
    /// unfinished turn display before hiding, and the meeting pointer chrome is then restored.
    /// </summary>
    private void DismissMeetingExplainPair()
    {
        _meetingExplainCts?.Cancel();
        if (_meetingExplainWindow != null)
        {
            _meetingExplainWindow.FailPending();
            ClearActiveSnippingHidTargetIf(_meetingExplainWindow);
            try
            {
                _meetingExplainWindow.Hide();
            }
            catch
            {
            }
        }

        try
        {
            _aiAnswerToolWindow?.HideForUserDismissal();
        }
        catch
        {
        }

        try
        {
            _meetingWindow?.RestoreMeetingPointerChrome();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tears the pair down for good. Handlers are removed before Close, so
    /// MeetingExplainWindow_Closed does not run for this close.
    /// </summary>
    private void DisposeMeetingExplainPair()
    {
        _meetingExplainCts?.Cancel();
        _meetingExplainCts = null;
        var w = _meetingExplainWindow;
        _meetingExplainWindow = null;
        if (w != null)
        {
            w.HideRequested -= MeetingExplainWindow_HideRequested;
            w.Closed -= MeetingExplainWindow_Closed;
            ClearActiveSnippingHidTargetIf(w);
            try
            {
                w.Close();
            }
            catch
            {
            }
        }

        try
        {
            _aiAnswerToolWindow?.HideForUserDismissal();
        }
        catch
        {
        }
    }

    internal bool IsMeetingExplainVisible()
    {
        // The property pattern is false both when the field is null and when the window is hidden.
        return _meetingExplainWindow is { IsVisible: true };
    }

    /// <summary>按会议窗安全区计算左列（网页）与右列（解答框）区域。</summary>
    private bool TryGetMeetingSplitBounds(Window meet, out Rect left, out Rect right)
    {
        left = default;
        right = default;
        var w = meet.ActualWidth > 1 ? meet.ActualWidth : meet.Width;
        var h = meet.ActualHeight > 1 ? meet.ActualHeight : meet.Height;
        // A window under 80 px in either direction gets no layout, and callers abort the show.
        if (w < 80 || h < 80)
        {
            return false;
        }

        double innerLeft = 56;
        double innerRight = 56;
        double innerVTop = 56;
        double innerVBottom = 96;
        if (meet is MeetingWindow mw)
        {
            mw.GetExplainSafeInsets(out innerLeft, out innerVTop, out innerRight, out innerVBottom);
        }

        var availW = Math.Max(240, w - innerLeft - innerRight);
        var availH = Math.Max(200, h - innerVTop - innerVBottom);
        const double panelGap = 10;
        // Without a web window, a default natural size of 560x800 is used for the left column.
        var natural = _aiAnswerToolWindow?.GetNaturalSize() ?? new System.Windows.Size(560, 800);

        MeetingVisibleOrigin(meet, out var originX, out var originY);

        // The left column takes its natural width but leaves at least 240 plus the gap for the
        // right column, and never shrinks below 200.
        var leftW = Math.Min(natural.Width, Math.Max(200, availW - panelGap - 240));
        var rightW = Math.Max(240, availW - panelGap - leftW);

        left = new Rect(originX + innerLeft, originY + innerVTop, leftW, availH);
        right = new Rect(
            left.Right + panelGap,
            originY + innerVTop,
            rightW,
            availH);
        return true;
    }

    /// <summary>会议窗可见区左上角屏幕坐标（含 DPI，供 WebView 绝对放置）。</summary>
    private static void MeetingVisibleOrigin(Window meet, out double x, out double y)
    {
        try
        {
            // PointToScreen returns device pixels. Dividing by the DPI scale gives the
            // device-independent units that Window.Left and Window.Top use.
            var p = meet.PointToScreen(new System.Windows.Point(0, 0));
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(meet);
            // A scale near zero is treated as 1, to avoid dividing by zero.
            var dpiX = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            var dpiY = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            x = p.X / dpiX;
            y = p.Y / dpiY;
        }
        catch
        {
            // PointToScreen throws when the window has no presentation source, so the window's own
            // Left and Top are used.
            x = meet.Left;
            y = meet.Top;
        }
    }

    private void MainWindow_Loaded_EnterMeetingIfConfigured(object? sender, RoutedEventArgs e)
    {
        // Unsubscribes at once, so entering a meeting on load happens only on the first Loaded.
        Loaded -= MainWindow_Loaded_EnterMeetingIfConfigured;
        if (!_startInMeeting)
        {
            return;
        }

        // Deferred to ApplicationIdle so the classroom window finishes loading before it is
        // parked.
        Dispatcher.BeginInvoke(EnterMeetingSession, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void EnterMeetingSession()
    {
        // The session flag is read with Volatile because HID threads also read it.
        if (_isExiting || Volatile.Read(ref _meetingSessionActive))
        {
            return;
        }

        // No meeting starts while desktop mode is on or during its enter or restore transitions.
        if (_isInDesktopMode || _enteringDesktopModeTransition || _restoreFromDesktopPending)
        {
            return;
        }

        CloseAllToolbarFlyouts(false);
        var bibPanel = _boardInBoardPanel;
        if (bibPanel != null && bibPanel.IsVisible)
        {
            // Hides the board-in-board panel without ending its session.
            _boardInBoardPanel!.HideKeepingSession();
        }

        // Open HID touch contacts are aborted before input moves to the meeting window, so no
        // contact carries over to the new sink.
        AbortAllHidTouchContactsForSinkSwitch();
        EnsureMeetingWindow();
        _meetingWindow!.SetShareOptions(_shareMode, GetEffectiveShareFolderPath());
        _meetingWindow.SetCloudBoardAnnotationEnabled(_cloudBoardAnnotationEnabled);
        try
        {
            // If parking fails, the classroom is restored and no meeting window is shown.
            ParkClassroomOffScreenForMeeting();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: EnterMeetingSession park", ex);
            RestoreClassroomAfterMeeting();
            return;
        }

        try
        {
            _meetingWindow.ApplyLanguage();
            WireMeetingHidCanvasSize();
            _meetingWindow.ArmPenLedFollow();
            _meetingWindow.Show();
            _meetingWindow.Activate();
            // The flag is set only after Show and Activate succeed, and before the HID canvas size
            // is published for the meeting.
            Volatile.Write(ref _meetingSessionActive, true);
            PublishHidMapCanvasSize();
            WireMeetingActivationGuard();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: EnterMeetingSession show", ex);
            // Undoes each step of the entry and drops the meeting window, so a later call creates
            // a new one, then brings the classroom back.
            UnwireMeetingActivationGuard();
            UnwireMeetingHidCanvasSize();
            Volatile.Write(ref _meetingSessionActive, false);
            var meeting = _meetingWindow;
            _meetingWindow = null;
            try
            {
                meeting?.CloseForAppExit();
            }
            catch (Exception closeEx)
            {
                CrashLogger.LogException("UI: EnterMeetingSession close meeting", closeEx);
            }

            RestoreClassroomAfterMeeting();
        }
    }

    internal Window? TryGetMeetingSessionWindow()
    {
        var meeting = _meetingWindow;
        return meeting is { IsVisible: true } ? meeting : null;
    }

    internal void RequestExitAfterUpdate()
    {
        // During a meeting, the exit skips the save prompt and closes after writing the meeting
        // snapshot.
        if (IsMeetingSessionActive())
        {
            ExitFromMeetingWithoutSavePrompt();
            return;
        }

        RequestExitAsync();
    }

    /// <summary>
    /// async void: the whole body is wrapped in a catch, because exceptions here have no caller to
    /// reach.
    /// </summary>
    private async void ExitFromMeetingWithoutSavePrompt()
    {
        if (_isExiting)
        {
            return;
        }

        try
        {
            // A running screen recording is finished before the window closes.
            if (IsScreenRecordingSessionActive())
            {
                await StopAndFinalizeRecordingForExitAsync();
            }

            _meetingWindow?.WriteMeetingSessionSnapshotOrClear();
            CloseAuxiliaryWindows();
            // The exiting flag is set only after the recording, snapshot and auxiliary windows are
            // handled, just before Close.
            _isExiting = true;
            Close();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: ExitFromMeetingWithoutSavePrompt", ex);
        }
    }

    /// <summary>
    /// Lets only one meeting chrome dialog open at a time. Callers reset the flag in finally.
    /// Stylus capture and the cursor override are released, so the modal dialog gets normal pointer
    /// input.
    /// </summary>
    private bool TryEnterMeetingChromeDialog()
    {
        if (_meetingChromeDialogOpen)
        {
            return false;
        }

        _meetingChromeDialogOpen = true;
        CalmeFen.Ink.InkCanvasStrokeAdapter.ReleaseStylusCapture();
        Mouse.OverrideCursor = null;
        return true;
    }

    private void ShowMeetingDeviceConfigDialog()
    {
        if (!TryEnterMeetingChromeDialog())
        {
            return;
        }

        try
        {
            // Falls back to the classroom window as owner when the meeting window is missing or
            // hidden.
            Window owner = _meetingWindow is { IsVisible: true } m ? m : this;
            new MeetingDeviceConfigWindow(DeviceManager ?? HidDevice.DeviceManager.Instance) { Owner = owner }.ShowDialog();
        }
        finally
        {
            _meetingChromeDialogOpen = false;
        }
    }

    private void ShowMeetingSettingsDialog()
    {
        if (!TryEnterMeetingChromeDialog())
        {
            return;
        }

        try
        {
            Window owner = _meetingWindow is { IsVisible: true } m ? m : this;
            var dlg = new MeetingSettingsWindow(
                _currentLanguage,
                string.IsNullOrWhiteSpace(_shareFolderPath) ? null : _shareFolderPath,
                _shareMode,
                _runAtStartup,
                _cloudBoardAnnotationEnabled) { Owner = owner };
            if (!dlg.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            _shareFolderPath = dlg.ResultShareFolderPath ?? "";
            _shareMode = dlg.ResultShareMode;
            CrashLogger.SetLogDirectory(_shareFolderPath);
            Pages.PagePreviewScrollDebug.SetLogDirectory(_shareFolderPath);
            _runAtStartup = dlg.ResultRunAtStartup;
            var cloudBoardAnnotation = dlg.ResultCloudBoardAnnotation;
            // When the meeting desktop overlay is active and the cloud board annotation setting
            // changes, contacts are aborted and the canvas size republished, because the input
            // target changes.
            if (_meetingWindow?.IsMeetingDesktopOverlay == true
                && cloudBoardAnnotation != _cloudBoardAnnotationEnabled)
            {
                AbortAllHidTouchContactsForSinkSwitch();
                _cloudBoardAnnotationEnabled = cloudBoardAnnotation;
                _meetingWindow.SetCloudBoardAnnotationEnabled(_cloudBoardAnnotationEnabled);
                _meetingWindow.SyncDesktopOverlayWithCloudBoardAnnotation();
                PublishHidMapCanvasSize();
            }
            else
            {
                _cloudBoardAnnotationEnabled = cloudBoardAnnotation;
                _meetingWindow?.SetCloudBoardAnnotationEnabled(_cloudBoardAnnotationEnabled);
            }
            // The language is applied before SaveConfig, so the saved config and the refreshed UI
            // use the new language.
            _currentLanguage = dlg.ResultLanguage;
            Localizer.Load(_currentLanguage);
            Title = Localizer.GetString("app.name");
            RefreshUiLanguage();
            SaveConfig();
            _meetingWindow?.ApplyLanguage();
            _meetingWindow?.SetShareOptions(_shareMode, GetEffectiveShareFolderPath());
            WindowsStartupRegistration.Apply(_runAtStartup);
        }
        finally
        {
            _meetingChromeDialogOpen = false;
        }
    }

    private void ShowMeetingAboutDialog()
    {
        if (!TryEnterMeetingChromeDialog())
        {
            return;
        }

        try
        {
            Window owner = _meetingWindow is { IsVisible: true } m ? m : this;
            var dlg = new MeetingAboutWindow { Owner = owner };
            dlg.ShowDialog();
            // A requested update restart exits the meeting directly, and the session switch check
            // below is skipped.
            if (dlg.UpdateRestartRequested)
            {
                ExitFromMeetingWithoutSavePrompt();
                return;
            }

            if (!dlg.SessionSwitchRequested)
            {
                return;
            }

            // Saves the choice to start in classroom mode next time. The switch itself is queued
            // to ApplicationIdle, so it runs after this dialog method returns.
            _startInMeeting = false;
            SaveConfig();
            Dispatcher.BeginInvoke(LeaveMeetingToClassroom, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        finally
        {
            _meetingChromeDialogOpen = false;
        }
    }

    private void LeaveMeetingToClassroom()
    {
        // Does nothing during exit, or when there is neither an active session nor a meeting
        // window.
        if (_isExiting || (!Volatile.Read(ref _meetingSessionActive) && _meetingWindow == null))
        {
            return;
        }

        try
        {
            // A failed snapshot is logged and the meeting is still left.
            _meetingWindow?.WriteMeetingSessionSnapshotOrClear();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: LeaveMeetingToClassroom snapshot", ex);
        }

        CloseMeetingWindowOnExit();
        RestoreClassroomAfterMeeting();
    }

    /// <summary>
    /// Hides the classroom window by moving it far off-screen and shrinking it, and removes it from
    /// the taskbar and Alt+Tab. The window state is set to Normal first, because position and size
    /// apply to a normal window.
    /// </summary>
    private void ParkClassroomOffScreenForMeeting()
    {
        ShowInTaskbar = false;
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        Left = -32000;
        Top = -32000;
        Width = 8;
        Height = 8;
        SetClassroomAltTabVisible(false);
    }

    internal bool IsOffScreenParkedForMeeting()
    {
        // Uses a -10000 threshold, so any position well past the -32000 park counts as parked.
        return !ShowInTaskbar && Left <= -10000;
    }

    /// <summary>停靠到屏外后收回时 Left/Width 仍是 8，Maximized 无效 —— 须先还原工作区边界。</summary>
    private void RestoreWorkAreaBoundsIfParkedOffScreen()
    {
        // A window on-screen and at least 200x200 is left alone. Example: after parking
        // (Left=-32000, Width=8), the bounds reset to the work area, at least 800x600.
        if (Left > -10000 && Top > -10000 && Width >= 200 && Height >= 200)
        {
            return;
        }

        var work = SystemParameters.WorkArea;
        Left = work.Left;
        Top = work.Top;
        Width = Math.Max(800, work.Width);
        Height = Math.Max(600, work.Height);
    }

    private void RestoreClassroomAfterMeeting()
    {
        // Bounds are restored before maximizing, so the window maximizes on the work area.
        ShowActivated = true;
        ShowInTaskbar = true;
        try
        {
            RestoreWorkAreaBoundsIfParkedOffScreen();
            WindowState = WindowState.Maximized;
            SetClassroomAltTabVisible(true);
            Show();
            Activate();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("UI: RestoreClassroomAfterMeeting", ex);
        }

        // Republishes the HID canvas size and raises MeetingExited even when showing the classroom
        // failed, so waiting windows are still notified.
        PublishHidMapCanvasSize();
        _meetingFlow.RaiseMeetingExited(this);
    }

    /// <summary>
    /// Holds the meeting-exited event so windows waiting for the board can subscribe and be told
    /// when the meeting is left.
    /// </summary>
    private sealed class MeetingFlowEvents
    {
        internal event EventHandler? MeetingExited;

        internal void RaiseMeetingExited(object sender) => MeetingExited?.Invoke(sender, EventArgs.Empty);
    }
}
