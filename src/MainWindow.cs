/*
 * Wires up the main ink canvas and the UI around it. SetupMainInkCanvas builds the stroke adapter,
 * the dry-ink and laser overlay layers, and the custom wet-ink stylus plug-in, then pushes the
 * current pen settings into them. Pen width, color, eraser radius and finger sub-tool live in
 * window fields. ApplyMainPenToInkCanvas and RefreshWetInkPenStyleSnapshot copy those fields,
 * scaled to the canvas layout, into both ink adapters, the wet-ink preview and the board-in-board
 * panel. The file also forces an arrow mouse cursor over the ink host, draws eraser preview shapes
 * on the overlay, and hides UI before the magnifier captures the screen.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Printing;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Media.Ocr;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DocumentFormat.OpenXml.Packaging;
using CalmeFen.BoardInBoard;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Magnifier;
using CalmeFen.Prompt;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using OcrLine = Windows.Media.Ocr.OcrLine;
using OcrResult = Windows.Media.Ocr.OcrResult;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Set once the window-level mouse handlers that keep the arrow over the ink are added.</summary>
    private bool _inkAreaMouseArrowHookRegistered;

    /// <summary>
    /// Created by SetupMagnifierFlow; while it is null, the More-popup magnifier button does
    /// nothing.
    /// </summary>
    private MagnifierFlow? _magnifierFlow;

    private void WireMainInkCanvasMouseArrowCursor()
    {
        // The flag makes repeated calls harmless, so the two window-level handlers are added at
        // most once.
        if (_inkAreaMouseArrowHookRegistered)
            return;
        _inkAreaMouseArrowHookRegistered = true;
        // Passing true as handledEventsToo makes these handlers run even after an inner element,
        // such as the InkCanvas, has marked the event handled.
        AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Window_PostMouseMove_ArrowOverInkHost), true);
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(Window_PostMouseDown_ArrowOverInkHost), true);
    }

    /// <summary>鼠标移动后：按当前鼠标位置决定是否强制箭头光标。</summary>
    private void Window_PostMouseMove_ArrowOverInkHost(object sender, MouseEventArgs e)
    {
        // Mouse events promoted from stylus or touch carry a StylusDevice; only real mouse input
        // changes the cursor here.
        if (e.StylusDevice != null)
            return;
        UpdateMouseCursorOverMainInkHostFromCurrentPosition();
    }

    private void Window_PostMouseDown_ArrowOverInkHost(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null)
            return;
        UpdateMouseCursorOverMainInkHostFromCurrentPosition();
    }

    private void UpdateMouseCursorOverMainInkHostFromCurrentPosition()
    {
        if (MainInkCanvasHost == null)
            return;
        // DirectlyOver can be a non-visual element such as a text run. IsAncestorOf throws unless
        // its argument is a Visual or Visual3D, so that type is checked first.
        var over = Mouse.DirectlyOver as DependencyObject;
        if (over != null && (object.ReferenceEquals(over, MainInkCanvasHost) ||
                             ((over is Visual || over is System.Windows.Media.Media3D.Visual3D) &&
                              MainInkCanvasHost.IsAncestorOf(over))))
        {
            ApplyMouseArrowCursorToInkCanvases();
            // OverrideCursor applies to the whole application. It is cleared to null whenever the
            // pointer leaves the ink host, so other controls get their own cursors back.
            Mouse.OverrideCursor = Cursors.Arrow;
        }
        else
            Mouse.OverrideCursor = null;
    }

    private void ApplyMouseArrowCursorToInkCanvases()
    {
        if (MainInkCanvas != null)
        {
            // InkCanvas 默认 UseCustomCursor=false 时会覆盖光标；须置 true 后显式设置 Arrow。
            MainInkCanvas.UseCustomCursor = true;
            MainInkCanvas.Cursor = Cursors.Arrow;
        }

        // The selection overlay sits over the ink as well, so it gets the same arrow; otherwise
        // the cursor would change while crossing a selection.
        if (SelectionOverlayCanvas is { } sel)
            sel.Cursor = Cursors.Arrow;
    }

    /// <summary>触点矩形换算所用的板面物理毫米：先按 tablet 与产品名查表，未命中时按拆屏尺寸聚合。</summary>
    private (int wmm, int hmm) GetBoardPhysicalMmForInkContactMapping(
        CalmeFen.Ink.TouchBoardPhysicalMmQuery q)
    {
        Dictionary<int, (int, int)> splits;
        Dictionary<int, string> names;
        // Both dictionaries are copied under the lock, so the lookup below runs without holding it
        // while other threads update the HID maps.
        lock (_hidSplitLock)
        {
            splits = new Dictionary<int, (int, int)>(_hidSplitPhysicalSizes);
            names = new Dictionary<int, string>(_hidProductNameByDeviceIndex);
        }

        // Only the tablet id from the query is used. If the tablet and product names resolve to a
        // known board, those millimetres win.
        if (CalmeFen.Ink.TouchContactDeciMmToCanvasDip.TryResolveBoardMmFromTabletAndProductNames(
            q.TabletDeviceId, splits, names, out var rw, out var rh))
            return (rw, rh);
        // The fallback reads the live dictionary, so it takes the lock again for the whole
        // aggregation.
        lock (_hidSplitLock)
            return CalmeFen.Ink.TouchContactDeciMmToCanvasDip.AggregateBoardMmFromSplitSizes(_hidSplitPhysicalSizes);
    }

    /// <summary>把旋转橡皮开关状态推入两路 InkCanvasStrokeAdapter 与 BoardInBoard；<paramref name="pushObjectShapeEnToHidDevices"/> 为 false 时不下发硬件。</summary>
    private void ApplyRotateObjectEraserSettingToInkAdapters(bool pushObjectShapeEnToHidDevices = true)
    {
        // A missing toggle counts as off, so both adapters and the board-in-board panel get false.
        var on = MenuBoardRotateEraserToggle?.IsChecked == true;
        if (_inkAdapter != null)
            _inkAdapter.RotateObjectEraserEnabled = on;
        if (_inkAdapterHidPage != null)
            _inkAdapterHidPage.RotateObjectEraserEnabled = on;
        _boardInBoardPanel?.SyncRotateObjectEraser(on);

        if (!pushObjectShapeEnToHidDevices)
            return;
        var mgr = DeviceManager;
        if (mgr == null)
            return;
        // The hardware write runs on the thread pool and is not awaited, so the UI thread never
        // blocks on devices. The manager is captured in a local so a later change of DeviceManager
        // does not affect this call.
        _ = Task.Run(() => mgr.ApplyObjectShapeEnAllConnected(on));
    }

    private void SetupMainInkCanvas()
    {
        if (MainInkCanvas is not { } canvas)
            return;

        if (EraserCursorEllipse != null)
            EraserCursorEllipse.Fill = MainInkEraserPreviewFillBrush;
        if (EraserCursorRect != null)
            EraserCursorRect.Fill = MainInkEraserPreviewFillBrush;

        // The callbacks link the adapter to the undo system: new strokes are pushed with a cap,
        // erased strokes leave both stacks, and eraser and HID sessions commit their own undo
        // steps.
        _inkAdapter = new InkCanvasStrokeAdapter(
            canvas,
            stroke => PushStrokeToUndoWithCap(stroke),
            removed => RemoveStrokesFromUndoRedoStacks(removed),
            (eraseStates, editSteps) => OnEraserUndoSessionCommitted(eraseStates, editSteps),
            true,
            OnHidStrokeSessionCompletedForUndo,
            OnHidCurrentSegmentChanged);
        _inkAdapter.IsPenMode = true;
        _inkAdapter.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
        _inkAdapter.BoardPhysicalSizeMmProvider = GetBoardPhysicalMmForInkContactMapping;
        _inkAdapter.SetConnectedTouchProductNames(CopyConnectedTouchProductNames());
        _inkAdapter.EraserPreviewChanged += OnInkEraserPreviewChanged;
        // The adapter raises a preview event while erasing and an end event when it stops. The end
        // handler collapses both preview shapes and forgets the last preview.
        _inkAdapter.EraserPreviewEnded += (_, _) => CollapseMainInkEraserPreviewVisuals();
        _inkAdapter.PenFlyoutFingerSelectEnterRequested = HandlePenFlyoutFingerSelectStylusDown;
        _inkAdapter.PenFlyoutFingerSelectTransientHandleStylusUp = HandleFingerFlyoutTransientSelectStylusUp;
        _inkAdapter.PenFlyoutFingerSelectTransientDismissOnPenDownOutside =
            TryDismissFingerFlyoutTransientSelectOnPenDownOutside;
        _inkAdapter.PenFlyoutFingerPageTurnRequested =
            dir => TurnClassroomPageFromFingerSwipe(dir);
        _inkAdapter.LaserPointerSample = OnMainLaserPointerSample;

        // Any change to the stroke collection, whether from drawing, erasing or undo, queues a
        // thumbnail refresh.
        canvas.Strokes.StrokesChanged += (_, _) => QueueDisplayedThumbnailRefresh();

        // 干墨实时层与激光层：挂在 InkOverlayCanvas 上。
        if (_inkAdapter != null && InkOverlayCanvas != null)
        {
            // The dry live layer ignores hit testing, so it only displays strokes and never takes
            // input meant for the canvas below.
            var dryHost = new DryLiveVisualHostElement(_inkAdapter.DryLiveVisualRoot)
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                IsHitTestVisible = false,
            };
            InkOverlayCanvas.Children.Add(dryHost);
            _laserPointerLayer = new LaserPointerLayer();
            Canvas.SetLeft(_laserPointerLayer, 0);
            Canvas.SetTop(_laserPointerLayer, 0);
            // The laser layer is added after the dry host, so at equal Z-index it draws on top of
            // the live ink.
            InkOverlayCanvas.Children.Add(_laserPointerLayer);
            InkOverlayCanvas.SizeChanged += (_, _) => SyncLaserPointerLayerSize();
            // Called once now because SizeChanged only fires on later changes.
            SyncLaserPointerLayerSize();
        }
        // Pen settings are applied before the wet-ink setup, so the wet preview host does not
        // exist yet here. SetupMainWetInkOnMainCanvas seeds it from the canvas defaults and
        // refreshes the snapshot itself.
        ApplyMainPenToInkCanvas();
        SetupMainWetInkOnMainCanvas();
        ApplyRotateObjectEraserSettingToInkAdapters();
        WireMainInkCanvasMouseArrowCursor();
        WireTouchHidesSystemCursorUntilMouse();
    }

    private void SyncLaserPointerLayerSize()
    {
        if (_laserPointerLayer == null || InkOverlayCanvas == null)
            return;
        var ow = InkOverlayCanvas.ActualWidth;
        var oh = InkOverlayCanvas.ActualHeight;
        // Before the first layout, ActualWidth and ActualHeight are 0. Sizes under 1 DIP are
        // ignored and the layer keeps its previous size.
        if (ow < 1d || oh < 1d)
            return;
        _laserPointerLayer.Width = ow;
        _laserPointerLayer.Height = oh;
    }

    /// <summary>坐标为 <see cref="MainInkCanvas"/> 内 DIP；换算到 Overlay 后交给激光层。</summary>
    private void OnMainLaserPointerSample(int contactId, Point inkPos, LaserPointerPhase phase)
    {
        if (_laserPointerLayer == null || InkOverlayCanvas == null || MainInkCanvas == null)
            return;
        Point overlayP;
        try
        {
            // TranslatePoint throws when the two elements share no visual ancestor, for example
            // while detached. The catch then uses the ink coordinates unchanged.
            overlayP = MainInkCanvas.TranslatePoint(inkPos, InkOverlayCanvas);
        }
        catch
        {
            overlayP = inkPos;
        }
        // Each contact id keeps its own trail in the layer, so several fingers can draw laser
        // trails at once. Phases other than Down, Move and Up are ignored.
        switch (phase)
        {
            case LaserPointerPhase.Down:
                _laserPointerLayer.Begin(contactId, overlayP);
                break;
            case LaserPointerPhase.Move:
                _laserPointerLayer.Move(contactId, overlayP);
                break;
            case LaserPointerPhase.Up:
                _laserPointerLayer.End(contactId, overlayP);
                break;
        }
    }

    private void ClearLaserPointerTrail()
    {
        _laserPointerLayer?.ClearImmediate();
    }

    /// <summary>离开激光时立即清光笔迹。若正处于激光工具，恢复到进入前的荧光笔或画笔。</summary>
    private void ExitLaserForToolbarTool()
    {
        // The trail is cleared even when the laser is not the current tool.
        ClearLaserPointerTrail();
        if (_inkTool != BoardInkTool.Laser)
            return;
        // Only a saved highlighter is restored; any other earlier tool comes back as Pen.
        _inkTool = _inkToolBeforeLaser == BoardInkTool.Highlighter ? BoardInkTool.Highlighter : BoardInkTool.Pen;
        // With the pen flyout open, its finger-mode layout applies the pen settings; otherwise
        // they go straight to the canvas. Either way the chosen tool is saved to the config.
        if (IsPenFlyoutOpen)
            PenPopup_ApplyFingerModeLayout();
        else
            ApplyMainPenToInkCanvas();
        SaveConfig();
    }

    /// <summary>只在 <see cref="MainInkCanvas"/> 上挂湿墨插件与预览宿主。</summary>
    private void SetupMainWetInkOnMainCanvas()
    {
        // The adapter is needed because the presentation-mode callback and the wet-ink hooks below
        // read and set its state.
        if (MainInkCanvas == null || _inkAdapter == null)
            return;

        // 停用 InkCanvas 内置动态墨迹，由自定义插件负责湿墨显示。
        InkCanvasBuiltInDynamicInkSuppressor.TryStop(MainInkCanvas);

        // The preview host draws wet strokes before they are committed to the canvas.
        _mainWetPreviewHost = new FloatingLineVisualHost();
        // 须先于 AttachInkThread 存在。
        _mainWetInkPreviewDispatcher = new InkPreviewDispatcherManager();
        _mainWetPreviewHost.SetFrozenDrawingAttributes(MainInkCanvas.DefaultDrawingAttributes);
        _mainWetPreviewHost.AttachToInkPresenter(MainInkCanvas);
        // The ink thread is attached after the preview dispatcher is created, which the comment
        // above requires, and after the host is attached to the canvas presenter.
        _mainWetPreviewHost.AttachInkThread(_mainWetInkPreviewDispatcher, Dispatcher);

        // Finished wet strokes go to the canvas through this target and enter undo through the
        // same capped push the adapter uses.
        var commit = new InkCanvasStrokeCommitTarget(MainInkCanvas, stroke => PushStrokeToUndoWithCap(stroke));
        _mainWetInkPlugIn = new XsWetInkStylusPlugIn(
            _mainWetPreviewHost,
            _mainWetInkPreviewDispatcher,
            commit,
            () =>
            {
                // The plug-in calls this mode callback to decide whether a contact shows wet ink.
                // A missing adapter falls back to drawing. Touch being disabled, or select, shape,
                // laser or eraser being active, suppresses wet ink, because those tools do not
                // produce pen strokes.
                if (_inkAdapter == null)
                    return WetInkPresentationMode.PenStroke;
                if (!_inkAdapter.AcceptSystemTouch)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.SelectToolMode)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.ShapeToolMode)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.LaserMode)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.IsEraserContactActive || _inkAdapter.ToolEraserMode)
                    return WetInkPresentationMode.None;
                return WetInkPresentationMode.PenStroke;
            })
        {
            SkipDryCommitWhenTargetUnverified = false,
        };
        // The adapter can abort wet strokes in progress, for example when a contact turns out to
        // be an eraser, and ask whether another stylus is still drawing.
        _inkAdapter.RequestAbortTransientWetInk = () => _mainWetInkPlugIn?.AbortTransientWetStrokes();
        _inkAdapter.HasActiveWetInkDrawing = excludeStylusId =>
        {
            // With no excluded id it asks about any active wet stroke; with an id it ignores that
            // stylus. If the plug-in is missing, the answer is false.
            return excludeStylusId is not { } ex
                ? _mainWetInkPlugIn?.HasActiveWetStrokes ?? false
                : _mainWetInkPlugIn?.HasActiveWetStrokesOtherThan(ex) ?? false;
        };

        InkCanvasBuiltInDynamicInkSuppressor.AddStylusPlugIn(MainInkCanvas, _mainWetInkPlugIn);
        InkCanvasBuiltInDynamicInkSuppressor.TryStop(MainInkCanvas);
        WireRulerConstraintToInk();
        RefreshWetInkPenStyleSnapshot();
        WireInkCanvasSizeChangedForStrokeScale();
        InkWindowTouchFeedbackSuppressor.Attach(this, RootGrid, MainInkCanvasHost, MainInkCanvas, InkOverlayCanvas,
            BottomToolbarHost);
        // The pipeline prewarm is queued at Loaded priority, so pending higher-priority dispatcher
        // work such as layout and rendering runs first.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => _mainWetPreviewHost?.PrewarmInkVisualPipeline());
    }

    /// <summary>画布或宿主尺寸变化时：触发笔划缩放并刷新笔样式。</summary>
    private void WireInkCanvasSizeChangedForStrokeScale()
    {
        // A canvas resize rescales existing strokes and publishes the new canvas size to the HID
        // mapping.
        if (MainInkCanvas != null)
            MainInkCanvas.SizeChanged += (_, _) =>
            {
                TryScaleInkStrokesToMatchCanvasSize();
                PublishHidMapCanvasSize();
            };
        // A host resize changes the layout scale that effective widths depend on, so the wet-ink
        // snapshot is rebuilt.
        if (MainInkCanvasHost != null)
            MainInkCanvasHost.SizeChanged += (_, _) => { RefreshWetInkPenStyleSnapshot(); };
    }

    private void OnInkEraserPreviewChanged(object? sender, InkEraserPreviewInfo e)
    {
        // Previews from the adapter always use the plain look; the HID contour look is only chosen
        // by callers that pass true.
        UpdateEraserCursorVisual(e, false);
    }

    private void CollapseMainInkEraserPreviewVisuals()
    {
        _lastMainInkEraserPreview = null;
        if (EraserCursorEllipse != null)
            EraserCursorEllipse.Visibility = Visibility.Collapsed;
        if (EraserCursorRect != null)
            EraserCursorRect.Visibility = Visibility.Collapsed;
    }

    /// <param name="hidContour">为 true 时使用 HID 轮廓外观，否则使用普通外观。</param>
    private void UpdateEraserCursorVisual(InkEraserPreviewInfo info, bool hidContour = false)
    {
        if (InkOverlayCanvas == null || MainInkCanvas == null) return;
        // The latest preview is kept so it can be redrawn later; collapsing the preview resets it
        // to null.
        _lastMainInkEraserPreview = info;

        // The rectangle path needs both shapes. If either is missing, a rectangle preview falls
        // through and is drawn as a circle.
        if (info.IsRectangle && EraserCursorRect != null && EraserCursorEllipse != null)
        {
            EraserCursorEllipse.Visibility = Visibility.Collapsed;
            EraserCursorRect.Visibility = Visibility.Visible;
            if (hidContour)
                InkEraserRectPreviewChrome.ApplyHidContourChrome(EraserCursorRect);
            else
                InkEraserRectPreviewChrome.ApplyPlainChrome(EraserCursorRect);
            InkEraserRectPreviewChrome.SetSizeIfChanged(EraserCursorRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.ApplyCornerRadius(EraserCursorRect, info.RectangleWidth, info.RectangleHeight);
            // The preview center becomes a top-left corner in ink coordinates. For example, center
            // (100, 50) with a 40×20 rectangle gives (80, 40). The point is then mapped into the
            // overlay, and the rotation is applied separately.
            var leftTopInk = new Point(
                info.CenterInk.X - info.RectangleWidth * 0.5,
                info.CenterInk.Y - info.RectangleHeight * 0.5);
            var leftTopOverlay = MainInkCanvas.TranslatePoint(leftTopInk, InkOverlayCanvas);
            InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(EraserCursorRect, leftTopOverlay.X, leftTopOverlay.Y);
            InkEraserRectPreviewChrome.SetRotateAngleIfChanged(EraserCursorRectRotate, info.RotationDegrees);
            return;
        }

        if (EraserCursorRect != null)
            EraserCursorRect.Visibility = Visibility.Collapsed;
        if (EraserCursorEllipse == null) return;
        EraserCursorEllipse.Visibility = Visibility.Visible;
        if (hidContour)
            InkEraserRectPreviewChrome.ApplyHidContourChrome(EraserCursorEllipse);
        else
            InkEraserRectPreviewChrome.ApplyPlainChrome(EraserCursorEllipse);

        // A contact-sized circle follows the touch diameter; otherwise the configured eraser
        // radius, scaled to the canvas, is used. For example, a 30 DIP contact at (100, 100) gives
        // radius 15, size 30 and top-left (85, 85).
        double radius = info.IsContactSizedCircle
            ? info.ContactCircleDiameter * 0.5
            : GetEffectiveMainEraserRadiusForCanvas();
        double size = radius * 2;
        InkEraserRectPreviewChrome.SetSizeIfChanged(EraserCursorEllipse, size, size);
        var topLeftInk = new Point(info.CenterInk.X - radius, info.CenterInk.Y - radius);
        var topLeftOverlay = MainInkCanvas.TranslatePoint(topLeftInk, InkOverlayCanvas);
        InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(EraserCursorEllipse, topLeftOverlay.X, topLeftOverlay.Y);
    }

    /// <summary>主画布宿主相对 1080p 的布局缩放。</summary>
    private double GetMainInkLayoutScaleVsFhd()
    {
        // Before the host exists the scale is 1.0, so raw settings pass through unchanged.
        return MainInkCanvasHost == null
            ? 1.0
            : InkLayoutScale.GetScaleVsFhd(MainInkCanvasHost.ActualWidth, MainInkCanvasHost.ActualHeight);
    }

    /// <summary>按布局缩放换算尺寸；HID 缩放生效时再除以其视觉缩放。</summary>
    private float ApplyMainInkCanvasEffectiveScale(float rawValue)
    {
        var s = GetMainInkLayoutScaleVsFhd();
        // The layout scale multiplies the value, and an active HID zoom divides it, so strokes
        // keep their on-screen thickness when zoomed. For example, raw 4, layout scale 1.5 and
        // zoom 2 give 3; without zoom the result is 6. A zoom at or below 1e-6 is ignored to avoid
        // dividing by almost zero.
        if (MainInkCanvasHost != null && MainInkCanvasHost.ActualWidth > 0 && MainInkCanvasHost.ActualHeight > 0
            && TryGetHidZoomVisualScale(MainInkCanvasHost.ActualWidth, MainInkCanvasHost.ActualHeight, out var zvs)
            && zvs > 1e-6)
            return (float)(rawValue * s / zvs);
        return (float)(rawValue * s);
    }

    private float GetEffectiveMainPenWidthForCanvas()
    {
        return ApplyMainInkCanvasEffectiveScale(_mainPenWidth);
    }

    private DrawingAttributes CreateSmallPenDrawingAttributes()
    {
        return InkPenDrawingAttributes.CreatePen(GetEffectiveMainPenWidthForCanvas(), _mainPenColor);
    }

    private float GetEffectiveLargePenWidthForCanvas()
    {
        return ApplyMainInkCanvasEffectiveScale(_largePenWidth);
    }

    private float GetEffectiveMainEraserRadiusForCanvas()
    {
        return ApplyMainInkCanvasEffectiveScale(_eraserRadius);
    }

    private bool IsBoardDualPenEnabled()
    {
        return MenuBoardDualPenToggle?.IsChecked == true;
    }

    private bool IsLocalHighlighterInk()
    {
        // A left pick of 2 overrides the highlighter and laser tools, so the pen slots are used
        // instead.
        return _inkTool == BoardInkTool.Highlighter && _penFlyoutLeftPick != 2;
    }

    private bool IsLocalLaserInk()
    {
        return _inkTool == BoardInkTool.Laser && _penFlyoutLeftPick != 2;
    }

    private float GetEffectiveHighlighterWidthForCanvas()
    {
        return ApplyMainInkCanvasEffectiveScale(_highlighterWidth);
    }

    private int PenFlyoutActivePenSlot()
    {
        // Only pick 1 selects the second (large) pen; 0, 2 and any other value map to slot 0, the
        // main pen.
        return _penFlyoutLeftPick == 1 ? 1 : 0;
    }

    /// <summary>
    /// Laser is checked first, then highlighter, then the active pen slot. The getters and setters
    /// below use the same order, so the flyout reads and writes the same field.
    /// </summary>
    private float GetEditingPenWidth()
    {
        if (IsLocalLaserInk())
            return _laserWidth;
        if (IsLocalHighlighterInk())
            return _highlighterWidth;
        return PenFlyoutActivePenSlot() == 0 ? _mainPenWidth : _largePenWidth;
    }

    private System.Windows.Media.Color GetEditingPenColor()
    {
        if (IsLocalLaserInk())
            return _laserColor;
        if (IsLocalHighlighterInk())
            return _highlighterColor;
        return PenFlyoutActivePenSlot() == 0 ? _mainPenColor : _largePenColor;
    }

    private void SetEditingPenWidth(float w)
    {
        // Laser and highlighter widths are snapped to their allowed steps; main and large pen
        // widths are stored as given.
        if (IsLocalLaserInk())
            _laserWidth = LaserPointerLayer.SnapWidth(w);
        else if (IsLocalHighlighterInk())
            _highlighterWidth = InkPenDrawingAttributes.SnapHighlighterWidth(w);
        else if (PenFlyoutActivePenSlot() == 0)
            _mainPenWidth = w;
        else
            _largePenWidth = w;
    }

    private void SetEditingPenColor(System.Windows.Media.Color c)
    {
        // The laser color is stored fully opaque and the highlighter gets its translucent alpha,
        // whatever alpha the picked color had.
        if (IsLocalLaserInk())
            _laserColor = InkPenDrawingAttributes.OpaqueRgb(c);
        else if (IsLocalHighlighterInk())
            _highlighterColor = InkPenDrawingAttributes.WithHighlighterAlpha(c);
        else if (PenFlyoutActivePenSlot() == 0)
            _mainPenColor = c;
        else
            _largePenColor = c;
    }

    /// <summary>把当前笔样式、双笔与手指模式同步到湿墨插件及各适配器。</summary>
    private void RefreshWetInkPenStyleSnapshot()
    {
        // Product names reach both adapters even when the plug-in is missing; in that case only
        // the board-in-board panel is synced after them.
        var names = CopyConnectedTouchProductNames();
        _inkAdapter?.SetConnectedTouchProductNames(names);
        _inkAdapterHidPage?.SetConnectedTouchProductNames(names);
        if (_mainWetInkPlugIn == null || MainInkCanvas == null)
        {
            SyncBoardInBoardInkFromMain();
            return;
        }

        var dualLayout = IsBoardDualPenEnabled();
        // Dual-pen on the canvas needs the menu toggle and a size threshold above 0; a null
        // threshold fails the pattern and turns it off.
        var canvasDual = dualLayout && _largePenContactDiameterThreshold is > 0;
        var fingerOn = MenuBoardFingerPenToggle?.IsChecked == true;
        // Finger sub-tool 0 means erase, 1 select and 2 page turn. Any other value, or finger mode
        // off, leaves all three false.
        var touchErase = fingerOn && _penFlyoutFingerSubTool == 0;
        var touchSelect = fingerOn && _penFlyoutFingerSubTool == 1;
        var touchPage = fingerOn && _penFlyoutFingerSubTool == 2;
        if (_inkAdapter != null)
        {
            _inkAdapter.PenFlyoutFingerTouchEraseMode = touchErase;
            _inkAdapter.PenFlyoutFingerTouchSelectMode = touchSelect;
            _inkAdapter.PenFlyoutFingerTouchPageMode = touchPage;
        }

        if (_inkAdapterHidPage != null)
        {
            _inkAdapterHidPage.PenFlyoutFingerTouchEraseMode = touchErase;
            _inkAdapterHidPage.PenFlyoutFingerTouchSelectMode = touchSelect;
            _inkAdapterHidPage.PenFlyoutFingerTouchPageMode = touchPage;
        }

        var previewDa = CreateSmallPenDrawingAttributes();
        // A highlighter wet preview exists only while the local highlighter is active. Its
        // presence sets the snapshot's highlighter flag and also turns off canvas dual-pen.
        DrawingAttributes? highlighterWetPreview = null;
        if (IsLocalHighlighterInk())
        {
            highlighterWetPreview = InkPenDrawingAttributes.CreateHighlighter(
                GetEffectiveHighlighterWidthForCanvas(), _highlighterColor);
        }

        // Widths in the snapshot are the scaled, effective values; the contact threshold stays a
        // raw diameter.
        var glueMerge = new WetInkPenStyleSnapshot(
            previewDa,
            _largePenContactDiameterThreshold,
            GetEffectiveMainPenWidthForCanvas(),
            _mainPenColor,
            GetEffectiveLargePenWidthForCanvas(),
            _largePenColor,
            canvasDual && !IsLocalHighlighterInk(),
            fingerOn,
            touchErase,
            touchSelect,
            touchPage,
            highlighterWetPreview != null,
            highlighterWetPreview,
            names);

        _mainWetInkPlugIn.UpdatePenStyleSnapshot(glueMerge);
        SyncBoardInBoardInkFromMain();
    }

    private void ApplyLiveTaperUseDevicePressureFromMenu()
    {
        InkLiveTaperProcessor.SetUseDevicePressureForTaper(
            MenuBoardPressureToggle == null || MenuBoardPressureToggle.IsChecked == true);
    }

    private void ApplyMainPenToInkCanvas()
    {
        ApplyLiveTaperUseDevicePressureFromMenu();
        var eraserEffR = GetEffectiveMainEraserRadiusForCanvas();
        var hl = IsLocalHighlighterInk();
        var lasMode = IsLocalLaserInk();
        // The laser state is read before LaserMode is updated, so the trail is cleared only when
        // leaving laser mode, not on every call.
        var laserWasOn = _inkAdapter is { LaserMode: true };
        if (hl)
        {
            var hw = GetEffectiveHighlighterWidthForCanvas();
            // The main adapter gets the highlighter or the main pen. Laser mode is set as a
            // separate flag, so the main pen stays applied underneath.
            _inkAdapter?.ApplyPen(hw, _highlighterColor, true);
        }
        else
        {
            var wP = GetEffectiveMainPenWidthForCanvas();
            _inkAdapter?.ApplyPen(wP, _mainPenColor, false);
        }

        if (_inkAdapter != null)
            _inkAdapter.LaserMode = lasMode;
        if (laserWasOn && !lasMode)
            ClearLaserPointerTrail();
        if (lasMode)
        {
            _laserPointerLayer?.SetColor(_laserColor);
            _laserPointerLayer?.SetThickness(_laserWidth);
        }
        var wP2 = GetEffectiveMainPenWidthForCanvas();
        // The HID page adapter and both instrument pens always use the main pen, whatever the
        // local tool is.
        _inkAdapterHidPage?.ApplyPen(wP2, _mainPenColor, false);
        _inkAdapter?.SetInstrumentPen(wP2, _mainPenColor);
        _inkAdapterHidPage?.SetInstrumentPen(wP2, _mainPenColor);
        _inkAdapter?.SetEraserRadius(eraserEffR);
        _inkAdapterHidPage?.SetEraserRadius(eraserEffR);

        // The preview host is missing during the first call from SetupMainInkCanvas.
        // SetupMainWetInkOnMainCanvas then seeds it from the canvas defaults.
        if (MainInkCanvas != null && _mainWetPreviewHost != null)
        {
            var inst = hl
                ? InkPenDrawingAttributes.CreateHighlighter(GetEffectiveHighlighterWidthForCanvas(), _highlighterColor)
                : CreateSmallPenDrawingAttributes();
            _mainWetPreviewHost.SetFrozenDrawingAttributes(inst);
        }

        RefreshWetInkPenStyleSnapshot();
    }

    private void MainInkCanvas_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
    }

    private void SetupMagnifierFlow()
    {
        // The flow is handed callbacks to close the curtain, hide the UI before capture, restore
        // the UI afterwards and report a failed capture.
        _magnifierFlow = new MagnifierFlow(
            this,
            CloseCurtain,
            PrepareMagnifierUiHidden,
            RestoreAfterMagnifierClosed,
            ShowMagnifierCaptureFailedPrompt);
    }

    private void ShowMagnifierCaptureFailedPrompt()
    {
        ShowAppPromptCooperatingWithAiAnswer(
            Localizer.GetString("message.screen_capture_failed"),
            Localizer.GetString("toolbar.magnifier"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning,
            PromptVisualTone.Standard);
    }

    private void MorePopupMagnifierButton_Click(object sender, RoutedEventArgs e)
    {
        _magnifierFlow?.Start();
    }

    private void PrepareMagnifierUiHidden()
    {
        // Flyouts, shape mode and marquee selection are closed, and bloom chrome and the pen
        // flyout are hidden, so none of them appear in the capture.
        CloseAllToolbarFlyouts(false);
        ExitShapeToolMode();
        ExitMarqueeSelectToolMode();
        SetToolbarToggleSelected(MoreButton, false);
        SetBloomChromeHiddenForScreenCapture(true);
        HidePenFlyoutOverlayForMagnifier();
        // Layout is forced to run now, so the collapsed elements take effect before the flow
        // continues.
        UpdateLayout();
        PenFlyoutOverlay?.UpdateLayout();
    }

    /// <summary>放大镜截屏前隐藏画笔浮层，并关闭其命中测试。</summary>
    private void HidePenFlyoutOverlayForMagnifier()
    {
        // The flag prevents hiding twice; it stays set until something else resets it.
        if (PenFlyoutOverlay == null || _penFlyoutOverlayHiddenForMagnifier)
            return;
        _penFlyoutOverlayHiddenForMagnifier = true;
        PenFlyoutOverlay.Visibility = Visibility.Collapsed;
        PenFlyoutOverlay.IsHitTestVisible = false;
    }
}
