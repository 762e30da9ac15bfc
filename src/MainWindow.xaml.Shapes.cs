/*
 * Runs the shape tool, the movable shape picker panel and phone picture upload for the board
 * window. The picker panel sits on PenFlyoutOverlay. When pinned, it can be dragged by mouse,
 * touch or stylus. Each drag records where the pointer and panel started, then moves the panel by
 * the pointer's offset and keeps it inside the overlay. In shape mode, a press on
 * SelectionOverlayCanvas starts a drag tracked in MainInkCanvas coordinates. Moves redraw a
 * preview path on InkOverlayCanvas, and release turns the drag into ink strokes that go on the
 * undo stack and are selected. The upload part shows a QR card and finds a free spot for each
 * incoming picture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.Shapes;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace CalmeFen
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>Least distance between the centres of uploaded pictures placed on the board.</summary>
        private const double UploadMinCenterSeparationPx = 96;

        /// <summary>
        /// True from EnterShapeToolMode until ExitShapeToolMode; every shape overlay handler checks
        /// it before acting on input.
        /// </summary>
        private bool _shapeToolActive;
        private bool _shapeOverlayWired;
        private bool _shapePickerFlyoutDragHandlersWired;
        /// <summary>
        /// Set by BeginShapeDrag and cleared by CommitShapeDrag, EnterShapeToolMode and
        /// ExitShapeToolMode; move and release handlers ignore input while it is false.
        /// </summary>
        private bool _shapeDragging;
        /// <summary>
        /// Both drag points are in MainInkCanvas coordinates: strokes are built from them directly,
        /// and the preview translates them to InkOverlayCanvas first.
        /// </summary>
        private Point _shapeDragStartInk;
        private Point _shapeDragCurrentInk;
        /// <summary>
        /// Created lazily by EnsureShapePreviewPath and set back to null by ClearShapePreview, so
        /// null means no preview is on the overlay.
        /// </summary>
        private System.Windows.Shapes.Path? _shapePreviewPath;

        // The shape picker flyout dragged by its header.
        private bool _shapePickerFlyoutDragging;
        /// <summary>
        /// Once set, opening or repositioning a pinned panel uses the stored left/top instead of
        /// anchoring it above the More button.
        /// </summary>
        private bool _shapePickerFlyoutHasUserPosition;
        private double _shapePickerFlyoutUserLeft;
        private double _shapePickerFlyoutUserTop;
        /// <summary>
        /// Pointer position in PenFlyoutOverlay at press time; moves add the pointer's offset from
        /// it to the start left/top, so the panel keeps its offset from the pointer.
        /// </summary>
        private Point _shapePickerFlyoutDragPointerInOverlay;
        private double _shapePickerFlyoutDragStartLeft;
        private double _shapePickerFlyoutDragStartTop;
        /// <summary>
        /// At most one of these two is non-null: touch down sets only the touch field, stylus down
        /// sets only the stylus field, and a mouse drag leaves both null.
        /// </summary>
        private StylusDevice? _shapePickerFlyoutDragStylusDevice;
        private TouchDevice? _shapePickerFlyoutDragTouchDevice;

        /// <summary>Phone upload of pictures to the board (QR code), and the count placed so far.</summary>
        private CalmeFen.Share.ImageUploadSession? _imageUploadSession;
        /// <summary>
        /// Makes sure the close button handler and the window Closed handler are attached only
        /// once.
        /// </summary>
        private bool _uploadQrCloseWired;
        /// <summary>
        /// Raised by one for every cascade attempt in FindUploadPlacementCenter and never reset
        /// here, so later uploads keep stepping to new cascade slots.
        /// </summary>
        private int _uploadPlacementSerial;

        // ---------- 形状菜单 / 弹出板 ----------

        /// <summary>拖拽手把按下：记录指针在 PenFlyoutOverlay 中的位置与板的画布坐标。</summary>
        private void BeginShapePickerFlyoutDrag(MediaPoint pointerInOverlay, UIElement captureTarget)
        {
            // Only a pinned panel can be dragged; an unpinned one stays anchored to the toolbar.
            if (!_shapePickerFlyoutPinned || ShapePickerPopupRootBorder == null || PenFlyoutOverlay == null)
                return;

            _shapePickerFlyoutDragging = true;
            _shapePickerFlyoutDragPointerInOverlay = pointerInOverlay;
            // Canvas.GetLeft/GetTop return NaN when no position was ever set, so NaN is taken as
            // 0.
            _shapePickerFlyoutDragStartLeft =
                System.Windows.Controls.Canvas.GetLeft(ShapePickerPopupRootBorder);
            _shapePickerFlyoutDragStartTop =
                System.Windows.Controls.Canvas.GetTop(ShapePickerPopupRootBorder);
            if (double.IsNaN(_shapePickerFlyoutDragStartLeft))
                _shapePickerFlyoutDragStartLeft = 0;
            if (double.IsNaN(_shapePickerFlyoutDragStartTop))
                _shapePickerFlyoutDragStartTop = 0;

            // Mouse capture keeps move and release events coming to the handle when the pointer
            // leaves it.
            captureTarget.CaptureMouse();
        }

        private void MoveShapePickerFlyoutDrag(MediaPoint pointerInOverlay)
        {
            if (!_shapePickerFlyoutDragging ||
                !_shapePickerFlyoutPinned ||
                ShapePickerPopupRootBorder == null)
                return;

            // Example: press at (100, 50) with the panel at left 300, top 200; pointer moves to
            // (140, 20), so dx = 40 and dy = -30, giving a user position of (340, 170) before
            // clamping.
            double dx = pointerInOverlay.X - _shapePickerFlyoutDragPointerInOverlay.X;
            double dy = pointerInOverlay.Y - _shapePickerFlyoutDragPointerInOverlay.Y;
            _shapePickerFlyoutUserLeft = _shapePickerFlyoutDragStartLeft + dx;
            _shapePickerFlyoutUserTop = _shapePickerFlyoutDragStartTop + dy;
            _shapePickerFlyoutHasUserPosition = true;
            // The clamp is stored during a drag. After pushing past an edge, the panel moves back
            // as soon as the pointer reverses.
            ApplyShapePickerFlyoutUserPositionClamped(persistClamp: true);
        }

        private void EndShapePickerFlyoutDragGesture()
        {
            // Returns when no drag of any kind is active, so a second call from an up event and a
            // lost-capture event does nothing.
            if (!_shapePickerFlyoutDragging &&
                _shapePickerFlyoutDragTouchDevice == null &&
                _shapePickerFlyoutDragStylusDevice == null)
                return;

            _shapePickerFlyoutDragging = false;

            // The devices are copied and cleared before capture is released. A LostTouchCapture or
            // LostStylusCapture raised by the release then finds no matching device and returns.
            TouchDevice capturedTouch = _shapePickerFlyoutDragTouchDevice;
            StylusDevice capturedStylus = _shapePickerFlyoutDragStylusDevice;
            _shapePickerFlyoutDragTouchDevice = null;
            _shapePickerFlyoutDragStylusDevice = null;

            // Each release has its own try, so a throw from one device still lets the remaining
            // releases run.
            try
            {
                if (capturedTouch != null)
                    capturedTouch.Capture(null);
            }
            catch { }
            try
            {
                if (capturedStylus != null)
                    capturedStylus.Capture(null);
            }
            catch { }
            try
            {
                // Mouse capture is released only when the handle holds it, so capture taken by
                // another element is left alone.
                if (ShapePickerDragHandle != null &&
                    ReferenceEquals(Mouse.Captured, ShapePickerDragHandle))
                    ShapePickerDragHandle.ReleaseMouseCapture();
            }
            catch { }
        }

        /// <summary>
        /// 将板当前放置坐标记入用户位置。
        /// </summary>
        private void CaptureShapePickerFlyoutPositionAsUser()
        {
            // Keeps the same NaN-to-0 rule as a drag start. Marking the position as the user's
            // makes later opens and repositions reuse it instead of the toolbar anchor.
            if (ShapePickerPopupRootBorder == null)
                return;

            _shapePickerFlyoutUserLeft = Canvas.GetLeft(ShapePickerPopupRootBorder);
            _shapePickerFlyoutUserTop = Canvas.GetTop(ShapePickerPopupRootBorder);
            if (double.IsNaN(_shapePickerFlyoutUserLeft))
                _shapePickerFlyoutUserLeft = 0;
            if (double.IsNaN(_shapePickerFlyoutUserTop))
                _shapePickerFlyoutUserTop = 0;
            _shapePickerFlyoutHasUserPosition = true;
        }

        /// <summary>
        /// 按叠层有效宽高夹紧左上角。<paramref name="persistClamp"/> 为假时仅设置当前 Canvas，不写入用户偏移。
        /// </summary>
        private void ApplyShapePickerFlyoutUserPositionClamped(bool persistClamp = true)
        {
            if (ShapePickerPopupRootBorder == null || PenFlyoutOverlay == null)
                return;

            double overlayW = PenFlyoutOverlay.ActualWidth;
            double overlayH = PenFlyoutOverlay.ActualHeight;
            // Before the overlay has been laid out its size is 0. Both the canvas position and the
            // stored offset are then left unchanged.
            if (overlayW < 1 || overlayH < 1)
                return;

            double panelW = ShapePickerPopupRootBorder.ActualWidth;
            double panelH = ShapePickerPopupRootBorder.ActualHeight;
            // Example: overlay 800 by 600 and panel 200 by 150 give maxLeft 600 and maxTop 450, so
            // a stored left of -30 becomes 0 and 700 becomes 600. Math.Max(panel, 1) keeps an
            // unmeasured panel from allowing the full overlay width.
            double maxLeft = Math.Max(0, overlayW - Math.Max(panelW, 1));
            double maxTop = Math.Max(0, overlayH - Math.Max(panelH, 1));

            double effLeft = Math.Clamp(_shapePickerFlyoutUserLeft, 0, maxLeft);
            double effTop = Math.Clamp(_shapePickerFlyoutUserTop, 0, maxTop);
            // Open and reposition pass false, so a temporarily smaller overlay does not overwrite
            // the stored spot. When the overlay grows again, the panel returns there.
            if (persistClamp)
            {
                _shapePickerFlyoutUserLeft = effLeft;
                _shapePickerFlyoutUserTop = effTop;
            }

            System.Windows.Controls.Canvas.SetLeft(ShapePickerPopupRootBorder, effLeft);
            System.Windows.Controls.Canvas.SetTop(ShapePickerPopupRootBorder, effTop);
        }

        private void ShapePickerDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_shapePickerFlyoutPinned || PenFlyoutOverlay == null)
                return;
            // Presses on the pin button are left for the button itself.
            if (IsShapePickerPinButtonSource(e.OriginalSource as DependencyObject))
                return;
            // Mouse events promoted from a stylus carry a StylusDevice. They are skipped because
            // the stylus handlers already start that drag.
            if (e.StylusDevice != null)
                return;

            // Clearing both device fields marks this as a mouse drag, which the mouse move and up
            // handlers require.
            _shapePickerFlyoutDragTouchDevice = null;
            _shapePickerFlyoutDragStylusDevice = null;
            BeginShapePickerFlyoutDrag(
                e.GetPosition(PenFlyoutOverlay),
                ShapePickerDragHandle);
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_shapePickerFlyoutDragging ||
                _shapePickerFlyoutDragTouchDevice != null ||
                _shapePickerFlyoutDragStylusDevice != null)
                return;
            if (PenFlyoutOverlay == null)
                return;
            // If the left button is no longer down when a move arrives, the release was missed, so
            // the drag is ended here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndShapePickerFlyoutDragGesture();
                return;
            }

            MoveShapePickerFlyoutDrag(e.GetPosition(PenFlyoutOverlay));
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A mouse up during a touch or stylus drag is ignored so that it does not end the
            // other device's gesture.
            if (!_shapePickerFlyoutDragging ||
                _shapePickerFlyoutDragTouchDevice != null ||
                _shapePickerFlyoutDragStylusDevice != null)
                return;

            EndShapePickerFlyoutDragGesture();
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (!_shapePickerFlyoutPinned || PenFlyoutOverlay == null || e.TouchDevice == null)
                return;
            if (IsShapePickerPinButtonSource(e.OriginalSource as DependencyObject))
                return;

            _shapePickerFlyoutDragStylusDevice = null;
            // Same setup as BeginShapePickerFlyoutDrag, except that the touch device is recorded
            // and captured instead of the mouse.
            _shapePickerFlyoutDragTouchDevice = e.TouchDevice;
            _shapePickerFlyoutDragging = true;
            _shapePickerFlyoutDragPointerInOverlay =
                e.GetTouchPoint(PenFlyoutOverlay).Position;
            _shapePickerFlyoutDragStartLeft =
                System.Windows.Controls.Canvas.GetLeft(ShapePickerPopupRootBorder);
            _shapePickerFlyoutDragStartTop =
                System.Windows.Controls.Canvas.GetTop(ShapePickerPopupRootBorder);
            if (double.IsNaN(_shapePickerFlyoutDragStartLeft))
                _shapePickerFlyoutDragStartLeft = 0;
            if (double.IsNaN(_shapePickerFlyoutDragStartTop))
                _shapePickerFlyoutDragStartTop = 0;

            try
            {
                // A failed capture is ignored and the drag proceeds without it.
                e.TouchDevice.Capture(ShapePickerDragHandle);
            }
            catch { }
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            // Only the touch device that started the drag can move the panel; other fingers are
            // ignored.
            if (!_shapePickerFlyoutDragging ||
                !ReferenceEquals(e.TouchDevice, _shapePickerFlyoutDragTouchDevice) ||
                PenFlyoutOverlay == null)
                return;

            MoveShapePickerFlyoutDrag(e.GetTouchPoint(PenFlyoutOverlay).Position);
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (!ReferenceEquals(e.TouchDevice, _shapePickerFlyoutDragTouchDevice))
                return;

            EndShapePickerFlyoutDragGesture();
            e.Handled = true;
        }

        /// <summary>
        /// Losing capture ends the drag the same way a release does.
        /// </summary>
        private void ShapePickerDragHandle_LostTouchCapture(object sender, TouchEventArgs e)
        {
            if (!ReferenceEquals(e.TouchDevice, _shapePickerFlyoutDragTouchDevice))
                return;
            EndShapePickerFlyoutDragGesture();
        }

        private void ShapePickerDragHandle_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (!_shapePickerFlyoutPinned || PenFlyoutOverlay == null ||
                e.StylusDevice == null)
                return;
            if (IsShapePickerPinButtonSource(e.OriginalSource as DependencyObject))
                return;

            _shapePickerFlyoutDragTouchDevice = null;
            // Stylus drag mirrors the touch path, with the stylus device recorded and captured.
            _shapePickerFlyoutDragStylusDevice = e.StylusDevice;
            _shapePickerFlyoutDragging = true;
            _shapePickerFlyoutDragPointerInOverlay =
                e.GetPosition(PenFlyoutOverlay);
            _shapePickerFlyoutDragStartLeft =
                System.Windows.Controls.Canvas.GetLeft(ShapePickerPopupRootBorder);
            _shapePickerFlyoutDragStartTop =
                System.Windows.Controls.Canvas.GetTop(ShapePickerPopupRootBorder);
            if (double.IsNaN(_shapePickerFlyoutDragStartLeft))
                _shapePickerFlyoutDragStartLeft = 0;
            if (double.IsNaN(_shapePickerFlyoutDragStartTop))
                _shapePickerFlyoutDragStartTop = 0;

            try
            {
                e.StylusDevice.Capture(ShapePickerDragHandle);
            }
            catch { }
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            // Only the stylus that started the drag moves the panel.
            if (!_shapePickerFlyoutDragging ||
                !ReferenceEquals(e.StylusDevice, _shapePickerFlyoutDragStylusDevice) ||
                PenFlyoutOverlay == null)
                return;

            MoveShapePickerFlyoutDrag(e.GetPosition(PenFlyoutOverlay));
            e.Handled = true;
        }

        private void ShapePickerDragHandle_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (!ReferenceEquals(e.StylusDevice, _shapePickerFlyoutDragStylusDevice))
                return;

            EndShapePickerFlyoutDragGesture();
            e.Handled = true;
        }

        private void ShapePickerDragHandle_LostStylusCapture(object sender, StylusEventArgs e)
        {
            if (!ReferenceEquals(e.StylusDevice, _shapePickerFlyoutDragStylusDevice))
                return;
            EndShapePickerFlyoutDragGesture();
        }

        private void ClearShapePickerHighlight()
        {
            if (ShapePickerGrid == null)
                return;
            // Resets every button in the grid, whether or not it carries a shape kind.
            foreach (var child in ShapePickerGrid.Children)
            {
                if (child is Button btn)
                    btn.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        private void HighlightShapePickerButton(Button selected)
        {
            // Clearing first keeps at most one button highlighted.
            ClearShapePickerHighlight();
            selected.Background = (MediaBrush)FindResource("ShapePickerItemHoverBrush");
        }

        private void UpdateShapePickerHighlight()
        {
            // Highlights the button whose Tag equals _selectedShapeKind. No button is highlighted
            // when the tool is inactive or no Tag matches.
            if (!_shapeToolActive)
            {
                ClearShapePickerHighlight();
                return;
            }

            if (ShapePickerGrid == null)
                return;

            foreach (var child in ShapePickerGrid.Children)
            {
                if (child is Button btn && btn.Tag is ShapeKind kind)
                {
                    if (kind == _selectedShapeKind)
                    {
                        HighlightShapePickerButton(btn);
                        return;
                    }
                }
            }
            ClearShapePickerHighlight();
        }

        /// <summary>打开/关闭形状菜单板（与更多菜单独立叠加点）。</summary>
        private void SetShapePickerFlyoutOpen(bool open)
        {
            if (ShapePickerPopupRootBorder == null)
                return;
            // Asking for the state the panel is already in does nothing, so positioning and sync
            // are not repeated.
            if (open == IsShapePickerFlyoutOpen)
                return;

            if (open)
            {
                // A pinned panel with a stored spot is placed there before it is shown, without
                // changing the stored spot.
                if (_shapePickerFlyoutPinned && _shapePickerFlyoutHasUserPosition)
                    ApplyShapePickerFlyoutUserPositionClamped(persistClamp: false);
                ApplyToolbarFlyoutRootOpenState(ShapePickerPopupRootBorder, true);
                UpdateShapePickerHighlight();
                UpdateShapePickerPinVisual();
                // Positions the panel now and again at Loaded priority, after layout has measured
                // its real size.
                UpdateShapePickerFlyoutPosition();
                ShapePickerFlyout_OpenedOrClosed(null, EventArgs.Empty);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(UpdateShapePickerFlyoutPosition));
            }
            else
            {
                // Closing ends any panel drag so device capture does not outlive the open panel.
                EndShapePickerFlyoutDragGesture();
                ApplyToolbarFlyoutRootOpenState(ShapePickerPopupRootBorder, false);
                ShapePickerFlyout_OpenedOrClosed(null, EventArgs.Empty);
            }
        }

        private void CloseAllShapeFlyouts(bool respectShapePickerPin = false)
        {
            // With respectShapePickerPin, callers such as BeginShapeDrag leave the panel open when
            // ShouldKeepShapePickerFlyoutOpen says so.
            if (respectShapePickerPin && ShouldKeepShapePickerFlyoutOpen)
                return;
            SetShapePickerFlyoutOpen(false);
        }

        private void UpdateShapePickerFlyoutPosition()
        {
            // Acts only while the panel is open.
            if (MoreButton == null || ShapePickerPopupRootBorder == null || PenFlyoutOverlay == null || !IsShapePickerFlyoutOpen)
                return;
            // Any exception during positioning is swallowed and the panel keeps its previous
            // place.
            try
            {
                // SizeChanged 与 Dispatcher.Loaded 晚于 Canvas.Left 时 ActualWidth 常仍停在上一趟布局 → 用户钉板会画到错误列、与 PositionOverlayRoot 时序不一致。
                ShapePickerPopupRootBorder.UpdateLayout();
                // A pinned panel with a stored spot skips toolbar anchoring entirely.
                if (_shapePickerFlyoutPinned && _shapePickerFlyoutHasUserPosition)
                {
                    ApplyShapePickerFlyoutUserPositionClamped(persistClamp: false);
                    return;
                }

                // Otherwise the panel is placed above the anchor element resolved from MoreButton.
                Button shapeFlyoutAnchorButton = ResolveFlyoutAnchorElement(MoreButton);
                PositionToolbarFlyoutAboveAnchor(
                    ShapePickerPopupRootBorder,
                    MoreButton,
                    shapeFlyoutAnchorButton);
            }
            catch
            {
            }
        }

        private void ShapePickerPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A size change re-runs positioning, so the clamp and anchor use the new ActualWidth
            // and ActualHeight.
            UpdateShapePickerFlyoutPosition();
        }

        private void ShapePickerFlyout_OpenedOrClosed(object sender, EventArgs e)
        {
            // Opening or closing the panel keeps the ink adapter's popup state in step.
            SyncInkAdapterToolPopupState();
        }

        // ---------- 形状模式 ----------

        private void EnterShapeToolMode(ShapeKind kind)
        {
            // Other tool modes are exited first, so shape mode is the only one acting on pointer
            // input.
            ExitMarqueeSelectToolMode();
            ExitEraserToolMode();
            ExitLaserForToolbarTool();
            // The pen panel closes unless it is pinned.
            if (!_penFlyoutPinned)
                SetPenFlyoutOpen(false);

            _shapeToolActive = true;
            _selectedShapeKind = kind;
            _shapeDragging = false;

            if (_inkAdapter != null)
                _inkAdapter.ShapeToolMode = true;

            // EditingMode None stops the InkCanvas from drawing its own strokes, so the overlay
            // handlers own the drag.
            if (MainInkCanvas != null)
                MainInkCanvas.EditingMode = InkCanvasEditingMode.None;

            SetToolbarToggleSelected(MoreButton, true);
            SetToolbarToggleSelected(PenButton, false);
            SetToolbarToggleSelected(SelectButton, false);
            SetToolbarToggleSelected(EraserButton, false);

            // The overlay must be visible and hit-testable to receive the presses that start shape
            // drags.
            if (SelectionOverlayCanvas != null)
            {
                SelectionOverlayCanvas.Visibility = Visibility.Visible;
                SelectionOverlayCanvas.IsHitTestVisible = true;
            }

            // Wet strokes and toolbar gestures already under way are abandoned so they do not
            // finish on top of shape mode.
            _mainWetInkPlugIn?.AbortTransientWetStrokes();
            ToolbarBloomOverlayHost?.AbandonActiveCorePointerGesture();
            ClearShapePreview();
        }

        private void ExitShapeToolMode()
        {
            // Returns early when shape mode is already off, so repeated calls do not hide the
            // overlay or clear the More button.
            if (!_shapeToolActive)
                return;

            _shapeToolActive = false;
            _shapeDragging = false;
            ClearShapePreview();

            if (_inkAdapter != null)
                _inkAdapter.ShapeToolMode = false;

            // The overlay stays up when the select tool is active, because that tool also uses it.
            if (SelectionOverlayCanvas != null && !IsSelectToolActive)
            {
                SelectionOverlayCanvas.Visibility = Visibility.Collapsed;
                SelectionOverlayCanvas.IsHitTestVisible = false;
            }

            SetToolbarToggleSelected(MoreButton, false);
        }

        // ---------- SelectionOverlayCanvas 上的拖拽 ----------

        private void ShapeOverlay_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // The stylus path does not capture, unlike the mouse and touch paths.
            if (!_shapeToolActive || MainInkCanvas == null)
                return;

            MediaPoint pInk = e.GetPosition(MainInkCanvas);
            BeginShapeDrag(pInk, captureMouse: false, captureTouch: null);
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging || MainInkCanvas == null)
                return;

            _shapeDragCurrentInk = e.GetPosition(MainInkCanvas);
            UpdateShapePreview();
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging)
                return;

            CommitShapeDrag();
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_shapeToolActive || MainInkCanvas == null)
                return;
            // Mouse events promoted from a stylus are skipped because the stylus handler has
            // already started this drag.
            if (e.StylusDevice != null)
                return;

            MediaPoint pInk = e.GetPosition(MainInkCanvas);
            BeginShapeDrag(pInk, captureMouse: true, captureTouch: null);
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (!_shapeToolActive || MainInkCanvas == null)
                return;

            var touch = e.TouchDevice;
            if (touch == null)
                return;

            MediaPoint pInk = e.GetTouchPoint(MainInkCanvas).Position;
            BeginShapeDrag(pInk, captureMouse: false, captureTouch: touch);
            e.Handled = true;
        }

        private void BeginShapeDrag(MediaPoint pInk, bool captureMouse, TouchDevice captureTouch)
        {
            // Starting a shape closes the More panel and any unpinned picker panel.
            DismissMoreFlyoutIfOpen();
            if (IsShapePickerFlyoutOpen)
                CloseAllShapeFlyouts(respectShapePickerPin: true);

            // Start and current points are equal, so the first preview has zero size.
            _shapeDragStartInk = pInk;
            _shapeDragCurrentInk = pInk;
            _shapeDragging = true;
            UpdateShapePreview();

            // The mouse is captured to the overlay. A touch device is captured to it when one is
            // given, and a capture failure is ignored.
            if (captureMouse)
            {
                SelectionOverlayCanvas?.CaptureMouse();
                return;
            }

            if (captureTouch != null)
            {
                try
                {
                    captureTouch.Capture(SelectionOverlayCanvas);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void ShapeOverlay_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging || MainInkCanvas == null)
                return;
            // A move without the left button down is ignored, but the drag stays active until an
            // up event commits it.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            _shapeDragCurrentInk = e.GetPosition(MainInkCanvas);
            UpdateShapePreview();
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging || MainInkCanvas == null)
                return;

            _shapeDragCurrentInk = e.GetTouchPoint(MainInkCanvas).Position;
            UpdateShapePreview();
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging)
                return;

            CommitShapeDrag();
            e.Handled = true;
        }

        private void ShapeOverlay_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (!_shapeToolActive || !_shapeDragging)
                return;

            CommitShapeDrag();
            e.Handled = true;
        }

        private void CommitShapeDrag()
        {
            // The flag is cleared first so later up events from any device find no drag to commit.
            _shapeDragging = false;

            try
            {
                // Mouse capture is released whatever device drove the drag; an
                // InvalidOperationException is ignored.
                SelectionOverlayCanvas?.ReleaseMouseCapture();
            }
            catch (InvalidOperationException)
            {
            }

            if (MainInkCanvas == null)
            {
                ClearShapePreview();
                return;
            }

            // The same small pen attributes as the preview are used, so the committed shape
            // matches what was shown.
            DrawingAttributes attrs = CreateSmallPenDrawingAttributes();
            // The factory can return several strokes. Each one is added to the canvas and pushed
            // to undo separately.
            IReadOnlyList<Stroke> strokes = ShapeStrokeFactory.CreateStrokes(
                _selectedShapeKind,
                _shapeDragStartInk,
                _shapeDragCurrentInk,
                attrs);

            var added = new List<Stroke>(strokes.Count);
            foreach (Stroke s in strokes)
            {
                MainInkCanvas.Strokes.Add(s);
                PushStrokeToUndoWithCap(s);
                added.Add(s);
            }

            ClearShapePreview();

            // When no strokes were produced, nothing is selected and the picker highlight is left
            // as it was.
            if (added.Count > 0)
            {
                ClearShapePickerHighlight();
                SelectStrokesAfterShapeDraw(added);
            }
        }

        private void EnsureShapePreviewPath()
        {
            // The path is built once per drag and reused by every update until ClearShapePreview
            // drops it.
            if (_shapePreviewPath != null || InkOverlayCanvas == null || MainInkCanvas == null)
                return;

            DrawingAttributes attrs = CreateSmallPenDrawingAttributes();
            // IsHitTestVisible false keeps the preview from taking the pointer events the overlay
            // handlers need.
            _shapePreviewPath = new System.Windows.Shapes.Path
            {
                Stroke = new MediaSolidColorBrush(attrs.Color),
                StrokeThickness = Math.Max(1.0, attrs.Width),
                Fill = MediaBrushes.Transparent,
                IsHitTestVisible = false
            };
            InkOverlayCanvas.Children.Add(_shapePreviewPath);
        }

        private void UpdateShapePreview()
        {
            if (MainInkCanvas == null || InkOverlayCanvas == null)
                return;

            EnsureShapePreviewPath();
            if (_shapePreviewPath == null)
                return;

            // Colour and width are reapplied on every update, so a pen setting change shows in the
            // preview.
            DrawingAttributes attrs = CreateSmallPenDrawingAttributes();
            _shapePreviewPath.Stroke = new MediaSolidColorBrush(attrs.Color);
            _shapePreviewPath.StrokeThickness = Math.Max(1.0, attrs.Width);

            // The drag points are in ink canvas coordinates, so they are translated into
            // InkOverlayCanvas space before the geometry is built.
            MediaPoint pStart = MainInkCanvas.TranslatePoint(_shapeDragStartInk, InkOverlayCanvas);
            MediaPoint pEnd = MainInkCanvas.TranslatePoint(_shapeDragCurrentInk, InkOverlayCanvas);

            _shapePreviewPath.Data = ShapeGeometryBuilder.BuildPreviewGeometry(
                _selectedShapeKind,
                pStart,
                pEnd);
            // The geometry is already in overlay coordinates, so the path sits at the canvas
            // origin with no transform.
            _shapePreviewPath.RenderTransform = null;
            System.Windows.Controls.Canvas.SetLeft(_shapePreviewPath, 0);
            System.Windows.Controls.Canvas.SetTop(_shapePreviewPath, 0);
        }

        private void ClearShapePreview()
        {
            if (_shapePreviewPath == null)
                return;

            // Removing the path from the overlay and dropping the reference makes the next update
            // build a fresh one.
            if (InkOverlayCanvas != null)
                InkOverlayCanvas.Children.Remove(_shapePreviewPath);
            _shapePreviewPath = null;
        }


        // ---------- 手机图片上传 ----------

        /// <summary>创建图片上传会话。</summary>
        private void SetupImageUploadSession()
        {
            // The session receives an ImageUploadChrome built around this window.
            _imageUploadSession = new CalmeFen.Share.ImageUploadSession(
                new ImageUploadChrome(this));
        }

        private void StopLanImageUploadHost()
        {
            _imageUploadSession?.Stop();
        }

        private bool IsUploadQrVisible =>
            UploadQrCard != null && UploadQrCard.Visibility == Visibility.Visible;

        private void ShowUploadQr(System.Windows.Media.Imaging.BitmapSource qr)
        {
            if (UploadQrCard == null) return;
            // The close button and the window Closed handler are wired on first show only; closing
            // the window hides the card.
            if (!_uploadQrCloseWired)
            {
                _uploadQrCloseWired = true;
                BottomToolbarControl.WireButton(
                    UploadQrCard.CloseButtonControl,
                    OnUploadQrCloseClick);
                Closed += (_, _) => HideUploadQr();
            }
            UploadQrCard.QrSource = qr;
            UploadQrCard.ModeText = Localizer.GetString("sign.title_lan");
            UploadQrCard.Caption = Localizer.GetString("upload.qr_caption");
            UploadQrCard.Visibility = Visibility.Visible;
            // The classroom QR cards are re-laid out whenever this card's visibility changes, both
            // here and in HideUploadQr.
            PlaceClassroomQrCards();
        }

        private void HideUploadQr()
        {
            if (UploadQrCard != null)
                UploadQrCard.Visibility = Visibility.Collapsed;
            PlaceClassroomQrCards();
        }

        private void OnUploadQrCloseClick(object sender, RoutedEventArgs e)
        {
            // The close button stops the upload session rather than hiding the card directly.
            e.Handled = true;
            StopLanImageUploadHost();
        }

        private void TransferImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when _allowSystemTouch is false.
            if (!_allowSystemTouch) return;
            SetMoreFlyoutOpen(false);
            _imageUploadSession?.StartFromUser();
        }

        private Point FindUploadPlacementCenter(
            double canvasW, double canvasH,
            double itemW, double itemH)
        {
            // Candidates are kept inside the middle 80% of the canvas: 10% margins on each side.
            double marginX = canvasW * 0.10;
            double maxX = canvasW * 0.90;
            double marginTop = canvasH * 0.10;
            double maxY = canvasH * 0.90;
            var screenCenter = new Point(canvasW * 0.5, canvasH * 0.5);

            // Example: a 400 by 300 picture gives 300 × 0.42 = 126, above 96, so centres must be
            // 126 apart; a 200 by 150 picture gives 63, so the 96 floor applies.
            double minSep = Math.Max(
                UploadMinCenterSeparationPx,
                Math.Min(itemW, itemH) * 0.42);

            foreach (Point candidate in EnumerateUploadPlacementCandidates(
                         canvasW, canvasH, minSep,
                         screenCenter, marginX, maxX, marginTop, maxY))
            {
                // The first listed candidate that is far enough from every existing item is used.
                if (!UploadCenterTooCloseToExisting(candidate, minSep))
                    return candidate;
            }

            // The page's image and text slots are created before they are indexed for the item
            // count.
            EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
            EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
            int existingCount =
                _pageImageStore[_inkPages.CurrentIndex].Count
                + _pageTextStore[_inkPages.CurrentIndex].Count;
            // The serial is raised to at least the number of pictures and text items on the page,
            // so cascading starts past the slots they likely hold.
            if (_uploadPlacementSerial < existingCount)
                _uploadPlacementSerial = existingCount;

            // Up to 64 cascade slots are tried with a looser limit of 0.85 × minSep. Each try uses
            // up a serial number.
            for (int attempt = 0; attempt < 64; attempt++)
            {
                int seq = _uploadPlacementSerial++;
                Point withJitter = BuildCascadedUploadCenter(
                    screenCenter, seq,
                    marginX, maxX, marginTop, maxY);
                if (!UploadCenterTooCloseToExisting(withJitter, minSep * 0.85))
                    return withJitter;
            }

            // If every try is too close, the next cascade slot is returned anyway, so the method
            // always yields a point.
            int fallbackSeq = _uploadPlacementSerial++;
            return BuildCascadedUploadCenter(
                screenCenter, fallbackSeq,
                marginX, maxX, marginTop, maxY);
        }
    }
}
