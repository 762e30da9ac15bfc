/*
 * Builds a maximized, topmost, transparent window for drawing over the desktop during a meeting.
 * It stacks an ink canvas, a preview canvas that ignores hit tests and a top-left row with two
 * badges and a button back to the meeting. Callers set the pen, eraser radius and large-touch
 * threshold through PrepareAndShow or the separate setters; each setter updates the canvas and
 * also forwards the value to the board ink adapter when one exists. The adapter is requested
 * lazily through HidInkAdapter or HidWetInkPlugIn, and the setup callback copies the current
 * settings into it. Mouse passthrough is switched by editing the window's extended style through
 * user32.
 */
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
    /// <summary>
    /// Extended-style index and style bits used only by SetMousePassthrough.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExLayered = 0x80000;

    private readonly XsInkCanvas _canvas;
    private readonly MeetingStatusBadge _statusBadge;
    private readonly MeetingStatusBadge _liveMeetingBadge;
    private double _eraserRadius = 20;
    /// <summary>
    /// At int.MaxValue no real contact reaches the threshold, so touches keep inking until
    /// SetLargeTouchEraserThreshold sets a real value.
    /// </summary>
    private int _largeTouchEraserThreshold = int.MaxValue;
    /// <summary>
    /// Set only between a wide touch-down and the next touch-up; ApplyPen reads it so a pen change
    /// during a touch erase does not switch the canvas back to inking.
    /// </summary>
    private bool _touchErasing;
    private readonly BoardPenCanvasInk _hidInk;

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
        // Forwards size changes of the canvas itself rather than the window.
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

        var previewLayer = new Canvas { IsHitTestVisible = false };
        // The radius is handed over as a lambda, so the helper reads the current _eraserRadius
        // each time instead of the value at construction.
        _hidInk = new BoardPenCanvasInk(_canvas, previewLayer, () => _eraserRadius);

        // Grid order sets the z-order: ink at the bottom, the preview above it and the chrome on
        // top, so the badges and button receive clicks.
        Content = new Grid { Children = { _canvas, previewLayer, chrome } };
        Closed += (_, _) => _hidInk.Teardown();
    }

    /// <summary>The canvas that board pen ink lands on while the overlay is shown.</summary>
    internal InkCanvas InkCanvas => _canvas;

    /// <summary>
    /// Settings are applied before Show so the first strokes already use them; Activate runs even
    /// when the window is already visible to bring it forward.
    /// </summary>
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
        // These drawing attributes are read again by EnsureHidInk to seed a newly made adapter
        // with the same width and colour.
        _canvas.DefaultDrawingAttributes = InkPenDrawingAttributes.CreatePen(penWidth, inkColor);
        if (!_touchErasing)
            _canvas.EditingMode = InkCanvasEditingMode.Ink;
        // The adapter may not exist yet, so the call is skipped until the lazy setup in
        // EnsureHidInk has run.
        _hidInk.Adapter?.ApplyPen(penWidth, inkColor);
        _hidInk.SyncPreviewPen();
    }

    internal void SetEraserRadius(float radiusPx)
    {
        // Clamped to at least 1 px. The stylus shape is the diameter, so a radius of 20 gives a 40
        // by 40 ellipse, and 0 becomes 1, giving 2 by 2.
        _eraserRadius = Math.Max(1, radiusPx);
        _canvas.EraserShape = new System.Windows.Ink.EllipseStylusShape(_eraserRadius * 2, _eraserRadius * 2);
        _hidInk.Adapter?.SetEraserRadius((float)_eraserRadius);
    }

    internal void SetLargeTouchEraserThreshold(int pixels)
    {
        // Clamped to at least 1, so a value of 0 makes almost every touch erase.
        _largeTouchEraserThreshold = Math.Max(1, pixels);
        _hidInk.Adapter?.SetLargeTouchEraserThreshold(_largeTouchEraserThreshold);
    }

    // ── Board (HID) ink: the stroke adapter and wet-ink plug-in over the canvas, made on first use ──

    internal InkCanvasStrokeAdapter? HidInkAdapter => EnsureHidInk() ? _hidInk.Adapter : null;

    internal XsWetInkStylusPlugIn? HidWetInkPlugIn => EnsureHidInk() ? _hidInk.WetPlugIn : null;

    /// <summary>
    /// The callback given to Ensure pushes the current threshold, pen width and colour, and eraser
    /// radius into the adapter, so values set before it existed are kept.
    /// </summary>
    private bool EnsureHidInk() => _hidInk.Ensure("MeetingDesktopOverlayWindow", adapter =>
    {
        adapter.SetLargeTouchEraserThreshold(_largeTouchEraserThreshold);
        adapter.ApplyPen(_canvas.DefaultDrawingAttributes.Width, _canvas.DefaultDrawingAttributes.Color);
        adapter.SetEraserRadius((float)_eraserRadius);
    });

    /// <summary>Shows where board eraser contacts erase: a rotated rectangle or a circle.</summary>
    internal void ShowHidEraserPreview(InkEraserPreviewInfo info) => _hidInk.ShowEraserPreview(info);

    internal void HideHidEraserPreview() => _hidInk.HideEraserPreview();

    internal void ClearInk() => _canvas.Strokes.Clear();

    internal void ApplyStatusBadge(bool visible, string text, bool showSignalBars, bool isWifi, int? rssiDbm)
        => _statusBadge.Apply(visible, text, showSignalBars, isWifi, rssiDbm, miniKind: "pen");

    internal void ApplyLiveMeetingBadge(bool visible, string text)
        => _liveMeetingBadge.Apply(visible, text, showSignalBars: false, isWifi: false, rssiDbm: null, miniKind: "tabletLaptop");

    /// <summary>Lets mouse input fall through to the windows below (WS_EX_TRANSPARENT), or takes it back.</summary>
    internal void SetMousePassthrough(bool on)
    {
        // The handle is zero until the window has been shown, so calls made before Show change
        // nothing.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        var style = GetWindowLong(hwnd, GwlExStyle);
        // Turning passthrough on sets both the transparent and layered bits; turning it off clears
        // only the transparent bit and keeps the layered one.
        style = on ? style | WsExTransparent | WsExLayered : style & ~WsExTransparent;
        SetWindowLong(hwnd, GwlExStyle, style);
    }

    /// <summary>A touch whose contact is at least the threshold wide erases instead of inking.</summary>
    private void OnCanvasPreviewTouchDown(object? sender, TouchEventArgs e)
    {
        var size = e.GetTouchPoint(_canvas).Size;
        // Uses the larger side of the contact. With a threshold of 40, a 30 by 50 contact gives
        // 50, which is at least 40, so it erases.
        if (Math.Max(size.Width, size.Height) < _largeTouchEraserThreshold)
            return;
        _touchErasing = true;
        _canvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
    }

    private void OnCanvasPreviewTouchUp(object? sender, TouchEventArgs e)
    {
        // Touch-ups that follow a normal inking touch return here and leave the editing mode
        // unchanged.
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
