/*
 * Runs one magnifier session: it closes the curtain and hides the UI, waits for the dispatcher to
 * go idle, forces the owner window to repaint and flushes DWM, then counts two WPF Rendering
 * callbacks before it captures the owner's monitor and shows a MagnifierOverlayWindow over it. The
 * flag _waitingForPresentedFrame guards this whole wait, so Start does nothing while a wait is
 * pending or while an overlay is visible. When the overlay closes, the capture fails or the
 * dispatcher is shutting down, the restore callback runs; only a failed capture also calls the
 * failure notification.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalmeFen.Magnifier;

/// <summary>
/// 放大镜镇幕会话：围观/遮罩/小窗离场后，等 DWM 表面静息再静态截屏并显示放大镜（与软件截图一致）。
/// </summary>
internal sealed class MagnifierFlow
{
    /// <summary>
    /// Passing a null rect marks the whole client area dirty, and bErase true also requests a
    /// background erase.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

    [DllImport("user32.dll")]
    private static extern bool UpdateWindow(IntPtr hWnd);

    /// <summary>
    /// Blocks until the next DWM composition pass, so the repaint above has reached the desktop
    /// before frames are counted.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    private readonly Window _owner;
    private readonly Action _closeCurtain;
    private readonly Action _prepareUiHidden;
    private readonly Action _restoreUi;
    private readonly Action _notifyCaptureFailed;

    /// <summary>
    /// The overlay currently shown, or null; its Closed handler clears it only if it is still the
    /// same instance.
    /// </summary>
    private MagnifierOverlayWindow? _activeOverlay;
    private bool _waitingForPresentedFrame;
    /// <summary>
    /// Rendering callbacks still to wait for before capture; set to 2 when the wait is armed.
    /// </summary>
    private int _presentedFramesRemaining;
    /// <summary>
    /// Kept so that detaching removes exactly the delegate that was attached.
    /// </summary>
    private EventHandler? _presentedFrameHandler;

    public MagnifierFlow(
        Window owner,
        Action closeCurtain,
        Action prepareUiHidden,
        Action restoreUi,
        Action notifyCaptureFailed)
    {
        _owner = owner;
        _closeCurtain = closeCurtain;
        _prepareUiHidden = prepareUiHidden;
        _restoreUi = restoreUi;
        _notifyCaptureFailed = notifyCaptureFailed;
    }

    public void Start()
    {
        // A second Start while an overlay is open or a capture is pending is ignored, so no second
        // overlay can stack up.
        if (_activeOverlay is { IsVisible: true })
            return;

        if (_waitingForPresentedFrame)
            return;

        _closeCurtain();
        _prepareUiHidden();
        // Set after the UI is hidden; the idle callback and every Rendering callback check it and
        // stop if it has been cleared.
        _waitingForPresentedFrame = true;

        // ApplicationIdle runs after pending layout and render work, so the hidden state is laid
        // out before the repaint is forced.
        _owner.Dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(ArmCaptureAfterFlyoutTeardown));
    }

    /// <summary>先让 Flyout 收起、父窗口刷新，再监听 WPF 真实 Present（等待 2 帧）。</summary>
    private void ArmCaptureAfterFlyoutTeardown()
    {
        if (!_waitingForPresentedFrame)
            return;

        ForceNativeWindowRepaint();
        // With 2, the first callback decrements to 1 and returns; the second reaches 0 and goes on
        // to capture.
        _presentedFramesRemaining = 2;
        _presentedFrameHandler = OnPresentedFrame;
        CompositionTarget.Rendering += _presentedFrameHandler;
    }

    private void OnPresentedFrame(object? sender, EventArgs e)
    {
        // A handler that fires after the wait was cancelled removes itself and does nothing else.
        if (!_waitingForPresentedFrame)
        {
            DetachPresentedFrameHandler();
            return;
        }

        _presentedFramesRemaining--;
        if (_presentedFramesRemaining > 0)
            return;

        DetachPresentedFrameHandler();
        // Cleared before capture, so Start can begin a new session once this overlay has closed.
        _waitingForPresentedFrame = false;

        // 合成已完成后再读当前目标屏（静息帧）。
        if (_owner.Dispatcher.HasShutdownStarted)
        {
            // During shutdown no window is created; the UI is still restored.
            _restoreUi();
            return;
        }

        CaptureAndShowOverlay();
    }

    private void DetachPresentedFrameHandler()
    {
        if (_presentedFrameHandler == null)
            return;

        CompositionTarget.Rendering -= _presentedFrameHandler;
        _presentedFrameHandler = null;
    }

    private void CaptureAndShowOverlay()
    {
        try
        {
            var monitor = MagnifierScreenCapture.GetMonitorForWindow(_owner);
            var screenshot = MagnifierScreenCapture.CaptureMonitorBitmap(monitor);
            if (screenshot == null)
            {
                FailCapture();
                return;
            }

            var overlay = new MagnifierOverlayWindow(screenshot, monitor);
            _activeOverlay = overlay;
            // The identity check stops a late Closed event from an older overlay clearing a newer
            // one; the UI is restored on every close.
            overlay.Closed += (_, _) =>
            {
                if (_activeOverlay == overlay)
                    _activeOverlay = null;
                _restoreUi();
            };
            overlay.Show();
        }
        catch
        {
            // Any exception while capturing or building the overlay is handled the same way as a
            // null screenshot.
            FailCapture();
        }
    }

    private void FailCapture()
    {
        // The UI comes back before the failure notification, so whatever the notification shows
        // appears over the restored UI.
        _restoreUi();
        _notifyCaptureFailed();
    }

    private void ForceNativeWindowRepaint()
    {
        try
        {
            var helper = new WindowInteropHelper(_owner);
            // Creates the HWND if the window has none yet, so the native calls below have a handle
            // to act on.
            helper.EnsureHandle();
            if (helper.Handle == IntPtr.Zero)
                return;

            InvalidateRect(helper.Handle, IntPtr.Zero, true);
            UpdateWindow(helper.Handle);
            DwmFlush();
        }
        catch
        {
            // 离场阶段窗口可能已部分重排，刷新失败不影响后续回调。
        }
    }
}
