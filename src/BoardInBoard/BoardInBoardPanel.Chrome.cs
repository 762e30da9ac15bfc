/*
 * Lets the user move and resize the windowed board panel with mouse, stylus or touch, and sends
 * pen and touch contacts caught at window level into ink or erase sessions. A press on toolbar
 * chrome, the drag handle or a resize grip records the start state and captures that one pointer.
 * Later moves from the same device go through ApplyChromePointer until release clears the state
 * and remembers the windowed bounds. Window-level handlers also receive handled events: on down
 * they try chrome first, then ink or erase on the ink surface, and on move and up they route by
 * contact id through per-contact tables shared with the panel's main file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Ink;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.BoardInBoard;

public partial class BoardInBoardPanel
{
    /// <summary>
    /// Which gesture is in progress. None means idle, and both begin methods refuse to start while
    /// it holds any other value.
    /// </summary>
    private enum ChromeDragKind { None, Move, ResizeLeft, ResizeRight }
    /// <summary>
    /// Which input family owns the current gesture, so move and up handlers of other families
    /// ignore events until the gesture is released.
    /// </summary>
    private enum ChromePointerKind { None, Mouse, Stylus, Touch }

    /// <summary>
    /// Current gesture. In this file, ReleaseChromePointerCapture is the only place that sets it
    /// back to None.
    /// </summary>
    private ChromeDragKind _chromeDrag = ChromeDragKind.None;
    /// <summary>
    /// Where inside the panel the pointer grabbed it; a move keeps this offset fixed. Example:
    /// grabbed at (30, 10) with the pointer now at (500, 300) in the host, the panel's left and top
    /// become (470, 290).
    /// </summary>
    private Point _movePointerInPanel;
    /// <summary>
    /// Pointer position in host coordinates when a resize began. Later positions are compared with
    /// it to get the drag deltas, so each move recomputes from the start instead of adding up small
    /// steps.
    /// </summary>
    private Point _resizeStartInHost;
    private double _resizeStartWidth;
    private double _resizeStartHeight;
    private double _resizeStartLeft;
    private double _resizeStartTop;
    /// <summary>
    /// Right edge at the start of a left-grip resize. The left edge moves while this edge stays
    /// where it was.
    /// </summary>
    private double _resizePinnedRight;
    private ChromePointerKind _chromePointerKind = ChromePointerKind.None;
    /// <summary>
    /// Device that started the gesture, if known. A null device makes the per-device filters below
    /// accept any device of the same family.
    /// </summary>
    private StylusDevice? _chromeStylusDevice;
    private TouchDevice? _chromeTouchDevice;
    /// <summary>
    /// Guards WireChromePointerFallback so the preview handlers are attached only once even if it
    /// is called again.
    /// </summary>
    private bool _chromePointerWired;
    private bool _hostSizeWired;
    private Canvas? _wiredHost;
    /// <summary>
    /// Host size in DIP recorded by ApplyLogicalCanvas. Stroke rescaling and page persistence only
    /// trust canvas sizes that match it.
    /// </summary>
    private Size _logicalCanvasDip;
    /// <summary>
    /// Window the digitizer handlers were added to. It is kept so the handlers are removed from
    /// that same window later.
    /// </summary>
    private Window? _chromeDigitizerWindow;
    private bool _chromeDigitizerWired;
    /// <summary>
    /// Handler delegates are cached so RemoveHandler receives the very instances that were passed
    /// to AddHandler.
    /// </summary>
    private EventHandler<TouchEventArgs>? _windowChromeTouchDown;
    private EventHandler<TouchEventArgs>? _windowChromeTouchMove;
    private EventHandler<TouchEventArgs>? _windowChromeTouchUp;
    private StylusDownEventHandler? _windowChromeStylusDown;
    private StylusEventHandler? _windowChromeStylusMove;
    private StylusEventHandler? _windowChromeStylusUp;
    /// <summary>
    /// Re-entry guard for ReleaseChromePointerCapture while it is tearing a gesture down.
    /// </summary>
    private bool _releasingChromePointer;

    private bool IsChromePointerKind(ChromePointerKind kind) => _chromePointerKind == kind;

    /// <summary>
    /// Adds the preview stylus and touch down handlers on the draggable chrome and on both grips,
    /// next to the mouse handlers named for those elements.
    /// </summary>
    private void WireChromePointerFallback()
    {
        if (_chromePointerWired)
            return;
        _chromePointerWired = true;

        CenterToolbarBorder.PreviewStylusDown += ChromeDrag_PreviewStylusDown;
        CenterToolbarBorder.PreviewTouchDown += ChromeDrag_PreviewTouchDown;
        WindowedBottomChrome.PreviewStylusDown += ChromeDrag_PreviewStylusDown;
        WindowedBottomChrome.PreviewTouchDown += ChromeDrag_PreviewTouchDown;
        ResizeGripLeft.PreviewStylusDown += ResizeGripLeft_PreviewStylusDown;
        ResizeGripLeft.PreviewTouchDown += ResizeGripLeft_PreviewTouchDown;
        ResizeGripRight.PreviewStylusDown += ResizeGripRight_PreviewStylusDown;
        ResizeGripRight.PreviewTouchDown += ResizeGripRight_PreviewTouchDown;
    }

    /// <summary>
    /// Walks up the visual tree from the event source and reports whether the source or any
    /// ancestor is a Button, so presses on toolbar buttons never start a drag.
    /// </summary>
    private static bool IsChromeButtonSource(object? source)
    {
        for (DependencyObject? node = source as DependencyObject;
             node is not null;
             node = VisualTreeHelper.GetParent(node))
        {
            if (node is Button)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A mouse press on the center toolbar starts a move unless it lands on a button or a resize
    /// grip.
    /// </summary>
    private void CenterToolbarBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A mouse event that carries a stylus device was promoted from pen or touch input, which
        // the preview stylus and touch handlers already deal with.
        if (e.StylusDevice is not null)
            return;
        if (IsChromeButtonSource(e.OriginalSource) || IsOnResizeGrip(e.OriginalSource))
            return;
        TryBeginMove(e.GetPosition(this), ChromePointerKind.Mouse);
    }

    /// <summary>
    /// The windowed bottom bar moves the panel from any point except the grips. Unlike the center
    /// toolbar, this handler does not check for buttons.
    /// </summary>
    private void WindowedBottomChrome_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice is not null)
            return;
        if (IsOnResizeGrip(e.OriginalSource))
            return;
        TryBeginMove(e.GetPosition(this), ChromePointerKind.Mouse);
    }

    /// <summary>
    /// This handler only filters out promoted input, so any plain mouse press on the drag handle
    /// begins a move.
    /// </summary>
    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice is not null)
            return;
        TryBeginMove(e.GetPosition(this), ChromePointerKind.Mouse);
    }

    /// <summary>
    /// Marking the press handled stops it from bubbling to the enclosing chrome's mouse handlers.
    /// The start point is taken in host coordinates, the same space used for every later resize
    /// sample.
    /// </summary>
    private void ResizeGripLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice is not null)
            return;
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeLeft,
            ChromePointerKind.Mouse,
            PointerInHost(p => e.GetPosition(p)));
    }

    /// <summary>
    /// Same as the left grip but with ResizeRight, which keeps the left edge fixed and moves the
    /// right edge.
    /// </summary>
    private void ResizeGripRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice is not null)
            return;
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeRight,
            ChromePointerKind.Mouse,
            PointerInHost(p => e.GetPosition(p)));
    }

    /// <summary>
    /// True when the ancestor is on the source's visual parent chain, the source itself included. A
    /// null ancestor never matches.
    /// </summary>
    private static bool IsUnderElement(object? source, DependencyObject? ancestor)
    {
        if (ancestor is null)
            return false;
        for (DependencyObject? node = source as DependencyObject;
             node is not null;
             node = VisualTreeHelper.GetParent(node))
        {
            if (node == ancestor)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The grips sit inside the draggable chrome, so the move handlers use this to leave grip
    /// presses to the grip handlers.
    /// </summary>
    private bool IsOnResizeGrip(object? source) =>
        IsUnderElement(source, ResizeGripLeft) ||
        IsUnderElement(source, ResizeGripRight);

    // ---- Stylus -------------------------------------------------------------------

    private void ChromeDrag_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        // Buttons keep their own clicks, and grips start a resize instead of a move.
        if (IsChromeButtonSource(e.OriginalSource) || IsOnResizeGrip(e.OriginalSource))
            return;

        TryBeginMove(e.GetPosition(this), ChromePointerKind.Stylus, e.StylusDevice);
        // The press is marked handled even if no move started, for example in fullscreen or while
        // another gesture runs, so it stops routing further.
        e.Handled = true;
    }

    /// <summary>
    /// A stylus press on the left grip starts a left resize bound to that stylus device, and the
    /// press is always marked handled.
    /// </summary>
    private void ResizeGripLeft_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeLeft,
            ChromePointerKind.Stylus,
            PointerInHost(p => e.GetPosition(p)),
            e.StylusDevice);
    }

    private void ResizeGripRight_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeRight,
            ChromePointerKind.Stylus,
            PointerInHost(p => e.GetPosition(p)),
            e.StylusDevice);
    }

    // ---- Touch ----------------------------------------------------------------------

    private void ChromeDrag_PreviewTouchDown(object? sender, TouchEventArgs e)
    {
        if (IsChromeButtonSource(e.OriginalSource) || IsOnResizeGrip(e.OriginalSource))
            return;

        // The position comes from the touch point relative to the panel. The touch device is
        // stored so only this finger drives the move.
        TryBeginMove(e.GetTouchPoint(this).Position, ChromePointerKind.Touch, touch: e.TouchDevice);
        e.Handled = true;
    }

    private void ResizeGripLeft_PreviewTouchDown(object? sender, TouchEventArgs e)
    {
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeLeft,
            ChromePointerKind.Touch,
            PointerInHost(p => e.GetTouchPoint(p).Position),
            touch: e.TouchDevice);
    }

    private void ResizeGripRight_PreviewTouchDown(object? sender, TouchEventArgs e)
    {
        e.Handled = true;
        TryBeginResize(
            ChromeDragKind.ResizeRight,
            ChromePointerKind.Touch,
            PointerInHost(p => e.GetTouchPoint(p).Position),
            touch: e.TouchDevice);
    }

    /// <summary>
    /// The parent Canvas as input element, or the panel itself when it is not hosted in a Canvas.
    /// </summary>
    private IInputElement HostOrSelf() => (IInputElement?)GetHost() ?? this;

    /// <summary>
    /// Lets each event type supply its own position call while all of them measure against the same
    /// element.
    /// </summary>
    private Point PointerInHost(Func<IInputElement, Point> getPosition) =>
        getPosition(HostOrSelf());

    /// <summary>
    /// Starts a move unless the panel is fullscreen or a gesture is already active, so a second
    /// pointer cannot take over a drag that is running.
    /// </summary>
    private void TryBeginMove(
        Point posInPanel,
        ChromePointerKind kind,
        StylusDevice? stylus = null,
        TouchDevice? touch = null)
    {
        if (_isFullscreen || _chromeDrag != ChromeDragKind.None)
            return;

        _chromeDrag = ChromeDragKind.Move;
        _movePointerInPanel = posInPanel;
        _chromePointerKind = kind;
        _chromeStylusDevice = stylus;
        _chromeTouchDevice = touch;
        // Capture comes last, after all state is set, because capturing hooks the move handlers
        // that read this state.
        CapturePointerForChrome();
    }

    /// <summary>
    /// Starts a resize and records the start size and position. It needs a parent Canvas, because
    /// the resize is measured and clamped against the host.
    /// </summary>
    private void TryBeginResize(
        ChromeDragKind kind,
        ChromePointerKind pointer,
        Point startInHost,
        StylusDevice? stylus = null,
        TouchDevice? touch = null)
    {
        if (_isFullscreen || _chromeDrag != ChromeDragKind.None)
            return;
        if (GetHost() is null)
            return;

        _chromeDrag = kind;
        _chromePointerKind = pointer;
        _chromeStylusDevice = stylus;
        _chromeTouchDevice = touch;
        _resizeStartInHost = startInHost;
        _resizeStartWidth = ActualWidth;
        _resizeStartHeight = ActualHeight;
        // An unset Canvas.Left or Canvas.Top reads as NaN; GetCanvasLeft and GetCanvasTop turn
        // that into 0.
        _resizeStartLeft = GetCanvasLeft();
        _resizeStartTop = GetCanvasTop();
        // Example: a left of 100 and a width of 400 give a pinned right edge at 500.
        _resizePinnedRight = _resizeStartLeft + _resizeStartWidth;
        CapturePointerForChrome();
    }

    /// <summary>
    /// Hooks the move, up and lost-capture handlers for the family that owns the gesture, then
    /// captures that device to the panel so moves outside the panel still arrive.
    /// </summary>
    private void CapturePointerForChrome()
    {
        switch (_chromePointerKind)
        {
            case ChromePointerKind.Mouse:
                MouseMove += BoardInBoardPanel_MouseMove;
                MouseLeftButtonUp += BoardInBoardPanel_MouseLeftButtonUp;
                LostMouseCapture += BoardInBoardPanel_LostMouseCapture;
                Mouse.Capture(this);
                break;
            case ChromePointerKind.Stylus:
                PreviewStylusMove += BoardInBoardPanel_PreviewStylusMove;
                PreviewStylusUp += BoardInBoardPanel_PreviewStylusUp;
                LostStylusCapture += BoardInBoardPanel_LostStylusCapture;
                // Capture failures are swallowed. The gesture then runs without capture and still
                // ends on up or on lost capture.
                try { _chromeStylusDevice?.Capture(this); }
                catch { }
                break;
            case ChromePointerKind.Touch:
                PreviewTouchMove += BoardInBoardPanel_PreviewTouchMove;
                PreviewTouchUp += BoardInBoardPanel_PreviewTouchUp;
                LostTouchCapture += BoardInBoardPanel_LostTouchCapture;
                try { _chromeTouchDevice?.Capture(this); }
                catch { }
                break;
        }
    }

    /// <summary>
    /// Ends any gesture. It clears the state, unhooks the family's handlers, drops capture if this
    /// panel still holds it, and remembers the new windowed bounds. When idle it only resets the
    /// fields.
    /// </summary>
    private void ReleaseChromePointerCapture()
    {
        if (_releasingChromePointer)
            return;
        _releasingChromePointer = true;
        try
        {
            // State is copied and cleared before capture is released, so any lost-capture or move
            // event raised during the release finds no gesture and does nothing.
            var kind = _chromePointerKind;
            var stylus = _chromeStylusDevice;
            var touch = _chromeTouchDevice;
            _chromeDrag = ChromeDragKind.None;
            _chromePointerKind = ChromePointerKind.None;
            _chromeStylusDevice = null;
            _chromeTouchDevice = null;

            switch (kind)
            {
                case ChromePointerKind.Mouse:
                    MouseMove -= BoardInBoardPanel_MouseMove;
                    MouseLeftButtonUp -= BoardInBoardPanel_MouseLeftButtonUp;
                    LostMouseCapture -= BoardInBoardPanel_LostMouseCapture;
                    // Only capture held by this panel is released; capture owned by another
                    // element is left alone.
                    if (Mouse.Captured == this)
                        ReleaseMouseCapture();
                    break;
                case ChromePointerKind.Stylus:
                    PreviewStylusMove -= BoardInBoardPanel_PreviewStylusMove;
                    PreviewStylusUp -= BoardInBoardPanel_PreviewStylusUp;
                    LostStylusCapture -= BoardInBoardPanel_LostStylusCapture;
                    if (stylus is not null && stylus.Captured == this)
                    {
                        try { stylus.Capture(null); }
                        catch { }
                    }
                    break;
                case ChromePointerKind.Touch:
                    PreviewTouchMove -= BoardInBoardPanel_PreviewTouchMove;
                    PreviewTouchUp -= BoardInBoardPanel_PreviewTouchUp;
                    LostTouchCapture -= BoardInBoardPanel_LostTouchCapture;
                    if (touch is not null && touch.Captured == this)
                    {
                        try { touch.Capture(null); }
                        catch { }
                    }
                    break;
            }

            // Bounds are saved only after a real gesture, and only once _chromeDrag is None,
            // because RememberWindowedBoundsIfNeeded refuses while a drag is active.
            if (kind != ChromePointerKind.None)
                RememberWindowedBoundsIfNeeded();
        }
        finally
        {
            _releasingChromePointer = false;
        }
    }

    // ---- Mouse (node-level) ---------------------------------------------------

    private void BoardInBoardPanel_MouseMove(object sender, MouseEventArgs e)
    {
        // Node-level handlers are attached only during a gesture of their own family. The check
        // still rejects events if the owning family has changed.
        if (!IsChromePointerKind(ChromePointerKind.Mouse))
            return;

        // Positions are taken in host coordinates so moves and resizes are measured in the same
        // space as Canvas.Left and Canvas.Top.
        ApplyChromePointer(e.GetPosition(HostOrSelf()));
    }

    private void BoardInBoardPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsChromePointerKind(ChromePointerKind.Mouse))
            return;

        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Any loss of mouse capture, including capture taken by another element, ends the gesture.
    /// </summary>
    private void BoardInBoardPanel_LostMouseCapture(object sender, MouseEventArgs e) =>
        ReleaseChromePointerCapture();

    // ---- Stylus (node-level) ------------------------------------------------------

    private void BoardInBoardPanel_PreviewStylusMove(object sender, StylusEventArgs e)
    {
        if (!IsChromePointerKind(ChromePointerKind.Stylus))
            return;
        // When the device is known, events from other styluses are ignored.
        if (_chromeStylusDevice is not null && e.StylusDevice != _chromeStylusDevice)
            return;

        ApplyChromePointer(e.GetPosition(HostOrSelf()));
        e.Handled = true;
    }

    private void BoardInBoardPanel_PreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (!IsChromePointerKind(ChromePointerKind.Stylus))
            return;
        if (_chromeStylusDevice is not null && e.StylusDevice != _chromeStylusDevice)
            return;

        e.Handled = true;
        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Ends the gesture unless both devices are known and differ. An event without a device still
    /// ends it.
    /// </summary>
    private void BoardInBoardPanel_LostStylusCapture(object sender, StylusEventArgs e)
    {
        if (_chromeStylusDevice is not null && e.StylusDevice is not null &&
            e.StylusDevice != _chromeStylusDevice)
            return;

        ReleaseChromePointerCapture();
    }

    // ---- Touch (node-level) -------------------------------------------------------

    private void BoardInBoardPanel_PreviewTouchMove(object? sender, TouchEventArgs e)
    {
        if (!IsChromePointerKind(ChromePointerKind.Touch))
            return;
        if (_chromeTouchDevice is not null && e.TouchDevice != _chromeTouchDevice)
            return;

        ApplyChromePointer(e.GetTouchPoint(HostOrSelf()).Position);
        e.Handled = true;
    }

    private void BoardInBoardPanel_PreviewTouchUp(object? sender, TouchEventArgs e)
    {
        if (!IsChromePointerKind(ChromePointerKind.Touch))
            return;
        if (_chromeTouchDevice is not null && e.TouchDevice != _chromeTouchDevice)
            return;

        e.Handled = true;
        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Loss of capture on another finger is ignored. Loss on the owning finger, or with no recorded
    /// finger, ends the gesture.
    /// </summary>
    private void BoardInBoardPanel_LostTouchCapture(object? sender, TouchEventArgs e)
    {
        if (_chromeTouchDevice is not null && e.TouchDevice != _chromeTouchDevice)
            return;

        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Dispatches each pointer sample to the handler for the current gesture. Samples that arrive
    /// while idle do nothing.
    /// </summary>
    private void ApplyChromePointer(Point posInHost)
    {
        if (_chromeDrag == ChromeDragKind.Move)
            MoveByHostPointer(posInHost);
        else if (_chromeDrag is ChromeDragKind.ResizeLeft or ChromeDragKind.ResizeRight)
            ResizeByHostPointer(posInHost);
    }

    /// <summary>
    /// Places the panel so the grab offset stays under the pointer, then clamps the panel inside
    /// the host.
    /// </summary>
    private void MoveByHostPointer(Point posInHost)
    {
        Canvas.SetLeft(this, posInHost.X - _movePointerInPanel.X);
        Canvas.SetTop(this, posInHost.Y - _movePointerInPanel.Y);
        ClampToHost();
    }

    /// <summary>
    /// Recomputes size and position from the start snapshot plus the pointer delta, keeping width
    /// and height between MinWidth or MinHeight and what the host can hold. The top edge stays
    /// where it started, and the height follows vertical movement.
    /// </summary>
    private void ResizeByHostPointer(Point posInHost)
    {
        if (GetHost() is not { } host) return;

        double deltaX = posInHost.X - _resizeStartInHost.X;
        double deltaY = posInHost.Y - _resizeStartInHost.Y;
        double hostW = host.ActualWidth;
        double hostH = host.ActualHeight;

        double newH = Math.Min(hostH, Math.Max(MinHeight, _resizeStartHeight + deltaY));
        double newW, newLeft;
        double newTop = _resizeStartTop;

        if (_chromeDrag == ChromeDragKind.ResizeLeft)
        {
            // Left grip: moving left (negative deltaX) widens the panel. Example: start width 400
            // and pinned right 500 with deltaX -50 give width 450 and left 50.
            newW = Math.Min(hostW, Math.Max(MinWidth, _resizeStartWidth - deltaX));
            newLeft = _resizePinnedRight - newW;
            // If the left edge would pass the host's left side, it stops at 0 and the width
            // becomes the pinned right edge. In the example, deltaX -150 gives width 500, not 550.
            if (newLeft < 0)
            {
                newLeft = 0;
                newW = Math.Min(hostW, Math.Max(MinWidth, _resizePinnedRight));
            }
        }
        else
        {
            // Right grip: the left edge stays put, and the width cannot reach past the host's
            // right side.
            newLeft = _resizeStartLeft;
            newW = Math.Min(hostW - newLeft, Math.Max(MinWidth, _resizeStartWidth + deltaX));
        }

        if (newTop < 0)
            newTop = 0;
        // Height is limited by the room below the non-negative top edge. For a top of 200 in a
        // host 600 high, the height cannot exceed 400.
        newH = Math.Min(hostH - newTop, Math.Max(MinHeight, _resizeStartHeight + deltaY));

        Width = newW;
        Height = newH;
        Canvas.SetLeft(this, newLeft);
        Canvas.SetTop(this, newTop);
    }

    private double GetCanvasLeft()
    {
        double v = Canvas.GetLeft(this);
        return double.IsNaN(v) ? 0 : v;
    }

    private double GetCanvasTop()
    {
        double v = Canvas.GetTop(this);
        return double.IsNaN(v) ? 0 : v;
    }

    /// <summary>
    /// Shrinks the panel to fit the host, moves it back inside, then raises ChromeLayoutChanged. It
    /// does nothing while the host has no measured size.
    /// </summary>
    private void ClampToHost()
    {
        if (GetHost() is not { } host) return;

        double hostW = host.ActualWidth;
        double hostH = host.ActualHeight;
        if (hostW < 1 || hostH < 1) return;

        double w = Math.Min(Math.Max(MinWidth, Width), hostW);
        double h = Math.Min(Math.Max(MinHeight, Height), hostH);
        Width = w;
        Height = h;

        double left = GetCanvasLeft();
        double top = GetCanvasTop();

        // Example: in a host 1000 wide, a panel 400 wide at left 700 is pulled back to 600. A
        // negative left becomes 0.
        left = Math.Max(0, Math.Min(left, hostW - w));
        top = Math.Max(0, Math.Min(top, hostH - h));

        Canvas.SetLeft(this, left);
        Canvas.SetTop(this, top);
        ChromeLayoutChanged?.Invoke();
    }

    /// <summary>
    /// Records the current windowed position and size so they can be restored after fullscreen or
    /// hide. It is skipped while restoring, in fullscreen, during a drag and before layout.
    /// </summary>
    private void RememberWindowedBoundsIfNeeded()
    {
        if (_suppressWindowedBoundsPersist || _isFullscreen ||
            _chromeDrag != ChromeDragKind.None) return;
        if (ActualWidth < 1 || ActualHeight < 1) return;

        _windowedBounds = new Rect(GetCanvasLeft(), GetCanvasTop(), ActualWidth, ActualHeight);
        _hasWindowedBounds = true;
    }

    // ---- Window-level digitizer fallback (ink + chrome) --------------------

    private void WireChromeDigitizerOnWindow()
    {
        // The window is unknown before the panel is loaded. Loaded calls this again, and the wired
        // flag keeps the handlers from being added twice.
        var win = Window.GetWindow(this);
        if (win is null || _chromeDigitizerWired)
            return;

        _windowChromeTouchDown ??= WindowChrome_PreviewTouchDown;
        _windowChromeTouchMove ??= WindowChrome_PreviewTouchMove;
        _windowChromeTouchUp ??= WindowChrome_PreviewTouchUp;
        _windowChromeStylusDown ??= WindowChrome_PreviewStylusDown;
        _windowChromeStylusMove ??= WindowChrome_PreviewStylusMove;
        _windowChromeStylusUp ??= WindowChrome_PreviewStylusUp;

        _chromeDigitizerWindow = win;
        // handledEventsToo lets these handlers see presses that an ink canvas or the toolbar has
        // already marked handled.
        win.AddHandler(UIElement.PreviewTouchDownEvent, _windowChromeTouchDown, handledEventsToo: true);
        win.AddHandler(UIElement.PreviewTouchMoveEvent, _windowChromeTouchMove, handledEventsToo: true);
        win.AddHandler(UIElement.PreviewTouchUpEvent, _windowChromeTouchUp, handledEventsToo: true);
        win.AddHandler(UIElement.PreviewStylusDownEvent, _windowChromeStylusDown, handledEventsToo: true);
        win.AddHandler(UIElement.PreviewStylusMoveEvent, _windowChromeStylusMove, handledEventsToo: true);
        win.AddHandler(UIElement.PreviewStylusUpEvent, _windowChromeStylusUp, handledEventsToo: true);
        _chromeDigitizerWired = true;
    }

    /// <summary>
    /// Removes the handlers from the window they were added to and forgets that window, so a later
    /// Loaded can wire the current one.
    /// </summary>
    private void UnwireChromeDigitizerOnWindow()
    {
        if (!_chromeDigitizerWired || _chromeDigitizerWindow is null)
            return;

        if (_windowChromeTouchDown is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewTouchDownEvent, _windowChromeTouchDown);
        if (_windowChromeTouchMove is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewTouchMoveEvent, _windowChromeTouchMove);
        if (_windowChromeTouchUp is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewTouchUpEvent, _windowChromeTouchUp);
        if (_windowChromeStylusDown is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewStylusDownEvent, _windowChromeStylusDown);
        if (_windowChromeStylusMove is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewStylusMoveEvent, _windowChromeStylusMove);
        if (_windowChromeStylusUp is not null)
            _chromeDigitizerWindow.RemoveHandler(UIElement.PreviewStylusUpEvent, _windowChromeStylusUp);

        _chromeDigitizerWindow = null;
        _chromeDigitizerWired = false;
    }

    /// <summary>
    /// Overlay chrome drag only when our toolbar is visible and the hit is on
    /// empty toolbar chrome, the drag handle or a resize grip — not on a button.
    /// </summary>
    private ChromeDragKind HitChromeDragKind(Point posInWindow)
    {
        // A hidden, non-hit-testable or fullscreen panel offers no chrome drag.
        if (_isFullscreen ||
            !IsVisible ||
            Visibility != Visibility.Visible ||
            !IsHitTestVisible)
            return ChromeDragKind.None;

        Point inPanel;
        try
        {
            if (Window.GetWindow(this) is not { } win)
                return ChromeDragKind.None;
            // Window coordinates are converted to panel coordinates. A failed transform means no
            // drag.
            inPanel = win.TransformToVisual(this).Transform(posInWindow);
        }
        catch
        {
            return ChromeDragKind.None;
        }

        // Buttons are checked first, so a button lying over the toolbar border always wins and
        // gives no drag.
        foreach (var button in GetToolbarButtons())
        {
            if (TryLayoutHit(button, inPanel, out _))
                return ChromeDragKind.None;
        }

        // Grips are checked before the move areas because they lie inside them.
        if (TryLayoutHit(ResizeGripLeft, inPanel, out _))
            return ChromeDragKind.ResizeLeft;
        if (TryLayoutHit(ResizeGripRight, inPanel, out _))
            return ChromeDragKind.ResizeRight;
        if (TryLayoutHit(DragHandle, inPanel, out _) ||
            TryLayoutHit(WindowedBottomChrome, inPanel, out _) ||
            TryLayoutHit(CenterToolbarBorder, inPanel, out _))
            return ChromeDragKind.Move;

        return ChromeDragKind.None;
    }

    /// <summary>
    /// Starts a chrome gesture from a window-level press. It returns true only when the gesture
    /// really started, so the caller knows whether to mark the event handled.
    /// </summary>
    private bool TryBeginChromeFromWindow(
        Point posInWindow,
        ChromePointerKind kind,
        StylusDevice? stylus = null,
        TouchDevice? touch = null)
    {
        if (_chromeDrag != ChromeDragKind.None)
            return false;

        var drag = HitChromeDragKind(posInWindow);
        if (drag == ChromeDragKind.None)
            return false;

        if (Window.GetWindow(this) is not { } win)
            return false;

        Point inPanel;
        try { inPanel = win.TransformToVisual(this).Transform(posInWindow); }
        catch { return false; }

        if (drag == ChromeDragKind.Move)
        {
            TryBeginMove(inPanel, kind, stylus, touch);
            return _chromeDrag == ChromeDragKind.Move;
        }

        Point inHost;
        // Resizes work in host coordinates. If that transform fails, the panel point is used
        // instead.
        try { inHost = win.TransformToVisual((Visual?)GetHost() ?? this).Transform(posInWindow); }
        catch { inHost = inPanel; }

        TryBeginResize(drag, kind, inHost, stylus, touch);
        return _chromeDrag == drag;
    }

    /// <summary>
    /// Window-level touch down: chrome is tried first, then window-fed ink or erase on the ink
    /// surface.
    /// </summary>
    private void WindowChrome_PreviewTouchDown(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice is null || !IsDigitizerHookActive())
            return;

        if (Window.GetWindow(this) is not { } win)
            return;

        var posWin = e.GetTouchPoint(win).Position;
        if (TryBeginChromeFromWindow(posWin, ChromePointerKind.Touch, touch: e.TouchDevice))
        {
            e.Handled = true;
            return;
        }

        // While a stylus device is current, touch does not start window-fed ink or erase.
        if (Stylus.CurrentStylusDevice is not null)
            return;

        if (TryDispatchWindowDigitizerDown(
            e.TouchDevice.Id,
            posWin,
            TryGetTouchPointOnInkCanvas(e),
            fromTouch: true,
            isTouch: true,
            TryGetTouchContactSize(e)))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Routes a window-level touch move to an erase session first, then an ink session, then an
    /// active touch gesture. It stops at the first one that accepts the move.
    /// </summary>
    private void WindowChrome_PreviewTouchMove(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice is null)
            return;

        if (TryContinueWindowErase(e.TouchDevice.Id, TryGetTouchPointOnInkCanvas(e)))
        {
            e.Handled = true;
            return;
        }

        if (Stylus.CurrentStylusDevice is null &&
            TryContinueWindowInk(e.TouchDevice.Id, TryGetTouchPointOnInkCanvas(e)))
        {
            e.Handled = true;
            return;
        }

        if (!IsChromePointerKind(ChromePointerKind.Touch))
            return;
        if (_chromeTouchDevice is not null && e.TouchDevice != _chromeTouchDevice)
            return;

        ApplyChromePointer(e.GetTouchPoint(HostOrSelf()).Position);
        e.Handled = true;
    }

    private void WindowChrome_PreviewTouchUp(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice is null)
            return;

        // Both end calls run, because neither is short-circuited, so a contact found in the erase
        // or the ink tables is cleared from each.
        var erased = TryEndWindowErase(e.TouchDevice.Id);
        var inked = TryEndWindowInk(e.TouchDevice.Id, TryGetTouchPointOnInkCanvas(e));
        if (erased || inked)
        {
            e.Handled = true;
            return;
        }

        if (!IsChromePointerKind(ChromePointerKind.Touch))
            return;
        if (_chromeTouchDevice is not null && e.TouchDevice != _chromeTouchDevice)
            return;

        e.Handled = true;
        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Window-level stylus down: chrome is tried first, then ink or erase keyed by the stylus id.
    /// The tablet type, id and name are passed on for the erase decision and for tablet matching.
    /// </summary>
    private void WindowChrome_PreviewStylusDown(object? sender, StylusDownEventArgs e)
    {
        if (!IsDigitizerHookActive())
            return;

        if (Window.GetWindow(this) is not { } win)
            return;

        var posWin = e.GetPosition(win);
        if (TryBeginChromeFromWindow(posWin, ChromePointerKind.Stylus, e.StylusDevice))
        {
            e.Handled = true;
            return;
        }

        // isTouch reflects whether the stylus device belongs to a touch tablet. A missing tablet
        // gives id -1 and no name.
        if (e.StylusDevice is { } device &&
            TryDispatchWindowDigitizerDown(
                device.Id,
                posWin,
                TryGetStylusPointOnInkCanvas(e, firstSample: true),
                fromTouch: false,
                isTouch: device.TabletDevice?.Type == TabletDeviceType.Touch,
                touchSize: null,
                tabletDeviceId: device.TabletDevice?.Id ?? -1,
                tabletName: device.TabletDevice?.Name))
        {
            e.Handled = true;
        }
    }

    private void WindowChrome_PreviewStylusMove(object? sender, StylusEventArgs e)
    {
        if (e.StylusDevice is { } device)
        {
            // The packet's last sample is used, and it also serves as the feature sample for
            // erase.
            var canvasPoint = TryGetStylusPointOnInkCanvas(e, firstSample: false);
            if (TryContinueWindowErase(device.Id, canvasPoint, canvasPoint) ||
                TryContinueWindowInk(device.Id, canvasPoint))
            {
                e.Handled = true;
                return;
            }
        }

        if (!IsChromePointerKind(ChromePointerKind.Stylus))
            return;
        if (_chromeStylusDevice is not null && e.StylusDevice != _chromeStylusDevice)
            return;

        ApplyChromePointer(e.GetPosition(HostOrSelf()));
        e.Handled = true;
    }

    private void WindowChrome_PreviewStylusUp(object? sender, StylusEventArgs e)
    {
        if (e.StylusDevice is { } device)
        {
            var erased = TryEndWindowErase(device.Id);
            var inked = TryEndWindowInk(device.Id, TryGetStylusPointOnInkCanvas(e, firstSample: false));
            if (erased || inked)
            {
                e.Handled = true;
                return;
            }
        }

        if (!IsChromePointerKind(ChromePointerKind.Stylus))
            return;
        if (_chromeStylusDevice is not null && e.StylusDevice != _chromeStylusDevice)
            return;

        e.Handled = true;
        ReleaseChromePointerCapture();
    }

    /// <summary>
    /// Combines the window-ink source id with the contact id into the key the wet-ink plug-in uses
    /// for this contact.
    /// </summary>
    private static int WindowInkHardwareId(int contactId) =>
        DryInkStrokeSessionController.CombineSessionKey(WindowInkSourceDeviceId, contactId);

    /// <summary>
    /// Window-level hooks act only while the panel is enabled, shown and hit-testable, so a hidden
    /// panel ignores all digitizer input.
    /// </summary>
    private bool IsDigitizerHookActive() =>
        IsEnabled && IsVisible && Visibility == Visibility.Visible && IsHitTestVisible;

    /// <summary>
    /// Window-level stroke only on the real ink surface (<see cref="InkClipHost"/>),
    /// never on toolbar buttons, toolbar clusters, windowed chrome or an open tool flyout.
    /// </summary>
    private bool IsWindowDigitizerSurface(Point posInWindow)
    {
        // The canvas, the adapter and the tool mode must all allow new input: system touch
        // accepted, no block on new ink, and not in select, shape or laser mode.
        if (!IsDigitizerHookActive() || InkCanvas is not { IsHitTestVisible: true, IsEnabled: true })
            return false;
        if (_inkAdapter is not { AcceptSystemTouch: true })
            return false;
        if (_inkAdapter.BlocksNewDigitizerInk)
            return false;
        if (_inkAdapter.SelectToolMode || _inkAdapter.ShapeToolMode || _inkAdapter.LaserMode)
            return false;
        if (IsPointOnOpenToolFlyout(posInWindow))
            return false;

        Point posInBoard;
        try
        {
            if (Window.GetWindow(this) is not { } win)
                return false;
            posInBoard = win.TransformToVisual(this).Transform(posInWindow);
        }
        catch
        {
            return false;
        }

        // Any toolbar button or toolbar cluster under the point rejects it, and so do the grips,
        // handle and bottom bar in windowed mode, before the ink surface is tested.
        foreach (var button in GetToolbarButtons())
        {
            if (TryLayoutHit(button, posInBoard, out _))
                return false;
        }
        if (TryLayoutHit(LeftToolbarBorder, posInBoard, out _) ||
            TryLayoutHit(CenterToolbarBorder, posInBoard, out _) ||
            TryLayoutHit(RightToolbarBorder, posInBoard, out _))
            return false;
        if (!_isFullscreen &&
            (TryLayoutHit(ResizeGripLeft, posInBoard, out _) ||
             TryLayoutHit(ResizeGripRight, posInBoard, out _) ||
             TryLayoutHit(DragHandle, posInBoard, out _) ||
             TryLayoutHit(WindowedBottomChrome, posInBoard, out _)))
            return false;

        return TryLayoutHit(InkClipHost, posInBoard, out _);
    }

    /// <summary>
    /// With no current resolver, no flyout is treated as open.
    /// </summary>
    private static bool IsPointOnOpenToolFlyout(Point posInWindow)
    {
        var resolver = ToolbarInputHitResolver.Current;
        return resolver is not null && resolver.IsPointInOpenToolFlyout(posInWindow);
    }

    /// <summary>
    /// Window ink needs the wet-ink plug-in and pen mode without the eraser tool.
    /// </summary>
    private bool CanWindowInkNow()
    {
        if (_wetInkPlugIn is null)
            return false;
        var mode = _inkAdapter;
        return mode is not null && mode.IsPenMode && !mode.ToolEraserMode;
    }

    /// <summary>
    /// A sample counts as carrying contact features only when its description has azimuth, width or
    /// height. Otherwise the erase decision ignores it.
    /// </summary>
    private static bool StylusPointHasContactFeatures(StylusPoint point)
    {
        var desc = point.Description;
        return desc is not null &&
               (desc.HasProperty(StylusPointProperties.AzimuthOrientation) ||
                desc.HasProperty(StylusPointProperties.Width) ||
                desc.HasProperty(StylusPointProperties.Height));
    }

    /// <summary>
    /// Decides whether a window-fed down erases instead of inking. Without an adapter it never
    /// erases, and with the eraser tool it always does. Outside pen mode only touch erases. In pen
    /// mode a non-touch device never erases, while touch erases for a hardware eraser id, a finger
    /// contact with flyout erase on, or a large contact.
    /// </summary>
    private bool ShouldWindowDigitizerErase(
        StylusPoint? feature,
        bool isTouch,
        Size? touchSize,
        bool ourConnectedTablet)
    {
        if (_inkAdapter is null)
            return false;
        if (_inkAdapter.ToolEraserMode)
            return true;
        if (!_inkAdapter.IsPenMode)
            return isTouch;
        if (!isTouch)
            return false;

        // Hardware ids in the packed azimuth are only used for a tablet that matched the connected
        // product names.
        if (ourConnectedTablet &&
            feature.HasValue &&
            TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                feature.Value, out byte packedDeviceType, out _) &&
            TouchStylusContactFeatures.IsHardwareEraserToolObjectId(packedDeviceType))
        {
            return true;
        }
        // Finger erase needs the flyout option on, a packed type of zero, and a contact at least 1
        // unit in its larger dimension.
        if (ourConnectedTablet &&
            _inkAdapter.PenFlyoutFingerTouchEraseMode &&
            feature.HasValue &&
            TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                feature.Value, out byte fingerObjectType, out _) &&
            fingerObjectType == 0 &&
            TouchStylusContactFeatures.TryGetContactWidthHeight(feature.Value, out double fw, out double fh) &&
            Math.Max(fw, fh) >= 1.0)
        {
            return true;
        }

        // The configured threshold is clamped to 1..2000, so 0 becomes 1 and 5000 becomes 2000.
        int largeThresholdPx = Math.Clamp(_largeTouchEraserThreshold, 1, 2000);
        if (feature.HasValue &&
            TouchStylusContactFeatures.TryGetContactWidthHeight(
                feature.Value, out double w, out double h) &&
            InkLargeAreaAutoEraserPolicy.StylusTouchQualifiesForAutoErase(w, h, largeThresholdPx))
        {
            return true;
        }

        // The touch rectangle from the touch event is a second size source when the stylus sample
        // carries no width and height.
        if (touchSize is { } sz &&
            InkLargeAreaAutoEraserPolicy.StylusTouchQualifiesForAutoErase(
                sz.Width, sz.Height, largeThresholdPx))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when another contact is inking through the window path, or when the plug-in has wet
    /// strokes under any key other than this contact's.
    /// </summary>
    private bool HasOtherWindowDrawing(int contactId)
    {
        foreach (int cid in _windowInkHwByContact.Keys)
        {
            if (cid != contactId)
                return true;
        }
        int excludeHw = WindowInkHardwareId(contactId);
        return _wetInkPlugIn?.HasActiveWetStrokesOtherThan(excludeHw) == true;
    }

    /// <summary>
    /// Starts a window-fed contact, and does nothing without a canvas point on the ink surface. An
    /// erase decision ends any ink on the same contact and, for a stylus-path down, the nearest
    /// touch erase. The erase itself starts only when no other contact is drawing, but the down is
    /// still reported as handled. Otherwise inking needs CanWindowInkNow and first ends any erase
    /// on the contact.
    /// </summary>
    private bool TryDispatchWindowDigitizerDown(
        int contactId,
        Point posInWindow,
        StylusPoint? canvasPoint,
        bool fromTouch,
        bool isTouch,
        Size? touchSize = null,
        int tabletDeviceId = -1,
        string? tabletName = null)
    {
        if (canvasPoint is not { } cp || !IsWindowDigitizerSurface(posInWindow))
            return false;
        // A contact already claimed by another ink surface is not inked here.
        if (ToolbarPointerArbiter.ShouldSuppressInkForDigitizerContact(contactId))
            return false;
        StylusPoint? feature = StylusPointHasContactFeatures(cp) ? cp : null;
        // The tablet counts as connected when either its name or its id matches the connected
        // product names.
        bool ourConnectedTablet =
            TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(tabletName, _connectedTouchProductNames) ||
            TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(tabletDeviceId, _connectedTouchProductNames);
        if (ShouldWindowDigitizerErase(feature, isTouch, touchSize, ourConnectedTablet))
        {
            AbortWindowInk(contactId);
            if (!fromTouch)
                AbortNearbyTouchFallback(cp, contactId, erase: true);
            if (!HasOtherWindowDrawing(contactId))
                TryBeginWindowErase(contactId, cp, feature, fromTouch, tabletDeviceId);
            return true;
        }

        if (!CanWindowInkNow())
            return false;

        AbortWindowErase(contactId);
        if (!fromTouch)
            AbortNearbyTouchFallback(cp, contactId, erase: false);
        return TryBeginWindowInk(contactId, cp, fromTouch, tabletDeviceId, ourConnectedTablet);
    }

    /// <summary>Starts a window-fed wet-ink stroke for the contact.</summary>
    private bool TryBeginWindowInk(
        int contactId,
        StylusPoint canvasPoint,
        bool fromTouch,
        int tabletDeviceId,
        bool trustFirmwareObjectIds)
    {
        // A contact that is already erasing cannot start ink. One that is already inking is
        // aborted first, so a repeated down restarts its stroke.
        if (_wetInkPlugIn is null || !CanWindowInkNow())
            return false;
        if (_windowEraseByContact.Contains(contactId))
            return false;
        if (_windowInkHwByContact.ContainsKey(contactId))
            AbortWindowInk(contactId);

        int hw = WindowInkHardwareId(contactId);
        // The tables are updated only after the plug-in accepts the Down sample, so a rejected
        // sample leaves no record.
        if (!_wetInkPlugIn.EnqueueExternalSample(
                hw,
                XsWetInkStylusPlugIn.ExternalPhase.Down,
                canvasPoint,
                false,
                tabletDeviceId,
                trustFirmwareObjectIds))
        {
            return false;
        }

        _windowInkHwByContact[contactId] = hw;
        _windowInkLastCanvas[contactId] = new Point(canvasPoint.X, canvasPoint.Y);
        // The touch-origin set lets a later stylus down find and drop touch-fed strokes.
        if (fromTouch)
            _windowInkFromTouch.Add(contactId);
        else
            _windowInkFromTouch.Remove(contactId);

        BoardInBoardInkDebug.Log(
            () => $"WindowInk Down cid={contactId} hw={hw} touch={fromTouch} " +
                  $"canvas=({canvasPoint.X:F0},{canvasPoint.Y:F0})");
        return true;
    }

    /// <summary>
    /// Feeds a Move sample for a contact that is inking. It returns false for unknown contacts or a
    /// missing point, so callers try their other routes.
    /// </summary>
    private bool TryContinueWindowInk(int contactId, StylusPoint? canvasPoint)
    {
        if (_wetInkPlugIn is null ||
            !_windowInkHwByContact.TryGetValue(contactId, out int hw) ||
            canvasPoint is not { } cp)
        {
            return false;
        }
        _windowInkLastCanvas[contactId] = new Point(cp.X, cp.Y);
        _wetInkPlugIn.EnqueueExternalSample(
            hw,
            XsWetInkStylusPlugIn.ExternalPhase.Move,
            cp);
        return true;
    }

    /// <summary>
    /// Ends ink for the contact, removing it from every table before sending the Up sample. With no
    /// point, the Up sample is sent at (0, 0).
    /// </summary>
    private bool TryEndWindowInk(int contactId, StylusPoint? canvasPoint)
    {
        if (!_windowInkHwByContact.TryGetValue(contactId, out int hw))
            return false;

        _windowInkHwByContact.Remove(contactId);
        _windowInkFromTouch.Remove(contactId);
        _windowInkLastCanvas.Remove(contactId);
        _wetInkPlugIn?.EnqueueExternalSample(
            hw,
            XsWetInkStylusPlugIn.ExternalPhase.Up,
            canvasPoint ?? new StylusPoint(0, 0));
        BoardInBoardInkDebug.Log(() => $"WindowInk Up cid={contactId} hw={hw}");
        return true;
    }

    /// <summary>
    /// Drops the contact's stroke through the plug-in instead of committing it.
    /// </summary>
    private void AbortWindowInk(int contactId)
    {
        if (!_windowInkHwByContact.TryGetValue(contactId, out int hw))
            return;
        _windowInkHwByContact.Remove(contactId);
        _windowInkFromTouch.Remove(contactId);
        _windowInkLastCanvas.Remove(contactId);
        _wetInkPlugIn?.AbortExternalContact(hw);
    }

    /// <summary>
    /// Starts host-fed erase for the contact through the adapter. A repeated down on a contact that
    /// is already erasing is fed as a move instead.
    /// </summary>
    private bool TryBeginWindowErase(
        int contactId,
        StylusPoint canvasPoint,
        StylusPoint? feature,
        bool fromTouch,
        int tabletDeviceId)
    {
        if (_inkAdapter is null)
            return false;

        var posInk = new Point(canvasPoint.X, canvasPoint.Y);
        if (_windowEraseByContact.Contains(contactId))
        {
            _windowInkLastCanvas[contactId] = posInk;
            _inkAdapter.FeedHostFedEraserMove(contactId, posInk, feature);
            return true;
        }

        if (!_inkAdapter.TryBeginHostFedEraser(contactId, posInk, feature, tabletDeviceId))
            return false;

        _windowEraseByContact.Add(contactId);
        _windowInkLastCanvas[contactId] = posInk;
        if (fromTouch)
            _windowEraseFromTouch.Add(contactId);
        else
            _windowEraseFromTouch.Remove(contactId);

        BoardInBoardInkDebug.Log(
            () => $"WindowErase Down cid={contactId} touch={fromTouch}");
        return true;
    }

    /// <summary>
    /// Feeds an eraser move. The feature sample is optional, and the stylus path passes its canvas
    /// sample as the feature.
    /// </summary>
    private bool TryContinueWindowErase(
        int contactId,
        StylusPoint? canvasPoint,
        StylusPoint? feature = null)
    {
        if (!_windowEraseByContact.Contains(contactId) ||
            canvasPoint is not { } cp ||
            _inkAdapter is null)
        {
            return false;
        }

        var posInk = new Point(cp.X, cp.Y);
        _windowInkLastCanvas[contactId] = posInk;
        _inkAdapter.FeedHostFedEraserMove(contactId, posInk, feature);
        return true;
    }

    /// <summary>
    /// Removing from the set is also the check, so a second call for the same contact returns false
    /// and does nothing.
    /// </summary>
    private bool TryEndWindowErase(int contactId)
    {
        if (!_windowEraseByContact.Remove(contactId))
            return false;

        _windowEraseFromTouch.Remove(contactId);
        _windowInkLastCanvas.Remove(contactId);
        _inkAdapter?.EndHostFedEraser(contactId);
        BoardInBoardInkDebug.Log(() => $"WindowErase Up cid={contactId}");
        return true;
    }

    /// <summary>
    /// Aborting an erase is the same as ending it.
    /// </summary>
    private void AbortWindowErase(int contactId) => TryEndWindowErase(contactId);

    /// <summary>
    /// When a pen goes down, drops the touch-fed contact of the same kind: the only one if a
    /// single touch is in flight, otherwise the closest one within the adopt distance.
    /// </summary>
    private void AbortNearbyTouchFallback(
        StylusPoint canvasPoint,
        int stylusContactId,
        bool erase)
    {
        // Only touch-origin contacts of the same kind as the pen down, erase or ink, are
        // candidates.
        var pos = new Point(canvasPoint.X, canvasPoint.Y);
        var fromTouch = erase ? _windowEraseFromTouch : _windowInkFromTouch;
        int victimId = int.MinValue;
        // Search radius of 80 canvas units, compared squared: a contact 70 away (4900) qualifies,
        // one 90 away (8100) does not.
        double bestD2 = 80.0 * 80.0;

        // A single touch contact is dropped regardless of distance, unless it has the pen's own
        // id.
        if (fromTouch.Count == 1)
        {
            foreach (int cid in fromTouch)
            {
                if (cid != stylusContactId)
                    victimId = cid;
                break;
            }
        }
        else
        {
            // With several contacts, the nearest last position wins, and contacts without a
            // recorded position are skipped. Example: with candidates 30 and 70 away, the one 30
            // away is dropped.
            foreach (int cid in fromTouch)
            {
                if (cid == stylusContactId)
                    continue;
                if (!_windowInkLastCanvas.TryGetValue(cid, out var last))
                    continue;
                double dx = last.X - pos.X, dy = last.Y - pos.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 > bestD2)
                    continue;
                bestD2 = d2;
                victimId = cid;
            }
        }

        if (victimId == int.MinValue)
            return;

        if (erase)
            AbortWindowErase(victimId);
        else
            AbortWindowInk(victimId);
    }

    /// <summary>
    /// Aborts every window-fed ink stroke in the plug-in, clears all ink tables, then ends all
    /// erase contacts.
    /// </summary>
    private void AbortAllWindowInk()
    {
        foreach (int hw in _windowInkHwByContact.Values)
            _wetInkPlugIn?.AbortExternalContact(hw);
        _windowInkHwByContact.Clear();
        _windowInkFromTouch.Clear();
        _windowInkLastCanvas.Clear();
        AbortAllWindowErase();
    }

    /// <summary>Ends every host-fed erase contact.</summary>
    private void AbortAllWindowErase()
    {
        if (_windowEraseByContact.Count == 0)
            return;
        // The set is copied and cleared before the adapter is called, so no entries remain while
        // the adapter ends each contact.
        var snapshot = new int[_windowEraseByContact.Count];
        _windowEraseByContact.CopyTo(snapshot);
        _windowEraseByContact.Clear();
        _windowEraseFromTouch.Clear();
        foreach (int cid in snapshot)
            _inkAdapter?.EndHostFedEraser(cid);
    }

    /// <summary>Touch position on <see cref="InkCanvas"/>, or null when unavailable.</summary>
    private StylusPoint? TryGetTouchPointOnInkCanvas(TouchEventArgs e)
    {
        if (InkCanvas is null)
            return null;
        try
        {
            var p = e.GetTouchPoint(InkCanvas).Position;
            return new StylusPoint(p.X, p.Y);
        }
        catch { }
        return null;
    }

    /// <summary>Physical contact rectangle on <see cref="InkCanvas"/> (DIP), for large-area erase.</summary>
    private Size? TryGetTouchContactSize(TouchEventArgs e)
    {
        if (InkCanvas is null)
            return null;
        try
        {
            // A contact reporting under 1 in both width and height is treated as having no size.
            var sz = e.GetTouchPoint(InkCanvas).Size;
            if (sz.Width < 1 && sz.Height < 1)
                return null;
            return sz;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Builds a canvas sample that keeps a real sample's properties but takes its position from
    /// GetPosition on the canvas. Samples are read from the canvas, then from the panel. If neither
    /// yields any, a bare point is returned; null comes only when the canvas is missing or the
    /// position call throws.
    /// </summary>
    private StylusPoint? TryGetStylusPointOnInkCanvas(StylusEventArgs e, bool firstSample)
    {
        if (InkCanvas is null)
            return null;
        try
        {
            var posInk = e.GetPosition(InkCanvas);
            StylusPointCollection? samples = null;
            try
            {
                samples = e.GetStylusPoints(InkCanvas);
            }
            catch
            {
            }
            if (samples is null || samples.Count == 0)
            {
                try
                {
                    samples = e.GetStylusPoints(this);
                }
                catch
                {
                }
            }

            // Keep the sample's contact properties but use the canvas position.
            if (samples is not null && samples.Count > 0)
            {
                // firstSample picks the packet's first sample for a down, and its last sample for
                // moves and ups.
                StylusPoint chosen = firstSample
                    ? samples[0]
                    : samples[samples.Count - 1];
                chosen.X = posInk.X;
                chosen.Y = posInk.Y;
                return chosen;
            }

            return new StylusPoint(posInk.X, posInk.Y);
        }
        catch { }
        return null;
    }
}
