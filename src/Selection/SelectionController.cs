/*
 * Drives the select tool on an ink canvas: mouse, touch and stylus input on a chrome-supplied
 * overlay becomes a lasso, move, corner resize, rotate or two-finger pinch over the selected
 * strokes, page images or page texts. One field, _selectPhase, is the state machine. A press in
 * Idle picks a gesture by hit-testing, in order, the resize corners, the rotate handle and the
 * selection bounds, and otherwise starts a lasso; moves apply incremental deltas and the release
 * commits. Each gesture snapshots at its start and hands before/after lists to the chrome's undo
 * commit calls at the end, unless nothing changed or an inline text edit is active. All visuals,
 * items and undo go through ISelectionChrome.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
#nullable disable

namespace CalmeFen.Selection
{
    /// <summary>
    /// Every handler below reads and writes the same phase, selection lists, snapshots and touch
    /// ids held in these fields. The handlers run from WPF routed input events and a
    /// DispatcherTimer, so they all run on the dispatcher thread of the owner window.
    /// </summary>
    internal sealed class SelectionController
    {
        /// <summary>
        /// Supplies the overlay, frame, handles, menus, canvas and item operations; its members are
        /// read on each use and many are null-checked where used, so a missing visual only skips
        /// its own layout.
        /// </summary>
        private readonly ISelectionChrome _chrome;

        /// <summary>
        /// Minimum side, in pixels, when clamping an oriented page image resize; the shrink guards
        /// treat a side at or below 40.5 (this plus 0.5) as already at the floor.
        /// </summary>
        public const double MinInteractionSizePx = 40;
        /// <summary>
        /// A lasso with fewer than 3 points, or a closed length under 20 px, is treated as a tap.
        /// The 20 px value is also reused as the offset given to duplicated items and strokes.
        /// </summary>
        private const int MinLassoVertexCount = 3;
        private const double MinLassoPathLengthPx = 20;
        /// <summary>
        /// A new lasso sample closer than 2 px to the last one replaces it instead of being
        /// appended, so slow drags don't pile up vertices.
        /// </summary>
        private const double LassoSampleMinDistPx = 2;
        private const double ResizeHandleHitRadiusPx = 16;
        private const double ResizeHandleVisualSizePx = 12;
        private const double SelectionBoundsVisualPaddingPx = 10;
        private const double SelectionMinInteractionSizePx = 40;
        /// <summary>
        /// A first touch inside the selection must travel 8 px from its down point before the
        /// pending pinch-or-move decision turns into a move.
        /// </summary>
        private const double TouchDeferBreakMoveSlopPx = 8;
        /// <summary>
        /// Two taps on the same page text no more than 550 ms apart open it for inline editing.
        /// </summary>
        private const long PageTextDoubleTapMs = 550;
        /// <summary>
        /// A mouse event with no stylus device arriving less than 200 ms after a touch-down is
        /// taken as the system's promoted copy of that touch and is not used to start or drive
        /// gestures.
        /// </summary>
        private const long Win32TouchToMouseMaxMs = 200;
        private const double SelectionMenuGapAboveBottomToolbar = 12;
        /// <summary>
        /// The menu is this wide per visible button (see GetSelectionActionMenuWidth) and one
        /// button tall.
        /// </summary>
        private const double SelectionMenuButtonWidthPx = 64;
        private const double SelectionMenuButtonHeightPx = 56;
        /// <summary>
        /// The rotate handle centre sits 28 px beyond the top edge centre of the frame, and a press
        /// within 14 px of it counts as a hit.
        /// </summary>
        private const double SelectionRotateHandleOffsetPx = 28;
        private const double SelectionRotateHandleHitRadiusPx = 14;
        /// <summary>
        /// The menu keeps 8 px from the frame and must stay at least the rotate hit radius plus 12
        /// px, i.e. 26 px, away from the rotate handle centre.
        /// </summary>
        private const double SelectionMenuGapFromSelectionPx = 8;
        private const double SelectionMenuRotateHandleClearancePx = 12;
        /// <summary>
        /// A press on the colour button less than 400 ms after the panel opened is ignored, so a
        /// single tap that reaches the handler twice cannot open and then close it.
        /// </summary>
        private const long ColorPanelDebounceMs = 400;

        /// <summary>
        /// True between EnterMarqueeSelectToolMode and ExitMarqueeSelectToolMode; every overlay
        /// handler and the window stylus-up handler return early while it is false.
        /// </summary>
        private bool _selectToolActive;
        /// <summary>
        /// Set while the select tool was entered from the pen flyout by a finger. The session
        /// returns to pen mode when its lasso selects nothing or a pen lands outside the selection.
        /// </summary>
        private bool _fingerFlyoutTransientSelectSession;
        /// <summary>
        /// Stylus id whose stylus-up closes the flyout session's lasso in
        /// HandleFingerFlyoutTransientSelectStylusUp; cleared once that lasso completes.
        /// </summary>
        private int? _fingerFlyoutTransientSelectStylusId;
        /// <summary>
        /// Current gesture. TryBeginLassoOrMove refuses to start a new one during the four
        /// single-pointer phases, and UpdateSelectionActionMenu shows the menu only in Idle.
        /// </summary>
        private SelectPhase _selectPhase;
        /// <summary>
        /// Touch id that owns the current single-pointer gesture. Moves and ups from other touches
        /// are swallowed, and mouse moves and ups are ignored while it is set, so promoted mouse
        /// events cannot apply a touch drag twice. Mouse-started gestures leave it null.
        /// </summary>
        private int? _gestureExclusiveTouchId;
        /// <summary>
        /// Pending first touch inside the selection: the 120 ms timer tick or an 8 px move turns it
        /// into a move drag, while a second touch inside the selection before then turns both into
        /// a pinch.
        /// </summary>
        private DispatcherTimer _touchDeferPinchOrMoveTimer;
        private TouchDevice _touchDeferFirstDevice;
        private int? _touchDeferFirstTouchId;
        private Point _touchDeferFirstInk;
        /// <summary>
        /// The two touches driving a pinch; both are captured to the overlay and released by
        /// ClearPinchGestureState.
        /// </summary>
        private TouchDevice _pinchTouch0;
        private TouchDevice _pinchTouch1;
        /// <summary>
        /// Set once any pinch frame changes the scale by more than 1e-4; CommitPinchResize records
        /// undo only when it is set.
        /// </summary>
        private bool _pinchGestureChanged;
        /// <summary>
        /// Before-snapshots for image and text gestures; each is null when that kind is not
        /// selected or once the gesture has been committed or dropped.
        /// </summary>
        private List<PageImageItem> _pageImagesSnapshotBefore;
        private List<PageTextItem> _pageTextsSnapshotBefore;
        /// <summary>
        /// Move origin and the total offset already applied, so ApplyMoveDelta applies only the new
        /// increment each frame.
        /// </summary>
        private Point _moveStartInk;
        private Point _moveAccumInk;
        /// <summary>
        /// Stroke snapshot for a move; used only when the selection holds strokes and no images or
        /// texts.
        /// </summary>
        private List<Stroke> _moveSnapshotBefore;
        /// <summary>
        /// Touch captured for the current gesture; released and cleared when the gesture ends.
        /// </summary>
        private TouchDevice _selectionTouchDevice;
        /// <summary>
        /// Fixed point for pinch scaling and rotation, set when the gesture starts and also used to
        /// rotate the frozen frame.
        /// </summary>
        private Point _resizePivotInk;
        /// <summary>
        /// The corner being dragged; also chooses the sign flips in ApplyResizeDelta and the
        /// mapping when cast to SelectionResizeCorner.
        /// </summary>
        private ResizeCorner _resizeCorner;
        /// <summary>
        /// _resizeAnchorInk is the fixed corner opposite the dragged one. The two start points let
        /// GetEffectiveResizeDragInk move the dragged corner by the pointer's displacement instead
        /// of snapping the corner to the pointer.
        /// </summary>
        private Point _resizeAnchorInk;
        private Point _resizePointerStartInk;
        private Point _resizeDragCornerAtStartInk;
        /// <summary>
        /// Set once a resize frame changes a size or scale beyond its tolerance; CommitResizeDrag
        /// records undo only when it is set.
        /// </summary>
        private bool _resizeChanged;
        /// <summary>
        /// State for resizing a single page image along its own rotated axes; start sizes are the
        /// bounds the 0.05 to 50 scale clamp is measured from.
        /// </summary>
        private bool _pageImageOrientedResizeActive;
        private PageImageItem _pageImageOrientedResizeTarget;
        private double _pageImageOrientedResizeStartW;
        private double _pageImageOrientedResizeStartH;
        /// <summary>
        /// Same idea for a single page text, with the starting font size kept so the chrome can
        /// scale the font with the box.
        /// </summary>
        private bool _pageTextOrientedResizeActive;
        private PageTextItem _pageTextOrientedResizeTarget;
        private double _pageTextOrientedResizeStartW;
        private double _pageTextOrientedResizeStartH;
        private double _pageTextOrientedResizeStartFontSize;
        private List<Stroke> _resizeSnapshotBefore;
        /// <summary>
        /// Pointer angle around the pivot at rotate start and the angle already applied, both in
        /// radians, so each frame rotates only by the new difference.
        /// </summary>
        private double _rotateStartAngleRad;
        private double _rotateAccumAngleRad;
        private List<Stroke> _rotateSnapshotBefore;
        /// <summary>
        /// True during a rotate drag; makes the single-item corner lookup return corners even at
        /// angle 0 so the frame follows the turn. The angle feeds UpdateRotateVisualOverlay.
        /// </summary>
        private bool _selectionVisualRotationActive;
        private double _rotateVisualCurrentAngleRad;
        /// <summary>
        /// Guards against adding the window-level stylus-up handler twice; the handler delegate is
        /// kept so the same instance is used.
        /// </summary>
        private bool _selectionWindowStylusUpHooked;
        private StylusEventHandler _selectionWindowPreviewStylusUpHandler;
        /// <summary>
        /// Set once the overlay events are wired; AttachOverlay returns at once when it is true.
        /// </summary>
        private bool _overlayAttached;
        /// <summary>
        /// Time in TickCount64 milliseconds of the last tap on a page text, paired with
        /// _lastPageTextTapId for the double-tap test.
        /// </summary>
        private long _lastPageTextTapTick;
        /// <summary>
        /// Time of the last overlay touch-down, compared against the 200 ms window to spot promoted
        /// mouse events.
        /// </summary>
        private long _lastTouchDownTick;
        private bool _copyDragActive;
        /// <summary>
        /// Time the colour panel opened, in DateTime ticks, used for the 400 ms toggle debounce.
        /// </summary>
        private long _colorPanelOpenedTick;
        /// <summary>
        /// Finger distance at the previous pinch frame, the divisor for the next ratio; kept at
        /// least 0.01 so it never becomes zero.
        /// </summary>
        private double _pinchLastFingerDistance = 1;
        /// <summary>
        /// Lasso vertices in canvas coordinates; the first point is the press point and a short
        /// list is read back as a tap position.
        /// </summary>
        private readonly List<Point> _lassoPoints = new List<Point>();
        /// <summary>
        /// The three selection lists; images and texts take priority over strokes in bounds,
        /// transforms and snapshots when both are present.
        /// </summary>
        private readonly List<Stroke> _selectedStrokes = new List<Stroke>();
        private readonly List<PageImageItem> _selectedPageImages = new List<PageImageItem>();
        private readonly List<PageTextItem> _selectedPageTexts = new List<PageTextItem>();
        /// <summary>
        /// Frame size at resize start and the last applied scale. Starting at 1 keeps the relative
        /// factors defined: with sx 1.2 on the first frame and 1.5 on the next, strokes are scaled
        /// by 1.2 and then by 1.25.
        /// </summary>
        private double _resizeOrigWidth = 1;
        private double _resizeOrigHeight = 1;
        private double _resizeLastSx = 1;
        private double _resizeLastSy = 1;
        /// <summary>
        /// Padded union bounds frozen at rotate start for multi-item or stroke rotations;
        /// Rect.Empty when a single image or text is rotating or no rotation is active.
        /// </summary>
        private Rect _rotateVisualFrozenRect = Rect.Empty;
        /// <summary>
        /// Id of the text that received the last tap; Guid.Empty after a double tap so a third tap
        /// starts a new pair.
        /// </summary>
        private Guid _lastPageTextTapId = Guid.Empty;

        /// <summary>
        /// Wires the overlay handlers now if the owner window is loaded, or on its first Loaded
        /// event otherwise.
        /// </summary>
        public SelectionController(ISelectionChrome chrome)
        {
            _chrome = chrome;
            ScheduleAttachOverlay();
        }

        public bool IsActive => _selectToolActive;

        /// <summary>
        /// True only for the drags that change content; a lasso in progress does not count.
        /// </summary>
        public bool IsTransformGestureActive =>
            _selectPhase is SelectPhase.MoveDrag
                or SelectPhase.ResizeDrag
                or SelectPhase.RotateDrag
                or SelectPhase.PinchResize;

        public IReadOnlyList<Stroke> SelectedStrokes => _selectedStrokes;

        public IReadOnlyList<PageImageItem> SelectedPageImages => _selectedPageImages;

        public IReadOnlyList<PageTextItem> SelectedPageTexts => _selectedPageTexts;

        /// <summary>
        /// Replaces only the text list, skipping null entries; a null argument leaves it empty. The
        /// frame and menu are not refreshed here.
        /// </summary>
        public void ReplaceSelectedTexts(IReadOnlyList<PageTextItem> items)
        {
            _selectedPageTexts.Clear();
            if (items == null)
            {
                return;
            }

            foreach (PageTextItem it in items)
            {
                if (it != null)
                {
                    _selectedPageTexts.Add(it);
                }
            }
        }

        public bool IsPageTextSelected(PageTextItem item)
        {
            return item != null && _selectedPageTexts.Contains(item);
        }

        public bool HasStrokeSelection => _selectedStrokes.Count > 0;

        public bool HasImageSelection => _selectedPageImages.Count > 0;

        public bool HasTextSelection => _selectedPageTexts.Count > 0;

        public bool HasAnySelection => HasStrokeSelection || HasImageSelection || HasTextSelection;

        /// <summary>
        /// Drops every selection, snapshot and in-flight gesture without any undo commit and hides
        /// the selection visuals; the select tool itself stays active.
        /// </summary>
        public void ClearSelectionAfterCanvasReplace()
        {
            // Called first so an open inline text editor does not commit into items the canvas
            // replacement has made stale.
            _chrome.AbortInlinePageTextEditUi();
            _selectedStrokes.Clear();
            _selectedPageImages.Clear();
            _selectedPageTexts.Clear();
            _selectPhase = SelectPhase.Idle;
            _lassoPoints.Clear();
            _moveSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            _selectionTouchDevice = null;
            _resizeSnapshotBefore = null;
            ResetResizeDragState();
            _rotateSnapshotBefore = null;
            _rotateAccumAngleRad = 0;
            CancelTouchDeferPinchOrMove();
            ClearPinchGestureState();
            _gestureExclusiveTouchId = null;
            ClearSelectionUi();
        }

    /// <summary>
    /// Clears per-drag resize bookkeeping. Corner, anchor, start points and original sizes are not
    /// reset here because TryBeginLassoOrMove sets them again for every resize.
    /// </summary>
    private void ResetResizeDragState()
    {
        _resizeLastSx = 1;
        _resizeLastSy = 1;
        _resizeChanged = false;
        _pageImageOrientedResizeActive = false;
        _pageImageOrientedResizeTarget = null;
        _pageImageOrientedResizeStartW = _pageImageOrientedResizeStartH = 0;
        _pageTextOrientedResizeActive = false;
        _pageTextOrientedResizeTarget = null;
        _pageTextOrientedResizeStartW = _pageTextOrientedResizeStartH = 0;
        _pageTextOrientedResizeStartFontSize = 0;
    }

    /// <summary>
    /// Attaches now when the owner is loaded; otherwise the Loaded handler removes itself before
    /// attaching, so it runs once.
    /// </summary>
    private void ScheduleAttachOverlay()
    {
        if (_chrome.Owner.IsLoaded)
        {
            AttachOverlay();
            return;
        }

        // Declared before assignment so the lambda can refer to itself when unsubscribing.
        RoutedEventHandler onLoaded = null;
        onLoaded = (_, _) =>
        {
            _chrome.Owner.Loaded -= onLoaded;
            AttachOverlay();
        };
        _chrome.Owner.Loaded += onLoaded;
    }

    private void AttachOverlay()
    {
        if (_overlayAttached)
        {
            return;
        }

        // With no overlay the method returns without setting _overlayAttached, so nothing is
        // wired.
        if (_chrome.Overlay == null)
        {
            return;
        }

        _overlayAttached = true;
        // Preview (tunnelling) events, so the overlay sees input before the elements beneath it.
        _chrome.Overlay.PreviewStylusDown += SelectionOverlay_PreviewStylusDown;
        _chrome.Overlay.PreviewMouseLeftButtonDown += SelectionOverlay_PreviewMouseLeftButtonDown;
        _chrome.Overlay.PreviewMouseMove += SelectionOverlay_PreviewMouseMove;
        _chrome.Overlay.PreviewMouseLeftButtonUp += SelectionOverlay_PreviewMouseLeftButtonUp;
        _chrome.Overlay.PreviewTouchDown += SelectionOverlay_PreviewTouchDown;
        _chrome.Overlay.PreviewTouchMove += SelectionOverlay_PreviewTouchMove;
        _chrome.Overlay.PreviewTouchUp += SelectionOverlay_PreviewTouchUp;
        if (!_selectionWindowStylusUpHooked)
        {
            _selectionWindowStylusUpHooked = true;
            _selectionWindowPreviewStylusUpHandler ??= OnSelectionWindowPreviewStylusUp;
            // Registered on the owner window with handledEventsToo set to true, so a touch
            // stylus-up still reaches OnSelectionWindowPreviewStylusUp after other handlers mark
            // it handled.
            _chrome.Owner.AddHandler(UIElement.PreviewStylusUpEvent, _selectionWindowPreviewStylusUpHandler, true);
        }

        if (_chrome.ActionMenu != null)
        {
            ToolbarMouseOnlyHover.WireToolbarHost(_chrome.ActionMenu);
        }

        // Hooked on the owner window so Escape is seen even while the inline text box has keyboard
        // focus.
        _chrome.Owner.PreviewKeyDown += OnInlineEditPreviewKeyDown;
    }

    /// <summary>
    /// Escape during inline text editing calls CommitInlinePageTextEdit(false) and consumes the
    /// key; other keys and states pass through untouched.
    /// </summary>
    private void OnInlineEditPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_chrome.IsInlinePageTextEditActive)
        {
            return;
        }
        if (e.Key != Key.Escape)
        {
            return;
        }
        e.Handled = true;
        _chrome.CommitInlinePageTextEdit(false);
    }

    /// <summary>
    /// Backstop for finger lifts seen at window level: it finishes a single-pointer gesture only
    /// when this touch id owns it, and only outside a flyout session.
    /// </summary>
    private void OnSelectionWindowPreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null || e.StylusDevice == null)
        {
            return;
        }

        TabletDevice td = e.StylusDevice.TabletDevice;
        if (td == null || td.Type != TabletDeviceType.Touch)
        {
            return;
        }

        // A flyout session closes its lasso through HandleFingerFlyoutTransientSelectStylusUp
        // instead.
        if (_fingerFlyoutTransientSelectSession)
        {
            return;
        }

        if (!IsSinglePointerSelectPhase(_selectPhase))
        {
            return;
        }

        if (!_gestureExclusiveTouchId.HasValue || _gestureExclusiveTouchId.Value != e.StylusDevice.Id)
        {
            return;
        }

        // The overlay's touch-up handler may reach CompleteSelectionGestureOnDigitizerUp for the
        // same lift; the second call then finds the phase Idle and only releases capture. A null
        // point finishes the lasso with the points collected so far.
        CompleteSelectionGestureOnDigitizerUp(
            e.StylusDevice.Id,
            TryInkPointFromStylus(e, out Point p) ? p : null);
    }

    /// <summary>
    /// Highlights the menu button under a press; sources outside the action menu, including the
    /// colour panel, get no highlight.
    /// </summary>
    private void TrySetSelectionMenuPressHighlight(DependencyObject source)
    {
        if (source is null || _chrome.ActionMenu is null)
        {
            return;
        }

        if (!IsDescendantOf(source, _chrome.ActionMenu))
        {
            return;
        }

        Button btn = FindAncestorOrSelf<Button>(source);
        if (btn is not null)
        {
            ClickGuard.SetPressHighlight(btn);
        }
    }

    /// <summary>
    /// For a touch, placing the inline edit caret comes first and consumes the press. For a pen
    /// landing outside a flyout selection, the session is ended and the press consumed; anything
    /// else passes on to the mouse and touch handlers.
    /// </summary>
    private void SelectionOverlay_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        if (e.StylusDevice is { TabletDevice.Type: TabletDeviceType.Touch } &&
            _chrome.TryPlaceInlineEditCaretAtInkPoint(e.GetPosition(_chrome.InkCanvas)))
        {
            e.Handled = true;
            return;
        }

        if (!ShouldDismissFingerFlyoutTransientSelectOnPenDownOutside(e.StylusDevice, e.GetPosition(_chrome.InkCanvas)))
        {
            return;
        }

        TryExitFingerFlyoutTransientSelectAfterGestureEnded();
        e.Handled = true;
    }

    /// <summary>
    /// The 120 ms timer is created once and reused for every deferral.
    /// </summary>
    private void EnsureTouchDeferTimer()
    {
        if (_touchDeferPinchOrMoveTimer != null)
        {
            return;
        }

        _touchDeferPinchOrMoveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _touchDeferPinchOrMoveTimer.Tick += OnTouchDeferPinchOrMoveTimerTick;
    }

    /// <summary>
    /// Fires once per deferral because it stops itself first. If the first touch is still pending,
    /// not lifted or promoted to a pinch, and the tool is idle, it becomes a move drag from the
    /// finger's current position.
    /// </summary>
    private void OnTouchDeferPinchOrMoveTimerTick(object sender, EventArgs e)
    {
        StopTouchDeferTimerOnly();
        if (!_selectToolActive || _selectPhase != SelectPhase.Idle || _chrome.InkCanvas == null)
        {
            return;
        }

        if (_touchDeferFirstDevice == null)
        {
            return;
        }

        if (_chrome.IsInlinePageTextEditActive)
        {
            return;
        }

        Point pInk = _touchDeferFirstDevice.GetTouchPoint(_chrome.InkCanvas).Position;
        BeginMoveDragWithTouch(pInk, _touchDeferFirstDevice);
        _touchDeferFirstDevice = null;
        _touchDeferFirstTouchId = null;
    }

    /// <summary>
    /// Stopping before Start restarts the full 120 ms window for a new first touch.
    /// </summary>
    private void StartTouchDeferPinchOrMove()
    {
        EnsureTouchDeferTimer();
        StopTouchDeferTimerOnly();
        _touchDeferPinchOrMoveTimer.Start();
    }

    private void StopTouchDeferTimerOnly()
    {
        if (_touchDeferPinchOrMoveTimer != null && _touchDeferPinchOrMoveTimer.IsEnabled)
        {
            _touchDeferPinchOrMoveTimer.Stop();
        }
    }

    /// <summary>取消触摸延迟判定（移动或捏合）。</summary>
    private void CancelTouchDeferPinchOrMove()
    {
        // Forgets the pending first touch without starting anything; a lift of that touch ends
        // here, so a plain tap inside the selection moves nothing.
        StopTouchDeferTimerOnly();
        _touchDeferFirstDevice = null;
        _touchDeferFirstTouchId = null;
    }

    /// <summary>
    /// Capture release can throw InvalidOperationException for a device that is no longer active;
    /// it is ignored so the rest of the reset still runs.
    /// </summary>
    private void ClearPinchGestureState()
    {
        try { _pinchTouch0?.Capture(null); } catch (InvalidOperationException) { }
        try { _pinchTouch1?.Capture(null); } catch (InvalidOperationException) { }
        _pinchTouch0 = null;
        _pinchTouch1 = null;
        _pinchLastFingerDistance = 1;
        _pinchGestureChanged = false;
    }

    /// <summary>
    /// Turns the pending first touch into a move drag owned by that touch id. It does nothing with
    /// no selection or while an inline edit is active, which leaves the deferral state in place.
    /// </summary>
    private void BeginMoveDragWithTouch(Point pInk, TouchDevice td)
    {
        if (_chrome.InkCanvas is null || !HasAnySelection)
        {
            return;
        }

        if (_chrome.IsInlinePageTextEditActive)
        {
            return;
        }

        StopTouchDeferTimerOnly();
        _touchDeferFirstDevice = null;
        _touchDeferFirstTouchId = null;

        BeginSelectionMoveSnapshot();
        _moveStartInk = pInk;
        _moveAccumInk = new Point(0, 0);
        _selectPhase = SelectPhase.MoveDrag;
        _gestureExclusiveTouchId = td.Id;
        _selectionTouchDevice = td;
        try { td.Capture(_chrome.Overlay); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Starts a pinch around the centre of the interaction bounds. The exclusive touch id is
    /// cleared because two touches drive the gesture, and each is captured so their moves keep
    /// arriving.
    /// </summary>
    private void BeginPinchResize(TouchDevice d0, TouchDevice d1, Point p0, Point p1)
    {
        if (_chrome.InkCanvas is null || _chrome.Overlay is null || !HasAnySelection)
        {
            return;
        }

        CancelTouchDeferPinchOrMove();
        _pinchGestureChanged = false;
        BeginSelectionResizeSnapshot();

        Rect u = GetSelectionInteractionBounds(GetSelectionUnionBounds());
        _resizePivotInk = GetRectCenter(u);
        // Seeds the ratio divisor; two fingers landing on one spot still give 0.01 rather than
        // zero.
        _pinchLastFingerDistance = Math.Max(0.01, (p0 - p1).Length);
        _pinchTouch0 = d0;
        _pinchTouch1 = d1;
        _selectPhase = SelectPhase.PinchResize;
        _gestureExclusiveTouchId = null;
        try { d0.Capture(_chrome.Overlay); } catch (InvalidOperationException) { }
        try { d1.Capture(_chrome.Overlay); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Scales by the change in finger distance since the last frame. Example: last distance 100,
    /// now 120 gives ratio 1.2 about the pivot and stores 120; next 110 gives 110/120, about 0.917.
    /// </summary>
    private void ApplyPinchScaleFromTwoPoints(Point p0, Point p1)
    {
        if (!HasAnySelection)
        {
            return;
        }

        const double minOrOut = 0.01;
        double cDist = (p0 - p1).Length;
        cDist = Math.Max(minOrOut, cDist);
        double ratio = cDist / _pinchLastFingerDistance;
        // Near-identical frames return before the stored distance is updated, so slow pinches
        // still accumulate against the old distance.
        if (Math.Abs(ratio - 1.0) < 1e-6)
        {
            return;
        }

        // Shrinking stops once every selected image, or every selected text, is at its minimum,
        // while growing is still allowed.
        if (HasImageSelection && ratio < 1.0 && AreAllSelectedPageImagesAtMinInteractionSize())
        {
            return;
        }
        if (HasTextSelection && ratio < 1.0 && AreAllSelectedPageTextsAtMinInteractionSize())
        {
            return;
        }

        if (Math.Abs(ratio - 1.0) > 1e-4)
        {
            _pinchGestureChanged = true;
        }

        _pinchLastFingerDistance = cDist;
        // Images and texts are scaled through the chrome and strokes only when neither is
        // selected. The lasso collects strokes only when no image or text was caught, so the two
        // kinds don't come together from it.
        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                _chrome.ScalePageImagesAt(_selectedPageImages, ratio, ratio, _resizePivotInk);
                _chrome.SyncSelectedPageImageVisuals();
            }

            if (HasTextSelection)
            {
                _chrome.ScalePageTextsAt(_selectedPageTexts, ratio, ratio, _resizePivotInk);
                foreach (PageTextItem pt in _selectedPageTexts)
                {
                    // After scaling, each text box is refitted to its content before the visuals
                    // are synced.
                    _chrome.FitPageTextItemToContent(pt);
                }

                _chrome.SyncSelectedPageTextVisuals();
            }
        }
        else
        {
            Matrix m = Matrix.Identity;
            m.ScaleAt(ratio, ratio, _resizePivotInk.X, _resizePivotInk.Y);
            foreach (Stroke s in _selectedStrokes)
            {
                // The false argument leaves the stylus tip unscaled, so stroke thickness stays the
                // same while the path scales.
                s.Transform(m, false);
            }
        }

        // If the scale calls leave the union centre off the pivot, the difference is translated
        // back so the selection stays centred under the pinch.
        Rect u = GetSelectionUnionBounds();
        if (!u.IsEmpty)
        {
            Point c = GetRectCenter(u);
            Vector v = _resizePivotInk - c;
            if (v.Length > 1e-4)
            {
                if (HasImageSelection || HasTextSelection)
                {
                    if (HasImageSelection)
                    {
                        _chrome.TranslatePageImages(_selectedPageImages, v.X, v.Y);
                        _chrome.SyncSelectedPageImageVisuals();
                    }
                    if (HasTextSelection)
                    {
                        _chrome.TranslatePageTexts(_selectedPageTexts, v.X, v.Y);
                        _chrome.SyncSelectedPageTextVisuals();
                    }
                }
                else
                {
                    var tr = Matrix.Identity;
                    tr.Translate(v.X, v.Y);
                    foreach (Stroke strk in _selectedStrokes)
                    {
                        strk.Transform(tr, false);
                    }
                }
            }
        }

        UpdateSelectionBoundsVisual();
        // Keeps an open inline edit box positioned over the item as it scales.
        _chrome.SyncInlineEditBoxToItem();
    }

    /// <summary>
    /// Ends a pinch and records undo only if the scale actually changed.
    /// </summary>
    private void CommitPinchResize()
    {
        // Read before ClearPinchGestureState, which resets the flag.
        bool changed = _pinchGestureChanged;
        ClearPinchGestureState();
        _selectPhase = SelectPhase.Idle;

        if (!changed)
        {
            _resizeSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            EndInlineEditPointerGesture();
            return;
        }

        // While inline editing, the change stays but the snapshots are dropped without recording
        // undo.
        if (_chrome.IsInlinePageTextEditActive)
        {
            _resizeSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            TryNudgeSelectionBackIfFullyOutsideCanvas();
            EndInlineEditPointerGesture();
            UpdateSelectionBoundsVisual();
            return;
        }

        // The nudge runs before the after-snapshot, so it is part of the same undo step.
        TryNudgeSelectionBackIfFullyOutsideCanvas();

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection && _pageImagesSnapshotBefore is not null)
            {
                var after = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(_pageImagesSnapshotBefore, after);
            }

            _pageImagesSnapshotBefore = null;
            if (HasTextSelection && _pageTextsSnapshotBefore is not null)
            {
                var afterT = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(_pageTextsSnapshotBefore, afterT);
            }

            _pageTextsSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            return;
        }

        if (_chrome.InkCanvas is null || _resizeSnapshotBefore is null)
        {
            _resizeSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            return;
        }

        var stAfterPinch = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(_resizeSnapshotBefore, stAfterPinch);
        _resizeSnapshotBefore = null;
        UpdateSelectionBoundsVisual();
    }

    /// <summary>
    /// True when the point is inside the padded frame but not on a corner handle. The rotate handle
    /// lies outside the frame, 14 to 42 px above its top edge, so it does not count here.
    /// </summary>
    private bool HitTestSelectionInteriorForPinch(Point pInk)
    {
        if (!HasAnySelection)
        {
            return false;
        }

        return !HitTestResizeHandle(pInk) && HitTestSelectionBounds(pInk);
    }

    /// <summary>工具栏「套索选择」：进入选择工具并清空当前选区。</summary>
    public void EnterMarqueeSelectToolMode(bool closePenFlyout = true)
    {
        // Commits any inline edit, leaves the other tools and resets all selection and gesture
        // state; calling it while already active therefore also clears the current selection.
        _chrome.CommitInlinePageTextEdit(accept: true);
        _fingerFlyoutTransientSelectSession = false;
        _fingerFlyoutTransientSelectStylusId = null;
        _chrome.ExitShapeToolMode();
        _chrome.ExitEraserToolMode();
        _chrome.ExitLaserForToolbarTool();
        if (closePenFlyout && !_chrome.IsPenFlyoutPinned)
        {
            _chrome.SetPenFlyoutOpen(false);
        }
        _selectToolActive = true;
        _selectPhase = SelectPhase.Idle;
        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        _lassoPoints.Clear();
        _moveSnapshotBefore = null;
        _pageImagesSnapshotBefore = null;
        _pageTextsSnapshotBefore = null;
        _resizeSnapshotBefore = null;
        ResetResizeDragState();
        _rotateSnapshotBefore = null;
        _rotateAccumAngleRad = 0;
        CancelTouchDeferPinchOrMove();
        ClearPinchGestureState();
        _gestureExclusiveTouchId = null;
        ClearSelectionUi();
        // The canvas is set to EditingMode.None so it neither inks nor selects by itself while the
        // overlay handles input.
        _chrome.SetInkAdapterSelectToolMode(true);
        if (_chrome.InkCanvas != null)
        {
            _chrome.InkCanvas.EditingMode = InkCanvasEditingMode.None;
        }

        _chrome.SetSelectButtonSelected(true);
        _chrome.SetPenButtonSelected(false);
        if (_chrome.Overlay != null)
        {
            // The overlay is made visible and hit-testable so its preview handlers receive input.
            _chrome.Overlay.Visibility = Visibility.Visible;
            _chrome.Overlay.IsHitTestVisible = true;
        }

        _chrome.AbortWetInk();
        _chrome.AbandonBloomGesture();
    }

    /// <summary>导入 PDF 等原子创建页内图层后，直接选中多张贴图（不落墨笔线选）。</summary>
    public void SelectPageImagesAfterExternalInsert(IReadOnlyList<PageImageItem> items)
    {
        // Ignores empty input. Otherwise it enters the select tool, which clears everything, then
        // selects the non-null items; if all were null the tool stays active with an empty
        // selection.
        if (items is null || items.Count == 0)
        {
            return;
        }

        EnterMarqueeSelectToolMode(closePenFlyout: true);
        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        foreach (PageImageItem it in items)
        {
            if (it is not null)
            {
                _selectedPageImages.Add(it);
            }
        }

        if (!HasImageSelection)
        {
            return;
        }

        _selectPhase = SelectPhase.Idle;
        _lassoPoints.Clear();
        // Draws the frame, handles and menu for the new selection.
        UpdateSelectionBoundsVisual();
    }

    /// <summary>导入 PDF 等原子创建后，直接选中多张文字图层。</summary>
    public void SelectPageTextsAfterExternalInsert(IReadOnlyList<PageTextItem> items)
    {
        // Same flow as the image version, for texts.
        if (items is null || items.Count == 0)
        {
            return;
        }

        EnterMarqueeSelectToolMode(closePenFlyout: true);
        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        foreach (PageTextItem it in items)
        {
            if (it is not null)
            {
                _selectedPageTexts.Add(it);
            }
        }

        if (!HasTextSelection)
        {
            return;
        }

        _selectPhase = SelectPhase.Idle;
        _lassoPoints.Clear();
        UpdateSelectionBoundsVisual();
    }

    /// <summary>图形绘制提交后直接选中连笔。</summary>
    public void SelectStrokesAfterShapeDraw(IReadOnlyList<Stroke> strokes)
    {
        // Same flow, selecting the given strokes.
        if (strokes is null || strokes.Count == 0)
        {
            return;
        }

        EnterMarqueeSelectToolMode(closePenFlyout: true);
        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        foreach (Stroke s in strokes)
        {
            if (s is not null)
            {
                _selectedStrokes.Add(s);
            }
        }

        if (!HasStrokeSelection)
        {
            return;
        }

        _selectPhase = SelectPhase.Idle;
        _lassoPoints.Clear();
        UpdateSelectionBoundsVisual();
    }

    /// <summary>
    /// 画笔飞窗独占指向下（手指）：进入透明选中，尝试落套索或对已有选区落笔以移动。
    /// </summary>
    public void HandlePenFlyoutFingerSelectStylusDown(Point pInk, int stylusId)
    {
        // closePenFlyout is false so the flyout stays open. The press then starts a lasso or a
        // move at the touch point, asking for mouse capture rather than touch capture.
        EnterMarqueeSelectToolMode(closePenFlyout: false);
        _fingerFlyoutTransientSelectSession = true;
        _fingerFlyoutTransientSelectStylusId = stylusId;
        TryBeginLassoOrMove(pInk, true, null);
    }

    /// <summary>
    /// Ends a flyout session: leaves the select tool, which clears the selection, and selects the
    /// pen button again.
    /// </summary>
    private void TryExitFingerFlyoutTransientSelectAfterGestureEnded()
    {
        if (!_fingerFlyoutTransientSelectSession)
        {
            return;
        }

        _fingerFlyoutTransientSelectSession = false;
        _fingerFlyoutTransientSelectStylusId = null;
        ExitMarqueeSelectToolMode();
        _chrome.SetPenButtonSelected(true);
    }

    /// <summary>
    /// The stylus id is cleared in every case; the session ends only when the lasso selected
    /// nothing, otherwise the selection stays until a pen lands outside it.
    /// </summary>
    private void OnFingerFlyoutTransientLassoStrokeCompleted()
    {
        _fingerFlyoutTransientSelectStylusId = null;
        if (!_fingerFlyoutTransientSelectSession)
        {
            return;
        }

        if (_selectedStrokes.Count == 0 && _selectedPageImages.Count == 0 && _selectedPageTexts.Count == 0)
        {
            TryExitFingerFlyoutTransientSelectAfterGestureEnded();
        }
    }

    /// <summary>
    /// True only for a real pen (TabletDeviceType.Stylus) in a flyout session with a selection,
    /// landing off the corners, rotate handle and frame. Mouse and finger presses never dismiss,
    /// since a null or touch stylus fails the pattern.
    /// </summary>
    private bool ShouldDismissFingerFlyoutTransientSelectOnPenDownOutside(StylusDevice stylus, Point pInk)
    {
        if (!_fingerFlyoutTransientSelectSession || !HasAnySelection)
        {
            return false;
        }

        if (stylus is not { TabletDevice.Type: TabletDeviceType.Stylus })
        {
            return false;
        }

        if (HitTestResizeHandle(pInk) || HitTestRotateHandle(pInk) || HitTestSelectionBounds(pInk))
        {
            return false;
        }

        return true;
    }

    /// <summary>落笔落在透明选框外时收殻，避免霓虹框残留（与套索结束后行为一致）。返回 true 表示本次输入已被消费。</summary>
    public bool TryDismissFingerFlyoutTransientSelectOnPenDownOutside(StylusDownEventArgs e)
    {
        // Public entry for callers that see the pen down first; the true result tells them the
        // press was consumed.
        if (_chrome.InkCanvas == null)
        {
            return false;
        }

        if (!ShouldDismissFingerFlyoutTransientSelectOnPenDownOutside(e.StylusDevice, e.GetPosition(_chrome.InkCanvas)))
        {
            return false;
        }

        TryExitFingerFlyoutTransientSelectAfterGestureEnded();
        return true;
    }

    /// <summary>飞窗透明选中时落笔不应再走墨，收笔统一套索闭合。</summary>
    public bool HandleFingerFlyoutTransientSelectStylusUp(StylusEventArgs e)
    {
        // Returns true only when this stylus closed the session's lasso. If the session began a
        // move or resize instead, it returns false and the stylus id stays set.
        if (!_fingerFlyoutTransientSelectSession
            || !_fingerFlyoutTransientSelectStylusId.HasValue
            || _fingerFlyoutTransientSelectStylusId.Value != e.StylusDevice.Id)
        {
            return false;
        }

        if (_chrome.InkCanvas != null && _selectPhase == SelectPhase.LassoSelect)
        {
            Point p = e.GetPosition(_chrome.InkCanvas);
            AppendLassoPoint(p);
            EndLassoSelect();
            OnFingerFlyoutTransientLassoStrokeCompleted();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Leaving while pinching commits the pinch, so its undo is recorded. Other drags only release
    /// capture; their changes stay applied and their snapshots are dropped without an undo commit.
    /// </summary>
    public void ExitMarqueeSelectToolMode()
    {
        if (!_selectToolActive)
        {
            return;
        }

        _chrome.CommitInlinePageTextEdit(accept: true);
        _fingerFlyoutTransientSelectSession = false;
        _fingerFlyoutTransientSelectStylusId = null;
        _selectToolActive = false;
        CancelTouchDeferPinchOrMove();
        _gestureExclusiveTouchId = null;
        // CommitPinchResize runs after _selectToolActive is false, so the menu refresh inside it
        // keeps the menu hidden.
        if (_selectPhase == SelectPhase.PinchResize)
        {
            CommitPinchResize();
        }
        else
        {
            ReleaseSelectionPointerCapture();
        }

        ClearPinchGestureState();
        _selectPhase = SelectPhase.Idle;
        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        _lassoPoints.Clear();
        _moveSnapshotBefore = null;
        _pageImagesSnapshotBefore = null;
        _pageTextsSnapshotBefore = null;
        _resizeSnapshotBefore = null;
        ResetResizeDragState();
        _rotateSnapshotBefore = null;
        _rotateAccumAngleRad = 0;
        ClearSelectionUi();
        // The ink adapter leaves select mode and the overlay stops taking input, handing the
        // canvas back to the other tools.
        _chrome.SetInkAdapterSelectToolMode(false);
        if (_chrome.Overlay != null)
        {
            _chrome.Overlay.Visibility = Visibility.Collapsed;
            _chrome.Overlay.IsHitTestVisible = false;
        }

        if (_chrome.ActionMenu != null)
        {
            _chrome.ActionMenu.Visibility = Visibility.Collapsed;
        }

        if (_chrome.ColorPanel != null)
        {
            _chrome.ColorPanel.Visibility = Visibility.Collapsed;
        }

        _chrome.SetSelectButtonSelected(false);
    }

    /// <summary>
    /// Hides the lasso, frame, handles, menu and colour panel. Point collections are replaced with
    /// empty ones so stale shapes can't reappear when shown again.
    /// </summary>
    private void ClearSelectionUi()
    {
        if (_chrome.LassoPolyline != null)
        {
            _chrome.LassoPolyline.Visibility = Visibility.Collapsed;
            _chrome.LassoPolyline.Points = new PointCollection();
        }

        if (_chrome.BoundsRect != null)
        {
            _chrome.BoundsRect.Visibility = Visibility.Collapsed;
        }

        if (_chrome.BoundsRotatedPolyline != null)
        {
            _chrome.BoundsRotatedPolyline.Visibility = Visibility.Collapsed;
            _chrome.BoundsRotatedPolyline.Points = new PointCollection();
        }

        HideResizeHandles();
        if (_chrome.ActionMenu != null)
        {
            _chrome.ActionMenu.Visibility = Visibility.Collapsed;
        }

        if (_chrome.ColorPanel != null)
        {
            _chrome.ColorPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Also clears the rotated frame polyline, because the handles and that frame are drawn
    /// together for rotated items.
    /// </summary>
    private void HideResizeHandles()
    {
        if (_chrome.HandleTL != null)
        {
            _chrome.HandleTL.Visibility = Visibility.Collapsed;
        }

        if (_chrome.HandleTR != null)
        {
            _chrome.HandleTR.Visibility = Visibility.Collapsed;
        }

        if (_chrome.HandleBL != null)
        {
            _chrome.HandleBL.Visibility = Visibility.Collapsed;
        }

        if (_chrome.HandleBR != null)
        {
            _chrome.HandleBR.Visibility = Visibility.Collapsed;
        }

        if (_chrome.RotateStem != null)
        {
            _chrome.RotateStem.Visibility = Visibility.Collapsed;
        }

        if (_chrome.HandleRotate != null)
        {
            _chrome.HandleRotate.Visibility = Visibility.Collapsed;
        }

        if (_chrome.BoundsRotatedPolyline != null)
        {
            _chrome.BoundsRotatedPolyline.Visibility = Visibility.Collapsed;
            _chrome.BoundsRotatedPolyline.Points = new PointCollection();
        }
    }

    /// <summary>
    /// Centres each 12 px handle on a corner of the padded frame, using a half size of 6. Example:
    /// frame (100,100,200,80) puts the stem from (200,100) up to the rotate centre (200,72).
    /// </summary>
    private void LayoutResizeHandles(Rect vr)
    {
        const double half = 6;
        LayoutPlaceHandle(_chrome.HandleTL, vr.Left, vr.Top, half);
        LayoutPlaceHandle(_chrome.HandleTR, vr.Right, vr.Top, half);
        LayoutPlaceHandle(_chrome.HandleBL, vr.Left, vr.Bottom, half);
        LayoutPlaceHandle(_chrome.HandleBR, vr.Right, vr.Bottom, half);

        Point topCenter = new(vr.Left + vr.Width * 0.5, vr.Top);
        Point rotCenter = new(topCenter.X, topCenter.Y - SelectionRotateHandleOffsetPx);
        if (_chrome.RotateStem is not null)
        {
            _chrome.RotateStem.X1 = topCenter.X;
            _chrome.RotateStem.Y1 = topCenter.Y;
            _chrome.RotateStem.X2 = rotCenter.X;
            _chrome.RotateStem.Y2 = rotCenter.Y;
            _chrome.RotateStem.Visibility = Visibility.Visible;
        }

        if (_chrome.HandleRotate is not null)
        {
            double rotHalf = _chrome.HandleRotate.Width * 0.5;
            Canvas.SetLeft(_chrome.HandleRotate, rotCenter.X - rotHalf);
            Canvas.SetTop(_chrome.HandleRotate, rotCenter.Y - rotHalf);
            _chrome.HandleRotate.Visibility = Visibility.Visible;
        }
    }

    /// <summary>将四角手柄放在任意四边形角点上（用于页内图片旋转时的轴对齐框替代）。</summary>
    private void LayoutResizeHandlesAtCorners(
        Point tl,
        Point tr,
        Point br,
        Point bl,
        Point topEdgeCenter,
        Point rotatePivot)
    {
        // Places the corner handles on the given quad corners, which may be rotated.
        LayoutHandleAtPoint(_chrome.HandleTL, tl);
        LayoutHandleAtPoint(_chrome.HandleTR, tr);
        LayoutHandleAtPoint(_chrome.HandleBL, bl);
        LayoutHandleAtPoint(_chrome.HandleBR, br);

        // The rotate handle goes 28 px past the top edge centre along the direction from the
        // pivot, so it stays outside when the box is turned. Example: pivot (0,0), top centre
        // (0,-50) gives (0,-78). The 1e-6 floor avoids dividing by zero if the two points
        // coincide.
        Vector outward = topEdgeCenter - rotatePivot;
        double oLen = Math.Max(1e-6, outward.Length);
        Point rotCenter = topEdgeCenter + new Vector(
            outward.X / oLen * SelectionRotateHandleOffsetPx,
            outward.Y / oLen * SelectionRotateHandleOffsetPx);
        if (_chrome.RotateStem is not null)
        {
            _chrome.RotateStem.X1 = topEdgeCenter.X;
            _chrome.RotateStem.Y1 = topEdgeCenter.Y;
            _chrome.RotateStem.X2 = rotCenter.X;
            _chrome.RotateStem.Y2 = rotCenter.Y;
            _chrome.RotateStem.Visibility = Visibility.Visible;
        }

        if (_chrome.HandleRotate is not null)
        {
            double half = _chrome.HandleRotate.Width * 0.5;
            Canvas.SetLeft(_chrome.HandleRotate, rotCenter.X - half);
            Canvas.SetTop(_chrome.HandleRotate, rotCenter.Y - half);
            _chrome.HandleRotate.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Rotates a point about the pivot. With y pointing down, a positive angle turns clockwise on
    /// screen: (10,0) about (0,0) by π/2 gives (0,10).
    /// </summary>
    private static Point RotatePoint(Point p, Point pivot, double angleRad)
    {
        double ca = Math.Cos(angleRad);
        double sa = Math.Sin(angleRad);
        double dx = p.X - pivot.X;
        double dy = p.Y - pivot.Y;
        return new Point(
            pivot.X + dx * ca - dy * sa,
            pivot.Y + dx * sa + dy * ca);
    }

    /// <summary>
    /// During a multi-item or stroke rotation, the frame frozen at the start is drawn turned by the
    /// applied angle. Recomputing axis-aligned bounds instead would grow and shrink as the content
    /// turns.
    /// </summary>
    private void UpdateRotateVisualOverlay(double angleRad)
    {
        if (_chrome.BoundsRotatedPolyline is null || _rotateVisualFrozenRect.IsEmpty)
        {
            return;
        }

        Point tl = RotatePoint(new Point(_rotateVisualFrozenRect.Left, _rotateVisualFrozenRect.Top), _resizePivotInk, angleRad);
        Point tr = RotatePoint(new Point(_rotateVisualFrozenRect.Right, _rotateVisualFrozenRect.Top), _resizePivotInk, angleRad);
        Point br = RotatePoint(new Point(_rotateVisualFrozenRect.Right, _rotateVisualFrozenRect.Bottom), _resizePivotInk, angleRad);
        Point bl = RotatePoint(new Point(_rotateVisualFrozenRect.Left, _rotateVisualFrozenRect.Bottom), _resizePivotInk, angleRad);
        PointCollection pc = new()
        {
            tl,
            tr,
            br,
            bl,
            tl,
        };
        _chrome.BoundsRotatedPolyline.Points = pc;
        _chrome.BoundsRotatedPolyline.Visibility = Visibility.Visible;
        if (_chrome.BoundsRect is not null)
        {
            _chrome.BoundsRect.Visibility = Visibility.Collapsed;
        }

        // The midpoint of the rotated top edge seeds the rotate handle position, pushed outward
        // from the pivot.
        Point tgtCenter = new((tl.X + tr.X) * 0.5, (tl.Y + tr.Y) * 0.5);
        LayoutResizeHandlesAtCorners(tl, tr, br, bl, tgtCenter, _resizePivotInk);
    }

    private static Point GetRectCenter(Rect r)
    {
        return new Point(r.Left + r.Width * 0.5, r.Top + r.Height * 0.5);
    }

    /// <summary>页内图片选择框/手柄的视觉距离要与 Bounds 的命中区一致：把最小交互尺寸预留加回去。</summary>
    private void GetPageImageOrientedVisualCorners(
        PageImageItem item,
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl)
    {
        // Insets passed to GetOrientedCorners: the side's shortfall below 40 is split over both
        // ends plus the 10 px visual padding. Example: width 20 gives (40-20)*0.5+10 = 20, while
        // width 100 gives 10.
        const double minIx = 40;
        const double vis = 10;
        double insetX = Math.Max(0, minIx - item.Width) * 0.5 + vis;
        double insetY = Math.Max(0, minIx - item.Height) * 0.5 + vis;
        item.GetOrientedCorners(out tl, out tr, out br, out bl, insetX, insetY);
    }

    private void GetPageTextOrientedVisualCorners(
        PageTextItem item,
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl)
    {
        // Same inset rule as the image version, so text frames line up with their axis-aligned hit
        // area.
        const double minIx = 40;
        const double vis = 10;
        double insetX = Math.Max(0, minIx - item.Width) * 0.5 + vis;
        double insetY = Math.Max(0, minIx - item.Height) * 0.5 + vis;
        item.GetOrientedCorners(out tl, out tr, out br, out bl, insetX, insetY);
    }

    private bool TryGetSingleOrientedPageImage(
        out PageImageItem item,
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl)
    {
        // Returns true only for a lone image with nothing else selected. An unrotated image
        // (|angle| under 0.01°) falls back to the axis-aligned frame, except during a rotate drag,
        // where corners are needed even at 0° so the frame follows the turn.
        item = null;
        tl = tr = br = bl = default;
        if (HasTextSelection || HasStrokeSelection)
        {
            return false;
        }

        if (!HasImageSelection || _selectedPageImages.Count != 1)
        {
            return false;
        }

        PageImageItem item0 = _selectedPageImages[0];
        item = item0;
        bool rotVisual = _selectPhase == SelectPhase.RotateDrag && _selectionVisualRotationActive;
        if (Math.Abs(item0.AngleDegrees) < 0.01 && !rotVisual)
        {
            return false;
        }

        GetPageImageOrientedVisualCorners(item0, out tl, out tr, out br, out bl);
        return true;
    }

    private bool TryGetSingleOrientedPageText(
        out PageTextItem item,
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl)
    {
        // Same rules as the image version, for a lone page text.
        item = null;
        tl = tr = br = bl = default;
        if (HasImageSelection || HasStrokeSelection)
        {
            return false;
        }

        if (!HasTextSelection || _selectedPageTexts.Count != 1)
        {
            return false;
        }

        PageTextItem item0 = _selectedPageTexts[0];
        item = item0;
        bool rotVisual = _selectPhase == SelectPhase.RotateDrag && _selectionVisualRotationActive;
        if (Math.Abs(item0.AngleDegrees) < 0.01 && !rotVisual)
        {
            return false;
        }

        GetPageTextOrientedVisualCorners(item0, out tl, out tr, out br, out bl);
        return true;
    }

    /// <summary>若选区为单张旋转的贴图或文本，返回与轴对齐 Bounds 一致的任意四角与旋转中心；否则 false。</summary>
    private bool TryGetSingleOrientedSelectionCorners(
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl,
        out Point pivot)
    {
        // Image is checked before text, but the two helpers can't both succeed, since each rejects
        // a selection containing the other kind. The pivot is the item's centre.
        tl = tr = br = bl = pivot = default;
        if (TryGetSingleOrientedPageImage(out PageImageItem im, out tl, out tr, out br, out bl))
        {
            pivot = new Point(im.CenterX, im.CenterY);
            return true;
        }

        if (TryGetSingleOrientedPageText(out PageTextItem tx, out tl, out tr, out br, out bl))
        {
            pivot = new Point(tx.CenterX, tx.CenterY);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps the dragged corner to its point on the quad; any other value falls back to the centre
    /// of the tl–br rectangle.
    /// </summary>
    private static Point GetOrientedCorner(ResizeCorner corner, Point tl, Point tr, Point br, Point bl)
    {
        return corner switch
        {
            ResizeCorner.TL => tl,
            ResizeCorner.TR => tr,
            ResizeCorner.BR => br,
            ResizeCorner.BL => bl,
            _ => GetRectCenter(new Rect(tl, br)),
        };
    }

    /// <summary>
    /// Returns the diagonally opposite quad corner, used as the fixed anchor of an oriented resize.
    /// </summary>
    private static Point GetOrientedOppositeCorner(ResizeCorner corner, Point tl, Point tr, Point br, Point bl)
    {
        return corner switch
        {
            ResizeCorner.TL => br,
            ResizeCorner.TR => bl,
            ResizeCorner.BR => tl,
            ResizeCorner.BL => tr,
            _ => GetRectCenter(new Rect(tl, br)),
        };
    }

    public bool HitTestResizeHandle(Point pInk)
    {
        return TryHitTestResizeCorner(pInk, out _);
    }

    /// <summary>
    /// Picks the nearest corner within 16 px; 256 is that radius squared. Because the test is
    /// &lt;=, a point equally close to two corners goes to the later one in the list. With no hit
    /// the result is false and the corner stays BR.
    /// </summary>
    private bool TryHitTestResizeCorner(Point pInk, out ResizeCorner corner)
    {
        corner = ResizeCorner.BR;
        if (!HasAnySelection)
        {
            return false;
        }

        double bestSquared = 256;
        bool found = false;
        if (TryGetSingleOrientedSelectionCorners(out Point tlS, out Point trS, out Point brS, out Point blS, out _))
        {
            foreach (var (r, c) in new[]
                     {
                         (ResizeCorner.TL, tlS),
                         (ResizeCorner.TR, trS),
                         (ResizeCorner.BL, blS),
                         (ResizeCorner.BR, brS),
                     })
            {
                Vector v = pInk - c;
                double d2 = v.X * v.X + v.Y * v.Y;
                if (d2 <= bestSquared)
                {
                    bestSquared = d2;
                    corner = r;
                    found = true;
                }
            }

            return found;
        }

        // Axis-aligned selections test the corners of the padded frame, which is where
        // LayoutResizeHandles draws the handles.
        Rect u = GetSelectionUnionBounds();
        if (u.IsEmpty)
        {
            return false;
        }

        Rect vr = GetVisualBounds(u);
        foreach (var (r, c) in new[]
                 {
                     (ResizeCorner.TL, new Point(vr.Left, vr.Top)),
                     (ResizeCorner.TR, new Point(vr.Right, vr.Top)),
                     (ResizeCorner.BL, new Point(vr.Left, vr.Bottom)),
                     (ResizeCorner.BR, new Point(vr.Right, vr.Bottom)),
                 })
        {
            Vector v = pInk - c;
            double d2 = v.X * v.X + v.Y * v.Y;
            if (d2 <= bestSquared)
            {
                bestSquared = d2;
                corner = r;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Opposite corner of an axis-aligned rect, used as the fixed anchor of a plain resize.
    /// </summary>
    private static Point GetOppositeCorner(ResizeCorner corner, Rect uw)
    {
        return corner switch
        {
            ResizeCorner.TL => new Point(uw.Right, uw.Bottom),
            ResizeCorner.TR => new Point(uw.Left, uw.Bottom),
            ResizeCorner.BL => new Point(uw.Right, uw.Top),
            ResizeCorner.BR => new Point(uw.Left, uw.Top),
            _ => GetRectCenter(uw),
        };
    }

    /// <summary>
    /// Same corner of an axis-aligned rect; used for the drag start point and, with OppositeOf, to
    /// find where the anchor corner ended up.
    /// </summary>
    private static Point GetSameCorner(ResizeCorner corner, Rect uw)
    {
        return corner switch
        {
            ResizeCorner.TL => new Point(uw.Left, uw.Top),
            ResizeCorner.TR => new Point(uw.Right, uw.Top),
            ResizeCorner.BL => new Point(uw.Left, uw.Bottom),
            ResizeCorner.BR => new Point(uw.Right, uw.Bottom),
            _ => GetRectCenter(uw),
        };
    }

    /// <summary>
    /// Mirrors the handle layout: 28 px beyond the top edge centre, outward from the pivot for a
    /// rotated single item. It requires a visible frame, so no rotate hit exists while the frame is
    /// hidden.
    /// </summary>
    private bool TryGetSelectionRotateHandleInkCenter(out Point center)
    {
        center = default;
        if (!HasAnySelection || !HasVisibleSelectionBounds())
        {
            return false;
        }

        if (TryGetSingleOrientedSelectionCorners(out Point tlS, out Point trS, out Point blS, out Point brS, out Point pv))
        {
            Point tgt = new((tlS.X + trS.X) * 0.5, (tlS.Y + trS.Y) * 0.5);
            Vector outv = tgt - pv;
            double len = Math.Max(1e-6, outv.Length);
            center = tgt + new Vector(
                outv.X / len * SelectionRotateHandleOffsetPx,
                outv.Y / len * SelectionRotateHandleOffsetPx);
            return true;
        }

        Rect u = GetSelectionUnionBounds();
        if (u.IsEmpty)
        {
            return false;
        }

        Rect vr = GetVisualBounds(u);
        Point topEdgeCenter = new(vr.Left + vr.Width * 0.5, vr.Top);
        center = new Point(topEdgeCenter.X, topEdgeCenter.Y - SelectionRotateHandleOffsetPx);
        return true;
    }

    public bool HitTestRotateHandle(Point pInk)
    {
        if (!TryGetSelectionRotateHandleInkCenter(out Point center))
        {
            return false;
        }

        double dist = (pInk - center).Length;
        return dist <= SelectionRotateHandleHitRadiusPx;
    }

    /// <summary>
    /// Zero when the point is inside or on the rect, else the straight-line gap; e.g. (0,0) to a
    /// rect whose top-left is (3,4) gives 5.
    /// </summary>
    private static double DistancePointToRect(Point p, Rect r)
    {
        double dx = 0;
        if (p.X < r.Left)
        {
            dx = r.Left - p.X;
        }
        else if (p.X > r.Right)
        {
            dx = p.X - r.Right;
        }

        double dy = 0;
        if (p.Y < r.Top)
        {
            dy = r.Top - p.Y;
        }
        else if (p.Y > r.Bottom)
        {
            dy = p.Y - r.Bottom;
        }

        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Axis-aligned box around a possibly rotated quad, used to place the menu beside a rotated
    /// single item.
    /// </summary>
    private static Rect GetQuadAxisBounds(Point tl, Point tr, Point br, Point bl)
    {
        double minX = Math.Min(Math.Min(tl.X, tr.X), Math.Min(br.X, bl.X));
        double maxX = Math.Max(Math.Max(tl.X, tr.X), Math.Max(br.X, bl.X));
        double minY = Math.Min(Math.Min(tl.Y, tr.Y), Math.Min(br.Y, bl.Y));
        double maxY = Math.Max(Math.Max(tl.Y, tr.Y), Math.Max(br.Y, bl.Y));
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    private bool SelectionMenuRectConflictsRotateHandle(Rect menuRect)
    {
        if (!TryGetSelectionRotateHandleInkCenter(out Point rotCenter))
        {
            return false;
        }

        // The menu rect must stay 26 px from the rotate handle centre, leaving 12 px beyond the
        // handle's hit radius.
        double minClear = SelectionRotateHandleHitRadiusPx + SelectionMenuRotateHandleClearancePx;
        return DistancePointToRect(rotCenter, menuRect) < minClear;
    }

    /// <summary>
    /// Tries below the frame and then above it, each with horizontal shifts of 0, ±72, ±144 and
    /// ±216 px, and takes the first spot at least 4 px from the top, ending above maxMenuBottom and
    /// clear of the rotate handle. Example: frame bottom 500 gives top 508; with height 56 and
    /// limit 550 that ends at 564, so the spots above are tried.
    /// </summary>
    private bool TryPickSelectionActionMenuPlacement(
        Rect placementBounds,
        double menuW,
        double menuH,
        double canvasW,
        double maxMenuBottom,
        out bool menuBelow,
        out double menuTop,
        out double menuLeft)
    {
        menuBelow = true;
        menuTop = placementBounds.Bottom + SelectionMenuGapFromSelectionPx;
        double centerX = placementBounds.Left + placementBounds.Width * 0.5;
        menuLeft = Math.Max(4, Math.Min(centerX - menuW / 2, canvasW - menuW - 4));

        double[] xOffsets =
        {
            0,
            -72,
            72,
            -144,
            144,
            -216,
            216,
        };

        var vertical = new[]
        {
            (below: true, top: placementBounds.Bottom + SelectionMenuGapFromSelectionPx),
            (below: false, top: placementBounds.Top - SelectionMenuGapFromSelectionPx - menuH),
        };

        foreach (var v in vertical)
        {
            bool belowCandidate = v.below;
            double topCandidate = v.top;
            foreach (double dx in xOffsets)
            {
                // Keeps 4 px from both canvas sides; if the canvas is narrower than the menu, the
                // Max wins and the left edge sits at 4.
                double l = Math.Max(4, Math.Min(menuLeft + dx, canvasW - menuW - 4));
                if (topCandidate < 4)
                {
                    continue;
                }

                if (topCandidate + menuH > maxMenuBottom)
                {
                    continue;
                }

                var r = new Rect(l, topCandidate, menuW, menuH);
                if (SelectionMenuRectConflictsRotateHandle(r))
                {
                    continue;
                }

                menuBelow = belowCandidate;
                menuTop = topCandidate;
                menuLeft = l;
                return true;
            }
        }

        // Fallback when no spot fits: the centred spot below, lifted if needed so it ends above
        // maxMenuBottom but not above 4. The false result is not read by the caller.
        if (menuTop + menuH > maxMenuBottom)
        {
            menuTop = Math.Max(4, maxMenuBottom - menuH);
        }

        return false;
    }

    private Point InkPointFromMouse(MouseEventArgs e)
    {
        return e.GetPosition(_chrome.InkCanvas);
    }

    private Point InkPointFromTouch(TouchEventArgs e)
    {
        return e.GetTouchPoint(_chrome.InkCanvas).Position;
    }

    /// <summary>
    /// Maps the touch to canvas coordinates. If that throws ArgumentOutOfRangeException, it retries
    /// through the element holding capture, mapping that local point up to the canvas; false when
    /// both fail.
    /// </summary>
    private bool TryInkPointFromTouch(TouchEventArgs e, out Point pInk)
    {
        pInk = default;
        if (_chrome.InkCanvas is null)
        {
            return false;
        }

        try
        {
            pInk = e.GetTouchPoint(_chrome.InkCanvas).Position;
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
        }

        if (e.TouchDevice?.Captured is UIElement cap)
        {
            try
            {
                pInk = cap.TransformToAncestor(_chrome.InkCanvas).Transform(e.GetTouchPoint(cap).Position);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Same fallback chain as the touch version, for stylus events.
    /// </summary>
    private bool TryInkPointFromStylus(StylusEventArgs e, out Point pInk)
    {
        pInk = default;
        if (_chrome.InkCanvas is null || e.StylusDevice is null)
        {
            return false;
        }

        try
        {
            pInk = e.GetPosition(_chrome.InkCanvas);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
        }

        if (e.StylusDevice.Captured is UIElement cap)
        {
            try
            {
                pInk = cap.TransformToAncestor(_chrome.InkCanvas).Transform(e.GetPosition(cap));
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Ends the single-pointer gesture for a lifted touch or stylus. Pinches end in the touch-up
    /// handler instead. A pending first touch that lifts only cancels its deferral, so a tap inside
    /// the selection does nothing here.
    /// </summary>
    private void CompleteSelectionGestureOnDigitizerUp(int contactId, Point? pInk)
    {
        ClickGuard.ClearPressHighlight();
        if (_selectPhase == SelectPhase.PinchResize)
        {
            return;
        }

        if (_touchDeferFirstTouchId == contactId)
        {
            CancelTouchDeferPinchOrMove();
            return;
        }

        // Only the owning touch may finish a drag or lasso. Mouse-started gestures have no owner
        // id, so no finger lift can end them.
        if (_selectPhase is SelectPhase.LassoSelect or SelectPhase.MoveDrag or SelectPhase.ResizeDrag or SelectPhase.RotateDrag
            && _gestureExclusiveTouchId != contactId)
        {
            return;
        }

        if (_selectPhase == SelectPhase.LassoSelect)
        {
            if (pInk is Point p2)
            {
                AppendLassoPoint(p2);
            }

            EndLassoSelect();
            OnFingerFlyoutTransientLassoStrokeCompleted();
        }
        else if (_selectPhase == SelectPhase.MoveDrag)
        {
            CommitMoveDrag();
        }
        else if (_selectPhase == SelectPhase.ResizeDrag)
        {
            CommitResizeDrag();
        }
        else if (_selectPhase == SelectPhase.RotateDrag)
        {
            CommitRotateDrag();
        }

        try
        {
            // Releases the gesture's touch capture, even when it belongs to another contact, but
            // clears the field only for the lifted contact.
            _selectionTouchDevice?.Capture(null);
        }
        catch (InvalidOperationException)
        {
        }

        if (_selectionTouchDevice?.Id == contactId)
        {
            _selectionTouchDevice = null;
        }
    }

    /// <summary>
    /// Walks up the visual tree; the element itself counts as its own descendant.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        if (ancestor is null || child is null)
        {
            return false;
        }

        for (DependencyObject? p = child; p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ink-space bounds of a visible canvas child from Canvas.Left/Top, with NaN taken as 0. The
    /// element is measured when it has not yet been laid out, and a zero size gives false.
    /// </summary>
    private static bool TryGetCanvasChildInkBounds(FrameworkElement? element, out Rect inkBounds)
    {
        inkBounds = Rect.Empty;
        if (element is null || element.Visibility != Visibility.Visible)
        {
            return false;
        }

        double left = Canvas.GetLeft(element);
        double top = Canvas.GetTop(element);
        if (double.IsNaN(left))
        {
            left = 0;
        }

        if (double.IsNaN(top))
        {
            top = 0;
        }

        double w;
        double h;
        if (element.ActualWidth > 0 && element.ActualHeight > 0)
        {
            w = element.ActualWidth;
            h = element.ActualHeight;
        }
        else
        {
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            w = element.DesiredSize.Width;
            h = element.DesiredSize.Height;
        }

        if (w <= 0 || h <= 0)
        {
            return false;
        }

        inkBounds = new Rect(left, top, w, h);
        return true;
    }

    /// <summary>
    /// True when the point lies inside the visible action menu or colour panel.
    /// </summary>
    private bool IsInkPointOverVisibleSelectionMenu(Point pInk)
    {
        return (TryGetCanvasChildInkBounds(_chrome.ActionMenu, out Rect a) && a.Contains(pInk))
            || (TryGetCanvasChildInkBounds(_chrome.ColorPanel, out Rect b) && b.Contains(pInk));
    }

    /// <summary>
    /// The rotate handle is tested first so a menu placed nearby cannot take a press meant for it;
    /// the menus are then hit-tested by position rather than by the event source.
    /// </summary>
    private bool TryDispatchSelectionMenuHitAtInkPoint(Point pInk, TouchDevice? touchDevice = null)
    {
        if (HitTestRotateHandle(pInk))
        {
            return false;
        }

        if (TryDispatchSelectionMenuHitAtInkPointForBorder(_chrome.ActionMenu, pInk, touchDevice))
        {
            return true;
        }

        if (TryDispatchSelectionMenuHitAtInkPointForBorder(_chrome.ColorPanel, pInk, touchDevice))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true whenever the point lies within the menu bounds, even if the hit test finds no
    /// element, so presses on menu padding are consumed instead of starting a lasso.
    /// </summary>
    private bool TryDispatchSelectionMenuHitAtInkPointForBorder(
        FrameworkElement? menu,
        Point pInk,
        TouchDevice? touchDevice)
    {
        if (!TryGetCanvasChildInkBounds(menu, out Rect inkR) || !inkR.Contains(pInk))
        {
            return false;
        }

        Point menuLocal = new(
            pInk.X - inkR.Left,
            pInk.Y - inkR.Top);
        // The local point subtracts only the menu's canvas offset, so it assumes no render
        // transform on the menu.
        DependencyObject? visualHit = VisualTreeHelper.HitTest(menu!, menuLocal)?.VisualHit;
        if (visualHit is not null)
        {
            FrameworkElement? target = FindAncestorOrSelf<FrameworkElement>(visualHit);
            if (target is not null)
            {
                TrySetSelectionMenuPressHighlight(target);
                DispatchSelectionMenuHit(target, touchDevice);
                return true;
            }
        }

        return true;
    }

    /// <summary>
    /// The one-pointer gestures; PinchResize and Idle are excluded.
    /// </summary>
    private static bool IsSinglePointerSelectPhase(SelectPhase phase)
    {
        return phase is SelectPhase.LassoSelect
            or SelectPhase.MoveDrag
            or SelectPhase.ResizeDrag
            or SelectPhase.RotateDrag;
    }

    /// <summary>
    /// Order matters: touch-promoted presses, then the inline edit box, then the rotate handle,
    /// then menus, then a pending touch, then pen dismissal, and finally a new lasso, move, resize
    /// or rotate.
    /// </summary>
    private void SelectionOverlay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        bool isExplicitTouch = e.StylusDevice is { TabletDevice.Type: TabletDeviceType.Touch };
        // The unchecked subtraction avoids an overflow exception. Example: a touch-down at t and a
        // stylus-less mouse press at t+150 ms gives 150, under 200, so the press is treated as
        // that touch.
        bool isOsInjectedTouch =
            isExplicitTouch
            || (e.StylusDevice == null && unchecked(Environment.TickCount64 - _lastTouchDownTick) < Win32TouchToMouseMaxMs);

        Point pInk = InkPointFromMouse(e);
        if (isOsInjectedTouch)
        {
            // Promoted presses only try to place the inline edit caret and are consumed, leaving
            // gestures to the touch handlers.
            if (!_chrome.IsInlineEditTouchSelectActive)
            {
                _chrome.TryPlaceInlineEditCaretAtInkPoint(pInk);
            }

            e.Handled = true;
            return;
        }

        // Presses inside the inline edit box go to the box unless they hit a corner or rotate
        // handle.
        if (_chrome.IsInlinePageTextEditActive
            && e.OriginalSource is DependencyObject srcEdit
            && _chrome.IsPointerOnInlineEditBox(srcEdit))
        {
            if (!HitTestResizeHandle(pInk) && !HitTestRotateHandle(pInk))
            {
                return;
            }
        }

        // The rotate handle is tested before the menus so a rotation still starts when the menu
        // lies close to it.
        if (HasAnySelection && _selectPhase == SelectPhase.Idle && HitTestRotateHandle(pInk))
        {
            if (TryBeginLassoOrMove(pInk, true, null))
            {
                e.Handled = true;
                return;
            }
        }

        if (TryDispatchSelectionMenuHitAtInkPoint(pInk, null))
        {
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is FrameworkElement fe && (IsDescendantOf(fe, _chrome.ActionMenu) || IsDescendantOf(fe, _chrome.ColorPanel)))
        {
            if (HitTestRotateHandle(pInk))
            {
                if (TryBeginLassoOrMove(pInk, true, null))
                {
                    e.Handled = true;
                    return;
                }
            }

            TrySetSelectionMenuPressHighlight(fe);
            DispatchSelectionMenuHit(fe);
            e.Handled = true;
            return;
        }

        // While a first touch is pending, a mouse press is left unhandled and starts nothing.
        if (_selectPhase == SelectPhase.Idle && _touchDeferFirstTouchId != null)
        {
            return;
        }

        Point pInkDesktop = InkPointFromMouse(e);
        if (ShouldDismissFingerFlyoutTransientSelectOnPenDownOutside(e.StylusDevice, pInkDesktop))
        {
            TryExitFingerFlyoutTransientSelectAfterGestureEnded();
            e.Handled = true;
            return;
        }

        if (TryBeginLassoOrMove(pInkDesktop, true, null))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Routes mouse moves by phase while the left button is down. Touch-owned gestures ignore the
    /// mouse, and a pinch swallows all mouse moves.
    /// </summary>
    private void SelectionOverlay_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        Point p = InkPointFromMouse(e);
        if (_selectPhase == SelectPhase.LassoSelect && e.LeftButton == MouseButtonState.Pressed)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            AppendLassoPoint(p);
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.MoveDrag && e.LeftButton == MouseButtonState.Pressed)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            ApplyMoveDelta(p);
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.ResizeDrag && e.LeftButton == MouseButtonState.Pressed)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            ApplyResizeDelta(p);
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.RotateDrag && e.LeftButton == MouseButtonState.Pressed)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            ApplyRotateDelta(p);
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.PinchResize)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The release commits whichever mouse-owned gesture is running. Touch-promoted releases are
    /// consumed so they can't end a touch gesture.
    /// </summary>
    private void SelectionOverlay_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        // Menu presses leave the phase Idle, so their button highlight is cleared here.
        if (_selectPhase == SelectPhase.Idle)
        {
            ClickGuard.ClearPressHighlight();
        }

        bool isExplicitTouch = e.StylusDevice is { TabletDevice.Type: TabletDeviceType.Touch };
        bool isOsInjectedTouch =
            isExplicitTouch
            || (e.StylusDevice == null && unchecked(Environment.TickCount64 - _lastTouchDownTick) < Win32TouchToMouseMaxMs);

        if (isOsInjectedTouch)
        {
            e.Handled = true;
            return;
        }

        Point p = InkPointFromMouse(e);
        if (_selectPhase == SelectPhase.LassoSelect)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            AppendLassoPoint(p);
            EndLassoSelect();
            OnFingerFlyoutTransientLassoStrokeCompleted();
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.MoveDrag)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            CommitMoveDrag();
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.ResizeDrag)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            CommitResizeDrag();
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.RotateDrag)
        {
            if (_gestureExclusiveTouchId.HasValue)
            {
                return;
            }

            CommitRotateDrag();
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.PinchResize)
        {
            e.Handled = true;
        }
        else if (_chrome.IsInlinePageTextEditActive)
        {
            return;
        }
        else
        {
            // Other idle releases are consumed so the canvas below does not react.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Records the touch time for the promoted-mouse filter, then tries inline text selection, the
    /// rotate handle, the menus, the second-finger pinch and finally a new gesture.
    /// </summary>
    private void SelectionOverlay_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        var td = e.TouchDevice;
        if (td == null)
        {
            return;
        }

        Point pInk = InkPointFromTouch(e);
        _lastTouchDownTick = Environment.TickCount64;
        if (_chrome.TryBeginInlineEditTouchSelect(pInk, td.Id))
        {
            // The bare catch ignores any capture failure; the inline selection still proceeds.
            try { td.Capture(_chrome.Overlay); } catch { }
            e.Handled = true;
            return;
        }

        if (HasAnySelection && _selectPhase == SelectPhase.Idle && HitTestRotateHandle(pInk))
        {
            if (TryBeginLassoOrMove(pInk, false, td))
            {
                e.Handled = true;
                return;
            }
        }

        if (TryDispatchSelectionMenuHitAtInkPoint(pInk, td))
        {
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is FrameworkElement fe && (IsDescendantOf(fe, _chrome.ActionMenu) || IsDescendantOf(fe, _chrome.ColorPanel)))
        {
            if (HitTestRotateHandle(pInk))
            {
                if (TryBeginLassoOrMove(pInk, false, td))
                {
                    e.Handled = true;
                    return;
                }
            }

            TrySetSelectionMenuPressHighlight(fe);
            DispatchSelectionMenuHit(fe, td);
            e.Handled = true;
            return;
        }

        // Extra fingers during a lasso, move or resize are swallowed. A second finger during a
        // rotate also ends up handled, after TryBeginLassoOrMove refuses it.
        if (_selectPhase == SelectPhase.LassoSelect || _selectPhase == SelectPhase.MoveDrag || _selectPhase == SelectPhase.ResizeDrag)
        {
            if (!_gestureExclusiveTouchId.HasValue || _gestureExclusiveTouchId.Value != td.Id)
            {
                e.Handled = true;
                return;
            }
        }

        // Example: finger A lands inside the selection and is deferred; within 120 ms finger B
        // lands inside the selection too, so a pinch starts from A's current position and B's.
        if (_selectPhase == SelectPhase.Idle
            && _touchDeferFirstDevice != null
            && _touchDeferFirstTouchId.HasValue
            && _touchDeferFirstTouchId.Value != td.Id
            && HitTestSelectionInteriorForPinch(pInk)
            && HasAnySelection)
        {
            TouchDevice d0 = _touchDeferFirstDevice;
            Point p0 = d0.GetTouchPoint(_chrome.InkCanvas).Position;
            CancelTouchDeferPinchOrMove();
            BeginPinchResize(d0, td, p0, pInk);
            e.Handled = true;
            return;
        }

        if (TryBeginLassoOrMove(pInk, false, td))
        {
            e.Handled = true;
            return;
        }

        if (IsSinglePointerSelectPhase(_selectPhase))
        {
            e.Handled = true;
        }
    }

    private void SelectionOverlay_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        // Inline edit touch selection gets first claim on every move.
        var td = e.TouchDevice;
        Point pInk = InkPointFromTouch(e);
        if (_chrome.TryUpdateInlineEditTouchSelect(pInk, td.Id))
        {
            e.Handled = true;
            return;
        }

        // Only the two pinch fingers drive it, and both positions are read fresh each frame.
        if (_selectPhase == SelectPhase.PinchResize)
        {
            if (td != _pinchTouch0 && td != _pinchTouch1)
            {
                e.Handled = true;
                return;
            }

            if (_pinchTouch0 == null || _pinchTouch1 == null || _chrome.InkCanvas == null)
            {
                e.Handled = true;
                return;
            }

            Point p0 = _pinchTouch0.GetTouchPoint(_chrome.InkCanvas).Position;
            Point p1 = _pinchTouch1.GetTouchPoint(_chrome.InkCanvas).Position;
            ApplyPinchScaleFromTwoPoints(p0, p1);
            e.Handled = true;
            return;
        }

        if (_selectPhase is SelectPhase.LassoSelect or SelectPhase.MoveDrag or SelectPhase.ResizeDrag or SelectPhase.RotateDrag)
        {
            if (!_gestureExclusiveTouchId.HasValue || _gestureExclusiveTouchId.Value != td.Id)
            {
                e.Handled = true;
                return;
            }
        }

        // A pending first touch becomes a move once it passes the 8 px slop. The move is anchored
        // at the original down point and the current position is applied at once, so the slop
        // distance isn't lost. Example: down at (100,100), now at (106,106), about 8.49 px, moves
        // the selection by (6,6).
        if (_selectPhase == SelectPhase.Idle
            && _touchDeferFirstTouchId == td.Id
            && _touchDeferFirstDevice != null)
        {
            double moved = (pInk - _touchDeferFirstInk).Length;
            if (moved >= TouchDeferBreakMoveSlopPx)
            {
                Point anchor = _touchDeferFirstInk;
                BeginMoveDragWithTouch(anchor, td);
                ApplyMoveDelta(pInk);
            }

            // Below the slop the move is consumed while the decision stays pending.
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.LassoSelect)
        {
            AppendLassoPoint(pInk);
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.MoveDrag)
        {
            ApplyMoveDelta(pInk);
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.ResizeDrag)
        {
            ApplyResizeDelta(pInk);
            e.Handled = true;
        }
        else if (_selectPhase == SelectPhase.RotateDrag)
        {
            ApplyRotateDelta(pInk);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Touch lifts end inline text selection first. During a pinch, lifting either pinch finger
    /// commits it, while lifting any other finger is only consumed.
    /// </summary>
    private void SelectionOverlay_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (!_selectToolActive || _chrome.InkCanvas == null)
        {
            return;
        }

        var tdUp = e.TouchDevice;
        if (tdUp == null)
        {
            return;
        }

        if (_chrome.TryEndInlineEditTouchSelect(tdUp.Id))
        {
            try { tdUp.Capture(null); } catch { }
            e.Handled = true;
            return;
        }

        if (_selectPhase == SelectPhase.PinchResize)
        {
            ClickGuard.ClearPressHighlight();
            if (tdUp == _pinchTouch0 || tdUp == _pinchTouch1)
            {
                CommitPinchResize();
            }

            e.Handled = true;
            return;
        }

        // With an inline edit open and nothing running, the lift is left unhandled for the text
        // box.
        if (_chrome.IsInlinePageTextEditActive && _selectPhase == SelectPhase.Idle)
        {
            return;
        }

        CompleteSelectionGestureOnDigitizerUp(
            tdUp.Id,
            TryInkPointFromTouch(e, out Point upAt) ? upAt : null);
        e.Handled = true;
    }

    /// <summary>
    /// Chooses the gesture for a press in this order: corner resize, rotate handle, inside the
    /// frame as a move, a double tap or a touch deferral, and finally a new lasso. It refuses while
    /// a single-pointer gesture runs; true means the press was used.
    /// </summary>
    private bool TryBeginLassoOrMove(Point pInk, bool captureMouse, TouchDevice captureTouch)
    {
        if (_chrome.InkCanvas == null)
        {
            return false;
        }

        if (IsSinglePointerSelectPhase(_selectPhase))
        {
            return false;
        }

        _chrome.AbandonBloomGesture();
        if (HasAnySelection && TryHitTestResizeCorner(pInk, out ResizeCorner corner))
        {
            // Set while dragging a handle during inline editing so losing focus doesn't commit the
            // edit; EndInlineEditPointerGesture clears it.
            if (_chrome.IsInlinePageTextEditActive)
            {
                _chrome.SetInlineEditSuppressLostFocusCommit(true);
            }

            BeginSelectionResizeSnapshot();
            _resizeCorner = corner;
            ResetResizeDragState();

            // Oriented path for a lone rotated image, or any lone image during a rotate drag.
            // Corners are taken with zero insets, so the anchor is the image's real opposite
            // corner rather than the padded frame corner.
            if (TryGetSingleOrientedPageImage(out PageImageItem im, out Point imTl, out Point imTr, out Point imBr, out Point imBl))
            {
                _pageImageOrientedResizeActive = true;
                _pageImageOrientedResizeTarget = im;
                _pageImageOrientedResizeStartW = im.Width;
                _pageImageOrientedResizeStartH = im.Height;
                im.GetOrientedCorners(
                    out Point lclTl,
                    out Point lclTr,
                    out Point lclBr,
                    out Point lclBl,
                    0,
                    0);
                _resizeAnchorInk = GetOrientedOppositeCorner(corner, lclTl, lclTr, lclBr, lclBl);
                _resizePointerStartInk = pInk;
                _resizeDragCornerAtStartInk = GetOrientedCorner(corner, lclTl, lclTr, lclBr, lclBl);
                // 0.01 floors keep the later scale divisions defined for degenerate sizes.
                _resizeOrigWidth = Math.Max(0.01, im.Width);
                _resizeOrigHeight = Math.Max(0.01, im.Height);
            }
            else if (HasTextSelection && _selectedPageTexts.Count == 1
                     && !HasImageSelection && !HasStrokeSelection)
            {
                PageTextItem tx = _selectedPageTexts[0];
                _pageTextOrientedResizeActive = true;
                _pageTextOrientedResizeTarget = tx;
                _pageTextOrientedResizeStartW = tx.Width;
                _pageTextOrientedResizeStartH = tx.Height;
                _pageTextOrientedResizeStartFontSize = tx.FontSize;
                tx.GetOrientedCorners(
                    out Point ptl,
                    out Point ptr,
                    out Point pbr,
                    out Point pbl,
                    0,
                    0);
                _resizeAnchorInk = GetOrientedOppositeCorner(corner, ptl, ptr, pbr, pbl);
                _resizePointerStartInk = pInk;
                _resizeDragCornerAtStartInk = GetOrientedCorner(corner, ptl, ptr, pbr, pbl);
                _resizeOrigWidth = Math.Max(0.01, tx.Width);
                _resizeOrigHeight = Math.Max(0.01, tx.Height);
            }
            else
            {
                // Axis-aligned path: anchor, original size and drag start all come from the padded
                // frame, the same box whose corners were hit-tested.
                Rect u = GetSelectionUnionBounds();
                Rect vr = GetVisualBounds(u);
                _resizeAnchorInk = GetOppositeCorner(corner, vr);
                _resizeOrigWidth = Math.Max(0.01, vr.Width);
                _resizeOrigHeight = Math.Max(0.01, vr.Height);
                _resizePointerStartInk = pInk;
                _resizeDragCornerAtStartInk = GetSameCorner(corner, vr);
            }

            _selectPhase = SelectPhase.ResizeDrag;
            UpdateSelectionActionMenu();
            // Mouse capture for mouse and pen presses; touch presses capture that touch and make
            // it the gesture's owner.
            if (captureMouse)
            {
                _chrome.Overlay.CaptureMouse();
            }
            else if (captureTouch != null)
            {
                _selectionTouchDevice = captureTouch;
                captureTouch.Capture(_chrome.Overlay);
                _gestureExclusiveTouchId = captureTouch.Id;
            }

            return true;
        }

        if (HasAnySelection && HitTestRotateHandle(pInk))
        {
            if (_chrome.IsInlinePageTextEditActive)
            {
                _chrome.SetInlineEditSuppressLostFocusCommit(true);
            }

            // A lone image or text pivots on its own centre and keeps no frozen frame, so its
            // frame is redrawn from its corners. Mixed or stroke selections freeze the padded
            // union frame and pivot on its centre.
            BeginSelectionRotateSnapshot();
            if (HasImageSelection && _selectedPageImages.Count == 1
                && !HasTextSelection && !HasStrokeSelection)
            {
                PageImageItem imgItem = _selectedPageImages[0];
                _rotateVisualFrozenRect = Rect.Empty;
                _resizePivotInk = new Point(imgItem.CenterX, imgItem.CenterY);
            }
            else if (HasTextSelection && _selectedPageTexts.Count == 1
                     && !HasImageSelection && !HasStrokeSelection)
            {
                PageTextItem txt0 = _selectedPageTexts[0];
                _rotateVisualFrozenRect = Rect.Empty;
                _resizePivotInk = new Point(txt0.CenterX, txt0.CenterY);
            }
            else
            {
                Rect u = GetSelectionUnionBounds();
                _rotateVisualFrozenRect = GetVisualBounds(u);
                _resizePivotInk = GetRectCenter(_rotateVisualFrozenRect);
            }

            // Start angle of the pointer around the pivot, in canvas coordinates where y points
            // down.
            _rotateStartAngleRad = Math.Atan2(pInk.Y - _resizePivotInk.Y, pInk.X - _resizePivotInk.X);
            _rotateAccumAngleRad = 0;
            _selectPhase = SelectPhase.RotateDrag;
            _selectionVisualRotationActive = true;
            _rotateVisualCurrentAngleRad = 0;
            if (_rotateVisualFrozenRect.IsEmpty)
            {
                UpdateSelectionBoundsVisual();
            }
            else
            {
                UpdateRotateVisualOverlay(0);
            }

            UpdateSelectionActionMenu();
            if (captureMouse)
            {
                _chrome.Overlay.CaptureMouse();
            }
            else if (captureTouch != null)
            {
                _selectionTouchDevice = captureTouch;
                captureTouch.Capture(_chrome.Overlay);
                _gestureExclusiveTouchId = captureTouch.Id;
            }

            return true;
        }

        if (HasAnySelection && HitTestSelectionBounds(pInk))
        {
            // Presses on the visible menu are left to the menu dispatch; with an inline edit open,
            // false lets the press reach the text box.
            if (IsInkPointOverVisibleSelectionMenu(pInk))
            {
                return false;
            }

            if (_chrome.IsInlinePageTextEditActive)
            {
                return false;
            }

            // A second tap on the lone selected text opens it for editing and consumes the press;
            // a first tap only records the time and carries on to move or defer.
            if (TryHandlePageTextDoubleTapAt(pInk))
            {
                return true;
            }

            // Touches inside the frame wait for the 120 ms timer, the 8 px slop or a second finger
            // before committing to a move; nothing is captured yet.
            if (captureTouch != null && HitTestSelectionInteriorForPinch(pInk))
            {
                CancelTouchDeferPinchOrMove();
                _touchDeferFirstDevice = captureTouch;
                _touchDeferFirstTouchId = captureTouch.Id;
                _touchDeferFirstInk = pInk;
                StartTouchDeferPinchOrMove();
                return true;
            }

            BeginSelectionMoveSnapshot();
            _moveStartInk = pInk;
            _moveAccumInk = new Point(0, 0);
            _selectPhase = SelectPhase.MoveDrag;
            UpdateSelectionActionMenu();
            if (captureMouse)
            {
                _chrome.Overlay.CaptureMouse();
            }
            else if (captureTouch != null)
            {
                _selectionTouchDevice = captureTouch;
                captureTouch.Capture(_chrome.Overlay);
                _gestureExclusiveTouchId = captureTouch.Id;
            }

            return true;
        }

        // Pressing outside the selection commits any inline edit, clears the selection and seeds a
        // lasso with the press point.
        if (_chrome.IsInlinePageTextEditActive)
        {
            _chrome.CommitInlinePageTextEdit(accept: true);
        }

        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        ClearSelectionUi();
        _lassoPoints.Clear();
        _lassoPoints.Add(pInk);
        _selectPhase = SelectPhase.LassoSelect;
        UpdateLassoPolylineVisual();
        if (captureMouse)
        {
            _chrome.Overlay.CaptureMouse();
        }
        else if (captureTouch != null)
        {
            _selectionTouchDevice = captureTouch;
            captureTouch.Capture(_chrome.Overlay);
            _gestureExclusiveTouchId = captureTouch.Id;
        }

        return true;
    }

    /// <summary>
    /// Example: last vertex (10,10), new point (11,10) is only 1 px away, so the last vertex
    /// becomes (11,10) instead of adding a point; the polyline is redrawn either way.
    /// </summary>
    private void AppendLassoPoint(Point pInk)
    {
        if (_lassoPoints.Count == 0)
        {
            _lassoPoints.Add(pInk);
        }
        else
        {
            Point last = _lassoPoints[^1];
            if ((pInk - last).Length >= LassoSampleMinDistPx)
            {
                _lassoPoints.Add(pInk);
            }
            else
            {
                _lassoPoints[^1] = pInk;
            }
        }

        UpdateLassoPolylineVisual();
    }

    private void UpdateLassoPolylineVisual()
    {
        if (_chrome.LassoPolyline == null)
        {
            return;
        }

        var pc = new PointCollection();
        foreach (Point pt in _lassoPoints)
        {
            pc.Add(pt);
        }

        _chrome.LassoPolyline.Points = pc;
        _chrome.LassoPolyline.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closes the lasso. A short or tiny lasso is treated as a tap at its first point, which
    /// selects the topmost text, else the topmost image; otherwise the enclosed content is
    /// selected.
    /// </summary>
    private void EndLassoSelect()
    {
        ReleaseSelectionPointerCapture();
        _gestureExclusiveTouchId = null;
        _selectPhase = SelectPhase.Idle;
        if (_chrome.InkCanvas == null)
        {
            return;
        }

        if (_chrome.LassoPolyline != null)
        {
            _chrome.LassoPolyline.Visibility = Visibility.Collapsed;
            _chrome.LassoPolyline.Points = new PointCollection();
        }

        // Length includes the closing segment. Example: a click with no movement leaves one point
        // and counts as a tap, while (0,0),(5,0),(10,0) gives 5+5+10 = 20 and passes both tests.
        if (_lassoPoints.Count < MinLassoVertexCount || GetPolylineLength(_lassoPoints) < MinLassoPathLengthPx)
        {
            bool hadTap = _lassoPoints.Count > 0;
            Point tapAt = hadTap ? _lassoPoints[0] : default;
            _lassoPoints.Clear();
            _selectedStrokes.Clear();
            _selectedPageImages.Clear();
            _selectedPageTexts.Clear();
            if (hadTap && TrySelectObjectUnderPoint(tapAt))
            {
                UpdateSelectionBoundsVisual();
                UpdateSelectionActionMenu();
                return;
            }

            ClearSelectionUi();
            return;
        }

        // The null case is kept even though the count check above already requires three points.
        Geometry? polyGeom = CreateClosedLassoFillGeometry(_lassoPoints);
        if (polyGeom is null)
        {
            _lassoPoints.Clear();
            _selectedStrokes.Clear();
            _selectedPageImages.Clear();
            _selectedPageTexts.Clear();
            ClearSelectionUi();
            return;
        }

        _selectedStrokes.Clear();
        _selectedPageImages.Clear();
        _selectedPageTexts.Clear();
        // Images and texts are collected by the chrome first; strokes are tested only when neither
        // was caught. ExpandGroupSelection then receives the hits together with all canvas
        // strokes.
        _chrome.CollectPageContentInLasso(polyGeom, _selectedPageImages, _selectedPageTexts);
        if (_selectedPageImages.Count == 0 && _selectedPageTexts.Count == 0)
        {
            foreach (Stroke s in _chrome.InkCanvas.Strokes)
            {
                if (StrokeInkIntersectsLasso(s, polyGeom))
                {
                    _selectedStrokes.Add(s);
                }
            }

            Shapes.ShapeStrokeMetadata.ExpandGroupSelection(_selectedStrokes, _chrome.InkCanvas.Strokes);
        }

        _lassoPoints.Clear();
        UpdateSelectionBoundsVisual();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Text wins over image at the same point, and a tapped text also counts toward a double tap.
    /// Strokes can't be selected by a tap.
    /// </summary>
    private bool TrySelectObjectUnderPoint(Point pInk)
    {
        PageTextItem? textHit = _chrome.PickTopmostPageText(pInk);
        if (textHit is not null)
        {
            _selectedPageTexts.Add(textHit);
            MaybeBeginPageTextEditOnDoubleTap(textHit);
            return true;
        }

        PageImageItem? imgHit = _chrome.PickTopmostPageImage(pInk);
        if (imgHit is not null)
        {
            _selectedPageImages.Add(imgHit);
            return true;
        }

        return false;
    }

    /// <summary>同一文本在双击阈值内再次被点中时进入编辑；返回 true 表示已进入编辑。</summary>
    private bool MaybeBeginPageTextEditOnDoubleTap(PageTextItem item)
    {
        // Example: a tap at 1000 ms records the id; a second tap on the same text at 1400 ms is
        // 400 ms apart, within 550, so editing opens and the record is reset so a third tap starts
        // over.
        long now = Environment.TickCount64;
        if (item.Id == _lastPageTextTapId && (now - _lastPageTextTapTick) <= PageTextDoubleTapMs)
        {
            _lastPageTextTapTick = 0;
            _lastPageTextTapId = Guid.Empty;
            _chrome.EditSelectedPageTextIfAny();
            return true;
        }

        _lastPageTextTapTick = now;
        _lastPageTextTapId = item.Id;
        return false;
    }

    /// <summary>已选中的单个文本再次被点中时，按双击判定处理。</summary>
    private bool TryHandlePageTextDoubleTapAt(Point pInk)
    {
        // Only a single selected text with nothing else qualifies, and the topmost text at the
        // point must have the same id.
        if (!HasTextSelection || _selectedPageTexts.Count != 1)
        {
            return false;
        }

        if (HasImageSelection || HasStrokeSelection)
        {
            return false;
        }

        PageTextItem only = _selectedPageTexts[0];
        PageTextItem? hit = _chrome.PickTopmostPageText(pInk);
        if (hit is null || hit.Id != only.Id)
        {
            return false;
        }

        return MaybeBeginPageTextEditOnDoubleTap(only);
    }

    /// <summary>
    /// Perimeter including the closing edge: a 10 px square (0,0),(10,0),(10,10),(0,10) gives 30
    /// plus 10, so 40.
    /// </summary>
    private static double GetPolylineLength(IReadOnlyList<Point> pts)
    {
        double d = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            d += (pts[i] - pts[i - 1]).Length;
        }

        if (pts.Count >= 2)
        {
            d += (pts[0] - pts[^1]).Length;
        }

        return d;
    }

    private static Geometry? CreateClosedLassoFillGeometry(IReadOnlyList<Point> pts)
    {
        if (pts.Count < 3)
        {
            return null;
        }

        // Nonzero fill keeps both lobes of a self-crossing lasso inside, since their opposite
        // windings are both non-zero. The geometry is frozen after building.
        var sg = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext ctx = sg.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
            for (int i = 1; i < pts.Count; i++)
            {
                // Each segment is stroked and has no smooth join.
                ctx.LineTo(pts[i], true, false);
            }
        }

        sg.Freeze();
        return sg;
    }

    /// <summary>
    /// Uses the stroke's outline including its width, so a thick stroke only grazing the lasso
    /// still counts. Any intersection with a positive width or height selects it, and a geometry
    /// exception counts as no hit.
    /// </summary>
    private static bool StrokeInkIntersectsLasso(Stroke s, Geometry lassoClosedFill)
    {
        try
        {
            Geometry sg = s.GetGeometry(s.DrawingAttributes);
            if (sg == null)
            {
                return false;
            }

            var comb = Geometry.Combine(
                lassoClosedFill,
                sg,
                GeometryCombineMode.Intersect,
                transform: null,
                tolerance: 0.25,
                type: ToleranceType.Absolute);
            Rect b = comb.Bounds;
            return !b.IsEmpty && (b.Width > 0.0001 || b.Height > 0.0001);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Draws the frame in one of three ways: the frozen rotating frame during a multi rotation, the
    /// oriented quad for a lone rotated item, or the padded axis rect with handles. Each path also
    /// refreshes the menu.
    /// </summary>
    public void UpdateSelectionBoundsVisual()
    {
        if (!HasAnySelection || _chrome.BoundsRect == null)
        {
            if (_chrome.BoundsRect != null)
            {
                _chrome.BoundsRect.Visibility = Visibility.Collapsed;
            }

            HideResizeHandles();
            UpdateSelectionActionMenu();
            return;
        }

        if (_selectPhase == SelectPhase.RotateDrag
            && _selectionVisualRotationActive
            && !_rotateVisualFrozenRect.IsEmpty)
        {
            UpdateRotateVisualOverlay(_rotateVisualCurrentAngleRad);
            return;
        }

        Rect u = GetSelectionUnionBounds();
        if (u.IsEmpty)
        {
            // An empty union leaves the previous visuals as they were.
            return;
        }

        if (TryGetSingleOrientedSelectionCorners(out Point tlO, out Point trO, out Point brO, out Point blO, out Point pivO))
        {
            if (_chrome.BoundsRect != null)
            {
                _chrome.BoundsRect.Visibility = Visibility.Collapsed;
            }

            if (_chrome.BoundsRotatedPolyline != null)
            {
                _chrome.BoundsRotatedPolyline.Points = new PointCollection
                {
                    tlO,
                    trO,
                    brO,
                    blO,
                    tlO,
                };
                _chrome.BoundsRotatedPolyline.Visibility = Visibility.Visible;
            }

            Point tgtC = new((tlO.X + trO.X) * 0.5, (tlO.Y + trO.Y) * 0.5);
            LayoutResizeHandlesAtCorners(tlO, trO, brO, bl: blO, topEdgeCenter: tgtC, rotatePivot: pivO);
            UpdateSelectionActionMenu();
            return;
        }

        Rect vrVi = GetVisualBounds(u);
        Canvas.SetLeft(_chrome.BoundsRect, vrVi.Left);
        Canvas.SetTop(_chrome.BoundsRect, vrVi.Top);
        _chrome.BoundsRect.Width = vrVi.Width;
        _chrome.BoundsRect.Height = vrVi.Height;
        _chrome.BoundsRect.Visibility = Visibility.Visible;
        if (_chrome.BoundsRotatedPolyline != null)
        {
            _chrome.BoundsRotatedPolyline.Visibility = Visibility.Collapsed;
            _chrome.BoundsRotatedPolyline.Points = new PointCollection();
        }

        LayoutResizeHandles(vrVi);
        UpdateSelectionActionMenu();
    }

    /// <summary>在交互包围框外再扩一圈视觉留白。</summary>
    private static Rect GetVisualBounds(Rect uw)
    {
        if (uw.IsEmpty)
        {
            return uw;
        }

        uw = GetSelectionInteractionBounds(uw);
        double inflate = SelectionBoundsVisualPaddingPx;
        return new Rect(
            uw.Left - inflate,
            uw.Top - inflate,
            uw.Width + 2 * inflate,
            uw.Height + 2 * inflate);
    }

    /// <summary>
    /// 把很小的包围框撑大到 40 方便操作；不改变选区数据本身。
    /// </summary>
    private static Rect GetSelectionInteractionBounds(Rect uw)
    {
        if (uw.IsEmpty)
        {
            return uw;
        }

        // Each short side grows to 40 around the same centre, so the centre stays where it was.
        const double m = 40;
        if (uw.Width >= m && uw.Height >= m)
        {
            return uw;
        }

        var center = new Point(uw.Left + uw.Width * 0.5, uw.Top + uw.Height * 0.5);
        double w = Math.Max(uw.Width, m);
        double h = Math.Max(uw.Height, m);
        return new Rect(
            center.X - w * 0.5,
            center.Y - h * 0.5,
            w,
            h);
    }

    /// <summary>
    /// Union of each stroke's bounds; no strokes gives Rect.Empty.
    /// </summary>
    private static Rect GetUnionBounds(IEnumerable<Stroke> strokes)
    {
        bool first = true;
        double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
        foreach (Stroke s in strokes)
        {
            Rect r = s.GetBounds();
            if (first)
            {
                x0 = r.Left;
                y0 = r.Top;
                x1 = r.Right;
                y1 = r.Bottom;
                first = false;
            }
            else
            {
                x0 = Math.Min(x0, r.Left);
                y0 = Math.Min(y0, r.Top);
                x1 = Math.Max(x1, r.Right);
                y1 = Math.Max(y1, r.Bottom);
            }
        }

        return first ? Rect.Empty : new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// When any image or text is selected, only their axis bounds count and strokes are left out;
    /// empty item bounds are skipped.
    /// </summary>
    private Rect GetSelectionUnionBounds()
    {
        if (HasImageSelection || HasTextSelection)
        {
            bool first = true;
            double x0 = 0;
            double y0 = 0;
            double x1 = 0;
            double y1 = 0;
            void Accrue(Rect r)
            {
                if (r.IsEmpty)
                {
                    return;
                }

                if (first)
                {
                    x0 = r.Left;
                    y0 = r.Top;
                    x1 = r.Right;
                    y1 = r.Bottom;
                    first = false;
                    return;
                }

                x0 = Math.Min(x0, r.Left);
                y0 = Math.Min(y0, r.Top);
                x1 = Math.Max(x1, r.Right);
                y1 = Math.Max(y1, r.Bottom);
            }

            foreach (PageImageItem pi in _selectedPageImages)
            {
                Accrue(pi.GetAxisBounds());
            }

            foreach (PageTextItem pt in _selectedPageTexts)
            {
                Accrue(pt.GetAxisBounds());
            }

            return first ? Rect.Empty : new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        return GetUnionBounds(_selectedStrokes);
    }

    /// <summary>
    /// The three Begin*Snapshot methods share one rule: item selections snapshot only the kinds
    /// present, while stroke selections clone all canvas strokes. The other fields are nulled so a
    /// commit can tell which path ran.
    /// </summary>
    private void BeginSelectionMoveSnapshot()
    {
        if (HasImageSelection || HasTextSelection)
        {
            _pageImagesSnapshotBefore = HasImageSelection
                ? _chrome.CloneCurrentPageImagesSnapshot()
                : null;
            _pageTextsSnapshotBefore = HasTextSelection
                ? _chrome.CloneCurrentPageTextsSnapshot()
                : null;
            _moveSnapshotBefore = null;
            return;
        }

        _moveSnapshotBefore = _chrome.CloneAllStrokesSnapshot();
        _pageImagesSnapshotBefore = null;
        _pageTextsSnapshotBefore = null;
    }

    private void BeginSelectionResizeSnapshot()
    {
        if (HasImageSelection || HasTextSelection)
        {
            _pageImagesSnapshotBefore = HasImageSelection
                ? _chrome.CloneCurrentPageImagesSnapshot()
                : null;
            _pageTextsSnapshotBefore = HasTextSelection
                ? _chrome.CloneCurrentPageTextsSnapshot()
                : null;
            _resizeSnapshotBefore = null;
            return;
        }

        _resizeSnapshotBefore = _chrome.CloneAllStrokesSnapshot();
        _pageImagesSnapshotBefore = null;
        _pageTextsSnapshotBefore = null;
    }

    private void BeginSelectionRotateSnapshot()
    {
        if (HasImageSelection || HasTextSelection)
        {
            _pageImagesSnapshotBefore = HasImageSelection
                ? _chrome.CloneCurrentPageImagesSnapshot()
                : null;
            _pageTextsSnapshotBefore = HasTextSelection
                ? _chrome.CloneCurrentPageTextsSnapshot()
                : null;
            _rotateSnapshotBefore = null;
            return;
        }

        _rotateSnapshotBefore = _chrome.CloneAllStrokesSnapshot();
        _pageImagesSnapshotBefore = null;
        _pageTextsSnapshotBefore = null;
    }

    /// <summary>
    /// Tests the padded axis box even for a rotated item, so the corners of that box around a
    /// tilted image count as inside.
    /// </summary>
    private bool HitTestSelectionBounds(Point pInk)
    {
        if (!HasAnySelection)
        {
            return false;
        }

        Rect u = GetVisualBounds(GetSelectionUnionBounds());
        if (u.IsEmpty)
        {
            return false;
        }

        return u.Contains(pInk);
    }

    /// <summary>
    /// Three paths: an oriented image resize, an oriented text resize, or a generic scale about the
    /// anchor for strokes and for several images and texts.
    /// </summary>
    private void ApplyResizeDelta(Point pInk)
    {
        if (!HasAnySelection)
        {
            return;
        }

        Point effectiveIn = GetEffectiveResizeDragInk(pInk);

        if (_pageImageOrientedResizeActive && _pageImageOrientedResizeTarget is { } orient)
        {
            // While the image is at its 40 px floor, frames whose pointer displacement from the
            // start corner is shorter than 98% of the start diagonal are skipped. Example: a 100
            // px diagonal with a 50 px displacement does nothing.
            if (Vector.Multiply(_resizeDragCornerAtStartInk - _resizeAnchorInk, 0.98).Length
                > Vector.Multiply(effectiveIn - _resizeDragCornerAtStartInk, 1.0).Length
                && IsPageImageAtMinInteractionSize(orient))
            {
                return;
            }

            double sw0 = orient.Width;
            double sh0 = orient.Height;
            // Size is bounded to 0.05 to 50 times the size at drag start.
            ApplyPageImageOrientedCornerResize(
                orient,
                _resizeCorner,
                _resizeAnchorInk,
                effectiveIn,
                _pageImageOrientedResizeStartW,
                _pageImageOrientedResizeStartH,
                0.05,
                50);
            if (Math.Abs(orient.Width - sw0) > 0.001 || Math.Abs(orient.Height - sh0) > 0.001)
            {
                _resizeChanged = true;
            }

            _chrome.SyncPageImageVisual(orient);
            UpdateSelectionBoundsVisual();
            return;
        }

        if (_pageTextOrientedResizeActive && _pageTextOrientedResizeTarget is { } orText)
        {
            double wold = orText.Width;
            double hold = orText.Height;
            double fsOld = orText.FontSize;
            // The cast keeps the numeric value, so SelectionResizeCorner must number its corners
            // TL 0, TR 1, BL 2, BR 3 like ResizeCorner.
            _chrome.ResizePageTextFromOrientedCorner(
                orText,
                (SelectionResizeCorner)_resizeCorner,
                _resizeAnchorInk,
                effectiveIn,
                _pageTextOrientedResizeStartW,
                _pageTextOrientedResizeStartH,
                _pageTextOrientedResizeStartFontSize,
                0.05,
                50);
            if (Math.Abs(orText.Width - wold) > 0.001
                || Math.Abs(orText.Height - hold) > 0.001
                || Math.Abs(orText.FontSize - fsOld) > 0.05)
            {
                _resizeChanged = true;
            }

            // While editing inline, the edit box follows and grows to its content instead of the
            // item visual being resynced.
            if (_chrome.IsInlinePageTextEditActive)
            {
                _chrome.SyncInlineEditBoxToItem();
                _chrome.GrowInlineEditBoxToContent();
            }
            else
            {
                PageTextItem oldItem = orText;
                _chrome.SyncPageTextVisual(oldItem);
            }

            UpdateSelectionBoundsVisual();
            return;
        }

        // Distances from the anchor to the dragged corner, sign-flipped so dragging outward is
        // positive. Example BR: anchor (0,0), size 100×50, drag to (150,50) gives sx 1.5, sy 1.0.
        // For TL with anchor (100,50), dragging to (-50,0) gives dx -150, flipped to 150.
        double dx = effectiveIn.X - _resizeAnchorInk.X;
        double dy = effectiveIn.Y - _resizeAnchorInk.Y;
        switch (_resizeCorner)
        {
            case ResizeCorner.TL:
                dx = -dx;
                dy = -dy;
                break;
            case ResizeCorner.TR:
                dy = -dy;
                break;
            case ResizeCorner.BL:
                dx = -dx;
                break;
            default:
                break;
        }

        // Dragging past the anchor gives a negative value, clamped to 0.05, so the selection does
        // not flip.
        double sx = Math.Clamp(dx / _resizeOrigWidth, 0.05, 50);
        double sy = Math.Clamp(dy / _resizeOrigHeight, 0.05, 50);
        ClampPageImageShrinkToInteractionMin(ref sx, ref sy);
        ClampPageTextShrinkToInteractionMin(ref sx, ref sy);
        // Pure text selections scale uniformly by the smaller factor.
        if (HasTextSelection && !HasImageSelection && !HasStrokeSelection)
        {
            // 纯文本：一律“统一缩放”（以更小维度决定），保证不会出现仅改变宽/高导致填白/挤压的现象。
            double u = Math.Min(sx, sy);
            sx = sy = u;
        }

        // Contents already carry the last scale, so only the ratio is applied; identical frames
        // return early.
        double relX = sx / _resizeLastSx;
        double relY = sy / _resizeLastSy;
        if (Math.Abs(relX - 1.0) < 1e-6 && Math.Abs(relY - 1.0) < 1e-6)
        {
            return;
        }

        _resizeLastSx = sx;
        _resizeLastSy = sy;
        if (Math.Abs(sx - 1.0) > 0.001 || Math.Abs(sy - 1.0) > 0.001)
        {
            _resizeChanged = true;
        }

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                _chrome.ScalePageImagesAt(_selectedPageImages, relX, relY, _resizeAnchorInk);
                _chrome.SyncSelectedPageImageVisuals();
            }

            if (HasTextSelection)
            {
                // Texts get the absolute uniform factor together with the start snapshot instead
                // of the relative factor, and each box is refitted afterwards.
                double u = Math.Min(sx, sy);
                _chrome.ApplyPageTextItemsAbsoluteUniformScale(
                    _selectedPageTexts,
                    _pageTextsSnapshotBefore,
                    u,
                    _resizeAnchorInk);
                foreach (PageTextItem pt in _selectedPageTexts)
                {
                    _chrome.FitPageTextItemToContent(pt);
                }

                _chrome.SyncSelectedPageTextVisuals();
            }
        }
        else
        {
            Matrix m = Matrix.Identity;
            m.ScaleAt(relX, relY, _resizeAnchorInk.X, _resizeAnchorInk.Y);
            foreach (Stroke s in _selectedStrokes)
            {
                s.Transform(m, false);
            }
        }

        // Padding and the 40 px minimum do not scale with the content, so the padded corner
        // opposite the drag drifts off the anchor. It is moved back here. Example: BR drag with
        // anchor (0,0) and content top-left at (10,10): scaling by 2 moves it to (20,20), the
        // padded corner to (10,10), and a (-10,-10) shift restores it.
        Rect u2 = GetSelectionUnionBounds();
        if (!u2.IsEmpty)
        {
            Point same = GetSameCorner(OppositeOf(_resizeCorner), GetVisualBounds(u2));
            Vector fix = _resizeAnchorInk - same;
            if (fix.Length > 1e-4)
            {
                if (HasImageSelection || HasTextSelection)
                {
                    if (HasImageSelection)
                    {
                        _chrome.TranslatePageImages(_selectedPageImages, fix.X, fix.Y);
                        _chrome.SyncSelectedPageImageVisuals();
                    }

                    if (HasTextSelection)
                    {
                        _chrome.TranslatePageTexts(_selectedPageTexts, fix.X, fix.Y);
                        _chrome.SyncSelectedPageTextVisuals();
                    }
                }
                else
                {
                    var tr = Matrix.Identity;
                    tr.Translate(fix.X, fix.Y);
                    foreach (Stroke s in _selectedStrokes)
                    {
                        s.Transform(tr, false);
                    }
                }
            }
        }

        UpdateSelectionBoundsVisual();
        _chrome.SyncInlineEditBoxToItem();
    }

    /// <summary>
    /// Maps each corner to its diagonal opposite; any other value maps to itself.
    /// </summary>
    private static ResizeCorner OppositeOf(ResizeCorner c)
    {
        return c switch
        {
            ResizeCorner.TL => ResizeCorner.BR,
            ResizeCorner.TR => ResizeCorner.BL,
            ResizeCorner.BL => ResizeCorner.TR,
            ResizeCorner.BR => ResizeCorner.TL,
            _ => c,
        };
    }

    /// <summary>把指针位移换算到起始时被拖拽的角点上。</summary>
    private Point GetEffectiveResizeDragInk(Point pInk)
    {
        // 保持与 start 的相对位移稳定，避免缩放时“吸一下”。
        return new Point(
            _resizeDragCornerAtStartInk.X + (pInk.X - _resizePointerStartInk.X),
            _resizeDragCornerAtStartInk.Y + (pInk.Y - _resizePointerStartInk.Y));
    }

    /// <summary>
    /// Turns the world displacement into the item's own frame by rotating it by minus the angle,
    /// reads width and height from the signed components for the dragged corner, clamps them, and
    /// puts the centre at the midpoint of the two points. Example at 0°: fixed (0,0), drag (120,80)
    /// for BR gives 120×80 centred at (60,40).
    /// </summary>
    private static void ApplyPageImageOrientedCornerResize(
        PageImageItem item,
        ResizeCorner dragCorner,
        Point fixedCornerWorld,
        Point dragWorld,
        double startW,
        double startH,
        double minScale,
        double maxScale)
    {
        double dwx = dragWorld.X - fixedCornerWorld.X;
        double dwy = dragWorld.Y - fixedCornerWorld.Y;
        double rad = -item.AngleDegrees * Math.PI / 180.0;
        double c0 = Math.Cos(rad);
        double s0 = Math.Sin(rad);
        double dex = dwx * c0 - dwy * s0;
        double dey = dwx * s0 + dwy * c0;
        double newW = dragCorner switch
        {
            ResizeCorner.BR => dex,
            ResizeCorner.TL => -dex,
            ResizeCorner.TR => dex,
            ResizeCorner.BL => -dex,
            _ => startW,
        };
        double newH = dragCorner switch
        {
            ResizeCorner.BR => dey,
            ResizeCorner.TL => -dey,
            ResizeCorner.TR => -dey,
            ResizeCorner.BL => dey,
            _ => startH,
        };
        // Lower bound is the largest of 40 px, 0.5 px and minScale times the start size; the upper
        // bound is maxScale times the start size.
        double mnW = Math.Max(MinInteractionSizePx, Math.Max(0.5, startW * minScale));
        double mnH = Math.Max(MinInteractionSizePx, Math.Max(0.5, startH * minScale));
        newW = Math.Clamp(newW, mnW, startW * maxScale);
        newH = Math.Clamp(newH, mnH, startH * maxScale);
        item.Width = newW;
        item.Height = newH;
        item.CenterX = (fixedCornerWorld.X + dragWorld.X) * 0.5;
        item.CenterY = (fixedCornerWorld.Y + dragWorld.Y) * 0.5;
    }

    private static bool IsPageImageAtMinInteractionSize(PageImageItem item)
    {
        // An image counts as at its floor only when both sides are within 0.5 px of 40.
        return item.Width <= 40.5 && item.Height <= 40.5;
    }

    /// <summary>
    /// An empty list gives true; the pinch only calls this when images are selected.
    /// </summary>
    private bool AreAllSelectedPageImagesAtMinInteractionSize()
    {
        foreach (PageImageItem pi in _selectedPageImages)
        {
            if (!IsPageImageAtMinInteractionSize(pi))
            {
                return false;
            }
        }

        return true;
    }

    private bool AreAllSelectedPageTextsAtMinInteractionSize()
    {
        return _chrome.ArePageTextsAtMinSize(_selectedPageTexts);
    }

    /// <summary>
    /// If the smallest selected image on an axis is within 0.5 px of 40, a scale below the last
    /// applied one on that axis is replaced by it, so shrinking stops while growing continues.
    /// Example: last sx 0.8, new 0.7, smallest width 40.3 keeps 0.8.
    /// </summary>
    private void ClampPageImageShrinkToInteractionMin(ref double sxNow, ref double syNow)
    {
        if (!HasImageSelection)
        {
            return;
        }

        double m = MinInteractionSizePx;
        const double eps = 0.5;
        double minW = double.MaxValue;
        double minH = double.MaxValue;
        foreach (PageImageItem pi in _selectedPageImages)
        {
            minW = Math.Min(minW, pi.Width);
            minH = Math.Min(minH, pi.Height);
        }

        if (sxNow < _resizeLastSx && minW <= m + eps)
        {
            sxNow = _resizeLastSx;
        }

        if (syNow < _resizeLastSy && minH <= m + eps)
        {
            syNow = _resizeLastSy;
        }
    }

    /// <summary>
    /// Delegates the same shrink guard for texts to the chrome with the last applied scales.
    /// </summary>
    private void ClampPageTextShrinkToInteractionMin(ref double sxNow, ref double syNow)
    {
        if (!HasTextSelection)
        {
            return;
        }

        _chrome.ClampPageTextUniformShrink(
            _selectedPageTexts,
            ref sxNow,
            ref syNow,
            _resizeLastSx,
            _resizeLastSy);
    }

    /// <summary>套索/移动/整体缩放结束后清理与整框文本 TextBox 联动的忙属状态。</summary>
    private void EndInlineEditPointerGesture()
    {
        if (!_chrome.IsInlinePageTextEditActive)
        {
            return;
        }

        // Undoes the focus-commit suppression set when the drag began, then realigns and refocuses
        // the edit box.
        _chrome.SetInlineEditSuppressLostFocusCommit(false);
        _chrome.SyncInlineEditBoxToItem();
        _chrome.FocusInlineEditBox();
    }

    /// <summary>
    /// Capture is released and the phase returns to Idle first, because UpdateSelectionActionMenu
    /// shows the menu only in Idle.
    /// </summary>
    private void CommitResizeDrag()
    {
        ReleaseSelectionPointerCapture();
        _gestureExclusiveTouchId = null;
        _selectPhase = SelectPhase.Idle;
        if (!_resizeChanged)
        {
            _resizeSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            ResetResizeDragState();
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        // A lone text resized on its own axes is narrowed to its longest line before the nudge and
        // the after-snapshot, so both fall in the same undo step.
        if (HasTextSelection
            && !HasImageSelection
            && !HasStrokeSelection
            && _selectedPageTexts.Count == 1
            && _pageTextOrientedResizeActive)
        {
            _chrome.ShrinkSelectedPageTextsWidthToLongestLine();
        }

        TryNudgeSelectionBackIfFullyOutsideCanvas();

        if (_chrome.IsInlinePageTextEditActive)
        {
            _resizeSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            ResetResizeDragState();
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        // Each item kind records its own before/after pair, so a mixed image and text resize
        // produces two undo commits.
        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection && _pageImagesSnapshotBefore is not null)
            {
                var after = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(_pageImagesSnapshotBefore, after);
            }

            _pageImagesSnapshotBefore = null;
            if (HasTextSelection && _pageTextsSnapshotBefore is not null)
            {
                var after = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(_pageTextsSnapshotBefore, after);
            }

            _pageTextsSnapshotBefore = null;
            ResetResizeDragState();
            UpdateSelectionActionMenu();
            return;
        }

        if (_chrome.InkCanvas == null || _resizeSnapshotBefore == null)
        {
            _resizeSnapshotBefore = null;
            ResetResizeDragState();
            UpdateSelectionActionMenu();
            return;
        }

        List<Stroke> after2 = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(_resizeSnapshotBefore, after2);
        _resizeSnapshotBefore = null;
        ResetResizeDragState();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Acts only when the selection is entirely off the canvas, then shifts it so a 24 px band lies
    /// inside. Example: an 800 px wide canvas with the union spanning x 820 to 900 gives dx = 776 -
    /// 900 = -124.
    /// </summary>
    private bool TryNudgeSelectionBackIfFullyOutsideCanvas()
    {
        if (_chrome.InkCanvas == null || !HasAnySelection)
        {
            return false;
        }

        double cw = _chrome.InkCanvas.ActualWidth;
        double ch = _chrome.InkCanvas.ActualHeight;
        // A canvas not yet laid out (under 1 px) is left alone.
        if (cw < 1 || ch < 1)
        {
            return false;
        }

        Rect u = GetSelectionUnionBounds();
        if (u.IsEmpty)
        {
            return false;
        }

        const double keepIn = 24;
        var canvasR = new Rect(0, 0, cw, ch);
        if (canvasR.IntersectsWith(u))
        {
            return false;
        }

        double dx = 0;
        double dy = 0;
        if (u.Right < canvasR.Left)
        {
            dx = (canvasR.Left + keepIn) - u.Left;
        }
        else if (u.Left > canvasR.Right)
        {
            dx = (canvasR.Right - keepIn) - u.Right;
        }

        if (u.Bottom < canvasR.Top)
        {
            dy = (canvasR.Top + keepIn) - u.Top;
        }
        else if (u.Top > canvasR.Bottom)
        {
            dy = (canvasR.Bottom - keepIn) - u.Bottom;
        }

        if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6)
        {
            return false;
        }

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                _chrome.TranslatePageImages(_selectedPageImages, dx, dy);
                _chrome.SyncSelectedPageImageVisuals();
            }

            if (HasTextSelection)
            {
                _chrome.TranslatePageTexts(_selectedPageTexts, dx, dy);
                _chrome.SyncSelectedPageTextVisuals();
            }
        }
        else
        {
            var tr = Matrix.Identity;
            tr.Translate(dx, dy);
            foreach (Stroke s in _selectedStrokes)
            {
                s.Transform(tr, false);
            }
        }

        UpdateSelectionBoundsVisual();
        return true;
    }

    /// <summary>
    /// Applies the change in offset since the last frame. Example: start (100,100), pointer at
    /// (110,105) moves by (10,5); next at (112,105) moves by (2,0). Frames under 0.01 px on both
    /// axes are skipped.
    /// </summary>
    private void ApplyMoveDelta(Point pInk)
    {
        double ax = pInk.X - _moveStartInk.X;
        double ay = pInk.Y - _moveStartInk.Y;
        double dx = ax - _moveAccumInk.X;
        double dy = ay - _moveAccumInk.Y;
        _moveAccumInk = new Point(ax, ay);
        if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01)
        {
            return;
        }

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                _chrome.TranslatePageImages(_selectedPageImages, dx, dy);
                _chrome.SyncSelectedPageImageVisuals();
            }

            if (HasTextSelection)
            {
                _chrome.TranslatePageTexts(_selectedPageTexts, dx, dy);
                _chrome.SyncSelectedPageTextVisuals();
            }
        }
        else
        {
            var m = Matrix.Identity;
            m.Translate(dx, dy);
            foreach (Stroke s in _selectedStrokes)
            {
                s.Transform(m, false);
            }
        }

        UpdateSelectionBoundsVisual();
        _chrome.SyncInlineEditBoxToItem();
    }

    /// <summary>
    /// Rotates by the pointer's angle change around the pivot since the last frame. Example: start
    /// 0 with 0.1 rad applied, now 0.15 rad, rotates by 0.05 rad, about 2.86°. Crossing the ±π seam
    /// of Atan2 yields a frame near ±2π, which gives the same orientation.
    /// </summary>
    private void ApplyRotateDelta(Point pInk)
    {
        if (!HasAnySelection)
        {
            return;
        }

        double ang = Math.Atan2(pInk.Y - _resizePivotInk.Y, pInk.X - _resizePivotInk.X);
        double frame = ang - _rotateStartAngleRad - _rotateAccumAngleRad;
        if (Math.Abs(frame) < 1e-5)
        {
            return;
        }

        _rotateAccumAngleRad += frame;
        double deltaDeg = (frame) * (180.0 / Math.PI);
        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                _chrome.RotatePageImagesAt(_selectedPageImages, deltaDeg, _resizePivotInk);
                _chrome.SyncSelectedPageImageVisuals();
            }

            if (HasTextSelection)
            {
                _chrome.RotatePageTextsAt(_selectedPageTexts, deltaDeg, _resizePivotInk);
                _chrome.SyncSelectedPageTextVisuals();
            }
        }
        else
        {
            var m = Matrix.Identity;
            // Matrix.RotateAt takes degrees, hence the conversion above.
            m.RotateAt(deltaDeg, _resizePivotInk.X, _resizePivotInk.Y);
            foreach (Stroke s in _selectedStrokes)
            {
                s.Transform(m, false);
            }
        }

        _rotateVisualCurrentAngleRad = _rotateAccumAngleRad;
        if (_rotateVisualFrozenRect.IsEmpty)
        {
            UpdateSelectionBoundsVisual();
        }
        else
        {
            UpdateRotateVisualOverlay(_rotateVisualCurrentAngleRad);
        }

        _chrome.SyncInlineEditBoxToItem();
    }

    /// <summary>
    /// A total move under 0.5 px (squared length below 0.25) counts as a tap: no nudge and no undo.
    /// After a copy, the duplicate already has its own undo step, so a copy without dragging leaves
    /// it offset by 20 px.
    /// </summary>
    private void CommitMoveDrag()
    {
        ReleaseSelectionPointerCapture();
        _gestureExclusiveTouchId = null;
        _selectPhase = SelectPhase.Idle;
        _copyDragActive = false;

        if (_moveAccumInk.X * _moveAccumInk.X + _moveAccumInk.Y * _moveAccumInk.Y < 0.25)
        {
            _moveSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        TryNudgeSelectionBackIfFullyOutsideCanvas();
        // While editing inline, the move stays but no undo is recorded.
        if (_chrome.IsInlinePageTextEditActive)
        {
            _moveSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection && _pageImagesSnapshotBefore is not null)
            {
                var afterImgs = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(_pageImagesSnapshotBefore, afterImgs);
            }

            _pageImagesSnapshotBefore = null;
            if (HasTextSelection && _pageTextsSnapshotBefore is not null)
            {
                var afterTxts = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(_pageTextsSnapshotBefore, afterTxts);
            }

            _pageTextsSnapshotBefore = null;
            UpdateSelectionActionMenu();
            return;
        }

        if (_chrome.InkCanvas == null || _moveSnapshotBefore == null)
        {
            _moveSnapshotBefore = null;
            UpdateSelectionActionMenu();
            return;
        }

        List<Stroke> after = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(_moveSnapshotBefore, after);
        _moveSnapshotBefore = null;
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// The rotation visuals are cleared before anything else so the redraw below shows the normal
    /// frame; turns under 1e-3 rad, about 0.057°, count as no change.
    /// </summary>
    private void CommitRotateDrag()
    {
        ReleaseSelectionPointerCapture();
        _gestureExclusiveTouchId = null;
        _selectPhase = SelectPhase.Idle;
        _selectionVisualRotationActive = false;
        _rotateVisualCurrentAngleRad = 0;
        _rotateVisualFrozenRect = Rect.Empty;
        // 松手再显示 Bounds/四角锚点/手柄，避免拖动中残影或与旋转后位图不同步。

        if (Math.Abs(_rotateAccumAngleRad) < 1e-3)
        {
            _rotateSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        TryNudgeSelectionBackIfFullyOutsideCanvas();
        if (_chrome.IsInlinePageTextEditActive)
        {
            _rotateSnapshotBefore = null;
            _pageImagesSnapshotBefore = null;
            _pageTextsSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            EndInlineEditPointerGesture();
            UpdateSelectionActionMenu();
            return;
        }

        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection && _pageImagesSnapshotBefore is not null)
            {
                var afterImgs = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(_pageImagesSnapshotBefore, afterImgs);
            }

            _pageImagesSnapshotBefore = null;
            if (HasTextSelection && _pageTextsSnapshotBefore is not null)
            {
                var afterTxts = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(_pageTextsSnapshotBefore, afterTxts);
            }

            _pageTextsSnapshotBefore = null;
            UpdateSelectionBoundsVisual();
            UpdateSelectionActionMenu();
            return;
        }

        if (_chrome.InkCanvas == null || _rotateSnapshotBefore == null)
        {
            _rotateSnapshotBefore = null;
            return;
        }

        List<Stroke> after = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(_rotateSnapshotBefore, after);
        _rotateSnapshotBefore = null;
        UpdateSelectionBoundsVisual();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Mouse, touch and stylus capture are all released together, since the gesture may have
    /// started from any of them.
    /// </summary>
    private void ReleaseSelectionPointerCapture()
    {
        _chrome.Overlay?.ReleaseMouseCapture();
        try
        {
            _selectionTouchDevice?.Capture(null);
        }
        catch (InvalidOperationException)
        {
        }

        _selectionTouchDevice = null;
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
    }

    /// <summary>
    /// A colour panel button applies its own background colour; action menu buttons are matched by
    /// reference, and the result is false when nothing matched.
    /// </summary>
    private bool DispatchSelectionMenuHit(FrameworkElement source, TouchDevice? touchDevice = null)
    {
        if (IsDescendantOf(source, _chrome.ColorPanel) || source == _chrome.ColorPanel)
        {
            Button? colorBtn = FindAncestorOrSelf<Button>(source);
            if (colorBtn is not null)
            {
                DoApplyColorFromButton(colorBtn);
                return true;
            }

            return false;
        }

        Button? btn = FindAncestorOrSelf<Button>(source);
        if (btn is null)
        {
            return false;
        }

        if (btn == _chrome.MenuColor)
        {
            DoToggleColorPanel();
            return true;
        }

        if (btn == _chrome.MenuFont)
        {
            _chrome.ShowPageTextFontFlyoutIfNeeded();
            return true;
        }

        if (btn == _chrome.MenuBringToFront)
        {
            DoBringToFront();
            return true;
        }

        if (btn == _chrome.MenuCopy)
        {
            DoCopySelection(touchDevice);
            return true;
        }

        if (btn == _chrome.MenuDelete)
        {
            DoDeleteSelection();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when no ancestor, including the start element, is of the type.
    /// </summary>
    private static T FindAncestorOrSelf<T>(DependencyObject? obj) where T : DependencyObject
    {
        while (obj is not null)
        {
            if (obj is T t)
            {
                return t;
            }

            obj = VisualTreeHelper.GetParent(obj);
        }

        return null;
    }

    /// <summary>
    /// Counts 3 buttons, one more unless the selection is images only (the colour button is hidden
    /// then), and one more for a lone text (the font button). Example: strokes give 4 × 64 = 256
    /// px, one text 320, images only 192.
    /// </summary>
    private double GetSelectionActionMenuWidth()
    {
        int n = 3;
        if (!HasImageSelection || HasTextSelection || HasStrokeSelection)
        {
            ++n;
        }

        if (HasTextSelection && _selectedPageTexts.Count == 1 && !HasImageSelection && !HasStrokeSelection)
        {
            ++n;
        }

        return n * SelectionMenuButtonWidthPx;
    }

    /// <summary>
    /// Overlay height minus 4, lowered to 12 px above the bottom toolbar's top in overlay
    /// coordinates when the toolbar is laid out; a failing transform falls back to the overlay
    /// limit.
    /// </summary>
    private double GetSelectionMenuMaxBottomY()
    {
        double overlayH = _chrome.Overlay?.ActualHeight ?? double.MaxValue;
        if (overlayH <= 0 || double.IsNaN(overlayH))
        {
            overlayH = double.MaxValue;
        }

        double maxY = overlayH - 4;
        if (_chrome.BottomToolbar == null || _chrome.Overlay == null || _chrome.BottomToolbar.ActualHeight <= 0)
        {
            return maxY;
        }

        try
        {
            GeneralTransform t = _chrome.BottomToolbar.TransformToVisual(_chrome.Overlay);
            Point tl = t.Transform(new Point(0, 0));
            return Math.Min(maxY, tl.Y - SelectionMenuGapAboveBottomToolbar);
        }
        catch
        {
            return maxY;
        }
    }

    /// <summary>
    /// True when the axis frame or the rotated polyline is visible; the rotate handle and the menu
    /// both depend on it.
    /// </summary>
    private bool HasVisibleSelectionBounds()
    {
        if (_chrome.BoundsRect is { Visibility: Visibility.Visible })
        {
            return true;
        }

        if (_chrome.BoundsRotatedPolyline is { Visibility: Visibility.Visible })
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shows the menu only when the tool is active, a selection exists, the phase is Idle, a frame
    /// is visible and no inline edit is open, so it hides during every drag and returns on commit.
    /// </summary>
    public void UpdateSelectionActionMenu()
    {
        if (_chrome.ActionMenu is null)
        {
            return;
        }

        bool noMenuContext =
            !_selectToolActive
            || !HasAnySelection
            || _selectPhase != SelectPhase.Idle
            || !HasVisibleSelectionBounds()
            || _chrome.IsInlinePageTextEditActive;
        if (noMenuContext)
        {
            _chrome.ActionMenu.Visibility = Visibility.Collapsed;
            if (_chrome.ColorPanel is not null)
            {
                _chrome.ColorPanel.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Image-only selections get no colour button and no colour panel.
        if (HasImageSelection && !HasTextSelection)
        {
            if (_chrome.MenuColor is not null)
            {
                _chrome.MenuColor.Visibility = Visibility.Collapsed;
            }

            if (_chrome.ColorPanel is not null)
            {
                _chrome.ColorPanel.Visibility = Visibility.Collapsed;
            }
        }
        else if (_chrome.MenuColor is not null)
        {
            _chrome.MenuColor.Visibility = Visibility.Visible;
        }

        if (_chrome.MenuFont is not null)
        {
            _chrome.MenuFont.Visibility = (HasTextSelection && _selectedPageTexts.Count == 1
                && !HasImageSelection && !HasStrokeSelection)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_chrome.MenuBringToFront is not null)
        {
            _chrome.MenuBringToFront.Visibility = Visibility.Visible;
        }

        Rect u = GetSelectionUnionBounds();
        if (u.IsEmpty)
        {
            _chrome.ActionMenu.Visibility = Visibility.Collapsed;
            if (_chrome.ColorPanel is not null)
            {
                _chrome.ColorPanel.Visibility = Visibility.Collapsed;
            }

            return;
        }

        _chrome.ActionMenu.Visibility = Visibility.Visible;
        // Lays out the menu now so its button visibility changes take effect before it is
        // positioned.
        _chrome.ActionMenu.UpdateLayout();

        double menuW = GetSelectionActionMenuWidth();
        double menuH = SelectionMenuButtonHeightPx;
        double canvasW = _chrome.Overlay?.ActualWidth ?? double.MaxValue;
        Rect vr = GetVisualBounds(u);
        // A rotated lone item places the menu around the axis box of its drawn quad instead of the
        // padded frame.
        if (TryGetSingleOrientedSelectionCorners(out Point omTl, out Point omTr, out Point omBr, out Point omBl, out _))
        {
            vr = GetQuadAxisBounds(omTl, omTr, omBr, omBl);
        }

        double centerX = vr.Left + vr.Width / 2.0;
        double maxBottom = GetSelectionMenuMaxBottomY();

        TryPickSelectionActionMenuPlacement(
            vr,
            menuW,
            menuH,
            canvasW,
            maxBottom,
            out bool menuBelow,
            out double menuTop,
            out double menuLeft);

        Canvas.SetLeft(_chrome.ActionMenu, menuLeft);
        Canvas.SetTop(_chrome.ActionMenu, menuTop);
        _chrome.ActionMenu.Arrange(new Rect(menuLeft, menuTop, menuW, menuH));

        // The colour panel goes right below the menu if it fits above maxMenuBottom, else above
        // it; when the menu is above the frame the panel goes above the menu unless that would
        // pass the top.
        if (_chrome.ColorPanel is not null && _chrome.ColorPanel.Visibility == Visibility.Visible)
        {
            _chrome.ColorPanel.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            var cw = _chrome.ColorPanel.DesiredSize.Width;
            var ch = _chrome.ColorPanel.DesiredSize.Height;
            double cL = Math.Max(4, Math.Min(centerX - cw / 2.0, canvasW - cw - 4));
            double cT;
            if (menuBelow)
            {
                double afterMenu = menuTop + menuH + 4;
                cT = afterMenu + ch <= maxBottom ? afterMenu : menuTop - ch - 4;
            }
            else
            {
                cT = menuTop - ch - 4;
                if (cT < 4)
                {
                    cT = menuTop + menuH + 4;
                }
            }

            cT = Math.Max(4, cT);
            if (cT + ch > maxBottom)
            {
                cT = Math.Max(4, maxBottom - ch);
            }

            Canvas.SetLeft(_chrome.ColorPanel, cL);
            Canvas.SetTop(_chrome.ColorPanel, cT);
            _chrome.ColorPanel.Arrange(new Rect(cL, cT, cw, ch));
        }

        // Highlights the first text's colour, else the first stroke's; image-only selections
        // highlight nothing.
        if (HasTextSelection)
        {
            _chrome.HighlightSelectionColor(PageTextItem.ColorFromArgb(_selectedPageTexts[0].ColorArgb));
        }
        else if (_selectedStrokes.Count > 0)
        {
            _chrome.HighlightSelectionColor(_selectedStrokes[0].DrawingAttributes.Color);
        }
    }

    /// <summary>
    /// Closing is refused within 400 ms of opening. Example: opened at t and pressed again at t+300
    /// ms leaves it open.
    /// </summary>
    private void DoToggleColorPanel()
    {
        if (_chrome.ColorPanel is null)
        {
            return;
        }

        if (_chrome.ColorPanel.Visibility == Visibility.Visible)
        {
            long now = DateTime.UtcNow.Ticks;
            if ((now - _colorPanelOpenedTick) / TimeSpan.TicksPerMillisecond < ColorPanelDebounceMs)
            {
                return;
            }

            _chrome.ColorPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            _chrome.ColorPanel.Visibility = Visibility.Visible;
            _colorPanelOpenedTick = DateTime.UtcNow.Ticks;
        }

        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Texts take priority: when any are selected only they are recoloured, with one undo step.
    /// Strokes get a cloned DrawingAttributes so the before snapshot keeps the old colour;
    /// highlighter strokes keep their highlighter settings through WithHighlighterAlpha.
    /// </summary>
    private void DoApplyColorFromButton(Button btn)
    {
        if (btn.Background is not SolidColorBrush brush)
        {
            return;
        }

        if (HasTextSelection)
        {
            List<PageTextItem> tBefore = _chrome.CloneCurrentPageTextsSnapshot();
            uint argb = PageTextItem.ColorToArgb(brush.Color);
            foreach (PageTextItem t in _selectedPageTexts)
            {
                t.ColorArgb = argb;
            }

            _chrome.SyncSelectedPageTextVisuals();
            List<PageTextItem> tAfter = _chrome.CloneCurrentPageTextsSnapshot();
            _chrome.OnPageTextsUndoCommitted(tBefore, tAfter);
            if (_chrome.ColorPanel is not null)
            {
                _chrome.ColorPanel.Visibility = Visibility.Collapsed;
            }

            UpdateSelectionBoundsVisual();
            return;
        }

        if (_chrome.InkCanvas == null)
        {
            return;
        }

        List<Stroke> before = _chrome.CloneAllStrokesSnapshot();
        foreach (Stroke s in _selectedStrokes)
        {
            DrawingAttributes d = s.DrawingAttributes.Clone();
            if (d.IsHighlighter)
            {
                d.Color = InkPenDrawingAttributes.WithHighlighterAlpha(brush.Color);
                d.IsHighlighter = true;
                d.StylusTip = StylusTip.Ellipse;
                d.IgnorePressure = true;
            }
            else
            {
                d.Color = brush.Color;
            }

            s.DrawingAttributes = d;
        }

        List<Stroke> after = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(before, after);
        if (_chrome.ColorPanel is not null)
        {
            _chrome.ColorPanel.Visibility = Visibility.Collapsed;
        }

        UpdateSelectionBoundsVisual();
    }

    private bool DemoteAllForegroundPageImagesBelowInk()
    {
        return _chrome.DemoteForegroundPageImagesBelowInk();
    }

    /// <summary>
    /// Texts and images are raised through the chrome with their own undo steps. Strokes are
    /// removed and re-added in selection order after foreground images are demoted below ink, and
    /// the move is recorded as one StrokesBringToFrontUndoStep.
    /// </summary>
    private void DoBringToFront()
    {
        if (HasTextSelection)
        {
            List<PageTextItem> beforeT = _chrome.CloneCurrentPageTextsSnapshot();
            _chrome.BringPageTextsToFront(_selectedPageTexts);
            List<PageTextItem> afterT = _chrome.CloneCurrentPageTextsSnapshot();
            _chrome.OnPageTextsUndoCommitted(beforeT, afterT);
            UpdateSelectionBoundsVisual();
            if (!HasImageSelection)
            {
                return;
            }
        }

        if (HasImageSelection)
        {
            List<PageImageItem> before = _chrome.CloneCurrentPageImagesSnapshot();
            _chrome.BringPageImagesToFront(_selectedPageImages);
            List<PageImageItem> after = _chrome.CloneCurrentPageImagesSnapshot();
            _chrome.OnPageImagesUndoCommitted(before, after);
            UpdateSelectionBoundsVisual();
            return;
        }

        if (_chrome.InkCanvas == null || _selectedStrokes.Count == 0)
        {
            return;
        }

        List<PageImageItem> imagesForBringUndo =
            _chrome.CloneCurrentPageImagesSnapshot();
        bool demotedPageImageLayers = DemoteAllForegroundPageImagesBelowInk();

        List<Stroke> strokesBefore = _chrome.CloneAllStrokesSnapshot();
        var ordered = new List<Stroke>(_selectedStrokes);
        foreach (Stroke s in ordered)
        {
            _chrome.InkCanvas.Strokes.Remove(s);
        }

        foreach (Stroke s in ordered)
        {
            _chrome.InkCanvas.Strokes.Add(s);
        }

        List<Stroke> strokesAfter = _chrome.CloneAllStrokesSnapshot();
        // The image lists go into the step only when demotion reported a change; otherwise they
        // are null.
        List<PageImageItem>? imgsBeforeUndo =
            demotedPageImageLayers ? imagesForBringUndo : null;
        List<PageImageItem>? imgsAfterUndo = demotedPageImageLayers
            ? _chrome.CloneCurrentPageImagesSnapshot()
            : null;
        _chrome.PushUndo(
            new Undo.StrokesBringToFrontUndoStep(
                _chrome.CurrentPageIndex,
                strokesBefore,
                strokesAfter,
                imgsBeforeUndo,
                imgsAfterUndo));
        // Called after the undo push so the stored page matches the new stroke order.
        _chrome.PersistMainPageToStore();
        UpdateSelectionBoundsVisual();
    }

    /// <summary>
    /// Duplicates the selection with a 20 px offset, records that as its own undo step, selects the
    /// copies and starts a move drag on the same press. A fresh snapshot is taken after duplication
    /// so the drag becomes a separate undo step.
    /// </summary>
    private void DoCopySelection(TouchDevice? touchDevice = null)
    {
        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                List<PageImageItem> before = _chrome.CloneCurrentPageImagesSnapshot();
                IReadOnlyList<PageImageItem> cloned = _chrome.DuplicatePageImages(
                    _selectedPageImages,
                    MinLassoPathLengthPx);
                List<PageImageItem> after = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(before, after);
                _selectedPageImages.Clear();
                _selectedPageImages.AddRange(cloned);
            }

            if (HasTextSelection)
            {
                List<PageTextItem> before = _chrome.CloneCurrentPageTextsSnapshot();
                IReadOnlyList<PageTextItem> cloned = _chrome.DuplicatePageTexts(
                    _selectedPageTexts,
                    MinLassoPathLengthPx);
                List<PageTextItem> after = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(before, after);
                _selectedPageTexts.Clear();
                _selectedPageTexts.AddRange(cloned);
            }

            _copyDragActive = true;
            _pageImagesSnapshotBefore = HasImageSelection
                ? _chrome.CloneCurrentPageImagesSnapshot()
                : null;
            _pageTextsSnapshotBefore = HasTextSelection
                ? _chrome.CloneCurrentPageTextsSnapshot()
                : null;
            _moveSnapshotBefore = null;
            // The move origin is the copies' centre, so the first move frame brings that centre
            // under the pointer. Example: centre (220,220) and first pointer (300,250) move the
            // copies by (80,30).
            _moveStartInk = GetRectCenter(GetSelectionUnionBounds());
            _moveAccumInk = new Point(0, 0);
            _selectPhase = SelectPhase.MoveDrag;
            // A touch press captures that touch as owner; otherwise the mouse is captured.
            if (touchDevice != null && _chrome.Overlay != null)
            {
                _selectionTouchDevice = touchDevice;
                _gestureExclusiveTouchId = touchDevice.Id;
                try { touchDevice.Capture(_chrome.Overlay); } catch (InvalidOperationException) { }
            }
            else
            {
                _chrome.Overlay?.CaptureMouse();
            }

            UpdateSelectionBoundsVisual();
            UpdateSelectionActionMenu();
            return;
        }

        if (_chrome.InkCanvas == null || _selectedStrokes.Count == 0)
        {
            return;
        }

        List<Stroke> before2 = _chrome.CloneAllStrokesSnapshot();
        List<Stroke> originals = new(_selectedStrokes);
        var newStrokes = new List<Stroke>(originals.Count);
        foreach (Stroke s in originals)
        {
            // Each stroke is cloned and shifted 20 px right and down before being added to the
            // canvas.
            Stroke copy = s.Clone();
            var t = Matrix.Identity;
            t.Translate(MinLassoPathLengthPx, MinLassoPathLengthPx);
            copy.Transform(t, false);
            newStrokes.Add(copy);
            _chrome.InkCanvas.Strokes.Add(copy);
        }

        // RetagClonedShapeGroups receives originals and copies in matching order, along with the
        // canvas strokes.
        Shapes.ShapeStrokeMetadata.RetagClonedShapeGroups(originals, newStrokes, _chrome.InkCanvas.Strokes);
        List<Stroke> after2 = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(before2, after2);

        _selectedStrokes.Clear();
        _selectedStrokes.AddRange(newStrokes);
        _copyDragActive = true;
        _moveSnapshotBefore = _chrome.CloneAllStrokesSnapshot();
        _moveStartInk = GetRectCenter(GetUnionBounds(_selectedStrokes));
        _moveAccumInk = new Point(0, 0);
        _selectPhase = SelectPhase.MoveDrag;
        if (touchDevice != null && _chrome.Overlay != null)
        {
            _selectionTouchDevice = touchDevice;
            _gestureExclusiveTouchId = touchDevice.Id;
            try { touchDevice.Capture(_chrome.Overlay); } catch (InvalidOperationException) { }
        }
        else
        {
            _chrome.Overlay?.CaptureMouse();
        }

        UpdateSelectionBoundsVisual();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Removes the selected items or strokes with one undo step per kind, then hides the frame and
    /// menu.
    /// </summary>
    private void DoDeleteSelection()
    {
        if (HasImageSelection || HasTextSelection)
        {
            if (HasImageSelection)
            {
                List<PageImageItem> before = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.RemovePageImages(_selectedPageImages);
                _selectedPageImages.Clear();
                List<PageImageItem> after = _chrome.CloneCurrentPageImagesSnapshot();
                _chrome.OnPageImagesUndoCommitted(before, after);
            }

            if (HasTextSelection)
            {
                List<PageTextItem> before = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.RemovePageTexts(_selectedPageTexts);
                _selectedPageTexts.Clear();
                List<PageTextItem> after = _chrome.CloneCurrentPageTextsSnapshot();
                _chrome.OnPageTextsUndoCommitted(before, after);
            }

            ClearSelectionUi();
            UpdateSelectionActionMenu();
            return;
        }

        if (_chrome.InkCanvas == null || _selectedStrokes.Count == 0)
        {
            return;
        }

        List<Stroke> before2 = _chrome.CloneAllStrokesSnapshot();
        foreach (Stroke s in _selectedStrokes)
        {
            _chrome.InkCanvas.Strokes.Remove(s);
        }

        _selectedStrokes.Clear();
        List<Stroke> after2 = _chrome.CloneAllStrokesSnapshot();
        _chrome.OnStrokesUndoCommitted(before2, after2);
        ClearSelectionUi();
        UpdateSelectionActionMenu();
    }

    /// <summary>
    /// Centres the element on (cx, cy) using the given half size and shows it; a null element is
    /// skipped.
    /// </summary>
    private static void LayoutPlaceHandle(FrameworkElement el, double cx, double cy, double half)
    {
        if (el == null)
        {
            return;
        }

        Canvas.SetLeft(el, cx - half);
        Canvas.SetTop(el, cy - half);
        el.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Same placement with a fixed half size of 6, matching the 12 px corner handles.
    /// </summary>
    internal static void LayoutHandleAtPoint(FrameworkElement el, Point center)
    {
        if (el == null)
        {
            return;
        }

        const double half = 6;
        Canvas.SetLeft(el, center.X - half);
        Canvas.SetTop(el, center.Y - half);
        el.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Numeric values matter: ApplyResizeDelta casts this enum to SelectionResizeCorner by value.
    /// </summary>
    private enum ResizeCorner
    {
        TL = 0,
        TR = 1,
        BL = 2,
        BR = 3,
    }

    /// <summary>
    /// Idle is the only phase in which TryBeginLassoOrMove starts new gestures and the action menu
    /// can show.
    /// </summary>
    private enum SelectPhase
    {
        Idle = 0,
        LassoSelect = 1,
        MoveDrag = 2,
        ResizeDrag = 3,
        RotateDrag = 4,
        PinchResize = 5,
    }
    }
}
