using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Ink;

namespace CalmeFen;

/// <summary>
/// Desktop mode: a transparent, topmost window over the whole virtual screen with an annotation
/// ink layer and a small floating bar (back to the board, select, pen, eraser, clear, capture,
/// AI answer). In Select mode the ink layer lets every click through to the desktop.
/// </summary>
public partial class FloatingIconWindow : Window
{
    public event Action? RestoreRequested;
    public event Action? ScreenSnipRequested;
    public event Action? AiAnswerRequested;
    /// <summary>The annotation layer changed size (the HID mapping follows it).</summary>
    public event EventHandler? HidCanvasSizeChanged;
    /// <summary>The user picked another annotation pen width or colour.</summary>
    public event Action<float, Color>? AnnotationPenOptionsChanged;

    readonly XsInkCanvas _canvas;
    readonly Canvas _chromeLayer;
    readonly Canvas _previewLayer = new() { IsHitTestVisible = false };
    readonly BoardPenCanvasInk _hidInk;
    readonly Border _bar;
    readonly Dictionary<FloatingDesktopMode, Button> _modeButtons = new();
    readonly List<(Button button, string key)> _labelled = new();
    FloatingDesktopMode _mode = FloatingDesktopMode.Select;
    float _penWidth = 4f;
    Color _penColor = Colors.Red;
    float _eraserRadius = 52f;
    int _mainScreenEraserThreshold = 20;
    bool _allowSystemTouch = true;
    Point _dragStart;
    bool _dragging;

    static readonly Color[] PenColors = { Colors.Red, Color.FromRgb(0x1E, 0x6F, 0xFF), Color.FromRgb(0x10, 0x9A, 0x3C), Colors.Black };

    public FloatingIconWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;

