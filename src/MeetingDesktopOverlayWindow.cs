using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CalmeFen.Ink;

namespace CalmeFen;

/// <summary>
/// The meeting's desktop annotation mode: a borderless, transparent, topmost window over the whole
/// screen that holds an ink canvas for the board pen, the desktop status badge, the live meeting
/// badge and a button back to the meeting. The mouse passes through it to the desktop.
/// </summary>
internal sealed class MeetingDesktopOverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExLayered = 0x80000;

    private readonly XsInkCanvas _canvas;
    private readonly MeetingStatusBadge _statusBadge;
    private readonly MeetingStatusBadge _liveMeetingBadge;
    private double _eraserRadius = 20;
    private int _largeTouchEraserThreshold = int.MaxValue;
    private bool _touchErasing;
    private readonly System.Windows.Shapes.Ellipse _eraserCircle = new() { Visibility = Visibility.Collapsed };
    private readonly System.Windows.Shapes.Rectangle _eraserRect = new() { Visibility = Visibility.Collapsed };
    private readonly RotateTransform _eraserRectRotate = new();
    private InkCanvasStrokeAdapter? _hidAdapter;
    private XsWetInkStylusPlugIn? _hidWetPlugIn;
    private FloatingLineVisualHost? _wetPreviewHost;
    private InkPreviewDispatcherManager? _wetPreviewDispatcher;

    internal event EventHandler? CanvasSizeChanged;
    internal event EventHandler? ReturnToMeetingRequested;
    internal event EventHandler? LiveMeetingPanelRequested;

    internal MeetingDesktopOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // A nearly clear background keeps the whole surface hit-testable for the pen.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowState = WindowState.Maximized;

        _canvas = new XsInkCanvas { Background = Brushes.Transparent };
        _canvas.SizeChanged += (_, _) => CanvasSizeChanged?.Invoke(this, EventArgs.Empty);
        _canvas.PreviewTouchDown += OnCanvasPreviewTouchDown;
        _canvas.PreviewTouchUp += OnCanvasPreviewTouchUp;

        _statusBadge = new MeetingStatusBadge { Visibility = Visibility.Collapsed };
        _liveMeetingBadge = new MeetingStatusBadge { Visibility = Visibility.Collapsed, IsClickable = true, Margin = new Thickness(8, 0, 0, 0) };
        _liveMeetingBadge.HitButtonControl.Click += (_, _) => LiveMeetingPanelRequested?.Invoke(this, EventArgs.Empty);

        var back = new Button
        {
            Content = Localizer.GetString("meeting.chrome.desktop"),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
        };
        back.Click += (_, _) => ReturnToMeetingRequested?.Invoke(this, EventArgs.Empty);

        var chrome = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16),
            Children = { _statusBadge, _liveMeetingBadge, back },
        };

        InkEraserRectPreviewChrome.ApplyHidContourChrome(_eraserCircle);
        InkEraserRectPreviewChrome.ApplyHidContourChrome(_eraserRect);
        _eraserRect.RenderTransform = _eraserRectRotate;
        _eraserRect.RenderTransformOrigin = new Point(0.5, 0.5);
        var previewLayer = new Canvas { IsHitTestVisible = false, Children = { _eraserCircle, _eraserRect } };

        Content = new Grid { Children = { _canvas, previewLayer, chrome } };
        Closed += (_, _) => TeardownHidInk();
    }

    /// <summary>The canvas that board pen ink lands on while the overlay is shown.</summary>
    internal InkCanvas InkCanvas => _canvas;

    internal void PrepareAndShow(Color inkColor, double penWidth, float eraserRadius, int largeTouchEraserThreshold)
    {
        ApplyPen(inkColor, penWidth);
        SetEraserRadius(eraserRadius);
        SetLargeTouchEraserThreshold(largeTouchEraserThreshold);
        if (!IsVisible)
            Show();
        Activate();
    }

    internal void ApplyPen(Color inkColor, double penWidth)
    {
        _canvas.DefaultDrawingAttributes = InkPenDrawingAttributes.CreatePen(penWidth, inkColor);
        if (!_touchErasing)
            _canvas.EditingMode = InkCanvasEditingMode.Ink;
        _hidAdapter?.ApplyPen(penWidth, inkColor);
        _wetPreviewHost?.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);
    }

    internal void SetEraserRadius(float radiusPx)
    {
        _eraserRadius = Math.Max(1, radiusPx);
        _canvas.EraserShape = new System.Windows.Ink.EllipseStylusShape(_eraserRadius * 2, _eraserRadius * 2);
        _hidAdapter?.SetEraserRadius((float)_eraserRadius);
    }

    internal void SetLargeTouchEraserThreshold(int pixels)
    {
        _largeTouchEraserThreshold = Math.Max(1, pixels);
        _hidAdapter?.SetLargeTouchEraserThreshold(_largeTouchEraserThreshold);
    }

    // ── Board (HID) ink: the stroke adapter and wet-ink plug-in over the canvas, made on first use ──

    internal InkCanvasStrokeAdapter? HidInkAdapter => EnsureHidInk() ? _hidAdapter : null;

    internal XsWetInkStylusPlugIn? HidWetInkPlugIn => EnsureHidInk() ? _hidWetPlugIn : null;

    private bool EnsureHidInk()
    {
        if (_hidAdapter != null)
            return true;
        try
        {
            var adapter = new InkCanvasStrokeAdapter(_canvas, _ => { }, _ => { });
            _hidAdapter = adapter;
            adapter.IsPenMode = true;
            adapter.IgnoreRealMouseInk = true;
            adapter.AcceptSystemTouch = false;
            adapter.SetLargeTouchEraserThreshold(_largeTouchEraserThreshold);
            adapter.ApplyPen(_canvas.DefaultDrawingAttributes.Width, _canvas.DefaultDrawingAttributes.Color);
            adapter.SetEraserRadius((float)_eraserRadius);
            adapter.EraserPreviewChanged += (_, info) => ShowHidEraserPreview(info);
            adapter.EraserPreviewEnded += (_, _) => HideHidEraserPreview();

            InkCanvasBuiltInDynamicInkSuppressor.TryStop(_canvas);
            _wetPreviewHost = new FloatingLineVisualHost();
            _wetPreviewDispatcher = new InkPreviewDispatcherManager();
            _wetPreviewHost.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);
            _wetPreviewHost.AttachToInkPresenter(_canvas);
            _wetPreviewHost.AttachInkThread(_wetPreviewDispatcher, Dispatcher);
            _hidWetPlugIn = new XsWetInkStylusPlugIn(
                _wetPreviewHost,
                _wetPreviewDispatcher,
                new InkCanvasStrokeCommitTarget(_canvas),
                () => adapter.IsEraserContactActive || adapter.ToolEraserMode
                    ? WetInkPresentationMode.None
                    : WetInkPresentationMode.PenStroke);
            adapter.RequestAbortTransientWetInk = () => _hidWetPlugIn?.AbortTransientWetStrokes();
            adapter.HasActiveWetInkDrawing = excludeStylusId =>
                excludeStylusId is { } id
                    ? _hidWetPlugIn?.HasActiveWetStrokesOtherThan(id) == true
                    : _hidWetPlugIn?.HasActiveWetStrokes == true;
            InkCanvasBuiltInDynamicInkSuppressor.AddStylusPlugIn(_canvas, _hidWetPlugIn);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetingDesktopOverlayWindow: board ink setup", ex);
            return false;
        }
    }

    private void TeardownHidInk()
    {
        HideHidEraserPreview();
        if (_hidWetPlugIn != null)
        {
            try { InkCanvasBuiltInDynamicInkSuppressor.RemoveStylusPlugIn(_canvas, _hidWetPlugIn); } catch { }
            _hidWetPlugIn = null;
        }
        if (_wetPreviewHost != null && _wetPreviewDispatcher != null)
        {
            try { _wetPreviewHost.Shutdown(_wetPreviewDispatcher); } catch { }
            try { _wetPreviewDispatcher.Dispose(); } catch { }
        }
        _wetPreviewHost = null;
        _wetPreviewDispatcher = null;
        try { _hidAdapter?.Dispose(); } catch { }
        _hidAdapter = null;
    }

    /// <summary>Shows where board eraser contacts erase: a rotated rectangle or a circle.</summary>
    internal void ShowHidEraserPreview(InkEraserPreviewInfo info)
    {
        if (info.IsRectangle)
        {
            _eraserCircle.Visibility = Visibility.Collapsed;
            _eraserRect.Visibility = Visibility.Visible;
            InkEraserRectPreviewChrome.SetSizeIfChanged(_eraserRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.ApplyCornerRadius(_eraserRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(_eraserRect,
                info.CenterInk.X - info.RectangleWidth * 0.5, info.CenterInk.Y - info.RectangleHeight * 0.5);
            InkEraserRectPreviewChrome.SetRotateAngleIfChanged(_eraserRectRotate, info.RotationDegrees);
            return;
        }
        _eraserRect.Visibility = Visibility.Collapsed;
        _eraserCircle.Visibility = Visibility.Visible;
        double radius = info.IsContactSizedCircle ? info.ContactCircleDiameter * 0.5 : _eraserRadius;
        InkEraserRectPreviewChrome.SetSizeIfChanged(_eraserCircle, radius * 2, radius * 2);
        InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(_eraserCircle, info.CenterInk.X - radius, info.CenterInk.Y - radius);
    }

    internal void HideHidEraserPreview()
    {
        _eraserCircle.Visibility = Visibility.Collapsed;
        _eraserRect.Visibility = Visibility.Collapsed;
    }

    internal void ClearInk() => _canvas.Strokes.Clear();

    internal void ApplyStatusBadge(bool visible, string text, bool showSignalBars, bool isWifi, int? rssiDbm)
        => _statusBadge.Apply(visible, text, showSignalBars, isWifi, rssiDbm, miniKind: "pen");

    internal void ApplyLiveMeetingBadge(bool visible, string text)
        => _liveMeetingBadge.Apply(visible, text, showSignalBars: false, isWifi: false, rssiDbm: null, miniKind: "tabletLaptop");

    /// <summary>Lets mouse input fall through to the windows below (WS_EX_TRANSPARENT), or takes it back.</summary>
    internal void SetMousePassthrough(bool on)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        var style = GetWindowLong(hwnd, GwlExStyle);
        style = on ? style | WsExTransparent | WsExLayered : style & ~WsExTransparent;
        SetWindowLong(hwnd, GwlExStyle, style);
    }

    /// <summary>A touch whose contact is at least the threshold wide erases instead of inking.</summary>
    private void OnCanvasPreviewTouchDown(object? sender, TouchEventArgs e)
    {
        var size = e.GetTouchPoint(_canvas).Size;
        if (Math.Max(size.Width, size.Height) < _largeTouchEraserThreshold)
            return;
        _touchErasing = true;
        _canvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
    }

    private void OnCanvasPreviewTouchUp(object? sender, TouchEventArgs e)
    {
        if (!_touchErasing)
            return;
        _touchErasing = false;
        _canvas.EditingMode = InkCanvasEditingMode.Ink;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
