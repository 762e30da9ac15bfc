using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Magnifier;

namespace CalmeFen.DesktopAnnotation;

/// <summary>
/// Desktop snipping into the board: hides the floating chrome, takes a still of the board's
/// monitor, lets the user pick a region on <see cref="DesktopSnippingOverlayWindow"/>, then
/// returns to the board (from desktop mode) and hands the region to the chrome for the target page.
/// </summary>
internal sealed class DesktopSnipSession
{
    private readonly IDesktopSnipChrome _chrome;
    private DesktopSnippingOverlayWindow? _overlay;
    private bool _capturePending;

    public DesktopSnipSession(IDesktopSnipChrome chrome)
    {
        _chrome = chrome;
    }

    /// <summary>One snip at a time, and only with system touch allowed.</summary>
    public void StartFromUser()
    {
        if (!_chrome.AllowSystemTouch || _capturePending || _overlay != null || _chrome.IsAnySnippingOverlayVisible)
            return;
        Window? owner = Application.Current?.MainWindow;
        if (owner == null)
            return;

        _capturePending = true;
        _chrome.SetFloatingChromeHidden(true);
        // ApplicationIdle lets the hidden chrome leave the screen before the still is taken.
        owner.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => CaptureAndShowOverlay(owner)));
    }

    private void CaptureAndShowOverlay(Window owner)
    {
        _capturePending = false;
        bool fromDesktop = _chrome.IsDesktopMode;
        int activePage = _chrome.CurrentPageIndex;
        MagnifierMonitorInfo monitor = MagnifierScreenCapture.GetMonitorForWindow(owner);
        BitmapSource? still = MagnifierScreenCapture.CaptureMonitorBitmap(monitor);
        if (still == null)
        {
            _chrome.SetFloatingChromeHidden(false);
            _chrome.ShowCaptureFailed();
            return;
        }

        var overlay = new DesktopSnippingOverlayWindow(
            owner, still, monitor.PixelLeft, monitor.PixelTop, monitor.PixelWidth, monitor.PixelHeight);
        _overlay = overlay;
        overlay.Cancelled += () => CloseOverlay(overlay);
        overlay.RegionSelected += (onScreen, crop) =>
        {
            CloseOverlay(overlay);
            InsertIntoBoard(owner, fromDesktop, activePage, onScreen, crop);
        };
        _chrome.SetHidTarget(overlay);
        overlay.Show();
    }

    private void CloseOverlay(DesktopSnippingOverlayWindow overlay)
    {
        _chrome.ClearHidTargetIf(overlay);
        _chrome.PrepareReturnToMain(overlay);
        overlay.Close();
        if (ReferenceEquals(_overlay, overlay))
            _overlay = null;
        _chrome.SetFloatingChromeHidden(false);
    }

    private void InsertIntoBoard(Window owner, bool fromDesktop, int activePage, Int32Rect onScreen, BitmapSource crop)
    {
        if (fromDesktop)
            _chrome.RestoreFromDesktopMode();

        var progress = new DesktopSnippingProgressWindow(owner);
        progress.Show();
        // Background priority, the floating window's for its restore, so this runs behind it:
        // after the board is shown again.
        owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                if (_chrome.TryResolveTargetPage(activePage, out int targetPage))
                    _chrome.FinishInsertAfterRestore(
                        targetPage, onScreen.X, onScreen.Y, onScreen.Width, onScreen.Height, crop);
            }
            finally
            {
                progress.Close();
            }
        }));
    }
}
