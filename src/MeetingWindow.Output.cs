/*
 * Builds, runs and tears down the meeting window's ink stack, and also handles clear-ink
 * confirmation, page hints, eraser previews, canvas-resize scaling and starting the live view.
 * EnsureInk creates the stroke adapter once, then wires wet ink, the mouse cursor, resize scaling
 * and an overlay host for live dry strokes; TeardownInk unhooks and disposes these pieces and
 * nulls the fields so EnsureInk can rebuild them. Clearing takes two presses within a timer
 * window, and transient page hints use the same timer pattern. Eraser previews and hull shapes are
 * computed in ink-canvas coordinates and translated into the overlay. Starting the live view picks
 * a LAN or WAN host, checks a cancel flag after each await, and cleans up in catch and finally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using CalmeFen.Ink;
using CalmeFen.Share;

namespace CalmeFen;

public partial class MeetingWindow
{
    /// <summary>The meeting pen as board strokes take it: what the main window gives a HID pad's ink while the meeting sink is active.</summary>
    internal DrawingAttributes CreateHidPenDrawingAttributes() =>
        InkPenDrawingAttributes.CreatePen(GetEffectiveMeetingPenWidth(), _meetingInkColor);

    /// <summary>
    /// Every call reapplies the eraser preview fill, but the adapter and everything wired to it is
    /// built only while _inkAdapter is null; later calls return after the fill refresh.
    /// </summary>
    private void EnsureInk()
    {
        if (EraserPreviewEllipse != null)
            EraserPreviewEllipse.Fill = InkEraserPreviewChrome.MeetingFillBrush;
        if (EraserPreviewRect != null)
            EraserPreviewRect.Fill = InkEraserPreviewChrome.MeetingFillBrush;

        if (MeetingInkCanvas == null || _inkAdapter != null)
            return;

        // The pen is set as the canvas default before the adapter exists; SetupWetInk later
        // freezes these same DefaultDrawingAttributes into the wet preview host, so this
        // assignment must come first.
        var da = InkPenDrawingAttributes.CreatePen(GetEffectiveMeetingPenWidth(), _meetingInkColor);

        MeetingInkCanvas.DefaultDrawingAttributes = da;

        // The callbacks handle a collected dry stroke, a second event that is ignored, a committed
        // eraser undo session, and a completed dry ink session.
        _inkAdapter = new InkCanvasStrokeAdapter(
            MeetingInkCanvas,
            OnMeetingDryStrokeCollected,
            _ => { },
            OnMeetingEraserUndoSessionCommitted,
            onDryInkSessionCompleted: OnMeetingDryInkSessionCompleted);
        _inkAdapter.IsPenMode = true;
        _inkAdapter.ToolEraserMode = false;
        _inkAdapter.SelectToolMode = false;
        // Real mouse input does not ink. With AcceptSystemTouch false, the wet-ink presentation
        // callback in SetupWetInk returns None until something sets it to true.
        _inkAdapter.IgnoreRealMouseInk = true;
        // A stroke that carries a signature client id is kept when it is erased over.
        _inkAdapter.PreserveStrokeOnErase = stroke =>
            XsboardStrokeSerializer.GetSignatureClientId(stroke) != null;
        _inkAdapter.AcceptSystemTouch = false;
        _inkAdapter.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
        _inkAdapter.ApplyPen(GetEffectiveMeetingPenWidth(), _meetingInkColor);
        _inkAdapter.SetEraserRadius(GetEffectiveEraserRadius());
        _inkAdapter.EraserPreviewChanged += InkAdapter_EraserPreviewChanged;
        _inkAdapter.EraserPreviewEnded += InkAdapter_EraserPreviewEnded;
        // SetupWetInk returns early while _inkAdapter is null, so it must run after the adapter is
        // assigned above.
        SetupWetInk();
        WireInkStrokeScaleOnCanvasSize();
        WireInkMouseArrowCursor();
        ApplyInkCursor(System.Windows.Input.Cursors.Arrow);
        InkWindowTouchFeedbackSuppressor.Attach(
            this,
            forMeetingWindow: false,
            RootGrid,
            MeetingInkCanvas,
            MeetingInkOverlay);

        // The host wraps the adapter's DryLiveVisualRoot and is not hit-testable, so pointer input
        // reaches the canvas. TeardownInk removes it from the overlay.
        if (MeetingInkOverlay != null)
        {
            _dryLiveHost = new DryLiveVisualHostElement(_inkAdapter.DryLiveVisualRoot)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            MeetingInkOverlay.Children.Add(_dryLiveHost);
        }
        // This is raised once when setup finishes and again on every canvas SizeChanged, through
        // the handler added in WireInkStrokeScaleOnCanvasSize.
        RaiseHidCanvasSizeChanged();
    }

    private void SetupWetInk()
    {
        // _wetInkInitialized is cleared only by TeardownInk, so wet ink is built once per ink
        // lifetime.
        if (_wetInkInitialized || MeetingInkCanvas == null || _inkAdapter == null)
            return;

        // Stops the canvas's built-in dynamic ink before the custom stylus plug-in is added
        // further down.
        InkCanvasBuiltInDynamicInkSuppressor.TryStop(MeetingInkCanvas);

        _wetPreviewHost = new FloatingLineVisualHost();
        _wetInkPreviewDispatcher = new InkPreviewDispatcherManager();
        _wetPreviewHost.SetFrozenDrawingAttributes(MeetingInkCanvas.DefaultDrawingAttributes);
        _wetPreviewHost.AttachToInkPresenter(MeetingInkCanvas);
        _wetPreviewHost.AttachInkThread(_wetInkPreviewDispatcher, Dispatcher);

        var commitTarget = new InkCanvasStrokeCommitTarget(
            MeetingInkCanvas,
            OnMeetingWetStrokeCommitted);

        // The plug-in calls this selector to choose how wet ink is presented. Without an adapter
        // it draws a pen stroke. When touch is not accepted, the select tool is on, or an eraser
        // contact or eraser tool is active, it draws nothing. Otherwise it draws a pen stroke.
        _wetInkPlugIn = new XsWetInkStylusPlugIn(
            _wetPreviewHost,
            _wetInkPreviewDispatcher,
            commitTarget,
            () => {
                if (_inkAdapter == null)
                    return WetInkPresentationMode.PenStroke;
                if (!_inkAdapter.AcceptSystemTouch)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.SelectToolMode)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.IsEraserContactActive || _inkAdapter.ToolEraserMode)
                    return WetInkPresentationMode.None;
                return WetInkPresentationMode.PenStroke;
            })
        {
            // 传感器把笔判为橡皮时，湿墨常来自并行投影层；不可因层不匹配就丢弃落墨。
            SkipDryCommitWhenTargetUnverified = false
        };
        // Both callbacks use null-conditional access, so they do nothing once TeardownInk has
        // nulled _wetInkPlugIn.
        _inkAdapter.RequestAbortTransientWetInk = () => _wetInkPlugIn?.AbortTransientWetStrokes();
        // Given a stylus id, this reports whether any other stylus has an active wet stroke; with
        // no id, it reports whether any wet stroke is active. With no plug-in it is false.
        _inkAdapter.HasActiveWetInkDrawing = excludeStylusId =>
            excludeStylusId is { } id
                ? _wetInkPlugIn?.HasActiveWetStrokesOtherThan(id) == true
                : _wetInkPlugIn?.HasActiveWetStrokes == true;

        InkCanvasBuiltInDynamicInkSuppressor.AddStylusPlugIn(MeetingInkCanvas, _wetInkPlugIn);
        ApplyMeetingPenStyle();
        // The flag is set only after the plug-in is attached. Prewarming is queued at Loaded
        // priority so it runs after layout.
        _wetInkInitialized = true;

        _ = Dispatcher.BeginInvoke(new Action(() => _wetPreviewHost?.PrewarmInkVisualPipeline()),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void TeardownInk()
    {
        LeavePostMeetingEdit();
        // Clearing the flag first lets a later EnsureInk run SetupWetInk again.
        _wetInkInitialized = false;
        CollapseEraserPreviewVisuals();

        if (_inkAdapter != null)
        {
            // The eraser preview handlers are detached before the adapter is disposed below.
            _inkAdapter.EraserPreviewChanged -= InkAdapter_EraserPreviewChanged;
            _inkAdapter.EraserPreviewEnded -= InkAdapter_EraserPreviewEnded;
        }

        if (MeetingInkCanvas != null && _wetInkPlugIn != null)
        {
            try
            {
                // A failure to remove the plug-in is swallowed so the rest of teardown still runs.
                InkCanvasBuiltInDynamicInkSuppressor.RemoveStylusPlugIn(MeetingInkCanvas, _wetInkPlugIn);
            }
            catch
            {
            }

            _wetInkPlugIn = null;
        }

        // The preview host is shut down with its dispatcher before that dispatcher is disposed.
        if (_wetPreviewHost != null && _wetInkPreviewDispatcher != null)
        {
            try { _wetPreviewHost.Shutdown(_wetInkPreviewDispatcher); }
            catch { }

            try { _wetInkPreviewDispatcher.Dispose(); }
            catch { }

            _wetInkPreviewDispatcher = null;
            _wetPreviewHost = null;
        }

        if (MeetingInkOverlay != null && _dryLiveHost != null)
        {
            MeetingInkOverlay.Children.Remove(_dryLiveHost);
            _dryLiveHost = null;
        }

        EndSignatureMouseDrag(commit: false);
        try { _inkAdapter?.Dispose(); }
        catch { }

        _inkAdapter = null;
        // Clears the global override cursor that UpdateMouseCursorOverInkFromCurrentPosition may
        // have left set.
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    internal void ClearInk()
    {
        // In desktop overlay mode the clear goes to the overlay window, and this window's confirm
        // state and hint are reset.
        if (_meetingDesktopOverlay)
        {
            CancelClearConfirm();
            DismissPageHint();
            _desktopOverlayWindow?.ClearInk();
            return;
        }

        // Second press while armed: the confirmation is cancelled and the page is cleared, unless
        // a frozen page is showing, in which case the press only disarms. For example, the first
        // press on a page with strokes arms, and a second press before the ClearConfirmMs timer
        // ticks clears it.
        if (_clearConfirmArmed)
        {
            CancelClearConfirm();
            if (!IsViewingFrozenMeetingPage)
                ClearMeetingPageInk();
            return;
        }

        // A frozen page is never cleared here; it shows the "kept" hint unless post-meeting
        // editing is active.
        if (IsViewingFrozenMeetingPage)
        {
            if (!_postMeetingEditActive)
                ShowTransientPageHint("meeting.clear.kept");
            return;
        }

        // A missing canvas or an empty one shows the "empty" hint and does not arm.
        if (MeetingInkCanvas == null || MeetingInkCanvas.Strokes.Count == 0)
        {
            ShowTransientPageHint("meeting.clear.empty");
            return;
        }

        DismissPageHint();
        ArmClearConfirm();
    }

    private void ArmClearConfirm()
    {
        _clearConfirmArmed = true;
        if (ClearConfirmHintText != null)
            ClearConfirmHintText.Text = Localizer.GetString("meeting.clear.again");
        if (ClearConfirmHint != null)
            ClearConfirmHint.Visibility = Visibility.Visible;

        // The timer is created once. Its tick disarms, so if the second press comes too late, that
        // press arms again.
        if (_clearConfirmTimer == null)
        {
            _clearConfirmTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(ClearConfirmMs)
            };
            _clearConfirmTimer.Tick += (_, _) => CancelClearConfirm();
        }
        // Stopping and then starting restarts the full interval on each arm.
        _clearConfirmTimer.Stop();
        _clearConfirmTimer.Start();
    }

    private void CancelClearConfirm()
    {
        _clearConfirmArmed = false;
        _clearConfirmTimer?.Stop();
        if (ClearConfirmHint != null)
            ClearConfirmHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>无短暂提示时隐藏提示条，并刷新会议状态徽标。</summary>
    internal void RefreshPageHint()
    {
        // The bar is hidden only when no transient hint is set, which is why DismissPageHint
        // clears the key before calling this.
        if (_pageHintTransientKey == null && PageHint != null)
            PageHint.Visibility = Visibility.Collapsed;
        UpdateMeetingStatusBadge();
    }

    private void ShowTransientPageHint(string key, params object[] args)
    {
        _pageHintTransientKey = key;
        // Empty args are stored as null so that ApplyPageHintText skips string.Format.
        _pageHintFormatArgs = args.Length == 0 ? null : args;
        ApplyPageHintText();
        if (PageHint != null)
            PageHint.Visibility = Visibility.Visible;

        // This is a separate lazily created timer, also with the ClearConfirmMs interval, whose
        // tick dismisses the hint.
        if (_pageHintTimer == null)
        {
            _pageHintTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(ClearConfirmMs)
            };
            _pageHintTimer.Tick += (_, _) => DismissPageHint();
        }
        _pageHintTimer.Stop();
        _pageHintTimer.Start();
    }

    private void DismissPageHint()
    {
        _pageHintTransientKey = null;
        _pageHintFormatArgs = null;
        _pageHintTimer?.Stop();
        RefreshPageHint();
    }

    /// <summary>切换界面语言时刷新提示条（短暂提示保留当前模式）。</summary>
    internal void RefreshPageHintTextForLanguage()
    {
        // A transient hint is looked up again in the new language with its saved format args.
        // Otherwise the normal refresh runs.
        if (_pageHintTransientKey != null && PageHintText != null)
        {
            ApplyPageHintText();
            return;
        }
        RefreshPageHint();
    }

    private void ApplyPageHintText()
    {
        if (PageHintText == null || _pageHintTransientKey == null)
            return;
        string text = Localizer.GetString(_pageHintTransientKey);
        if (_pageHintFormatArgs != null)
            text = string.Format(text, _pageHintFormatArgs);
        PageHintText.Text = text;
    }

    /// <summary>仅清本页主屏墨迹与签名缓存（供「清墨」双击确认使用）。</summary>
    private void ClearMeetingPageInk()
    {
        // In-flight wet strokes, drawing tracking, eraser previews and any signature drag are
        // ended first. The post-edit undo push comes before Strokes.Clear, while the strokes are
        // still on the canvas.
        _wetInkPlugIn?.AbortTransientWetStrokes();
        _inkAdapter?.ClearActiveDrawingTracking();
        CollapseEraserPreviewVisuals();
        EndSignatureMouseDrag(commit: false);
        PushPostEditClearToUndoIfActive();
        MeetingInkCanvas?.Strokes.Clear();
        // The signature serial is reset only for the page at the current index.
        ResetSignatureSerialOn(_meetingPages.CurrentIndex);
        UpdateSignatureStage();
    }

    internal void SetEraserRadius(float radiusPx)
    {
        // The value is clamped to 10–120, so 5 becomes 10 and 200 becomes 120. The adapter gets
        // the canvas-scaled radius, while the desktop overlay gets the unscaled clamped value.
        _eraserRadius = Math.Clamp(radiusPx, 10f, 120f);
        _inkAdapter?.SetEraserRadius(GetEffectiveEraserRadius());
        _desktopOverlayWindow?.SetEraserRadius(_eraserRadius);
    }

    internal void SetMainScreenEraserThreshold(int pixels)
    {
        // The value is clamped to 1–2000, so 0 becomes 1. The same value goes to the adapter and
        // to the desktop overlay.
        _mainScreenEraserSizeThreshold = Math.Clamp(pixels, 1, 2000);
        _inkAdapter?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
        _desktopOverlayWindow?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
    }

    private void WireInkMouseArrowCursor()
    {
        // The handlers are registered once, with handledEventsToo set to true, so they run even
        // when the canvas has already marked the mouse event handled.
        if (_inkMouseArrowHookRegistered)
            return;

        _inkMouseArrowHookRegistered = true;
        AddHandler(System.Windows.Input.Mouse.MouseMoveEvent,
            new System.Windows.Input.MouseEventHandler(PostMouseMove_ArrowOverInk), true);
        AddHandler(System.Windows.Input.Mouse.PreviewMouseDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(PostMouseDown_ArrowOverInk), true);
    }

    private void PostMouseMove_ArrowOverInk(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        // Mouse events promoted from a stylus carry a StylusDevice and are skipped, so only a real
        // mouse changes the cursor.
        if (e.StylusDevice != null)
            return;

        UpdateMouseCursorOverInkFromCurrentPosition();
    }

    private void PostMouseDown_ArrowOverInk(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null)
            return;

        UpdateMouseCursorOverInkFromCurrentPosition();
    }

    private void UpdateMouseCursorOverInkFromCurrentPosition()
    {
        if (!IsEnabled)
            return;
        // During a signature drag the move cursor is forced, both on the canvas and as the global
        // override.
        if (_signatureDragActive)
        {
            ApplyInkCursor(System.Windows.Input.Cursors.SizeAll);
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeAll;
            return;
        }

        var over = System.Windows.Input.Mouse.DirectlyOver as System.Windows.DependencyObject;
        if (over == null || MeetingInkCanvas == null)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            return;
        }
        // The pointer must be over the canvas itself or a Visual or Visual3D inside it, because
        // IsAncestorOf accepts only those types. Anywhere else, the override is cleared.
        if (over != MeetingInkCanvas &&
            !((over is System.Windows.Media.Visual || over is System.Windows.Media.Media3D.Visual3D) &&
              MeetingInkCanvas.IsAncestorOf(over)))
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            return;
        }

        var posInk = System.Windows.Input.Mouse.GetPosition(MeetingInkCanvas);
        // Shows SizeAll when the point hits a signature and Arrow otherwise. The cursor is set on
        // the canvas and as the global override.
        var overSignature = HitTestSignatureClientAt(posInk) != null;
        var cursor = overSignature
            ? System.Windows.Input.Cursors.SizeAll
            : System.Windows.Input.Cursors.Arrow;
        ApplyInkCursor(cursor);
        System.Windows.Input.Mouse.OverrideCursor = cursor;
    }

    private void ApplyInkCursor(System.Windows.Input.Cursor cursor)
    {
        if (MeetingInkCanvas == null)
            return;

        // UseCustomCursor makes the InkCanvas show the given cursor instead of its own.
        MeetingInkCanvas.UseCustomCursor = true;
        MeetingInkCanvas.Cursor = cursor;
    }

    /// <summary>主屏墨迹无界 FHD 逻辑空间：橡皮半径随 ActualSize/1920 缩放，与笔画同比。</summary>
    private float GetEffectiveEraserRadius()
    {
        // Before layout, when either side is below 1, the unscaled radius is returned. Otherwise
        // it is multiplied by the canvas scale factor; for example, radius 40 with a factor of 1.5
        // gives 60.
        if (MeetingInkCanvas == null ||
            MeetingInkCanvas.ActualWidth < 1 || MeetingInkCanvas.ActualHeight < 1)
            return _eraserRadius;
        return (float)(_eraserRadius * InkLayoutScale.GetScaleVsFhd(
            MeetingInkCanvas.ActualWidth, MeetingInkCanvas.ActualHeight));
    }

    /// <summary>橡皮预览回传：同时点亮实机可擦区 Holder 暂停投屏。</summary>
    private void InkAdapter_EraserPreviewChanged(object? sender, InkEraserPreviewInfo info)
    {
        // Every preview update also begins the live-view eraser hold, and the end event below
        // releases it.
        BeginLiveViewEraserHold();
        UpdateEraserPreviewVisual(info);
    }

    /// <summary>橡皮松手：熄灭预览并释放投屏 Holder（渲染器恢复）。</summary>
    private void InkAdapter_EraserPreviewEnded(object? sender, EventArgs e)
    {
        CollapseEraserPreviewVisuals();
        EndLiveViewEraserHold();
    }

    private void CollapseEraserPreviewVisuals()
    {
        if (EraserPreviewEllipse != null)
            EraserPreviewEllipse.Visibility = Visibility.Collapsed;
        if (EraserPreviewRect != null)
            EraserPreviewRect.Visibility = Visibility.Collapsed;
    }

    private void CollapseEraserHullVisual()
    {
        if (EraserHullPolygon != null)
        {
            EraserHullPolygon.Visibility = Visibility.Collapsed;
        }
    }

    private void CollapseEraserFitRectVisual()
    {
        if (EraserFitRectPolygon != null)
        {
            EraserFitRectPolygon.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateEraserHullVisual(IReadOnlyList<Point> inkPoints)
    {
        if (EraserHullPolygon == null || MeetingInkOverlay == null || MeetingInkCanvas == null)
            return;
        // A hull needs at least 3 points; fewer hides the polygon. Each point is translated from
        // canvas to overlay coordinates.
        if (inkPoints == null || inkPoints.Count < 3)
        {
            CollapseEraserHullVisual();
            return;
        }

        var pc = new PointCollection(inkPoints.Count);
        for (var i = 0; i < inkPoints.Count; i++)
            pc.Add(MeetingInkCanvas.TranslatePoint(inkPoints[i], MeetingInkOverlay));

        EraserHullPolygon.Points = pc;
        EraserHullPolygon.Visibility = Visibility.Visible;
    }

    private void UpdateEraserFitRectVisual(IReadOnlyList<Point> inkPoints)
    {
        if (EraserFitRectPolygon == null || MeetingInkOverlay == null || MeetingInkCanvas == null)
            return;
        // The fit rectangle needs at least 4 points; fewer hides it.
        if (inkPoints == null || inkPoints.Count < 4)
        {
            CollapseEraserFitRectVisual();
            return;
        }

        var pc = new PointCollection(inkPoints.Count);
        for (var i = 0; i < inkPoints.Count; i++)
            pc.Add(MeetingInkCanvas.TranslatePoint(inkPoints[i], MeetingInkOverlay));

        EraserFitRectPolygon.Points = pc;
        EraserFitRectPolygon.Visibility = Visibility.Visible;
    }

    private void UpdateEraserPreviewVisual(InkEraserPreviewInfo info)
    {
        if (MeetingInkOverlay == null || MeetingInkCanvas == null)
            return;

        var usePostEdit = _postMeetingEditActive;
        // The rectangle preview is used only outside post-meeting edit, when the info is a
        // rectangle and both shapes exist. For example, center (500,300) with width 80 and height
        // 40 gives a top-left of (460,280) in ink coordinates before translation.
        if (!usePostEdit && info.IsRectangle && EraserPreviewRect != null && EraserPreviewEllipse != null)
        {
            EraserPreviewEllipse.Visibility = Visibility.Collapsed;
            EraserPreviewRect.Visibility = Visibility.Visible;
            ApplyMeetingEraserPreviewChrome(EraserPreviewRect);

            InkEraserRectPreviewChrome.SetSizeIfChanged(EraserPreviewRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.ApplyCornerRadius(
                EraserPreviewRect, info.RectangleWidth, info.RectangleHeight);

            var topLeft = new Point(
                info.CenterInk.X - info.RectangleWidth * 0.5,
                info.CenterInk.Y - info.RectangleHeight * 0.5);
            var p = MeetingInkCanvas.TranslatePoint(topLeft, MeetingInkOverlay);
            InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(EraserPreviewRect, p.X, p.Y);
            // Rotation is applied through a separate transform object rather than by moving the
            // shape.
            InkEraserRectPreviewChrome.SetRotateAngleIfChanged(
                EraserPreviewRectRotate, info.RotationDegrees);
            return;
        }

        // Every other case falls through to the circle preview, with the rectangle hidden.
        if (EraserPreviewRect != null)
            EraserPreviewRect.Visibility = Visibility.Collapsed;

        if (EraserPreviewEllipse == null)
            return;

        EraserPreviewEllipse.Visibility = Visibility.Visible;
        if (usePostEdit)
        {
            // 缩放/编辑后的橡皮预览无接触判定；显示与 PC 一致的纯轮廓圈。
            ApplyPlainEraserCircleChrome(EraserPreviewEllipse);
        }
        else
        {
            ApplyMeetingEraserPreviewChrome(EraserPreviewEllipse);
        }

        // In post-edit the configured scaled radius is used. Otherwise a contact-sized circle uses
        // half the contact diameter (30 gives 15), or else the scaled radius. The circle's
        // top-left is the center minus the radius.
        var radius = usePostEdit
            ? GetEffectiveEraserRadius()
            : info.IsContactSizedCircle
                ? (double)(info.ContactCircleDiameter * 0.5)
                : GetEffectiveEraserRadius();
        var d = radius * 2;
        InkEraserRectPreviewChrome.SetSizeIfChanged(EraserPreviewEllipse, d, d);
        var circleTopLeft = new Point(
            info.CenterInk.X - radius,
            info.CenterInk.Y - radius);
        var p2 = MeetingInkCanvas.TranslatePoint(circleTopLeft, MeetingInkOverlay);
        InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(EraserPreviewEllipse, p2.X, p2.Y);
    }

    private static void ApplyMeetingEraserPreviewChrome(System.Windows.Shapes.Shape shape)
    {
        InkEraserRectPreviewChrome.ApplyHidContourChrome(shape);
    }

    private static void ApplyPlainEraserCircleChrome(System.Windows.Shapes.Shape shape)
    {
        InkEraserRectPreviewChrome.ApplyPlainChrome(shape);
    }

    /// <summary>
    /// 会议窗口分辨率变化时（主屏/投影屏拖动、最大化、DPI 切换）同步缩放墨迹笔画坐标。
    /// 在 SizeChanged 时按旧尺寸→新尺寸的比率缩放画布与编辑撤销快照中的坐标，并刷新笔宽与橡皮半径。
    /// </summary>
    private void WireInkStrokeScaleOnCanvasSize()
    {
        // The handler is added once per window, because _inkStrokeScaleHooked is never reset.
        if (_inkStrokeScaleHooked || MeetingInkCanvas == null)
            return;
        _inkStrokeScaleHooked = true;
        MeetingInkCanvas.SizeChanged += (_, _) =>
        {
            // Strokes are rescaled before the pen style and eraser radius are refreshed, and HID
            // listeners are then told the new size.
            TryScaleInkStrokesToMatchCanvasSize();
            ApplyMeetingPenStyle();
            _inkAdapter?.SetEraserRadius(GetEffectiveEraserRadius());
            RaiseHidCanvasSizeChanged();
        };
    }

    /// <summary>
    /// 比对此刻画布尺寸与上次观察到的尺寸；不同则把所有墨迹相对长宽都按比例放大/缩小 + 页上投屏尺寸一起刷新。
    /// 投影带激活时改为重算投影。
    /// </summary>
    private void TryScaleInkStrokesToMatchCanvasSize()
    {
        if (MeetingInkCanvas == null)
            return;
        var newW = MeetingInkCanvas.ActualWidth;
        var newH = MeetingInkCanvas.ActualHeight;
        if (newW < 1 || newH < 1)
            return;
        // The first valid size only records the baseline, with no scaling. For example, a baseline
        // of 1920×1080 and a new size of 2880×1620 gives xs = ys = 1.5.
        if (_inkStrokeScaleLastCanvasW < 1 || _inkStrokeScaleLastCanvasH < 1)
        {
            _inkStrokeScaleLastCanvasW = newW;
            _inkStrokeScaleLastCanvasH = newH;
            return;
        }
        var oldW = _inkStrokeScaleLastCanvasW;
        var oldH = _inkStrokeScaleLastCanvasH;
        var xs = newW / oldW;
        var ys = newH / oldH;
        // A change below 0.0001 in both ratios only moves the baseline.
        if (Math.Abs(xs - 1d) < 0.0001 && Math.Abs(ys - 1d) < 0.0001)
        {
            _inkStrokeScaleLastCanvasW = newW;
            _inkStrokeScaleLastCanvasH = newH;
            return;
        }
        // 签名笔迹不参与场景缩放。
        var bandActive = IsMeetingProjectionBandActive();
        // The set is seeded with signature strokes and shared by both scaling calls below.
        var scaledV = new HashSet<Stroke>();
        ProtectSignatureStrokesFromScale(scaledV);
        // With the projection band active, no coordinates are scaled. The baseline moves and the
        // projection is recomputed for the new size.
        if (bandActive)
        {
            // 直接放大主屏这些笔画坐标，会在填充幻灯片上叠出原图内容的放大副本。
            // 让 SyncMeetingProjection 用「新画布尺寸」重算当前页的幻灯片填充即可。
            _inkStrokeScaleLastCanvasW = newW;
            _inkStrokeScaleLastCanvasH = newH;
            SyncMeetingProjection();
            if (!_signatureDragActive)
                PullSignaturesIntoRegion();
            return;
        }
        InkCanvasStrokeCoordinateScaler.ScaleAllStrokes(MeetingInkCanvas, xs, ys, scaledV);
        ScalePostEditUndoSnapshots(xs, ys, scaledV);
        // Records the new canvas size as the current page's projection size once the strokes are
        // scaled.
        SetPageProjectionSize(_meetingPages.CurrentIndex, newW, newH);
        _inkStrokeScaleLastCanvasW = newW;
        _inkStrokeScaleLastCanvasH = newH;
        // Signatures are not pulled back into the region while one is being dragged.
        if (!_signatureDragActive)
            PullSignaturesIntoRegion();
    }

    /// <summary>
    /// 画布与编辑撤销快照中命中签名标记的笔迹加入 visited 集合，缩放时跳过它们。
    /// </summary>
    private void ProtectSignatureStrokesFromScale(HashSet<Stroke> visited)
    {
        if (MeetingInkCanvas != null)
        {
            foreach (var s in MeetingInkCanvas.Strokes)
            {
                if (TryGetSignatureClientId(s) != null)
                    visited.Add(s);
            }
        }
        // Undo snapshot strokes are gathered into a temporary list first, then filtered for
        // signature ids.
        var postEditStrokes = new List<Stroke>();
        _postEditUndo.CollectSnapshotStrokes(postEditStrokes);
        foreach (var s in postEditStrokes)
        {
            if (TryGetSignatureClientId(s) != null)
                visited.Add(s);
        }
    }

    /// <summary>
    /// 显式把当前画布尺寸同步为缩放基准；避免下一次 SizeChanged 误认为窗体瞬间放大。
    /// </summary>
    private void SyncMeetingInkStrokeScaleBaselineFromCanvas()
    {
        if (MeetingInkCanvas == null)
            return;
        var w = MeetingInkCanvas.ActualWidth;
        var h = MeetingInkCanvas.ActualHeight;
        // Sizes below 1 are ignored so the baseline is never reset to an unlaid-out size.
        if (w < 1 || h < 1)
            return;
        _inkStrokeScaleLastCanvasW = w;
        _inkStrokeScaleLastCanvasH = h;
    }

    internal bool IsLiveViewActive => _liveViewHost != null && _liveViewHost.IsActive;

    /// <summary>
    /// This is async void, so it is fire-and-forget from the UI. While live view is active,
    /// pressing it shows the QR window again rather than stopping. Starting requires
    /// _allowSystemTouch.
    /// </summary>
    internal async void ToggleLiveView()
    {
        if (_liveViewStarting)
            return;

        if (IsLiveViewActive)
        {
            ShowLiveViewQrWindow(_liveViewHost?.ViewerUrl ?? string.Empty);
            return;
        }

        if (!_allowSystemTouch)
            return;

        await StartLiveViewAsync().ConfigureAwait(true);
    }

    internal Task StopLiveViewAsync() => StopLiveViewCoreAsync();

    private async Task StartLiveViewAsync()
    {
        // This repeats the caller's guards, since StartLiveViewAsync may be entered directly.
        if (IsLiveViewActive || _liveViewStarting || !_allowSystemTouch)
            return;

        _liveViewStarting = true;
        SetLiveViewButtonActive(true);
        var allowClose = false;
        var cancelled = false;
        // The cancel flag is set by the progress window's callback and checked after each await
        // and step, because the user can cancel at any of them.
        bool StartCancelled() => cancelled;

        Window? progress = null;
        ILiveStrokeHost? host = null;
        try
        {
            progress = CreateStartingProgress(
                Localizer.GetString("meeting.live.title"),
                () => allowClose,
                () => cancelled = true);
            progress.Show();
            // Yielding lets the progress window render before connecting starts.
            await System.Windows.Threading.Dispatcher.Yield();
            if (StartCancelled())
                return;

            // LAN starts synchronously. WAN connects to ShareServiceConfig.BaseUrl with no
            // cancellation token, and if it is not connected afterwards, it throws into the catch
            // below.
            if (_shareMode == ShareMode.Lan)
            {
                var lan = new LanLiveViewHost();
                host = lan;
                lan.Start();
            }
            else
            {
                var wan = new WanStrokeSignalHost();
                host = wan;
                await wan.StartAsync(ShareServiceConfig.BaseUrl, System.Threading.CancellationToken.None)
                    .ConfigureAwait(true);
                if (StartCancelled())
                    return;
                if (!wan.IsConnected)
                    throw new InvalidOperationException("SignalR 未连接。");
            }

            if (StartCancelled())
                return;

            // The host is stored and its viewer count hooked before publishing. The stroke hook is
            // suppressed while the style and the clear-plus-snapshot are sent, and the finally
            // resets this even if publishing throws.
            _liveViewHost = host;
            host.ViewerCountChanged += OnLiveViewViewerCountChanged;
            _liveViewViewerCount = host.ViewerCount;
            _liveViewSuppressStrokeHook = true;
            try
            {
                HookLiveViewStrokes();
                await PublishLiveViewStyleAsync().ConfigureAwait(true);
                await PublishLiveViewClearAndSnapshotAsync().ConfigureAwait(true);
            }
            finally
            {
                _liveViewSuppressStrokeHook = false;
            }

            if (StartCancelled())
                return;

            // A snapshot is requested if one was marked as needed while starting.
            if (_liveViewSnapshotNeeded)
                RequestLiveViewSnapshot();

            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            if (StartCancelled())
                return;

            ShowLiveViewQrWindow(host.ViewerUrl ?? string.Empty);
            UpdateMeetingStatusBadge();
        }
        catch (Exception)
        {
            // After a cancel, cleanup is left to AbandonCancelledLiveStartAsync in the finally.
            // Otherwise the host is unhooked and disposed, the state is reset, and a failure
            // prompt is shown, owned by the desktop overlay window when that mode is active.
            if (StartCancelled())
                return;

            if (host != null)
            {
                host.ViewerCountChanged -= OnLiveViewViewerCountChanged;
                try
                {
                    await host.DisposeAsync().ConfigureAwait(true);
                }
                catch
                {
                }
            }

            _liveViewHost = null;
            UnhookLiveViewStrokes();
            SetLiveViewButtonActive(false);
            UpdateMeetingStatusBadge();
            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);

            Window owner;
            if (!_meetingDesktopOverlay || _desktopOverlayWindow == null)
                owner = this;
            else
                owner = _desktopOverlayWindow;
            MeetingGlassPrompt.ShowOk(
                owner,
                Localizer.GetString("meeting.live.title"),
                Localizer.GetString("message.start_fail"));
        }
        finally
        {
            // The progress window is closed again here because the try can return early. A
            // cancelled start hands its host, which may be null, to be abandoned. The button then
            // reflects whether live view actually became active.
            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            if (StartCancelled())
                await AbandonCancelledLiveStartAsync(host).ConfigureAwait(true);
            _liveViewStarting = false;
            SetLiveViewButtonActive(IsLiveViewActive);
            UpdateVerifiedDependentUI();
        }
    }
}
