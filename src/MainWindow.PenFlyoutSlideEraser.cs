/*
 * Turns pointer input on two pieces of the pen and eraser flyouts into gestures: a thumb that is
 * slid along the eraser flyout's track to clear ink, and a pinned pen flyout that is moved by
 * dragging its header. Mouse, touch and stylus presses each start a drag, record which device owns
 * it in shared fields, and capture that device; moves are then accepted only from the owning
 * device, and the mouse handlers stand aside while a touch or stylus device is recorded. Releasing
 * the eraser thumb far enough along its track clears every stroke, either on the main canvas with
 * an undo step and a save, or on _boardInBoardPanel when an anchor override is set. Losing capture
 * or, for the mouse, leaving the thumb cancels the slide and returns the thumb to the start of the
 * track. The pen flyout drag only runs while the flyout is pinned, and it writes the user position
 * that the clamped placement code then applies.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Undo;

namespace CalmeFen
{
    public partial class MainWindow
    {
        // Slide-to-clear: the thumb dragged along the eraser flyout's track.
        private bool _slideEraserDigitizerHandlersWired;
        /// <summary>
        /// True from a press on the thumb or its host until release, cancel or lost capture; every
        /// move and release handler checks it first.
        /// </summary>
        private bool _slideEraserDragging;
        /// <summary>
        /// Owning stylus of the current slide, or null for a mouse or touch slide; the mouse
        /// handlers ignore input while this or the touch field is set.
        /// </summary>
        private StylusDevice? _slideEraserDraggingStylusDevice;
        private TouchDevice? _slideEraserDraggingTouchDevice;
        /// <summary>
        /// Pointer X, relative to EraserSlideTrack, at the last press or move; moves shift the
        /// thumb by the difference from this value rather than to the pointer's absolute spot.
        /// </summary>
        private double _slideEraserLastPointerX;

        // The pen flyout dragged by its header.
        private bool _penFlyoutDragHandlersWired;
        /// <summary>
        /// True only between BeginPenFlyoutDrag (or the touch-down path) and
        /// EndPenFlyoutDragGesture.
        /// </summary>
        private bool _penFlyoutDragging;
        /// <summary>
        /// Pointer position, in PenFlyoutOverlay coordinates, when the drag started; each move
        /// measures its offset from this fixed point, not from the previous move.
        /// </summary>
        private Point _penFlyoutDragPointerInOverlay;
        /// <summary>
        /// Canvas.Left of PenPopupRootBorder when the drag started, with an unset (NaN) value read
        /// as 0.
        /// </summary>
        private double _penFlyoutDragStartLeft;
        private double _penFlyoutDragStartTop;
        /// <summary>
        /// Owning stylus or touch device of the flyout drag; both are null for a mouse drag, which
        /// is how the mouse handlers tell that the drag is theirs.
        /// </summary>
        private StylusDevice? _penFlyoutDragStylusDevice;
        private TouchDevice? _penFlyoutDragTouchDevice;

        /// <summary>
        /// Subscribes the slide handlers once; the flag stops a second call from adding duplicates,
        /// and it is set only after the thumb exists, so a call made before the thumb is available
        /// can be repeated later.
        /// </summary>
        private void WireEraserSlideThumbForDigitizer()
        {
            if (EraserSlideThumb == null || _slideEraserDigitizerHandlersWired)
                return;
            _slideEraserDigitizerHandlersWired = true;

            // handledEventsToo is true so the slide still sees presses and moves that the thumb or
            // a child has already marked handled.
            EraserSlideThumb.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(EraserSlideThumb_PreviewMouseLeftButtonDown), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(EraserSlideThumb_PreviewMouseMove), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(EraserSlideThumb_PreviewMouseLeftButtonUp), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.MouseLeaveEvent, new MouseEventHandler(EraserSlideThumb_MouseLeave), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchDown), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchMove), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchUp), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_LostTouchCapture), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler(EraserSlideThumb_PreviewStylusDown), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewStylusMoveEvent, new StylusEventHandler(EraserSlideThumb_PreviewStylusMove), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(EraserSlideThumb_PreviewStylusUp), handledEventsToo: true);
            EraserSlideThumb.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler(EraserSlideThumb_LostStylusCapture), handledEventsToo: true);

            // Same handlers on the tappable shell so hits that land on the frame behave like the thumb.
            if (EraserSlideHost != null)
            {
                EraserSlideHost.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(EraserSlideThumb_PreviewMouseLeftButtonDown), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(EraserSlideThumb_PreviewMouseMove), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(EraserSlideThumb_PreviewMouseLeftButtonUp), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.MouseLeaveEvent, new MouseEventHandler(EraserSlideThumb_MouseLeave), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchDown), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchMove), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_PreviewTouchUp), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(EraserSlideThumb_LostTouchCapture), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler(EraserSlideThumb_PreviewStylusDown), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewStylusMoveEvent, new StylusEventHandler(EraserSlideThumb_PreviewStylusMove), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(EraserSlideThumb_PreviewStylusUp), handledEventsToo: true);
                EraserSlideHost.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler(EraserSlideThumb_LostStylusCapture), handledEventsToo: true);
            }
        }

        /// <summary>
        /// Starts a stylus slide: the thumb is centred under the pen, kept inside
        /// 0..GetEraserSlideThumbMaxX(), and the stylus is captured so moves keep arriving after it
        /// leaves the thumb. Example: pen at X=100 on the track with a 40-wide thumb gives a left
        /// of 80.
        /// </summary>
        private void EraserSlideThumb_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (EraserSlideTrack == null || EraserSlideThumb == null || e.StylusDevice == null)
                return;

            // Clearing the touch device makes this stylus the only recorded owner, so touch and
            // mouse handlers ignore the rest of this gesture.
            _slideEraserDraggingTouchDevice = null;
            _slideEraserDraggingStylusDevice = e.StylusDevice;
            _slideEraserDragging = true;

            double pointerPos = e.GetPosition(EraserSlideTrack).X;
            _slideEraserLastPointerX = pointerPos;
            double thumbWidth = EraserSlideThumb.ActualWidth;
            double idealLeft = pointerPos - (thumbWidth * 0.5);
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(idealLeft, 0, maxLeft);

            // A failed capture is ignored; the slide still runs, but moves are received only while
            // the pen is over the thumb or host.
            try
            {
                e.StylusDevice.Capture(EraserSlideThumb);
            }
            catch
            {
                // ignore
            }

            e.Handled = true;
        }

        /// <summary>
        /// Moves the thumb by the pointer's change in X since the last event; input from any stylus
        /// other than the owner is ignored. Example: thumb at 190, maxLeft 200, delta +30 gives
        /// 200; a later delta of -30 gives 170, so motion past an edge is not recovered.
        /// </summary>
        private void EraserSlideThumb_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (!_slideEraserDragging || EraserSlideTrack == null || e.StylusDevice != _slideEraserDraggingStylusDevice)
                return;

            double pointerPos = e.GetPosition(EraserSlideTrack).X;
            double pointerDelta = pointerPos - _slideEraserLastPointerX;
            _slideEraserLastPointerX = pointerPos;
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(EraserSlideThumbTransform.X + pointerDelta, 0, maxLeft);
            e.Handled = true;
        }

        /// <summary>
        /// Release by the owning stylus ends the slide and lets CompleteSlideGesture decide whether
        /// to clear.
        /// </summary>
        private void EraserSlideThumb_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != _slideEraserDraggingStylusDevice)
                return;
            if (!_slideEraserDragging)
                return;

            EraserSlideThumb_CompleteSlideGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Cancels a stylus slide whose capture was taken away: the thumb jumps back to the start
        /// of the track and nothing is cleared or closed.
        /// </summary>
        private void EraserSlideThumb_LostStylusCapture(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != _slideEraserDraggingStylusDevice)
                return;
            if (!_slideEraserDragging)
                return;

            _slideEraserDragging = false;
            _slideEraserDraggingStylusDevice = null;
            EraserSlideThumbTransform.X = 0d;
        }

        /// <summary>
        /// Marks the host's Click handled so a press meant for the slide does not travel on as a
        /// click.
        /// </summary>
        private void EraserSlideHost_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Mouse version of the press: no device is recorded, which is what marks the slide as
        /// mouse-owned; the sender (thumb or host) captures the mouse so a drag off it keeps
        /// reporting.
        /// </summary>
        private void EraserSlideThumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (EraserSlideTrack == null || EraserSlideThumb == null)
                return;

            _slideEraserDraggingTouchDevice = null;
            _slideEraserDraggingStylusDevice = null;
            _slideEraserDragging = true;
            double pointerPos = e.GetPosition(EraserSlideTrack).X;
            _slideEraserLastPointerX = pointerPos;
            double thumbWidth = EraserSlideThumb.ActualWidth;
            double idealLeft = pointerPos - (thumbWidth * 0.5);
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(idealLeft, 0, maxLeft);
            if (sender is UIElement pressedEl)
                pressedEl.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// The device checks skip mouse events while a touch or stylus owns the slide.
        /// </summary>
        private void EraserSlideThumb_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_slideEraserDragging || EraserSlideTrack == null || _slideEraserDraggingTouchDevice != null || _slideEraserDraggingStylusDevice != null)
                return;

            double pointerPos = e.GetPosition(EraserSlideTrack).X;
            double pointerDelta = pointerPos - _slideEraserLastPointerX;
            _slideEraserLastPointerX = pointerPos;
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(EraserSlideThumbTransform.X + pointerDelta, 0, maxLeft);
            e.Handled = true;
        }

        /// <summary>
        /// Completes a mouse-owned slide and then releases the sender's capture;
        /// CompleteSlideGesture already releases the thumb and host, so this second release covers
        /// whichever one was pressed.
        /// </summary>
        private void EraserSlideThumb_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_slideEraserDragging || _slideEraserDraggingTouchDevice != null || _slideEraserDraggingStylusDevice != null)
                return;

            EraserSlideThumb_CompleteSlideGesture();
            if (sender is UIElement releasedEl)
                releasedEl.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the thumb or host during a mouse slide cancels it: capture is released and the
        /// thumb returns to 0 without clearing anything.
        /// </summary>
        private void EraserSlideThumb_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_slideEraserDragging || _slideEraserDraggingTouchDevice != null || _slideEraserDraggingStylusDevice != null)
                return;

            _slideEraserDragging = false;
            if (sender is UIElement leaveEl)
                leaveEl.ReleaseMouseCapture();
            EraserSlideThumbTransform.X = 0d;
        }

        /// <summary>
        /// Touch version of the press, with the same centring and clamping as the stylus path,
        /// recording this finger as the only device allowed to move or release the thumb.
        /// </summary>
        private void EraserSlideThumb_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (EraserSlideTrack == null || EraserSlideThumb == null || e.TouchDevice == null)
                return;

            _slideEraserDraggingStylusDevice = null;
            _slideEraserDraggingTouchDevice = e.TouchDevice;
            _slideEraserDragging = true;
            double pointerPos = e.GetTouchPoint(EraserSlideTrack).Position.X;
            _slideEraserLastPointerX = pointerPos;
            double thumbWidth = EraserSlideThumb.ActualWidth;
            double idealLeft = pointerPos - (thumbWidth * 0.5);
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(idealLeft, 0, maxLeft);
            try
            {
                e.TouchDevice.Capture(EraserSlideThumb);
            }
            catch
            {
                // ignore
            }
            e.Handled = true;
        }

        /// <summary>
        /// A second finger on the thumb fails the device check and does not move it.
        /// </summary>
        private void EraserSlideThumb_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (!_slideEraserDragging || EraserSlideTrack == null || e.TouchDevice != _slideEraserDraggingTouchDevice)
                return;

            double pointerPos = e.GetTouchPoint(EraserSlideTrack).Position.X;
            double pointerDelta = pointerPos - _slideEraserLastPointerX;
            _slideEraserLastPointerX = pointerPos;
            double maxLeft = GetEraserSlideThumbMaxX();
            EraserSlideThumbTransform.X = Math.Clamp(EraserSlideThumbTransform.X + pointerDelta, 0, maxLeft);
            e.Handled = true;
        }

        /// <summary>
        /// The device is compared before the drag flag so releases from other fingers are dropped
        /// without touching shared state.
        /// </summary>
        private void EraserSlideThumb_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _slideEraserDraggingTouchDevice)
                return;
            if (!_slideEraserDragging)
                return;

            EraserSlideThumb_CompleteSlideGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Cancels a touch slide whose capture was lost, resetting the thumb to 0 without clearing.
        /// </summary>
        private void EraserSlideThumb_LostTouchCapture(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _slideEraserDraggingTouchDevice)
                return;
            if (!_slideEraserDragging)
                return;

            _slideEraserDragging = false;
            _slideEraserDraggingTouchDevice = null;
            EraserSlideThumbTransform.X = 0d;
        }

        /// <summary>
        /// Ends a slide and acts on how far the thumb got: it releases every capture, turns the
        /// thumb's offset into a 0..1 fraction of the track, resets the thumb, closes the eraser
        /// flyout, and clears only when the fraction is at least 0.82.
        /// </summary>
        private void EraserSlideThumb_CompleteSlideGesture()
        {
            if (!_slideEraserDragging)
                return;

            // The flag goes false first so a second call during this one returns at the guard
            // above.
            _slideEraserDragging = false;
            try
            {
                EraserSlideThumb?.ReleaseMouseCapture();
                EraserSlideHost?.ReleaseMouseCapture();
            }
            catch (InvalidOperationException) { }
            // Each device field is nulled before its capture is released, so a LostTouchCapture or
            // LostStylusCapture raised by the release matches no owner and does not reset the
            // state again.
            var touchToRelease = _slideEraserDraggingTouchDevice;
            _slideEraserDraggingTouchDevice = null;
            if (touchToRelease != null)
            {
                try { touchToRelease.Capture(null); }
                catch (InvalidOperationException) { }
            }
            var stylusToRelease = _slideEraserDraggingStylusDevice;
            _slideEraserDraggingStylusDevice = null;
            if (stylusToRelease != null)
            {
                try { stylusToRelease.Capture(null); }
                catch (InvalidOperationException) { }
            }

            // Progress is read before the transform is reset. Example: maxLeft 200 and thumb at
            // 170 gives 0.85, which clears; thumb at 160 gives 0.8, which only closes the flyout.
            // With maxLeft 0 or below, progress is 0 and nothing is cleared.
            double maxLeft = GetEraserSlideThumbMaxX();
            double thumbLeftNow = EraserSlideThumbTransform.X;
            double progress = maxLeft > 0 ? thumbLeftNow / maxLeft : 0;
            EraserSlideThumbTransform.X = 0d;
            // The override is read before SetEraserFlyoutOpen(false) so the branch below uses the
            // value that was in effect while the flyout was open.
            bool openedFromBotDerivedParented = _eraserFlyoutAnchorOverride != null;
            SetEraserFlyoutOpen(false);
            if (progress >= 0.82)
            {
                // With an anchor override the clear and the switch back to the pen go to
                // _boardInBoardPanel, and the main canvas, its undo history and its toolbar are
                // left as they are.
                if (openedFromBotDerivedParented)
                {
                    _boardInBoardPanel?.ClearAllStrokesWithUndo();
                    _boardInBoardPanel?.EnterPenToolAfterClear();
                    return;
                }

                // Clearing the main canvas also leaves eraser mode and selects the pen button in
                // the toolbar.
                PerformSlideClearAllStrokes();
                ExitEraserToolMode();
                SetToolbarToggleSelected(PenButton, true);
            }
        }

        /// <summary>
        /// Clears the main canvas as one undoable step: the snapshot has to be taken before
        /// Strokes.Clear(), or the undo step would hold an empty list and the strokes could not be
        /// restored.
        /// </summary>
        private void PerformSlideClearAllStrokes()
        {
            if (MainInkCanvas == null)
                return;

            var before = CloneAllStrokesSnapshot();
            MainInkCanvas.Strokes.Clear();
            // The undo step pairs the cloned strokes with an empty list, so undo restores them and
            // redo empties the main canvas again.
            _undoController.Push(new CanvasSnapshotUndoStep(before, new System.Collections.Generic.List<Stroke>(), SnapshotCanvasKind.Main));
            // After the clear, the adapter's in-progress drawing tracking and the laser trail are
            // reset and the now-empty page is written to the store.
            _inkAdapter?.ClearActiveDrawingTracking();
            ClearLaserPointerTrail();
            PersistMainPageToStore();
        }

        /// <summary>
        /// Copies each stroke with Stroke.Clone(), so the snapshot keeps its own stroke objects;
        /// MainInkCanvas must not be null, which the caller checks before calling.
        /// </summary>
        private System.Collections.Generic.List<Stroke> CloneAllStrokesSnapshot()
        {
            var result = new System.Collections.Generic.List<Stroke>(MainInkCanvas.Strokes.Count);
            foreach (var stroke in MainInkCanvas.Strokes)
                result.Add(stroke.Clone());
            return result;
        }

        /// <summary>
        /// Returns a frozen brush; a frozen WPF brush is read-only and can be shared between
        /// elements and threads without change notifications.
        /// </summary>
        private static SolidColorBrush CreateFrozenPenPopupBrush(byte r, byte g, byte b)
        {
            var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
            b2.Freeze();
            return b2;
        }

        /// <summary>
        /// Same as CreateFrozenPenPopupBrush, with an alpha channel.
        /// </summary>
        private static SolidColorBrush CreateFrozenPenPopupArgb(byte a, byte r, byte g, byte b)
        {
            var b2 = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            b2.Freeze();
            return b2;
        }

        /// <summary>
        /// Closing the pen popup, by any route, brings the ink adapter's tool-popup state up to
        /// date.
        /// </summary>
        private void PenPopup_Closed(object? sender, EventArgs e)
        {
            SyncInkAdapterToolPopupState();
        }

        /// <summary>
        /// Toggles pinning of an open pen flyout: pinning records its current place as the user
        /// position, while unpinning clears that state and also closes the flyout.
        /// </summary>
        private void PenPopupPinButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsPenFlyoutOpen)
                return;
            if (_penFlyoutPinned)
            {
                ClearPenFlyoutPinState();
                SetPenFlyoutOpen(false);
                return;
            }

            CapturePenFlyoutPositionAsUser();
            _penFlyoutPinned = true;
            UpdatePenPopupPinVisual();
            SyncInkAdapterToolPopupState();
        }

        /// <summary>
        /// Shows pin state: the icon is turned -45 degrees when pinned and 0 when not, reusing an
        /// existing RotateTransform if there is one, and the header shows the move cursor only when
        /// pinned, matching BeginPenFlyoutDrag, which refuses to start unless pinned.
        /// </summary>
        private void UpdatePenPopupPinVisual()
        {
            if (PenPopupPinIcon != null)
            {
                PenPopupPinIcon.Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 224));
                double angle = _penFlyoutPinned ? -45 : 0;
                if (PenPopupPinIcon.RenderTransform is RotateTransform rt)
                    rt.Angle = angle;
                else
                    PenPopupPinIcon.RenderTransform = new RotateTransform(angle);
            }

            if (PenPopupDragHandle != null)
            {
                PenPopupDragHandle.Cursor = _penFlyoutPinned ? Cursors.SizeAll : Cursors.Arrow;
            }
        }

        /// <summary>
        /// Subscribes the header drag handlers once, with the same once-only flag pattern as the
        /// eraser thumb and handledEventsToo so handled events still reach the drag.
        /// </summary>
        private void WirePenPopupPinDragHandlers()
        {
            if (PenPopupDragHandle == null || _penFlyoutDragHandlersWired)
                return;
            _penFlyoutDragHandlersWired = true;

            PenPopupDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PenPopupDragHandle_PreviewMouseLeftButtonDown), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(PenPopupDragHandle_PreviewMouseMove), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(PenPopupDragHandle_PreviewMouseLeftButtonUp), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(PenPopupDragHandle_PreviewTouchDown), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(PenPopupDragHandle_PreviewTouchMove), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(PenPopupDragHandle_PreviewTouchUp), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(PenPopupDragHandle_LostTouchCapture), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler(PenPopupDragHandle_PreviewStylusDown), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewStylusMoveEvent, new StylusEventHandler(PenPopupDragHandle_PreviewStylusMove), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(PenPopupDragHandle_PreviewStylusUp), handledEventsToo: true);
            PenPopupDragHandle.AddHandler(UIElement.LostStylusCaptureEvent, new StylusEventHandler(PenPopupDragHandle_LostStylusCapture), handledEventsToo: true);
        }

        /// <summary>
        /// True when the press started on the pin button or the ink tool row, or inside them, so
        /// those controls keep their own clicks instead of starting a drag; a null source is not
        /// excluded.
        /// </summary>
        private bool IsPenPopupDragExcludedSource(DependencyObject? src)
        {
            if (src == null)
                return false;
            if (PenPopupPinButton != null && (src == PenPopupPinButton || PenPopupPinButton.IsAncestorOf(src)))
                return true;
            if (PenPopupInkToolRow != null && (src == PenPopupInkToolRow || PenPopupInkToolRow.IsAncestorOf(src)))
                return true;
            return false;
        }

        /// <summary>
        /// Starts a mouse drag from the flyout's current Canvas position. A NaN Left or Top (never
        /// set) counts as 0, so the first move does not yield NaN.
        /// </summary>
        private void BeginPenFlyoutDrag(Point pointerInOverlay, UIElement captureTarget)
        {
            if (!_penFlyoutPinned || PenPopupRootBorder == null || PenFlyoutOverlay == null)
                return;
            _penFlyoutDragging = true;
            _penFlyoutDragPointerInOverlay = pointerInOverlay;
            _penFlyoutDragStartLeft = Canvas.GetLeft(PenPopupRootBorder);
            _penFlyoutDragStartTop = Canvas.GetTop(PenPopupRootBorder);
            if (double.IsNaN(_penFlyoutDragStartLeft))
                _penFlyoutDragStartLeft = 0;
            if (double.IsNaN(_penFlyoutDragStartTop))
                _penFlyoutDragStartTop = 0;
            captureTarget.CaptureMouse();
        }

        /// <summary>
        /// Sets the user position to the start position plus the total pointer offset and applies
        /// it through the clamped placement, which also stores the clamped result. Example: start
        /// left 120, pointer moved from (50,40) to (80,30), so left becomes 150 and top becomes the
        /// start top minus 10.
        /// </summary>
        private void MovePenFlyoutDrag(Point pointerInOverlay)
        {
            if (!_penFlyoutDragging || !_penFlyoutPinned || PenPopupRootBorder == null)
                return;
            double dx = pointerInOverlay.X - _penFlyoutDragPointerInOverlay.X;
            double dy = pointerInOverlay.Y - _penFlyoutDragPointerInOverlay.Y;
            _penFlyoutUserLeft = _penFlyoutDragStartLeft + dx;
            _penFlyoutUserTop = _penFlyoutDragStartTop + dy;
            _penFlyoutHasUserPosition = true;
            ApplyPenFlyoutUserPositionClamped(persistClamp: true);
        }

        /// <summary>
        /// Ends any flyout drag, and it also runs when only a stale touch or stylus device is still
        /// recorded, so that device's capture is released too.
        /// </summary>
        private void EndPenFlyoutDragGesture()
        {
            if (!_penFlyoutDragging && _penFlyoutDragTouchDevice == null && _penFlyoutDragStylusDevice == null)
                return;
            _penFlyoutDragging = false;
            // The devices are copied to locals and the fields are nulled before capture is
            // released, so the LostTouchCapture handler that the release may raise no longer
            // matches the owner.
            var touch = _penFlyoutDragTouchDevice;
            var stylus = _penFlyoutDragStylusDevice;
            _penFlyoutDragTouchDevice = null;
            _penFlyoutDragStylusDevice = null;
            try
            {
                if (touch != null)
                    touch.Capture(null);
            }
            catch
            {
                // ignore
            }
            try
            {
                if (stylus != null)
                    stylus.Capture(null);
            }
            catch
            {
                // ignore
            }
            // The mouse is released only if the header holds it, so a capture taken by another
            // element is left alone.
            try
            {
                if (PenPopupDragHandle != null && Mouse.Captured == PenPopupDragHandle)
                    PenPopupDragHandle.ReleaseMouseCapture();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Starts a mouse drag of the pinned flyout. Mouse events that carry a StylusDevice are
        /// skipped, so a pen press does not also start a mouse drag.
        /// </summary>
        private void PenPopupDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_penFlyoutPinned || PenFlyoutOverlay == null)
                return;
            if (IsPenPopupDragExcludedSource(e.OriginalSource as DependencyObject))
                return;
            if (e.StylusDevice != null)
                return;
            _penFlyoutDragTouchDevice = null;
            _penFlyoutDragStylusDevice = null;
            BeginPenFlyoutDrag(e.GetPosition(PenFlyoutOverlay), PenPopupDragHandle);
            e.Handled = true;
        }

        private void PenPopupDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_penFlyoutDragging || _penFlyoutDragTouchDevice != null || _penFlyoutDragStylusDevice != null)
                return;
            if (PenFlyoutOverlay == null)
                return;
            // The button can be released without an up event reaching the handle; the first move
            // seen without the button down ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndPenFlyoutDragGesture();
                return;
            }
            MovePenFlyoutDrag(e.GetPosition(PenFlyoutOverlay));
            e.Handled = true;
        }

        /// <summary>
        /// Ends only a mouse-owned drag; releases during a touch or stylus drag are left to those
        /// devices.
        /// </summary>
        private void PenPopupDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_penFlyoutDragging || _penFlyoutDragTouchDevice != null || _penFlyoutDragStylusDevice != null)
                return;
            EndPenFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Touch start of the flyout drag; it repeats BeginPenFlyoutDrag's setup but captures the
        /// touch device, not the mouse, and records it as the owner.
        /// </summary>
        private void PenPopupDragHandle_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (!_penFlyoutPinned || PenFlyoutOverlay == null || e.TouchDevice == null)
                return;
            if (IsPenPopupDragExcludedSource(e.OriginalSource as DependencyObject))
                return;
            _penFlyoutDragStylusDevice = null;
            _penFlyoutDragTouchDevice = e.TouchDevice;
            _penFlyoutDragging = true;
            _penFlyoutDragPointerInOverlay = e.GetTouchPoint(PenFlyoutOverlay).Position;
            _penFlyoutDragStartLeft = Canvas.GetLeft(PenPopupRootBorder);
            _penFlyoutDragStartTop = Canvas.GetTop(PenPopupRootBorder);
            if (double.IsNaN(_penFlyoutDragStartLeft))
                _penFlyoutDragStartLeft = 0;
            if (double.IsNaN(_penFlyoutDragStartTop))
                _penFlyoutDragStartTop = 0;
            try
            {
                e.TouchDevice.Capture(PenPopupDragHandle);
            }
            catch
            {
                // ignore
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moves for fingers other than the owner are ignored.
        /// </summary>
        private void PenPopupDragHandle_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (!_penFlyoutDragging || e.TouchDevice != _penFlyoutDragTouchDevice || PenFlyoutOverlay == null)
                return;
            MovePenFlyoutDrag(e.GetTouchPoint(PenFlyoutOverlay).Position);
            e.Handled = true;
        }

        /// <summary>
        /// Release of the owning finger ends the drag; because EndPenFlyoutDragGesture nulls the
        /// field, a second up event from that finger no longer matches.
        /// </summary>
        private void PenPopupDragHandle_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _penFlyoutDragTouchDevice)
                return;
            EndPenFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Lost capture by the owning finger ends the drag with the flyout left where it was last
        /// moved.
        /// </summary>
        private void PenPopupDragHandle_LostTouchCapture(object sender, TouchEventArgs e)
        {
            if (e.TouchDevice != _penFlyoutDragTouchDevice)
                return;
            EndPenFlyoutDragGesture();
        }
    }
}
