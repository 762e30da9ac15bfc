/*
 * Code-behind for the overlay that shows a frozen screenshot of one monitor with a movable
 * magnifier lens over it. It reuses the snipping parts: SnippingShadeVisuals in lens-only mode
 * draws the selection chrome, SnippingSelectionController turns pointer input into selection
 * changes, and SnippingMenuHitRouter dispatches the spotlight and close buttons. The mouse and
 * touch handlers feed the controller and call SyncLens after every move or release, so the lens
 * follows the selection. On Loaded a centred square lens is placed and confirmed; on close both
 * references to the screenshot are dropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Snipping;

namespace CalmeFen.Magnifier;

/// <summary>放大镜覆盖窗口：截屏背景 + 透镜 + 聚光开关。</summary>
public partial class MagnifierOverlayWindow
{
    private readonly SnippingShadeVisuals _shade;
    private readonly MagnifierLensVisuals _lens;
    private readonly SnippingSelectionController _selection;
    private readonly SnippingMenuHitRouter _menuRouter;
    /// <summary>
    /// Tick of the most recent touch-down, passed to IsTouchPromotedMouse so mouse events promoted
    /// from that touch are filtered out.
    /// </summary>
    private long _lastTouchDownTick;
    private bool _spotlightActive;

    public MagnifierOverlayWindow(ImageSource screenshot, MagnifierMonitorInfo monitor)
    {
        InitializeComponent();
        // Sizes and positions the window to the captured monitor before the screenshot is shown.
        MagnifierScreenCapture.ApplyMonitorBounds(this, monitor);
        BackgroundImage.Source = screenshot;

        var overlay = new SnippingOverlayElements
        {
            OverlayCanvas = OverlayCanvas,
            FullDim = FullDim,
            DarkTop = DarkTop,
            DarkBottom = DarkBottom,
            DarkLeft = DarkLeft,
            DarkRight = DarkRight,
            SelectionFrame = SelectionFrame,
            HandleTL = HandleTL,
            HandleTR = HandleTR,
            HandleBL = HandleBL,
            HandleBR = HandleBR,
            ActionMenu = ActionMenu
        };
        _shade = new SnippingShadeVisuals(overlay) { LensOnlyMode = true };
        _lens = new MagnifierLensVisuals(
            _shade,
            LensFill,
            screenshot,
            monitor.DipToPixelX,
            monitor.DipToPixelY);

        // The buttons are registered with the router so canvas-level hit tests can invoke them as
        // well as their Click handlers.
        _menuRouter = new SnippingMenuHitRouter(ActionMenu, Dispatcher);
        _menuRouter.Register(BtnMagnifierSpotlight, ToggleSpotlight);
        _menuRouter.Register(BtnMagnifierClose, CloseByUser);

        // The predicate reports points on the action menu to the controller; a cancel raised by
        // the controller closes the overlay.
        _selection = new SnippingSelectionController(
            _shade,
            point => _menuRouter.IsPointOnMenu(point),
            SnippingTinyDragEmptyBehavior.Cancel);
        _selection.BlankDragMovesSelection = true;
        _selection.EnterConfirmed += OnEnterConfirmed;
        _selection.CancelRequested += CloseByUser;

        RefreshLabels();

        // Layout has run by Loaded, so ActualWidth and ActualHeight are valid for syncing the
        // canvas and sizing the first lens.
        Loaded += (_, _) =>
        {
            _shade.SyncCanvasSize(OverlayCanvas.ActualWidth, OverlayCanvas.ActualHeight);
            Focus();
            Keyboard.Focus(this);
            ToolbarMouseOnlyHover.WireToolbarHost(ActionMenu);
            InitializeDefaultLens();
        };
    }

    private void RefreshLabels()
    {
        BtnMagnifierSpotlightLabel.Text = Localizer.GetString("toolbar.magnifier.spotlight");
        BtnMagnifierCloseLabel.Text = Localizer.GetString("toolbar.magnifier.close");
    }

    private void InitializeDefaultLens()
    {
        // The floor of 1 keeps the size arithmetic finite when the canvas has not been measured.
        double canvasW = Math.Max(1.0, OverlayCanvas.ActualWidth);
        double canvasH = Math.Max(1.0, OverlayCanvas.ActualHeight);
        // The lens is a quarter of the shorter side, clamped to 120..280 DIPs; a 1920x1080 canvas
        // gives 270, 800x600 gives 150, and 400x300 gives 75 raised to 120.
        double lensSize = Math.Min(280.0, Math.Min(canvasW, canvasH) * 0.25);
        lensSize = Math.Max(120.0, lensSize);

        Rect initial = new(
            (canvasW - lensSize) * 0.5,
            (canvasH - lensSize) * 0.5,
            lensSize,
            lensSize);
        _selection.Selection = initial;
        _selection.ShowConfirmed();
        _lens.ApplyLens(initial);
    }

    private void OnEnterConfirmed()
    {
        _lens.ApplyLens(_selection.Selection);
    }

    private void SyncLens()
    {
        _lens.ApplyLens(_selection.Selection);
    }

    private void ToggleSpotlight()
    {
        // Spotlight hides the screenshot background and shows the dim layer; the lens keeps its
        // own brush, so only the lens area still shows the image.
        _spotlightActive = !_spotlightActive;
        BackgroundImage.Visibility = _spotlightActive ? Visibility.Collapsed : Visibility.Visible;
        SpotlightDim.Visibility = _spotlightActive ? Visibility.Visible : Visibility.Collapsed;
        UpdateSpotlightButtonVisual(_spotlightActive);
    }

    private void UpdateSpotlightButtonVisual(bool active)
    {
        if (active)
        {
            BtnMagnifierSpotlight.Tag = "ToolbarSelected";
            // FindResource throws if the brush resource cannot be found.
            BtnMagnifierSpotlight.Background = (Brush)FindResource("ToolbarButtonSelectedBrush");
        }
        else
        {
            BtnMagnifierSpotlight.ClearValue(FrameworkElement.TagProperty);
            BtnMagnifierSpotlight.Background = Brushes.Transparent;
        }
    }

    private void CloseByUser()
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Clears the background and the lens brush so neither keeps the captured bitmap referenced
        // after close.
        BackgroundImage.Source = null;
        _lens.ReleaseCapturedBitmap();
        base.OnClosed(e);
    }

    private void BtnMagnifierSpotlight_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the Click does not bubble further after the toggle.
        e.Handled = true;
        ToggleSpotlight();
    }

    private void BtnMagnifierClose_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        CloseByUser();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            CloseByUser();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        _shade.SyncCanvasSize(OverlayCanvas.ActualWidth, OverlayCanvas.ActualHeight);
        // The lens and menu are re-laid out only in the Confirmed phase; in other phases only the
        // canvas size is synced.
        if (_selection.Phase is SnippingPhase.Confirmed)
            _lens.ApplySelection(_selection.Selection, _selection.Phase, true);
    }

    private void ActionMenu_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_selection.Phase is SnippingPhase.Confirmed)
            _shade.LayoutActionMenu(_selection.Selection);
    }

    private void OverlayCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from a recent touch are swallowed, because the touch handlers have
        // already processed that contact.
        if (SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        Point local = e.GetPosition(OverlayCanvas);
        // During the tunnelling stage a press on the menu is dispatched first by point, then by
        // its source element, before any drag logic sees it.
        if (_menuRouter.TryDispatchAtPoint(local))
        {
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is FrameworkElement src && _menuRouter.TryDispatchMenuSource(src))
            e.Handled = true;
    }

    private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        Point local = e.GetPosition(OverlayCanvas);
        if (_menuRouter.TryDispatchAtPoint(local))
        {
            e.Handled = true;
            return;
        }

        // A press on any point off the menu goes to the selection controller, and the event is
        // always marked handled.
        BeginConfirmPointerDown(local);
        e.Handled = true;
    }

    private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
            return;

        // During a drag each move updates the selection and then redraws the lens from it.
        if (_selection.IsActiveInteraction)
        {
            _selection.OnPointerMove(e.GetPosition(OverlayCanvas));
            SyncLens();
            e.Handled = true;
            return;
        }

        // Outside a drag, moving the pointer only updates the cursor.
        UpdateHoverCursor(e.GetPosition(OverlayCanvas));
    }

    private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        EndConfirmPointerUp(e.GetPosition(OverlayCanvas));
        e.Handled = true;
    }

    private void OverlayCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (e.TouchDevice == null)
            return;

        // Recorded before anything else, so the mouse events that follow from this touch are
        // recognised as promoted.
        _lastTouchDownTick = Environment.TickCount64;
        Point local = e.GetTouchPoint(OverlayCanvas).Position;
        if (_menuRouter.TryDispatchAtPoint(local, e.TouchDevice))
        {
            e.Handled = true;
            return;
        }

        try
        {
            // Capturing keeps touch moves coming to the canvas after the finger leaves it; a
            // failed capture is ignored and the drag still starts.
            e.TouchDevice.Capture(OverlayCanvas);
        }
        catch
        {
        }

        BeginConfirmPointerDown(local);
        e.Handled = true;
    }

    private void OverlayCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (!_selection.IsActiveInteraction)
            return;

        _selection.OnPointerMove(e.GetTouchPoint(OverlayCanvas).Position);
        SyncLens();
        e.Handled = true;
    }

    private void OverlayCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        var device = e.TouchDevice;
        // If the router claims this touch as a menu press, the touch is released and the selection
        // is left alone.
        if (device != null && _menuRouter.TryCompleteTouchUp(device.Id, out _))
        {
            try
            {
                device.Capture(null);
            }
            catch
            {
            }

            e.Handled = true;
            return;
        }

        try
        {
            device?.Capture(null);
        }
        catch
        {
        }

        EndConfirmPointerUp(e.GetTouchPoint(OverlayCanvas).Position);
        e.Handled = true;
    }

    private void BeginConfirmPointerDown(Point local)
    {
        // The mouse is captured only when the controller both started an interaction and asked for
        // capture.
        bool started = _selection.BeginPointerDown(local, false, out bool shouldCapture);
        if (started && shouldCapture)
        {
            try
            {
                OverlayCanvas.CaptureMouse();
            }
            catch
            {
                // 整屏捕获可能已被主线程占用；本地捕获失败不阻止拖框。
            }
        }
    }

    private void EndConfirmPointerUp(Point local)
    {
        // The release is forwarded only while an interaction is active; the mouse capture is
        // released in either case.
        if (_selection.IsActiveInteraction)
        {
            _selection.OnPointerUp(local);
            SyncLens();
        }

        if (OverlayCanvas.IsMouseCaptured)
        {
            try
            {
                OverlayCanvas.ReleaseMouseCapture();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The cursor is an arrow over the menu and SizeAll everywhere else on the canvas.
    /// </summary>
    private void UpdateHoverCursor(Point local)
    {
        if (_menuRouter.IsPointOnMenu(local))
        {
            OverlayCanvas.Cursor = Cursors.Arrow;
            return;
        }

        OverlayCanvas.Cursor = Cursors.SizeAll;
    }
}
