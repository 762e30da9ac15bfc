/*
 * Converts each page's text boxes to and from DTOs and draws them into a DrawingContext, wires the
 * screen-recording session and its indicator window, and runs the ruler tool. The ruler tool
 * places straight rulers, set squares, compasses and protractors on RulerOverlayCanvas from a
 * picker flyout. A window-level dispatcher finds the topmost control under a contact by geometry
 * in ink-canvas coordinates and starts its manipulation. Window-level up handlers end the
 * manipulation again. SetupRulerTool also hands the ink adapter delegates that project stroke
 * points onto rulers, so it must run once, after _inkAdapter and the constraint service exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.Ink;
using CalmeFen.PageTexts;
using CalmeFen.Ruler;

namespace CalmeFen;

public partial class MainWindow
{
    // Window-level pointer-up handlers that end a ruler manipulation released off the ruler.
    private bool _rulerManipCleanupHandlersWired;
    /// <summary>
    /// Each delegate is created once by WireRulerManipGestureCleanup through ??= and kept here, so
    /// the same instance is the one registered on the window.
    /// </summary>
    private StylusEventHandler? _rulerManipCleanupStylusUpHandler;
    private MouseButtonEventHandler? _rulerManipCleanupMouseUpHandler;
    private EventHandler<TouchEventArgs>? _rulerManipCleanupTouchUpHandler;

    /// <summary>
    /// Returns null both for an out-of-range page and for an empty page. Doubles are narrowed to
    /// float, and any weight at or above Bold (for example ExtraBold) becomes FontBold true. On
    /// load PageTextDtoToItem maps that flag back to Bold or Normal only, so a SemiBold box comes
    /// back as Normal.
    /// </summary>
    private List<PageTextDto>? BuildPageTextDtos(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _pageTextStore.Count)
            return null;
        var items = _pageTextStore[pageIndex];
        if (items.Count == 0)
            return null;
        var list = new List<PageTextDto>(items.Count);
        foreach (var item in items)
        {
            list.Add(new PageTextDto
            {
                Id = item.Id,
                Text = item.Text,
                CenterX = (float)item.CenterX,
                CenterY = (float)item.CenterY,
                Width = (float)item.Width,
                Height = (float)item.Height,
                AngleDegrees = (float)item.AngleDegrees,
                ZIndex = item.ZIndex,
                IsAboveInk = item.IsAboveInk,
                FontFamily = item.FontFamily,
                FontSize = (float)item.FontSize,
                FontBold = item.FontWeight >= FontWeights.Bold,
                ColorArgb = item.ColorArgb,
            });
        }

        return list;
    }

    /// <summary>
    /// Fills defaults for incomplete DTOs. An empty Guid gets a fresh id, null text becomes empty,
    /// blank font family gets the named default, and a size of zero or less becomes 28. A colour of
    /// 0 becomes uint.MaxValue, with all bits set. Position, size and angle are copied without
    /// checks.
    /// </summary>
    private static PageTextItem PageTextDtoToItem(PageTextDto dto)
    {
        return new PageTextItem
        {
            Id = dto.Id != Guid.Empty ? dto.Id : Guid.NewGuid(),
            Text = dto.Text ?? "",
            CenterX = dto.CenterX,
            CenterY = dto.CenterY,
            Width = dto.Width,
            Height = dto.Height,
            AngleDegrees = dto.AngleDegrees,
            ZIndex = dto.ZIndex,
            IsAboveInk = dto.IsAboveInk,
            FontFamily = string.IsNullOrWhiteSpace(dto.FontFamily) ? "Microsoft YaHei UI" : dto.FontFamily,
            FontSize = dto.FontSize > 0f ? dto.FontSize : 28f,
            FontWeight = dto.FontBold ? FontWeights.Bold : FontWeights.Normal,
            ColorArgb = dto.ColorArgb == 0u ? uint.MaxValue : dto.ColorArgb,
        };
    }

    private void LoadPageTextsFromDtos(int pageIndex, PageDto pageDto)
    {
        // The slot is cleared before the null check, so a DTO with no Texts leaves the page empty
        // instead of keeping earlier items.
        EnsurePageTextStoreSlot(pageIndex);
        _pageTextStore[pageIndex].Clear();
        if (pageDto?.Texts == null)
            return;
        foreach (var dto in pageDto.Texts)
        {
            var item = PageTextDtoToItem(dto);
            if (item != null)
                _pageTextStore[pageIndex].Add(item);
        }
    }

    /// <summary>
    /// Paints in ascending ZIndex order, so higher values draw later and end up on top; OrderBy is
    /// stable, so ties keep store order. With a null filter every item is drawn. True or false
    /// draws only the matching layer, so the caller can put ink between two calls. Boxes under half
    /// a unit wide or high, and blank text, are skipped.
    /// </summary>
    private void DrawPageTextsToDc(DrawingContext dc, int pageIndex, double scale, double offsetX, double offsetY, bool? aboveInkFilter = null)
    {
        if (pageIndex < 0 || pageIndex >= _pageTextStore.Count)
            return;
        foreach (var item in _pageTextStore[pageIndex].OrderBy(i => i.ZIndex))
        {
            if (aboveInkFilter.HasValue && item.IsAboveInk != aboveInkFilter.Value)
                continue;
            if (item.Width < 0.5 || item.Height < 0.5)
                continue;
            string text = string.IsNullOrWhiteSpace(item.Text) ? "" : item.Text;
            if (text.Length == 0)
                continue;

            var typeface = new Typeface(new FontFamily(item.FontFamily), FontStyles.Normal, item.FontWeight, FontStretches.Normal);
            var brush = new SolidColorBrush(PageTextItem.ColorFromArgb(item.ColorArgb));
            brush.Freeze();
            // Floors the font size at 8. For example, size 28 at scale 0.2 gives 5.6, which is
            // raised to 8.
            double fontSize = System.Math.Max(8, item.FontSize * scale);
            GetPageTextPadding(item.FontSize, out double padX, out double padY);
            double padXScaled = padX * scale;
            double padYScaled = padY * scale;
            // Text wraps to the box width minus padding on both sides, floored at 8. For example,
            // width 200 at scale 0.5 with padXScaled 6 gives 100 − 12 = 88.
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, Localizer.BoardTextFlowDirection, typeface, fontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = System.Math.Max(8, item.Width * scale - padXScaled * 2),
                Trimming = TextTrimming.None,
            };

            // Moves the origin to the box's top-left corner: the centre minus half the size,
            // scaled, plus the offset. For example, CenterX 100, Width 40, scale 2 and offsetX 10
            // give 10 + 80 × 2 = 170.
            dc.PushTransform(new TranslateTransform(offsetX + (item.CenterX - item.Width * 0.5) * scale, offsetY + (item.CenterY - item.Height * 0.5) * scale));
            bool rotated = System.Math.Abs(item.AngleDegrees) > 1e-6;
            // Rotates about the box centre in scaled local coordinates. Angles within 1e-6 of zero
            // skip this push, and the matching pop is skipped too.
            if (rotated)
                dc.PushTransform(new RotateTransform(item.AngleDegrees, item.Width * 0.5 * scale, item.Height * 0.5 * scale));
            dc.DrawText(formatted, new Point(padXScaled, padYScaled));
            // Pops must mirror the pushes, rotation first, or later items would inherit this
            // item's transform.
            if (rotated)
                dc.Pop();
            dc.Pop();
        }
    }

    private CalmeFen.Recording.RecordingSession? _recordingSession;
    /// <summary>Created hidden once (<see cref="EnsureRecordingIndicatorPrepared"/>) and reused for every recording.</summary>
    private CalmeFen.Recording.RecordingIndicatorWindow? _recordingIndicatorWindow;

    private void SetupRecordingSession()
    {
        // The session reaches the window only through the RecordingChrome wrapper built around
        // this instance.
        _recordingSession = new CalmeFen.Recording.RecordingSession(new RecordingChrome(this));
    }

    /// <summary>
    /// 录屏指示器的跟随基准窗：桌面模式用 <see cref="_floatingIconWindow"/>，否则用主窗本体。
    /// </summary>
    private System.Windows.Window GetRecordingIndicatorScreenAnchor()
    {
        // Falls back to the main window when not in desktop mode or when the floating icon window
        // has not been created.
        if (_isInDesktopMode && _floatingIconWindow != null)
            return _floatingIconWindow;
        return this;
    }

    internal void UpdateRecordingIndicatorScreenAnchor()
    {
        // Does nothing when no indicator exists or it is hidden.
        if (_recordingIndicatorWindow == null || !_recordingIndicatorWindow.IsVisible)
            return;
        _recordingIndicatorWindow.SetScreenAnchorAndReposition(GetRecordingIndicatorScreenAnchor());
    }

    /// <summary>尽早创建指示器窗并以隐藏状态完成准备。</summary>
    private void EnsureRecordingIndicatorPrepared()
    {
        // Idempotent: the first call creates and prepares the window, and later calls return at
        // once.
        if (_recordingIndicatorWindow != null)
            return;
        _recordingIndicatorWindow = new CalmeFen.Recording.RecordingIndicatorWindow();
        _recordingIndicatorWindow.PrepareHidden(GetRecordingIndicatorScreenAnchor());
    }

    internal void OpenExperimentChooser()
    {
        // A new window is opened on each call. Owner makes it stay above this window and close
        // with it.
        new CalmeFen.Test.DebugNetworkInterconnectWindow { Owner = this }.Show();
    }

    /// <summary>录制按钮：开始/停止录屏。</summary>
    private void RecordScreenButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleScreenRecordingFromUserOrHid();
    }

    /// <summary>用户操作或 HID 触发：切换录屏的开始/停止。</summary>
    internal void ToggleScreenRecordingFromUserOrHid()
    {
        // Does nothing until SetupRecordingSession has created the session.
        _recordingSession?.ToggleFromUserOrHid();
    }

    /// <summary>录屏会话是否处于活动状态。</summary>
    private bool IsScreenRecordingSessionActive() => _recordingSession?.IsActive ?? false;

    /// <summary>退出前停止录制并完成收尾；无会话时直接完成。</summary>
    private Task StopAndFinalizeRecordingForExitAsync() =>
        _recordingSession?.StopAndFinalizeForExitAsync() ?? Task.CompletedTask;

    /// <summary>窗口关闭时分离并释放录制会话。</summary>
    private void DetachRecordingOnWindowClosed()
    {
        _recordingSession?.DetachAndDisposeOnWindowClosed();
    }

    // 直尺虚拟工具：「标尺挑选」浮层、放置控件、墨迹投影。领域类型（直尺 / 三角板 / 圆规模型、控件类、几何与投影服务）均在 CalmeFen.Ruler。
    private bool IsRulerPickerFlyoutOpen => IsToolbarFlyoutRootOpen(RulerPickerPopupRootBorder);

    /// <summary>
    /// Runs the wiring steps in order. It installs the static OnContactEnding callback, makes the
    /// overlay visible and hit-testable, and hands the toolbar hit tester the overlay and two
    /// probes. It registers TryBeginRulerManipFromWindowPoint as the dispatcher's begin handler.
    /// RulersChanged is subscribed without a guard, so a second call would sync twice.
    /// </summary>
    private void SetupRulerTool()
    {
        InitializeRulerPickerGrid();
        WireRulerPickerPinDragHandlers();
        WireRulerConstraintToInk();
        WireRulerManipGestureCleanup();
        CalmeFen.Ruler.RulerManipInkSuppress.OnContactEnding = NotifyAllRulerControlsContactEnded;
        if (RulerOverlayCanvas != null)
        {
            RulerOverlayCanvas.Visibility = Visibility.Visible;
            RulerOverlayCanvas.IsHitTestVisible = true;
        }

        _rulerConstraintService.RulersChanged += SyncRulerOverlayVisibility;
        _toolbarInputHit.SetRulerOverlay(RulerOverlayCanvas);
        _toolbarInputHit.SetRulerChromeProbeInWindow(IsRulerChromeAtWindowPoint);
        _toolbarInputHit.SetRulerEdgeInkBandProbeInWindow(IsRulerEdgeInkBandAtWindowPoint);
        CalmeFen.Ruler.RulerManipDispatcher.SetBeginHandler(TryBeginRulerManipFromWindowPoint);
    }

    /// <summary>
    /// 窗口层直接按几何命中各尺规控件，开始对应的移动/变换手势。
    /// </summary>
    private bool TryBeginRulerManipFromWindowPoint(Point posInWindow, int contactId, StylusDevice? stylus, TouchDevice? touch)
    {
        if (MainInkCanvas == null)
            return false;

        Point inkPos;
        try
        {
            // Any failure to translate the point is treated as not handled instead of being
            // allowed to propagate.
            inkPos = TranslatePoint(posInWindow, MainInkCanvas);
        }
        catch
        {
            return false;
        }

        // The same inflate value the toolbar pointer metrics use is passed in, so chrome hit areas
        // match the toolbar's tolerance.
        double chromeInflateDip = Toolbar.Pointer.ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(this);
        // Controls are tried topmost first. The first one that both resolves a gesture at the ink
        // point and accepts the begin gets capture, and true is returned. A control that declines
        // lets the one beneath it try.
        foreach (var control in GetAllRulerControlsTopFirst())
        {
            if (!CalmeFen.Ruler.RulerManipGeometry.TryResolveManipGesture(control, inkPos, _rulerConstraintService, chromeInflateDip, out var gesture))
                continue;

            Point gp;
            try
            {
                // Gesture resolution works in ink-canvas coordinates, but the control begins its
                // manipulation from a point in its own coordinates.
                gp = TransformToVisual(control).Transform(posInWindow);
            }
            catch
            {
                continue;
            }

            if (!TryBeginManipOnControl(control, gesture, gp, contactId))
                continue;

            CaptureManipOnControl(control, stylus, touch);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Dispatches by pattern match over the four control types; any other element returns false.
    /// CaptureManipOnControl below follows the same switch.
    /// </summary>
    private static bool TryBeginManipOnControl(FrameworkElement control, RulerManipGesture gesture, Point localOnControl, int contactId)
    {
        return control switch
        {
            StraightRulerControl s => s.TryBeginManipFromLocal(gesture, localOnControl, contactId),
            SetSquareControl s => s.TryBeginManipFromLocal(gesture, localOnControl, contactId),
            CompassControl s => s.TryBeginManipFromLocal(gesture, localOnControl, contactId),
            ProtractorControl s => s.TryBeginManipFromLocal(gesture, localOnControl, contactId),
            _ => false,
        };
    }

    private static void CaptureManipOnControl(FrameworkElement control, StylusDevice? stylus, TouchDevice? touch)
    {
        switch (control)
        {
            case StraightRulerControl s:
                s.CaptureManipContact(stylus, touch);
                break;
            case SetSquareControl s:
                s.CaptureManipContact(stylus, touch);
                break;
            case CompassControl s:
                s.CaptureManipContact(stylus, touch);
                break;
            case ProtractorControl s:
                s.CaptureManipContact(stylus, touch);
                break;
        }
    }

    /// <summary>
    /// Collects the overlay children that are visible and hit-testable FrameworkElements. It sorts
    /// them by Panel.ZIndex, highest first. List.Sort is not stable, so controls with equal ZIndex
    /// may come out in any order.
    /// </summary>
    private List<FrameworkElement> GetAllRulerControlsTopFirst()
    {
        var list = new List<FrameworkElement>();
        if (RulerOverlayCanvas == null)
            return list;
        for (var i = 0; i < RulerOverlayCanvas.Children.Count; i++)
        {
            if (RulerOverlayCanvas.Children[i] is not FrameworkElement fe)
                continue;
            if (fe.Visibility != Visibility.Visible || !fe.IsHitTestVisible)
                continue;
            list.Add(fe);
        }

        // Comparing b to a gives descending order.
        list.Sort((a, b) => Panel.GetZIndex(b).CompareTo(Panel.GetZIndex(a)));
        return list;
    }

    /// <summary>窗口坐标点是否落在任一尺规的外缘落墨条带内。</summary>
    private bool IsRulerEdgeInkBandAtWindowPoint(Point posInWindow)
    {
        if (MainInkCanvas == null)
            return false;
        try
        {
            // The band test runs in ink-canvas coordinates, the same space the constraint service
            // uses for stroke projection.
            var pMain = TranslatePoint(posInWindow, MainInkCanvas);
            return _rulerConstraintService.IsPointInAnyEdgeInkBand(pMain.X, pMain.Y);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>窗口坐标点是否落在任一尺规本体上。使用几何命中而非 <see cref="VisualTreeHelper.HitTest"/>。</summary>
    private bool IsRulerChromeAtWindowPoint(Point posInWindow)
    {
        if (MainInkCanvas == null)
            return false;
        try
        {
            // Returns true on the first control whose chrome contains the point, and false when
            // any translation fails.
            Point ink = TranslatePoint(posInWindow, MainInkCanvas);
            foreach (var fe in GetAllRulerControlsTopFirst())
            {
                if (IsPointOnRulerControlChrome(fe, ink))
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A protractor counts as hit on its chrome, on its centre move handle, or anywhere inside its
    /// upper half-disc.
    /// </summary>
    private static bool IsPointOnRulerControlChrome(FrameworkElement control, Point ink)
    {
        return control switch
        {
            StraightRulerControl s => IsPointOnStraightRulerChrome(s.Model, ink),
            SetSquareControl s => SetSquareGeometry.IsPointOnChrome(s.Model, ink),
            CompassControl s => CompassGeometry.IsPointOnChrome(s.Model, ink),
            ProtractorControl s => ProtractorGeometry.IsPointOnChrome(s.Model, ink)
                || ProtractorGeometry.IsPointOnCenterMoveHit(s.Model, ink)
                || IsPointOnProtractorBodyForMove(s.Model, ink),
            _ => false,
        };
    }

    private static bool IsPointOnStraightRulerChrome(StraightRulerModel model, Point ink)
    {
        // The edge ink band wins over the body. A point in the band returns false, so a pen there
        // draws along the edge instead of grabbing the ruler. The band margins grow with
        // model.Scale.
        var (edgeBand, endBand) = RulerGeometry.GetScaledEdgeInkBandMargins(model.Scale);
        if (RulerGeometry.IsInEdgeInkBand(ink, model, edgeBand, endBand))
            return false;
        return RulerGeometry.IsPointInsideRulerBody(ink, model);
    }

    /// <summary>
    /// Starts from 0, so the first tool gets 1. Straight rulers and set squares are read from the
    /// constraint service, while compasses and protractors are read from their control
    /// dictionaries.
    /// </summary>
    private int NextRulerOverlayZOrder()
    {
        int max = 0;
        foreach (var m in _rulerConstraintService.Rulers)
            max = System.Math.Max(max, m.ZOrder);
        foreach (var m in _rulerConstraintService.SetSquares)
            max = System.Math.Max(max, m.ZOrder);
        foreach (var c in _compassControls.Values)
            max = System.Math.Max(max, c.Model.ZOrder);
        foreach (var c in _protractorControls.Values)
            max = System.Math.Max(max, c.Model.ZOrder);
        return max + 1;
    }

    /// <summary>抬笔 / 鼠标放开 / 触摸抬起 时清除直尺内部的手势锁。</summary>
    private void WireRulerManipGestureCleanup()
    {
        // The flag keeps repeated calls from registering the handlers twice.
        if (_rulerManipCleanupHandlersWired)
            return;
        _rulerManipCleanupStylusUpHandler ??= OnWindowPreviewStylusUpRulerManipCleanup;
        _rulerManipCleanupMouseUpHandler ??= OnWindowPreviewMouseUpRulerManipCleanup;
        _rulerManipCleanupTouchUpHandler ??= OnWindowPreviewTouchUpRulerManipCleanup;

        // handledEventsToo is true, so cleanup still runs when a control has already marked the up
        // event handled.
        AddHandler(UIElement.PreviewStylusUpEvent, _rulerManipCleanupStylusUpHandler, true);
        AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, _rulerManipCleanupMouseUpHandler, true);
        AddHandler(UIElement.PreviewTouchUpEvent, _rulerManipCleanupTouchUpHandler, true);
        _rulerManipCleanupHandlersWired = true;
    }

    private void OnWindowPreviewStylusUpRulerManipCleanup(object? sender, StylusEventArgs e)
    {
        // A stylus with a non-zero id releases only that contact. Without an id, every control is
        // told contact 0 has ended.
        int id = e.StylusDevice?.Id ?? 0;
        if (id != 0)
        {
            RulerManipInkSuppress.ReleaseContact(id);
            return;
        }

        NotifyAllRulerControlsContactEnded(0);
    }

    private void OnWindowPreviewMouseUpRulerManipCleanup(object? sender, MouseButtonEventArgs e)
    {
        // A mouse-up carries the StylusDevice when stylus input raised it. Plain mouse input has
        // none, gives 0 and broadcasts to every control.
        int id = e.StylusDevice?.Id ?? 0;
        if (id != 0)
        {
            RulerManipInkSuppress.ReleaseContact(id);
            return;
        }

        NotifyAllRulerControlsContactEnded(0);
    }

    /// <summary>
    /// Broadcasts to every ruler, compass, set square and protractor control. SetupRulerTool also
    /// installs this method as RulerManipInkSuppress.OnContactEnding.
    /// </summary>
    private void NotifyAllRulerControlsContactEnded(int contactId)
    {
        foreach (var control in _rulerControls.Values)
            control.NotifyContactEnded(contactId);
        foreach (var control in _compassControls.Values)
            control.NotifyContactEnded(contactId);
        foreach (var control in _setSquareControls.Values)
            control.NotifyContactEnded(contactId);
        foreach (var control in _protractorControls.Values)
            control.NotifyContactEnded(contactId);
    }

    /// <summary>
    /// Only points with local Y ≤ 0 within the display radius count, and a radius under 0.001
    /// always fails. For example, with radius 100, local (30, −40) lies at distance 50 and counts,
    /// while (30, 10) is rejected by its Y.
    /// </summary>
    private static bool IsPointOnProtractorBodyForMove(CalmeFen.Ruler.ProtractorModel model, Point ink)
    {
        Point local = CalmeFen.Ruler.ProtractorGeometry.InkToLocal(model, ink);
        double radius = model.DisplayRadiusDip;
        if (radius < 0.001 || local.Y > 0)
            return false;
        return CalmeFen.Ruler.RulerGeometry.Distance(local, new Point(0, 0)) <= radius;
    }

    private void OnWindowPreviewTouchUpRulerManipCleanup(object? sender, TouchEventArgs e)
    {
        // Unlike the stylus and mouse handlers, a touch with id 0 does nothing and does not
        // broadcast.
        int id = e.TouchDevice?.Id ?? 0;
        if (id != 0)
            RulerManipInkSuppress.ReleaseContact(id);
    }

    private void WireRulerConstraintToInk()
    {
        // Without an ink adapter, strokes get no ruler projection, band probe or locked segment.
        if (_inkAdapter == null)
            return;
        // Returns whatever px and py TryProject writes, and its success result is not checked
        // here.
        _inkAdapter.RulerConstraintProjector = (x, y, key, phase, halfW) =>
        {
            _rulerConstraintService.TryProject(x, y, key, phase, halfW, out var px, out var py);
            return (px, py);
        };
        _inkAdapter.RulerEdgeInkBandProbe = (x, y) => _rulerConstraintService.IsPointInAnyEdgeInkBand(x, y);
        // Reports false with zero coordinates when the service has no locked segment for this
        // stroke key.
        _inkAdapter.RulerLockedStrokeSegment = key =>
        {
            if (!_rulerConstraintService.TryGetLockedStrokeSegment(key, out var ax, out var ay, out var bx, out var by))
                return (false, 0, 0, 0, 0);
            return (true, ax, ay, bx, by);
        };
    }


    /// <summary>
    /// Clearing first makes rebuilding safe on repeated calls. Five 100×100 buttons are created,
    /// each with its RulerKind in Tag, which RulerPickerItem_Click reads back.
    /// </summary>
    private void InitializeRulerPickerGrid()
    {
        if (RulerPickerGrid == null)
            return;
        var style = (Style)FindResource("ShapePickerItemButtonStyle");
        RulerPickerGrid.Children.Clear();
        RulerKind[] kinds =
        {
            RulerKind.StraightRuler,
            RulerKind.SetSquare4545,
            RulerKind.SetSquare3060,
            RulerKind.Protractor,
            RulerKind.Compass,
        };
        foreach (var k in kinds)
        {
            var btn = new Button
            {
                Width = 100,
                Height = 100,
                Margin = new Thickness(4),
                Tag = k,
                Style = style,
                Content = k switch
                {
                    RulerKind.StraightRuler => RulerPickerIcons.CreateStraightRuler(),
                    RulerKind.SetSquare4545 => RulerPickerIcons.CreateSetSquare4545(),
                    RulerKind.SetSquare3060 => RulerPickerIcons.CreateSetSquare3060(),
                    RulerKind.Protractor => RulerPickerIcons.CreateProtractor(),
                    _ => CreateCompassPickerIcon(),
                },
            };
            btn.Click += RulerPickerItem_Click;
            RulerPickerGrid.Children.Add(btn);
        }
    }

    /// <summary>圆规图标：腿粗 9.2。</summary>
    private static FrameworkElement CreateCompassPickerIcon()
    {
        // a is the point every part shares; s and p are the two leg ends, one given the metal tip
        // and the other the pencil tip.
        var a = new Point(39, 17);
        var s = new Point(12, 70);
        var p = new Point(66, 70);
        const double legW = 9.2;
        const double jointKnob = 11.5;
        Path Make(Brush fill, Geometry data) => new()
        {
            Fill = fill,
            Stroke = CompassChromeVisual.OutlineBrush,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            Data = data,
            IsHitTestVisible = false,
        };

        // Children added later draw on top: legs, then both tips, then the neck, then the top
        // knob.
        var canvas = new Canvas
        {
            Width = 78,
            Height = 76,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        canvas.Children.Add(Make(CompassChromeVisual.BodyFill, CompassChromeVisual.BuildLegsWithCrossbar(a, s, p, legW, jointKnob)));
        canvas.Children.Add(Make(CompassChromeVisual.MetalTipBrush, CompassChromeVisual.BuildTip(a, s, legW)));
        canvas.Children.Add(Make(CompassChromeVisual.PencilTipBrush, CompassChromeVisual.BuildTip(a, p, legW)));
        canvas.Children.Add(Make(CompassChromeVisual.AccentFill, CompassChromeVisual.BuildNeck(a, jointKnob)));
        canvas.Children.Add(Make(CompassChromeVisual.BodyFill, CompassChromeVisual.BuildTopKnob(a, jointKnob)));
        return canvas;
    }

    /// <summary>底部「工具」里的「标尺」：只打开挑选层，不按当前选中类型直接落尺。</summary>
    private void MorePopupRulerButton_Click(object sender, RoutedEventArgs e)
    {
        // The More flyout is closed before the picker opens, so the two flyouts are not shown at
        // once.
        SetMoreFlyoutOpen(false);
        OpenRulerPickerTool();
    }

    private void OpenRulerPickerTool()
    {
        // Already open: nothing to do.
        if (IsRulerPickerFlyoutOpen)
            return;

        SetRulerPickerFlyoutOpen(true);
    }

    private void RulerPickerItem_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not buttons or whose Tag is not a RulerKind.
        if (sender is not Button b || b.Tag is not RulerKind kind)
            return;
        if (kind == RulerKind.StraightRuler)
        {
            PlaceStraightRulerOnCanvas();
        }
        else if (kind == RulerKind.Compass)
        {
            PlaceCompassOnCanvas();
        }
        else if (kind is RulerKind.SetSquare4545 or RulerKind.SetSquare3060)
        {
            PlaceSetSquareOnCanvas(kind);
        }
        else if (kind == RulerKind.Protractor)
        {
            PlaceProtractorOnCanvas();
        }

        // A pinned picker stays open, so several tools can be placed in a row.
        if (!_rulerPickerFlyoutPinned)
            SetRulerPickerFlyoutOpen(false);
    }

    private void PlaceStraightRulerOnCanvas()
    {
        if (MainInkCanvas == null || RulerOverlayCanvas == null)
            return;
        // Starts at the ink canvas centre. It falls back to (400, 300) when the canvas is under
        // 160 wide or high, for example before layout, when ActualWidth is 0.
        var inkCenter = new Point(MainInkCanvas.ActualWidth / 2, MainInkCanvas.ActualHeight / 2);
        if (inkCenter.X < 80 || inkCenter.Y < 80)
            inkCenter = new Point(400, 300);
        var m = new StraightRulerModel
        {
            CenterInk = inkCenter,
            AngleDeg = 0,
            ZOrder = NextRulerOverlayZOrder(),
        };
        // The model is registered with the constraint service before its control is attached, and
        // the overlay visibility is synced afterwards.
        _rulerConstraintService.AddRuler(m);
        AttachRulerControl(m);
        SyncRulerOverlayVisibility();
    }

    private void PlaceCompassOnCanvas()
    {
        if (MainInkCanvas == null || RulerOverlayCanvas == null)
            return;
        var inkCenter = new Point(MainInkCanvas.ActualWidth / 2, MainInkCanvas.ActualHeight / 2);
        if (inkCenter.X < 80 || inkCenter.Y < 80)
            inkCenter = new Point(400, 300);
        var m = new CompassModel
        {
            PencilAngleDeg = 0,
        };
        // The pivot is derived from the intended visual centre, so the drawn compass, not its
        // pivot, sits at inkCenter. Unlike rulers and set squares, the model is not added to the
        // constraint service here.
        m.CenterInk = CompassGeometry.CenterInkForVisualCenter(m, inkCenter);
        m.ZOrder = NextRulerOverlayZOrder();
        AttachCompassControl(m);
        SyncRulerOverlayVisibility();
    }

    private void PlaceSetSquareOnCanvas(RulerKind kind)
    {
        if (MainInkCanvas == null || RulerOverlayCanvas == null)
            return;
        var inkCenter = new Point(MainInkCanvas.ActualWidth / 2, MainInkCanvas.ActualHeight / 2);
        if (inkCenter.X < 80 || inkCenter.Y < 80)
            inkCenter = new Point(400, 300);
        // The square is built at the origin, then its right-angle vertex is moved so that its
        // visual centre lands on inkCenter.
        var m = SetSquareModel.CreateDefault(kind, new Point(0, 0));
        m.RightAngleInk = SetSquareGeometry.RightAngleInkForVisualCenter(m, inkCenter);
        m.ZOrder = NextRulerOverlayZOrder();
        _rulerConstraintService.AddSetSquare(m);
        AttachSetSquareControl(m);
        SyncRulerOverlayVisibility();
    }
}
