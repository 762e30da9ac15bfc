using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalmeFen.HidDevice;
using CalmeFen.HidBoardInk;
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.Share;
using CalmeFen.Undo;

namespace CalmeFen;

// The meeting window's state and the members that its other parts and the main window call.
public partial class MeetingWindow
{
    /// <summary>Phone signatures are drawn in this colour, which is how their strokes are told apart.</summary>
    private static readonly Color SignatureInkColor = Color.FromRgb(0x1F, 0x3A, 0x93);

    /// <summary>The pen colours that a pen click cycles through, the first being the default.</summary>
    private static readonly Color[] MeetingPenColors =
    {
        Colors.Black,
        Color.FromRgb(0xE5, 0x39, 0x35),
        Color.FromRgb(0x1E, 0x6F, 0xE5),
    };

    private readonly InkPageStore _meetingPages = new();
    /// <summary>Each page's projection size (DIP), by page index; 0 × 0 when none was recorded.</summary>
    private readonly List<Size> _pageProjection = new();
    /// <summary>Where each phone's signature sits on the stage, by client id.</summary>
    private readonly Dictionary<string, Rect> _signatureSlotsByClient = new(StringComparer.Ordinal);
    private readonly UndoController _postEditUndo = new();
    /// <summary>Live view packets waiting to be sent, oldest first.</summary>
    private readonly Queue<string> _liveViewOutbox = new();
    private (double w, double h) _liveViewLastGoodSize;
    private bool _bottomChromeCollapsed;
    private float _eraserRadius = 52f;
    private int _mainScreenEraserSizeThreshold = 20;
    private Color _meetingInkColor = MeetingPenColors[0];
    /// <summary>The page the signature session collects on; -1 when none runs.</summary>
    private int _signaturePageIndex = -1;
    /// <summary>The sign row's bottom at the last band measure; NaN before the first.</summary>
    private double _signatureBandBottomY = double.NaN;

    /// <summary>Raised when the surface that board contacts map onto changes size.</summary>
    internal event EventHandler? HidCanvasSizeChanged;

    public MeetingWindow()
    {
        InitializeComponent();
        Loaded += OnMeetingWindowLoaded;
        Closed += OnMeetingWindowClosed;
    }

