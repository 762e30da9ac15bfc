/*
 * Runs three main-window flows: a meeting "explain" turn against the AI answer web panel, applying
 * the software settings dialog, and the orderly exit. The explain turn waits for the panel page
 * and picks a prompt. It records a baseline of what the panel already shows, then pastes the
 * prompt and an optional bitmap. It then waits for a reply past that baseline and hands the text
 * and images to the meeting explain window. Settings copies dialog results into fields, saves the
 * config and pushes eraser size, language and share options to the other windows. A settings
 * update restart goes through the same exit path as the menu.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using CalmeFen.AiAnswer;
using CalmeFen.Ink;
using CalmeFen.Share;
using WinFormsScreen = System.Windows.Forms.Screen;
using IOPath = System.IO.Path;

namespace CalmeFen
{
    public partial class MainWindow : Window
    {
        private async Task ExplainMeetingAIAsync_A(
            CancellationToken turnCancellation,
            CalmeFen.AiAnswer.AiAnswerToolWindow web,
            System.Drawing.Bitmap? pasteBmp)
        {
            // The linked token fires when either the turn or the panel's lifetime is cancelled.
            // The finally block compares it with turnCancellation to tell which one fired.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(turnCancellation, web.PortalLifetime);
            var token = linkedCancellation.Token;
            try
            {
                // The three flags decide everything below. Without WebView2 the turn fails at
                // once. The two other flags choose between the web prompt and the transcript
                // prompt.
                var (webview2Available, hasNative, hasDoubao) = await web.WaitForMeetingExplainPageAsync(token)
                    .ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                if (!webview2Available)
                {
                    _meetingExplainWindow?.SetFailed();
                    return;
                }

                // 决定解释提示词：有原生消息或豆包面板时用网页解释提示词，否则用会议记录提示词
                bool useWebPrompt = hasNative || hasDoubao;
                var promptText = useWebPrompt
                    ? Localizer.GetString("ai_answer.web_explain_prompt")
                    : MeetingTranscriptPrompt.ExplainForCurrentLanguage();
                // The Doubao baseline is read only when that panel exists. A null result means it
                // could not be read and is rejected a few lines down.
                string? dbBaseline = hasDoubao
                    ? await web.ReadDoubaoMeetingBaselineAsync().ConfigureAwait(true)
                    : null;
                (string, int) answerSnap = useWebPrompt
                    ? (string.Empty, 0)
                    : await web.PeekMeetingExplainBaselineAsync(dumpDiagnostics: false)
                        .ConfigureAwait(true);

                // Both baselines are taken before anything is pasted, so the reply wait can tell
                // new output from old. Returning on cancellation here leaves any failure marking
                // to the finally block.
                if (token.IsCancellationRequested)
                    return;
                // A Doubao panel with no baseline gives nothing to compare a reply against, so the
                // turn fails before sending.
                if (hasDoubao && dbBaseline == null)
                {
                    _meetingExplainWindow?.SetFailed();
                    return;
                }

                // If this call throws, pasteBmp is still set and the finally block disposes it.
                // Only after a normal return is the local cleared.
                var pasted = await web.PasteAndSendToWebViewAsync(
                    promptText, pasteBmp, sendAfterPaste: true, meetingExplain: true,
                    cancellationToken: token)
                    .ConfigureAwait(true);
                // 图片已交给网页面板，这里不再释放
                pasteBmp = null;

                // PasteAndSendToWebViewAsync 会尽量 BringToFront；未开启显示豆包窗口时把它压回后台
                if (!token.IsCancellationRequested && !ShowMeetingDoubaoWindow)
                {
                    // Activate failures are ignored, since parking the panel has already happened.
                    ParkMeetingDoubaoInBackground();
                    try { _meetingExplainWindow?.Activate(); } catch { }
                }

                if (token.IsCancellationRequested)
                    return;
                // A failed paste means no prompt reached the page, so no reply is awaited.
                if (!pasted)
                {
                    _meetingExplainWindow?.SetFailed();
                    return;
                }

                // The web-prompt path waits using the native-message flag and the Doubao baseline.
                // The transcript path compares against the string and int taken by
                // PeekMeetingExplainBaselineAsync.
                var answerCapture = useWebPrompt
                    ? await web.WaitForNativeMeetingExplainReplyAsync(
                            token,
                            hadNativeMessages: hasNative,
                            meetingBaseline: dbBaseline)
                        .ConfigureAwait(true)
                    : await web.WaitForMeetingExplainReplyAsync(
                            token,
                            answerSnap.Item1,
                            answerSnap.Item2)
                        .ConfigureAwait(true);

                if (token.IsCancellationRequested)
                    return;
                // A result is shown only if the explain window still exists and is visible. A
                // closed window gets nothing.
                if (_meetingExplainWindow != null && _meetingExplainWindow.IsVisible)
                    _meetingExplainWindow.SetResult(answerCapture.Text, answerCapture.Images);
            }
            catch (OperationCanceledException) { /* 静默：用户关掉了回答窗口，或被新会话顶掉了 */ }
            catch (Exception ex)
            {
                // Any non-cancellation error is logged. The window is marked failed only while the
                // token is still live.
                CrashLogger.LogException("MeetExplain: capture", ex);
                if (!token.IsCancellationRequested &&
                    _meetingExplainWindow != null && _meetingExplainWindow.IsVisible)
                    _meetingExplainWindow.SetFailed();
            }
            finally
            {
                // Disposes the bitmap only when it never reached PasteAndSendToWebViewAsync's
                // normal return.
                try { pasteBmp?.Dispose(); } catch { }

                // Cancelled because the portal host went away rather than by this turn:
                // tell the teacher the explanation failed.
                if (token.IsCancellationRequested && !turnCancellation.IsCancellationRequested &&
                    _meetingExplainWindow != null && _meetingExplainWindow.IsVisible)
                    _meetingExplainWindow.SetFailed();
            }
        }

        private async Task OpenSoftwareSettingsAsync()
        {
            // The dialog starts from the current fields. A blank or whitespace share path is
            // passed as null.
            var dlg = new SoftwareSettingsDialog(
                _runAtStartup,
                string.IsNullOrWhiteSpace(_shareFolderPath) ? null : _shareFolderPath,
                _shareMode,
                _eraserRadius,
                _hidEraserSizeThreshold,
                _subBoardSinglePoint,
                _subBoardAnnotationEnabled,
                _currentLanguage,
                DeviceManager,
                SetTouchDetectCallback)
            {
                Owner = this  // 设主窗口为父窗口，确保置顶状态正确继承
            };

            // 打开设置前释放笔的捕获
            Ink.InkCanvasStrokeAdapter.ReleaseStylusCapture();

            // 设置是模态对话框，AI 回答面板（若正开着）不能把它挡住。
            var result = ShowModalDialogCooperatingWithAiAnswer(dlg);

            // The touch-detect callback is cleared whatever button closed the dialog.
            SetTouchDetectCallback(null!); // always reset

            // An update restart skips all result handling and goes through the normal exit,
            // including the unsaved-board prompt.
            if (dlg.UpdateRestartRequested)
            {
                await RequestExitAsync();
                return;
            }

            // A session switch stores the start-in-meeting flag and saves the config. Entering the
            // meeting is queued at ApplicationIdle, so it runs after pending dispatcher work. No
            // other dialog result is applied in this case.
            if (dlg.SessionSwitchRequested)
            {
                _startInMeeting = true;
                SaveConfig();
                Dispatcher.BeginInvoke(new Action(EnterMeetingSession), DispatcherPriority.ApplicationIdle);
                return;
            }

            // Only an OK result (true) applies the settings. False or null leaves every field
            // unchanged.
            if (result != true)
                return;

            _eraserRadius = (float)dlg.ResultEraserRadius;
            _hidEraserSizeThreshold = dlg.ResultEraserThreshold;
            _subBoardSinglePoint = dlg.ResultSubBoardSinglePoint;
            bool newSubAnn = dlg.ResultSubBoardAnnotation;
            // Touch contacts only need aborting in desktop mode when the flag actually changes.
            // Otherwise the new value is just stored.
            if (_isInDesktopMode && newSubAnn != _subBoardAnnotationEnabled)
            {
                // 须先结束板卡侧触点，再改批注，
                // 否则下一帧可能仍在副板书写但板卡已「关批注」。
                AbortAllHidTouchContactsForSinkSwitch();
                _subBoardAnnotationEnabled = newSubAnn;
                PublishHidMapCanvasSize();
            }
            else
                _subBoardAnnotationEnabled = newSubAnn;
            // A null share folder is stored as an empty string. Both log writers are then pointed
            // at it.
            _shareFolderPath = dlg.ResultShareFolderPath ?? "";
            _shareMode = dlg.ResultShareMode;
            CrashLogger.SetLogDirectory(_shareFolderPath);
            CalmeFen.Pages.PagePreviewScrollDebug.SetLogDirectory(_shareFolderPath);
            _runAtStartup = dlg.ResultRunAtStartup;
            _currentLanguage = dlg.ResultLanguage;
            // The new language is loaded before the title and UI refresh, so they read strings in
            // that language.
            Localizer.Load(_currentLanguage);
            this.Title = Localizer.GetString("app.name");
            RefreshUiLanguage();
            // The config is saved only after every in-memory field above is updated.
            SaveConfig();
            _meetingWindow?.ApplyLanguage();
            _meetingWindow?.SetShareOptions(_shareMode, GetEffectiveShareFolderPath());
            WindowsStartupRegistration.Apply(_runAtStartup);

            // 把新的橡皮大小同步到悬浮批注、会议窗口和主白板
            _floatingIconWindow?.SetAnnotationEraserRadius(_eraserRadius);
            _meetingWindow?.SetEraserRadius(_eraserRadius);
            ApplyMainPenToInkCanvas();

            // 检查用户是否在向导中重新划分了区块
            if (dlg.ResultLayoutApplied && dlg.ResultLayoutRegions != null)
            {
                // A layout is applied only when the wizard reported it applied and returned
                // regions.
                ApplyHidLayoutFromSettingsResult(dlg.ResultLayoutRegions, dlg.ResultDividerLines);
            }
            UpdateVerifiedDependentUI();
            RefreshHidLayoutFromDevices();
            // A visible eraser cursor is redrawn at the canvas centre so its new size shows at
            // once. For example, a 1200×800 canvas gives the point (600, 400). The last preview's
            // shape is kept: rectangle, contact-sized circle, or default.
            if (_eraserToolActive && MainInkCanvas != null &&
                MainInkCanvas.ActualWidth > 0 && MainInkCanvas.ActualHeight > 0 &&
                (EraserCursorEllipse?.Visibility == Visibility.Visible || EraserCursorRect?.Visibility == Visibility.Visible))
            {
                var centerPt = new System.Windows.Point(MainInkCanvas.ActualWidth * 0.5, MainInkCanvas.ActualHeight * 0.5);
                if (_lastMainInkEraserPreview is { } lp)
                {
                    if (lp.IsRectangle)
                        UpdateEraserCursorVisual(new InkEraserPreviewInfo(centerPt, lp.RectangleWidth, lp.RectangleHeight, lp.RotationDegrees), false);
                    else if (lp.IsContactSizedCircle)
                        UpdateEraserCursorVisual(new InkEraserPreviewInfo(centerPt, lp.ContactCircleDiameter), false);
                    else
                        UpdateEraserCursorVisual(new InkEraserPreviewInfo(centerPt), false);
                }
                else
                    UpdateEraserCursorVisual(new InkEraserPreviewInfo(centerPt), false);
            }
        }

        private enum MenuSidePickerKind { None, Ai, BoardDualPen }

        /// <summary>
        /// The clean exit (menu, tray, update): asks to save a board with content, finishes a
        /// running screen recording, keeps the board for the next start's restore offer, closes the
        /// board-in-board and the helper windows, then closes the main window, which ends the app. Cancel or a cancelled save keeps the app running.
        /// </summary>
        internal async Task RequestExitAsync()
        {
            // Returns only once an earlier call has reached the point of closing.
            if (_isExiting)
                return;
            try
            {
                // A meeting session leaves through its own exit with no save prompt, and none of
                // the steps below run.
                if (IsMeetingSessionActive())
                {
                    ExitFromMeetingWithoutSavePrompt();
                    return;
                }
                // Only a board with strokes is prompted for. Choosing DontSave falls through to
                // the remaining steps.
                if (DocumentHasAnyStrokeContent())
                {
                    var choice = ShowUnsavedPrompt(
                        Localizer.GetString("app.name"),
                        Localizer.GetString("dialog.unsaved_prompt"));
                    if (choice == UnsavedPromptResult.Cancel)
                        return;
                    // A save that returns false keeps the app open, just like Cancel.
                    if (choice == UnsavedPromptResult.Save && !await SaveCurrentDocumentAsync())
                        return;
                }
                // A running recording is finalized before the board snapshot and before any window
                // closes.
                if (IsScreenRecordingSessionActive())
                    await StopAndFinalizeRecordingForExitAsync();
                SaveClassroomSessionSnapshot();
                CloseBoardInBoardOnExit();
                CloseAuxiliaryWindows();
                // The flag is set only after every earlier step succeeded. An exception from them,
                // caught below, leaves it false and the app open.
                _isExiting = true;
                Close();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the window stays open and exit can be
                // tried again.
                CrashLogger.LogException("UI: RequestExitAsync", ex);
            }
        }

        /// <summary>Save / don't save / cancel, with the AI answer window set aside while it shows.</summary>
        private UnsavedPromptResult ShowUnsavedPrompt(string title, string message) =>
            ShowAppPromptSaveDontSaveCancelCooperatingWithAiAnswer(title, message) switch
            {
                Prompt.PromptSaveResult.Save => UnsavedPromptResult.Save,
                Prompt.PromptSaveResult.DontSave => UnsavedPromptResult.DontSave,
                _ => UnsavedPromptResult.Cancel,
            };

        /// <summary>
        /// ShowUnsavedPrompt maps every prompt result other than Save and DontSave to Cancel, so an
        /// unexpected result never discards the board.
        /// </summary>
        private enum UnsavedPromptResult
        {
            Cancel,
            Save,
            DontSave
        }
    }
}
