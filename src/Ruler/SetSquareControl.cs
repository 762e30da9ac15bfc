/*
 * Draws a triangular set square on an overlay canvas and turns stylus, touch and mouse input into
 * changes on a SetSquareModel. Presses on the inner move band, or on the rotate and stretch
 * buttons, call TryBeginDrag, which records a snapshot of the model. Move events go to
 * ContinueDrag, which computes new model values from that snapshot. Release and lost-capture
 * events all lead to EndDrag. Layout follows the model's Changed event through RefreshLayout,
 * which places the control so its local origin sits at RightAngleInk and rotates it about that
 * point; during a uniform resize, refreshes are limited to one per rendered frame and handles are
 * moved without restyling.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.Ruler;
using Point = System.Windows.Point;
using WpfToolTip = System.Windows.Controls.ToolTip;

namespace CalmeFen.Ruler;

/// <summary>
/// Set square: measuring device paired with a ruler stroke.
/// </summary>
public sealed class SetSquareControl : Canvas
{
    /// <summary>
    /// Stored in the Tag of the rotate and stretch buttons, the two handles that start drags
    /// instead of raising clicks.
    /// </summary>
    internal const string DragHandleTag = "RulerDragHandle";

    /// <summary>
    /// The gesture in progress. TryBeginDrag only starts a new drag while this is None, so a second
    /// contact cannot take over a drag that is already running.
    /// </summary>
    enum DragMode
    {
        None,
        Move,
        Rotate,
        ResizeUniform
    }

    private readonly SetSquareModel _model;
    private readonly RulerConstraintService _constraintService;
    /// <summary>
    /// Converts a point in the parent overlay's coordinates to ink coordinates. LocalToInk calls it
    /// after translating from this control's coordinates.
    /// </summary>
    private readonly Func<Point, Point> _overlayToInk;

    private readonly System.Windows.Shapes.Path _bodyPath;
    private readonly System.Windows.Shapes.Path _moveHitPath;
    private readonly SetSquareTickVisualHost _tickVisualHost;
    private readonly TextBlock _measureLabel;
    private readonly TextBlock _angleLabel;
    private readonly Button _unitButton;
    private readonly Button _closeButton;
    private readonly Button _zoomButton;
    private readonly Button _resizeButton;
    private readonly Button _rotateButton;
    /// <summary>
    /// One-entry style cache keyed by corner radius. The initial -1 makes the first GetHandleStyle
    /// call build a style.
    /// </summary>
    private Style? _cachedHandleStyle;
    private double _cachedHandleStyleCorner = -1;

    private DragMode _dragMode;
    /// <summary>
    /// Ink point where the drag began. With the _dragStart fields below, it is the snapshot
    /// ContinueDrag works from on every move, so moves never build on each other's rounding.
    /// </summary>
    private Point _dragStartInk;
    private double _dragStartAngle;
    private double _dragStartHorizCm;
    private Point _dragStartRightAngle;
    /// <summary>
    /// Contact id passed to TryBeginDrag. It is 0 for mouse presses and for stylus presses that
    /// carry no device.
    /// </summary>
    private int _activeContactId;
    private TouchDevice? _captureTouch;
    private StylusDevice? _captureStylus;
    /// <summary>
    /// True while OnCoalescedResizeRefresh is subscribed to CompositionTarget.Rendering. This keeps
    /// it to at most one subscription at a time.
    /// </summary>
    private bool _resizeRefreshScheduled;
    private double _dragStartLegRatio;
    /// <summary>
    /// Last measured stroke length, kept in DIP rather than in units, so a unit switch can show the
    /// same length again in the new unit. It is valid only while _hasMeasureLength is true.
    /// </summary>
    private double _lastMeasureLengthDip;
    private bool _hasMeasureLength;
    /// <summary>
    /// Control-space position of the model's local origin, the negated top-left corner of the local
    /// bounds. ToControl, PlaceLocal and PlaceHandleCenter add these to every local point.
    /// </summary>
    private double _originOffsetX;
    private double _originOffsetY;
    private RotateTransform? _rotateTransform;
    /// <summary>
    /// Geometry objects created once by the Ensure methods and then changed in place on every
    /// layout pass.
    /// </summary>
    private PathGeometry? _bodyGeo;
    private PathFigure? _bodyFig;
    private LineSegment? _bodySegB;
    private LineSegment? _bodySegC;
    private PathGeometry? _moveHitGeo;
    private PathFigure? _moveHitFig;
    private LineSegment? _moveHitSegB;
    private LineSegment? _moveHitSegC;

    public SetSquareControl(
        SetSquareModel model,
        RulerConstraintService constraintService,
        Func<Point, Point> overlayToInk)
    {
        _model = model;
        _constraintService = constraintService;
        _overlayToInk = overlayToInk;

        // A null background, together with the HitTestCore override, means empty parts of the
        // bounding box catch no input.
        Background = null;

        _bodyPath = new System.Windows.Shapes.Path
        {
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 232, 232, 232)),
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 136, 136, 136)),
            StrokeThickness = 1,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            IsHitTestVisible = false
        };

        // A Transparent fill is still hit-testable, so this invisible path receives presses that
        // start a Move drag.
        _moveHitPath = new System.Windows.Shapes.Path
        {
            Fill = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeAll
        };
        WireMoveBand(_moveHitPath);
        WireDragEndHandlers(_moveHitPath);

        _tickVisualHost = new SetSquareTickVisualHost();
        _measureLabel = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        _angleLabel = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            IsHitTestVisible = false
        };
        // The unit button toggles between cm and mm on click. Its TextBlock label is rewritten by
        // LayoutUnitButton on each full layout.
        _unitButton = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(0),
            Focusable = false,
            Style = CreateHandleStyle(4),
            Content = new TextBlock
            {
                Text = "cm",
                FontWeight = FontWeights.Normal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
                IsHitTestVisible = false
            }
        };
        _unitButton.Click += OnUnitButtonClick;

        // The font ratio passed here is stored in the button's Uid. LayoutHandleButton parses it
        // back to size the icon relative to the handle.
        _closeButton = CreateGlyphHandle("dismiss", 0.52, OnCloseClick);
        _zoomButton = CreateGlyphHandle("zoomIn", 0.56, OnZoomClick);
        // With no click handler, the rotate button becomes a drag handle for DragMode.Rotate.
        _rotateButton = CreateGlyphHandle("rotateClockwise", 0.52, null, DragMode.Rotate);
        _resizeButton = CreateStretchHandle(0.44);

        // The order of addition does not set the stacking order; RefreshLayoutFull sets z-indexes
        // explicitly.
        Children.Add(_bodyPath);
        Children.Add(_moveHitPath);
        Children.Add(_tickVisualHost);
        Children.Add(_measureLabel);
        Children.Add(_angleLabel);
        Children.Add(_unitButton);
        Children.Add(_closeButton);
        Children.Add(_zoomButton);
        Children.Add(_rotateButton);
        Children.Add(_resizeButton);

        // Both subscriptions are removed in Detach. Until then, the service and the model hold
        // references to this control.
        _constraintService.StrokeMeasureChanged += OnStrokeMeasureChanged;
        _model.Changed += RefreshLayout;

        // Registered with handledEventsToo, so a lost touch capture ends the drag even if another
        // handler has already marked the event handled.
        AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouchCapture), true);

        // Initial layout, so the control is sized and placed before the model first raises
        // Changed.
        RefreshLayout();
    }

    /// <summary>
    /// The canvas itself is never hit. Its child elements are still hit-tested on their own, so
    /// only the band, buttons and other hit-visible children react to input.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;

    public SetSquareModel Model => _model;

    public event Action<SetSquareModel>? CloseRequested;

    /// <summary>
    /// Ends any drag first, so captures are released and the contact is untracked in the constraint
    /// service. It then drops a pending per-frame refresh before unsubscribing.
    /// </summary>
    public void Detach()
    {
        EndActiveDrag();
        CancelCoalescedResizeRefresh();
        _constraintService.StrokeMeasureChanged -= OnStrokeMeasureChanged;
        _model.Changed -= RefreshLayout;
    }

    /// <summary>
    /// Lets outside code end the drag for a contact that finished elsewhere. The contact must match
    /// the rules in ShouldEndDragForContactId.
    /// </summary>
    internal void NotifyContactEnded(int contactId)
    {
        if (ShouldEndDragForContactId(contactId))
            EndDrag();
    }

    /// <summary>
    /// Starts a drag from a gesture detected outside this control. Gestures that do not map to a
    /// DragMode return false. Device capture is not done here; CaptureManipContact does it.
    /// </summary>
    internal bool TryBeginManipFromLocal(RulerManipGesture gesture, Point localOnControl, int contactId)
    {
        var mode = gesture switch
        {
            RulerManipGesture.Move => DragMode.Move,
            RulerManipGesture.Rotate => DragMode.Rotate,
            RulerManipGesture.ResizeUniform => DragMode.ResizeUniform,
            _ => DragMode.None
        };
        return mode != DragMode.None && TryBeginDrag(mode, localOnControl, contactId);
    }

    /// <summary>
    /// Each capture is attempted on its own. If Capture throws, the matching field is left
    /// unchanged, and the drag can still end through its contact id.
    /// </summary>
    internal void CaptureManipContact(StylusDevice? stylus, TouchDevice? touch)
    {
        try
        {
            stylus?.Capture(this);
            _captureStylus = stylus;
        }
        catch { }
        try
        {
            touch?.Capture(this);
            _captureTouch = touch;
        }
        catch { }
    }

    public void EndActiveDrag()
    {
        if (_dragMode != DragMode.None)
            EndDrag();
    }

    /// <summary>
    /// Contact 0 stands for mouse input, so it ends a drag only if that drag was also started with
    /// id 0 and no stylus or touch device is held. A nonzero id ends the drag if it matches the
    /// starting contact or either captured device.
    /// </summary>
    private bool ShouldEndDragForContactId(int contactId)
    {
        if (_dragMode == DragMode.None)
            return false;

        if (contactId == 0)
            return _activeContactId == 0 && _captureStylus == null && _captureTouch == null;

        return contactId == _activeContactId
            || contactId == _captureStylus?.Id
            || contactId == _captureTouch?.Id;
    }

    private bool ShouldEndDragForStylus(StylusDevice? stylus) =>
        stylus != null && ShouldEndDragForContactId(stylus.Id);

    private bool ShouldEndDragForTouch(TouchDevice? touch) =>
        touch != null && ShouldEndDragForContactId(touch.Id);

    /// <summary>
    /// Mouse events that carry a StylusDevice are promoted from stylus input. They are ignored so
    /// that they cannot end a stylus or touch drag. Real mouse events end only a drag with contact
    /// 0 and no device captured.
    /// </summary>
    private bool ShouldEndDragForMouse(MouseEventArgs e)
    {
        if (_dragMode == DragMode.None || e.StylusDevice != null)
            return false;
        return _activeContactId == 0 && _captureStylus == null && _captureTouch == null;
    }

    /// <summary>
    /// If a click handler is given, the button only raises clicks and dragMode is ignored.
    /// Otherwise a non-None mode makes the button a drag handle.
    /// </summary>
    private Button CreateGlyphHandle(
        string glyph,
        double fontRatio,
        RoutedEventHandler? clickHandler,
        DragMode dragMode = DragMode.None)
    {
        var btn = new Button
        {
            Style = CreateHandleStyle(4),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Content = CreateMdl2Icon(glyph),
            Uid = fontRatio.ToString(CultureInfo.InvariantCulture)
        };
        if (clickHandler != null)
            btn.Click += clickHandler;
        else if (dragMode != DragMode.None)
        {
            btn.Tag = DragHandleTag;
            WireHandleDrag(btn, dragMode);
        }
        return btn;
    }

    private Button CreateStretchHandle(double fontRatio)
    {
        var btn = new Button
        {
            Style = CreateHandleStyle(4),
            Cursor = System.Windows.Input.Cursors.SizeWE,
            Focusable = false,
            Content = CreateStretchArrowIcon(),
            Tag = DragHandleTag,
            Uid = fontRatio.ToString(CultureInfo.InvariantCulture)
        };
        WireHandleDrag(btn, DragMode.ResizeUniform);
        return btn;
    }

    private static FluentIcon CreateMdl2Icon(string icon)
        => new()
        {
            Icon = icon,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            IsHitTestVisible = false
        };

    private static FluentIcon CreateStretchArrowIcon()
        => new()
        {
            Icon = "autofitWidth",
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false
        };

    /// <summary>
    /// Builds a new Style and template on every call. Layout code goes through GetHandleStyle so
    /// the same style is reused while the radius stays the same.
    /// </summary>
    private static System.Windows.Style CreateHandleStyle(double cornerRadiusDip)
    {
        var style = new System.Windows.Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(238, 248, 248, 248))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(170, 119, 119, 119))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.TemplateProperty, CreateSquareHandleTemplate(cornerRadiusDip)));
        return style;
    }

    /// <summary>
    /// The 0.01 DIP tolerance keeps small floating-point differences in 4 × Scale from rebuilding
    /// the style on every full layout.
    /// </summary>
    private Style GetHandleStyle(double cornerRadiusDip)
    {
        if (_cachedHandleStyle != null && Math.Abs(_cachedHandleStyleCorner - cornerRadiusDip) < 0.01)
            return _cachedHandleStyle;
        _cachedHandleStyleCorner = cornerRadiusDip;
        _cachedHandleStyle = CreateHandleStyle(cornerRadiusDip);
        return _cachedHandleStyle;
    }

    /// <summary>
    /// The Border takes background, brush and thickness from the Button through template bindings,
    /// so values set on the button reach the border. The corner radius is fixed inside the
    /// template, which is why styles are cached per radius.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateSquareHandleTemplate(double cornerRadiusDip)
    {
        var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(cornerRadiusDip));

        var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Each of the three press paths starts a Move drag, captures the device on this control so
    /// move and release events keep arriving after the pointer leaves the band, and marks the press
    /// handled. Handlers are added with handledEventsToo.
    /// </summary>
    private void WireMoveBand(UIElement band)
    {
        band.AddHandler(
            UIElement.PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) =>
            {
                // A stylus press with no device uses contact 0. It is then treated like mouse
                // input by the end-drag checks.
                if (!TryBeginDrag(DragMode.Move, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
                    return;
                try
                {
                    e.StylusDevice?.Capture(this);
                    // The field is set only if Capture did not throw. A failed capture leaves the
                    // drag to be matched by _activeContactId.
                    _captureStylus = e.StylusDevice;
                }
                catch { }
                e.Handled = true;
            }),
            true);

        band.AddHandler(
            UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch == null)
                    return;
                if (!TryBeginDrag(DragMode.Move, e.GetTouchPoint(this).Position, touch.Id))
                    return;
                try
                {
                    touch.Capture(this);
                    _captureTouch = touch;
                }
                catch { }
                e.Handled = true;
            }),
            true);

        band.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                // Mouse presses that RulerManipInkSuppress flags are left alone and start no drag.
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                    return;
                if (!TryBeginDrag(DragMode.Move, e.GetPosition(this), 0))
                    return;
                CaptureMouse();
                e.Handled = true;
            }),
            true);
    }

    /// <summary>
    /// Stylus release is handled in both the preview and the bubbling phase, and also on lost
    /// capture. Once EndDrag has set _dragMode to None, the ShouldEndDrag checks return false, so a
    /// later duplicate event does nothing.
    /// </summary>
    private void WireDragEndHandlers(UIElement target)
    {
        target.AddHandler(
            UIElement.PreviewStylusUpEvent,
            new StylusEventHandler((_, e) =>
            {
                if (!ShouldEndDragForStylus(e.StylusDevice))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            true);
        target.AddHandler(
            UIElement.StylusUpEvent,
            new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }),
            true);
        target.AddHandler(
            UIElement.LostStylusCaptureEvent,
            new StylusEventHandler((_, e) =>
            {
                if (ShouldEndDragForStylus(e.StylusDevice))
                    EndDrag();
            }),
            true);
        target.AddHandler(
            UIElement.PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (!ShouldEndDragForTouch(e.TouchDevice))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            true);
        target.AddHandler(
            UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (!ShouldEndDragForMouse(e))
                    return;
                EndDrag();
                e.Handled = true;
            }),
            true);
    }

    /// <summary>
    /// Same press wiring as the move band, but with the handle's own mode. TryBeginDrag checks
    /// RulerMoveDragPolicy only for Move, so rotate and resize drags are not checked against it.
    /// </summary>
    private void WireHandleDrag(Button btn, DragMode mode)
    {
        btn.AddHandler(
            UIElement.PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) =>
            {
                if (!TryBeginDrag(mode, e.GetPosition(this), e.StylusDevice?.Id ?? 0))
                    return;
                try
                {
                    e.StylusDevice?.Capture(this);
                    _captureStylus = e.StylusDevice;
                }
                catch { }
                e.Handled = true;
            }),
            true);
        btn.AddHandler(
            UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) =>
            {
                var touch = e.TouchDevice;
                if (touch == null)
                    return;
                if (!TryBeginDrag(mode, e.GetTouchPoint(this).Position, touch.Id))
                    return;
                try
                {
                    touch.Capture(this);
                    _captureTouch = touch;
                }
                catch { }
                e.Handled = true;
            }),
            true);
        btn.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (RulerManipInkSuppress.ShouldIgnoreMouseDragBegin(e))
                    return;
                if (!TryBeginDrag(mode, e.GetPosition(this), 0))
                    return;
                CaptureMouse();
                e.Handled = true;
            }),
            true);
        WireDragEndHandlers(btn);
    }

    protected override void OnPreviewStylusMove(StylusEventArgs e)
    {
        // A move continues the drag only if its stylus matches the captured device or the contact
        // id the drag started with.
        if (_dragMode != DragMode.None
            && (_captureStylus?.Id == e.StylusDevice?.Id || _activeContactId == e.StylusDevice?.Id))
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }
        base.OnPreviewStylusMove(e);
    }

    protected override void OnPreviewTouchMove(TouchEventArgs e)
    {
        var touch = e.TouchDevice;
        // Touch is matched either by the captured device reference or by the starting contact id,
        // so drags started through TryBeginManipFromLocal also track.
        if (_dragMode != DragMode.None && touch != null
            && (_captureTouch == touch || _activeContactId == touch.Id))
        {
            ContinueDrag(e.GetTouchPoint(this).Position);
            e.Handled = true;
        }
        base.OnPreviewTouchMove(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // Only real mouse moves while this control holds mouse capture continue the drag; promoted
        // stylus moves are skipped here.
        if (_dragMode != DragMode.None && IsMouseCaptured && e.StylusDevice == null)
        {
            ContinueDrag(e.GetPosition(this));
            e.Handled = true;
        }
        base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewStylusUp(StylusEventArgs e)
    {
        // These overrides catch releases routed to the control itself, for example while a device
        // is captured on it, in addition to the handlers wired on the band and the handles.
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
    /// Refuses to start while another drag is active. It converts the press to ink space once and
    /// records the model snapshot that every later ContinueDrag call measures from.
    /// </summary>
    private bool TryBeginDrag(DragMode mode, Point localOnControl, int contactId)
    {
        if (_dragMode != DragMode.None)
            return false;

        var ink = LocalToInk(localOnControl);
        // Only Move drags are gated by the move policy, and the check uses the ink-space press
        // point.
        if (mode == DragMode.Move && !RulerMoveDragPolicy.CanBeginMoveDrag(_constraintService, ink))
            return false;

        _dragMode = mode;
        _activeContactId = contactId;
        _dragStartInk = ink;
        _dragStartRightAngle = _model.RightAngleInk;
        _dragStartAngle = _model.AngleDeg;
        _dragStartHorizCm = _model.HorizLegCm;
        // The vertical-to-horizontal leg ratio is kept fixed for the whole resize. The Max guards
        // against division by zero when the horizontal leg is 0.
        _dragStartLegRatio = _model.VertLegCm / Math.Max(_model.HorizLegCm, 1e-6);
        // Registered here and released in EndDrag through UntrackManipContact.
        _constraintService.TrackManipContact(contactId);
        if (mode is DragMode.Move or DragMode.Rotate or DragMode.ResizeUniform)
            HideMeasureLabel();
        return true;
    }

    private void ContinueDrag(Point localOnControl)
    {
        var ink = LocalToInk(localOnControl);
        switch (_dragMode)
        {
            case DragMode.Move:
                // The offset is measured from the drag start and added to the starting vertex, not
                // to the current one. For example, starting at ink (100,100) with the vertex at
                // (50,50), pointer now at (130,90): the vertex becomes (80,40).
                var delta = ink - _dragStartInk;
                _model.RightAngleInk = new Point(
                    _dragStartRightAngle.X + delta.X,
                    _dragStartRightAngle.Y + delta.Y);
                break;
            case DragMode.Rotate:
                var pivot = _dragStartRightAngle;
                var startVec = _dragStartInk - pivot;
                var curVec = ink - pivot;
                // Pointers within 1 DIP of the pivot give an unstable angle, so those moves are
                // skipped. NotifyChanged still runs after the switch.
                if (startVec.Length > 1 && curVec.Length > 1)
                {
                    var startAng = Math.Atan2(startVec.Y, startVec.X);
                    var curAng = Math.Atan2(curVec.Y, curVec.X);
                    // The angle swept around the fixed right-angle vertex. With pivot (0,0), start
                    // (100,0) and current (0,100), Atan2 gives 0 and π/2, so deltaDeg is 90. Jumps
                    // across ±180 are folded back by NormalizeSignedAngleDeg.
                    var deltaDeg = (curAng - startAng) * 180 / Math.PI;
                    var raw = _dragStartAngle + deltaDeg;
                    // The angle is rounded to whole degrees before it is normalized into (-180,
                    // 180].
                    _model.AngleDeg = NormalizeSignedAngleDeg(Math.Round(raw));
                    _model.RightAngleInk = pivot;
                    UpdateAngleLabelText();
                }
                break;
            case DragMode.ResizeUniform:
                var ratio = _dragStartLegRatio;
                // The starting legs are converted to DIP using the same per-centimetre factor as
                // GetDipPerUnit and the current Scale. aVec is half of each leg, with the vertical
                // leg pointing up (negative y), giving the direction the drag is projected onto.
                var startHorizDip = _dragStartHorizCm * 37.7952755906 * _model.Scale;
                var startVertDip = _dragStartHorizCm * ratio * 37.7952755906 * _model.Scale;
                var aVec = new Point(startHorizDip * 0.5, -startVertDip * 0.5);
                var aLen = Math.Sqrt(aVec.X * aVec.X + aVec.Y * aVec.Y);
                // If the legs are near zero, aVec has no usable direction, so the move is ignored.
                if (aLen < 1e-3)
                    return;
                // Rotates both pointer offsets by the negative of the starting angle. This
                // expresses them in the square's unrotated frame, where aVec is defined.
                var radAngle = -_dragStartAngle * Math.PI / 180;
                var cosA = Math.Cos(radAngle);
                var sinA = Math.Sin(radAngle);
                var startDx0 = _dragStartInk.X - _dragStartRightAngle.X;
                var startDy0 = _dragStartInk.Y - _dragStartRightAngle.Y;
                var startU = new Point(
                    cosA * startDx0 - sinA * startDy0,
                    sinA * startDx0 + cosA * startDy0);
                var curDx0 = ink.X - _dragStartRightAngle.X;
                var curDy0 = ink.Y - _dragStartRightAngle.Y;
                var curU = new Point(
                    cosA * curDx0 - sinA * curDy0,
                    sinA * curDx0 + cosA * curDy0);
                var nx = aVec.X / aLen;
                var ny = aVec.Y / aLen;
                var startProj = startU.X * nx + startU.Y * ny;
                var curProj = curU.X * nx + curU.Y * ny;
                // When the horizontal leg grows by d DIP, the point (h/2, −v/2) moves by
                // d·0.5·√(1+ratio²). Dividing the projected pointer motion by this factor turns it
                // back into horizontal-leg growth. For example, ratio 1 gives slope ≈0.707; a 70.7
                // DIP projected move means +100 DIP, which is about 2.65 cm at Scale 1.
                var slope = 0.5 * Math.Sqrt(1 + ratio * ratio);
                var deltaProj = (curProj - startProj) / Math.Max(slope, 0.2);
                var newHorizCm = _dragStartHorizCm + (deltaProj / (37.7952755906 * _model.Scale));
                _model.SetLegsUniformFromHoriz(newHorizCm);
                // The vertex is restored so the square grows from its right angle.
                _model.RightAngleInk = _dragStartRightAngle;
                // Returns early and skips the NotifyChanged call at the end. The layout update is
                // deferred to the next rendered frame instead.
                RequestLayoutRefresh();
                return;
        }

        _model.NotifyChanged();
    }

    /// <summary>
    /// Several resize moves within one frame collapse into one layout pass.
    /// </summary>
    private void RequestLayoutRefresh()
    {
        if (_resizeRefreshScheduled)
            return;
        _resizeRefreshScheduled = true;
        CompositionTarget.Rendering += OnCoalescedResizeRefresh;
    }

    private void OnCoalescedResizeRefresh(object? sender, EventArgs e)
    {
        // Unsubscribes before refreshing, so the next move can schedule again. If the drag ended
        // in between, nothing is drawn here.
        UnscheduleResizeRefresh();
        if (_dragMode == DragMode.ResizeUniform)
            RefreshLayoutDuringResize();
    }

    private void UnscheduleResizeRefresh()
    {
        CompositionTarget.Rendering -= OnCoalescedResizeRefresh;
        _resizeRefreshScheduled = false;
    }

    private void FlushCoalescedResizeRefresh()
    {
        UnscheduleResizeRefresh();
        if (_dragMode == DragMode.ResizeUniform)
            RefreshLayoutDuringResize();
    }

    private void CancelCoalescedResizeRefresh() => UnscheduleResizeRefresh();

    /// <summary>
    /// The pending resize refresh is flushed while _dragMode is still ResizeUniform, so it still
    /// runs. After the mode is reset, a finished resize gets a full layout, which also restyles
    /// handles and rebuilds the move band that the resize-only refresh skips.
    /// </summary>
    private void EndDrag()
    {
        var wasResize = _dragMode == DragMode.ResizeUniform;
        FlushCoalescedResizeRefresh();
        var releaseContact = _activeContactId;
        // A stylus drag started with contact 0 is untracked under its captured device id instead.
        if (releaseContact == 0 && _captureStylus != null)
            releaseContact = _captureStylus.Id;
        _constraintService.UntrackManipContact(releaseContact);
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

        _dragMode = DragMode.None;
        _activeContactId = 0;
        _captureStylus = null;
        _captureTouch = null;
        // Both mouse releases are wrapped in try blocks, and run even if no mouse drag was active.
        try { ReleaseMouseCapture(); } catch { }
        try { Mouse.Capture(null); } catch { }
        if (wasResize)
            RefreshLayoutFull();
    }

    /// <summary>
    /// Events for other tools are ignored. The length arrives in the model's current unit and is
    /// stored as DIP, so later unit switches can convert it again.
    /// </summary>
    private void OnStrokeMeasureChanged(Guid toolId, double lengthUnits)
    {
        if (toolId != _model.Id)
            return;
        _lastMeasureLengthDip = lengthUnits * GetDipPerUnit(_model.Unit, _model.Scale);
        _hasMeasureLength = true;
        _measureLabel.Visibility = Visibility.Visible;
        UpdateMeasureLabelText();
        LayoutMeasureLabel();
    }

    /// <summary>
    /// The mm factor is one tenth of the cm factor. Both are multiplied by the model's Scale.
    /// </summary>
    private static double GetDipPerUnit(RulerUnit unit, double scale)
    {
        var perCm = unit == RulerUnit.Cm ? 37.7952755906 : 3.77952755906;
        return perCm * scale;
    }

    /// <summary>
    /// Converts the stored DIP length back using the current unit and Scale. For example, 5 cm at
    /// Scale 1 is stored as ≈188.98 DIP; after switching to mm, this shows "50 mm". The format
    /// keeps at most one decimal place.
    /// </summary>
    private void UpdateMeasureLabelText()
    {
        if (!_hasMeasureLength)
            return;
        var unitsValue = _lastMeasureLengthDip / GetDipPerUnit(_model.Unit, _model.Scale);
        _measureLabel.Text = $"{unitsValue:0.#} {GetUnitButtonText(_model.Unit)}";
    }

    private void HideMeasureLabel()
    {
        _hasMeasureLength = false;
        _measureLabel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Anchors the label to the divider point that SetSquareGeometry provides. The label sits 12 ×
    /// Scale to the right and its bottom edge 12 × Scale above the anchor. Measure must run first
    /// so DesiredSize.Height is current.
    /// </summary>
    private void LayoutMeasureLabel()
    {
        if (!_hasMeasureLength)
            return;
        var s = _model.Scale;
        var anchor = SetSquareGeometry.GetDividerRightAngleLocal(_model);
        _measureLabel.FontSize = 14 * s;
        _measureLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var marginLocalX = 12 * s;
        var marginLocalY = 12 * s;
        var height = _measureLabel.DesiredSize.Height;
        Canvas.SetLeft(_measureLabel, anchor.X + marginLocalX + _originOffsetX);
        Canvas.SetTop(_measureLabel, anchor.Y - height - marginLocalY + _originOffsetY);
    }

    private void UpdateAngleLabelText()
    {
        // The label shows the negated model angle. A model angle of 30 (clockwise in screen
        // coordinates, where y points down) is shown as "-30°".
        var displayAngle = (int)Math.Round(-NormalizeSignedAngleDeg(_model.AngleDeg));
        _angleLabel.Text = $"{displayAngle}°";
    }

    /// <summary>
    /// Depends on the rotate button having already been placed. Callers position handles before
    /// calling this. The label sits 14 × Scale left of the button and is centred on it vertically.
    /// </summary>
    private void LayoutAngleLabel(double handleSize, double s)
    {
        var gap = 14 * s;
        _angleLabel.FontSize = 13 * s;
        _angleLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var rotateLeft = Canvas.GetLeft(_rotateButton);
        var rotateTop = Canvas.GetTop(_rotateButton);
        Canvas.SetLeft(_angleLabel, rotateLeft - gap - _angleLabel.DesiredSize.Width);
        Canvas.SetTop(_angleLabel, rotateTop + (handleSize - _angleLabel.DesiredSize.Height) * 0.5);
    }

    private static string GetUnitButtonText(RulerUnit unit) =>
        unit == RulerUnit.Cm ? "cm" : "mm";

    private void OnUnitButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Changing the unit does not change the stored DIP length, so the label shows the same
        // physical length in the new unit.
        _model.Unit = _model.Unit == RulerUnit.Cm ? RulerUnit.Mm : RulerUnit.Cm;
        if (_hasMeasureLength)
        {
            UpdateMeasureLabelText();
            LayoutMeasureLabel();
        }

        _model.NotifyChanged();
        e.Handled = true;
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseRequested?.Invoke(_model);
        e.Handled = true;
    }

    private void OnZoomClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles the scale between 1.0 and 1.5. Any scale below 1.49 goes to 1.5, and any other
        // goes back to 1.0. The measure label is hidden because its stored DIP length was computed
        // at the old scale.
        var next = _model.Scale < 1.49 ? 1.5 : 1.0;
        _model.Scale = next;
        HideMeasureLabel();
        _model.NotifyChanged();
        e.Handled = true;
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so the result is folded into (-180, 180].
    /// For example, 190 becomes -170, -190 becomes 170, -180 becomes 180, and 540 becomes 180.
    /// Values within 1e-9 of zero are returned as exactly 0, so a tiny negative value is never
    /// shown.
    /// </summary>
    private static double NormalizeSignedAngleDeg(double angle)
    {
        var normalized = angle % 360;
        if (normalized > 180)
            normalized -= 360;
        if (normalized <= -180)
            normalized += 360;
        if (Math.Abs(normalized) < 1e-9)
            return 0;
        return normalized;
    }

    /// <summary>
    /// TranslatePoint includes this control's RenderTransform, so points on the rotated square map
    /// correctly into the parent. If there is no UIElement parent or translation throws, the local
    /// point is passed on unchanged.
    /// </summary>
    private Point LocalToInk(Point localOnControl)
    {
        if (Parent is UIElement parent)
        {
            try
            {
                return _overlayToInk(TranslatePoint(localOnControl, parent));
            }
            catch { }
        }
        return _overlayToInk(localOnControl);
    }

    /// <summary>
    /// Centres an element of size w × h on a local-space point.
    /// </summary>
    private void PlaceLocal(System.Windows.FrameworkElement el, double localX, double localY, double w, double h)
    {
        Canvas.SetLeft(el, localX + _originOffsetX - w * 0.5);
        Canvas.SetTop(el, localY + _originOffsetY - h * 0.5);
    }

    /// <summary>
    /// Handler for the model's Changed event. During a resize it takes the lighter path, so handle
    /// styles are not reassigned in the middle of a drag.
    /// </summary>
    public void RefreshLayout()
    {
        if (_dragMode == DragMode.ResizeUniform)
        {
            RefreshLayoutDuringResize();
            return;
        }

        RefreshLayoutFull();
    }

    /// <summary>
    /// Updates bounds, triangle and ticks, then moves handles without restyling. The move band is
    /// left as it is until EndDrag runs the full layout.
    /// </summary>
    private void RefreshLayoutDuringResize()
    {
        ApplyBoundsAndTransform();
        UpdateBodyPathFromModel();
        _tickVisualHost.Redraw(_model);
        LayoutHandlePositionsOnly();
    }

    private void RefreshLayoutFull()
    {
        ApplyBoundsAndTransform();
        UpdateBodyPathFromModel();
        UpdateMoveHitPathFromModel();
        // Move and Rotate change only the position and angle, which ApplyBoundsAndTransform
        // applies to the whole control, so the ticks are not redrawn then.
        if (_dragMode is not DragMode.Move and not DragMode.Rotate)
            _tickVisualHost.Redraw(_model);

        var s = _model.Scale;
        // Handle size, corner radius and border all scale with the model's Scale. At Scale 1.5,
        // handles are 45 DIP with a 6 DIP radius.
        var handleSize = 30 * s;
        var cornerRadius = 4 * s;
        var handleStyle = GetHandleStyle(cornerRadius);
        var borderT = 1 * s;
        var dragging = _dragMode != DragMode.None;

        SetSquareGeometry.GetLocalHandleCenters(
            _model,
            out var closeLocal,
            out var zoomLocal,
            out var stretchLocal,
            out var rotateLocal,
            out _);

        LayoutHandleButton(_closeButton, closeLocal, handleSize, handleStyle, borderT, dragging);
        LayoutHandleButton(_zoomButton, zoomLocal, handleSize, handleStyle, borderT, dragging);
        LayoutHandleButton(_rotateButton, rotateLocal, handleSize, handleStyle, borderT, dragging);
        LayoutHandleButton(_resizeButton, stretchLocal, handleSize, handleStyle, borderT, dragging);
        // Placement order matters: LayoutAngleLabel reads the rotate button's Canvas position,
        // which LayoutHandleButton has just set.
        LayoutUnitButton(handleSize, handleStyle, borderT, s, dragging);
        UpdateAngleLabelText();
        LayoutAngleLabel(handleSize, s);
        if (_measureLabel.Visibility == Visibility.Visible)
            LayoutMeasureLabel();

        // The body stays below the transparent move band, and the ticks sit above the band.
        // Buttons are on top, so presses on them are not taken by the move band.
        Panel.SetZIndex(_bodyPath, 0);
        Panel.SetZIndex(_moveHitPath, 1);
        Panel.SetZIndex(_tickVisualHost, 2);
        Panel.SetZIndex(_angleLabel, 4);
        Panel.SetZIndex(_unitButton, 5);
        Panel.SetZIndex(_measureLabel, 5);
        Panel.SetZIndex(_closeButton, 5);
        Panel.SetZIndex(_zoomButton, 5);
        Panel.SetZIndex(_resizeButton, 5);
        Panel.SetZIndex(_rotateButton, 5);
    }

    private void ApplyBoundsAndTransform()
    {
        var s = _model.Scale;
        // Handles extend past the triangle, so the bounds are padded by 0.75 of a handle size
        // (22.5 × Scale) to keep them inside the control.
        var handleHalf = 30 * s * 0.75;
        var bounds = SetSquareGeometry.GetLocalBounds(_model, handleHalf);
        // The local origin maps to control point (offsetX, offsetY). For example, bounds X = -40
        // and Y = -200 give offsets 40 and 200.
        _originOffsetX = -bounds.X;
        _originOffsetY = -bounds.Y;
        Width = bounds.Width;
        Height = bounds.Height;

        // Places the control so that its local origin lands exactly on RightAngleInk in the parent
        // canvas.
        Canvas.SetLeft(this, _model.RightAngleInk.X - _originOffsetX);
        Canvas.SetTop(this, _model.RightAngleInk.Y - _originOffsetY);

        _rotateTransform ??= new RotateTransform();
        _rotateTransform.Angle = _model.AngleDeg;
        // RenderTransformOrigin is a fraction of the size, so the offsets are divided by Width and
        // Height to pivot on the local origin. With offset 40 and width 200, this gives 0.2. The
        // Max avoids division by zero.
        RenderTransformOrigin = new Point(_originOffsetX / Math.Max(Width, 0.001), _originOffsetY / Math.Max(Height, 0.001));
        RenderTransform = _rotateTransform;

        // The tick host draws in local coordinates, so it is shifted by the origin offset instead
        // of having each point converted.
        Canvas.SetLeft(_tickVisualHost, _originOffsetX);
        Canvas.SetTop(_tickVisualHost, _originOffsetY);

        _bodyPath.StrokeThickness = 1 * s;
    }

    /// <summary>
    /// Builds a closed triangle once: the start point plus two line segments. Later layouts only
    /// change these three points.
    /// </summary>
    private void EnsureBodyGeometry()
    {
        if (_bodyGeo != null)
            return;

        _bodyFig = new PathFigure
        {
            IsClosed = true,
            IsFilled = true
        };
        _bodySegB = new LineSegment();
        _bodySegC = new LineSegment();
        _bodyFig.Segments.Add(_bodySegB);
        _bodyFig.Segments.Add(_bodySegC);
        _bodyGeo = new PathGeometry();
        _bodyGeo.Figures.Add(_bodyFig);
        _bodyPath.Data = _bodyGeo;
    }

    private void EnsureMoveHitGeometry()
    {
        if (_moveHitGeo != null)
            return;

        _moveHitFig = new PathFigure
        {
            IsClosed = true,
            IsFilled = true
        };
        _moveHitSegB = new LineSegment();
        _moveHitSegC = new LineSegment();
        _moveHitFig.Segments.Add(_moveHitSegB);
        _moveHitFig.Segments.Add(_moveHitSegC);
        _moveHitGeo = new PathGeometry();
        _moveHitGeo.Figures.Add(_moveHitFig);
        _moveHitPath.Data = _moveHitGeo;
    }

    private void UpdateBodyPathFromModel()
    {
        EnsureBodyGeometry();
        SetSquareGeometry.GetLocalVertices(_model, out var l0, out var l1, out var l2);
        // Local vertices are shifted into control space with the current origin offset, so
        // ApplyBoundsAndTransform must run first.
        _bodyFig!.StartPoint = ToControl(l0);
        _bodySegB!.Point = ToControl(l1);
        _bodySegC!.Point = ToControl(l2);
    }

    private void UpdateMoveHitPathFromModel()
    {
        EnsureMoveHitGeometry();
        // The move band uses the triangle's vertices inset by 10 × Scale, a narrower shape than
        // the body.
        var tickBand = 10 * _model.Scale;
        SetSquareGeometry.GetInsetLocalVertices(_model, tickBand, out var l0, out var l1, out var l2);
        _moveHitFig!.StartPoint = ToControl(l0);
        _moveHitSegB!.Point = ToControl(l1);
        _moveHitSegC!.Point = ToControl(l2);
    }

    /// <summary>Repositions handles without restyling them (used during resize drag).</summary>
    private void LayoutHandlePositionsOnly()
    {
        var s = _model.Scale;
        var handleSize = 30 * s;
        SetSquareGeometry.GetLocalHandleCenters(
            _model,
            out var closeLocal,
            out var zoomLocal,
            out var stretchLocal,
            out var rotateLocal,
            out _);
        PlaceHandleCenter(_closeButton, closeLocal, handleSize);
        PlaceHandleCenter(_zoomButton, zoomLocal, handleSize);
        PlaceHandleCenter(_rotateButton, rotateLocal, handleSize);
        PlaceHandleCenter(_resizeButton, stretchLocal, handleSize);
        // The unit button is only moved here. Its size, padding and label are set by
        // LayoutUnitButton during full layouts.
        var unitRect = SetSquareGeometry.GetLocalUnitButtonRect(_model);
        Canvas.SetLeft(_unitButton, unitRect.X + _originOffsetX);
        Canvas.SetTop(_unitButton, unitRect.Y + _originOffsetY);
        LayoutAngleLabel(handleSize, s);
    }

    /// <summary>Places a handle from precomputed local center (avoids duplicate center math per handle).</summary>
    private void PlaceHandleCenter(Button btn, Point localCenter, double handleSize)
    {
        // Centres the button on the local point. This uses the origin offset from the latest
        // ApplyBoundsAndTransform.
        Canvas.SetLeft(btn, localCenter.X + _originOffsetX - handleSize * 0.5);
        Canvas.SetTop(btn, localCenter.Y + _originOffsetY - handleSize * 0.5);
    }

    private Point ToControl(Point local) => new(local.X + _originOffsetX, local.Y + _originOffsetY);

    private void LayoutHandleButton(
        Button btn,
        Point localCenter,
        double handleSize,
        Style handleStyle,
        double borderT,
        bool dragging)
    {
        // Style and border are not reassigned during a drag, so handle templates are not swapped
        // while the pointer holds one.
        if (!dragging)
        {
            btn.Style = handleStyle;
            btn.BorderThickness = new Thickness(borderT);
        }

        btn.Width = handleSize;
        btn.Height = handleSize;
        btn.Padding = new Thickness(0);
        // Reads the font ratio stored in Uid when the handle was created. An unparseable value
        // falls back to 0.52.
        if (!double.TryParse(btn.Uid, NumberStyles.Float, CultureInfo.InvariantCulture, out var fontRatio))
            fontRatio = 0.52;
        if (btn.Content is FluentIcon icon)
            icon.FontSize = handleSize * fontRatio;
        PlaceHandleCenter(btn, localCenter, handleSize);
    }

    private void LayoutUnitButton(double handleSize, Style handleStyle, double borderT, double s, bool dragging)
    {
        if (!dragging)
        {
            _unitButton.Style = handleStyle;
            _unitButton.BorderThickness = new Thickness(borderT);
        }
        // The unit label scales with Scale. Its width comes from SetSquareGeometry, and its height
        // matches the square handles.
        var unitFont = 16 * s;
        var horizontalPadding = 10 * s;
        if (_unitButton.Content is TextBlock unitText)
        {
            unitText.Text = GetUnitButtonText(_model.Unit);
            unitText.FontSize = unitFont;
            unitText.FontWeight = FontWeights.Normal;
        }
        var unitRect = SetSquareGeometry.GetLocalUnitButtonRect(_model);
        _unitButton.Padding = new Thickness(horizontalPadding, 0, horizontalPadding, 0);
        _unitButton.Width = unitRect.Width;
        _unitButton.Height = handleSize;
        Canvas.SetLeft(_unitButton, unitRect.X + _originOffsetX);
        Canvas.SetTop(_unitButton, unitRect.Y + _originOffsetY);
    }

}