    private void OnMeetingWindowLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnMeetingWindowLoaded;
        EnsureInk();
        WireMeetingStatusBadge();
        WirePostEditBar();
        WireSignatureMouseDrag();
        WirePagePreviewDismiss();
        WireMoreMenu();
        ApplyLanguage();
        RefreshMeetingPageLabels();
        // Queued behind the main window's own start of the meeting, so the prompt opens on the shown board.
        Dispatcher.BeginInvoke(OfferMeetingSessionRestore, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Once a window: if the last meeting left ink, asks whether to restore it. On no the snapshot
    /// stays until this session writes its own (or clears it) on leaving.
    /// </summary>
    private void OfferMeetingSessionRestore()
    {
        if (_sessionRestorePrompted || !MeetingSessionSnapshotStore.HasInk())
            return;
        _sessionRestorePrompted = true;
        if (MeetingGlassPrompt.ShowYesNo(this, Localizer.GetString("app.name"),
                Localizer.GetString("message.meeting_session_restore")) == MessageBoxResult.Yes)
            TryRestoreMeetingSessionSnapshot();
    }

    private void OnMeetingWindowClosed(object? sender, EventArgs e)
    {
        _meetingWindowClosed = true;
        _ = StopLiveViewAsync();
        StopSignatureHost();
        CloseDesktopOverlayWindow();
        UnwireMeetingStatusBadge();
        TeardownInk();
    }

    /// <summary>Wires the chrome bar and the edge rail (the "more" menu) to the meeting's actions.</summary>
    private void WireMoreMenu()
    {
        if (_moreMenuWired)
            return;
        _moreMenuWired = true;

        if (ChromeBar != null)
        {
            BottomToolbarControl.WireButton(ChromeBar.ThumbButtonControl, (_, _) => ShowMeetingPagePreview());
            BottomToolbarControl.WireButton(ChromeBar.DesktopButtonControl, (_, _) => ToggleMeetingDesktopOverlay());
            BottomToolbarControl.WireButton(ChromeBar.PostEditButtonControl, (_, _) => TogglePostMeetingEdit());
            BottomToolbarControl.WireButton(ChromeBar.LiveViewButtonControl, (_, _) => ToggleLiveView());
            BottomToolbarControl.WireButton(ChromeBar.SaveFileButtonControl, (_, _) => SaveMeetingFile());
            BottomToolbarControl.WireButton(ChromeBar.ShareButtonControl, (_, _) => ShareMeeting());
            BottomToolbarControl.WireButton(ChromeBar.MoreButtonControl, (_, _) =>
            {
                if (EdgeRail == null)
                    return;
                if (EdgeRail.IsExpanded)
                    EdgeRail.Collapse();
                else
                    EdgeRail.Expand();
            });
        }

        if (EdgeRail == null)
            return;
        EdgeRail.PageClicked += (_, _) => ShowMeetingPagePreview();
        EdgeRail.LiveViewRequested += (_, _) => ToggleLiveView();
        EdgeRail.ShareRequested += (_, _) => ShareMeeting();
        EdgeRail.TranscriptRequested += (_, _) => ExportMeetingTranscript();
        EdgeRail.SignatureRequested += (_, _) =>
        {
            if (_signatureHost?.IsSessionActive == true)
                StopSignatureHost();
            else
                StartSignature();
        };
        EdgeRail.PostEditRequested += (_, _) => TogglePostMeetingEdit();
        EdgeRail.DeviceConfigRequested += (_, _) => DeviceConfigRequested?.Invoke(this, EventArgs.Empty);
        EdgeRail.SettingsRequested += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        EdgeRail.AboutRequested += (_, _) => AboutRequested?.Invoke(this, EventArgs.Empty);
        EdgeRail.ExitRequested += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
        // The rail's remembered place is a fraction of the room it can move in (0 top, 1 bottom).
        EdgeRail.VerticalAlignment = VerticalAlignment.Top;
        double Room() => Math.Max(0, ActualHeight - EdgeRail.ActualHeight);
        Dispatcher.BeginInvoke(
            () => EdgeRail.Margin = new Thickness(0, Room() * MeetingEdgeRailLayoutStore.LoadY(), 0, 0),
            System.Windows.Threading.DispatcherPriority.Loaded);
        EdgeRail.VerticalDragDelta += (_, dy) =>
            EdgeRail.Margin = new Thickness(0, Math.Clamp(EdgeRail.Margin.Top + dy, 0, Room()), 0, 0);
        EdgeRail.VerticalDragEnded += (_, _) =>
            MeetingEdgeRailLayoutStore.SaveY(Room() > 0 ? EdgeRail.Margin.Top / Room() : MeetingEdgeRailLayoutStore.DefaultY);
    }

    internal void ApplyLanguage()
    {
        ChromeBar?.ApplyLanguage();
        PostEditBar?.ApplyLanguage();
        EdgeRail?.ApplyLanguage();
        RefreshPageHintTextForLanguage();
        UpdateMeetingStatusBadge();
    }

    internal void SetShareOptions(ShareMode mode, string shareFolderPath)
    {
        _shareMode = mode;
        _shareFolderPath = shareFolderPath;
    }

    private string _shareFolderPath = string.Empty;

    /// <summary>The pen LED follows the board from now on (see PushMeetingPenLedToBoard).</summary>
    internal void ArmPenLedFollow()
    {
        _penLedFollowArmed = true;
        PushMeetingPenLedToBoard();
    }

    /// <summary>
    /// Sets the board pen's lamp to the meeting pen colour (steady lamps 1, 2, 3 for the colours in
    /// order) and keeps it as the follow value for boards that connect later.
    /// </summary>
    private void PushMeetingPenLedToBoard()
    {
        if (!_penLedFollowArmed)
            return;
        var lamp = (byte)(_meetingPenColorIndex + 1);
        DeviceManager.Instance.SetMeetingPenLedFollow(lamp);
        DeviceManager.Instance.TrySetPenLed(lamp);
    }

    // ── HID sink ──

    /// <summary>The canvas that board contacts land on: the desktop overlay's while it is shown.</summary>
    internal InkCanvas? HidInkCanvas =>
        _meetingDesktopOverlay && _desktopOverlayWindow != null ? _desktopOverlayWindow.InkCanvas : MeetingInkCanvas;

    internal bool TryGetHidCanvasSize(out double width, out double height)
    {
        if (_meetingDesktopOverlay && _desktopOverlayWindow != null)
        {
            width = _desktopOverlayWindow.InkCanvas.ActualWidth;
            height = _desktopOverlayWindow.InkCanvas.ActualHeight;
            return width >= 1 && height >= 1;
        }
        return TryGetHidProjectionSize(out width, out height);
    }

    /// <summary>The stroke adapter of <see cref="HidInkCanvas"/>.</summary>
    internal InkCanvasStrokeAdapter? HidInkAdapter =>
        _meetingDesktopOverlay && _desktopOverlayWindow != null ? _desktopOverlayWindow.HidInkAdapter : _inkAdapter;

    /// <summary>The wet-ink plug-in of <see cref="HidInkCanvas"/>.</summary>
    internal XsWetInkStylusPlugIn? HidWetInkPlugIn =>
        _meetingDesktopOverlay && _desktopOverlayWindow != null ? _desktopOverlayWindow.HidWetInkPlugIn : _wetInkPlugIn;

    /// <summary>True while the window is open and shown and the board's canvas has its ink set up.</summary>
    internal bool IsHidInkReady => !_meetingWindowClosed && IsVisible && HidInkAdapter != null;

    /// <summary>A board eraser's preview, shown as the meeting canvas's own eraser shows it.</summary>
    internal void ShowHidEraserPreview(InkEraserPreviewInfo info)
    {
        if (_meetingDesktopOverlay && _desktopOverlayWindow != null)
            _desktopOverlayWindow.ShowHidEraserPreview(info);
        else
            InkAdapter_EraserPreviewChanged(this, info);
    }

    internal void HideHidEraserPreview()
    {
        _desktopOverlayWindow?.HideHidEraserPreview();
        InkAdapter_EraserPreviewEnded(this, EventArgs.Empty);
    }

    private void RaiseHidCanvasSizeChanged() => HidCanvasSizeChanged?.Invoke(this, EventArgs.Empty);

    // ── Board glasses ──

    /// <summary>A board's content rect on the canvas, and inside its glass frame the rect its ink lands in.</summary>
    internal readonly record struct BoardGlassLayout(Rect Letterbox, Rect Writing);

    /// <summary>
    /// Each board's letterbox is its content rect within the canvas; its writing rect is the
    /// letterbox less the glass frame (zero-sized where the frame leaves no room).
    /// </summary>
    internal static List<BoardGlassLayout> LayoutBoardGlasses(IReadOnlyList<Rect> holes, double canvasW, double canvasH)
    {
        var canvas = new Rect(0, 0, Math.Max(0, canvasW), Math.Max(0, canvasH));
        var layouts = new List<BoardGlassLayout>(holes.Count);
        foreach (var hole in holes)
        {
            var letterbox = Rect.Intersect(hole, canvas);
            if (letterbox.IsEmpty || letterbox.Width < 1 || letterbox.Height < 1)
                continue;
            var writing = new Rect(
                letterbox.X + GlassFrameLeft,
                letterbox.Y + GlassFrameTop,
                Math.Max(0, letterbox.Width - GlassFrameLeft - GlassFrameRight),
                Math.Max(0, letterbox.Height - GlassFrameTop - GlassFrameBottom));
            layouts.Add(new BoardGlassLayout(letterbox, writing));
        }
        return layouts;
    }

    /// <summary>Lays the glass over the projected canvas, cut open at each board's writing rect.</summary>
    internal void ShowBoardGlasses(double canvasW, double canvasH, IReadOnlyList<Rect> holes)
    {
        if (BoardGlass == null)
            return;
        Geometry glass = new RectangleGeometry(new Rect(0, 0, canvasW, canvasH));
        foreach (var layout in LayoutBoardGlasses(holes, canvasW, canvasH))
        {
            if (layout.Writing.Width >= 1 && layout.Writing.Height >= 1)
                glass = Geometry.Combine(glass, new RectangleGeometry(layout.Writing), GeometryCombineMode.Exclude, null);
        }
        glass.Freeze();
        BoardGlass.Clip = glass;
        BoardGlass.Visibility = Visibility.Visible;
    }

    internal void ClearBoardGlasses()
    {
        if (BoardGlass == null)
            return;
        BoardGlass.Visibility = Visibility.Collapsed;
        BoardGlass.Clip = null;
    }

    /// <summary>The main window's verified-device state; sharing (the live view) starts only while it holds.</summary>
    internal void SyncVerifiedTouchCapability(bool allowSystemTouch) => _allowSystemTouch = allowSystemTouch;

    /// <summary>Stops the LAN host that serves the meeting's shared file, at app exit.</summary>
    internal void StopShareLanHost() => _shareFlow?.StopLanHost();

    /// <summary>Closes the window for good when the app exits or the meeting could not start.</summary>
    internal void CloseForAppExit()
    {
        _closeForAppExit = true;
        Close();
    }

    /// <summary>
    /// Any other close (Alt+F4, the taskbar) is the window chrome's: it exits the app the way the
    /// edge rail's Exit does, rather than leave the classroom parked off screen behind a closed
    /// meeting.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeForAppExit || _exitFromChromeClose)
            return;
        e.Cancel = true;
        _exitFromChromeClose = true;
        // Posted, so the exit closes this window only after this cancelled close has unwound.
        Dispatcher.BeginInvoke(() => ExitRequested?.Invoke(this, EventArgs.Empty));
    }

