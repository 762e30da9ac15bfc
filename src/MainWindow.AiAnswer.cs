using System;
using System.Runtime.InteropServices;
using CalmeFen.AiAnswer;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Prompt;
using CalmeFen.Snipping;
using CalmeFen.Curtain;

namespace CalmeFen
{
    public partial class MainWindow
    {
        private AiAnswerToolWindow? _aiAnswerToolWindow;
        private AiAnswerSnippingFlow? _aiSnippingFlow;
        /// <summary>The AI snipping overlay while it is open.</summary>
        private SnippingOverlayWindow? _activeAiSnippingOverlay;
        /// <summary>The open overlay (AI, desktop or meeting snipping) that HID contacts are fed to.</summary>
        private ISnippingOverlayHidTarget? _activeSnippingHidTarget;

        /// <summary>
        /// Creates the AI answer window at most once; while an instance is alive, later calls
        /// return at once.
        /// </summary>
        private void EnsureAiAnswerToolWindowPreloaded()
        {
            if (_aiAnswerToolWindow != null)
                return;

            var win = new AiAnswer.AiAnswerToolWindow(
                ResolveAiAnswerUrl(),
                _aiAnswerModelKey,
                ResolveAiAnswerDisplayName());
            _aiAnswerToolWindow = win;
            // Clearing the field on Closed means the next call builds a new window instead of
            // reusing a closed one.
            win.Closed += (_, _) => _aiAnswerToolWindow = null;
            // The web view is preloaded hidden only when the model key is not the partner-app key.
            if (!CalmeFen.AiAnswer.AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
                win.PreloadWebViewHidden();

            // The owner is assigned now only when the main window is loaded, not minimized and not
            // parked off screen for a meeting. Otherwise the handler below assigns it: on Loaded, or
            // at once when the window is already loaded, and after the meeting while it is parked.
            if (IsLoaded && WindowState != WindowState.Minimized && !IsOffScreenParkedForMeeting())
            {
                win.Owner = this;
                return;
            }

            // 主窗尚未显示（或已最小化、会控停放）时，由下方处理器挂 Owner：未加载则等主窗加载后再挂。
            RoutedEventHandler assignOwner = null!;
            // The handler unsubscribes itself first, so it runs on one Loaded event only. A window
            // already loaded raises no Loaded again, so it runs at once instead.
            assignOwner = (_, _) =>
            {
                Loaded -= assignOwner;
                if (_isExiting)
                    return;
                if (IsOffScreenParkedForMeeting())
                {
                    // 会控期间仍停放：等退出会议后再挂 Owner
                    EventHandler onMeetingExited = null!;
                    // This also runs once. It rechecks the field because the AI window may have
                    // closed, or the app may be exiting, while the meeting lasted.
                    onMeetingExited = (_, _) =>
                    {
                        _meetingFlow.MeetingExited -= onMeetingExited;
                        if (_aiAnswerToolWindow == null || _isExiting)
                            return;
                        try
                        {
                            _aiAnswerToolWindow.Owner = this;
                        }
                        catch { }
                    };
                    _meetingFlow.MeetingExited += onMeetingExited;
                    return;
                }
                // A failed owner assignment is swallowed; the window simply stays unowned.
                try
                {
                    win.Owner = this;
                }
                catch { }
            };
            if (IsLoaded)
                assignOwner(this, new RoutedEventArgs());
            else
                Loaded += assignOwner;
        }

        private void MainWindow_Loaded_PreloadAiAnswer(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindow_Loaded_PreloadAiAnswer;
            EnsureAiAnswerToolWindowPreloaded();
        }

        private void SetupAiAnswerSnippingFlow()
        {
            _aiSnippingFlow = new AiAnswerSnippingFlow(new AiAnswerSnippingChrome(this));
        }

        private void AiAnswerButton_Click(object sender, RoutedEventArgs e)
        {
            RunMainToolbarAiAnswerSnippingFlow();
        }

        private void OnFloatingAiAnswerRequested()
        {
            RunMainToolbarAiAnswerSnippingFlow();
        }

        private void RunMainToolbarAiAnswerSnippingFlow()
        {
            DismissMoreFlyoutIfOpen();
            RunAiAnswerSnippingFlow(
                showWindowOnTapWithoutDrag: true,
                toggleHideWhenWindowVisible: false,
                confirmBeforeCapture: true,
                requireSystemTouch: true);
        }

        /// <summary>
        /// Returns true only when the partner popup was actually hidden via its hotkey. In that
        /// case the z-order yield also ends, so the board no longer stays behind the partner.
        /// </summary>
        private bool TryToggleHideDoubaoAiPopupIfVisible()
        {
            if (!AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
                return false;
            if (!DoubaoAppActivator.TryHideDoubaoAiPopupViaHotkey("Doubao"))
                return false;
            EndYieldZOrderToDoubaoPartner();
            return true;
        }

        private void RunAiAnswerSnippingFlow(
            bool showWindowOnTapWithoutDrag = false,
            bool toggleHideWhenWindowVisible = false,
            bool confirmBeforeCapture = false,
            bool requireSystemTouch = true)
        {
            _aiSnippingFlow?.Run(
                showWindowOnTapWithoutDrag,
                toggleHideWhenWindowVisible,
                confirmBeforeCapture,
                requireSystemTouch);
        }

        /// <summary>
        /// Null clears both the overlay and the HID target, and shows the chrome again. In desktop
        /// mode the floating icon is hidden and restored the same way, so it stays out of the
        /// capture.
        /// </summary>
        internal void SetActiveSnippingOverlay(CalmeFen.AiAnswer.SnippingOverlayWindow? overlay)
        {
            // SnippingOverlayWindow 实现 ISnippingOverlayHidTarget，同时登记为 HID 目标
            _activeAiSnippingOverlay = overlay;
            _activeSnippingHidTarget = overlay;
            SetBloomChromeHiddenForScreenCapture(overlay != null);
            if (_isInDesktopMode)
                _floatingIconWindow?.SetChromeHiddenForScreenCapture(overlay != null);
        }

        /// <summary>接收 HID 触点的截图浮层。</summary>
        internal void SetActiveSnippingHidTarget(CalmeFen.Snipping.ISnippingOverlayHidTarget? target)
        {
            _activeSnippingHidTarget = target;
        }

        /// <summary>仅当 target == 当前注册对象时才清空（关闭顺序安全）。</summary>
        internal void ClearActiveSnippingHidTargetIf(CalmeFen.Snipping.ISnippingOverlayHidTarget target)
        {
            // An overlay that closes late must not clear the registration of a newer overlay.
            if (ReferenceEquals(_activeSnippingHidTarget, target))
                _activeSnippingHidTarget = null;
        }

        /// <summary>AI 答题与模态对话框互斥：显示对话框前先隐藏答题窗；返回是否需在对话框关闭后恢复。</summary>
        internal bool SuspendAiAnswerWindowForModal()
        {
            // The field is read once because Closed can set it to null.
            var ai = _aiAnswerToolWindow;
            if (ai == null)
                return false;
            try
            {
                // A window that is hidden, minimized, maximized or parked far off screen (Left
                // below -10000) is left alone and reports false, so nothing is shown again
                // afterwards.
                if (!ai.IsVisible || ai.WindowState != WindowState.Normal || ai.Left < -10000)
                    return false;
                // Bounds are recorded before Hide, while the window still counts as shown.
                ai.RememberUserBoundsIfShown();
                ai.Hide();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>底部工具栏顶边的屏幕 Y（DIP）；工具栏不可用时返回 null。</summary>
        internal double? GetBottomToolbarTopDip()
        {
            try
            {
                var toolbar = BottomToolbarHost;
                if (toolbar == null || !toolbar.IsVisible || !toolbar.IsLoaded)
                    return null;
                var screenPt = toolbar.PointToScreen(new System.Windows.Point(0, 0));
                // PointToScreen gives device pixels, and TransformFromDevice turns them into DIP.
                // For example, a device Y of 1500 at 150% scaling becomes 1000 DIP.
                var compositionTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
                if (compositionTarget == null)
                    return null;
                return compositionTarget.TransformFromDevice.Transform(screenPt).Y;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// restore is the result of SuspendAiAnswerWindowForModal. False means this code did not
        /// hide the window, so nothing is shown.
        /// </summary>
        internal void ResumeAiAnswerWindowAfterModal(bool restore)
        {
            if (!restore || _aiAnswerToolWindow == null)
                return;
            try
            {
                _aiAnswerToolWindow.ShowForUser();
            }
            catch
            {
            }
        }

        /// <summary>模态 Dialog：暂隐 AI 答题窗，关闭后恢复答题窗，或在未暂隐时重新激活 Owner。</summary>
        private bool? ShowModalDialogCooperatingWithAiAnswer(Window dialog)
        {
            // RunOwnedModal raises the modal depth, so the main window's Deactivated event during
            // the dialog does not close the toolbar flyouts.
            return RunOwnedModal(() =>
            {
                // The yield ends before the dialog opens, so a later activation does not push the
                // board back behind the partner app.
                EndYieldZOrderToDoubaoPartner();
                var wasAiVisible = SuspendAiAnswerWindowForModal();
                try
                {
                    return dialog.ShowDialog();
                }
                finally
                {
                    ResumeAiAnswerWindowAfterModal(wasAiVisible);
                    // The owner is reactivated only when the AI window was not restored.
                    if (!wasAiVisible)
                    {
                        try
                        {
                            var owner = dialog.Owner;
                            if (owner is { IsVisible: true })
                            {
                                owner.Activate();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            });
        }

        /// <summary>CommonDialog（课件打开/保存等）：挂载 Owner 并暂隐 AI 答题窗。</summary>
        private bool? ShowCommonFileDialogCooperatingWithAiAnswer(Microsoft.Win32.CommonDialog dialog)
        {
            EndYieldZOrderToDoubaoPartner();
            var wasAiVisible = SuspendAiAnswerWindowForModal();
            try
            {
                return dialog.ShowDialog(this);
            }
            finally
            {
                ResumeAiAnswerWindowAfterModal(wasAiVisible);
            }
        }

        /// <summary>应用风格提示框；与 AI 答题窗共存时先暂隐 AI 窗。</summary>
        private MessageBoxResult ShowAppPromptCooperatingWithAiAnswer(
            string message,
            string title,
            MessageBoxButton button,
            MessageBoxImage image = MessageBoxImage.None,
            PromptVisualTone tone = PromptVisualTone.Standard)
        {
            return RunOwnedModal(() =>
            {
                EndYieldZOrderToDoubaoPartner();
                var wasAiVisible = SuspendAiAnswerWindowForModal();
                try
                {
                    return AppPrompt.Show(this, message, title, button, image, tone);
                }
                finally
                {
                    ResumeAiAnswerWindowAfterModal(wasAiVisible);
                }
            });
        }

        /// <summary>保存三态确认（保存 / 不保存 / 取消）；与 AI 答题窗共存时先暂隐 AI 窗。</summary>
        private PromptSaveResult ShowAppPromptSaveDontSaveCancelCooperatingWithAiAnswer(string title, string body)
        {
            return RunOwnedModal(() =>
            {
                EndYieldZOrderToDoubaoPartner();
                var wasAiVisible = SuspendAiAnswerWindowForModal();
                try
                {
                    return AppPrompt.ShowSaveDontSaveCancel(this, title, body);
                }
                finally
                {
                    ResumeAiAnswerWindowAfterModal(wasAiVisible);
                }
            });
        }

        private CoursewareOpenChoice ShowCoursewareOpenChoice()
        {
            return RunOwnedModal(() =>
            {
                EndYieldZOrderToDoubaoPartner();
                var wasAiVisible = SuspendAiAnswerWindowForModal();
                try
                {
                    return AppPrompt.ShowCoursewareOpen(
                        this,
                        Localizer.GetString("message.courseware_opening"),
                        Localizer.GetString("message.courseware_existing"));
                }
                finally
                {
                    ResumeAiAnswerWindowAfterModal(wasAiVisible);
                }
            });
        }

        /// <summary>会控板页图像的转写。</summary>
        internal Task<ArkTranscriptResult> TranscribeMeetingPageViaArkAsync(BitmapSource? pageImage, string? prompt = null)
        {
            // A null image returns a failed result without calling the service. An empty or
            // whitespace prompt falls back to the prompt for the current language.
            if (pageImage == null)
                return Task.FromResult(ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, null));
            return CalmeFen.Share.WebShareTranscriptClient.TranscribeAsync(
                pageImage,
                string.IsNullOrWhiteSpace(prompt) ? MeetingTranscriptPrompt.ForCurrentLanguage() : prompt!);
        }
    }
}
