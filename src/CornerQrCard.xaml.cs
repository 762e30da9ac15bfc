/*
 * Lets a corner card that shows a QR image, a mode label and a caption be dragged inside its
 * parent by mouse, stylus or touch. Each input kind has down, move, up and lost-capture handlers
 * that feed one shared gesture state: Begin records the device and start point and lifts the
 * card's z-index, Apply waits for a small movement threshold and then moves the card, and EndDrag
 * clears the state and releases capture. Position lives in the right and bottom margins, clamped
 * to the parent's size. The first real move sets IsUserPlaced and raises UserPlaced once until the
 * card is shown again.
 */
namespace CalmeFen;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Share-panel corner entry card. Hosts a QR code (phone ↔ computer) and a
/// mode label, with a close [×] pill. Drag-to-move
/// honours mouse, stylus, and touch.
/// </summary>
public partial class CornerQrCard : UserControl
{
    /// <summary>
    /// Which input kind owns the current drag; only one drag runs at a time, and handlers for the
    /// other kinds ignore events while it is set.
    /// </summary>
    private enum DragSource
    {
        None,
        Mouse,
        Stylus,
        Touch,
    }

    /// <summary>
    /// Movement under this distance on both axes from the press point is not treated as a drag.
    /// </summary>
    private const double DragSlop = 4.0;
    /// <summary>
    /// Z-index rule used by RaiseForDrag: a card already at 50 or higher is lifted to 68, otherwise
    /// to 38, and every other card in the same panel goes one below that.
    /// </summary>
    private const int DragZThreshold = 50;
    private const int DragTopZIndex = 68;
    private const int DragRestZIndex = 38;

    /// <summary>
    /// Drag state shared by all handlers; _deviceId is 0 for mouse and the stylus or touch device
    /// id otherwise, so moves from a second finger or pen are ignored.
    /// </summary>
    private DragSource _drag = DragSource.None;
    private int _deviceId;
    private Point _origin;
    private Point _last;
    private bool _moved;