    internal void ShowHidEraserHull(IReadOnlyList<Point> inkPoints) => UpdateEraserHullVisual(inkPoints);

    internal void HideHidEraserHull() => CollapseEraserHullVisual();

    internal void ShowHidEraserFitRect(IReadOnlyList<Point> inkPoints) => UpdateEraserFitRectVisual(inkPoints);

    internal void HideHidEraserFitRect() => CollapseEraserFitRectVisual();

    /// <summary>Puts the arrow cursor and the eraser previews back after another window had the pointer.</summary>
    internal void RestoreMeetingPointerChrome()
    {
        CollapseEraserPreviewVisuals();
        ApplyInkCursor(Cursors.Arrow);
    }

    /// <summary>A board's shortcut key during the meeting; false when the meeting has no such action.</summary>
    internal bool TryExecuteHidShortcut(HidShortcutAction action, int deviceIndex)
    {
        switch (action)
        {
            case HidShortcutAction.PrevPage:
                GoToPreviousMeetingPage();
                return true;
            case HidShortcutAction.NextPage:
                GoToNextMeetingPage();
                return true;
            case HidShortcutAction.SaveDevicePage:
                SaveMeetingPageAndStartNew();
                return true;
            case HidShortcutAction.Desktop:
                ToggleMeetingDesktopOverlay();
                return true;
            case HidShortcutAction.Share:
                ShareMeeting();
                return true;
            case HidShortcutAction.ClearDeviceOnPage1:
                ClearMeetingPageInk();
                return true;
            case HidShortcutAction.PenWhite:
            case HidShortcutAction.PenRed:
            case HidShortcutAction.PenBlue:
                SetMeetingPenColorIndex(action == HidShortcutAction.PenRed ? 1 : action == HidShortcutAction.PenBlue ? 2 : 0);
                return true;
            default:
                return false;
        }
    }

