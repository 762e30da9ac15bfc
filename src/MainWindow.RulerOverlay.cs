/*
 * Manages the drawing-aid overlay and the flyout used to pick those aids. Rulers, compasses, set
 * squares and protractors each get a control added to RulerOverlayCanvas and tracked in a per-kind
 * dictionary keyed by model Id. A control is removed either by its own CloseRequested event or,
 * all together, by ClearAllRulers. Any change in the set of tools is followed by
 * SyncRulerOverlayVisibility, which turns overlay hit testing on only while a tool exists. The
 * picker flyout either sits above the More button or, when pinned, at a stored position that
 * mouse, touch or stylus can drag. A drag runs through the shared fields below: it starts on a
 * press, continues on moves from the same device, and ends in EndRulerPickerFlyoutDragGesture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;
using CalmeFen.PageImages;
using CalmeFen.Ruler;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>Draws the compass arc as ink through the main canvas's adapter.</summary>
        private CompassArcInkSink? _compassArcInkSink;

        // The ruler picker flyout dragged by its header.
        private bool _rulerPickerFlyoutDragHandlersWired;
        /// <summary>
        /// True from a press on the drag handle until EndRulerPickerFlyoutDragGesture; move
        /// handlers do nothing while it is false.
        /// </summary>
        private bool _rulerPickerFlyoutDragging;
        /// <summary>
        /// Set by pinning or dragging; while pinned with this set, positioning uses the stored
        /// left/top instead of anchoring above the More button.
        /// </summary>
        private bool _rulerPickerFlyoutHasUserPosition;
        /// <summary>
        /// Stored flyout position in PenFlyoutOverlay canvas coordinates; drags write it back after
        /// clamping.
        /// </summary>
        private double _rulerPickerFlyoutUserLeft;
        private double _rulerPickerFlyoutUserTop;
        /// <summary>
        /// Pointer position in PenFlyoutOverlay at the press; each move computes its offset from
        /// this point.
        /// </summary>
        private Point _rulerPickerFlyoutDragPointerInOverlay;
        /// <summary>
        /// Flyout Canvas.Left at the press, with NaN (no value set) replaced by 0, so a drag starts
        /// from the left edge in that case.
        /// </summary>
        private double _rulerPickerFlyoutDragStartLeft;
        private double _rulerPickerFlyoutDragStartTop;
        /// <summary>
        /// Stylus that owns the current drag, or null; stylus events from any other device are
        /// ignored, and mouse handlers step aside while it is set.
        /// </summary>
        private StylusDevice? _rulerPickerFlyoutDragStylusDevice;
        /// <summary>
        /// Touch device that owns the current drag, or null; mouse handlers also step aside while
        /// this is set.
        /// </summary>
        private TouchDevice? _rulerPickerFlyoutDragTouchDevice;

        /// <summary>
        /// Adds one new protractor centred on the visible ink canvas, above the existing overlay
        /// tools in z-order.
        /// </summary>
        private void PlaceProtractorOnCanvas()
        {
            if (MainInkCanvas is null || RulerOverlayCanvas is null)
                return;

            Point visualCenter = new Point(
                MainInkCanvas.ActualWidth / 2,
                MainInkCanvas.ActualHeight / 2);
            // A half size under 80 on either axis means the canvas is smaller than 160 or not laid
            // out yet (ActualWidth 0 gives X 0), so (400, 300) is used instead; a 1200x800 canvas
            // gives (600, 400).
            if (visualCenter.X < 80 || visualCenter.Y < 80)
                visualCenter = new Point(400, 300);

            ProtractorModel model = new ProtractorModel();
            // The model stores an ink-space centre, so the visual centre goes through
            // ProtractorGeometry for the conversion.
            model.CenterInk = ProtractorGeometry.CenterInkForVisualCenter(model, visualCenter);
            model.ZOrder = NextRulerOverlayZOrder();
            AttachProtractorControl(model);
            // Makes the overlay hit-testable now that the protractor counts toward
            // _protractorControls.
            SyncRulerOverlayVisibility();
        }

        /// <summary>
        /// Builds a protractor control that maps overlay points to ink through OverlayPointToInk,
        /// registers it by model Id and places it on the overlay.
        /// </summary>
        private void AttachProtractorControl(ProtractorModel model)
        {
            if (RulerOverlayCanvas is null)
                return;

            ProtractorControl control = new ProtractorControl(
                model,
                _rulerConstraintService,
                OverlayPointToInk);

            // The control asks to close; it is detached and removed from both the dictionary and
            // the canvas, and then hit testing is recomputed.
            control.CloseRequested += m =>
            {
                if (_protractorControls.TryGetValue(m.Id, out var ctrl))
                {
                    ctrl.Detach();
                    _protractorControls.Remove(m.Id);
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
                SyncRulerOverlayVisibility();
            };

            _protractorControls[model.Id] = control;
            RulerOverlayCanvas.Children.Add(control);
            Panel.SetZIndex(control, model.ZOrder);
            // Called after the control joins the canvas and gets its z-index, so the layout is
            // computed for the control in its final place.
            control.RefreshLayout();
        }

        /// <summary>
        /// Same attach pattern as the protractor, but closing also involves the constraint service.
        /// </summary>
        private void AttachRulerControl(StraightRulerModel model)
        {
            if (RulerOverlayCanvas is null)
                return;

            StraightRulerControl control = new StraightRulerControl(
                model,
                _rulerConstraintService,
                OverlayPointToInk);

            control.CloseRequested += m =>
            {
                if (_rulerControls.TryGetValue(m.Id, out var ctrl))
                {
                    ctrl.Detach();
                    _rulerControls.Remove(m.Id);
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
                // SyncRulerOverlayVisibility counts rulers from the constraint service rather than
                // from _rulerControls, so the ruler must leave the service first, or the overlay
                // stays hit-testable after the last ruler closes.
                _rulerConstraintService.RemoveRuler(m.Id);
                SyncRulerOverlayVisibility();
            };

            _rulerControls[model.Id] = control;
            RulerOverlayCanvas.Children.Add(control);
            Panel.SetZIndex(control, model.ZOrder);
            control.RefreshLayout();
        }

        /// <summary>
        /// Same attach pattern, plus an ink sink the compass uses to draw its arcs onto the main
        /// canvas.
        /// </summary>
        private void AttachCompassControl(CompassModel model)
        {
            if (RulerOverlayCanvas is null)
                return;

            // The sink is created once and shared by every compass; its lambda reads _inkAdapter
            // on each use, so it follows whichever adapter is current at draw time.
            if (_compassArcInkSink is null)
            {
                _compassArcInkSink = new CompassArcInkSink(() => _inkAdapter);
            }

            CompassControl control = new CompassControl(
                model,
                _rulerConstraintService,
                OverlayPointToInk,
                _compassArcInkSink);

            control.CloseRequested += m =>
            {
                if (_compassControls.TryGetValue(m.Id, out var ctrl))
                {
                    ctrl.Detach();
                    _compassControls.Remove(m.Id);
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
                SyncRulerOverlayVisibility();
            };

            _compassControls[model.Id] = control;
            RulerOverlayCanvas.Children.Add(control);
            Panel.SetZIndex(control, model.ZOrder);
            control.RefreshLayout();
        }

        /// <summary>
        /// Same attach pattern as the straight ruler, because set squares are also counted through
        /// the constraint service.
        /// </summary>
        private void AttachSetSquareControl(SetSquareModel model)
        {
            if (RulerOverlayCanvas is null)
                return;

            SetSquareControl control = new SetSquareControl(
                model,
                _rulerConstraintService,
                OverlayPointToInk);

            control.CloseRequested += m =>
            {
                if (_setSquareControls.TryGetValue(m.Id, out var ctrl))
                {
                    ctrl.Detach();
                    _setSquareControls.Remove(m.Id);
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
                // Must run before the sync below, because the visibility check reads the
                // SetSquares count from the service.
                _rulerConstraintService.RemoveSetSquare(m.Id);
                SyncRulerOverlayVisibility();
            };

            _setSquareControls[model.Id] = control;
            RulerOverlayCanvas.Children.Add(control);
            Panel.SetZIndex(control, model.ZOrder);
            control.RefreshLayout();
        }

        /// <summary>
        /// Removes every overlay tool of all four kinds, then resets the shared constraint and
        /// ink-suppression state.
        /// </summary>
        private void ClearAllRulers()
        {
            if (_rulerControls.Count > 0)
            {
                // Values are copied to a list and the dictionary is cleared before any control is
                // detached, so the loop never enumerates a dictionary that is being changed.
                List<StraightRulerControl> straightControls = new List<StraightRulerControl>(_rulerControls.Values);
                _rulerControls.Clear();
                foreach (StraightRulerControl ctrl in straightControls)
                {
                    ctrl.Detach();
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
            }

            if (_compassControls.Count > 0)
            {
                List<CompassControl> compassControls = new List<CompassControl>(_compassControls.Values);
                _compassControls.Clear();
                foreach (CompassControl ctrl in compassControls)
                {
                    ctrl.Detach();
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
            }

            if (_setSquareControls.Count > 0)
            {
                List<SetSquareControl> setSquareControls = new List<SetSquareControl>(_setSquareControls.Values);
                _setSquareControls.Clear();
                foreach (SetSquareControl ctrl in setSquareControls)
                {
                    ctrl.Detach();
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
            }

            if (_protractorControls.Count > 0)
            {
                List<ProtractorControl> protractorControls = new List<ProtractorControl>(_protractorControls.Values);
                _protractorControls.Clear();
                foreach (ProtractorControl ctrl in protractorControls)
                {
                    ctrl.Detach();
                    RulerOverlayCanvas?.Children.Remove(ctrl);
                }
            }

            // Clears the service's rulers and set squares and the per-contact ink tracking, so no
            // stale constraint or suppressed contact outlives the removed controls.
            _rulerConstraintService.ClearAllRulers();
            RulerManipInkSuppress.ClearAll();
            RulerDryInkSessionContacts.ClearAll();
            // Recomputes hit testing from the emptied dictionaries and the service's collections.
            SyncRulerOverlayVisibility();
        }

        /// <summary>
        /// Converter handed to every tool control. If the overlay sits 40 units lower than the ink
        /// canvas, overlay point (100, 100) maps to (100, 140).
        /// </summary>
        private Point OverlayPointToInk(Point overlayPoint)
        {
            if (RulerOverlayCanvas is null || MainInkCanvas is null)
                return overlayPoint;
            // TranslatePoint throws InvalidOperationException when the two visuals share no common
            // ancestor, as can happen before the window is fully built; the point is then returned
            // as it is.
            try
            {
                return RulerOverlayCanvas.TranslatePoint(overlayPoint, MainInkCanvas);
            }
            catch
            {
                return overlayPoint;
            }
        }

        /// <summary>
        /// Hit testing on the overlay is only on while at least one tool exists; otherwise input
        /// skips the overlay entirely.
        /// </summary>
        private void SyncRulerOverlayVisibility()
        {
            if (RulerOverlayCanvas is null)
                return;

            // Rulers and set squares are counted through the constraint service, while compasses
            // and protractors are counted through their control dictionaries.
            bool hasRulers = _rulerConstraintService.Rulers.Count > 0
                || _rulerConstraintService.SetSquares.Count > 0
                || _compassControls.Count > 0
                || _protractorControls.Count > 0;
            RulerOverlayCanvas.IsHitTestVisible = hasRulers;
        }

        #region Ruler picker flyout / 尺规选择浮层

        /// <summary>
        /// Opens or closes the flyout; asking for the state it already has does nothing.
        /// </summary>
        private void SetRulerPickerFlyoutOpen(bool open)
        {
            if (RulerPickerPopupRootBorder is null)
            {
                return;
            }

            if (open == IsRulerPickerFlyoutOpen)
            {
                return;
            }

            if (open)
            {
                // A pinned flyout returns to its stored spot, clamped without overwriting that
                // spot.
                if (_rulerPickerFlyoutPinned && _rulerPickerFlyoutHasUserPosition)
                {
                    ApplyRulerPickerFlyoutUserPositionClamped(persistClamp: false);
                }

                // The position is set at once and then again at Loaded priority, once layout has
                // given the flyout its real size.
                ApplyToolbarFlyoutRootOpenState(RulerPickerPopupRootBorder, open: true);
                UpdateRulerPickerFlyoutPosition();
                // Called directly with a null sender so the ink adapter learns of the popup state
                // change.
                RulerPickerFlyout_OpenedOrClosed(null, EventArgs.Empty);
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateRulerPickerFlyoutPosition));
            }
            else
            {
                // Any drag in progress ends before the flyout hides, so no mouse, touch or stylus
                // capture stays on the hidden handle.
                EndRulerPickerFlyoutDragGesture();
                ApplyToolbarFlyoutRootOpenState(RulerPickerPopupRootBorder, open: false);
                RulerPickerFlyout_OpenedOrClosed(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 关闭尺规选择浮层；respectRulerPickerPin 为 true 且浮层已固定时保留。
        /// </summary>
        private void CloseAllRulerFlyouts(bool respectRulerPickerPin = false)
        {
            // With respectRulerPickerPin set, a pinned open flyout stays open; in every other case
            // SetRulerPickerFlyoutOpen(false) runs, and it is a no-op when the flyout is already
            // closed.
            if (respectRulerPickerPin && _rulerPickerFlyoutPinned && IsRulerPickerFlyoutOpen)
            {
                return;
            }

            SetRulerPickerFlyoutOpen(false);
        }

        /// <summary>
        /// Places the open flyout at its pinned position or above the anchor resolved from
        /// MoreButton; when it is closed or a required element is missing, nothing happens.
        /// </summary>
        private void UpdateRulerPickerFlyoutPosition()
        {
            if (MoreButton is null || RulerPickerPopupRootBorder is null || PenFlyoutOverlay is null || !IsRulerPickerFlyoutOpen)
            {
                return;
            }

            try
            {
                // Forces layout first, so ActualWidth and ActualHeight are current for the clamp
                // and for the anchor placement.
                RulerPickerPopupRootBorder.UpdateLayout();

                // persistClamp is false so that a temporarily small overlay clamps only what is
                // shown, not the stored position.
                if (_rulerPickerFlyoutPinned && _rulerPickerFlyoutHasUserPosition)
                {
                    ApplyRulerPickerFlyoutUserPositionClamped(persistClamp: false);
                    return;
                }

                Button flyoutAnchor = ResolveFlyoutAnchorElement(MoreButton);
                PositionToolbarFlyoutAboveAnchor(RulerPickerPopupRootBorder, MoreButton, flyoutAnchor);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The clamp and the anchor placement both depend on the flyout's size, so any size change
        /// repositions it.
        /// </summary>
        private void RulerPickerPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRulerPickerFlyoutPosition();
        }

        /// <summary>
        /// Handles both opening and closing by syncing the ink adapter's tool-popup state.
        /// </summary>
        private void RulerPickerFlyout_OpenedOrClosed(object? sender, EventArgs e)
        {
            SyncInkAdapterToolPopupState();
        }

        /// <summary>
        /// Toggles the pin, and only while the flyout is open.
        /// </summary>
        private void RulerPickerPinButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsRulerPickerFlyoutOpen)
            {
                return;
            }

            if (_rulerPickerFlyoutPinned)
            {
                // Unpinning also drops the stored position, so the following update anchors the
                // flyout above the More button again.
                ClearRulerPickerPinState();
                UpdateRulerPickerFlyoutPosition();
                SyncInkAdapterToolPopupState();
            }
            else
            {
                // Pinning stores the current Canvas.Left/Top, so the flyout stays exactly where it
                // is shown.
                CaptureRulerPickerFlyoutPositionAsUser();
                _rulerPickerFlyoutPinned = true;
                UpdateRulerPickerPinVisual();
                SyncInkAdapterToolPopupState();
            }
        }

        /// <summary>
        /// Reflects the pin state in the UI: the icon is tilted -45 degrees when pinned and at 0
        /// when not, and the drag handle shows a move cursor only while dragging is possible.
        /// </summary>
        private void UpdateRulerPickerPinVisual()
        {
            if (RulerPickerPinIcon is null)
            {
                return;
            }

            RulerPickerPinIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));

            double angle = _rulerPickerFlyoutPinned ? -45.0 : 0.0;
            // Reuses an existing RotateTransform instead of allocating a new one on each call.
            if (RulerPickerPinIcon.RenderTransform is System.Windows.Media.RotateTransform rt)
            {
                rt.Angle = angle;
            }
            else
            {
                RulerPickerPinIcon.RenderTransform = new System.Windows.Media.RotateTransform(angle);
            }

            if (RulerPickerDragHandle is not null)
            {
                RulerPickerDragHandle.Cursor = _rulerPickerFlyoutPinned
                    ? System.Windows.Input.Cursors.SizeAll
                    : System.Windows.Input.Cursors.Arrow;
            }
        }

        private void CaptureRulerPickerFlyoutPositionAsUser()
        {
            if (RulerPickerPopupRootBorder is null || PenFlyoutOverlay is null)
            {
                return;
            }

            _rulerPickerFlyoutUserLeft = Canvas.GetLeft(RulerPickerPopupRootBorder);
            _rulerPickerFlyoutUserTop = Canvas.GetTop(RulerPickerPopupRootBorder);
            _rulerPickerFlyoutHasUserPosition = true;
        }

        /// <summary>
        /// Keeps the whole flyout inside PenFlyoutOverlay. With an overlay of 1000x700 and a popup
        /// of 300x200, a stored left of 850 becomes 700 (the max) and a top of -20 becomes 0.
        /// </summary>
        private void ApplyRulerPickerFlyoutUserPositionClamped(bool persistClamp = true)
        {
            if (RulerPickerPopupRootBorder is null || PenFlyoutOverlay is null)
            {
                return;
            }

            double overlayW = PenFlyoutOverlay.ActualWidth;
            double overlayH = PenFlyoutOverlay.ActualHeight;
            // Before the overlay has a size, every max would be 0 and the flyout would snap to the
            // origin, so nothing is done.
            if (overlayW < 1 || overlayH < 1)
            {
                return;
            }

            double popupW = RulerPickerPopupRootBorder.ActualWidth;
            double popupH = RulerPickerPopupRootBorder.ActualHeight;
            // A popup wider than the overlay gives a max of 0, which pins it to the left edge; a
            // popup size of 0 (not laid out yet) is treated as 1.
            double maxLeft = Math.Max(0, overlayW - Math.Max(popupW, 1));
            double maxTop = Math.Max(0, overlayH - Math.Max(popupH, 1));
            double left = Math.Clamp(_rulerPickerFlyoutUserLeft, 0, maxLeft);
            double top = Math.Clamp(_rulerPickerFlyoutUserTop, 0, maxTop);
            // Drags pass true so the stored position matches what is on screen, and a later reopen
            // starts from the clamped spot.
            if (persistClamp)
            {
                _rulerPickerFlyoutUserLeft = left;
                _rulerPickerFlyoutUserTop = top;
            }

            Canvas.SetLeft(RulerPickerPopupRootBorder, left);
            Canvas.SetTop(RulerPickerPopupRootBorder, top);
        }

        /// <summary>
        /// Also ends any active drag and resets the icon, so after this no pinned behaviour
        /// remains.
        /// </summary>
        private void ClearRulerPickerPinState()
        {
            _rulerPickerFlyoutPinned = false;
            _rulerPickerFlyoutHasUserPosition = false;
            EndRulerPickerFlyoutDragGesture();
            UpdateRulerPickerPinVisual();
        }

        /// <summary>
        /// The flag makes the wiring happen once, even across repeated calls.
        /// </summary>
        private void WireRulerPickerPinDragHandlers()
        {
            if (RulerPickerDragHandle is null || _rulerPickerFlyoutDragHandlersWired)
            {
                return;
            }

            _rulerPickerFlyoutDragHandlersWired = true;
            // handledEventsToo is true so the handle still sees presses and moves that child
            // elements have already marked handled.
            RulerPickerDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(RulerPickerDragHandle_PreviewMouseLeftButtonDown), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(RulerPickerDragHandle_PreviewMouseMove), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(RulerPickerDragHandle_PreviewMouseLeftButtonUp), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(RulerPickerDragHandle_PreviewTouchDown), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(RulerPickerDragHandle_PreviewTouchMove), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(RulerPickerDragHandle_PreviewTouchUp), true);
            RulerPickerDragHandle.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(RulerPickerDragHandle_LostTouchCapture), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler(RulerPickerDragHandle_PreviewStylusDown), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewStylusMoveEvent, new StylusEventHandler(RulerPickerDragHandle_PreviewStylusMove), true);
            RulerPickerDragHandle.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(RulerPickerDragHandle_PreviewStylusUp), true);
            RulerPickerDragHandle.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler(RulerPickerDragHandle_LostStylusCapture), true);
        }

        /// <summary>
        /// A press on the pin button or inside it must not start a drag, so that its Click can
        /// toggle the pin.
        /// </summary>
        private bool IsRulerPickerPinButtonSource(DependencyObject? src)
        {
            if (src is null || RulerPickerPinButton is null)
            {
                return false;
            }

            return ReferenceEquals(src, RulerPickerPinButton) || RulerPickerPinButton.IsAncestorOf(src);
        }

        /// <summary>
        /// Mouse path only; touch and stylus record the same start state in their own handlers and
        /// capture their own devices.
        /// </summary>
        private void BeginRulerPickerFlyoutDrag(Point pointerInOverlay, UIElement captureTarget)
        {
            if (!_rulerPickerFlyoutPinned || RulerPickerPopupRootBorder is null || PenFlyoutOverlay is null)
            {
                return;
            }

            _rulerPickerFlyoutDragging = true;
            _rulerPickerFlyoutDragPointerInOverlay = pointerInOverlay;
            _rulerPickerFlyoutDragStartLeft = Canvas.GetLeft(RulerPickerPopupRootBorder);
            _rulerPickerFlyoutDragStartTop = Canvas.GetTop(RulerPickerPopupRootBorder);
            // Canvas.GetLeft returns NaN when no left has been set; 0 is used so the deltas add to
            // a real number.
            if (double.IsNaN(_rulerPickerFlyoutDragStartLeft))
            {
                _rulerPickerFlyoutDragStartLeft = 0;
            }
            if (double.IsNaN(_rulerPickerFlyoutDragStartTop))
            {
                _rulerPickerFlyoutDragStartTop = 0;
            }
            try
            {
                // Mouse capture keeps moves and the button-up arriving at the handle even when the
                // pointer leaves it; a capture failure is ignored.
                captureTarget.CaptureMouse();
            }
            catch
            {
            }
        }

        /// <summary>
        /// New position = start position + pointer offset. A start of (200, 100) with the pointer
        /// moving from (50, 10) to (80, 5) gives (230, 95), which is then clamped and stored.
        /// </summary>
        private void ContinueRulerPickerFlyoutDrag(Point pointerInOverlay)
        {
            if (!_rulerPickerFlyoutDragging || !_rulerPickerFlyoutPinned || RulerPickerPopupRootBorder is null)
            {
                return;
            }

            double deltaX = pointerInOverlay.X - _rulerPickerFlyoutDragPointerInOverlay.X;
            double deltaY = pointerInOverlay.Y - _rulerPickerFlyoutDragPointerInOverlay.Y;
            _rulerPickerFlyoutUserLeft = _rulerPickerFlyoutDragStartLeft + deltaX;
            _rulerPickerFlyoutUserTop = _rulerPickerFlyoutDragStartTop + deltaY;
            _rulerPickerFlyoutHasUserPosition = true;
            ApplyRulerPickerFlyoutUserPositionClamped();
        }

        /// <summary>
        /// Starts a mouse drag on a pinned flyout, except on the pin button.
        /// </summary>
        private void RulerPickerDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_rulerPickerFlyoutPinned || PenFlyoutOverlay is null)
            {
                return;
            }

            if (IsRulerPickerPinButtonSource(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // Mouse events promoted from a stylus carry a StylusDevice; the stylus handlers
            // already run that drag, so these are skipped.
            if (e.StylusDevice is not null)
            {
                return;
            }

            // Both device fields are cleared, which marks the mouse as the owner that the mouse
            // move and up handlers check for.
            _rulerPickerFlyoutDragTouchDevice = null;
            _rulerPickerFlyoutDragStylusDevice = null;
            Point pointerInOverlay = e.GetPosition(PenFlyoutOverlay);
            BeginRulerPickerFlyoutDrag(pointerInOverlay, RulerPickerDragHandle!);
            e.Handled = true;
        }

        private void RulerPickerDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_rulerPickerFlyoutDragging || _rulerPickerFlyoutDragTouchDevice is not null || _rulerPickerFlyoutDragStylusDevice is not null)
            {
                return;
            }

            if (PenFlyoutOverlay is null)
            {
                return;
            }

            // A button released outside the handle's events ends the drag here instead of on a
            // button-up.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndRulerPickerFlyoutDragGesture();
                return;
            }

            Point pointerInOverlay = e.GetPosition(PenFlyoutOverlay);
            ContinueRulerPickerFlyoutDrag(pointerInOverlay);
            e.Handled = true;
        }

        private void RulerPickerDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_rulerPickerFlyoutDragging || _rulerPickerFlyoutDragTouchDevice is not null || _rulerPickerFlyoutDragStylusDevice is not null)
            {
                return;
            }

            EndRulerPickerFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Starts a touch drag: it records the same start state as BeginRulerPickerFlyoutDrag but
        /// captures this touch device instead of the mouse.
        /// </summary>
        private void RulerPickerDragHandle_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (!_rulerPickerFlyoutPinned || PenFlyoutOverlay is null || e.TouchDevice is null)
            {
                return;
            }

            if (IsRulerPickerPinButtonSource(e.OriginalSource as DependencyObject))
            {
                return;
            }

            _rulerPickerFlyoutDragStylusDevice = null;
            _rulerPickerFlyoutDragTouchDevice = e.TouchDevice;
            _rulerPickerFlyoutDragging = true;
            _rulerPickerFlyoutDragPointerInOverlay = e.GetTouchPoint(PenFlyoutOverlay).Position;
            _rulerPickerFlyoutDragStartLeft = Canvas.GetLeft(RulerPickerPopupRootBorder);
            _rulerPickerFlyoutDragStartTop = Canvas.GetTop(RulerPickerPopupRootBorder);
            if (double.IsNaN(_rulerPickerFlyoutDragStartLeft))
            {
                _rulerPickerFlyoutDragStartLeft = 0;
            }
            if (double.IsNaN(_rulerPickerFlyoutDragStartTop))
            {
                _rulerPickerFlyoutDragStartTop = 0;
            }
            try
            {
                e.TouchDevice.Capture(RulerPickerDragHandle!);
            }
            catch
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Only the touch device that started the drag can move the flyout; other fingers are
        /// ignored.
        /// </summary>
        private void RulerPickerDragHandle_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (!_rulerPickerFlyoutDragging || e.TouchDevice != _rulerPickerFlyoutDragTouchDevice || PenFlyoutOverlay is null)
            {
                return;
            }

            ContinueRulerPickerFlyoutDrag(e.GetTouchPoint(PenFlyoutOverlay).Position);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag only for the owning touch device; while the drag is not a touch drag, this
        /// field is null and a real touch never matches it.
        /// </summary>
        private void RulerPickerDragHandle_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _rulerPickerFlyoutDragTouchDevice)
            {
                return;
            }

            EndRulerPickerFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Covers a capture lost without a touch-up, so the drag cannot stay active.
        /// </summary>
        private void RulerPickerDragHandle_LostTouchCapture(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _rulerPickerFlyoutDragTouchDevice)
            {
                return;
            }

            EndRulerPickerFlyoutDragGesture();
        }

        /// <summary>
        /// Stylus counterpart of the touch start; it captures the stylus so its moves keep arriving
        /// at the handle.
        /// </summary>
        private void RulerPickerDragHandle_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (!_rulerPickerFlyoutPinned || PenFlyoutOverlay is null || e.StylusDevice is null)
            {
                return;
            }

            if (IsRulerPickerPinButtonSource(e.OriginalSource as DependencyObject))
            {
                return;
            }

            _rulerPickerFlyoutDragTouchDevice = null;
            _rulerPickerFlyoutDragStylusDevice = e.StylusDevice;
            _rulerPickerFlyoutDragging = true;
            _rulerPickerFlyoutDragPointerInOverlay = e.GetPosition(PenFlyoutOverlay);
            _rulerPickerFlyoutDragStartLeft = Canvas.GetLeft(RulerPickerPopupRootBorder);
            _rulerPickerFlyoutDragStartTop = Canvas.GetTop(RulerPickerPopupRootBorder);
            if (double.IsNaN(_rulerPickerFlyoutDragStartLeft))
            {
                _rulerPickerFlyoutDragStartLeft = 0;
            }
            if (double.IsNaN(_rulerPickerFlyoutDragStartTop))
            {
                _rulerPickerFlyoutDragStartTop = 0;
            }
            try
            {
                e.StylusDevice.Capture(RulerPickerDragHandle!);
            }
            catch
            {
            }
            e.Handled = true;
        }

        private void RulerPickerDragHandle_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (!_rulerPickerFlyoutDragging || e.StylusDevice != _rulerPickerFlyoutDragStylusDevice || PenFlyoutOverlay is null)
            {
                return;
            }

            ContinueRulerPickerFlyoutDrag(e.GetPosition(PenFlyoutOverlay));
            e.Handled = true;
        }

        private void RulerPickerDragHandle_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != _rulerPickerFlyoutDragStylusDevice)
            {
                return;
            }

            EndRulerPickerFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Covers a stylus capture lost without a stylus-up.
        /// </summary>
        private void RulerPickerDragHandle_LostStylusCapture(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != _rulerPickerFlyoutDragStylusDevice)
            {
                return;
            }

            EndRulerPickerFlyoutDragGesture();
        }

        /// <summary>
        /// Safe to call repeatedly: it returns at once when no drag state is left.
        /// </summary>
        private void EndRulerPickerFlyoutDragGesture()
        {
            if (!_rulerPickerFlyoutDragging && _rulerPickerFlyoutDragTouchDevice is null && _rulerPickerFlyoutDragStylusDevice is null)
            {
                return;
            }

            _rulerPickerFlyoutDragging = false;
            TouchDevice? cap = _rulerPickerFlyoutDragTouchDevice;
            StylusDevice? stylusCap = _rulerPickerFlyoutDragStylusDevice;
            // Device fields are cleared before captures are released, so the lost-capture events
            // raised by the release find no matching device and do not re-enter.
            _rulerPickerFlyoutDragTouchDevice = null;
            _rulerPickerFlyoutDragStylusDevice = null;
            try
            {
                cap?.Capture(null);
            }
            catch
            {
            }

            try
            {
                stylusCap?.Capture(null);
            }
            catch
            {
            }

            try
            {
                // Mouse capture is released only if the handle holds it, leaving any other
                // element's capture in place.
                if (RulerPickerDragHandle is not null && Mouse.Captured == RulerPickerDragHandle)
                {
                    RulerPickerDragHandle.ReleaseMouseCapture();
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
