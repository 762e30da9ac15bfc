/*
 * Turns drags inside the flyout's page-preview ScrollViewer into vertical scrolling, for touch,
 * stylus and left-button mouse input. Handlers on the owner window feed one shared gesture state:
 * a down event starts tracking for a single pointer, later moves are checked against that pointer
 * and applied, and an up event or stale mouse state releases capture and clears everything. A down
 * on the vertical scroll-bar band maps the pointer's Y straight to an offset. Anywhere else, the
 * content follows the pointer only after it moves past a slop distance. Once a drag starts,
 * pending toolbar click sessions are cancelled so the press does not also act as a click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.Pages;

/// <summary>
/// Vertical pan of the page-preview row by touch, pen and mouse, extracted from MainWindow.xaml.cs.
/// Drags inside the ScrollViewer scroll it once they pass the slop; presses on the vertical
/// scroll-bar band jump and drag the offset proportionally.
/// </summary>
internal sealed class PagePreviewDigitizerScroll
{
    /// <summary>
    /// Contact id that the mouse path records in place of a device id. It differs from -1, which
    /// the contact-id field uses to mean no contact.
    /// </summary>
    private const int PagePreviewScrollMouseContactId = -2;

    /// <summary>
    /// Supplies the owner window, the ScrollViewer, the thumbnail host, flyout state, hit tests and
    /// the auto-hide cancel that every handler here relies on.
    /// </summary>
    private readonly IPagePreviewChrome _chrome;

    /// <summary>
    /// Guard that lets WirePagePreviewScrollForDigitizer attach its handlers only once.
    /// </summary>
    private bool _pagePreviewScrollDigitizerWired;
    /// <summary>
    /// True once the pointer has passed the slop or has started on the scroll-bar band. After that,
    /// moves scroll instead of waiting for the threshold.
    /// </summary>
    private bool _pagePreviewScrollDragging;
    /// <summary>
    /// True from an accepted down until the gesture is reset. Every move, up and lost-capture
    /// handler returns early without it.
    /// </summary>
    private bool _pagePreviewScrollPointerDown;
    /// <summary>
    /// Selects which path owns the gesture: true for the mouse, false for a touch or stylus device.
    /// Down handlers of the other kind check it and refuse to start while a gesture is active.
    /// </summary>
    private bool _pagePreviewScrollUseMousePath;
    /// <summary>
    /// Pointer Y in ScrollViewer coordinates at the down event. Drag distance is measured from
    /// here.
    /// </summary>
    private double _pagePreviewScrollDownY;
    /// <summary>
    /// VerticalOffset taken at the down event. Drag scrolling sets the offset to this value minus
    /// the drag distance.
    /// </summary>
    private double _pagePreviewScrollOffsetAtDown;
    /// <summary>
    /// The touch device that owns the current gesture, or null. The touch and stylus down handlers
    /// set at most one of this field and the stylus field.
    /// </summary>
    private TouchDevice? _pagePreviewScrollTouchDevice;
    private StylusDevice? _pagePreviewScrollStylusDevice;
    /// <summary>
    /// True when the gesture began on the vertical scroll-bar band. Moves then jump the offset
    /// proportionally instead of panning.
    /// </summary>
    private bool _pagePreviewScrollBarInteraction;
    /// <summary>
    /// Id of the contact being tracked: a device id, PagePreviewScrollMouseContactId for the mouse,
    /// or -1 when idle.
    /// </summary>
    private int _pagePreviewScrollContactId = -1;

    public PagePreviewDigitizerScroll(IPagePreviewChrome chrome)
    {
        _chrome = chrome;
    }

    /// <summary>
    /// Sets which side the ScrollViewer's vertical bar sits on by mirroring its FlowDirection. The
    /// thumbnail host is forced back to LeftToRight so that FlowDirection, which WPF inherits down
    /// the tree, does not also mirror the preview content.
    /// </summary>
    public void ApplyPagePreviewScrollBarSide()
    {
        if (_chrome.ScrollViewer == null || _chrome.ThumbnailHost == null) return;
        bool mirrored = _chrome.IsToolbarMirrored;
        _chrome.ScrollViewer.FlowDirection = mirrored ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _chrome.ThumbnailHost.FlowDirection = FlowDirection.LeftToRight;
    }

    /// <summary>
    /// Wire once: touch, stylus and mouse handlers on the owner (handled events too),
    /// plus the ScrollViewer's mouse-wheel hook.
    /// </summary>
    public void WirePagePreviewScrollForDigitizer()
    {
        // The flag is set before any handler is added, so a second call returns without adding
        // duplicate handlers.
        if (_pagePreviewScrollDigitizerWired) return;
        _pagePreviewScrollDigitizerWired = true;

        var o = _chrome.Owner;
        // Passing true for handledEventsToo makes these handlers run even when child controls have
        // already marked the event Handled.
        o.AddHandler(UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>(MainWindow_PagePreviewScroll_PreviewTouchDown), true);
        o.AddHandler(UIElement.PreviewTouchMoveEvent,
            new EventHandler<TouchEventArgs>(MainWindow_PagePreviewScroll_PreviewTouchMove), true);
        o.AddHandler(UIElement.PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>(MainWindow_PagePreviewScroll_PreviewTouchUp), true);
        o.AddHandler(UIElement.LostTouchCaptureEvent,
            new EventHandler<TouchEventArgs>(MainWindow_PagePreviewScroll_LostTouchCapture), true);
        o.AddHandler(UIElement.PreviewStylusDownEvent,
            new StylusDownEventHandler(MainWindow_PagePreviewScroll_PreviewStylusDown), true);
        o.AddHandler(UIElement.PreviewStylusMoveEvent,
            new StylusEventHandler(MainWindow_PagePreviewScroll_PreviewStylusMove), true);
        o.AddHandler(UIElement.PreviewStylusUpEvent,
            new StylusEventHandler(MainWindow_PagePreviewScroll_PreviewStylusUp), true);
        o.AddHandler(UIElement.LostStylusCaptureEvent,
            new StylusEventHandler(MainWindow_PagePreviewScroll_LostStylusCapture), true);
        o.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(MainWindow_PagePreviewScroll_PreviewMouseLeftButtonDown), true);
        o.AddHandler(UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(MainWindow_PagePreviewScroll_PreviewMouseMove), true);
        o.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(MainWindow_PagePreviewScroll_PreviewMouseLeftButtonUp), true);

        // The wheel hook is attached only if a ScrollViewer exists at this moment. Because of the
        // wired flag, a later call does not try again.
        var sc = _chrome.ScrollViewer;
        if (sc != null)
        {
            sc.PreviewMouseWheel += PagePreviewScrollViewer_PreviewMouseWheel;
        }

        PagePreviewScrollDbg("Wire", $"handlers wired scrollViewer={_chrome.ScrollViewer != null}", false, true);
    }

    /// <summary>
    /// Real mouse-wheel scroll on the ScrollViewer: keeps the flyout from auto-hiding while it is scrolled.
    /// </summary>
    private void PagePreviewScrollViewer_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // Wheel events with a zero Delta, or while the flyout is closed, leave auto-hide alone.
        if (!_chrome.IsFlyoutOpen || e.Delta == 0) return;
        _chrome.CancelCollectPreviewAutoHide();
    }

    private string PagePreviewScrollDbgState()
    {
        // Uses -1 in the debug string when there is no ScrollViewer, so a missing ScrollViewer can
        // be told apart from a zero offset.
        double offset = _chrome.ScrollViewer?.VerticalOffset ?? -1d;
        double scrollableHeight = _chrome.ScrollViewer?.ScrollableHeight ?? -1d;
        string capTouch = _pagePreviewScrollTouchDevice?.Captured?.GetType().Name ?? "null";
        string capStylus = _pagePreviewScrollStylusDevice?.Captured?.GetType().Name ?? "null";
        bool classic = _pagePreviewScrollContactId >= 0 && ToolbarPointerClassicDispatcher.IsTrackingContact(_pagePreviewScrollContactId);
        return $"state[flyout={_chrome.IsFlyoutOpen},ptrDown={_pagePreviewScrollPointerDown},mousePath={_pagePreviewScrollUseMousePath}," +
               $"drag={_pagePreviewScrollDragging},bar={_pagePreviewScrollBarInteraction},cid={_pagePreviewScrollContactId}," +
               $"off={offset:F1},scrollH={scrollableHeight:F1},digitizer={ContactManager.ActiveCount},classic={classic}," +
               $"capTouch={capTouch},capStylus={capStylus}]";
    }

    private void PagePreviewScrollDbg(string evt, string detail = "", bool move = false, bool force = false)
    {
        // All logging is skipped, including building the state string, unless debugging is
        // enabled.
        if (!PagePreviewScrollDebug.Enabled) return;
        string line = $"{evt} {detail} | {PagePreviewScrollDbgState()}";
        // Move-type events go to LogMove, which receives the force flag. All other events go to
        // Log.
        if (move)
        {
            PagePreviewScrollDebug.LogMove(line, force);
            return;
        }
        PagePreviewScrollDebug.Log(line);
    }

    /// <summary>
    /// Accepts a touch point only while the flyout is open and the point falls inside the preview
    /// ScrollViewer's hit area. It returns window and ScrollViewer positions. contactId is filled
    /// in even on failure so the caller can log it.
    /// </summary>
    private bool TryGetPagePreviewScrollSample(TouchEventArgs e, out Point posInWindow, out Point posInScrollViewer, out int contactId)
    {
        posInWindow = default;
        posInScrollViewer = default;
        contactId = e.TouchDevice?.Id ?? -1;
        if (!_chrome.IsFlyoutOpen || _chrome.ScrollViewer == null || e.TouchDevice == null) return false;
        posInWindow = e.GetTouchPoint(_chrome.Owner).Position;
        if (!_chrome.ToolbarInputHit.IsPointInPagePreviewScrollViewer(posInWindow)) return false;
        posInScrollViewer = e.GetTouchPoint(_chrome.ScrollViewer).Position;
        return true;
    }

    private bool TryGetPagePreviewScrollSample(StylusEventArgs e, out Point posInWindow, out Point posInScrollViewer, out int contactId)
    {
        posInWindow = default;
        posInScrollViewer = default;
        contactId = e.StylusDevice?.Id ?? -1;
        if (!_chrome.IsFlyoutOpen || _chrome.ScrollViewer == null || e.StylusDevice == null) return false;
        var tabletType = e.StylusDevice.TabletDevice?.Type;
        // Only Stylus and Touch tablet types pass. Any other or unknown tablet type is not treated
        // as a digitizer sample.
        if (tabletType is not (TabletDeviceType.Stylus or TabletDeviceType.Touch)) return false;
        posInWindow = e.GetPosition(_chrome.Owner);
        if (!_chrome.ToolbarInputHit.IsPointInPagePreviewScrollViewer(posInWindow)) return false;
        posInScrollViewer = e.GetPosition(_chrome.ScrollViewer);
        return true;
    }

    // ---------- touch ----------

    private void MainWindow_PagePreviewScroll_PreviewTouchDown(object? sender, TouchEventArgs e)
    {
        string src = sender?.GetType().Name ?? "?";
        // Rejections come in order: an active mouse gesture, a point outside the preview, an
        // active stylus gesture, then a different touch device. A repeated down from the touch
        // device already being tracked passes and restarts tracking.
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollUseMousePath)
        {
            PagePreviewScrollDbg("TouchDownSkip", "src=" + src + " reason=mousePathActive", false, false);
            return;
        }
        if (!TryGetPagePreviewScrollSample(e, out var posInWindow, out var posInScrollViewer, out var contactId))
        {
            PagePreviewScrollDbg("TouchDownSkip", $"src={src} reason=sampleMiss handled={e.Handled}", false, false);
            return;
        }
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollStylusDevice != null)
        {
            PagePreviewScrollDbg("TouchDownSkip", "src=" + src + " reason=stylusAlreadyActive", false, false);
            return;
        }
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollTouchDevice != null && e.TouchDevice != _pagePreviewScrollTouchDevice)
        {
            PagePreviewScrollDbg("TouchDownSkip", "src=" + src + " reason=touchAlreadyActive", false, false);
            return;
        }

        // inBar and onButton are only used in the debug line. The bar decision itself is made
        // again inside TryBeginPagePreviewScrollBarInteraction.
        bool inBar = _chrome.ToolbarInputHit.IsPointInPagePreviewVerticalScrollBarBand(posInWindow);
        bool onButton = _chrome.ToolbarInputHit.HitFlyoutToolbarButton(posInWindow) != null;
        PagePreviewScrollDbg("TouchDown", $"src={src} id={contactId} win={PagePreviewScrollDebug.Pt(posInWindow)} svY={posInScrollViewer.Y:F1} inBar={inBar} onBtn={onButton} handled={e.Handled}", false, false);

        // Claims the gesture for this touch device and clears the stylus slot, so later moves and
        // ups match only this device.
        _pagePreviewScrollUseMousePath = false;
        _pagePreviewScrollTouchDevice = e.TouchDevice;
        _pagePreviewScrollStylusDevice = null;
        BeginPagePreviewScrollTracking(contactId, posInScrollViewer.Y);
        TryBeginPagePreviewScrollBarInteraction(posInWindow, posInScrollViewer, e.TouchDevice, null, e);
        // A bar interaction has already captured the contact. Otherwise the touch is captured to
        // the owner at the down event so moves keep arriving if the finger leaves the preview.
        if (!_pagePreviewScrollBarInteraction)
        {
            TryCapturePagePreviewScrollContact(e.TouchDevice, null);
        }
        PagePreviewScrollDbg("TouchDownAfter", $"captured={ReferenceEquals(e.TouchDevice?.Captured, _chrome.Owner)}", false, false);
    }

    private void MainWindow_PagePreviewScroll_PreviewTouchMove(object? sender, TouchEventArgs e)
    {
        // Moves from devices other than the tracked touch, or arriving while no touch gesture is
        // active, are dropped. The reason is logged only in debug mode.
        if (!TryGetPagePreviewScrollMoveSample(e, out var posInScrollViewer, out var contactId))
        {
            if (PagePreviewScrollDebug.Enabled && _pagePreviewScrollPointerDown && !_pagePreviewScrollUseMousePath)
            {
                string why = e.TouchDevice == null ? "noDevice"
                    : e.TouchDevice != _pagePreviewScrollTouchDevice ? "deviceMismatch"
                    : "other";
                PagePreviewScrollDebug.LogMove($"TouchMoveSkip src={sender?.GetType().Name} id={e.TouchDevice?.Id} why={why} | {PagePreviewScrollDbgState()}", true);
            }
            return;
        }
        bool applied = TryApplyPagePreviewScrollMove(contactId, posInScrollViewer.Y, e);
        PagePreviewScrollDbg("TouchMove", $"src={sender?.GetType().Name} id={contactId} svY={posInScrollViewer.Y:F1} applied={applied} handled={e.Handled}", true, false);
    }

    private void MainWindow_PagePreviewScroll_PreviewTouchUp(object? sender, TouchEventArgs e)
    {
        // Only the tracked touch device ends a touch gesture. Ups from other fingers, or during a
        // mouse gesture, are ignored.
        if (e.TouchDevice == null || !_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return;
        if (e.TouchDevice != _pagePreviewScrollTouchDevice) return;
        PagePreviewScrollDbg("TouchUp", $"src={sender?.GetType().Name} id={e.TouchDevice.Id}", false, true);
        ReleaseAllPagePreviewScrollCapture();
        ResetPagePreviewScrollTracking();
    }

    private void MainWindow_PagePreviewScroll_LostTouchCapture(object? sender, TouchEventArgs e)
    {
        // Takes capture back while the gesture is still live. ReleaseAllPagePreviewScrollCapture
        // clears the pointer-down flag during its own release, so that deliberate release does not
        // reach this reclaim.
        if (!_chrome.IsFlyoutOpen || e.TouchDevice == null || !_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return;
        if (e.TouchDevice != _pagePreviewScrollTouchDevice) return;
        PagePreviewScrollDbg("LostTouchCapture", $"src={sender?.GetType().Name} id={e.TouchDevice.Id} reclaim", false, true);
        TryCapturePagePreviewScrollContact(e.TouchDevice, null);
    }

    // ---------- stylus ----------

    private void MainWindow_PagePreviewScroll_PreviewStylusDown(object? sender, StylusDownEventArgs e)
    {
        string src = sender?.GetType().Name ?? "?";
        // Unlike the touch handler, the stylus checks for an active gesture before sampling the
        // position. A stylus down is refused while any touch gesture or a different stylus owns
        // the scroll.
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollUseMousePath)
        {
            PagePreviewScrollDbg("StylusDownSkip", "src=" + src + " reason=mousePathActive", false, false);
            return;
        }
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollTouchDevice != null)
        {
            PagePreviewScrollDbg("StylusDownSkip", "src=" + src + " reason=touchAlreadyActive", false, false);
            return;
        }
        if (_pagePreviewScrollPointerDown && _pagePreviewScrollStylusDevice != null && e.StylusDevice != _pagePreviewScrollStylusDevice)
        {
            PagePreviewScrollDbg("StylusDownSkip", "src=" + src + " reason=stylusAlreadyActive", false, false);
            return;
        }
        if (!TryGetPagePreviewScrollSample(e, out var posInWindow, out var posInScrollViewer, out var contactId))
        {
            string tablet = e.StylusDevice?.TabletDevice?.Type.ToString() ?? "?";
            PagePreviewScrollDbg("StylusDownSkip", $"src={src} tablet={tablet} reason=sampleMiss handled={e.Handled}", false, false);
            return;
        }

        PagePreviewScrollDbg("StylusDown", $"src={src} id={contactId} tablet={e.StylusDevice?.TabletDevice?.Type} win={PagePreviewScrollDebug.Pt(posInWindow)} svY={posInScrollViewer.Y:F1}", false, false);

        // Claims the gesture for this stylus and clears the touch slot. As with touch, the contact
        // is captured at the down event unless a bar interaction already did so.
        _pagePreviewScrollUseMousePath = false;
        _pagePreviewScrollStylusDevice = e.StylusDevice;
        _pagePreviewScrollTouchDevice = null;
        BeginPagePreviewScrollTracking(contactId, posInScrollViewer.Y);
        TryBeginPagePreviewScrollBarInteraction(posInWindow, posInScrollViewer, null, e.StylusDevice, e);
        if (!_pagePreviewScrollBarInteraction)
        {
            TryCapturePagePreviewScrollContact(null, e.StylusDevice);
        }
    }

    private void MainWindow_PagePreviewScroll_PreviewStylusMove(object? sender, StylusEventArgs e)
    {
        if (!TryGetPagePreviewScrollMoveSample(e, out var posInScrollViewer, out var contactId))
        {
            // The debug skip line is limited to stylus gestures, since no touch device is set.
            if (PagePreviewScrollDebug.Enabled && _pagePreviewScrollPointerDown && !_pagePreviewScrollUseMousePath && _pagePreviewScrollTouchDevice == null)
            {
                PagePreviewScrollDebug.LogMove($"StylusMoveSkip src={sender?.GetType().Name} id={e.StylusDevice?.Id} | {PagePreviewScrollDbgState()}", true);
            }
            return;
        }
        bool applied = TryApplyPagePreviewScrollMove(contactId, posInScrollViewer.Y, e);
        PagePreviewScrollDbg("StylusMove", $"src={sender?.GetType().Name} id={contactId} svY={posInScrollViewer.Y:F1} applied={applied} handled={e.Handled}", true, false);
    }

    /// <summary>
    /// Move sampling skips the hit-area test that the down sample uses. Once a gesture starts, it
    /// keeps following the tracked device even outside the preview.
    /// </summary>
    private bool TryGetPagePreviewScrollMoveSample(TouchEventArgs e, out Point posInScrollViewer, out int contactId)
    {
        posInScrollViewer = default;
        contactId = e.TouchDevice?.Id ?? -1;
        if (!_chrome.IsFlyoutOpen || _chrome.ScrollViewer == null || e.TouchDevice == null) return false;
        if (!_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return false;
        if (e.TouchDevice != _pagePreviewScrollTouchDevice) return false;
        posInScrollViewer = e.GetTouchPoint(_chrome.ScrollViewer).Position;
        return true;
    }

    private bool TryGetPagePreviewScrollMoveSample(StylusEventArgs e, out Point posInScrollViewer, out int contactId)
    {
        posInScrollViewer = default;
        contactId = e.StylusDevice?.Id ?? -1;
        if (!_chrome.IsFlyoutOpen || _chrome.ScrollViewer == null || e.StylusDevice == null) return false;
        if (!_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return false;
        if (e.StylusDevice != _pagePreviewScrollStylusDevice) return false;
        posInScrollViewer = e.GetPosition(_chrome.ScrollViewer);
        return true;
    }

    // ---------- mouse ----------

    private static bool ShouldAcceptPagePreviewMouseForScroll(MouseEventArgs e)
    {
        // A promoted mouse event is always accepted. A real mouse is accepted only when
        // ContactManager reports no active digitizer contacts.
        var source = ContactManager.ClassifyMouse(e);
        if (source == PointerSource.PromotedMouse) return true;
        if (source == PointerSource.RealMouse && ContactManager.ActiveCount == 0) return true;
        return false;
    }

    private void MainWindow_PagePreviewScroll_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        string src = sender?.GetType().Name ?? "?";
        string mouseClass = PagePreviewScrollDebug.MouseClass(e);
        // While a touch or stylus gesture is active, mouse downs are ignored so a mouse event
        // cannot restart the gesture with the mouse path.
        if (_pagePreviewScrollPointerDown && !_pagePreviewScrollUseMousePath)
        {
            PagePreviewScrollDbg("MouseDownSkip", $"src={src} class={mouseClass} reason=digitizerPathActive", false, false);
            return;
        }
        if (!_chrome.IsFlyoutOpen || _chrome.ScrollViewer == null) return;
        if (!ShouldAcceptPagePreviewMouseForScroll(e))
        {
            PagePreviewScrollDbg("MouseDownSkip", $"src={src} class={mouseClass} digitizer={ContactManager.ActiveCount} reason=mouseNotAccepted", false, false);
            return;
        }
        Point posInWindow = e.GetPosition(_chrome.Owner);
        if (!_chrome.ToolbarInputHit.IsPointInPagePreviewScrollViewer(posInWindow)) return;
        Point posInScrollViewer = e.GetPosition(_chrome.ScrollViewer);
        PagePreviewScrollDbg("MouseDown", $"src={src} class={mouseClass} win={PagePreviewScrollDebug.Pt(posInWindow)} svY={posInScrollViewer.Y:F1} handled={e.Handled}", false, true);

        // The mouse path does not capture at the down event. Capture comes later, from a
        // scroll-bar press or the start of a drag, so a plain click stays uncaptured.
        _pagePreviewScrollUseMousePath = true;
        _pagePreviewScrollTouchDevice = null;
        _pagePreviewScrollStylusDevice = null;
        BeginPagePreviewScrollTracking(PagePreviewScrollMouseContactId, posInScrollViewer.Y);
        TryBeginPagePreviewScrollBarInteraction(posInWindow, posInScrollViewer, null, null, e);
    }

    private void MainWindow_PagePreviewScroll_PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_pagePreviewScrollPointerDown || _chrome.ScrollViewer == null) return;
        // A move with the left button up while tracking means the up event was missed. A mouse
        // gesture is then ended here, while a digitizer gesture is left to its own up handler.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_pagePreviewScrollUseMousePath)
            {
                PagePreviewScrollDbg("MouseMoveEndStale", "button released while tracking", false, true);
                ReleaseAllPagePreviewScrollCapture();
                ResetPagePreviewScrollTracking();
            }
            return;
        }
        // During a digitizer gesture, accepted mouse moves carry the tracked contact id.
        // TryApplyPagePreviewScrollMove then counts them as moves of the same gesture.
        if (!_pagePreviewScrollUseMousePath && !ShouldAcceptPagePreviewMouseForScroll(e)) return;

        int contactId = _pagePreviewScrollUseMousePath ? PagePreviewScrollMouseContactId : _pagePreviewScrollContactId;
        double y = e.GetPosition(_chrome.ScrollViewer).Y;
        bool applied = TryApplyPagePreviewScrollMove(contactId, y, e);
        PagePreviewScrollDbg("MouseMove", $"src={sender?.GetType().Name} class={PagePreviewScrollDebug.MouseClass(e)} mousePath={_pagePreviewScrollUseMousePath} svY={y:F1} applied={applied} handled={e.Handled}", true, false);
    }

    private void MainWindow_PagePreviewScroll_PreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        // Only a mouse-path gesture ends on a left-button up. Touch and stylus gestures end
        // through their own up handlers.
        if (!_pagePreviewScrollPointerDown || !_pagePreviewScrollUseMousePath) return;
        PagePreviewScrollDbg("MouseUp", "src=" + sender?.GetType().Name + " class=" + PagePreviewScrollDebug.MouseClass(e), false, true);
        ReleaseAllPagePreviewScrollCapture();
        ResetPagePreviewScrollTracking();
    }

    private void MainWindow_PagePreviewScroll_PreviewStylusUp(object? sender, StylusEventArgs e)
    {
        // Only the tracked stylus device ends a stylus gesture.
        if (e.StylusDevice == null || !_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return;
        if (e.StylusDevice != _pagePreviewScrollStylusDevice) return;
        PagePreviewScrollDbg("StylusUp", $"src={sender?.GetType().Name} id={e.StylusDevice.Id}", false, true);
        ReleaseAllPagePreviewScrollCapture();
        ResetPagePreviewScrollTracking();
    }

    private void MainWindow_PagePreviewScroll_LostStylusCapture(object? sender, StylusEventArgs e)
    {
        // Reclaims stylus capture while its gesture is live. The pointer-down flag is false during
        // a deliberate release, so that release is not undone.
        if (!_chrome.IsFlyoutOpen || e.StylusDevice == null || !_pagePreviewScrollPointerDown || _pagePreviewScrollUseMousePath) return;
        if (e.StylusDevice != _pagePreviewScrollStylusDevice) return;
        PagePreviewScrollDbg("LostStylusCapture", $"src={sender?.GetType().Name} id={e.StylusDevice.Id} reclaim", false, true);
        TryCapturePagePreviewScrollContact(null, e.StylusDevice);
    }

    // ---------- gesture tracking ----------

    private bool IsPagePreviewScrollDigitizerActive(int contactId)
    {
        // True when the given id matches the contact that started the gesture.
        return _pagePreviewScrollContactId == contactId;
    }

    /// <summary>
    /// Records the baseline for the slop test and the drag offset. Dragging starts false until the
    /// slop is passed or the scroll-bar band takes over.
    /// </summary>
    private void BeginPagePreviewScrollTracking(int contactId, double yInScrollViewer)
    {
        _pagePreviewScrollPointerDown = true;
        _pagePreviewScrollContactId = contactId;
        _pagePreviewScrollDownY = yInScrollViewer;
        _pagePreviewScrollOffsetAtDown = _chrome.ScrollViewer?.VerticalOffset ?? 0d;
        _pagePreviewScrollDragging = false;
    }

    /// <summary>
    /// Captures to the owner window. Touch is tried first and stylus only when there is no touch
    /// device. Capture exceptions are swallowed, so a failed capture leaves the gesture tracking
    /// uncaptured.
    /// </summary>
    private void TryCapturePagePreviewScrollContact(TouchDevice? touch, StylusDevice? stylus)
    {
        try
        {
            if (touch != null)
                touch.Capture(_chrome.Owner);
            else if (stylus != null)
                stylus.Capture(_chrome.Owner);
        }
        catch
        {
        }
    }

    private void ReleaseAllPagePreviewScrollCapture()
    {
        // Tracking is marked ended while capture is released, so the lost-capture handlers do
        // not take the contact back.
        bool pointerDown = _pagePreviewScrollPointerDown;
        _pagePreviewScrollPointerDown = false;
        try
        {
            // Each device is released only if the owner currently holds its capture, so capture
            // held by other elements is not taken away.
            if (_pagePreviewScrollTouchDevice != null && ReferenceEquals(_pagePreviewScrollTouchDevice.Captured, _chrome.Owner))
                _pagePreviewScrollTouchDevice.Capture(null);
            if (_pagePreviewScrollStylusDevice != null && ReferenceEquals(_pagePreviewScrollStylusDevice.Captured, _chrome.Owner))
                _pagePreviewScrollStylusDevice.Capture(null);
            if (ReferenceEquals(Mouse.Captured, _chrome.Owner))
                Mouse.Capture(null);
        }
        catch
        {
        }
        // Restores the previous flag. Callers then reset tracking themselves.
        _pagePreviewScrollPointerDown = pointerDown;
    }

    /// <summary>
    /// Public way to cancel any gesture in progress. It also clears a mouse capture the owner still
    /// holds when no gesture is tracked.
    /// </summary>
    public void AbortPagePreviewScrollGesture()
    {
        if (!_pagePreviewScrollPointerDown && !ReferenceEquals(Mouse.Captured, _chrome.Owner)) return;
        ReleaseAllPagePreviewScrollCapture();
        ResetPagePreviewScrollTracking();
    }

    private void ResetPagePreviewScrollTracking()
    {
        // Logs only when a gesture was actually active, but always clears every field and tells
        // the debug log the gesture ended.
        if (_pagePreviewScrollPointerDown)
        {
            PagePreviewScrollDbg("Reset", "gesture end", false, true);
        }
        _pagePreviewScrollPointerDown = false;
        _pagePreviewScrollUseMousePath = false;
        _pagePreviewScrollContactId = -1;
        _pagePreviewScrollTouchDevice = null;
        _pagePreviewScrollStylusDevice = null;
        _pagePreviewScrollDragging = false;
        _pagePreviewScrollBarInteraction = false;
        PagePreviewScrollDebug.OnGestureEnded();
    }

    // ---------- scroll bar ----------

    private ScrollBar? TryGetPagePreviewVerticalScrollBar()
    {
        var sc = _chrome.ScrollViewer;
        if (sc == null) return null;
        try
        {
            // ApplyTemplate makes sure the template parts exist before looking up the standard
            // PART_VerticalScrollBar name. If that fails or throws, a search of the visual tree is
            // used instead.
            sc.ApplyTemplate();
            if (sc.Template?.FindName("PART_VerticalScrollBar", sc) is ScrollBar bar)
                return bar;
        }
        catch
        {
        }
        return FindVerticalScrollBarInVisualTree(sc);
    }

    private static ScrollBar? FindVerticalScrollBarInVisualTree(DependencyObject root)
    {
        // Depth-first search that returns the first visible vertical ScrollBar found, checking
        // each child before its descendants.
        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollBar bar && bar.Orientation == Orientation.Vertical && bar.IsVisible)
                return bar;
            var nested = FindVerticalScrollBarInVisualTree(child);
            if (nested != null)
                return nested;
        }
        return null;
    }

    /// <summary>
    /// Maps a Y position over the bar to an offset in proportion. For example, with bar top 10, bar
    /// height 200 and y 110, the fraction is 0.5, and with ScrollableHeight 600 the offset becomes
    /// 300. When no bar is found, top is 0 and the ScrollViewer's own height is used.
    /// </summary>
    private void ScrollPagePreviewFromScrollBarY(double yInScrollViewer)
    {
        var sc = _chrome.ScrollViewer;
        if (sc == null) return;
        double top = 0d;
        double height = sc.ActualHeight;
        var bar = TryGetPagePreviewVerticalScrollBar();
        if (bar != null && bar.ActualHeight > 0d)
        {
            try
            {
                top = bar.TranslatePoint(new Point(0d, 0d), sc).Y;
                height = bar.ActualHeight;
            }
            catch
            {
            }
        }
        // A zero height would mean dividing by zero, so nothing scrolls until layout has given the
        // element a size.
        if (height <= 0d) return;
        // Clamping means presses above the bar go to the top and presses below it go to the
        // bottom.
        double fraction = Math.Clamp((yInScrollViewer - top) / height, 0d, 1d);
        double scrollable = Math.Max(0d, sc.ScrollableHeight);
        sc.ScrollToVerticalOffset(fraction * scrollable);
    }

    /// <summary>
    /// Returns without effect unless the point is on the bar band. Setting dragging to true here
    /// means later moves skip the slop test. Marking the event handled keeps the press from
    /// reaching the bar or content beneath it.
    /// </summary>
    private void TryBeginPagePreviewScrollBarInteraction(Point posInWindow, Point posInScrollViewer, TouchDevice? touch, StylusDevice? stylus, InputEventArgs e)
    {
        if (!_chrome.ToolbarInputHit.IsPointInPagePreviewVerticalScrollBarBand(posInWindow)) return;
        _pagePreviewScrollBarInteraction = true;
        _pagePreviewScrollDragging = true;
        _chrome.CancelCollectPreviewAutoHide();
        ScrollPagePreviewFromScrollBarY(posInScrollViewer.Y);
        // A digitizer press captures its device. A mouse press captures the mouse, because the
        // mouse path has no capture yet at this point.
        if (touch != null || stylus != null)
        {
            TryCapturePagePreviewScrollContact(touch, stylus);
        }
        else
        {
            try
            {
                Mouse.Capture(_chrome.Owner);
            }
            catch
            {
            }
        }
        e.Handled = true;
    }

    // ---------- drag scroll ----------

    private bool TryApplyPagePreviewScrollMove(int contactId, double yInScrollViewer, InputEventArgs e)
    {
        var sc = _chrome.ScrollViewer;
        // Three gates: the flyout must be open, a gesture must be active, and the id must match
        // the path. The mouse path expects PagePreviewScrollMouseContactId, and digitizer paths
        // expect the tracked contact id.
        if (!_chrome.IsFlyoutOpen || sc == null || !_pagePreviewScrollPointerDown) return false;
        if (_pagePreviewScrollUseMousePath && contactId != PagePreviewScrollMouseContactId) return false;
        if (!_pagePreviewScrollUseMousePath && !IsPagePreviewScrollDigitizerActive(contactId)) return false;

        // Scroll-bar gestures keep mapping the pointer's Y to an offset in proportion, ignoring
        // the down baseline.
        if (_pagePreviewScrollBarInteraction)
        {
            double before = sc.VerticalOffset;
            ScrollPagePreviewFromScrollBarY(yInScrollViewer);
            PagePreviewScrollDbg("ScrollBarDrag", $"svY={yInScrollViewer:F1} off {before:F1}->{sc.VerticalOffset:F1}", true, true);
            e.Handled = true;
            return true;
        }

        // The slop comes from ToolbarPointerMetrics in device-independent pixels for the owner
        // window and is compared with the absolute vertical distance only.
        double dy = yInScrollViewer - _pagePreviewScrollDownY;
        double slop = ToolbarPointerMetrics.PagePreviewScrollSlopDip(_chrome.Owner);
        if (!_pagePreviewScrollDragging)
        {
            // Inside the slop the event is not marked handled, so a short tap or click still
            // reaches preview items and buttons.
            if (Math.Abs(dy) <= slop)
            {
                PagePreviewScrollDebug.LogSlopHoldOnce($"SlopHold dy={dy:F1} slop={slop:F1} cid={contactId} | {PagePreviewScrollDbgState()}");
                return false;
            }
            // Passing the slop turns the press into a drag. Pending click sessions and press
            // highlights are cleared so releasing does not also trigger a click.
            CancelPagePreviewClassicClickSessions(contactId);
            _pagePreviewScrollDragging = true;
            _chrome.CancelCollectPreviewAutoHide();
            PagePreviewScrollDbg("DragStart", $"dy={dy:F1} slop={slop:F1} cid={contactId}", false, true);
            // Capture is taken at drag start so the drag keeps receiving moves outside the
            // preview. For the mouse path this is the first capture of the gesture.
            if (_pagePreviewScrollUseMousePath)
            {
                try
                {
                    Mouse.Capture(_chrome.Owner);
                }
                catch
                {
                }
            }
            else
            {
                TryCapturePagePreviewScrollContact(_pagePreviewScrollTouchDevice, _pagePreviewScrollStylusDevice);
            }
        }

        // The content follows the pointer. For example, with downY 100 and offsetAtDown 250,
        // moving to y 60 gives dy -40 and offset 290, clamped to between 0 and ScrollableHeight.
        double oldOffset = sc.VerticalOffset;
        double scrollable = Math.Max(0d, sc.ScrollableHeight);
        sc.ScrollToVerticalOffset(Math.Clamp(_pagePreviewScrollOffsetAtDown - dy, 0d, scrollable));
        PagePreviewScrollDbg("Scroll", $"dy={dy:F1} off {oldOffset:F1}->{sc.VerticalOffset:F1}", true, true);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// If the classic dispatcher tracks this contact, only its session is cancelled. Otherwise
    /// every session is cancelled, which includes the mouse path's -2 id when the dispatcher does
    /// not track it. The press highlight is cleared in both cases.
    /// </summary>
    private static void CancelPagePreviewClassicClickSessions(int contactId)
    {
        if (ToolbarPointerClassicDispatcher.IsTrackingContact(contactId))
        {
            ToolbarPointerClassicDispatcher.CancelSession(contactId);
            ClickGuard.ClearPressHighlight();
            return;
        }
        ToolbarPointerClassicDispatcher.CancelAllSessions();
        ClickGuard.ClearPressHighlight();
    }
}