        _canvas = new XsInkCanvas { Background = null, IsHitTestVisible = false };
        _canvas.SizeChanged += (_, _) => HidCanvasSizeChanged?.Invoke(this, EventArgs.Empty);
        _canvas.PreviewTouchDown += (_, e) =>
        {
            // Without a verified touch board, finger contacts don't draw.
            if (!_allowSystemTouch)
                e.Handled = true;
        };

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(MakeButton("fullscreen", "floating.restore", () => RestoreRequested?.Invoke()));
        panel.Children.Add(_modeButtons[FloatingDesktopMode.Select] = MakeButton("select", "toolbar.select", () => SetMode(FloatingDesktopMode.Select)));
        panel.Children.Add(_modeButtons[FloatingDesktopMode.Pen] = MakeButton("pen", "toolbar.pen", OnPenClick));
        panel.Children.Add(_modeButtons[FloatingDesktopMode.Eraser] = MakeButton("eraser", "toolbar.eraser", () => SetMode(FloatingDesktopMode.Eraser)));
        panel.Children.Add(MakeButton("delete", "floating.clear", ClearAnnotationCanvas));
        panel.Children.Add(MakeButton("crop", "floating.snip", () => ScreenSnipRequested?.Invoke()));
        panel.Children.Add(MakeButton("ai", "toolbar.answer", () => { SetMode(FloatingDesktopMode.Select); AiAnswerRequested?.Invoke(); }));
        _bar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(4),
            Child = panel,
            Cursor = Cursors.SizeAll,
        };
        // The bar is dragged from its padding; the buttons keep their clicks.
        _bar.MouseLeftButtonDown += (_, e) =>
        {
            _dragging = _bar.CaptureMouse();
            _dragStart = e.GetPosition(_chromeLayer);
        };
        _bar.MouseMove += (_, e) =>
        {
            if (!_dragging) return;
            var p = e.GetPosition(_chromeLayer);
            Canvas.SetLeft(_bar, Canvas.GetLeft(_bar) + p.X - _dragStart.X);
            Canvas.SetTop(_bar, Canvas.GetTop(_bar) + p.Y - _dragStart.Y);
            _dragStart = p;
        };
        _bar.MouseLeftButtonUp += (_, _) =>
        {
            _dragging = false;
            _bar.ReleaseMouseCapture();
        };
        _chromeLayer = new Canvas { Children = { _bar } };

        _hidInk = new BoardPenCanvasInk(_canvas, _previewLayer, () => _eraserRadius);

        Content = new Grid { Children = { _canvas, _previewLayer, _chromeLayer } };
        // Pointer routing between the bar and the annotation layer, as the main window wires its own
        // (no bloom here). Its resolver stays per window: the main window's stays installed.
        var inputHit = new ToolbarInputHitResolver();
        inputHit.ConfigureDesktopAnnotation(this, _canvas, _canvas, _labelled.ConvertAll(l => l.button));
        ClickGuard.InstallFor(this, inputHit.AllowsInkInput);
        Toolbar.Pointer.ToolbarPointerArbiter.WireDesktopAnnotation(this, inputHit);
        ApplyPen();
        ApplyEraser();
        RefreshToolbarLanguage();
        RefreshForDisplayEnvironment();
        UpdateModeVisuals();
    }

    Button MakeButton(string icon, string key, Action click)
    {
        var button = new Button
        {
            Width = 44,
            Height = 44,
            Margin = new Thickness(2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Focusable = false,
            Content = new FluentIcon { Icon = icon, FontSize = 22, Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)) },
        };
        button.Click += (_, _) => click();
        _labelled.Add((button, key));
        return button;
    }

    /// <summary>The annotation layer, also the target of board (HID) ink in desktop mode.</summary>
    public InkCanvas HidInkCanvas => _canvas;

    public FloatingDesktopMode Mode => _mode;

    /// <summary>A second click on Pen while drawing steps to the next pen colour.</summary>
    void OnPenClick()
    {
        if (_mode == FloatingDesktopMode.Pen)
        {
            int i = Array.IndexOf(PenColors, _penColor);
            _penColor = PenColors[(i + 1) % PenColors.Length];
            ApplyPen();
            AnnotationPenOptionsChanged?.Invoke(_penWidth, _penColor);
        }
        SetMode(FloatingDesktopMode.Pen);
    }

    void SetMode(FloatingDesktopMode mode)
    {
        _mode = mode;
        bool inking = mode != FloatingDesktopMode.Select;
        // A nearly transparent fill catches input; no fill lets it through to the desktop.
        _canvas.Background = inking ? new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)) : null;
        _canvas.IsHitTestVisible = inking;
        _canvas.EditingMode = mode == FloatingDesktopMode.Eraser ? InkCanvasEditingMode.EraseByPoint : InkCanvasEditingMode.Ink;
        OnModeChanged();
        UpdateModeVisuals();
    }

    partial void OnModeChanged();

    void UpdateModeVisuals()
    {
        foreach (var (mode, button) in _modeButtons)
            button.Background = mode == _mode
                ? new SolidColorBrush(Color.FromArgb(0x33, 0x1E, 0x6F, 0xFF))
                : Brushes.Transparent;
        if (_modeButtons[FloatingDesktopMode.Pen].Content is FluentIcon pen)
            pen.Foreground = new SolidColorBrush(_penColor);
    }

    void ApplyPen()
    {
        _canvas.DefaultDrawingAttributes = CreateHidPenDrawingAttributes();
        UpdateModeVisuals();
    }

    void ApplyEraser()
    {
        double d = Math.Max(4, _eraserRadius * 2 / 3);
        _canvas.EraserShape = new EllipseStylusShape(d, d);
    }

    /// <summary>Drawing attributes of the annotation pen, for strokes made here by any input.</summary>
    public DrawingAttributes CreateHidPenDrawingAttributes() => InkPenDrawingAttributes.CreatePen(_penWidth, _penColor);

    public void SetInitialPenOptions(float width, Color color)
    {
        _penWidth = width;
        _penColor = color;
        ApplyPen();
    }

    public void SetAnnotationEraserRadius(float radius)
    {
        _eraserRadius = radius;
        ApplyEraser();
    }

    public void SetAnnotationMainScreenEraserThreshold(int threshold) => _mainScreenEraserThreshold = threshold;

    public void SyncVerifiedTouchCapability(bool allowSystemTouch) => _allowSystemTouch = allowSystemTouch;

    /// <summary>Hides the bar while the screen is captured, so it does not show in the capture.</summary>
    public void SetChromeHiddenForScreenCapture(bool hidden) =>
        _chromeLayer.Visibility = hidden ? Visibility.Hidden : Visibility.Visible;

    public void RefreshToolbarLanguage()
    {
        FlowDirection = Localizer.UiFlowDirection;
        foreach (var (button, key) in _labelled)
            button.ToolTip = Localizer.GetString(key);
    }

    /// <summary>Covers the whole virtual screen again (after a display change) and keeps the bar on it.</summary>
    public void RefreshForDisplayEnvironment()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        var work = SystemParameters.WorkArea;
        double left = Canvas.GetLeft(_bar), top = Canvas.GetTop(_bar);
        if (double.IsNaN(left) || left < 0 || left > Width - 56 || double.IsNaN(top) || top < 0 || top > Height - 56)
        {
            Canvas.SetLeft(_bar, work.Right - Left - 80);
            Canvas.SetTop(_bar, work.Top - Top + (work.Height - 7 * 48) / 2);
        }
    }

    /// <summary>Shows the window in Select mode; <paramref name="penColor"/>, when given, becomes the annotation pen colour.</summary>
    public void PrepareAndShow(Color? penColor)
    {
        if (penColor is { } c)
        {
            _penColor = c;
            ApplyPen();
        }
        RefreshForDisplayEnvironment();
        RefreshToolbarLanguage();
        SetMode(FloatingDesktopMode.Select);
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        Show();
        Activate();
    }

    /// <summary>Hides the window, fading out first when going back to the board.</summary>
    public void HideWindow(bool animateToBoard)
    {
        if (!IsVisible)
            return;
        if (!animateToBoard)
        {
            Hide();
            return;
        }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) =>
        {
            Hide();
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Leaving desktop mode: ends a bar drag and the eraser preview, then runs <paramref name="then"/>
    /// once the pending layout and render work (the cleared layer) is done.
    /// </summary>
    public void PrepareLeaveDesktopThen(Action then)
    {
        _dragging = false;
        _bar.ReleaseMouseCapture();
        HideHidEraserPreview();
        Dispatcher.BeginInvoke(then, System.Windows.Threading.DispatcherPriority.Background);
    }

    public void ClearAnnotationCanvas() => _canvas.Strokes.Clear();

    /// <summary>Lays the annotation layer out again once the clear has been rendered.</summary>
    public void RequestInvalidateLayoutAfterClear() =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _canvas.InvalidateMeasure();
            _canvas.InvalidateVisual();
        }), System.Windows.Threading.DispatcherPriority.Render);

    /// <summary>Shows where board (HID) eraser contacts erase: a rotated rectangle or a circle.</summary>
    public void ShowHidEraserPreview(InkEraserPreviewInfo info) => _hidInk.ShowEraserPreview(info);

    public void HideHidEraserPreview() => _hidInk.HideEraserPreview();

    public bool TryGetHidCanvasSize(out double width, out double height)
    {
        width = _canvas.ActualWidth;
        height = _canvas.ActualHeight;
        return IsVisible && width > 0 && height > 0;
    }
}
