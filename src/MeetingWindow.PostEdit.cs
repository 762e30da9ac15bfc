/*
 * Supports post-meeting editing of the ink canvas in two parts: whole-canvas snapshot undo/redo,
 * and an eraser-size flyout whose slider is dragged by hand-rolled pointer handling. Each new
 * stroke or clear pushes a step holding the stroke list before and after the change. Undo and redo
 * replace the canvas contents with one of those lists, move the step to the other stack and
 * refresh the bar's buttons. The flyout is wired once, sits above the eraser button and closes on
 * a press elsewhere. While a slider drag runs, _postEditSliderPointer records which device owns
 * it, and _postEditSliderThumbX and _postEditSliderLastTrackX carry the thumb and pointer
 * positions between moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalmeFen.Ink;
using CalmeFen.Undo;
using Path = System.IO.Path;

namespace CalmeFen
{
    public partial class MeetingWindow : Window
    {
        /// <summary>
        /// Call after the stroke is already on the canvas: the redo list is every current stroke,
        /// and the undo list is the same minus this one. Example: canvas A, B, C with C new gives
        /// undo [A, B] and redo [A, B, C]. Both lists hold references to the canvas's stroke
        /// objects. The capacity is clamped to 0 so an empty canvas does not produce a negative
        /// size.
        /// </summary>
        private void PushPostEditStrokeToUndo(System.Windows.Ink.Stroke stroke)
        {
            if (MeetingInkCanvas == null)
                return;

            var strokes = MeetingInkCanvas.Strokes;
            int listCount = strokes.Count;
            var undoSnap = new System.Collections.Generic.List<System.Windows.Ink.Stroke>(
                Math.Max(0, listCount - 1));
            var redoSnap = new System.Collections.Generic.List<System.Windows.Ink.Stroke>(listCount);
            foreach (var s in strokes)
            {
                redoSnap.Add(s);
                // ReferenceEquals drops only this exact instance, even if another stroke compares
                // equal to it.
                if (!ReferenceEquals(s, stroke))
                    undoSnap.Add(s);
            }

            _postEditUndo.Push(new CanvasSnapshotUndoStep(
                undoSnap,
                redoSnap,
                SnapshotCanvasKind.Main));
            RefreshPostEditUndoButtons();
        }

        /// <summary>
        /// Must run before the canvas is cleared, because it reads the strokes that are about to
        /// go. Undo restores them and redo empties the canvas again. Nothing is recorded outside
        /// post-edit mode or for an already empty canvas, so clearing nothing adds no useless step.
        /// </summary>
        private void PushPostEditClearToUndoIfActive()
        {
            if (!_postMeetingEditActive || MeetingInkCanvas == null)
                return;

            var prev = new System.Collections.Generic.List<System.Windows.Ink.Stroke>(MeetingInkCanvas.Strokes.Count);
            foreach (var s in MeetingInkCanvas.Strokes)
                prev.Add(s);

            if (prev.Count == 0)
                return;

            _postEditUndo.Push(new CanvasSnapshotUndoStep(
                prev,
                new System.Collections.Generic.List<System.Windows.Ink.Stroke>(),
                SnapshotCanvasKind.Main));
            RefreshPostEditUndoButtons();
        }

        private void ClearPostEditUndo()
        {
            _postEditUndo.ClearAll();
            RefreshPostEditUndoButtons();
        }

        /// <summary>
        /// Pops the step, applies its before-state, then moves it to the redo stack. An empty stack
        /// or inactive editing leaves everything untouched.
        /// </summary>
        private void UndoPostEditLast()
        {
            if (!_postMeetingEditActive || MeetingInkCanvas == null)
                return;

            if (!_postEditUndo.TryPopUndo(out var step))
                return;

            ApplyPostEditCanvasSnapshot(step, useUndo: true);
            _postEditUndo.PushToRedo(step);
            RefreshPostEditUndoButtons();
        }

        /// <summary>
        /// Mirror of undo: applies the after-state and moves the step back onto the undo stack.
        /// </summary>
        private void RedoPostEditLast()
        {
            if (!_postMeetingEditActive || MeetingInkCanvas == null)
                return;

            if (!_postEditUndo.TryPopRedo(out var step))
                return;

            ApplyPostEditCanvasSnapshot(step, useUndo: false);
            _postEditUndo.PushToUndo(step);
            RefreshPostEditUndoButtons();
        }

        /// <summary>
        /// Only CanvasSnapshotUndoStep is understood; any other step type is ignored silently, but
        /// the callers still move it between stacks. In-progress ink is aborted before the canvas
        /// is wiped. The snapshot is then added back as one StrokeCollection in a single Add call
        /// rather than stroke by stroke.
        /// </summary>
        private void ApplyPostEditCanvasSnapshot(IUndoStep step, bool useUndo)
        {
            if (step is not CanvasSnapshotUndoStep snap || MeetingInkCanvas == null)
                return;

            var strokes = useUndo ? snap.UndoSnapshot : snap.RedoSnapshot;
            AbortPostEditIncomingInk();
            MeetingInkCanvas.Strokes.Clear();
            if (strokes.Count > 0)
            {
                var sc = new System.Windows.Ink.StrokeCollection();
                foreach (var st in strokes)
                    sc.Add(st);
                MeetingInkCanvas.Strokes.Add(sc);
            }
        }

        /// <summary>
        /// A button is enabled only while post-edit mode is active and its stack is non-empty, so
        /// leaving edit mode greys out both.
        /// </summary>
        private void RefreshPostEditUndoButtons()
        {
            PostEditBar?.SetUndoEnabled(_postMeetingEditActive && _postEditUndo.UndoCount > 0);
            PostEditBar?.SetRedoEnabled(_postMeetingEditActive && _postEditUndo.RedoCount > 0);
        }

        /// <summary>
        /// Snapshots share stroke objects with each other and with the canvas. The caller's visited
        /// set is passed straight through to the stack's ScaleAllSnapshots.
        /// </summary>
        private void ScalePostEditUndoSnapshots(double sx, double sy, HashSet<System.Windows.Ink.Stroke> visited)
        {
            _postEditUndo.ScaleAllSnapshots(sx, sy, visited);
        }

        private bool IsPostEditEraserSizeFlyoutOpen =>
            PostEditEraserSizeFlyout != null
            && PostEditEraserSizeFlyout.Visibility == System.Windows.Visibility.Visible;

        /// <summary>
        /// Guarded by a flag so repeated calls never attach duplicate handlers. Press-and-hold and
        /// flicks are turned off on the slider and flyout so pen gestures do not get in the way of
        /// dragging. Flyout and window size changes reposition the flyout. The window-level preview
        /// down events drive dismissal on a press outside it.
        /// </summary>
        private void WirePostEditEraserSizeFlyout()
        {
            if (_postEditEraserFlyoutWired)
                return;
            _postEditEraserFlyoutWired = true;

            if (PostEditEraserSizePreview != null)
                PostEditEraserSizePreview.Fill = InkEraserPreviewChrome.FillBrush;
            if (PostEditEraserSizeSlider != null)
            {
                Stylus.SetIsPressAndHoldEnabled(PostEditEraserSizeSlider, false);
                Stylus.SetIsFlicksEnabled(PostEditEraserSizeSlider, false);
                PostEditEraserSizeSlider.ValueChanged += OnPostEditEraserSizeSliderChanged;
            }

            if (PostEditEraserSizeFlyout != null)
            {
                Stylus.SetIsPressAndHoldEnabled(PostEditEraserSizeFlyout, false);
                Stylus.SetIsFlicksEnabled(PostEditEraserSizeFlyout, false);
                PostEditEraserSizeFlyout.SizeChanged += (_, _) => UpdatePostEditEraserSizeFlyoutPosition();
                WirePostEditEraserSliderDrag(PostEditEraserSizeFlyout);
            }

            SizeChanged += (_, _) => UpdatePostEditEraserSizeFlyoutPosition();
            PreviewMouseDown += OnPreviewDismissPostEditEraserSizeFlyout;
            PreviewStylusDown += OnPreviewDismissPostEditEraserSizeFlyout;
            PreviewTouchDown += OnPreviewDismissPostEditEraserSizeFlyout;
        }

        /// <summary>
        /// Asking for the current state does nothing, except that an open flyout is repositioned.
        /// Opening syncs the slider, shows the flyout and makes the overlay hit-testable. It forces
        /// a layout so ActualWidth and ActualHeight are measured, positions the flyout, then
        /// positions it again at Loaded priority once the layout pass settles. Closing ends any
        /// drag first so device capture is released before the flyout collapses. The ink adapter is
        /// told either way.
        /// </summary>
        private void SetPostEditEraserSizeFlyoutOpen(bool open)
        {
            if (PostEditEraserSizeFlyout == null || PostEditFlyoutOverlay == null)
                return;

            if (open == IsPostEditEraserSizeFlyoutOpen)
            {
                if (open)
                    UpdatePostEditEraserSizeFlyoutPosition();
                return;
            }

            if (open)
            {
                SyncPostEditEraserSizeSliderFromRadius();
                PostEditEraserSizeFlyout.Visibility = System.Windows.Visibility.Visible;
                PostEditFlyoutOverlay.IsHitTestVisible = true;
                PostEditEraserSizeFlyout.UpdateLayout();
                UpdatePostEditEraserSizeFlyoutPosition();
                Dispatcher.BeginInvoke(new Action(UpdatePostEditEraserSizeFlyoutPosition),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                EndPostEditEraserSliderDrag();
                PostEditEraserSizeFlyout.Visibility = System.Windows.Visibility.Collapsed;
                PostEditFlyoutOverlay.IsHitTestVisible = false;
            }

            _inkAdapter?.SetToolPopupIsOpen(open);
        }

        /// <summary>
        /// The radius is clamped to the slider's 10–60 range, and an out-of-range stored radius is
        /// written back clamped. The ready flag is cleared while Value is set so the ValueChanged
        /// handler ignores this programmatic change.
        /// </summary>
        private void SyncPostEditEraserSizeSliderFromRadius()
        {
            if (PostEditEraserSizeSlider == null)
                return;

            float r = Math.Clamp(_eraserRadius, 10f, 60f);
            if (Math.Abs(_eraserRadius - r) > 0.01f)
                SetEraserRadius(r);

            _postEditEraserSizeSliderReady = false;
            PostEditEraserSizeSlider.Value = r;
            _postEditEraserSizeSliderReady = true;
            UpdatePostEditEraserSizePreview();
        }

        /// <summary>
        /// Ignores changes made while the ready flag is false. Otherwise it applies the new value
        /// as the eraser radius and resizes the preview.
        /// </summary>
        private void OnPostEditEraserSizeSliderChanged(object sender,
            System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_postEditEraserSizeSliderReady)
                return;

            SetEraserRadius((float)e.NewValue);
            UpdatePostEditEraserSizePreview();
        }

        private void UpdatePostEditEraserSizePreview()
        {
            if (PostEditEraserSizePreview == null)
                return;

            // Maps radius 10–60 linearly to a preview diameter of 14–42. Example: radius 35 gives
            // t = 0.5 and a diameter of 28.
            double t = (Math.Clamp(_eraserRadius, 10f, 60f) - 10f) / 50d;
            double diameter = 14 + t * 28;
            PostEditEraserSizePreview.Width = diameter;
            PostEditEraserSizePreview.Height = diameter;
        }

        /// <summary>XS：尺寸浮层位于橡皮按钮上方（约 8px）。</summary>
        private void UpdatePostEditEraserSizeFlyoutPosition()
        {
            // Centres the flyout horizontally over the eraser button and keeps it at least 8 from
            // the overlay's left, right and top edges. Example: button at x = 100, width 40,
            // flyout width 120 gives left = 100 + (40 − 120) / 2 = 60. It returns early while any
            // size is still unmeasured.
            if (!IsPostEditEraserSizeFlyoutOpen || PostEditEraserSizeFlyout == null ||
                PostEditFlyoutOverlay == null)
                return;

            var eraserBtn = PostEditBar?.EraserButtonControl;
            if (eraserBtn == null || eraserBtn.ActualWidth < 1 || eraserBtn.ActualHeight < 1)
                return;

            try
            {
                PostEditEraserSizeFlyout.UpdateLayout();
                double fw = PostEditEraserSizeFlyout.ActualWidth;
                double fh = PostEditEraserSizeFlyout.ActualHeight;
                if (fw < 1 || fh < 1)
                    return;

                // TransformToVisual throws when the two elements share no visual ancestor. The
                // catch below covers that.
                var eraserTopLeft = eraserBtn.TransformToVisual(PostEditFlyoutOverlay).Transform(new System.Windows.Point(0, 0));
                double left = eraserTopLeft.X + (eraserBtn.ActualWidth - fw) / 2;
                double top = eraserTopLeft.Y - fh - 8;
                // Floored at 8 so Math.Clamp never gets min > max when the overlay is narrower
                // than the flyout plus margins.
                double maxLeft = Math.Max(8, PostEditFlyoutOverlay.ActualWidth - fw - 8);

                left = Math.Clamp(left, 8, maxLeft);
                top = Math.Max(8, top);

                Canvas.SetLeft(PostEditEraserSizeFlyout, left);
                Canvas.SetTop(PostEditEraserSizeFlyout, top);
            }
            catch (Exception)
            {
                // Layout not ready
            }
        }

        /// <summary>
        /// The flyout stays open during an active slider drag, and for presses whose source is
        /// inside the flyout, on the flyout or near the slider. For a pen or finger the adapter is
        /// told a touch dismissal is starting before the flyout closes.
        /// </summary>
        private void OnPreviewDismissPostEditEraserSizeFlyout(object sender, RoutedEventArgs e)
        {
            if (!IsPostEditEraserSizeFlyoutOpen)
                return;
            if (_postEditSliderPointer != PostEditSliderPointerKind.None)
                return;
            if (e.OriginalSource is DependencyObject src && IsPostEditEraserSizeFlyoutHit(src))
                return;
            if (TryGetPreviewPosition(e, out var pos) &&
                (IsPointOnPostEditEraserSizeFlyout(pos) || IsNearPostEditEraserSlider(pos)))
                return;

            bool isStylus = e is StylusEventArgs || e is TouchEventArgs;
            if (isStylus)
                _inkAdapter?.BeginTouchDismissFromToolPopup();

            SetPostEditEraserSizeFlyoutOpen(false);
        }

        /// <summary>
        /// handledEventsToo is true so these handlers still run when the slider's own template has
        /// already marked the event handled.
        /// </summary>
        private void WirePostEditEraserSliderDrag(System.Windows.Controls.Border flyout)
        {
            flyout.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnPostEditEraserSliderMouseDown), true);
            flyout.AddHandler(UIElement.PreviewMouseMoveEvent,
                new MouseEventHandler(OnPostEditEraserSliderMouseMove), true);
            flyout.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(OnPostEditEraserSliderMouseUp), true);
            flyout.AddHandler(UIElement.LostMouseCaptureEvent,
                new MouseEventHandler(OnPostEditEraserSliderLostMouseCapture), true);
            flyout.AddHandler(UIElement.PreviewStylusDownEvent,
                new StylusDownEventHandler(OnPostEditEraserSliderStylusDown), true);
            flyout.AddHandler(UIElement.PreviewStylusMoveEvent,
                new StylusEventHandler(OnPostEditEraserSliderStylusMove), true);
            flyout.AddHandler(UIElement.PreviewStylusUpEvent,
                new StylusEventHandler(OnPostEditEraserSliderStylusUp), true);
            flyout.AddHandler(UIElement.LostStylusCaptureEvent,
                new StylusEventHandler(OnPostEditEraserSliderLostStylusCapture), true);
            flyout.AddHandler(UIElement.PreviewTouchDownEvent,
                new EventHandler<TouchEventArgs>(OnPostEditEraserSliderTouchDown), true);
            flyout.AddHandler(UIElement.PreviewTouchMoveEvent,
                new EventHandler<TouchEventArgs>(OnPostEditEraserSliderTouchMove), true);
            flyout.AddHandler(UIElement.PreviewTouchUpEvent,
                new EventHandler<TouchEventArgs>(OnPostEditEraserSliderTouchUp), true);
            flyout.AddHandler(UIElement.LostTouchCaptureEvent,
                new EventHandler<TouchEventArgs>(OnPostEditEraserSliderLostTouchCapture), true);
        }

        /// <summary>
        /// If a drag is already running, the press is swallowed. Mouse events promoted from a
        /// stylus carry a StylusDevice and are left to the stylus handlers, so one contact never
        /// starts two drags.
        /// </summary>
        private void OnPostEditEraserSliderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_postEditSliderPointer != PostEditSliderPointerKind.None)
            {
                e.Handled = true;
                return;
            }

            if (e.StylusDevice != null)
                return;

            if (!TryPostEditEraserTrackX(e.GetPosition, out double trackX))
                return;
            if (!TryBeginPostEditEraserSliderDrag(PostEditSliderPointerKind.Mouse, e.GetPosition(this),
                    trackX, () => { PostEditEraserSizeFlyout?.CaptureMouse(); }))
                return;

            e.Handled = true;
        }

        /// <summary>
        /// If the button is no longer pressed, the up event was missed, so the drag ends here
        /// instead of following a hovering mouse.
        /// </summary>
        private void OnPostEditEraserSliderMouseMove(object sender, MouseEventArgs e)
        {
            if (_postEditSliderPointer != PostEditSliderPointerKind.Mouse)
                return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndPostEditEraserSliderDrag();
                return;
            }
            if (!TryPostEditEraserTrackX(e.GetPosition, out double trackX))
                return;
            MovePostEditSliderByTrackX(trackX);
            e.Handled = true;
        }

        private void OnPostEditEraserSliderMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_postEditSliderPointer != PostEditSliderPointerKind.Mouse)
                return;
            EndPostEditEraserSliderDrag();
            e.Handled = true;
        }

        private void OnPostEditEraserSliderLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_postEditSliderPointer == PostEditSliderPointerKind.Mouse)
                EndPostEditEraserSliderDrag();
        }

        /// <summary>
        /// Only a real pen (TabletDeviceType.Stylus) is handled here; other tablet device types are
        /// left to the touch handlers. A press during an existing drag just re-captures the stylus.
        /// </summary>
        private void OnPostEditEraserSliderStylusDown(object sender, StylusDownEventArgs e)
        {
            var stylus = e.StylusDevice;
            if (stylus == null)
                return;

            var tabletType = stylus.TabletDevice?.Type;
            if (tabletType != TabletDeviceType.Stylus)
                return;

            if (_postEditSliderPointer != PostEditSliderPointerKind.None)
            {
                TryCapturePostEditEraserSliderStylus();
                e.Handled = true;
                return;
            }

            if (PostEditEraserSizeSlider == null)
                return;

            if (!TryPostEditEraserTrackX(e.GetPosition, out double trackX))
                return;
            if (!TryBeginPostEditEraserSliderDrag(PostEditSliderPointerKind.Stylus, e.GetPosition(this),
                    trackX, TryCapturePostEditEraserSliderStylus))
                return;

            e.Handled = true;
        }

        /// <summary>
        /// Accepts moves for drags owned by either stylus or touch, and skips a pen hovering in air
        /// so only contact moves the thumb.
        /// </summary>
        private void OnPostEditEraserSliderStylusMove(object sender, StylusEventArgs e)
        {
            if (!IsPostEditEraserFingerDrag() || e.StylusDevice == null || e.StylusDevice.InAir)
                return;
            if (!TryPostEditEraserTrackX(e.GetPosition, out double trackX))
                return;
            MovePostEditSliderByTrackX(trackX);
            e.Handled = true;
        }

        private void OnPostEditEraserSliderStylusUp(object sender, StylusEventArgs e)
        {
            if (_postEditSliderPointer != PostEditSliderPointerKind.Stylus)
                return;
            EndPostEditEraserSliderDrag();
            e.Handled = true;
        }

        private void OnPostEditEraserSliderLostStylusCapture(object sender, StylusEventArgs e)
        {
            if (_postEditSliderPointer == PostEditSliderPointerKind.Stylus)
                EndPostEditEraserSliderDrag();
        }

        /// <summary>
        /// A second finger during a drag only re-captures. If GetTouchPoint throws
        /// ArgumentOutOfRangeException, the press is ignored.
        /// </summary>
        private void OnPostEditEraserSliderTouchDown(object sender, TouchEventArgs e)
        {
            var touch = e.TouchDevice;
            if (touch == null)
                return;

            if (_postEditSliderPointer != PostEditSliderPointerKind.None)
            {
                TryCapturePostEditEraserSliderTouch(touch);
                e.Handled = true;
                return;
            }

            if (PostEditEraserSizeSlider == null)
                return;

            Point pos;
            double trackX;
            try
            {
                pos = e.GetTouchPoint(this).Position;
                if (!TryPostEditEraserTrackX(el => e.GetTouchPoint(el).Position, out trackX))
                    return;
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }

            if (!TryBeginPostEditEraserSliderDrag(PostEditSliderPointerKind.Touch, pos,
                    trackX, () => TryCapturePostEditEraserSliderTouch(touch)))
                return;

            e.Handled = true;
        }

        /// <summary>
        /// Moves the thumb for stylus- or touch-owned drags. A GetTouchPoint
        /// ArgumentOutOfRangeException just skips that move.
        /// </summary>
        private void OnPostEditEraserSliderTouchMove(object sender, TouchEventArgs e)
        {
            if (!IsPostEditEraserFingerDrag() || e.TouchDevice == null)
                return;

            try
            {
                if (!TryPostEditEraserTrackX(el => e.GetTouchPoint(el).Position, out double trackX))
                    return;
                MovePostEditSliderByTrackX(trackX);
                e.Handled = true;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        private void OnPostEditEraserSliderTouchUp(object sender, TouchEventArgs e)
        {
            if (_postEditSliderPointer != PostEditSliderPointerKind.Touch)
                return;
            EndPostEditEraserSliderDrag();
            e.Handled = true;
        }

        private void OnPostEditEraserSliderLostTouchCapture(object sender, TouchEventArgs e)
        {
            if (_postEditSliderPointer == PostEditSliderPointerKind.Touch)
                EndPostEditEraserSliderDrag();
        }

        private bool IsPostEditEraserFingerDrag()
        {
            return _postEditSliderPointer is PostEditSliderPointerKind.Stylus
                or PostEditSliderPointerKind.Touch;
        }

        /// <summary>
        /// Fails unless the flyout is open and the press is near the slider. If some device already
        /// owns a drag, it reports success without changing state so the caller still marks the
        /// event handled. Kind and last X are set before capture; a failed capture is ignored and
        /// the drag goes on uncaptured. The thumb then jumps to the press point.
        /// </summary>
        private bool TryBeginPostEditEraserSliderDrag(PostEditSliderPointerKind kind, Point posInWindow,
            double trackX, Action capture)
        {
            if (!IsPostEditEraserSizeFlyoutOpen || !IsNearPostEditEraserSlider(posInWindow))
                return false;

            if (_postEditSliderPointer != PostEditSliderPointerKind.None)
                return true;

            _postEditSliderPointer = kind;
            _postEditSliderLastTrackX = trackX;
            try
            {
                capture();
            }
            catch (InvalidOperationException)
            {
            }

            PlacePostEditSliderAtTrackX(trackX);
            return true;
        }

        private void TryCapturePostEditEraserSliderStylus()
        {
            try
            {
                PostEditEraserSizeFlyout?.CaptureStylus();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void TryCapturePostEditEraserSliderTouch(TouchDevice touch)
        {
            try
            {
                PostEditEraserSizeFlyout?.CaptureTouch(touch);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// ApplyTemplate makes sure the slider's template parts exist before PART_Track is looked
        /// up. The result is false if the track is missing or not yet laid out. The position is
        /// taken relative to the track, not the slider.
        /// </summary>
        private bool TryPostEditEraserTrackX(Func<IInputElement, Point> positionOf, out double trackX)
        {
            trackX = 0;
            var slider = PostEditEraserSizeSlider;
            if (slider == null)
                return false;

            slider.ApplyTemplate();
            if (slider.Template?.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track
                || track.ActualWidth < 1)
                return false;

            trackX = positionOf(track).X;
            return true;
        }

        /// <summary>
        /// Centres the thumb under the pointer. Example: track width 200, thumb 20 gives travel
        /// 180, and a press at 110 gives thumbX = 100, so fraction = 100 / 180.
        /// </summary>
        private void PlacePostEditSliderAtTrackX(double trackX)
        {
            var slider = PostEditEraserSizeSlider;
            if (slider == null
                || slider.Template?.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track)
                return;

            double travel = PostEditEraserThumbTravel(track);
            double thumbW = PostEditEraserThumbWidth(track);
            _postEditSliderThumbX = Math.Clamp(trackX - thumbW * 0.5, 0, travel);
            _postEditSliderLastTrackX = trackX;
            CommitPostEditSliderFromThumb(slider, track, travel);
        }

        /// <summary>
        /// Moves the thumb by the pointer's change since the last event instead of jumping to it,
        /// so the thumb keeps its offset from where it was grabbed. Clamping at the ends means the
        /// pointer can overshoot without affecting later deltas.
        /// </summary>
        private void MovePostEditSliderByTrackX(double trackX)
        {
            var slider = PostEditEraserSizeSlider;
            if (slider == null
                || slider.Template?.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track)
                return;

            double delta = trackX - _postEditSliderLastTrackX;
            _postEditSliderLastTrackX = trackX;
            double travel = PostEditEraserThumbTravel(track);
            _postEditSliderThumbX = Math.Clamp(_postEditSliderThumbX + delta, 0, travel);
            CommitPostEditSliderFromThumb(slider, track, travel);
        }

        /// <summary>
        /// Travel is at least 1, so the division in CommitPostEditSliderFromThumb never divides by
        /// zero.
        /// </summary>
        private static double PostEditEraserThumbTravel(System.Windows.Controls.Primitives.Track track)
        {
            double thumbWidth = PostEditEraserThumbWidth(track);
            return Math.Max(1, track.ActualWidth - thumbWidth);
        }

        /// <summary>
        /// Turns the thumb offset into a value, flipped for a reversed track. Example: Minimum 10,
        /// Maximum 60, fraction 0.5 gives 35.
        /// </summary>
        private void CommitPostEditSliderFromThumb(Slider slider,
            System.Windows.Controls.Primitives.Track track, double travel)
        {
            double fraction = Math.Clamp(_postEditSliderThumbX / travel, 0, 1);
            if (track.IsDirectionReversed)
                fraction = 1 - fraction;

            CommitPostEditSliderValue(slider,
                slider.Minimum + fraction * (slider.Maximum - slider.Minimum));
        }

        /// <summary>
        /// Falls back to DesiredSize when the thumb has not been arranged yet, and to 0 when there
        /// is no thumb.
        /// </summary>
        private static double PostEditEraserThumbWidth(System.Windows.Controls.Primitives.Track track)
        {
            double thumbWidth = track.Thumb?.ActualWidth ?? 0;
            if (thumbWidth < 1)
                thumbWidth = track.Thumb?.DesiredSize.Width ?? 0;
            return thumbWidth > 0 ? thumbWidth : 0;
        }

        /// <summary>
        /// NaN and infinity are dropped. The value snaps to TickFrequency when set: with frequency
        /// 5, 37.4 rounds to 7 × 5 = 35. Changes under 0.01 are skipped to avoid redundant
        /// ValueChanged events. Setting Value reaches SetEraserRadius through
        /// OnPostEditEraserSizeSliderChanged.
        /// </summary>
        private static void CommitPostEditSliderValue(Slider slider, double raw)
        {
            if (double.IsNaN(raw) || double.IsInfinity(raw))
                return;

            if (slider.TickFrequency > 0)
                raw = Math.Round(raw / slider.TickFrequency) * slider.TickFrequency;

            raw = Math.Clamp(raw, slider.Minimum, slider.Maximum);
            if (Math.Abs(slider.Value - raw) < 0.01)
                return;

            slider.Value = raw;
        }

        /// <summary>
        /// The owner is reset to None before any capture is released. Releasing raises the
        /// LostCapture handlers, which then see None and do not call back in here.
        /// </summary>
        private void EndPostEditEraserSliderDrag()
        {
            if (_postEditSliderPointer == PostEditSliderPointerKind.None)
                return;
            _postEditSliderPointer = PostEditSliderPointerKind.None;
            var flyout = PostEditEraserSizeFlyout;
            if (flyout == null)
                return;
            if (flyout.IsMouseCaptured)
                flyout.ReleaseMouseCapture();
            if (flyout.IsStylusCaptured)
            {
                try
                {
                    flyout.ReleaseStylusCapture();
                }
                catch (InvalidOperationException)
                {
                }
            }
            if (flyout.AreAnyTouchesCaptured)
                flyout.ReleaseAllTouchCaptures();
        }

        /// <summary>
        /// Builds the slider's bounds in window coordinates, using Min and Max so a mirroring
        /// transform still yields a valid rectangle. The bounds are inflated by 8 horizontally and
        /// 18 vertically so a press just off the thin slider still counts. TransformToAncestor
        /// failing means the slider is not under this window, and the press counts as not near.
        /// </summary>
        private bool IsNearPostEditEraserSlider(Point posInWindow)
        {
            var slider = PostEditEraserSizeSlider;
            if (slider == null || !slider.IsVisible || slider.ActualWidth < 1 || slider.ActualHeight < 1)
                return false;

            try
            {
                var tl = slider.TransformToAncestor(this).Transform(new Point(0, 0));
                var br = slider.TransformToAncestor(this).Transform(
                    new Point(slider.ActualWidth, slider.ActualHeight));
                var bounds = new Rect(
                    new Point(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y)),
                    new Point(Math.Max(tl.X, br.X), Math.Max(tl.Y, br.Y)));
                bounds.Inflate(8, 18);
                return bounds.Contains(posInWindow);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
