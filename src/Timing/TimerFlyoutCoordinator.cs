/*
 * Positions the timer flyout on an overlay canvas and turns pointer input on the owner window into
 * drag gestures for the flyout panel. The panel calls back through ITimerFlyoutHost to read or set
 * its canvas position and to keep the digit band steady when entering or leaving compact mode.
 * Those calls record a user position, and later opens and resizes reuse it, clamped to the
 * overlay. Until a user position exists, the flyout is centered. Touch, stylus and mouse handlers
 * each forward down, move and up to the panel's host-drag methods. _dragUseMousePath marks a
 * mouse-driven drag so the other paths ignore it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.Timing;

/// <summary>
/// Owns timer flyout overlay positioning and precision-drag handlers.
/// </summary>
internal sealed class TimerFlyoutCoordinator : ITimerFlyoutHost
{
    private readonly Window _owner;
    private readonly Border _root;
    private readonly ToolFlyoutOverlayCanvas _overlay;
    private readonly TimerFlyoutPanel _panel;
    private readonly ToolbarInputHitResolver _toolbarInputHit;
    private readonly Action _requestClose;

    /// <summary>
    /// Last position recorded through the host interface. Once _hasUserPosition is set, it stays
    /// set, and opens and resizes reuse the stored point instead of centering.
    /// </summary>
    private double _userLeft;
    private double _userTop;
    private bool _hasUserPosition;

    /// <summary>
    /// Set while a compact-mode transition is resizing _root; OnRootSizeChanged returns early while
    /// it is true.
    /// </summary>
    private bool _layoutChanging;
    /// <summary>
    /// Ensures the window handlers are attached only once, however often WireWindowDragHandlers is
    /// called.
    /// </summary>
    private bool _windowDragWired;
    /// <summary>
    /// True while the active drag began from the mouse. Touch and stylus handlers skip input while
    /// it is set, and mouse-up ends only drags that have it.
    /// </summary>
    private bool _dragUseMousePath;

    public TimerFlyoutCoordinator(
        Window owner,
        Border root,
        ToolFlyoutOverlayCanvas overlay,
        TimerFlyoutPanel panel,
        ToolbarInputHitResolver toolbarInputHit,
        Action requestClose)
    {
        _owner = owner;
        _root = root;
        _overlay = overlay;
        _panel = panel;
        _toolbarInputHit = toolbarInputHit;
        _requestClose = requestClose;
    }

    // ── ITimerFlyoutHost ──────────────────────────────────────────────

    double ITimerFlyoutHost.OuterMargin => 12;

    Window ITimerFlyoutHost.OwnerWindow => _owner;

    /// <summary>
    /// Keeps the digit band at the same canvas height: with pos.Y 100 and digitBandTopInRoot 60 the
    /// band sits at 160, so the new top is 160 - 12 = 148. That point is then stored as the user
    /// position without clamping.
    /// </summary>
    void ITimerFlyoutHost.PreserveDigitBandOnCompactEnter(double digitBandTopInRoot, double compactHeight)
    {
        if (_root == null) return;
        _layoutChanging = true;
        try
        {
            var pos = GetCanvasPosition();
            var digitBandTopCanvas = pos.Y + digitBandTopInRoot;
            _root.Width = TimerFlyoutPanel.FullWidth;
            _root.Height = compactHeight;
            SetCanvasPosition(pos.X, digitBandTopCanvas - ((ITimerFlyoutHost)this).OuterMargin);
            CapturePositionAsUser();
        }
        finally { _layoutChanging = false; }
    }

    /// <summary>
    /// Reverses the compact shift: with cur.Y 148, compact band offset 12 and full band offset 60,
    /// the band is at 160 and the new top is 100. The result is clamped afterwards because the
    /// larger full size may now extend past the overlay.
    /// </summary>
    void ITimerFlyoutHost.PreserveDigitBandOnCompactExit(double compactDigitBandTopInRoot, double fullDigitBandTopInRoot)
    {
        if (_root == null) return;
        _layoutChanging = true;
        try
        {
            var cur = GetCanvasPosition();
            var digitBandCanvas = cur.Y + compactDigitBandTopInRoot;
            _root.Width = TimerFlyoutPanel.FullWidth;
            _root.Height = TimerFlyoutPanel.FullHeight;
            SetCanvasPosition(cur.X, digitBandCanvas - fullDigitBandTopInRoot);
            CapturePositionAsUser();
            ApplyUserPositionClamped();
        }
        finally { _layoutChanging = false; }
    }

    Point ITimerFlyoutHost.GetFlyoutCanvasPosition() => GetCanvasPosition();

    /// <summary>
    /// persistClamp false clamps only the display. The requested point stays stored, so later
    /// reapplications clamp again from the raw position.
    /// </summary>
    void ITimerFlyoutHost.SetFlyoutCanvasPosition(double left, double top)
    {
        SetCanvasPosition(left, top);
        CapturePositionAsUser();
        ApplyUserPositionClamped(persistClamp: false);
    }

    void ITimerFlyoutHost.RequestClose() => _requestClose();

    // ── Public API ───────────────────────────────────────────────────

    public void AttachPanelHost() => _panel?.AttachHost(this);

    public void WireWindowDragHandlers()
    {
        if (_windowDragWired) return;
        _windowDragWired = true;
        // handledEventsToo lets these handlers run even after a child control marks the event
        // handled.
        _owner.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchDown), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchMove), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchUp), handledEventsToo: true);
        _owner.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouchCapture), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler(OnPreviewStylusDown), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewStylusMoveEvent, new StylusEventHandler(OnPreviewStylusMove), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(OnPreviewStylusUp), handledEventsToo: true);
        _owner.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler(OnLostStylusCapture), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnPreviewMouseMove), handledEventsToo: true);
        _owner.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), handledEventsToo: true);
    }

    /// <summary>
    /// Without a user position the flyout is centered now and again at Loaded priority, when layout
    /// has produced real sizes.
    /// </summary>
    public void OnFlyoutOpened()
    {
        if (_hasUserPosition)
            ApplyUserPositionClamped();
        else
            UpdatePosition();

        // A second centering pass is queued only when no user position exists yet.
        if (!_hasUserPosition)
            _ = _owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdatePosition));
    }

    public void OnFlyoutClosing() => AbortDragGesture();

    public void OnRootSizeChanged()
    {
        // Resizes are ignored while the flyout is closed or a compact transition is running.
        if (!IsOpen || _layoutChanging) return;
        if (_hasUserPosition)
            ApplyUserPositionClamped();
        else
            UpdatePosition();
    }

    // ── Private ──────────────────────────────────────────────────────

    private bool IsOpen => _root != null && _overlay != null && _overlay.IsFlyoutRootMounted(_root);

    private void AbortDragGesture()
    {
        // Does nothing unless a panel drag is active or the mouse is captured by the owner window.
        if (_panel?.IsHostDragging != true && Mouse.Captured != _owner) return;
        _panel?.EndHostDragGesture();
        _dragUseMousePath = false;
    }

    /// <summary>
    /// Events classified as PromotedMouse are always accepted. RealMouse events are accepted only
    /// when ContactManager reports no active contacts, so a real mouse cannot join while a touch or
    /// stylus contact is down.
    /// </summary>
    private static bool ShouldAcceptMouseForDrag(MouseEventArgs e)
    {
        var src = ContactManager.ClassifyMouse(e);
        if (src == PointerSource.PromotedMouse) return true;
        return src == PointerSource.RealMouse && ContactManager.ActiveCount == 0;
    }

    private void TryCaptureDragContact(TouchDevice touch, StylusDevice stylus)
    {
        try
        {
            // Touch takes precedence when both devices are given; the callers pass only one.
            if (touch != null) touch.Capture(_owner);
            else if (stylus != null) stylus.Capture(_owner);
        }
        catch
        {
            // Capture is a hardening aid; pointer/touch events still route if capture fails.
        }
    }

    /// <summary>
    /// Hit-tests in overlay coordinates against the root's canvas rectangle, with inclusive edges.
    /// Unset Left/Top count as 0, matching GetCanvasPosition, and a zero-size root never hits.
    /// </summary>
    private bool IsPointInRoot(Point posInWindow)
    {
        if (_root == null || _overlay == null || !IsOpen) return false;
        try
        {
            var transform = _owner.TransformToVisual(_overlay);
            var posInOverlay = transform.Transform(posInWindow);
            var left = Canvas.GetLeft(_root);
            var top = Canvas.GetTop(_root);
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;
            var w = _root.ActualWidth;
            var h = _root.ActualHeight;
            if (w <= 0 || h <= 0) return false;
            return posInOverlay.X >= left && posInOverlay.X <= left + w
                && posInOverlay.Y >= top && posInOverlay.Y <= top + h;
        }
        catch { return false; }
    }

    /// <summary>
    /// In compact mode the whole root starts a drag. In full mode only points not over a flyout
    /// toolbar button do, so those buttons still receive their presses.
    /// </summary>
    private bool ShouldBeginDragAtWindowPoint(Point posInWindow)
    {
        if (!IsPointInRoot(posInWindow)) return false;
        if (_panel == null) return false;
        if (_panel.IsCompactMode) return true;
        return _toolbarInputHit.HitFlyoutToolbarButton(posInWindow) == null;
    }

    /// <summary>
    /// Returns the origin when the overlay is missing or the transform fails.
    /// </summary>
    private Point GetDragPointInOverlay(Point posInWindow)
    {
        if (_overlay == null) return new Point();
        try
        {
            var transform = _owner.TransformToVisual(_overlay);
            return transform.Transform(posInWindow);
        }
        catch { return new Point(); }
    }

    private void OnPreviewTouchDown(object sender, TouchEventArgs e)
    {
        // A touch is refused while a stylus drag runs or while a different touch device owns the
        // drag. The same device may begin again.
        if (!IsOpen || _panel == null || _overlay == null || e.TouchDevice == null) return;
        if (_dragUseMousePath) return;
        if (_panel.IsHostDragging && _panel.HostDragStylusDevice != null) return;
        if (_panel.IsHostDragging && _panel.HostDragTouchDevice != null
            && e.TouchDevice != _panel.HostDragTouchDevice)
            return;

        // Positions come relative to the owner window and are converted to overlay coordinates for
        // the panel.
        var touchPoint = e.GetTouchPoint(_owner);
        if (!ShouldBeginDragAtWindowPoint(touchPoint.Position)) return;

        _dragUseMousePath = false;
        _panel.TryBeginHostDrag(GetDragPointInOverlay(touchPoint.Position), e.TouchDevice, null, _owner);
    }

    private void OnPreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (!TryGetTouchMoveSample(e, out var posInOverlay)) return;
        _panel.MoveHostDrag(posInOverlay);
        // Marking the move handled stops it from also acting on the controls underneath.
        e.Handled = true;
    }

    private void OnPreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (e.TouchDevice == null || !IsOpen || _panel == null) return;
        if (_dragUseMousePath) return;
        if (!_panel.IsHostDragging) return;
        if (e.TouchDevice != _panel.HostDragTouchDevice) return;
        _panel.EndHostDragGesture();
        _dragUseMousePath = false;
        e.Handled = true;
    }

    /// <summary>
    /// When the dragging touch loses capture, it is re-captured so move and up events keep reaching
    /// the window.
    /// </summary>
    private void OnLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (!IsOpen || _panel == null || e.TouchDevice == null) return;
        if (_dragUseMousePath || !_panel.IsHostDragging) return;
        if (e.TouchDevice != _panel.HostDragTouchDevice) return;
        TryCaptureDragContact(e.TouchDevice, null);
    }

    private void OnPreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        if (!IsOpen || _panel == null || _overlay == null || e.StylusDevice == null) return;
        if (_dragUseMousePath) return;
        // Only stylus devices that TimerFlyoutPanel.IsDigitizerDragSource accepts can start a
        // drag; the others fall through to normal input.
        if (!TimerFlyoutPanel.IsDigitizerDragSource(e.StylusDevice)) return;
        // Mirrors the touch rules: refused during a touch drag or while another stylus owns the
        // drag.
        if (_panel.IsHostDragging && _panel.HostDragTouchDevice != null) return;
        if (_panel.IsHostDragging && _panel.HostDragStylusDevice != null
            && e.StylusDevice != _panel.HostDragStylusDevice)
            return;

        var posInWindow = e.GetPosition(_owner);
        if (!ShouldBeginDragAtWindowPoint(posInWindow)) return;

        _dragUseMousePath = false;
        _panel.TryBeginHostDrag(GetDragPointInOverlay(posInWindow), null, e.StylusDevice, _owner);
    }

    private void OnPreviewStylusMove(object sender, StylusEventArgs e)
    {
        if (!TryGetStylusMoveSample(e, out var posInOverlay)) return;
        _panel.MoveHostDrag(posInOverlay);
        e.Handled = true;
    }

    private void OnPreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (e.StylusDevice == null || !IsOpen || _panel == null) return;
        if (_dragUseMousePath) return;
        if (!_panel.IsHostDragging) return;
        if (e.StylusDevice != _panel.HostDragStylusDevice) return;
        _panel.EndHostDragGesture();
        _dragUseMousePath = false;
        e.Handled = true;
    }

    /// <summary>
    /// Same re-capture as OnLostTouchCapture, for the stylus that owns the drag.
    /// </summary>
    private void OnLostStylusCapture(object sender, StylusEventArgs e)
    {
        if (!IsOpen || _panel == null || e.StylusDevice == null) return;
        if (_dragUseMousePath || !_panel.IsHostDragging) return;
        if (e.StylusDevice != _panel.HostDragStylusDevice) return;
        TryCaptureDragContact(null, e.StylusDevice);
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsOpen || _panel == null || _overlay == null) return;
        // The mouse cannot interrupt a touch or stylus drag, but it can restart its own mouse
        // drag.
        if (_panel.IsHostDragging && !_dragUseMousePath) return;
        if (!ShouldAcceptMouseForDrag(e)) return;

        var posInWindow = e.GetPosition(_owner);
        if (!ShouldBeginDragAtWindowPoint(posInWindow)) return;

        _dragUseMousePath = true;
        _panel.TryBeginHostMouseDrag(GetDragPointInOverlay(posInWindow), _owner);
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!IsOpen || _panel == null || _overlay == null) return;
        if (!_panel.IsHostDragging) return;

        // If the button is no longer pressed, the up event was missed; a mouse drag ends here,
        // while touch and stylus drags are left alone.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_dragUseMousePath) AbortDragGesture();
            return;
        }

        // During a touch or stylus drag, mouse moves still drive the panel if
        // ShouldAcceptMouseForDrag accepts them.
        if (!_dragUseMousePath && !ShouldAcceptMouseForDrag(e)) return;

        // Read relative to the overlay directly, unlike mouse-down, which converts from window
        // coordinates.
        _panel.MoveHostDrag(e.GetPosition(_overlay));
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsOpen || _panel == null) return;
        if (!_panel.IsHostDragging || !_dragUseMousePath) return;
        _panel.EndHostDragGesture();
        _dragUseMousePath = false;
        e.Handled = true;
    }

    /// <summary>
    /// Yields a sample only for the device that owns a non-mouse drag; otherwise it returns false
    /// with the origin.
    /// </summary>
    private bool TryGetTouchMoveSample(TouchEventArgs e, out Point posInOverlay)
    {
        posInOverlay = new Point();
        if (!IsOpen || _panel == null || _overlay == null || e.TouchDevice == null) return false;
        if (!_panel.IsHostDragging || _dragUseMousePath) return false;
        if (e.TouchDevice != _panel.HostDragTouchDevice) return false;
        posInOverlay = e.GetTouchPoint(_overlay).Position;
        return true;
    }

    private bool TryGetStylusMoveSample(StylusEventArgs e, out Point posInOverlay)
    {
        posInOverlay = new Point();
        if (!IsOpen || _panel == null || _overlay == null || e.StylusDevice == null) return false;
        if (!_panel.IsHostDragging || _dragUseMousePath) return false;
        if (e.StylusDevice != _panel.HostDragStylusDevice) return false;
        posInOverlay = e.GetPosition(_overlay);
        return true;
    }

    /// <summary>
    /// Centers the root in the overlay: an overlay of 1000x800 and a root of 300x200 give (350,
    /// 300). Math.Max pins an oversized root to the top-left, and UpdateLayout makes
    /// ActualWidth/Height current first.
    /// </summary>
    private void UpdatePosition()
    {
        if (_root == null || _overlay == null || !IsOpen) return;
        if (_hasUserPosition)
        {
            ApplyUserPositionClamped();
            return;
        }

        try
        {
            _root.UpdateLayout();
            var width = _root.ActualWidth;
            var height = _root.ActualHeight;
            if (width <= 0 || height <= 0) return;
            var left = (_overlay.ActualWidth - width) / 2;
            var top = (_overlay.ActualHeight - height) / 2;
            SetCanvasPosition(Math.Max(0, left), Math.Max(0, top));
        }
        catch { }
    }

    /// <summary>
    /// Unset Canvas.Left/Top read as NaN and are treated as 0.
    /// </summary>
    private Point GetCanvasPosition()
    {
        if (_root == null) return new Point();
        var l = Canvas.GetLeft(_root);
        var t = Canvas.GetTop(_root);
        if (double.IsNaN(l)) l = 0;
        if (double.IsNaN(t)) t = 0;
        return new Point(l, t);
    }

    private void SetCanvasPosition(double left, double top)
    {
        if (_root == null) return;
        Canvas.SetLeft(_root, left);
        Canvas.SetTop(_root, top);
    }

    private void CapturePositionAsUser()
    {
        if (_root == null) return;
        var pt = GetCanvasPosition();
        _userLeft = pt.X;
        _userTop = pt.Y;
        _hasUserPosition = true;
    }

    /// <summary>
    /// Clamps the stored top-left so the root fits: an overlay width of 1000 and a root width of
    /// 300 give maxLeft 700, so a stored 850 shows at 700. A zero-size root counts as 1 wide. The
    /// method skips entirely when the overlay is smaller than 1 in either dimension.
    /// </summary>
    private void ApplyUserPositionClamped(bool persistClamp = true)
    {
        if (_root == null || _overlay == null) return;
        var overlayWidth = _overlay.ActualWidth;
        var overlayHeight = _overlay.ActualHeight;
        if (overlayWidth < 1 || overlayHeight < 1) return;
        var flyoutWidth = _root.ActualWidth;
        var flyoutHeight = _root.ActualHeight;
        var maxLeft = Math.Max(0, overlayWidth - Math.Max(flyoutWidth, 1));
        var maxTop = Math.Max(0, overlayHeight - Math.Max(flyoutHeight, 1));
        // Top-left clamp to the overlay bounds; OuterMargin is not included.
        var clampedLeft = Math.Clamp(_userLeft, 0, maxLeft);
        var clampedTop = Math.Clamp(_userTop, 0, maxTop);
        // With persistClamp the clamped point replaces the stored one, so it will not snap back if
        // the overlay grows again.
        if (persistClamp)
        {
            _userLeft = clampedLeft;
            _userTop = clampedTop;
        }
        SetCanvasPosition(clampedLeft, clampedTop);
    }
}
