using CalmeFen.AiAnswer;
using CalmeFen.Ink;
using System;
using System.Windows;
using System.Windows.Interop;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>While set and until the time, the board stays below the Doubao app's window.</summary>
        private bool _yieldBoardZBelowDoubaoActive;
        private DateTimeOffset _yieldBoardZBelowDoubaoUntil;

        private int _ownedModalDepth;

        private bool IsOwnedModalShowing => _ownedModalDepth > 0;

        /// <summary>
        /// A depth counter, so nested owned modals keep IsOwnedModalShowing true until the
        /// outermost one ends. The guard stops it going below zero.
        /// </summary>
        private T RunOwnedModal<T>(Func<T> work)
        {
            _ownedModalDepth++;
            try
            {
                return work();
            }
            finally
            {
                if (_ownedModalDepth > 0)
                    _ownedModalDepth--;
            }
        }

        /// <summary>
        /// RunOwnedModal 期间的 Deactivated 不得当作主窗失焦，否则会收起已打开的工具面板。
        /// </summary>
        private void OnMainWindowDeactivated(object? sender, EventArgs e)
        {
            if (IsOwnedModalShowing)
                return;
            CloseAllToolbarFlyouts(true);
        }

        private void OnMainWindowActivated(object? sender, EventArgs e)
        {
            InkWindowTouchFeedbackSuppressor.Attach(
                this,
                new UIElement[]
                {
                    RootGrid,
                    MainInkCanvasHost,
                    MainInkCanvas,
                    InkOverlayCanvas,
                    BottomToolbarHost
                });
            var ai = _aiAnswerToolWindow;
            if (ai is { IsVisible: true })
                RecoverMainInkAfterAiAnswerWindowFocus();
            // Expiry is checked before the desktop-mode return, so a stale yield ends even in
            // desktop mode.
            MaybeExpireDoubaoZOrderYield();
            // While in desktop mode or moving into or out of it, the floating icon must stay, so
            // nothing below runs.
            if (_isInDesktopMode || _enteringDesktopModeTransition || _restoreFromDesktopPending)
                return;
            _floatingIconWindow?.HideWindow(false);

            // 主窗激活时若让位尚未到期，则重新放到豆包窗口下方。
            if (AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey)
                && _yieldBoardZBelowDoubaoActive
                && DateTimeOffset.UtcNow <= _yieldBoardZBelowDoubaoUntil)
            {
                // Queued at Loaded priority, so the z-order change runs after the current
                // activation handling.
                Dispatcher.BeginInvoke(new Action(TryApplyZOrderBelowDoubao), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// 在给定时长内让主窗退到豆包窗口下方；仅豆包模型生效。
        /// </summary>
        internal void RequestYieldZOrderToDoubao(TimeSpan duration)
        {
            // Each call moves the end time to now plus duration; for example, 5 seconds means it
            // ends 5 seconds from now. The change is queued even if a yield is already active.
            if (!AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
                return;
            _yieldBoardZBelowDoubaoUntil = DateTimeOffset.UtcNow + duration;
            if (!_yieldBoardZBelowDoubaoActive)
            {
                _yieldBoardZBelowDoubaoActive = true;
            }
            Dispatcher.BeginInvoke(new Action(TryApplyZOrderBelowDoubao), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>结束对豆包窗口的 Z 序让位。</summary>
        internal void EndYieldZOrderToDoubaoPartner()
        {
            if (!_yieldBoardZBelowDoubaoActive)
            {
                return;
            }
            _yieldBoardZBelowDoubaoActive = false;
        }

        /// <summary>让位到期后结束让位状态。</summary>
        private void MaybeExpireDoubaoZOrderYield()
        {
            if (!_yieldBoardZBelowDoubaoActive)
            {
                return;
            }
            if (DateTimeOffset.UtcNow <= _yieldBoardZBelowDoubaoUntil)
            {
                return;
            }
            EndYieldZOrderToDoubaoPartner();
        }

        private void TryApplyZOrderBelowDoubao()
        {
            try
            {
                // Every condition is checked again at dispatch time, since state may change after
                // the call was queued.
                if (!_yieldBoardZBelowDoubaoActive || DateTimeOffset.UtcNow > _yieldBoardZBelowDoubaoUntil)
                    return;
                if (_isInDesktopMode)
                    return;
                if (!AiAnswerModelOptions.IsDoubaoAppKey(_aiAnswerModelKey))
                    return;
                var helper = new WindowInteropHelper(this);
                if (helper.Handle == IntPtr.Zero)
                    return;
                if (!DoubaoAppActivator.TryGetVisibleTopLevelForProcess("Doubao", out var doubaoHwnd))
                    return;
                if (doubaoHwnd == helper.Handle)
                    return;
                DoubaoAppActivator.TryPlaceBoardBehindPartner(helper.Handle, doubaoHwnd);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: TryApplyZOrderBelowDoubao", ex);
            }
        }

        /// <summary>
        /// In desktop mode, any state other than minimized means the board is being restored,
        /// except while desktop mode is being entered.
        /// </summary>
        private void MainWindow_StateChanged_SyncDesktopMode(object? sender, EventArgs e)
        {
            if (_isExiting || !_isInDesktopMode)
                return;
            if (_enteringDesktopModeTransition)
                return;
            if (WindowState == WindowState.Minimized)
                return;
            RestoreFromDesktopMode();
        }

        private void MainWindow_Loaded_EnterDesktopAfterStartupArg(object? sender, RoutedEventArgs e)
        {
            Loaded -= MainWindow_Loaded_EnterDesktopAfterStartupArg;
            Dispatcher.BeginInvoke(new Action(EnterDesktopModeIfRequested), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void EnterDesktopModeIfRequested()
        {
            if (_isExiting || _floatingIconWindow == null)
                return;
            if (_isInDesktopMode || _enteringDesktopModeTransition || _restoreFromDesktopPending)
                return;

            CloseAllToolbarFlyouts(true);
            HideBoardInBoardForDesktop();
            _restoreAiAnswerAfterDesktop = _aiAnswerToolWindow?.IsShownToUser == true;
            try
            {
                _aiAnswerToolWindow?.HideForUserDismissal();
            }
            catch
            {
            }
            // The flags are set before minimizing, so the StateChanged handler sees the transition
            // and does not restore at once.
            _enteringDesktopModeTransition = true;
            _isInDesktopMode = true;
            try
            {
                PersistAllDisplayedPagesToStore();
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                // If minimizing fails, the flags are rolled back and the AI window and
                // board-in-board are shown again as they were.
                _enteringDesktopModeTransition = false;
                _isInDesktopMode = false;
                CrashLogger.LogException("UI: EnterDesktopMode minimize", ex);
                if (_restoreAiAnswerAfterDesktop)
                {
                    _restoreAiAnswerAfterDesktop = false;
                    try
                    {
                        _aiAnswerToolWindow?.ShowForUser();
                    }
                    catch
                    {
                    }
                }
                RestoreBoardInBoardAfterDesktop();
                return;
            }

            // The rest of entry runs at ApplicationIdle, after the minimize has been processed.
            Dispatcher.BeginInvoke(new Action(FinishEnterDesktopModeAfterMinimize), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The transition flag is cleared in every outcome. A failure here returns to board mode.
        /// </summary>
        private void FinishEnterDesktopModeAfterMinimize()
        {
            try
            {
                if (_isExiting || !_isInDesktopMode || _floatingIconWindow == null)
                    return;
                _floatingIconWindow.SyncVerifiedTouchCapability(_allowSystemTouch);
                // Open HID contacts are aborted before input moves to the floating icon.
                AbortAllHidTouchContactsForSinkSwitch();
                _floatingIconWindow.PrepareAndShow(null);
                PublishHidMapCanvasSize();
                UpdateRecordingIndicatorScreenAnchor();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: FinishEnterDesktopModeAfterMinimize", ex);
                if (!_isExiting)
                    RestoreFromDesktopMode();
            }
            finally
            {
                _enteringDesktopModeTransition = false;
            }
        }
    }
}
