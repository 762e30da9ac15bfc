/*
 * Declares what a desktop snipping overlay needs from its host: desktop mode and current page,
 * hiding the floating chrome, routing HID input to the overlay, and returning to the main window.
 * There it resolves a target page and inserts the captured bitmap at the given screen region, or
 * reports that the capture failed.
 */
using System.Windows.Media.Imaging;
using CalmeFen.Snipping;

namespace CalmeFen.DesktopAnnotation;

internal interface IDesktopSnipChrome
{
    bool AllowSystemTouch { get; }

    bool IsDesktopMode { get; }

    int CurrentPageIndex { get; }

    bool IsAnySnippingOverlayVisible { get; }

    void SetFloatingChromeHidden(bool hidden);

    void SetHidTarget(ISnippingOverlayHidTarget target);

    void ClearHidTargetIf(ISnippingOverlayHidTarget target);

    void PrepareReturnToMain(DesktopSnippingOverlayWindow snip);

    void RestoreFromDesktopMode();

    bool TryResolveTargetPage(int activePageIndex, out int targetPage);

    void FinishInsertAfterRestore(int targetPage, int screenLeft, int screenTop, int screenW, int screenH, BitmapSource bmpSource);

    void ShowCaptureFailed();
}