    // ── Pen ──

    /// <summary>The pen width scaled with the canvas, as the eraser radius is (FHD logical space).</summary>
    private double GetEffectiveMeetingPenWidth()
    {
        if (MeetingInkCanvas == null || MeetingInkCanvas.ActualWidth < 1 || MeetingInkCanvas.ActualHeight < 1)
            return MeetingInkWidth;
        return MeetingInkWidth * InkLayoutScale.GetScaleVsFhd(MeetingInkCanvas.ActualWidth, MeetingInkCanvas.ActualHeight);
    }

    private void ApplyMeetingPenStyle()
    {
        var width = GetEffectiveMeetingPenWidth();
        if (MeetingInkCanvas != null)
            MeetingInkCanvas.DefaultDrawingAttributes = InkPenDrawingAttributes.CreatePen(width, _meetingInkColor);
        _inkAdapter?.ApplyPen(width, _meetingInkColor);
        if (_meetingDesktopOverlay)
            _desktopOverlayWindow?.ApplyPen(_meetingInkColor, width);
        PostEditBar?.SetPenIconColor(_meetingInkColor);
    }

    private void CycleMeetingPenColor() => SetMeetingPenColorIndex(_meetingPenColorIndex + 1);

    private void SetMeetingPenColorIndex(int index)
    {
        _meetingPenColorIndex = ((index % MeetingPenColors.Length) + MeetingPenColors.Length) % MeetingPenColors.Length;
        _meetingInkColor = MeetingPenColors[_meetingPenColorIndex];
        ApplyMeetingPenStyle();
        PushMeetingPenLedToBoard();
    }

