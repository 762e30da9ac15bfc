using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CalmeFen.Snipping;

namespace CalmeFen.DesktopAnnotation;

/// <summary>
/// Shows a still of the desktop over the screen it was taken from and lets the user drag out the
/// region to bring into the board, by mouse, touch (promoted to mouse) or HID pen. Escape, a right
/// click or a tap cancels.
/// </summary>
internal partial class DesktopSnippingOverlayWindow : Window, ISnippingOverlayHidTarget
{
    private readonly BitmapSource _still;
    private readonly SnippingShadeVisuals _visuals;
    private readonly SnippingSimpleDragSession _drag;
    private readonly SnippingHidContactTracker _hid = new();
    private readonly HashSet<int> _digitizerContacts = new();
    private bool _finished;

    /// <summary>The chosen region: its place on screen in DIPs, and the still's pixels inside it.</summary>
    public event Action<Int32Rect, BitmapSource>? RegionSelected;

    public event Action? Cancelled;

    /// <param name="still">Screenshot of the pixel rectangle left, top, width, height.</param>
    public DesktopSnippingOverlayWindow(Window owner, BitmapSource still, int left, int top, int width, int height)
    {
        InitializeComponent();
        _still = still;
        BackgroundImage.Source = still;
        DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left / dpi.DpiScaleX;
        Top = top / dpi.DpiScaleY;
        Width = width / dpi.DpiScaleX;
        Height = height / dpi.DpiScaleY;

        _visuals = new SnippingShadeVisuals(new SnippingOverlayElements
        {
            OverlayCanvas = OverlayCanvas,
            FullDim = FullDim,
            DarkTop = DarkTop,
            DarkBottom = DarkBottom,
            DarkLeft = DarkLeft,
            DarkRight = DarkRight,
            SelectionFrame = SelectionFrame,
            HandleTL = HandleTL,
            HandleTR = HandleTR,
            HandleBL = HandleBL,
            HandleBR = HandleBR,
            ActionMenu = ActionMenu
        });
        _drag = new SnippingSimpleDragSession(_visuals);
        _drag.CaptureRequested += OnCaptureRequested;
        _drag.CancelRequested += CancelAndClose;
        Loaded += (_, _) =>
        {
            _visuals.SyncCanvasSize(OverlayCanvas.ActualWidth, OverlayCanvas.ActualHeight);
            Activate();
            Keyboard.Focus(this);
        };
    }

    public bool IsSnippingOverlayVisible => IsVisible;

    /// <summary>Touch and stylus contacts still down on the overlay; the board ignores their rest.</summary>
    public IReadOnlyCollection<int> GetDigitizerContactsToSuppressOnClose() => _digitizerContacts;

    public void FeedHidPointer(int contactId, Point screenPoint, bool isPressed)
    {
        if (!IsVisible)
            return;
        Point local;
        try
        {
            local = OverlayCanvas.PointFromScreen(screenPoint);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        if (isPressed)
        {
            if (_hid.Add(contactId) && _hid.Count == 1)
            {
                _hid.MarkDriving(contactId);
                _drag.Begin(local, fromHid: true, out _);
            }
            else if (contactId == _hid.DrivingId)
                _drag.Move(local);
        }
        else if (_hid.Remove(contactId) && _hid.Count == 0)
        {
            _hid.SyncDrivingState();
            _drag.End(local);
        }
    }

    /// <summary>The still does not follow the board's view, so a change there drops the gesture.</summary>
    public void NotifyHostViewTransformChanged()
    {
        _drag.Reset();
        _hid.Clear();
        _visuals.ResetToFullDim();
    }

    private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_hid.Count > 0)
            return;
        _drag.Begin(e.GetPosition(OverlayCanvas), fromHid: false, out bool capture);
        if (capture)
            OverlayCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_hid.Count == 0 && _drag.Dragging)
            _drag.Move(e.GetPosition(OverlayCanvas));
    }

    private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_hid.Count > 0)
            return;
        OverlayCanvas.ReleaseMouseCapture();
        _drag.End(e.GetPosition(OverlayCanvas));
        e.Handled = true;
    }

    private void OverlayCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e) => CancelAndClose();

    private void OverlayCanvas_PreviewTouchDown(object sender, TouchEventArgs e) => _digitizerContacts.Add(e.TouchDevice.Id);

    private void OverlayCanvas_PreviewTouchUp(object sender, TouchEventArgs e) => _digitizerContacts.Remove(e.TouchDevice.Id);

    private void OverlayCanvas_PreviewStylusDown(object sender, StylusDownEventArgs e) => _digitizerContacts.Add(e.StylusDevice.Id);

    private void OverlayCanvas_PreviewStylusUp(object sender, StylusEventArgs e) => _digitizerContacts.Remove(e.StylusDevice.Id);

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            CancelAndClose();
    }

    private void OnCaptureRequested(Point a, Point b)
    {
        double sx = _still.PixelWidth / Math.Max(1, OverlayCanvas.ActualWidth);
        double sy = _still.PixelHeight / Math.Max(1, OverlayCanvas.ActualHeight);
        double x0 = Math.Max(0, Math.Min(a.X, b.X)), y0 = Math.Max(0, Math.Min(a.Y, b.Y));
        double x1 = Math.Min(OverlayCanvas.ActualWidth, Math.Max(a.X, b.X));
        double y1 = Math.Min(OverlayCanvas.ActualHeight, Math.Max(a.Y, b.Y));
        int px = (int)Math.Floor(x0 * sx), py = (int)Math.Floor(y0 * sy);
        int pw = Math.Min(_still.PixelWidth - px, (int)Math.Ceiling(x1 * sx) - px);
        int ph = Math.Min(_still.PixelHeight - py, (int)Math.Ceiling(y1 * sy) - py);
        if (pw < 1 || ph < 1)
        {
            CancelAndClose();
            return;
        }

        var crop = new CroppedBitmap(_still, new Int32Rect(px, py, pw, ph));
        crop.Freeze();
        var onScreen = new Int32Rect(
            (int)Math.Round(Left + x0),
            (int)Math.Round(Top + y0),
            (int)Math.Round(x1 - x0),
            (int)Math.Round(y1 - y0));
        _finished = true;
        RegionSelected?.Invoke(onScreen, crop);
    }

    private void CancelAndClose()
    {
        if (_finished)
            return;
        _finished = true;
        _drag.Reset();
        Cancelled?.Invoke();
    }
}
