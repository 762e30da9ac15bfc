/*
 * A draggable shade panel sized to its host, with a small button column kept inside whatever part
 * of the panel is still visible. The host passes its size through SyncHostSize. The panel's
 * position is its own Canvas.Left/Top offset, clamped so at least MinVisiblePx stays inside the
 * host. Mouse, stylus and touch feed one shared drag state: a press records the pointer and
 * offset, moves apply the total delta once past a slop, and release or lost capture ends it. The
 * close button only raises CloseRequested, leaving removal to the listener.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen.Curtain;

internal sealed class CurtainRevealOverlay : Border
{
    /// <summary>
    /// Frozen once and shared by every instance; frozen brushes cannot be modified afterwards.
    /// </summary>
    private static readonly System.Windows.Media.Brush ShadeBrush = FreezeBrush(System.Windows.Media.Color.FromRgb(0x2C, 0x2C, 0x2C));
    private static readonly System.Windows.Media.Brush ChromeBgBrush = FreezeBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3A));
    private static readonly System.Windows.Media.Brush EdgeStrokeBrush =
        FreezeBrush(System.Windows.Media.Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF));

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Minimum width and height, in device-independent pixels, of the panel that must stay inside
    /// the host after clamping.
    /// </summary>
    private const double MinVisiblePx = 96;
    /// <summary>
    /// A drag counts as real only once the pointer has moved at least this far from where it went
    /// down.
    /// </summary>
    private const double DragSlopPx = 6;
    private const double ChromeMargin = 12;

    private readonly Canvas _chromeHost;
    private readonly Border _chrome;
    private readonly Button _fullscreenButton;
    private readonly Button _closeButton;

    /// <summary>
    /// _dragging covers the press-to-release span, while _dragMoved turns true only after the slop
    /// is passed; the recorded device tells which input family owns the drag.
    /// </summary>
    private bool _dragging;
    private bool _dragMoved;
    private Point _dragPointerStart;
    private double _dragOriginLeft;
    private double _dragOriginTop;
    private StylusDevice? _dragStylus;
    private TouchDevice? _dragTouch;
    /// <summary>
    /// Cached by EnsureChromeSize; Size.Empty has a negative width, so the first call always
    /// measures.
    /// </summary>
    private Size _chromeSize = Size.Empty;

    // 是否保持全屏铺满：打开时为真，拖动幕布后变为假。
    private bool _fullscreen = true;

    public CurtainRevealOverlay()
    {
        SnapsToDevicePixels = true;

        Background = ShadeBrush;
        BorderBrush = EdgeStrokeBrush;
        BorderThickness = new Thickness(2);
        Cursor = Cursors.SizeAll;

        Focusable = false;
        // The panel starts collapsed and not hit-testable, and the press handlers ignore input
        // while IsHitTestVisible is false.
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
        Panel.SetZIndex(this, -1);

        _fullscreenButton = MakeChromeButton("fullscreen", "CurtainFullscreenButton");
        _closeButton = MakeCloseButton();

        _fullscreenButton.Click += (_, _) => SnapToFullscreen();
        _closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        bar.Children.Add(_fullscreenButton);
        bar.Children.Add(_closeButton);

        _chrome = new Border
        {
            Background = ChromeBgBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Cursor = Cursors.Arrow,
            Child = bar,
        };
        _chromeHost = new Canvas { Background = null };
        _chromeHost.Children.Add(_chrome);
        Child = _chromeHost;

        // Press-and-hold and flicks are turned off so a held or quick stylus stroke stays a drag
        // or a click instead of becoming a right-click or flick gesture.
        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
        Stylus.SetIsPressAndHoldEnabled(_fullscreenButton, false);
        Stylus.SetIsFlicksEnabled(_fullscreenButton, false);
        Stylus.SetIsPressAndHoldEnabled(_closeButton, false);
        Stylus.SetIsFlicksEnabled(_closeButton, false);

        SizeChanged += (_, _) => PlaceChrome();

        // handledEventsToo lets these handlers run even after a child, such as a button, has
        // marked the event handled.
        AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler(OnPreviewStylusDown), handledEventsToo: true);
        AddHandler(PreviewStylusMoveEvent, new StylusEventHandler(OnPreviewStylusMove), handledEventsToo: true);
        AddHandler(PreviewStylusUpEvent, new StylusEventHandler(OnPreviewStylusUp), handledEventsToo: true);
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), handledEventsToo: true);
        AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnPreviewMouseMove), handledEventsToo: true);
        AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), handledEventsToo: true);
        AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchDown), handledEventsToo: true);
        AddHandler(PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchMove), handledEventsToo: true);
        AddHandler(PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchUp), handledEventsToo: true);
        LostMouseCapture += OnLostMouseCapture;
        LostStylusCapture += OnLostStylusCapture;
        LostTouchCapture += OnLostTouchCapture;
    }

    public void Open() => SnapToFullscreen();

    public void Close()
    {
        // Any drag is ended and the position reset so the next Open starts full-size at the origin
        // with the chrome placed for that.
        EndDrag();
        _fullscreen = true;
        SetOffset(0, 0);
    }

    public void SyncHostSize(double hostWidth, double hostHeight)
    {
        if (hostWidth < 1 || hostHeight < 1)
            return;

        // The panel is made exactly the host's size, which is why ApplyDrag can pass the panel's
        // own Width and Height as the host size.
        Width = hostWidth;
        Height = hostHeight;
        if (_fullscreen)
            SetOffset(0, 0);
        else
            ClampAndSetOffset(GetOffsetLeft(), GetOffsetTop(), hostWidth, hostHeight);
        PlaceChrome();
    }

    /// <summary>开启幕布时的默认状态：铺满宿主并保持全屏。</summary>
    private void SnapToFullscreen()
    {
        _fullscreen = true;
        SetOffset(0, 0);
        PlaceChrome();
    }

    private Size EnsureChromeSize()
    {
        // Once a usable size is cached it is reused; the 52 by 100 fallback is also at least 8
        // wide, so once chosen it is never re-measured.
        if (_chromeSize.Width >= 8)
            return _chromeSize;

        // Measured against unlimited space so the chrome reports its natural size.
        _chrome.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _chromeSize = _chrome.DesiredSize.Width < 8
            ? new Size(52, 100)
            : _chrome.DesiredSize;
        return _chromeSize;
    }

    private void PlaceChrome()
    {
        var chromeSize = EnsureChromeSize();

        var w = Width;
        var h = Height;
        if (w < 1 || h < 1)
            return;

        var offLeft = GetOffsetLeft();
        var offTop = GetOffsetTop();

        // The seam values are the overlap of the panel, in host coordinates, with the host area
        // 0..w by 0..h; the host is taken to be the panel's own size.
        var seamLeft = Math.Max(0, offLeft);
        var seamTop = Math.Max(0, offTop);
        var seamRight = Math.Min(w, offLeft + w);
        var seamBottom = Math.Min(h, offTop + h);

        // Converted back to panel coordinates. With w 800 and offLeft -500, the overlap is 0..300
        // in host space and 500..800 in panel space.
        var layoutLeft = seamLeft - offLeft;
        var layoutTop = seamTop - offTop;
        var layoutRight = seamRight - offLeft;
        var layoutBottom = seamBottom - offTop;
        // If less than 8 px of overlap is left in either direction, the whole panel is used as the
        // layout area.
        if (layoutRight - layoutLeft < 8 || layoutBottom - layoutTop < 8)
        {
            layoutLeft = 0;
            layoutTop = 0;
            layoutRight = w;
            layoutBottom = h;
        }

        // Right-aligned inside the visible area: with layoutRight 800 and a 52-wide chrome,
        // barLeft is 800 - 52 - 12 = 736; the next check keeps it at least 8 px past the visible
        // left edge.
        var barLeft = layoutRight - chromeSize.Width - ChromeMargin;
        if (barLeft < layoutLeft + 8)
            barLeft = layoutLeft + 8;

        // Vertically centred on the visible part of the panel.
        var barTop = layoutTop + (layoutBottom - layoutTop - chromeSize.Height) / 2;
        // Final clamp keeps the chrome at least 8 px inside the panel on all sides; Math.Max
        // guards against the upper bound falling below 8 when the panel is smaller than the
        // chrome.
        barLeft = Math.Clamp(barLeft, 8, Math.Max(8, w - chromeSize.Width - 8));
        barTop = Math.Clamp(barTop, 8, Math.Max(8, h - chromeSize.Height - 8));

        // Skips writes under half a pixel of change; an unset Canvas.Left is NaN, which
        // AlmostEqual treats as unequal, so the first placement always writes.
        if (AlmostEqual(Canvas.GetLeft(_chrome), barLeft) && AlmostEqual(Canvas.GetTop(_chrome), barTop))
            return;

        Canvas.SetLeft(_chrome, barLeft);
        Canvas.SetTop(_chrome, barTop);
    }

    private static bool AlmostEqual(double a, double b) =>
        !double.IsNaN(a) && Math.Abs(a - b) < 0.5;

    private void OnPreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        // Presses on the chrome are left alone so its buttons still receive their clicks.
        if (!IsHitTestVisible || IsFromChrome(e.OriginalSource))
            return;

        // A second pointer pressed during a drag is swallowed and does not restart the drag.
        if (_dragging)
        {
            e.Handled = true;
            return;
        }

        BeginDrag(PointerInDragSpace(e), e.StylusDevice, touch: null, captureMouse: false);
        try
        {
            // Capture keeps move and up events flowing here when the pen leaves the panel; a
            // failing capture is ignored and the drag still runs.
            e.StylusDevice.Capture(this);
        }
        catch
        {
        }

        e.Handled = true;
    }

    private void OnPreviewStylusMove(object sender, StylusEventArgs e)
    {
        // Only the stylus that started the drag moves the panel.
        if (_dragStylus is null || e.StylusDevice != _dragStylus)
            return;

        ApplyDrag(PointerInDragSpace(e));
        e.Handled = true;
    }

    private void OnPreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (_dragStylus is null || e.StylusDevice != _dragStylus)
            return;

        ApplyDrag(PointerInDragSpace(e));
        EndDrag();
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from stylus input carry a StylusDevice; skipping them stops one
        // pen press from starting a second, mouse-based drag.
        if (e.StylusDevice is not null)
            return;

        if (!IsHitTestVisible || IsFromChrome(e.OriginalSource))
            return;

        if (_dragging)
        {
            e.Handled = true;
            return;
        }

        BeginDrag(PointerInDragSpace(e), stylus: null, touch: null, captureMouse: true);
        e.Handled = true;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // While a stylus or touch drag is active, the promoted mouse moves and releases are
        // ignored so the delta is not applied twice.
        if (_dragStylus is not null || _dragTouch is not null)
            return;

        // Requiring the left button still held stops a drag from following a mouse whose release
        // was missed.
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
            return;

        ApplyDrag(PointerInDragSpace(e));
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStylus is not null || _dragTouch is not null)
            return;

        if (!_dragging)
            return;

        ApplyDrag(PointerInDragSpace(e));
        EndDrag();
        e.Handled = true;
    }

    private void OnPreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (!IsHitTestVisible || IsFromChrome(e.OriginalSource))
            return;

        if (_dragging)
        {
            e.Handled = true;
            return;
        }

        BeginDrag(PointerInDragSpace(e), stylus: null, e.TouchDevice, captureMouse: false);
        try
        {
            e.TouchDevice.Capture(this);
        }
        catch
        {
        }

        e.Handled = true;
    }

    private void OnPreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (_dragTouch is null || e.TouchDevice != _dragTouch)
            return;

        ApplyDrag(PointerInDragSpace(e));
        e.Handled = true;
    }

    private void OnPreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_dragTouch is null || e.TouchDevice != _dragTouch)
            return;

        ApplyDrag(PointerInDragSpace(e));
        EndDrag();
        e.Handled = true;
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Only a mouse drag is ended here; stylus and touch drags have their own lost-capture
        // handlers.
        if (!_dragging || _dragStylus is not null || _dragTouch is not null)
            return;

        EndDrag();
    }

    private void OnLostStylusCapture(object sender, StylusEventArgs e)
    {
        if (!_dragging || _dragStylus is null)
            return;

        EndDrag();
    }

    private void OnLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (!_dragging || _dragTouch is null || e.TouchDevice != _dragTouch)
            return;

        EndDrag();
    }

    /// <summary>
    /// Positions are taken in the parent's coordinates because the panel itself moves during the
    /// drag; measuring in its own space would shift with every move. Falls back to the panel when
    /// there is no parent.
    /// </summary>
    private IInputElement DragSpace => VisualTreeHelper.GetParent(this) as IInputElement ?? this;

    private Point PointerInDragSpace(MouseEventArgs e) => e.GetPosition(DragSpace);

    private Point PointerInDragSpace(StylusEventArgs e) => e.GetPosition(DragSpace);

    private Point PointerInDragSpace(TouchEventArgs e) => e.GetTouchPoint(DragSpace).Position;

    private void BeginDrag(Point pos, StylusDevice? stylus, TouchDevice? touch, bool captureMouse)
    {
        _dragging = true;
        _dragMoved = false;
        _dragStylus = stylus;
        _dragTouch = touch;
        _dragPointerStart = pos;
        // The start offset is stored so each move applies the total delta from the press rather
        // than summing small steps.
        _dragOriginLeft = GetOffsetLeft();
        _dragOriginTop = GetOffsetTop();

        if (captureMouse)
            CaptureMouse();
    }

    private void EndDrag()
    {
        if (!_dragging)
            return;

        // Devices are copied and state cleared before any capture is released; releasing raises
        // the lost-capture events, and those handlers then see _dragging false and return.
        var stylus = _dragStylus;
        var touch = _dragTouch;

        _dragging = false;
        _dragMoved = false;
        _dragStylus = null;
        _dragTouch = null;

        // Each release is wrapped so an exception from one device still lets the others be
        // released.
        if (IsMouseCaptured)
        {
            try
            {
                ReleaseMouseCapture();
            }
            catch
            {
            }
        }

        if (stylus is not null)
        {
            try
            {
                stylus.Capture(null);
            }
            catch
            {
            }
        }

        if (touch is not null)
        {
            try
            {
                touch.Capture(null);
            }
            catch
            {
            }
        }
    }

    private void ApplyDrag(Point p)
    {
        if (!_dragging)
            return;

        var dx = p.X - _dragPointerStart.X;
        var dy = p.Y - _dragPointerStart.Y;

        // Until the slop is passed nothing moves: dx 3, dy 4 gives 25, under 36, so it is ignored;
        // dx 6, dy 0 gives 36 and starts the move.
        if (!_dragMoved)
        {
            if (dx * dx + dy * dy < DragSlopPx * DragSlopPx)
                return;
            _dragMoved = true;
            // The first real move leaves fullscreen mode, so later host resizes re-clamp the
            // offset instead of snapping it back to the origin.
            _fullscreen = false;
        }

        ClampAndSetOffset(_dragOriginLeft + dx, _dragOriginTop + dy, Width, Height);
        PlaceChrome();
    }

    /// <summary>
    /// 将偏移 clamp 到允许范围内，并同步写入 Canvas 位置。
    /// <paramref name="left"/>/<paramref name="top"/> 是幕布左上角相对
    /// 宿主客户端原点（0,0）的位移；上下限保证幕布在宿主内至少露出 <see cref="MinVisiblePx"/> 像素。
    /// </summary>
    private void ClampAndSetOffset(double left, double top, double hostW, double hostH)
    {
        if (hostW < 1 || hostH < 1)
            return;

        // For an 800 by 600 host, left is clamped to -704..704 and top to -504..504. When the host
        // is smaller than MinVisiblePx, both bounds become 0 and the panel is pinned at the
        // origin.
        var minLeft = Math.Min(0, MinVisiblePx - hostW);
        var maxLeft = Math.Max(0, hostW - MinVisiblePx);
        var minTop = Math.Min(0, MinVisiblePx - hostH);
        var maxTop = Math.Max(0, hostH - MinVisiblePx);

        SetOffset(
            Math.Clamp(left, minLeft, maxLeft),
            Math.Clamp(top, minTop, maxTop));
    }

    private double GetOffsetLeft()
    {
        var v = Canvas.GetLeft(this);
        // An unset Canvas.Left reads as NaN and is treated as 0.
        return double.IsNaN(v) ? 0 : v;
    }

    private double GetOffsetTop()
    {
        var v = Canvas.GetTop(this);
        return double.IsNaN(v) ? 0 : v;
    }

    private void SetOffset(double left, double top)
    {
        Canvas.SetLeft(this, left);
        Canvas.SetTop(this, top);
    }

    private bool IsFromChrome(object? source)
    {
        // Walks visual parents from the event source up to this panel; reaching the panel first
        // means the press came from the shaded area.
        for (DependencyObject? d = source as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d == _chrome || d == _fullscreenButton || d == _closeButton)
                return true;
            if (d == this)
                break;
        }

        return false;
    }

    private static Button MakeChromeButton(string glyph, string name)
    {
        // The icon is not hit-testable, so presses on it count as presses on the button.
        var icon = new FluentIcon
        {
            Icon = glyph,
            FontSize = 18,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        var b = new Button
        {
            Name = name,
            Width = 44,
            Height = 44,
            Content = icon,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Focusable = false,
            Padding = new Thickness(0),
            Template = CreateChromeButtonTemplate(),
        };
        return b;
    }

    private static SolidColorBrush FreezeBrush(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Button MakeCloseButton() => new()
    {
        Name = "CurtainCloseButton",
        Width = 44,
        Height = 44,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Cursor = Cursors.Hand,
        Focusable = false,
        Padding = new Thickness(0),
        Template = CreateCloseButtonTemplate(),
    };

    private static ControlTemplate CreateCloseButtonTemplate()
    {
        var t = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        // Bd and Glyph are the TargetName values that the trigger setters below look up.
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));

        var glyph = new FrameworkElementFactory(typeof(FluentIcon));
        glyph.Name = "Glyph";
        glyph.SetValue(FluentIcon.IconProperty, "dismiss");
        glyph.SetValue(System.Windows.Controls.Control.FontSizeProperty, 18.0);
        glyph.SetValue(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White);
        glyph.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        glyph.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        glyph.SetValue(System.Windows.UIElement.IsHitTestVisibleProperty, false);
        border.AppendChild(glyph);
        t.VisualTree = border;

        var hoverBg = FreezeBrush(System.Windows.Media.Color.FromArgb(0x1A, 0xC4, 0x2B, 0x1C));
        var pressBg = FreezeBrush(System.Windows.Media.Color.FromArgb(0x33, 0xC4, 0x2B, 0x1C));
        var hoverFg = FreezeBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
        var pressFg = FreezeBrush(System.Windows.Media.Color.FromRgb(0xA3, 0x20, 0x14));

        var hover = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
        hover.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, hoverFg, "Glyph"));

        var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty, pressBg, "Bd"));
        press.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, pressFg, "Glyph"));

        t.Triggers.Add(hover);
        // The press trigger is added after the hover trigger, so while a pressed button is also
        // under the pointer, the press colours win.
        t.Triggers.Add(press);
        // Sealing fixes the template before it is handed to a button.
        t.Seal();
        return t;
    }

    private static ControlTemplate CreateChromeButtonTemplate()
    {
        var t = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        // Background and Padding come from the button through template bindings, so the
        // Transparent background and zero padding set in MakeChromeButton take effect.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);
        t.VisualTree = border;

        t.Seal();
        return t;
    }
}