    public CornerQrCard()
    {
        InitializeComponent();

        // Each handler is added with handledEventsToo set to true, so a press on a child that
        // marks the event handled can still start a drag.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
        AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnMouseMove), true);
        AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
        AddHandler(LostMouseCaptureEvent, new MouseEventHandler(OnLostMouse), true);

        AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler(OnStylusDown), true);
        AddHandler(PreviewStylusMoveEvent, new StylusEventHandler(OnStylusMove), true);
        AddHandler(PreviewStylusUpEvent, new StylusEventHandler(OnStylusUp), true);
        AddHandler(Stylus.LostStylusCaptureEvent, new StylusEventHandler(OnLostStylus), true);

        AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(OnTouchDown), true);
        AddHandler(PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(OnTouchMove), true);
        AddHandler(PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(OnTouchUp), true);
        AddHandler(LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnLostTouch), true);
    }

    internal Button CloseButtonControl => CloseButton;
    internal event EventHandler? UserPlaced;
    internal bool IsUserPlaced { get; private set; }

    // Reset manual placement whenever the card is re-shown, so it docks at the corner again.
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only the flag is cleared, and only on a change into Visible; Margin is left as it is.
        if (ReferenceEquals(e.Property, VisibilityProperty)
            && (Visibility)e.NewValue == Visibility.Visible
            && (Visibility)e.OldValue != Visibility.Visible)
            IsUserPlaced = false;
    }

    internal string ModeText
    {
        // With no ModeLabel element the getter returns an empty string and the setter does
        // nothing; Caption and QrSource follow the same rule.
        get => ModeLabel?.Text ?? "";
        set
        {
            if (ModeLabel != null) ModeLabel.Text = value;
        }
    }

    internal string Caption
    {
        get => CaptionText?.Text ?? "";
        set
        {
            if (CaptionText != null) CaptionText.Text = value;
        }
    }

    internal ImageSource? QrSource
    {
        get => QrImage?.Source;
        set
        {
            if (QrImage != null) QrImage.Source = value;
        }
    }

    // ── Mouse ────────────────────────────────────────────────────────────

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A mouse event carrying a StylusDevice is one promoted from stylus input, which the
        // stylus handlers already cover, so it is skipped here.
        if (e.StylusDevice != null || _drag != DragSource.None || IsCloseHit(e.OriginalSource))
            return;
        if (Parent is not IInputElement host) return;
        Begin(DragSource.Mouse, 0, e.GetPosition(host));
        Mouse.Capture(this);
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag != DragSource.Mouse || !IsMouseCaptured) return;
        if (Parent is not IInputElement host) return;
        Apply(e.GetPosition(host));
        e.Handled = true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag != DragSource.Mouse) return;
        EndDrag();
        e.Handled = true;
    }

    private void OnLostMouse(object sender, MouseEventArgs e)
    {
        if (_drag == DragSource.Mouse) EndDrag();
    }

    // ── Stylus ───────────────────────────────────────────────────────────

    private void OnStylusDown(object sender, StylusDownEventArgs e)
    {
        if (e.StylusDevice == null || IsCloseHit(e.OriginalSource))
            return;
        // A second stylus press during a drag is marked handled so it goes no further, but it does
        // not start its own drag.
        if (_drag != DragSource.None) { e.Handled = true; return; }
        if (Parent is not IInputElement host) return;
        Begin(DragSource.Stylus, e.StylusDevice.Id, e.GetPosition(host));
        e.StylusDevice.Capture(this);
        e.Handled = true;
    }

    private void OnStylusMove(object sender, StylusEventArgs e)
    {
        if (_drag != DragSource.Stylus || e.StylusDevice == null || e.StylusDevice.Id != _deviceId) return;
        if (Parent is not IInputElement host) return;
        Apply(e.GetPosition(host));
        e.Handled = true;
    }

    private void OnStylusUp(object sender, StylusEventArgs e)
    {
        if (_drag != DragSource.Stylus || e.StylusDevice == null || e.StylusDevice.Id != _deviceId) return;
        EndDrag();
        e.Handled = true;
    }

    private void OnLostStylus(object sender, StylusEventArgs e)
    {
        if (_drag == DragSource.Stylus && e.StylusDevice != null && e.StylusDevice.Id == _deviceId)
            EndDrag();
    }

    // ── Touch ────────────────────────────────────────────────────────────

    private void OnTouchDown(object sender, TouchEventArgs e)
    {
        // Touch is ignored while a stylus device is current, so pen contact that also shows up as
        // touch does not begin a second drag.
        if (e.TouchDevice == null || Stylus.CurrentStylusDevice != null || IsCloseHit(e.OriginalSource))
            return;
        if (_drag != DragSource.None) { e.Handled = true; return; }
        if (Parent is not IInputElement host) return;
        Begin(DragSource.Touch, e.TouchDevice.Id, e.GetTouchPoint(host).Position);
        e.TouchDevice.Capture(this);
        e.Handled = true;
    }

    private void OnTouchMove(object sender, TouchEventArgs e)
    {
        if (_drag != DragSource.Touch || e.TouchDevice == null || e.TouchDevice.Id != _deviceId) return;
        if (Parent is not IInputElement host) return;
        Apply(e.GetTouchPoint(host).Position);
        e.Handled = true;
    }

    private void OnTouchUp(object sender, TouchEventArgs e)
    {
        if (_drag != DragSource.Touch || e.TouchDevice == null || e.TouchDevice.Id != _deviceId) return;
        EndDrag();
        e.Handled = true;
    }

    private void OnLostTouch(object sender, TouchEventArgs e)
    {
        if (_drag == DragSource.Touch && e.TouchDevice != null && e.TouchDevice.Id == _deviceId)
            EndDrag();
    }

    // ── Gesture core ─────────────────────────────────────────────────────

    private void Begin(DragSource source, int deviceId, Point origin)
    {
        _drag = source;
        _deviceId = deviceId;
        _origin = origin;
        _last = origin;
        _moved = false;
        RaiseForDrag();
    }

    private void Apply(Point point)
    {
        if (!_moved)
        {
            // Until the threshold is passed _last stays at the press point, so the first move that
            // counts covers the whole distance: press at (100,100), a move to (103,102) is
            // ignored, then a move to (106,100) shifts by (6,0).
            if (Math.Abs(point.X - _origin.X) < DragSlop && Math.Abs(point.Y - _origin.Y) < DragSlop)
                return;
            _moved = true;
            if (!IsUserPlaced)
            {
                IsUserPlaced = true;
                UserPlaced?.Invoke(this, EventArgs.Empty);
            }
        }
        // Later moves shift by the change since the previous accepted point, not since the press.
        Shift(point.X - _last.X, point.Y - _last.Y);
        _last = point;
    }

    private void Shift(double dx, double dy)
    {
        if (Parent is not FrameworkElement host) return;

        // The card is placed by its right and bottom margins, so a move to the right lowers
        // Margin.Right; with Margin.Right 20 and dx 5 it becomes 15.
        double right = Margin.Right - dx;
        double bottom = Margin.Bottom - dy;
        double maxRight = Math.Max(0, host.ActualWidth - ActualWidth);
        double maxBottom = Math.Max(0, host.ActualHeight - ActualHeight);

        // Left and top margins are forced to 0, and each margin is held between 0 and the free
        // space in the parent so the card stays inside; when the card is larger than the parent
        // the upper bound is 0.
        Margin = new Thickness(0, 0, Math.Clamp(right, 0, maxRight), Math.Clamp(bottom, 0, maxBottom));
    }

    private void EndDrag()
    {
        // State is cleared before capture is released, so the lost-capture handlers raised by the
        // release find no active drag and do not run EndDrag again.
        _drag = DragSource.None;
        _deviceId = 0;
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (IsStylusCaptured) ReleaseStylusCapture();
        if (AreAnyTouchesCaptured) ReleaseAllTouchCaptures();
    }

    /// <summary>
    /// Raise this card above any other corner QR when a drag begins, so overlapping
    /// QR codes can both be moved and neither can swallow the other's pointer input.
    /// </summary>
    private void RaiseForDrag()
    {
        // Every drag, on whichever card, calls this; a card already at the higher level is lifted
        // to the top value and its neighbours are put just below it.
        int restingZ = Panel.GetZIndex(this) >= DragZThreshold ? DragTopZIndex : DragRestZIndex;
        if (Parent is Panel host)
        {
            foreach (object? child in host.Children)
            {
                if (child is CornerQrCard other && !ReferenceEquals(other, this))
                    Panel.SetZIndex(other, restingZ - 1);
            }
        }
        Panel.SetZIndex(this, restingZ);
    }

    /// <summary>True when the gesture started on the card's own close [×] button.</summary>
    private bool IsCloseHit(object? source)
    {
        // Climbs the visual tree from the event's original source; a hit anywhere inside
        // CloseButton counts, so presses on the button never start a drag.
        for (DependencyObject? node = source as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, CloseButton))
                return true;
        }
        return false;
    }
}
