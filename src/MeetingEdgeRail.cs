/*
 * A collapsible rail that docks to the left or right edge of a window. A handle button shows or
 * hides a menu panel, and the menu buttons collapse the panel and raise request events for the
 * host. Vertical drags on the handle are reported as drag-delta events. Mouse, stylus and touch
 * input on the handle all go through one shared gesture state (Begin, Move, End), which tells a
 * click from a drag using a slop distance. Buttons are wired once on Loaded, and the dock-side
 * styling and labels are applied at the same time. Host code updates page labels, active marks and
 * enabled states through internal setters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CalmeFen;

public partial class MeetingEdgeRail : UserControl
{
    /// <summary>
    /// Defaults to Left. Each change re-runs ApplyDockChrome, which treats any value other than
    /// Right as Left.
    /// </summary>
    public static readonly DependencyProperty DockSideProperty = DependencyProperty.Register(nameof(DockSide), typeof(Dock), typeof(MeetingEdgeRail), new PropertyMetadata(Dock.Left, OnDockSideChanged));
    private bool _expanded;
    /// <summary>
    /// Loaded can fire more than once in WPF, for example when the control is re-parented, so this
    /// flag keeps handlers from being attached twice.
    /// </summary>
    private bool _buttonsWired;
    /// <summary>
    /// True from a handle press until the gesture ends.
    /// </summary>
    private bool _handleTracking;
    /// <summary>
    /// Becomes true once the pointer has moved vertically past the slop distance; input capture is
    /// taken at that moment.
    /// </summary>
    private bool _handleDragged;
    /// <summary>
    /// Lets only the first ending of a gesture take effect, so an up event and a lost-capture event
    /// for the same gesture cannot both end it.
    /// </summary>
    private bool _handleGestureDone;
    /// <summary>
    /// Set when a gesture has already toggled the menu or was a drag, so the Button's own Click
    /// that follows is swallowed once.
    /// </summary>
    private bool _ignoreNextHandleClick;
    /// <summary>
    /// Start and last positions are in the host window's coordinates, not the handle's.
    /// </summary>
    private Point _handleStart;
    private Point _handleLast;
    /// <summary>
    /// Devices captured when a drag starts. ReleaseHandleCaptures releases them and clears these
    /// fields.
    /// </summary>
    private StylusDevice? _capturedStylus;
    private TouchDevice? _capturedTouch;

    public Dock DockSide
    {
        get => (Dock)GetValue(DockSideProperty);
        set => SetValue(DockSideProperty, value);
    }

    internal bool IsExpanded => _expanded;

    internal event EventHandler? Expanded;
    internal event EventHandler? ShareRequested;
    internal event EventHandler? LiveViewRequested;
    internal event EventHandler? TranscriptRequested;
    internal event EventHandler? SignatureRequested;
    internal event EventHandler? PostEditRequested;
    internal event EventHandler? DeviceConfigRequested;
    internal event EventHandler? SettingsRequested;
    internal event EventHandler? AboutRequested;
    internal event EventHandler? ExitRequested;
    internal event EventHandler? PageClicked;
    internal event EventHandler<double>? VerticalDragDelta;
    internal event EventHandler? VerticalDragEnded;

    public MeetingEdgeRail()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Does nothing if already collapsed. Unlike Expand, it raises no event.
    /// </summary>
    internal void Collapse()
    {
        if (!_expanded)
        {
            return;
        }

        _expanded = false;
        if (MenuHost != null)
        {
            MenuHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Walks up from d, using visual parents for Visuals and logical parents otherwise, and returns
    /// true if it reaches this control. A null d returns false.
    /// </summary>
    internal bool ContainsElement(DependencyObject d)
    {
        while (d != null)
        {
            if (ReferenceEquals(d, this))
            {
                return true;
            }

            d = GetTreeParent(d);
        }

        return false;
    }

    internal Button HandleButtonControl => HandleButton;

    /// <summary>
    /// True only while a press is tracked and the pointer has already passed the slop distance.
    /// </summary>
    internal bool IsHandleDragActive => _handleTracking && _handleDragged;

    /// <summary>
    /// Returns the menu buttons, then the page button, with the handle last. Any null button is
    /// skipped, so the list holds at most eleven entries.
    /// </summary>
    internal IReadOnlyList<Button> GetClickButtons()
    {
        var list = new List<Button>(10);
        if (PostEditButton != null) list.Add(PostEditButton);
        if (ShareButton != null) list.Add(ShareButton);
        if (SignButton != null) list.Add(SignButton);
        if (LiveViewButton != null) list.Add(LiveViewButton);
        if (TranscriptButton != null) list.Add(TranscriptButton);
        if (DeviceConfigButton != null) list.Add(DeviceConfigButton);
        if (SettingsButton != null) list.Add(SettingsButton);
        if (AboutButton != null) list.Add(AboutButton);
        if (ExitButton != null) list.Add(ExitButton);
        if (PageButton != null) list.Add(PageButton);
        if (HandleButton != null) list.Add(HandleButton);
        return list;
    }

    /// <summary>
    /// Writes both numbers as plain ToString text, with no range check or formatting.
    /// </summary>
    internal void SetPageLabel(int current, int total)
    {
        if (PageCurrentLabel != null) PageCurrentLabel.Text = current.ToString();
        if (PageTotalLabel != null) PageTotalLabel.Text = total.ToString();
    }

    /// <summary>
    /// Marks the state through Tag: "On" when active, null when not.
    /// </summary>
    internal void SetPostEditActive(bool on)
    {
        if (PostEditButton != null) PostEditButton.Tag = on ? "On" : null;
    }

    internal void SetLiveViewActive(bool on)
    {
        if (LiveViewButton != null) LiveViewButton.Tag = on ? "On" : null;
    }

    /// <summary>
    /// Share and Transcript follow allow alone, while Sign and LiveView can stay enabled through
    /// their keep flags. For example, allow=false with keepLive=true leaves only LiveView enabled
    /// of these four buttons.
    /// </summary>
    internal void SetVerifiedCloudFeaturesEnabled(
        bool allow,
        bool keepLive = false,
        bool keepSign = false)
    {
        if (ShareButton != null) ShareButton.IsEnabled = allow;
        if (SignButton != null) SignButton.IsEnabled = allow || keepSign;
        if (LiveViewButton != null) LiveViewButton.IsEnabled = allow || keepLive;
        if (TranscriptButton != null) TranscriptButton.IsEnabled = allow;
    }

    /// <summary>
    /// Re-reads each menu label from Localizer. The page and handle buttons have no text set here.
    /// </summary>
    internal void ApplyLanguage()
    {
        if (ShareLabel != null) ShareLabel.Text = Localizer.GetString("meeting.chrome.share");
        if (LiveViewLabel != null) LiveViewLabel.Text = Localizer.GetString("meeting.edge.live_view");
        if (TranscriptLabel != null) TranscriptLabel.Text = Localizer.GetString("meeting.edge.transcript");
        if (SignLabel != null) SignLabel.Text = Localizer.GetString("meeting.edge.sign");
        if (PostEditLabel != null) PostEditLabel.Text = Localizer.GetString("meeting.edge.post_edit");
        if (DeviceConfigLabel != null) DeviceConfigLabel.Text = Localizer.GetString("meeting.edge.device_config");
        if (SettingsLabel != null) SettingsLabel.Text = Localizer.GetString("meeting.edge.settings");
        if (AboutLabel != null) AboutLabel.Text = Localizer.GetString("meeting.edge.about");
        if (ExitLabel != null) ExitLabel.Text = Localizer.GetString("meeting.edge.exit");
    }

    /// <summary>
    /// Raises Expanded only on a real change from collapsed to expanded.
    /// </summary>
    internal void Expand()
    {
        if (_expanded)
        {
            return;
        }

        _expanded = true;
        if (MenuHost != null)
        {
            MenuHost.Visibility = Visibility.Visible;
        }

        Expanded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies dock styling, wires the buttons once, then fills in the labels.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyDockChrome();
        WireButtons();
        ApplyLanguage();
    }

    /// <summary>
    /// Static property callback. It reaches the instance through d and restyles it for the new
    /// side.
    /// </summary>
    private static void OnDockSideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as MeetingEdgeRail)?.ApplyDockChrome();

    private void ApplyDockChrome()
    {
        // Top and Bottom have no layout of their own here and fall back to Left.
        var dock = DockSide == Dock.Right ? Dock.Right : Dock.Left;
        var isRight = dock == Dock.Right;

        // Corner radii: rounded on the outer side, flush on the edge side.
        var cardCorners = dock == Dock.Right
            ? new CornerRadius(14, 0, 0, 14)
            : new CornerRadius(0, 14, 14, 0);
        // Uses a radius one smaller than the card for the inner shine and shade layers.
        var innerCorners = isRight
            ? new CornerRadius(13, 0, 0, 13)
            : new CornerRadius(0, 13, 13, 0);

        if (ShadowPlate != null) ShadowPlate.CornerRadius = cardCorners;
        if (RailCard != null) RailCard.CornerRadius = cardCorners;
        if (RailShine != null) RailShine.CornerRadius = innerCorners;
        if (RailShade != null) RailShade.CornerRadius = innerCorners;
        // Docks the handle on the edge side inside its DockPanel.
        if (HandleButton != null) DockPanel.SetDock(HandleButton, dock);

        // Aligns the column, page button and root to the docked edge, so the rail stays against
        // it.
        var align = isRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        if (RailColumn != null) RailColumn.HorizontalAlignment = align;
        if (PageButton != null) PageButton.HorizontalAlignment = align;
        if (RailRoot != null) RailRoot.HorizontalAlignment = align;
    }

    private void WireButtons()
    {
        if (_buttonsWired)
        {
            return;
        }

        _buttonsWired = true;
        // The menu and page buttons go through the shared toolbar helper. The handle uses a plain
        // Click, so OnHandleClicked can check _ignoreNextHandleClick.
        BottomToolbarControl.WireButton(ShareButton, OnShareClicked);
        BottomToolbarControl.WireButton(LiveViewButton, OnLiveViewClicked);
        BottomToolbarControl.WireButton(TranscriptButton, OnTranscriptClicked);
        BottomToolbarControl.WireButton(SignButton, OnSignClicked);
        BottomToolbarControl.WireButton(PostEditButton, OnPostEditClicked);
        BottomToolbarControl.WireButton(DeviceConfigButton, OnDeviceConfigClicked);
        BottomToolbarControl.WireButton(SettingsButton, OnSettingsClicked);
        BottomToolbarControl.WireButton(AboutButton, OnAboutClicked);
        BottomToolbarControl.WireButton(ExitButton, OnExitClicked);
        BottomToolbarControl.WireButton(PageButton, OnPageClicked);
        if (HandleButton != null)
        {
            HandleButton.Click += OnHandleClicked;
        }

        WireHandleDrag();
    }

    /// <summary>
    /// Uses Preview events so the gesture logic sees presses and moves before the Button handles
    /// its own click.
    /// </summary>
    private void WireHandleDrag()
    {
        if (HandleButton == null)
        {
            return;
        }

        HandleButton.PreviewMouseLeftButtonDown += OnHandleMouseDown;
        HandleButton.PreviewMouseMove += OnHandleMouseMove;
        HandleButton.PreviewMouseLeftButtonUp += OnHandleMouseUp;
        HandleButton.LostMouseCapture += OnHandleLostMouseCapture;
        HandleButton.LostStylusCapture += OnHandleLostStylusCapture;
        HandleButton.LostTouchCapture += OnHandleLostTouchCapture;
        HandleButton.PreviewStylusDown += OnHandleStylusDown;
        HandleButton.PreviewStylusMove += OnHandleStylusMove;
        HandleButton.PreviewStylusUp += OnHandleStylusUp;
        HandleButton.PreviewTouchDown += OnHandleTouchDown;
        HandleButton.PreviewTouchMove += OnHandleTouchMove;
        HandleButton.PreviewTouchUp += OnHandleTouchUp;
    }

    /// <summary>
    /// Swallows exactly one Click after a gesture has already toggled the menu or dragged it. Any
    /// other Click toggles.
    /// </summary>
    private void OnHandleClicked(object sender, RoutedEventArgs e)
    {
        if (_ignoreNextHandleClick)
        {
            _ignoreNextHandleClick = false;
            return;
        }

        ToggleExpand();
    }

    private void ToggleExpand()
    {
        if (_expanded)
        {
            Collapse();
        }
        else
        {
            Expand();
        }
    }

    /// <summary>
    /// Unlike the menu actions, a page click leaves the menu open.
    /// </summary>
    private void OnPageClicked(object sender, RoutedEventArgs e) =>
        PageClicked?.Invoke(this, EventArgs.Empty);

    private void OnShareClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        ShareRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnLiveViewClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        LiveViewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnTranscriptClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        TranscriptRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSignClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        SignatureRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPostEditClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        PostEditRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDeviceConfigClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        DeviceConfigRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnAboutClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        AboutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnExitClicked(object sender, RoutedEventArgs e)
    {
        Collapse();
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Positions are measured against the window holding the rail. If the rail is not in a window,
    /// the handlers skip tracking.
    /// </summary>
    private IInputElement? GetHost() => Window.GetWindow(this);

    /// <summary>
    /// If a gesture is still being tracked, it is ended without toggling. All flags are then reset,
    /// including a swallow flag left over when no Click followed the last release.
    /// </summary>
    private void BeginHandleTrack(Point pos)
    {
        if (_handleTracking)
        {
            EndHandleGesture(toggleIfClick: false);
        }

        _ignoreNextHandleClick = false;
        _handleTracking = true;
        _handleDragged = false;
        _handleGestureDone = false;
        _handleStart = pos;
        _handleLast = pos;
    }

    /// <summary>
    /// Nothing happens until the vertical distance from the start exceeds the slop, and horizontal
    /// movement is ignored. For example, with a slop of 4 and a start Y of 100, a move to 103 is
    /// ignored. A move to 106 starts the drag, runs capture once, and reports a delta of 6, because
    /// _handleLast is still the start point.
    /// </summary>
    private void MoveHandleTrack(Point pos, Action capture)
    {
        if (!_handleTracking || _handleGestureDone)
        {
            return;
        }

        var slop = Toolbar.Pointer.ToolbarPointerMetrics.ClickSlopDip(Window.GetWindow(this));
        if (!_handleDragged)
        {
            if (Math.Abs(pos.Y - _handleStart.Y) <= slop)
            {
                return;
            }

            _handleDragged = true;
            capture();
        }

        var delta = pos.Y - _handleLast.Y;
        _handleLast = pos;
        // Deltas of 0.01 or less are not reported, but _handleLast still moves forward, so they
        // are not added to later deltas.
        if (Math.Abs(delta) > 0.01)
        {
            VerticalDragDelta?.Invoke(this, delta);
        }
    }

    /// <summary>
    /// toggleIfClick is true for up events and false when a new press or a lost capture ends the
    /// gesture.
    /// </summary>
    private void EndHandleGesture(bool toggleIfClick)
    {
        if (!_handleTracking || _handleGestureDone)
        {
            return;
        }

        // The flags are cleared before capture is released. Releasing mouse capture raises
        // LostMouseCapture, which calls back into this method and must find the gesture already
        // done.
        _handleGestureDone = true;
        _handleTracking = false;
        var wasDrag = _handleDragged;
        ReleaseHandleCaptures();

        // A drag never toggles. Its trailing Click is swallowed, and the host is told the drag
        // finished.
        if (wasDrag)
        {
            _ignoreNextHandleClick = true;
            VerticalDragEnded?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!toggleIfClick)
        {
            return;
        }

        // A click toggles on release. The Click the Button raises next is swallowed, so the menu
        // is toggled only once.
        _ignoreNextHandleClick = true;
        ToggleExpand();
    }

    /// <summary>
    /// Errors from releasing stylus or touch capture are ignored, and the stored device is cleared
    /// either way.
    /// </summary>
    private void ReleaseHandleCaptures()
    {
        if (HandleButton != null && HandleButton.IsMouseCaptured)
        {
            HandleButton.ReleaseMouseCapture();
        }

        if (_capturedStylus != null)
        {
            try
            {
                _capturedStylus.Capture(null);
            }
            catch
            {
            }

            _capturedStylus = null;
        }

        if (_capturedTouch != null && HandleButton != null)
        {
            try
            {
                HandleButton.ReleaseTouchCapture(_capturedTouch);
            }
            catch
            {
            }

            _capturedTouch = null;
        }
    }

    /// <summary>
    /// Mouse events promoted from a stylus carry a StylusDevice and are skipped, because the stylus
    /// handlers already track that press.
    /// </summary>
    private void OnHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.StylusDevice != null)
        {
            return;
        }

        if (GetHost() is not { } host)
        {
            return;
        }

        BeginHandleTrack(e.GetPosition(host));
    }

    private void OnHandleMouseMove(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice != null || !_handleTracking || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (GetHost() is not { } host)
        {
            return;
        }

        // The capture action runs only at the moment the drag passes the slop.
        MoveHandleTrack(e.GetPosition(host), () => HandleButton!.CaptureMouse());
    }

    private void OnHandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null)
        {
            return;
        }

        EndHandleGesture(toggleIfClick: true);
    }

    /// <summary>
    /// Before the slop is passed this code holds no capture, so a lost capture only ends a gesture
    /// that is already dragging.
    /// </summary>
    private void OnHandleLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice != null || !_handleDragged)
        {
            return;
        }

        EndHandleGesture(toggleIfClick: false);
    }

    private void OnHandleLostStylusCapture(object sender, StylusEventArgs e)
    {
        if (!_handleDragged)
        {
            return;
        }

        EndHandleGesture(toggleIfClick: false);
    }

    private void OnHandleLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (!_handleDragged)
        {
            return;
        }

        EndHandleGesture(toggleIfClick: false);
    }

    /// <summary>
    /// Starts tracking on stylus contact. The matching promoted mouse press is filtered out in
    /// OnHandleMouseDown.
    /// </summary>
    private void OnHandleStylusDown(object sender, StylusDownEventArgs e)
    {
        if (GetHost() is not { } host)
        {
            return;
        }

        BeginHandleTrack(e.GetPosition(host));
    }

    private void OnHandleStylusMove(object sender, StylusEventArgs e)
    {
        if (!_handleTracking || e.StylusDevice == null)
        {
            return;
        }

        if (GetHost() is not { } host)
        {
            return;
        }

        // Captures this stylus to the handle and remembers it, so the release can target the same
        // device.
        MoveHandleTrack(e.GetPosition(host), () =>
        {
            e.StylusDevice.Capture(HandleButton);
            _capturedStylus = e.StylusDevice;
        });
    }

    /// <summary>
    /// Stylus release ends the gesture and may toggle, just like a mouse up.
    /// </summary>
    private void OnHandleStylusUp(object sender, StylusEventArgs e) =>
        EndHandleGesture(toggleIfClick: true);

    private void OnHandleTouchDown(object sender, TouchEventArgs e)
    {
        if (GetHost() is not { } host)
        {
            return;
        }

        // Touch positions come from the touch point relative to the window, like the other
        // devices.
        BeginHandleTrack(e.GetTouchPoint(host).Position);
    }

    private void OnHandleTouchMove(object sender, TouchEventArgs e)
    {
        if (!_handleTracking)
        {
            return;
        }

        if (GetHost() is not { } host)
        {
            return;
        }

        // Captures this touch device to the handle and remembers it, so ReleaseHandleCaptures can
        // release that same device.
        MoveHandleTrack(e.GetTouchPoint(host).Position, () =>
        {
            HandleButton!.CaptureTouch(e.TouchDevice);
            _capturedTouch = e.TouchDevice;
        });
    }

    /// <summary>
    /// Touch release ends the gesture and may toggle, just like a mouse or stylus up.
    /// </summary>
    private void OnHandleTouchUp(object sender, TouchEventArgs e) =>
        EndHandleGesture(toggleIfClick: true);

    /// <summary>
    /// Elements that are not Visuals have no visual parent, so the logical parent is used for them
    /// instead.
    /// </summary>
    private static DependencyObject? GetTreeParent(DependencyObject d)
    {
        if (d is System.Windows.Media.Visual)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(d);
        }

        return LogicalTreeHelper.GetParent(d);
    }
}
