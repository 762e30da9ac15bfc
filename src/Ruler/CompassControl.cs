/*
 * Draws a compass as a WPF canvas from a CompassModel and turns stylus, touch and mouse drags on
 * its buttons and leg bands into model edits: moving the centre, stretching the radius, turning
 * the pencil leg, or sweeping it to draw an arc. TryBeginDrag records the pointer's start point in
 * ink space along with the model's start centre, radius and angle. ContinueDrag rebuilds the model
 * from those snapshots on each move, and EndDrag finishes or cancels any arc and releases input
 * capture. One drag runs at a time, owned by the contact id or captured device that started it.
 * RefreshLayout, run on the model's Changed event, rebuilds the geometry and positions of every
 * child.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ruler;

/// <summary>
/// Compass overlay with drag handles for moving, resizing, rotating and drawing arcs from the pencil tip.
/// </summary>
public sealed class CompassControl : Canvas
{
    /// <summary>
    /// Receives the arc drawn during a sweep. TryBeginArc is called at drag start with the pencil
    /// tip. UpdateArc follows on each move, and CompleteArc or CancelArc is called once at drag
    /// end, all with the same source device id and contact id. The end angle is the start angle
    /// plus the summed sweep and is not normalized, so it can pass 360 or go below 0.
    /// </summary>
    public interface ICompassArcInkSink
    {
        bool TryBeginArc(int sourceDeviceId, int contactId, Point tipInk);
        void UpdateArc(int sourceDeviceId, int contactId, Point center, double radius, double startDeg, double endDeg);
        void CompleteArc(int sourceDeviceId, int contactId, Point center, double radius, double startDeg, double endDeg);
        void CancelArc(int sourceDeviceId, int contactId);
    }

    /// <summary>
    /// None means idle. Any other value means a drag owns the control, and TryBeginDrag refuses to
    /// start another.
    /// </summary>
    private enum DragMode
    {
        None,
        Move,
        ResizeRadius,
        Rotate,
        SweepDraw
    }

    /// <summary>
    /// Put in the Tag of the move and radius buttons, but not the close button, to mark them as
    /// drag handles.
    /// </summary>
    internal const string DragHandleTag = "RulerDragHandle";
    /// <summary>
    /// Source device ids reported to the arc sink. Stylus, touch and external manipulation drags
    /// pass ManipSourceDeviceId; mouse drags pass MouseSourceDeviceId.
    /// </summary>
    private const int ManipSourceDeviceId = 32765;
    private const int MouseSourceDeviceId = 32766;
    private readonly CompassModel _model;
    private readonly RulerConstraintService _constraintService;
    /// <summary>
    /// Maps a point in the parent's coordinates to ink coordinates. LocalToInk translates from this
    /// control to the parent before calling it.
    /// </summary>
    private readonly Func<Point, Point> _overlayToInk;
    private readonly ICompassArcInkSink _arcInk;

    /// <summary>
    /// These shapes only draw. MakeOutlined turns off their hit testing, so presses reach the
    /// transparent bands and the buttons.
    /// </summary>
    private readonly Path _legsFrame;
    private readonly Path _pivotTip;
    private readonly Path _pencilTip;
    private readonly Path _topKnob;
    private readonly Path _neck;
    private readonly Line _radiusDash;
    /// <summary>
    /// Transparent hit areas laid along the legs. The sweep band covers the outer part of the
    /// pencil leg, the rotate band covers its inner part, and the pivot leg band only swallows
    /// presses.
    /// </summary>
    private readonly Border _sweepBand;
    private readonly Border _rotateBand;
    private readonly Border _pivotLegBand;
    private readonly TextBlock _radiusLabel;
    private readonly Button _closeButton;
    private readonly Button _hingeMoveButton;
    private readonly Button _radiusButton;

    private DragMode _dragMode;
    /// <summary>
    /// Snapshots taken by TryBeginDrag. Move and resize compute from these rather than from the
    /// previous move, so rounding does not build up over a long drag.
    /// </summary>
    private Point _dragStartInk;
    private Point _dragStartCenter;
    private double _dragStartRadius;
    private double _sweepStartAngle;
    /// <summary>
    /// Sweep tracking. Each move adds the angle step from the last pointer angle to
    /// _accumulatedDelta instead of comparing with the start angle, so the total can grow past one
    /// turn in either direction.
    /// </summary>
    private double _lastPointerAngle;
    private double _accumulatedDelta;
    /// <summary>
    /// True only when the sink accepted TryBeginArc. A sweep the sink refused still turns the leg
    /// but sends no arc calls.
    /// </summary>
    private bool _arcSessionActive;
    private int _arcSourceDeviceId;
    /// <summary>
    /// Zero for mouse drags, and for a stylus drag whose event carried no device.
    /// </summary>
    private int _activeContactId;
    private TouchDevice? _captureTouch;
    private StylusDevice? _captureStylus;
    /// <summary>
    /// Handle style reused while the requested corner radius stays within 0.01 of the cached one.
    /// The -1 start value can never match a real radius.
    /// </summary>
    private Style? _cachedHandleStyle;
    private double _cachedHandleStyleCorner = -1;

    /// <summary>
    /// Builds the visuals, wires input on the bands and buttons, subscribes to the model and lays
    /// out once. Detach must be called to undo the subscription.
    /// </summary>
    public CompassControl(
        CompassModel model,
        RulerConstraintService constraintService,
        Func<Point, Point> overlayToInk,
        ICompassArcInkSink arcInk)
    {
        _model = model;
        _constraintService = constraintService;
        _overlayToInk = overlayToInk;
        _arcInk = arcInk;

        _legsFrame = MakeOutlined(CompassChromeVisual.BodyFill);
        _pivotTip = MakeOutlined(CompassChromeVisual.MetalTipBrush);
        _pencilTip = MakeOutlined(CompassChromeVisual.PencilTipBrush);
        _topKnob = MakeOutlined(CompassChromeVisual.BodyFill);
        _neck = MakeOutlined(CompassChromeVisual.AccentFill);

        _radiusDash = new Line
        {
            Stroke = CompassChromeVisual.AccentMeasureBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false
        };

        _radiusLabel = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = CompassChromeVisual.AccentMeasureBrush,
            IsHitTestVisible = false
        };

        _sweepBand = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };

        _rotateBand = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll
        };

        _pivotLegBand = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Arrow,
            IsHitTestVisible = true
        };
        // The pivot leg takes presses but starts no drag, so a press there neither moves the
        // compass nor reaches what lies beneath.
        WirePivotLegInkBlockOnly(_pivotLegBand);

        WireLegBand(_rotateBand, DragMode.Rotate);
        WireLegBand(_sweepBand, DragMode.SweepDraw);

        // The close button is not a drag handle. Only the hinge and radius buttons get drag
        // wiring.
        _closeButton = CreateChromeButton(CreateMdl2Icon("dismiss", CompassChromeVisual.HandleIconBrush), OnCloseClick, isDragHandle: false, cursor: Cursors.Hand);
        _hingeMoveButton = CreateChromeButton(CreateHingeMoveIcon(), null, isDragHandle: true, cursor: Cursors.SizeAll, transparentChrome: true);
        _radiusButton = CreateChromeButton(CreateStretchArrowIcon(), null, isDragHandle: true, cursor: Cursors.SizeWE);
        WireHandleDrag(_hingeMoveButton, DragMode.Move);
        WireHandleDrag(_radiusButton, DragMode.ResizeRadius);

        // Add order sets stacking: later children draw on top. The bands sit above the drawn legs
        // so they can be hit, and the buttons are added last.
        Children.Add(_radiusDash);
        Children.Add(_legsFrame);
        Children.Add(_pivotTip);
        Children.Add(_pencilTip);
        Children.Add(_pivotLegBand);
        Children.Add(_rotateBand);
        Children.Add(_sweepBand);
        Children.Add(_neck);
        Children.Add(_topKnob);
        Children.Add(_radiusLabel);
        Children.Add(_closeButton);
        Children.Add(_hingeMoveButton);
        Children.Add(_radiusButton);

        _model.Changed += RefreshLayout;
        // Touch capture loss has no override here, so it is listened for as a routed event,
        // including events already marked handled.
        AddHandler(LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouchCapture), handledEventsToo: true);
        RefreshLayout();
    }

    public CompassModel Model => _model;

    public event Action<CompassModel>? CloseRequested;

    /// <summary>
    /// Ends any running drag first, so an open arc is completed or cancelled and captures are
    /// released before the model link is dropped.
    /// </summary>
    public void Detach()
    {
        EndActiveDrag();
        _model.Changed -= RefreshLayout;
    }

    /// <summary>
    /// Lets code outside the control end the drag when a contact lifts elsewhere. A contact id of 0
    /// ends only a mouse drag, one with no contact id and no captured device.
    /// </summary>
    internal void NotifyContactEnded(int contactId)
    {
        if (ShouldEndDragForContactId(contactId))
            EndDrag();
    }

    /// <summary>
    /// Starts a drag from an external gesture. Gestures that do not map return false without
    /// touching state. Capture is not taken here; CaptureManipContact does that separately.
    /// </summary>
    internal bool TryBeginManipFromLocal(RulerManipGesture gesture, Point localOnControl, int contactId)
    {
        var mode = gesture switch
        {
            RulerManipGesture.Move => DragMode.Move,
            RulerManipGesture.ResizeRadius => DragMode.ResizeRadius,
            RulerManipGesture.Rotate => DragMode.Rotate,
            RulerManipGesture.SweepDraw => DragMode.SweepDraw,
            _ => DragMode.None
        };
        if (mode == DragMode.None)
            return false;

        return TryBeginDrag(mode, localOnControl, contactId, ManipSourceDeviceId);
    }

    /// <summary>
    /// Each capture sits in its own try block, so a stylus capture that throws does not stop the
    /// touch capture. A field is set only if its Capture call did not throw, and a null argument
    /// clears that field.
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
        }

        try
        {
            touch?.Capture(this);
            _captureTouch = touch;
        }
        catch
        {
        }
    }

    public void EndActiveDrag()
    {
        if (_dragMode != DragMode.None)
            EndDrag();
    }

    /// <summary>
    /// Matches a contact against the active contact id or either captured device's id. Example: a
    /// stylus drag begun with id 5 ends on contact 5, but contact 0 leaves it running because
    /// _activeContactId is 5.
    /// </summary>
    private bool ShouldEndDragForContactId(int contactId)
    {
        if (_dragMode == DragMode.None)
            return false;

        if (contactId == 0)
            return _activeContactId == 0
                   && _captureStylus is null
                   && _captureTouch is null;

        return contactId == _activeContactId
               || contactId == _captureStylus?.Id
               || contactId == _captureTouch?.Id;
    }

    private bool ShouldEndDragForStylus(StylusDevice? stylus)
        => stylus is not null && ShouldEndDragForContactId(stylus.Id);

    private bool ShouldEndDragForTouch(TouchDevice? touch)
        => touch is not null && ShouldEndDragForContactId(touch.Id);

    /// <summary>
    /// Mouse events promoted from a stylus are ignored here. They end nothing, because the stylus
    /// path handles that drag.
    /// </summary>
    private bool ShouldEndDragForMouse(MouseEventArgs e)
    {
        if (_dragMode == DragMode.None || e.StylusDevice is not null)
            return false;

        return _activeContactId == 0
               && _captureStylus is null
               && _captureTouch is null;
    }

    /// <summary>
    /// Focusable is false so pressing a handle does not take keyboard focus. With
    /// transparentChrome, the button's template is replaced by a bare Border, which drops the
    /// standard button chrome.
    /// </summary>
    private Button CreateChromeButton(
        UIElement content,
        RoutedEventHandler? click,
        bool isDragHandle,
        Cursor? cursor,
        bool transparentChrome = false)
    {
        var btn = new Button
        {
            Cursor = cursor,
            Padding = new Thickness(0),
            Focusable = false,
            Tag = isDragHandle ? DragHandleTag : null,
            Content = content
        };

        if (transparentChrome)
        {
            btn.Background = Brushes.Transparent;
            btn.BorderThickness = new Thickness(0);
            btn.Template = CreateTransparentButtonTemplate();
        }

        if (click is not null)
            btn.Click += click;

        return btn;
    }

    private static FluentIcon CreateMdl2Icon(string icon, Brush foreground) => new()
    {
        Icon = icon,
        FontSize = 14,
        Foreground = foreground,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    private static FluentIcon CreateStretchArrowIcon() => new()
    {
        Icon = "autofitWidth",
        Foreground = CompassChromeVisual.HandleIconBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    private static FluentIcon CreateHingeMoveIcon() => new()
    {
        Icon = "move",
        Foreground = CompassChromeVisual.HandleIconBrush,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Template for the hinge button: a transparent Border holding the centred content, with no
    /// visual states.
    /// </summary>
    private static ControlTemplate CreateTransparentButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        border.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// RefreshLayout calls this on every layout. The cache keeps a new Style from being built
    /// unless the scale changes the corner radius. Width and height set directly on a button
    /// override the 30 set here.
    /// </summary>
    private Style GetHandleStyle(double cornerRadiusDip)
    {
        if (_cachedHandleStyle is not null
            && Math.Abs(_cachedHandleStyleCorner - cornerRadiusDip) < 0.01)
            return _cachedHandleStyle;

        _cachedHandleStyleCorner = cornerRadiusDip;

        var style = new Style(typeof(Button));
        // Fixed ARGB colours for the handle background and border. They are not taken from
        // CompassChromeVisual.
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(238, 248, 248, 248))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(170, 119, 119, 119))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, CompassChromeVisual.HandleIconBrush));
        style.Setters.Add(new Setter(WidthProperty, 30d));
        style.Setters.Add(new Setter(HeightProperty, 30d));

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadiusDip));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        style.Setters.Add(new Setter(Control.TemplateProperty, template));

        _cachedHandleStyle = style;
        return style;
    }

    /// <summary>
    /// All three handlers run even for events already handled, and they only mark the event
    /// handled. Mouse presses promoted from a stylus are left alone, since the stylus down for that
    /// press is already marked handled.
    /// </summary>
    private void WirePivotLegInkBlockOnly(Border band)
    {
        band.AddHandler(
            PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) => { e.Handled = true; }),
            true);

        band.AddHandler(
            PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) => { e.Handled = true; }),
            true);

        band.AddHandler(
            PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (e.StylusDevice is not null)
                    return;
                e.Handled = true;
            }),
            true);
    }

    /// <summary>
    /// Stylus and touch presses begin a drag with their device id, capture that device and record
    /// it. Mouse presses begin with contact 0 and MouseSourceDeviceId and capture the mouse to the
    /// whole control. The event is marked handled only when the drag started, so a second contact
    /// during a drag passes through.
    /// </summary>
    private void WireLegBand(Border band, DragMode mode)
    {
        band.AddHandler(
            PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) =>
            {
                if (TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0, ManipSourceDeviceId))
                {
                    try
                    {
                        e.StylusDevice?.Capture(this);
                        _captureStylus = e.StylusDevice;
                    }
                    catch { }
                    e.Handled = true;
                }
            }), true);

        band.AddHandler(
            PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch is null) return;
                if (TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id, ManipSourceDeviceId))
                {
                    try
                    {
                        touch.Capture(this);
                        _captureTouch = touch;
                    }
                    catch { }
                    e.Handled = true;
                }
            }), true);

        band.AddHandler(
            PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                // Mouse presses that RulerManipInkSuppress rejects start no drag.
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                    return;
                if (TryBeginDrag(mode, e.GetPosition(this), 0, MouseSourceDeviceId))
                {
                    CaptureMouse();
                    e.Handled = true;
                }
            }), true);

        WireDragEndHandlers(band);
    }

    /// <summary>
    /// Same three start paths as WireLegBand, attached to a handle button instead of a band.
    /// </summary>
    private void WireHandleDrag(Button btn, DragMode mode)
    {
        btn.AddHandler(
            PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) =>
            {
                if (TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0, ManipSourceDeviceId))
                {
                    try
                    {
                        e.StylusDevice?.Capture(this);
                        _captureStylus = e.StylusDevice;
                    }
                    catch { }
                    e.Handled = true;
                }
            }), true);

        btn.AddHandler(
            PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch is null) return;
                if (TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id, ManipSourceDeviceId))
                {
                    try
                    {
                        touch.Capture(this);
                        _captureTouch = touch;
                    }
                    catch { }
                    e.Handled = true;
                }
            }), true);

        btn.AddHandler(
            PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                    return;
                if (TryBeginDrag(mode, e.GetPosition(this), 0, MouseSourceDeviceId))
                {
                    CaptureMouse();
                    e.Handled = true;
                }
            }), true);

        WireDragEndHandlers(btn);
    }

    /// <summary>
    /// Ends the drag on up or lost capture seen at the element itself, alongside the control-level
    /// overrides. Once EndDrag sets the mode to None, every later check returns false, so one
    /// release cannot end a drag twice.
    /// </summary>
    private void WireDragEndHandlers(UIElement target)
    {
        target.AddHandler(
            PreviewStylusUpEvent,
            new StylusEventHandler((_, e) =>
            {
                if (!ShouldEndDragForStylus(e.StylusDevice))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            handledEventsToo: true);

        target.AddHandler(
            StylusUpEvent,
            new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }),
            handledEventsToo: true);

        target.AddHandler(
            LostStylusCaptureEvent,
            new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }),
            handledEventsToo: true);

        target.AddHandler(
            PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (!ShouldEndDragForTouch(e.TouchDevice))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            handledEventsToo: true);

        target.AddHandler(
            PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (!ShouldEndDragForMouse(e))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            handledEventsToo: true);
    }

    /// <summary>
    /// Continues when the moving stylus's id equals the captured stylus's id or the active contact
    /// id. The event is marked handled so moves during a drag are not passed on as ink.
    /// </summary>
    protected override void OnPreviewStylusMove(StylusEventArgs e)
    {
        if (_dragMode != DragMode.None && e.StylusDevice?.Id == _captureStylus?.Id
            || _dragMode != DragMode.None && _activeContactId == (e.StylusDevice?.Id ?? -1))
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }
        base.OnPreviewStylusMove(e);
    }

    /// <summary>
    /// Touch is matched by the captured device or by id. The second check covers drags started
    /// through TryBeginManipFromLocal before any capture.
    /// </summary>
    protected override void OnPreviewTouchMove(TouchEventArgs e)
    {
        var touch = e.TouchDevice;
        if (_dragMode != DragMode.None && touch is not null
            && (_captureTouch == touch || _activeContactId == touch.Id))
        {
            ContinueDrag(e.GetTouchPoint(this).Position);
            e.Handled = true;
        }
        base.OnPreviewTouchMove(e);
    }

    /// <summary>
    /// Mouse moves continue only while this control holds mouse capture and the event is not
    /// promoted from a stylus.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_dragMode != DragMode.None && IsMouseCaptured && e.StylusDevice is null)
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }
        base.OnPreviewMouseMove(e);
    }

    /// <summary>
    /// These overrides catch releases that bubble up to the control when the press began on a
    /// child. Unlike the element handlers, they do not mark the event handled.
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

    private void OnLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (ShouldEndDragForTouch(e.TouchDevice))
            EndDrag();
    }

    /// <summary>
    /// The drag starts only when no drag is running. The contact is registered with the constraint
    /// service here and unregistered in EndDrag. For rotate and sweep, the pointer's starting angle
    /// around the centre is recorded, so the leg turns by how far the pointer turns rather than
    /// jumping to point at it.
    /// </summary>
    private bool TryBeginDrag(DragMode mode, Point localOnControl, int contactId, int sourceDeviceId)
    {
        if (_dragMode != DragMode.None)
            return false;

        _dragMode = mode;
        _activeContactId = contactId;
        _arcSourceDeviceId = sourceDeviceId;
        _dragStartInk = LocalToInk(localOnControl);
        _dragStartCenter = _model.CenterInk;
        _dragStartRadius = _model.RadiusDip;
        _constraintService.TrackManipContact(contactId);

        if (mode is DragMode.Rotate or DragMode.SweepDraw)
        {
            _sweepStartAngle = _model.PencilAngleDeg;
            _lastPointerAngle = CompassGeometry.AngleDegFromCenter(_model.CenterInk, _dragStartInk);
            _accumulatedDelta = 0;
            _arcSessionActive = false;

            if (mode == DragMode.SweepDraw)
            {
                // The arc starts at the pencil tip as it stands before any move.
                var tip = _model.GetPencilTipInk();
                if (_arcInk.TryBeginArc(sourceDeviceId, contactId, tip))
                    _arcSessionActive = true;
            }
        }

        return true;
    }

    private void ContinueDrag(Point localOnControl)
    {
        // Every case works in ink coordinates, from the snapshots taken in TryBeginDrag.
        var cur = LocalToInk(localOnControl);
        switch (_dragMode)
        {
            case DragMode.Move:
                // The centre moves by the pointer's displacement. Example: with the pointer
                // starting at (100,100) and the centre at (50,50), a pointer at (130,90) puts the
                // centre at (80,40).
                var d = cur - _dragStartInk;
                _model.CenterInk = new Point(_dragStartCenter.X + d.X, _dragStartCenter.Y + d.Y);
                break;

            case DragMode.ResizeRadius:
                // The distance along the leg axis is divided by the scale, with 0.01 as the floor,
                // so screen movement turns into model radius. Example: if the axis distance is 40
                // at scale 2, a radius of 100 becomes 120. The result is clamped between one
                // centimetre and MaxRadiusDip.
                var along = RulerGeometry.DeltaAlongRulerAxis(
                    _dragStartInk, cur, _model.PencilAngleDeg) / Math.Max(_model.Scale, 0.01);
                _model.RadiusDip = Math.Clamp(
                    _dragStartRadius + along,
                    37.7952755906,
                    CompassModel.MaxRadiusDip);
                break;

            case DragMode.Rotate:
            case DragMode.SweepDraw:
                // The model angle is normalized, but the arc end passed to the sink is not, so the
                // sink sees the full signed sweep.
                var pointerAngle = CompassGeometry.AngleDegFromCenter(_model.CenterInk, cur);
                var stepDelta = CompassGeometry.ShortestDeltaDeg(_lastPointerAngle, pointerAngle);
                _accumulatedDelta += stepDelta;
                _lastPointerAngle = pointerAngle;
                _model.PencilAngleDeg = CompassGeometry.NormalizeAngleDeg(_sweepStartAngle + _accumulatedDelta);

                if (_dragMode == DragMode.SweepDraw && _arcSessionActive)
                {
                    // The arc uses DisplayRadiusDip rather than RadiusDip, matching the length of
                    // the drawn leg.
                    _arcInk.UpdateArc(
                        _arcSourceDeviceId,
                        _activeContactId,
                        _model.CenterInk,
                        _model.DisplayRadiusDip,
                        _sweepStartAngle,
                        _sweepStartAngle + _accumulatedDelta);
                }
                break;
        }

        // Runs after every move, in any mode.
        _model.NotifyChanged();
    }

    /// <summary>
    /// A sweep under 2 degrees either way is cancelled rather than kept. Example: a total of 1.5
    /// cancels the arc, while -3 completes it.
    /// </summary>
    private void EndDrag()
    {
        if (_dragMode == DragMode.SweepDraw && _arcSessionActive)
        {
            if (Math.Abs(_accumulatedDelta) >= 2)
            {
                _arcInk.CompleteArc(
                    _arcSourceDeviceId,
                    _activeContactId,
                    _model.CenterInk,
                    _model.DisplayRadiusDip,
                    _sweepStartAngle,
                    _sweepStartAngle + _accumulatedDelta);
            }
            else
            {
                _arcInk.CancelArc(_arcSourceDeviceId, _activeContactId);
            }

            _arcSessionActive = false;
        }

        // When the drag recorded contact 0 but a stylus is captured, the stylus id is unregistered
        // instead.
        var contactId = _activeContactId;
        if (contactId == 0 && _captureStylus is not null)
            contactId = _captureStylus.Id;
        _constraintService.UntrackManipContact(contactId);

        try
        {
            _captureStylus?.Capture(null);
        }
        catch { }

        try
        {
            _captureTouch?.Capture(null);
        }
        catch { }

        // The state is reset before mouse capture is released. The LostMouseCapture raised by the
        // release then finds no drag, and EndDrag does not run again.
        _dragMode = DragMode.None;
        _activeContactId = 0;
        _captureStylus = null;
        _captureTouch = null;

        try
        {
            ReleaseMouseCapture();
        }
        catch { }

        try
        {
            Mouse.Capture(null);
        }
        catch { }
    }

    /// <summary>
    /// Only raises the event. Removing the control and calling Detach is left to the subscriber.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(_model);
        e.Handled = true;
    }

    /// <summary>
    /// TranslatePoint includes this control's Canvas offset and rotation, so the point reaches
    /// _overlayToInk in the parent's frame. Without a UIElement parent, or if the translation
    /// throws, the local point is mapped as it is.
    /// </summary>
    private Point LocalToInk(Point localOnControl)
    {
        if (Parent is UIElement parent)
        {
            try
            {
                var p = TranslatePoint(localOnControl, parent);
                return _overlayToInk(p);
            }
            catch { }
        }

        return _overlayToInk(localOnControl);
    }

    /// <summary>
    /// Children are laid out in an unrotated local frame with headerPad of margin on every side.
    /// The control is then placed so the pivot lands on CenterInk, and rotated about the pivot by
    /// PencilAngleDeg. Example: at scale 1, headerPad is 30 × 1 × 2.6 = 78, so a reach of 200 and a
    /// leg of 150 give a 356 × 306 control.
    /// </summary>
    public void RefreshLayout()
    {
        CompassGeometry.GetLocalLayout(
            _model,
            out var pivot,
            out var pencil,
            out var topKnob,
            out var legLenDip);

        var s = _model.Scale;
        const double compassPitchFactor = 2.6;
        var reachDip = _model.DisplayRadiusDip;
        var legCross = 22 * s;

        var headerPad = 30 * s * compassPitchFactor;
        var cw = reachDip + headerPad * 2;
        var ch = legLenDip + headerPad * 2;
        var offset = headerPad;

        var plocal = new Point(pivot.X + offset, pivot.Y + offset);
        var pnlocal = new Point(pencil.X + offset, pencil.Y + offset);
        var ktlocal = new Point(topKnob.X + offset, topKnob.Y + offset);

        Width = cw;
        Height = ch;
        SetLeft(this, _model.CenterInk.X - plocal.X);
        SetTop(this, _model.CenterInk.Y - plocal.Y);
        // The transform origin is given as a fraction of the size, so the pivot's local position
        // is divided by the width and height.
        RenderTransformOrigin = new Point(plocal.X / cw, plocal.Y / ch);
        RenderTransform = new RotateTransform(_model.PencilAngleDeg);

        var legStroke = 2 * s;

        // Outline width follows the scale so the drawing keeps its proportions when zoomed.
        foreach (var line in new[] { _legsFrame, _pivotTip, _pencilTip, _topKnob, _neck })
            line.StrokeThickness = legStroke;

        var knobRadius = 26 * s;
        _legsFrame.Data = CompassChromeVisual.BuildLegsWithCrossbar(
            ktlocal, plocal, pnlocal, legCross, knobRadius);
        _pivotTip.Data = CompassChromeVisual.BuildTip(ktlocal, plocal, legCross);
        _pencilTip.Data = CompassChromeVisual.BuildTip(ktlocal, pnlocal, legCross);
        // The pencil leg is split 46% of the way from the knob. The rotate band covers the part
        // near the knob and the sweep band the part near the tip.
        PlaceBandAlong(_pivotLegBand, ktlocal, plocal, legCross * 1.25);

        var mid = Lerp(ktlocal, pnlocal, 0.46);
        PlaceBandAlong(_rotateBand, ktlocal, mid, legCross * 1.4);
        PlaceBandAlong(_sweepBand, mid, pnlocal, legCross * 1.4);
        _neck.Data = CompassChromeVisual.BuildNeck(ktlocal, knobRadius);
        _topKnob.Data = CompassChromeVisual.BuildTopKnob(ktlocal, knobRadius);

        _radiusDash.X1 = plocal.X;
        _radiusDash.Y1 = plocal.Y;
        _radiusDash.X2 = pnlocal.X;
        _radiusDash.Y2 = pnlocal.Y;
        _radiusDash.StrokeThickness = 1.5 * s;

        // Set after the style so these local sizes take precedence over the style's fixed 30.
        var ctrlSize = 30 * s;
        var iconCornerRadius = 4 * s;
        var handleStyle = GetHandleStyle(iconCornerRadius);

        _closeButton.Style = handleStyle;
        _closeButton.Width = ctrlSize;
        _closeButton.Height = ctrlSize;
        if (_closeButton.Content is FluentIcon closeIcon)
            closeIcon.FontSize = 14 * s;

        _radiusButton.Style = handleStyle;
        _radiusButton.Width = ctrlSize;
        _radiusButton.Height = ctrlSize;
        if (_radiusButton.Content is FluentIcon radiusIcon)
            radiusIcon.FontSize = 13 * s;

        var headerR = knobRadius;
        // The move handle is a square twice the knob radius, centred on the knob, and is raised
        // above the other children. Its icon is never smaller than 14.
        var moveHandleSize = headerR * 2.0;
        _hingeMoveButton.Width = moveHandleSize;
        _hingeMoveButton.Height = moveHandleSize;
        Canvas.SetZIndex(_hingeMoveButton, 20);
        if (_hingeMoveButton.Content is FrameworkElement moveIcon)
        {
            moveIcon.Width = Math.Max(14, headerR * 0.95);
            moveIcon.Height = moveIcon.Width;
        }
        SetLeft(_hingeMoveButton, ktlocal.X - moveHandleSize / 2);
        SetTop(_hingeMoveButton, ktlocal.Y - moveHandleSize / 2);

        var knobTopY = CompassChromeVisual.KnobTopY(ktlocal, knobRadius);
        var gap = 10 * s;

        // The close button is centred horizontally above the top of the knob, separated from it by
        // a scaled gap.
        SetLeft(_closeButton, ktlocal.X - ctrlSize / 2);
        SetTop(_closeButton, knobTopY - ctrlSize - gap);

        var midPoint = new Point(
            (ktlocal.X + pnlocal.X) * 0.5,
            (ktlocal.Y + pnlocal.Y) * 0.5);
        var legDelta = new Vector(pnlocal.X - ktlocal.X, pnlocal.Y - ktlocal.Y);
        var legLen = legDelta.Length;
        // This normal to the knob-to-pencil leg is flipped to point toward negative Y, up in the
        // unrotated frame. A leg along +X gives (0,-1), which places the radius button above the
        // leg's midpoint. A near-zero leg falls back to (0,-1).
        Vector legN = legLen > 1e-6
            ? new Vector(-legDelta.Y / legLen, legDelta.X / legLen)
            : new Vector(0, -1);
        if (legN.Y > 0)
            legN = -legN;
        var outward = 10 * s;
        var radiusLabelPos = new Point(
            midPoint.X + legN.X * (legCross * 0.95 + outward),
            midPoint.Y + legN.Y * (legCross * 0.95 + outward));

        SetLeft(_radiusButton, radiusLabelPos.X - ctrlSize / 2);
        SetTop(_radiusButton, radiusLabelPos.Y - ctrlSize / 2);

        // Shows RadiusDip, not DisplayRadiusDip, in centimetres at 37.7952755906 DIP per cm, with
        // at most one decimal and a period as separator. Example: 200 shows "5.3 cm" and 189 shows
        // "5 cm".
        var legCm = _model.RadiusDip / 37.7952755906;
        _radiusLabel.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.#} cm", legCm);
        _radiusLabel.FontSize = 16 * s;
        // Measured now because DesiredSize is read before the next layout pass to centre the
        // label.
        _radiusLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelCenter = new Point(
            (plocal.X + pnlocal.X) * 0.5,
            (plocal.Y + pnlocal.Y) * 0.5);
        SetLeft(_radiusLabel, labelCenter.X - _radiusLabel.DesiredSize.Width / 2);
        SetTop(_radiusLabel, labelCenter.Y + 6 * s);
    }

    /// <summary>
    /// A point a fraction t of the way from a to b. A t of 0 returns a and 1 returns b.
    /// </summary>
    private static Point Lerp(Point a, Point b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static Path MakeOutlined(Brush fill) => new()
    {
        Fill = fill,
        Stroke = CompassChromeVisual.OutlineBrush,
        StrokeThickness = 2,
        StrokeLineJoin = PenLineJoin.Round,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Stretches a band from one point to another. It is rotated about the middle of its left edge,
    /// so that edge's centre stays on from. Example: from (0,0) to (0,10) with thickness 4 gives a
    /// 10 × 4 band at left 0, top -2, turned 90°. Segments under 1 DIP shrink the band to zero
    /// size.
    /// </summary>
    private static void PlaceBandAlong(Border band, Point from, Point to, double thickness)
    {
        var delta = new Vector(to.X - from.X, to.Y - from.Y);
        var len = delta.Length;
        if (len < 1)
        {
            band.Width = 0;
            band.Height = 0;
            return;
        }

        band.Width = len;
        band.Height = thickness;
        band.RenderTransformOrigin = new Point(0, 0.5);
        var angle = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
        band.RenderTransform = new RotateTransform(angle);
        SetLeft(band, from.X);
        SetTop(band, from.Y - thickness * 0.5);
    }
}
