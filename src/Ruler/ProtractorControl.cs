/*
 * Draws a protractor on an overlay canvas and turns stylus, touch and mouse drags into changes to
 * its ProtractorModel: the center, the rotation angle, the radius and the two measuring ray
 * angles. The control is placed in its parent at the model's ink center minus the vertex offset,
 * and rotated about the vertex by a RotateTransform, so child visuals are laid out in unrotated
 * local coordinates shifted by that offset. A drag starts in TryBeginDrag from preview down
 * handlers on the face, center, ray handles or toolbar buttons, which snapshots the model first.
 * The control's preview move overrides continue the drag, and up handlers, lost-capture handlers
 * or NotifyContactEnded end it. Each drag kind refreshes only what it changes, radius drags are
 * batched to one refresh per rendered frame, and EndDrag restores the full layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ruler;

public sealed class ProtractorControl : Canvas
{
    /// <summary>
    /// Set as the Tag of every button that starts a drag: the ray handles, the rotate button and
    /// the stretch button. Because it is internal, code elsewhere in the assembly can compare
    /// against the same value.
    /// </summary>
    internal const string DragHandleTag = "RulerDragHandle";

    private readonly ProtractorModel _model;
    /// <summary>
    /// TrackManipContact and UntrackManipContact are called on this service with the contact id
    /// when a drag begins and ends.
    /// </summary>
    private readonly RulerConstraintService _constraintService;
    /// <summary>
    /// Maps a point in the parent's coordinate space to ink coordinates. LocalToInk uses it, and
    /// every drag calculation runs on its results.
    /// </summary>
    private readonly Func<Point, Point> _overlayToInk;
    private readonly Path _bodyPath;
    /// <summary>
    /// Has the same shape as the body, but its Transparent fill (not null) keeps it hit-testable,
    /// so a press anywhere on the face starts a Move.
    /// </summary>
    private readonly Path _moveHitPath;
    /// <summary>
    /// Invisible disc around the vertex with radius 22 * Scale, much larger than the drawn dot, so
    /// the center is easy to grab for a Move.
    /// </summary>
    private readonly Ellipse _centerMoveHit;
    private readonly ProtractorTickVisualHost _tickVisualHost;
    private readonly Line _baselineLine;
    private readonly Line _ray1Line;
    private readonly Line _ray2Line;
    private readonly Button _ray1Handle;
    private readonly Button _ray2Handle;
    private readonly Ellipse _centerDot;
    /// <summary>
    /// Large readout of the angle between the two rays, centered just above the vertex.
    /// </summary>
    private readonly TextBlock _measureAngleLabel;
    /// <summary>
    /// Small readout of the protractor rotation, shown to the left of the rotate button.
    /// </summary>
    private readonly TextBlock _rotateAngleLabel;
    private readonly Button _closeButton;
    private readonly Button _zoomButton;
    private readonly Button _rotateButton;
    private readonly Button _resizeButton;

    private static readonly Brush BodyFill = new SolidColorBrush(Color.FromArgb(0xCC, 0xE8, 0xE8, 0xE8));
    private static readonly Brush BodyStroke = new SolidColorBrush(Color.FromArgb(0x99, 0x88, 0x88, 0x88));
    private static readonly Brush RayStroke = new SolidColorBrush(Color.FromRgb(0x2E, 0xA8, 0xC8));
    private static readonly Brush CenterDotFill = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

    /// <summary>
    /// One cached button style, keyed by the corner radius held in _cachedHandleStyleCorner. That
    /// key starts at -1 while no style exists.
    /// </summary>
    private Style? _cachedHandleStyle;
    private DragMode _dragMode = DragMode.None;
    private Point _dragStartInk;
    /// <summary>
    /// The _dragStart fields hold model state captured in TryBeginDrag. ContinueDrag derives each
    /// new value from these snapshots plus the total pointer offset, so per-move rounding never
    /// accumulates.
    /// </summary>
    private Point _dragStartCenter;
    private double _dragStartAngle;
    private double _dragStartRadius;
    private double _dragStartRay1;
    private double _dragStartRay2;
    /// <summary>
    /// Id of the stylus or touch contact that started the drag. It is 0 for mouse drags and for
    /// stylus events without a device.
    /// </summary>
    private int _activeContactId;
    /// <summary>
    /// Devices captured for the current drag. Touch moves are matched by reference and stylus moves
    /// by Id.
    /// </summary>
    private TouchDevice? _captureTouch;
    private StylusDevice? _captureStylus;
    /// <summary>
    /// Position of the protractor vertex inside this control's bounds, set by
    /// ApplyBoundsAndTransform. ToControl adds it to local geometry points.
    /// </summary>
    private double _originOffsetX;
    private double _originOffsetY;
    /// <summary>
    /// The transform and geometry objects are created once and then mutated on each refresh, so
    /// visuals are not rebuilt on every move.
    /// </summary>
    private RotateTransform? _rotateTransform;
    private PathGeometry? _bodyGeo;
    private PathFigure? _bodyFig;
    private ArcSegment? _bodyArc;
    private PathGeometry? _moveHitGeo;
    private PathFigure? _moveHitFig;
    private ArcSegment? _moveHitArc;
    /// <summary>
    /// True while OnCoalescedRefresh is subscribed to CompositionTarget.Rendering, which keeps a
    /// second subscription from being added.
    /// </summary>
    private bool _coalescedRefreshScheduled;
    private double _cachedHandleStyleCorner = -1.0;

    public ProtractorControl(
        ProtractorModel model,
        RulerConstraintService constraintService,
        Func<Point, Point> overlayToInk)
    {
        _model = model;
        _constraintService = constraintService;
        _overlayToInk = overlayToInk;

        // With no background, the canvas's empty areas do not catch input.
        Background = null;

        // The body is not hit-testable; presses on the face reach _moveHitPath, which is added
        // directly after it.
        _bodyPath = new Path
        {
            Fill = BodyFill,
            Stroke = BodyStroke,
            StrokeThickness = 1.0,
            IsHitTestVisible = false
        };
        _moveHitPath = new Path
        {
            Fill = Brushes.Transparent,
            Cursor = Cursors.SizeAll
        };
        // WireMoveBand only begins drags, so the band's release handlers are added separately
        // here.
        WireMoveBand(_moveHitPath);
        WireDragEndHandlers(_moveHitPath);
        _centerMoveHit = new Ellipse
        {
            Fill = Brushes.Transparent,
            Cursor = Cursors.SizeAll
        };
        // The Ellipse overload adds the press handlers and the release handlers together.
        WireHandleDrag(_centerMoveHit, DragMode.Move);
        _tickVisualHost = new ProtractorTickVisualHost();
        _baselineLine = new Line
        {
            Stroke = RayStroke,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };
        _ray1Line = new Line
        {
            Stroke = RayStroke,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };
        _ray2Line = new Line
        {
            Stroke = RayStroke,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };
        // The two ray handles are plain buttons without content; dragging one changes only its own
        // ray angle.
        _ray1Handle = CreateRayHandle(DragMode.DragRay1);
        _ray2Handle = CreateRayHandle(DragMode.DragRay2);
        _centerDot = new Ellipse
        {
            Fill = CenterDotFill,
            IsHitTestVisible = false
        };
        _measureAngleLabel = new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            Foreground = RayStroke,
            IsHitTestVisible = false
        };
        _rotateAngleLabel = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21)),
            IsHitTestVisible = false
        };

        // The numbers are icon-size ratios of the button size, stored in Uid. Close and zoom act
        // on Click; rotate has no click handler and starts a Rotate drag instead.
        _closeButton = CreateGlyphHandle("dismiss", 0.52, OnCloseClick);
        _zoomButton = CreateGlyphHandle("zoomIn", 0.56, OnZoomClick);
        _rotateButton = CreateGlyphHandle("rotateClockwise", 0.52, null, DragMode.Rotate);
        _resizeButton = CreateStretchHandle(0.44);

        // Addition order sets the initial stacking. ApplyChromeZOrder later assigns explicit
        // ZIndex values with the same layering.
        Children.Add(_ray1Line);
        Children.Add(_ray2Line);
        Children.Add(_baselineLine);
        Children.Add(_bodyPath);
        Children.Add(_moveHitPath);
        Children.Add(_tickVisualHost);
        Children.Add(_centerDot);
        Children.Add(_measureAngleLabel);
        Children.Add(_rotateAngleLabel);
        Children.Add(_centerMoveHit);
        Children.Add(_ray1Handle);
        Children.Add(_ray2Handle);
        Children.Add(_closeButton);
        Children.Add(_zoomButton);
        Children.Add(_rotateButton);
        Children.Add(_resizeButton);

        // Any model change relays out the control until Detach removes this handler.
        _model.Changed += RefreshLayout;
        // Registered with handledEventsToo, so a drag still ends when touch capture is lost even
        // if another handler marked the event handled.
        AddHandler(LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouchCapture), handledEventsToo: true);
        RefreshLayout();
    }

    /// <summary>
    /// The control's own bounds never report a hit, so only hit-testable children take input and
    /// empty space passes through to whatever lies beneath.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;

    /// <summary>
    /// Raised by the close button with the model. The control does not detach or remove itself.
    /// </summary>
    public event Action<ProtractorModel>? CloseRequested;

    public ProtractorModel Model => _model;

    /// <summary>
    /// First stops any pending frame refresh, then ends the drag (which releases captures and
    /// relays out), then stops listening to the model.
    /// </summary>
    public void Detach()
    {
        CancelCoalescedRefresh();
        EndActiveDrag();
        _model.Changed -= RefreshLayout;
    }

    /// <summary>
    /// Lets outside code end the drag when a contact lifts outside this control's handlers; see
    /// ShouldEndDragForContactId for how ids match.
    /// </summary>
    internal void NotifyContactEnded(int contactId)
    {
        if (ShouldEndDragForContactId(contactId))
            EndDrag();
    }

    /// <summary>Begin move/rotate from overlay when contact enter was swallowed before manip ended.</summary>
    internal bool TryBeginManipFromLocal(RulerManipGesture gesture, Point localOnControl, int contactId)
    {
        // Each gesture maps to the drag mode with the same name; an unknown gesture maps to None
        // and nothing starts.
        var mode = gesture switch
        {
            RulerManipGesture.Move => DragMode.Move,
            RulerManipGesture.Rotate => DragMode.Rotate,
            RulerManipGesture.ResizeRadius => DragMode.ResizeRadius,
            RulerManipGesture.DragRay1 => DragMode.DragRay1,
            RulerManipGesture.DragRay2 => DragMode.DragRay2,
            _ => DragMode.None,
        };

        // No device is captured here. Callers can follow with CaptureManipContact, and until then
        // moves are matched through the active contact id.
        return mode != DragMode.None && TryBeginDrag(mode, localOnControl, contactId);
    }

    /// <summary>
    /// Each device is stored only if Capture does not throw. Passing null for a device clears the
    /// stored one.
    /// </summary>
    internal void CaptureManipContact(StylusDevice? stylus, TouchDevice? touch)
    {
        try
        {
            stylus?.Capture(this);
            _captureStylus = stylus;
        }
        catch
        {
            /* ignore */
        }

        try
        {
            touch?.Capture(this);
            _captureTouch = touch;
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Does nothing when no drag is active, so callers can invoke it freely.
    /// </summary>
    public void EndActiveDrag()
    {
        if (_dragMode != DragMode.None)
            EndDrag();
    }

    public void RefreshLayout()
    {
        // While the radius is being dragged, the cheaper resize path keeps button styles and
        // stacking untouched.
        if (_dragMode == DragMode.ResizeRadius)
        {
            RefreshLayoutDuringResize();
            return;
        }

        RefreshLayoutFull();
    }

    /// <summary>
    /// Recomputes everything whose size depends on radius or scale, including the ticks, but passes
    /// dragging: true so button styles are not reassigned mid-drag.
    /// </summary>
    private void RefreshLayoutDuringResize()
    {
        ApplyBoundsAndTransform();
        UpdateBodyPath();
        UpdateMoveHitPath();
        UpdateMeasurementVisuals();
        _tickVisualHost.Redraw(_model, new Point(_originOffsetX, _originOffsetY));

        // Handle metrics scale with the model. At Scale 1.5, buttons are 45 units wide with corner
        // radius 6 and border 1.5.
        var s = _model.Scale;
        var handleSize = 30.0 * s;
        var handleStyle = GetHandleStyle(4.0 * s);
        var borderT = 1.0 * s;

        LayoutToolbarButtons(handleSize, handleStyle, borderT, dragging: true);

        UpdateMeasureAngleLabelText();
        LayoutMeasureAngleLabel(s);
        UpdateRotateAngleLabelText();
        LayoutRotateAngleLabel(handleSize, s);
    }

    private void RefreshLayoutFull()
    {
        ApplyBoundsAndTransform();
        UpdateBodyPath();
        UpdateMoveHitPath();
        UpdateMeasurementVisuals();

        var s = _model.Scale;
        var handleSize = 30.0 * s;
        var handleStyle = GetHandleStyle(4.0 * s);
        var borderT = 1.0 * s;
        // The same dragging flag gates both the style reassignment in LayoutToolbarButton and the
        // z-order reset below.
        var dragging = _dragMode != DragMode.None;

        LayoutToolbarButtons(handleSize, handleStyle, borderT, dragging);

        // Move, rotate and ray drags change only the center, the angle or the ray angles, and the
        // ticks are drawn in local coordinates carried by the transform, so their redraw is
        // skipped.
        if (_dragMode is not (DragMode.Move or DragMode.Rotate or DragMode.DragRay1 or DragMode.DragRay2))
            _tickVisualHost.Redraw(_model, new Point(_originOffsetX, _originOffsetY));

        UpdateMeasureAngleLabelText();
        LayoutMeasureAngleLabel(s);
        UpdateRotateAngleLabelText();
        LayoutRotateAngleLabel(handleSize, s);

        // Stacking is reset only when no drag is active, so the element under the pointer is not
        // restacked mid-drag.
        if (!dragging)
            ApplyChromeZOrder();
    }

    /// <summary>
    /// Rays sit at the bottom, then the body, the move band, ticks, dot and measure label, then the
    /// center grab area and ray handles, and the toolbar buttons on top.
    /// </summary>
    private void ApplyChromeZOrder()
    {
        SetZIndex(_ray1Line, 0);
        SetZIndex(_ray2Line, 0);
        SetZIndex(_baselineLine, 0);
        SetZIndex(_bodyPath, 1);
        SetZIndex(_moveHitPath, 2);
        SetZIndex(_tickVisualHost, 3);
        SetZIndex(_centerDot, 4);
        SetZIndex(_measureAngleLabel, 5);
        SetZIndex(_centerMoveHit, 6);
        SetZIndex(_ray1Handle, 7);
        SetZIndex(_ray2Handle, 7);
        SetZIndex(_rotateAngleLabel, 8);
        SetZIndex(_closeButton, 9);
        SetZIndex(_zoomButton, 9);
        SetZIndex(_rotateButton, 9);
        SetZIndex(_resizeButton, 9);
    }

    /// <summary>
    /// Positions are taken from ProtractorGeometry for each button kind, so all four stay in place
    /// as the radius and scale change.
    /// </summary>
    private void LayoutToolbarButtons(double handleSize, Style handleStyle, double borderT, bool dragging)
    {
        LayoutToolbarButton(
            _closeButton,
            ProtractorGeometry.ToolbarButtonKind.Close,
            handleSize,
            handleStyle,
            borderT,
            dragging);
        LayoutToolbarButton(
            _zoomButton,
            ProtractorGeometry.ToolbarButtonKind.Zoom,
            handleSize,
            handleStyle,
            borderT,
            dragging);
        LayoutToolbarButton(
            _rotateButton,
            ProtractorGeometry.ToolbarButtonKind.Rotate,
            handleSize,
            handleStyle,
            borderT,
            dragging);
        LayoutToolbarButton(
            _resizeButton,
            ProtractorGeometry.ToolbarButtonKind.Stretch,
            handleSize,
            handleStyle,
            borderT,
            dragging);
    }

    private void LayoutToolbarButton(
        Button btn,
        ProtractorGeometry.ToolbarButtonKind kind,
        double handleSize,
        Style handleStyle,
        double borderT,
        bool dragging)
    {
        // Style and border thickness are reassigned only outside a drag; size, icon size and
        // position are always updated.
        if (!dragging)
        {
            btn.Style = handleStyle;
            btn.BorderThickness = new Thickness(borderT);
        }

        btn.Width = handleSize;
        btn.Height = handleSize;
        btn.Padding = new Thickness(0);
        ApplyToolbarButtonIconScale(btn, handleSize);

        // The geometry gives the button center in local coordinates; subtracting half the size
        // gives the top-left corner for the canvas.
        var centerLocal = ProtractorGeometry.GetToolbarButtonCenterLocal(_model, kind);
        var center = ToControl(centerLocal);
        SetLeft(btn, center.X - handleSize * 0.5);
        SetTop(btn, center.Y - handleSize * 0.5);
    }

    /// <summary>
    /// Sizes the control from the model and positions it in the parent, so the vertex lands exactly
    /// on CenterInk.
    /// </summary>
    private void ApplyBoundsAndTransform()
    {
        ProtractorGeometry.GetLayoutMetrics(
            _model,
            out var layoutWidth,
            out var layoutHeight,
            out _originOffsetX,
            out _originOffsetY);

        Width = layoutWidth;
        Height = layoutHeight;

        // These set the Canvas position of this control in its parent: the ink center minus the
        // vertex offset.
        SetLeft(this, _model.CenterInk.X - _originOffsetX);
        SetTop(this, _model.CenterInk.Y - _originOffsetY);

        _rotateTransform ??= new RotateTransform();
        _rotateTransform.Angle = _model.AngleDeg;
        // RenderTransformOrigin is relative, so the offset is divided by the size; the 0.001 floor
        // prevents division by zero. For example, width 400 with offsetX 200 gives 0.5, so
        // rotation pivots on the vertex.
        RenderTransformOrigin = new Point(
            _originOffsetX / Math.Max(layoutWidth, 0.001),
            _originOffsetY / Math.Max(layoutHeight, 0.001));
        RenderTransform = _rotateTransform;
        // The tick host covers the whole control and draws relative to the origin offset passed to
        // Redraw.
        SetLeft(_tickVisualHost, 0);
        SetTop(_tickVisualHost, 0);
        _tickVisualHost.Width = layoutWidth;
        _tickVisualHost.Height = layoutHeight;
        // The outline thickens with Scale, so it looks the same at both zoom levels.
        _bodyPath.StrokeThickness = 1.0 * _model.Scale;
    }

    /// <summary>
    /// Builds a closed semicircle of radius DisplayRadiusDip from (-r,0) to (r,0) through the
    /// vertex line. The figure and arc are added to the geometry only once and afterwards just have
    /// their points moved.
    /// </summary>
    private void UpdateBodyPath()
    {
        var r = _model.DisplayRadiusDip;
        var topLeft = ToControl(new Point(-r, 0));
        var bottomRight = ToControl(new Point(r, 0));

        _bodyFig ??= new PathFigure { IsClosed = true, IsFilled = true };
        _bodyArc ??= new ArcSegment { IsLargeArc = false, SweepDirection = SweepDirection.Clockwise };

        _bodyArc.SweepDirection = SweepDirection.Clockwise;

        _bodyGeo ??= new PathGeometry();
        // The Count checks keep the reused figure and arc from being added again on every refresh.
        if (_bodyGeo.Figures.Count == 0)
            _bodyGeo.Figures.Add(_bodyFig);

        _bodyFig.StartPoint = topLeft;
        _bodyArc.Point = bottomRight;
        _bodyArc.Size = new Size(r, r);

        if (_bodyFig.Segments.Count == 0)
            _bodyFig.Segments.Add(_bodyArc);

        _bodyPath.Data = _bodyGeo;
    }

    /// <summary>
    /// Mirrors UpdateBodyPath with separate geometry objects, so the hit band always matches the
    /// visible body.
    /// </summary>
    private void UpdateMoveHitPath()
    {
        var r = _model.DisplayRadiusDip;
        var topLeft = ToControl(new Point(-r, 0));
        var bottomRight = ToControl(new Point(r, 0));

        _moveHitFig ??= new PathFigure { IsClosed = true, IsFilled = true };
        _moveHitArc ??= new ArcSegment { IsLargeArc = false, SweepDirection = SweepDirection.Clockwise };

        _moveHitGeo ??= new PathGeometry();
        if (_moveHitGeo.Figures.Count == 0)
            _moveHitGeo.Figures.Add(_moveHitFig);

        _moveHitFig.StartPoint = topLeft;
        _moveHitArc.Point = bottomRight;
        _moveHitArc.Size = new Size(r, r);
        _moveHitArc.SweepDirection = SweepDirection.Clockwise;

        if (_moveHitFig.Segments.Count == 0)
            _moveHitFig.Segments.Add(_moveHitArc);

        _moveHitPath.Data = _moveHitGeo;
    }

    /// <summary>
    /// Drag from transparent protractor face (tick band) routes to Move — stylus/touch/mouse.
    /// </summary>
    private void WireMoveBand(UIElement band)
    {
        // Preview handlers with handledEventsToo fire even if an inner element already handled the
        // press. Marking the event handled after a successful start keeps other handlers from
        // treating the press as their own input.
        band.AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
        {
            // A stylus event with no device uses id 0, so that drag is later ended as if it came
            // from the mouse.
            if (TryBeginDrag(DragMode.Move, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
            {
                try
                {
                    // Capturing to this control sends later moves to the control's own move
                    // overrides even when the pointer leaves the band.
                    e.StylusDevice?.Capture(this);
                    _captureStylus = e.StylusDevice;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        band.AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
        {
            var touch = e.TouchDevice;
            if (touch == null)
                return;

            if (TryBeginDrag(DragMode.Move, e.GetTouchPoint(this).Position, touch.Id))
            {
                try
                {
                    touch.Capture(this);
                    _captureTouch = touch;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        band.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            // When RulerManipInkSuppress says to ignore this mouse press, no drag starts and the
            // event is left unhandled.
            if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                return;

            if (TryBeginDrag(DragMode.Move, e.GetPosition(this), 0))
            {
                CaptureMouse();
                e.Handled = true;
            }
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Lays out the rays, the optional baseline, the ray handles, the center dot and the center
    /// grab area from the current radius, ray angles and scale.
    /// </summary>
    private void UpdateMeasurementVisuals()
    {
        var s = _model.Scale;
        var r = _model.DisplayRadiusDip;
        var vertex = ToControl(new Point(0, 0));
        var ray1 = ToControl(ProtractorGeometry.GetRayHandleLocal(_model, _model.Ray1AngleDeg));
        var ray2 = ToControl(ProtractorGeometry.GetRayHandleLocal(_model, _model.Ray2AngleDeg));

        SetLine(_ray1Line, vertex, ray1);
        SetLine(_ray2Line, vertex, ray2);

        var measuredAngle = ProtractorGeometry.GetMeasuredAngleDeg(_model);
        // The threshold matches the label's rounding: a measured 179.6 shows ∠180° and also shows
        // the straight baseline across the diameter.
        var showBaseline = measuredAngle >= 179.5;
        if (showBaseline)
        {
            _baselineLine.Visibility = Visibility.Visible;
            SetLine(
                _baselineLine,
                ToControl(new Point(-r, 0)),
                ToControl(new Point(r, 0)));
        }
        else
        {
            _baselineLine.Visibility = Visibility.Collapsed;
        }

        var handleSize = 30.0 * s;
        PlaceRayHandle(_ray1Handle, ray1, handleSize);
        PlaceRayHandle(_ray2Handle, ray2, handleSize);

        // The dot radius is 4 * Scale; at Scale 1.5 the dot is 12 units across, centered on the
        // vertex.
        var dotR = 4.0 * s;
        _centerDot.Width = dotR * 2;
        _centerDot.Height = dotR * 2;
        SetLeft(_centerDot, vertex.X - dotR);
        SetTop(_centerDot, vertex.Y - dotR);

        var hitR = 22.0 * s;
        _centerMoveHit.Width = hitR * 2;
        _centerMoveHit.Height = hitR * 2;
        SetLeft(_centerMoveHit, vertex.X - hitR);
        SetTop(_centerMoveHit, vertex.Y - hitR);
    }

    private static void SetLine(Line line, Point a, Point b)
    {
        line.X1 = a.X;
        line.Y1 = a.Y;
        line.X2 = b.X;
        line.Y2 = b.Y;
    }

    private void PlaceRayHandle(Button btn, Point center, double size)
    {
        // A corner radius of half the size turns the square button into a circle.
        btn.Style = GetHandleStyle(size * 0.5);
        btn.Width = size;
        btn.Height = size;
        SetLeft(btn, center.X - size * 0.5);
        SetTop(btn, center.Y - size * 0.5);
    }

    private void UpdateMeasureAngleLabelText()
    {
        // Rounded to the nearest whole degree (ties to even), so 42.5 reads ∠42° and 43.5 reads
        // ∠44°.
        var displayed = (int)Math.Round(ProtractorGeometry.GetMeasuredAngleDeg(_model));
        _measureAngleLabel.Text = $"∠{displayed}°";
    }

    private void LayoutMeasureAngleLabel(double s)
    {
        _measureAngleLabel.FontSize = 30.0 * s;

        // Measuring with unlimited size gives DesiredSize right away, so the label can be centered
        // before the layout pass runs.
        _measureAngleLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var vertex = ToControl(new Point(0, 0));
        SetLeft(_measureAngleLabel, vertex.X - _measureAngleLabel.DesiredSize.Width * 0.5);
        // The label sits centered horizontally on the vertex, with its bottom 2 * Scale above it.
        SetTop(_measureAngleLabel, vertex.Y - _measureAngleLabel.DesiredSize.Height - 2.0 * s);
    }

    private void UpdateRotateAngleLabelText()
    {
        // Shows the normalized model angle with its sign flipped: AngleDeg 30 reads -30°, and
        // AngleDeg -45 reads 45°.
        var readout = (int)Math.Round(-NormalizeSignedAngleDeg(_model.AngleDeg));
        _rotateAngleLabel.Text = $"{readout}°";
    }

    private void LayoutRotateAngleLabel(double handleSize, double s)
    {
        var margin = 14.0 * s;
        var rotateCenter = ToControl(ProtractorGeometry.GetToolbarButtonCenterLocal(_model, ProtractorGeometry.ToolbarButtonKind.Rotate));
        var rotateLeft = rotateCenter.X - handleSize * 0.5;

        _rotateAngleLabel.FontSize = 13 * s;
        _rotateAngleLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelW = _rotateAngleLabel.DesiredSize.Width;
        var labelH = _rotateAngleLabel.DesiredSize.Height;

        // Right-aligns the label 14 * Scale to the left of the rotate button and centers it
        // vertically on the button.
        var left = rotateLeft - margin - labelW;
        var top = rotateCenter.Y - labelH * 0.5;
        SetLeft(_rotateAngleLabel, left);
        SetTop(_rotateAngleLabel, top);
    }

    /// <summary>
    /// Converts vertex-relative local coordinates into this control's coordinates, before the
    /// rotation applies.
    /// </summary>
    private Point ToControl(Point local) => new(local.X + _originOffsetX, local.Y + _originOffsetY);

    private Button CreateRayHandle(DragMode mode)
    {
        var btn = new Button
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0x88, 0x88, 0x88)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Focusable = false,
            Tag = DragHandleTag,
            Content = null
        };
        WireHandleDrag(btn, mode);
        return btn;
    }

    /// <summary>
    /// Reads the ratio saved in Uid, falling back to 0.52 if it does not parse. For example, handle
    /// size 45 with ratio 0.56 gives an icon font size of 25.2.
    /// </summary>
    private static void ApplyToolbarButtonIconScale(Button btn, double handleSize)
    {
        if (!double.TryParse(btn.Uid, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio))
            ratio = 0.52;

        var fontSize = handleSize * ratio;
        if (btn.Content is FluentIcon icon)
            icon.FontSize = fontSize;
    }

    private Button CreateGlyphHandle(
        string glyph,
        double fontRatio,
        RoutedEventHandler? click,
        DragMode dragMode = DragMode.None)
    {
        var btn = new Button
        {
            Style = CreateHandleStyle(4.0),
            Cursor = Cursors.Hand,
            Focusable = false,
            Content = CreateMdl2Icon(glyph),
            Uid = fontRatio.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        // A button either raises Click or starts a drag, never both; only drag buttons get
        // DragHandleTag.
        if (click != null)
            btn.Click += click;
        else if (dragMode != DragMode.None)
        {
            btn.Tag = DragHandleTag;
            WireHandleDrag(btn, dragMode);
        }

        return btn;
    }

    /// <summary>
    /// Starts a ResizeRadius drag and shows a horizontal resize cursor.
    /// </summary>
    private Button CreateStretchHandle(double fontRatio)
    {
        var btn = new Button
        {
            Style = CreateHandleStyle(4.0),
            Cursor = Cursors.SizeWE,
            Focusable = false,
            Tag = DragHandleTag,
            Content = CreateStretchArrowIcon(),
            Uid = fontRatio.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        WireHandleDrag(btn, DragMode.ResizeRadius);
        return btn;
    }

    private static FluentIcon CreateStretchArrowIcon() => new()
    {
        Icon = "autofitWidth",
        Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    private static FluentIcon CreateMdl2Icon(string icon) => new()
    {
        Icon = icon,
        FontSize = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
        IsHitTestVisible = false
    };

    /// <summary>
    /// Returns the cached style when the corner radius matches within 0.01. Otherwise it builds a
    /// new style and caches it in place of the old one, since only one is kept.
    /// </summary>
    private Style CreateHandleStyle(double cornerRadius)
    {
        if (_cachedHandleStyle != null && Math.Abs(_cachedHandleStyleCorner - cornerRadius) < 0.01)
            return _cachedHandleStyle;

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0xEE, 0xF8, 0xF8, 0xF8))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty,
            new SolidColorBrush(Color.FromArgb(0xAA, 0x77, 0x77, 0x77))));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.TemplateProperty, CreateRoundRectTemplate(cornerRadius)));
        _cachedHandleStyle = style;
        _cachedHandleStyleCorner = cornerRadius;
        return style;
    }

    /// <summary>
    /// Used for layout-time requests; ray handles ask for half their size and toolbar buttons for 4
    /// * Scale.
    /// </summary>
    private Style GetHandleStyle(double cornerRadius) => CreateHandleStyle(cornerRadius);

    /// <summary>
    /// The button template is a Border with the given fixed corner radius and a centered
    /// ContentPresenter. Background, brush and thickness come from the button through template
    /// bindings.
    /// </summary>
    private static ControlTemplate CreateRoundRectTemplate(double cornerRadius)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// The cast routes button wiring to the UIElement overload, which adds the press handlers and
    /// the release handlers.
    /// </summary>
    private void WireHandleDrag(Button btn, DragMode mode)
    {
        WireHandleDrag((UIElement)btn, mode);
    }

    /// <summary>
    /// Same wiring as the UIElement overload, used for the center grab ellipse.
    /// </summary>
    private void WireHandleDrag(Ellipse target, DragMode mode)
    {
        target.AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
        {
            if (TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
            {
                try
                {
                    e.StylusDevice?.Capture(this);
                    _captureStylus = e.StylusDevice;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        target.AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
        {
            var touch = e.TouchDevice;
            if (touch == null)
                return;

            if (TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id))
            {
                try
                {
                    touch.Capture(this);
                    _captureTouch = touch;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        target.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                return;

            if (TryBeginDrag(mode, e.GetPosition(this), 0))
            {
                CaptureMouse();
                e.Handled = true;
            }
        }), handledEventsToo: true);
        WireDragEndHandlers(target);
    }

    private void WireHandleDrag(UIElement btn, DragMode mode)
    {
        btn.AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
        {
            if (TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
            {
                try
                {
                    e.StylusDevice?.Capture(this);
                    _captureStylus = e.StylusDevice;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        btn.AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
        {
            var touch = e.TouchDevice;
            if (touch == null)
                return;

            if (TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id))
            {
                try
                {
                    touch.Capture(this);
                    _captureTouch = touch;
                }
                catch
                {
                    /* ignore */
                }

                e.Handled = true;
            }
        }), handledEventsToo: true);
        btn.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                return;

            if (TryBeginDrag(mode, e.GetPosition(this), 0))
            {
                CaptureMouse();
                e.Handled = true;
            }
        }), handledEventsToo: true);
        WireDragEndHandlers(btn);
    }

    /// <summary>
    /// Ends the drag when the matching stylus, touch or mouse is released over this element. The
    /// control's own up overrides may see the same release, but the second EndDrag is skipped
    /// because the mode is already None.
    /// </summary>
    private void WireDragEndHandlers(UIElement target)
    {
        target.AddHandler(PreviewStylusUpEvent, new StylusEventHandler((_, e) =>
        {
            if (!ShouldEndDragForStylus(e.StylusDevice))
                return;

            EndDrag();
            e.Handled = true;
        }), handledEventsToo: true);
        target.AddHandler(PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
        {
            if (!ShouldEndDragForTouch(e.TouchDevice))
                return;

            EndDrag();
            e.Handled = true;
        }), handledEventsToo: true);
        target.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (!ShouldEndDragForMouse(e))
                return;

            EndDrag();
            e.Handled = true;
        }), handledEventsToo: true);
    }

    protected override void OnPreviewStylusMove(StylusEventArgs e)
    {
        // A move continues the drag if it comes from the captured stylus or from the contact id
        // given to TryBeginDrag.
        if (_dragMode != DragMode.None &&
            (_captureStylus?.Id == e.StylusDevice?.Id || _activeContactId == e.StylusDevice?.Id))
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }

        base.OnPreviewStylusMove(e);
    }

    protected override void OnPreviewTouchMove(TouchEventArgs e)
    {
        var touch = e.TouchDevice;
        if (_dragMode != DragMode.None && touch != null &&
            (ReferenceEquals(_captureTouch, touch) || _activeContactId == touch.Id))
        {
            ContinueDrag(e.GetTouchPoint(this).Position);
            e.Handled = true;
        }

        base.OnPreviewTouchMove(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // Mouse events with a StylusDevice are promoted from pen or touch input and are already
        // handled as stylus moves, so they are skipped here to avoid applying the same motion
        // twice.
        if (_dragMode != DragMode.None && IsMouseCaptured && e.StylusDevice == null)
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }

        base.OnPreviewMouseMove(e);
    }

    /// <summary>
    /// These overrides catch releases anywhere on the control, including after capture has sent
    /// input here from outside a handle.
    /// </summary>
    protected override void OnPreviewStylusUp(StylusEventArgs e)
    {
        if (ShouldEndDragForStylus(e.StylusDevice))
            EndDrag();
        base.OnPreviewStylusUp(e);
    }

    protected override void OnPreviewTouchUp(TouchEventArgs e)
    {
        if (ShouldEndDragForTouch(e.TouchDevice))
            EndDrag();
        base.OnPreviewTouchUp(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (ShouldEndDragForMouse(e))
            EndDrag();
        base.OnPreviewMouseLeftButtonUp(e);
    }

    /// <summary>
    /// Losing capture for the tracked device ends the drag, so it cannot stay active without input.
    /// </summary>
    protected override void OnLostStylusCapture(StylusEventArgs e)
    {
        if (ShouldEndDragForStylus(e.StylusDevice))
            EndDrag();
        base.OnLostStylusCapture(e);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (ShouldEndDragForMouse(e))
            EndDrag();
        base.OnLostMouseCapture(e);
    }

    private void OnLostTouchCapture(object? sender, TouchEventArgs e)
    {
        if (ShouldEndDragForTouch(e.TouchDevice))
            EndDrag();
    }

    /// <summary>
    /// Id 0 means a mouse-style end and ends only a drag that has no contact or captured device.
    /// For example, a stylus drag with id 5 ends on 5, but not on 0.
    /// </summary>
    private bool ShouldEndDragForContactId(int contactId)
    {
        if (_dragMode == DragMode.None)
            return false;

        if (contactId == 0)
        {
            return _activeContactId == 0 &&
                   _captureStylus == null &&
                   _captureTouch == null;
        }

        return contactId == _activeContactId ||
               contactId == _captureStylus?.Id ||
               contactId == _captureTouch?.Id;
    }

    private bool ShouldEndDragForStylus(StylusDevice? stylus)
    {
        return stylus != null && ShouldEndDragForContactId(stylus.Id);
    }

    private bool ShouldEndDragForTouch(TouchDevice? touch)
    {
        return touch != null && ShouldEndDragForContactId(touch.Id);
    }

    /// <summary>
    /// Promoted mouse events never end a drag, and a real mouse release ends only a drag not tied
    /// to a stylus or touch contact.
    /// </summary>
    private bool ShouldEndDragForMouse(MouseEventArgs e)
    {
        if (_dragMode == DragMode.None || e.StylusDevice != null)
            return false;

        return _activeContactId == 0 && _captureStylus == null && _captureTouch == null;
    }

    /// <summary>
    /// Refuses while another drag is active, so a second contact cannot take over. Otherwise it
    /// snapshots the model and the starting ink point.
    /// </summary>
    private bool TryBeginDrag(DragMode mode, Point localOnControl, int contactId)
    {
        if (_dragMode != DragMode.None)
            return false;

        _dragMode = mode;
        _activeContactId = contactId;
        _dragStartInk = LocalToInk(localOnControl);
        _dragStartCenter = _model.CenterInk;
        _dragStartAngle = _model.AngleDeg;
        _dragStartRadius = _model.RadiusDip;
        _dragStartRay1 = _model.Ray1AngleDeg;
        _dragStartRay2 = _model.Ray2AngleDeg;
        // The constraint service learns the contact id here; EndDrag untracks it.
        _constraintService.TrackManipContact(contactId);
        return true;
    }

    /// <summary>
    /// Computes new model values from the drag snapshots and the current ink point, then refreshes
    /// only the visuals that mode affects.
    /// </summary>
    private void ContinueDrag(Point localOnControl)
    {
        var currentInk = LocalToInk(localOnControl);

        switch (_dragMode)
        {
            case DragMode.Move:
            {
                // The center moves by the total offset from the press point; moving 10 right and 5
                // down from center (100,100) gives (110,105).
                var delta = currentInk - _dragStartInk;
                _model.CenterInk = new Point(_dragStartCenter.X + delta.X, _dragStartCenter.Y + delta.Y);
                break;
            }
            case DragMode.Rotate:
            {
                var pivot = _dragStartCenter;
                var startVector = _dragStartInk - pivot;
                var currentVector = currentInk - pivot;
                // Both vectors must be longer than 1 ink unit, because atan2 near the pivot jumps
                // wildly. Moves that close are ignored.
                if (startVector.Length > 1 && currentVector.Length > 1)
                {
                    var startAngle = Math.Atan2(startVector.Y, startVector.X);
                    var currentAngle = Math.Atan2(currentVector.Y, currentVector.X);
                    // For example, start vector (100,0) and current vector (0,100) give 90
                    // degrees, so a starting angle of 10 becomes 100. With y pointing down this is
                    // a clockwise turn, matching RotateTransform.
                    var deltaDeg = (currentAngle - startAngle) * 180.0 / Math.PI;
                    // The angle snaps to whole degrees and is kept in (-180, 180].
                    _model.AngleDeg = NormalizeSignedAngleDeg(Math.Round(_dragStartAngle + deltaDeg));
                    // The center is reset to the snapshot so a rotate drag never moves the
                    // protractor.
                    _model.CenterInk = pivot;
                }

                break;
            }
            case DragMode.ResizeRadius:
            {
                // The pointer's travel along the axis given by the start angle is divided by Scale
                // (floored at 0.01), so the radius changes in unscaled units.
                var radiusDelta = RulerGeometry.DeltaAlongRulerAxis(_dragStartInk, currentInk, _dragStartAngle)
                                  / Math.Max(_model.Scale, 0.01);

                // The new radius is limited to the range given by these two constants.
                _model.RadiusDip = Math.Clamp(
                    _dragStartRadius + radiusDelta,
                    264.5669291342,
                    604.7244094496);
                break;
            }
            case DragMode.DragRay1:
                // The helper turns the drag into a ray angle starting from the snapshot; the
                // result is rounded to a whole degree.
                _model.Ray1AngleDeg = Math.Round(ProtractorGeometry.RayAngleDegFromDrag(
                    _model,
                    _dragStartInk,
                    currentInk,
                    _dragStartRay1));
                break;
            case DragMode.DragRay2:
                _model.Ray2AngleDeg = Math.Round(ProtractorGeometry.RayAngleDegFromDrag(
                    _model,
                    _dragStartInk,
                    currentInk,
                    _dragStartRay2));
                break;
        }

        // Move only needs repositioning, rotate only the transform and label, ray drags only the
        // rays and measure label, and resize is deferred to the next frame.
        switch (_dragMode)
        {
            case DragMode.Move:
                ApplyBoundsAndTransform();
                break;
            case DragMode.Rotate:
                RefreshLayoutDuringRotate();
                break;
            case DragMode.ResizeRadius:
                RequestCoalescedRefresh();
                break;
            case DragMode.DragRay1:
            case DragMode.DragRay2:
                RefreshLayoutDuringRayDrag();
                break;
            // Any other mode falls back to a model change notification.
            default:
                _model.NotifyChanged();
                break;
        }
    }

    /// <summary>
    /// Rotate only updates the transform and the rotate label — not body/move band, lines, ticks, handle buttons, or toolbar.
    /// </summary>
    private void RefreshLayoutDuringRotate()
    {
        ApplyBoundsAndTransform();
        var s = _model.Scale;
        var handleSize = 30.0 * s;
        UpdateRotateAngleLabelText();
        LayoutRotateAngleLabel(handleSize, s);
    }

    /// <summary>
    /// Only the rays, handles, center visuals and the ∠ label are updated; the body, ticks and
    /// toolbar stay as they were.
    /// </summary>
    private void RefreshLayoutDuringRayDrag()
    {
        UpdateMeasurementVisuals();
        var s = _model.Scale;
        UpdateMeasureAngleLabelText();
        LayoutMeasureAngleLabel(s);
    }

    /// <summary>
    /// Many resize moves between two frames lead to a single RefreshLayoutDuringResize on the next
    /// Rendering event.
    /// </summary>
    private void RequestCoalescedRefresh()
    {
        if (_coalescedRefreshScheduled)
            return;

        _coalescedRefreshScheduled = true;
        CompositionTarget.Rendering += OnCoalescedRefresh;
    }

    /// <summary>
    /// Unsubscribes first, so each scheduled refresh runs only once, and skips the work if the drag
    /// ended before the frame.
    /// </summary>
    private void OnCoalescedRefresh(object? sender, EventArgs e)
    {
        CancelCoalescedRefresh();
        if (_dragMode == DragMode.ResizeRadius)
            RefreshLayoutDuringResize();
    }

    /// <summary>
    /// Safe to call when nothing is scheduled, because removing an unsubscribed handler has no
    /// effect.
    /// </summary>
    private void CancelCoalescedRefresh()
    {
        CompositionTarget.Rendering -= OnCoalescedRefresh;
        _coalescedRefreshScheduled = false;
    }

    /// <summary>
    /// Applies any pending resize refresh immediately instead of waiting for the next frame.
    /// </summary>
    private void FlushCoalescedRefresh()
    {
        CancelCoalescedRefresh();
        if (_dragMode == DragMode.ResizeRadius)
            RefreshLayoutDuringResize();
    }

    /// <summary>
    /// Releases all input ties to the drag and restores the full layout; it must leave every drag
    /// field cleared.
    /// </summary>
    private void EndDrag()
    {
        FlushCoalescedRefresh();

        // Untracks the id that TryBeginDrag tracked, falling back to the captured stylus id, or 0
        // for mouse drags.
        var contactForConstraints = _activeContactId != 0 ? _activeContactId : _captureStylus?.Id ?? 0;
        _constraintService.UntrackManipContact(contactForConstraints);

        // Capture release failures are ignored so the remaining cleanup still runs.
        try
        {
            _captureStylus?.Capture(null);
        }
        catch
        {
            /* ignore */
        }

        try
        {
            _captureTouch?.Capture(null);
        }
        catch
        {
            /* ignore */
        }

        // State is cleared before the mouse capture is released, so the LostMouseCapture handler
        // finds no drag and does not call EndDrag again.
        _dragMode = DragMode.None;
        _activeContactId = 0;
        _captureStylus = null;
        _captureTouch = null;
        try
        {
            ReleaseMouseCapture();
        }
        catch
        {
            /* ignore */
        }

        try
        {
            // Also clears any global mouse capture, not only this element's.
            Mouse.Capture(null);
        }
        catch
        {
            /* ignore */
        }

        // With the mode now None, this runs the full layout, including ticks, button styles and
        // stacking.
        RefreshLayout();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it from reaching the buttons' ancestors.
        CloseRequested?.Invoke(_model);
        e.Handled = true;
    }

    private void OnZoomClick(object? sender, RoutedEventArgs e)
    {
        // Toggles between the two zoom levels: 1.0 becomes 1.5, 1.5 returns to 1.0, and any scale
        // below 1.49 (such as 1.2) jumps to 1.5.
        var enlarge = _model.Scale < 1.49;
        _model.Scale = enlarge ? 1.5 : 1.0;
        _model.NotifyChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Maps a point in this control's coordinates to ink coordinates through the parent.
    /// TranslatePoint applies the rotation, so points on the rotated face map correctly.
    /// </summary>
    private Point LocalToInk(Point localOnControl)
    {
        if (Parent is UIElement parent)
        {
            try
            {
                // TranslatePoint throws when the two elements share no visual tree; in that case
                // the local point is passed to the converter unchanged.
                return _overlayToInk(TranslatePoint(localOnControl, parent));
            }
            catch
            {
                /* fall through */
            }
        }

        return _overlayToInk(localOnControl);
    }

    /// <summary>
    /// Folds an angle into (-180, 180]: 270 becomes -90, -180 becomes 180, 540 becomes 180, and
    /// values within 1e-9 of zero become exactly 0.
    /// </summary>
    private static double NormalizeSignedAngleDeg(double angle)
    {
        var result = angle % 360.0;
        if (result > 180.0)
            result -= 360.0;
        if (result <= -180.0)
            result += 360.0;
        return Math.Abs(result) < 1e-9 ? 0.0 : result;
    }

    /// <summary>
    /// None means no drag is active; each other value names the model quantity the drag changes.
    /// </summary>
    private enum DragMode
    {
        None,
        Move,
        Rotate,
        ResizeRadius,
        DragRay1,
        DragRay2
    }
}