    // ── More menu (the edge rail) ──

    internal void CloseMoreMenu() => EdgeRail?.Collapse();

    private void SetMoreMenuPostEditActive(bool on) => EdgeRail?.SetPostEditActive(on);

    /// <summary>Share, transcript and the rest of the cloud features need a verified board; a running live view or signature stays usable.</summary>
    private void UpdateVerifiedDependentUI()
    {
        EdgeRail?.SetVerifiedCloudFeaturesEnabled(
            DeviceManager.Instance.VerifiedDeviceCount > 0,
            keepLive: IsLiveViewActive,
            keepSign: _signatureHost?.IsSessionActive == true);
        EdgeRail?.SetLiveViewActive(IsLiveViewActive);
    }

    /// <summary>A progress window for starting a host, owned by this window; canClose gates closing, onCancel runs on a user close.</summary>
    private Window CreateStartingProgress(string title, Func<bool> canClose, Action onCancel)
        => ShareDialogChrome.CreateShareProgressWindow(this, title, canClose, onCancel, null);

    // ── Signatures ──

    /// <summary>Starts collecting phone signatures on the current page (LAN or cloud, as the share mode says).</summary>
    private async void StartSignature()
    {
        if (_signatureStarting || _signatureHost?.IsSessionActive == true)
            return;
        _signatureStarting = true;
        try
        {
            EnsureLiveMeetingPageVisible();
            PersistCurrentMeetingPage(true);
            _signaturePageIndex = CurrentMeetingPageIndex;
            if (_shareMode == ShareMode.Lan)
            {
                var lan = new LanSignatureHost();
                AttachSignatureHost(lan);
                ShowSignatureQrBadge(lan.Start());
            }
            else
            {
                var wan = new WanSignatureHost();
                AttachSignatureHost(wan);
                ShowSignatureQrBadge(await wan.StartAsync(ShareServiceConfig.BaseUrl).ConfigureAwait(true));
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Sign: start", ex);
            StopSignatureHost();
            MeetingGlassPrompt.ShowOk(
                this,
                Localizer.GetString("sign.title"),
                Localizer.GetString(ex is NoLanNetworkException ? "message.share_lan_fail" : "message.start_fail"));
        }
        finally
        {
            _signatureStarting = false;
        }
    }

    private void StopSignatureHost()
    {
        var host = _signatureHost;
        _signatureHost = null;
        _signatureQrShowing = false;
        if (host != null)
        {
            host.SignatureRequestReceived -= OnSignatureRequestReceived;
            if (host is WanSignatureHost wan)
                wan.SessionEnded -= OnWanSignatureSessionEnded;
            try { host.Dispose(); } catch (Exception ex) { CrashLogger.LogException("Sign: stop", ex); }
        }
        if (SignatureQrCard != null)
            SignatureQrCard.Visibility = Visibility.Collapsed;
        UpdateSignatureStage();
        UpdateVerifiedDependentUI();
    }

    /// <summary>True when the LAN signing page points at an address this machine no longer has as its LAN address.</summary>
    private bool SignatureLanAddressStale()
    {
        if (_signatureHost is not LanSignatureHost lan)
            return false;
        var ip = LanNetworkUtil.GetPrimaryLanIpv4();
        return !string.IsNullOrEmpty(ip) && !lan.IsBoundToIpv4(ip);
    }

    /// <summary>The share QR card keeps its corner above the sign row when a band is shown, else the default corner.</summary>
    private void PlaceShareQrCards()
    {
        if (ShareQrCard == null || ShareQrCard.IsUserPlaced)
            return;
        var bottom = TryMeasureSignatureBand(out var band) && SignatureRule?.Visibility == Visibility.Visible
            ? band.QrBottomMargin
            : SignatureEdgeMargin;
        PinCornerQr(ShareQrCard, bottom);
    }

    // ── Pointer helpers ──

    /// <summary>The press position in window coordinates, for mouse, stylus and touch.</summary>
    private bool TryGetPreviewPosition(RoutedEventArgs e, out Point pos)
    {
        switch (e)
        {
            case TouchEventArgs t:
                pos = t.GetTouchPoint(this).Position;
                return true;
            case StylusEventArgs s:
                pos = s.GetPosition(this);
                return true;
            case MouseEventArgs m:
                pos = m.GetPosition(this);
                return true;
            default:
                pos = default;
                return false;
        }
    }

    /// <summary>A press that lands on the ink surface (not on the chrome, the rail or the page preview).</summary>
    private bool AllowsMeetingInkAt(Point posInWindow)
    {
        if (IsPointOverPagePreview(posInWindow))
            return false;
        foreach (FrameworkElement chrome in new FrameworkElement?[] { BottomChromeSlideHost, TopChromeHost, EdgeRail })
        {
            if (chrome is not { IsVisible: true } || chrome.ActualWidth < 1)
                continue;
            var topLeft = chrome.TranslatePoint(new Point(0, 0), this);
            if (new Rect(topLeft, chrome.RenderSize).Contains(posInWindow))
                return false;
        }
        return true;
    }

    private bool IsPostEditEraserSizeFlyoutHit(DependencyObject source)
        => PostEditEraserSizeFlyout != null && (ReferenceEquals(source, PostEditEraserSizeFlyout) || PostEditEraserSizeFlyout.IsAncestorOf(source));

    private bool IsPointOnPostEditEraserSizeFlyout(Point posInWindow)
    {
        if (PostEditEraserSizeFlyout is not { IsVisible: true })
            return false;
        var topLeft = PostEditEraserSizeFlyout.TranslatePoint(new Point(0, 0), this);
        return new Rect(topLeft, PostEditEraserSizeFlyout.RenderSize).Contains(posInWindow);
    }

    // ── Explain panes ──

    /// <summary>The room the explain panes keep clear: the top chrome above, the bottom chrome below (56 and 96 at least).</summary>
    internal void GetExplainSafeVerticalInsets(out double top, out double bottom)
    {
        top = Math.Max(56, GetTopChromeInset() + 8);
        bottom = !_bottomChromeCollapsed && BottomChromeSlideHost is { IsVisible: true, ActualHeight: > 1 } host
            ? Math.Max(96, host.ActualHeight + host.Margin.Bottom + 8)
            : 96;
    }

    /// <summary>As <see cref="GetExplainSafeVerticalInsets"/>, and the edge rail on the left (56 at least on each side).</summary>
    internal void GetExplainSafeInsets(out double left, out double top, out double right, out double bottom)
    {
        GetExplainSafeVerticalInsets(out top, out bottom);
        left = EdgeRail is { IsVisible: true, ActualWidth: > 1 } rail ? Math.Max(56, rail.ActualWidth + 8) : 56;
        right = 56;
    }

    // ── Rendering ──

    /// <summary>Draws the strokes of a canvas cw × ch, on white, into a bitmap destW × destH.</summary>
    private static BitmapSource? RenderMeetingStrokesToBitmap(IReadOnlyList<Stroke> strokes, double cw, double ch, double destW, double destH)
    {
        if (cw < 1 || ch < 1 || destW < 1 || destH < 1)
            return null;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, destW, destH));
            dc.PushTransform(new ScaleTransform(destW / cw, destH / ch));
            foreach (var s in strokes)
                s.Draw(dc);
            dc.Pop();
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(destW), (int)Math.Ceiling(destH), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
