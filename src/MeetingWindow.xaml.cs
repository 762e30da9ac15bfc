/*
 * Drives two pieces of the meeting window: the slide of the docked bottom chrome bar and the
 * switch into a desktop overlay mode in which the meeting window is minimized. Each chrome slide
 * is tagged with a generation number, so only the newest animation's completion restores hit
 * testing, re-aligns signature strokes and slots with the bar's new position, and re-expands the
 * bar if post-meeting edit needs it. Entering desktop mode closes transient meeting UI, saves the
 * page, and shows a separate overlay window only when cloud-board annotation is on. It then
 * minimizes and arms a settle timer that waits for mouse buttons to be released before the overlay
 * lets the mouse pass through. Leaving destroys the overlay, restores the window maximized and
 * forces it to the foreground through Win32 thread-input attachment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalmeFen.Ink;
using CalmeFen.Share;

namespace CalmeFen
{
    /// <summary>
    /// In-meeting whiteboard with a docked glass chrome bar.
    /// </summary>
    public partial class MeetingWindow : Window
    {
        /// <summary>
        /// Length of one chrome slide in milliseconds, used for both collapsing and expanding.
        /// </summary>
        private const double BottomChromeSlideMs = 200;
        /// <summary>
        /// True from the start of a slide until the newest slide completes; lets a repeated request
        /// for the same state restart the animation instead of being ignored.
        /// </summary>
        private bool _bottomChromeAnimating;
        /// <summary>
        /// Re-entrancy guard for ExpandBottomChromeForPostEdit, which calls
        /// SetBottomChromeCollapsed, whose completion can call it again.
        /// </summary>
        private bool _expandingBottomChrome;
        /// <summary>
        /// Bumped when a slide starts and again when it completes; a Completed handler whose
        /// captured value no longer matches belongs to a superseded slide and does nothing.
        /// </summary>
        private int _bottomChromeSlideGeneration;

        /// <summary>
        /// Virtual-key codes for the left and right mouse buttons, polled through GetAsyncKeyState
        /// while the desktop overlay settles.
        /// </summary>
        private const int VkLButton = 0x01;
        private const int VkRButton = 0x02;

        /// <summary>
        /// High bit 0x8000 of the result is set while the key is physically down, regardless of
        /// which window has focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The imports below are combined by BringMeetingWindowToForeground to let this window take
        /// the foreground from another thread.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll", EntryPoint = "ShowCursor")]
        private static extern int NativeShowCursor(bool bShow);

        /// <summary>
        /// True for the whole time the meeting sits minimized in desktop mode, whether or not an
        /// overlay window exists.
        /// </summary>
        private bool _meetingDesktopOverlay;
        /// <summary>
        /// Set while entering or leaving desktop mode; blocks the toggle and the host state
        /// handler. After a successful entry it stays set until the settle timer finishes.
        /// </summary>
        private bool _enteringDesktopOverlayTransition;
        /// <summary>
        /// When false, entering desktop mode only minimizes the meeting window and creates no
        /// overlay.
        /// </summary>
        private bool _cloudBoardAnnotationEnabled;
        private MeetingDesktopOverlayWindow? _desktopOverlayWindow;
        /// <summary>
        /// Polls every 80 ms after entry until the mouse is released; null when no settle is
        /// pending.
        /// </summary>
        private DispatcherTimer? _desktopOverlaySettleTimer;
        /// <summary>
        /// True only while DestroyDesktopOverlayWindow is inside overlay.Close(), so the Closed
        /// handler does not start a second leave.
        /// </summary>
        private bool _destroyingDesktopOverlay;

        private bool _moreMenuWired;
        private volatile bool _penLedFollowArmed;

        /// <summary>
        /// Thickness of the glass frame around the board (DIP).
        /// </summary>
        internal const double GlassFrameLeft = 5;
        internal const double GlassFrameTop = 4;
        internal const double GlassFrameRight = 7;
        internal const double GlassFrameBottom = 9;

        private int _meetingPenColorIndex;

        /// <summary>
        /// Pen ink thickness: 3 DIP.
        /// </summary>
        private const float MeetingInkWidth = 3f;

        private bool _inkMouseArrowHookRegistered;
        private InkCanvasStrokeAdapter? _inkAdapter;
        private FloatingLineVisualHost? _wetPreviewHost;
        private InkPreviewDispatcherManager? _wetInkPreviewDispatcher;
        private XsWetInkStylusPlugIn? _wetInkPlugIn;
        private DryLiveVisualHostElement? _dryLiveHost;
        private bool _wetInkInitialized;
        private bool _inkStrokeScaleHooked;
        private double _inkStrokeScaleLastCanvasW;
        private double _inkStrokeScaleLastCanvasH;

        /// <summary>
        /// How long the Clear button waits for the second tap before disarming.
        /// </summary>
        private const double ClearConfirmMs = 5000;
        /// <summary>
        /// Armed by the first Clear tap; entering desktop mode disarms it through
        /// CancelClearConfirm.
        /// </summary>
        private bool _clearConfirmArmed;
        private DispatcherTimer? _clearConfirmTimer;

        private string? _pageHintTransientKey;

        /// <summary>Format args paired with <see cref="_pageHintTransientKey"/>.</summary>
        private object[]? _pageHintFormatArgs;

        private DispatcherTimer? _pageHintTimer;

        private ILiveStrokeHost? _liveViewHost;

        private Window? _liveViewQrWindow;
        private Point? _liveViewQrAt;
        private bool _liveViewQrKeepPlace;
        private TextBlock? _liveViewCountLabel;
        private int _liveViewViewerCount;
        private StrokeCollection? _liveViewHookedStrokes;
        private bool _liveViewStarting;
        private bool _liveViewSuppressStrokeHook;
        private bool _liveViewSnapshotBusy;
        private bool _liveViewSnapshotNeeded;
        private bool _liveViewSending;
        private bool _liveViewEraserHold;
        private bool _liveViewEraserDirty;
        private DispatcherTimer? _liveViewSnapshotTimer;

        /// <summary>
        /// Upper bound on the number of meeting pages.
        /// </summary>
        private const int MaxMeetingPages = 50;
        private const double PagePreviewAutoHideMs = 4000;

        private MeetingPagePreviewWindow? _pagePreview;
        private PageCollectFlyer? _pageCollect;
        private DispatcherTimer? _pagePreviewAutoHide;
        private bool _pagePreviewPinned;
        private bool _pagePreviewDismissWired;

        private bool _postMeetingEditActive;
        private bool _postEditBarWired;
        private long _postEditToggleTick64;

        private const double PostEditEraserFlyoutGapDip = 8;
        private bool _postEditEraserSizeSliderReady;
        private bool _postEditEraserFlyoutWired;

        private enum PostEditSliderPointerKind
        {
            None,
            Track,
            Thumb,
            Mouse,
            Stylus,
            Touch
        }

        private PostEditSliderPointerKind _postEditSliderPointer = PostEditSliderPointerKind.None;
        private double _postEditSliderLastTrackX;
        private double _postEditSliderThumbX;

        private ShareFlowCoordinator? _shareFlow;
        private ShareMode _shareMode = ShareMode.Cloud;
        private bool _meetingSaveInProgress;
        private DispatcherFrame? _shareQrFrame;
        private bool _shareQrCloseWired;
        private Action? _shortcutAfterDesktopReturn;
        private DispatcherTimer? _shortcutAfterReturnTimer;

        /// <summary>Width of one signature slot (DIP).</summary>
        private const double SignatureSlotWidth = 220;

        /// <summary>Height of one signature slot (DIP).</summary>
        private const double SignatureSlotHeight = 72;

        /// <summary>Spacing between slots inside one row (DIP).</summary>
        private const double SignatureSlotGap = 12;

        /// <summary>Gap between the overlay edge and the first/last signature slot (DIP).</summary>
        private const double SignatureSlotMargin = 16;

        /// <summary>Vertical distance between the chrome's top edge and the lowest row of signature slots (DIP).</summary>
        private const double SignatureChromeGap = 12;

        private const double SignatureEdgeMargin = 28;
        private const double SignatureRuleHeight = 36;
        private const double SignatureRuleGap = 8;

        /// <summary>Width of the self-signature QR card (DIP).</summary>
        private const double SignatureQrCardWidth = 192;

        /// <summary>Extra allowance around every glyph bounding box for the hit test.</summary>
        private const double SignatureHitPad = 20;

        /// <summary>How far a canvas press may travel before it stops being a click (DIP).</summary>
        private const double SignatureClickSlopDip = 8;

        private bool _signatureMouseHookRegistered;

        /// <summary>
        /// Client ID of the signature whose delete menu is currently shown;
        /// null while no menu is up.
        /// </summary>
        private string? _signatureMenuClientId;

        /// <summary>Auto-hide timer for the delete menu.</summary>
        private DispatcherTimer? _signatureDeleteMenuTimer;

        private bool _signatureDragActive;
        private bool _signatureDragMoved;
        private Point _signatureDragOrigin;
        private string? _signatureDragClientId;
        private List<Stroke>? _signatureDragStrokes;
        private Point _signatureDragLast;

        private double _signatureDragAccumX;
        private double _signatureDragAccumY;

        private ISignatureInkHost? _signatureHost;
        private DispatcherTimer? _signatureToastTimer;

        private bool _signatureQrShowing;
        private bool _signatureStarting;
        private bool _signatureLanRestart;
        private bool _signatureRowNeedsReflow;
        private bool _projectionSyncing;
        private bool _statusBadgeHooked;

        /// <summary>
        /// The last value that reached the hardware LED, or -1 if no write has
        /// landed yet.
        /// </summary>
        private int _meetingPenLedSyncedVerified = -1;

        private bool _transcriptExportInProgress;
        private bool _allowSystemTouch;

        private bool _closeForAppExit;
        private bool _exitFromChromeClose;
        internal event EventHandler? DeviceConfigRequested;
        internal event EventHandler? SettingsRequested;
        internal event EventHandler? AboutRequested;
        internal event EventHandler? ExitRequested;
        private bool _sessionRestorePrompted;
        private bool _meetingWindowClosed;
        private ToolbarInputHitResolver _meetingInputHit;

        /// <summary>
        /// Read-only view of the desktop-mode flag for other windows.
        /// </summary>
        internal bool IsMeetingDesktopOverlay => _meetingDesktopOverlay;

        /// <summary>
        /// Raised after desktop mode is entered or left and after the overlay is created or
        /// destroyed by a sync, so listeners can follow where desktop ink goes.
        /// </summary>
        internal event EventHandler? DesktopOverlaySinkChanged;

        /// <summary>
        /// Starts a 200 ms quadratic ease-in-out slide of the chrome's Y translation to the hide
        /// distance (collapse) or to 0 (expand); the settled state is applied in
        /// OnBottomChromeSlideCompleted.
        /// </summary>
        private void SetBottomChromeCollapsed(bool collapsed)
        {
            if (BottomChromeSlideHost == null || BottomChromeSlide == null)
                return;
            // Already at the target and idle means nothing to do; during a slide the same target
            // restarts from the current position.
            if (_bottomChromeCollapsed == collapsed && !_bottomChromeAnimating)
                return;

            // The signature drag, delete menu and eraser-size flyout are closed first so none
            // stays open while the bar moves.
            EndSignatureMouseDrag(true);
            HideSignatureDeleteMenu();
            SetPostEditEraserSizeFlyoutOpen(false);

            _bottomChromeCollapsed = collapsed;
            _bottomChromeAnimating = true;
            int generation = ++_bottomChromeSlideGeneration;

            // Input to the bar is cut at once when collapsing; when expanding it stays as it was
            // until the slide completes.
            if (collapsed)
                BottomChromeSlideHost.IsHitTestVisible = false;

            double hideDistance = BottomChromeHideDistance();
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var slide = new DoubleAnimation
            {
                To = collapsed ? hideDistance : 0,
                Duration = TimeSpan.FromMilliseconds(BottomChromeSlideMs),
                EasingFunction = ease
            };
            // The generation is captured here so a later slide can invalidate this handler.
            slide.Completed += (_, _) => OnBottomChromeSlideCompleted(generation);
            BottomChromeSlide.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        /// <summary>
        /// Applies the settled chrome state, but only for the newest slide.
        /// </summary>
        private void OnBottomChromeSlideCompleted(int generation)
        {
            if (generation != _bottomChromeSlideGeneration)
                return;

            // Bumped again so a second Completed for the same generation cannot run this twice.
            _bottomChromeSlideGeneration++;
            _bottomChromeAnimating = false;

            if (BottomChromeSlideHost != null)
                BottomChromeSlideHost.IsHitTestVisible = !_bottomChromeCollapsed;

            // The post-edit bar is hidden only once fully collapsed, and kept while post-meeting
            // edit is active.
            if (_bottomChromeCollapsed && !_postMeetingEditActive && PostEditBar != null)
                PostEditBar.Visibility = Visibility.Collapsed;

            // A NaN baseline means no band position has been recorded yet, so nothing is shifted.
            // Example: the bottom row moves from 840 to 900, dy = 60, and every signature moves 60
            // DIP down; moves of 0.5 DIP or less are ignored, but the baseline is still updated.
            if (TryMeasureSignatureBand(out var band) && !double.IsNaN(_signatureBandBottomY))
            {
                double dy = band.BottomRowY - _signatureBandBottomY;
                if (Math.Abs(dy) > 0.5)
                    ShiftSignaturesForChrome(dy);
                _signatureBandBottomY = band.BottomRowY;
            }

            UpdateSignatureStage();

            // Post-meeting edit needs the bar on screen, so a collapse that finishes during it is
            // immediately reversed.
            if (_postMeetingEditActive && _bottomChromeCollapsed)
                ExpandBottomChromeForPostEdit();
        }

        /// <summary>
        /// Puts the collapsed chrome at its hidden offset without animation; does nothing unless it
        /// is logically collapsed and idle.
        /// </summary>
        private void SnapBottomChromeHidden()
        {
            if (!_bottomChromeCollapsed || _bottomChromeAnimating)
                return;
            if (BottomChromeSlideHost == null || BottomChromeSlide == null)
                return;

            // An unmeasured host would yield the 66 DIP fallback distance, so the snap waits for
            // the first real size; removing before adding keeps a single subscription.
            if (BottomChromeSlideHost.ActualHeight < 1)
            {
                BottomChromeSlideHost.SizeChanged -= OnBottomChromeHostSizedForStartupHide;
                BottomChromeSlideHost.SizeChanged += OnBottomChromeHostSizedForStartupHide;
                return;
            }

            BottomChromeSlideHost.SizeChanged -= OnBottomChromeHostSizedForStartupHide;
            // Clearing the animation is needed before setting Y, otherwise a held animation value
            // would override the local value.
            BottomChromeSlide.BeginAnimation(TranslateTransform.YProperty, null);
            BottomChromeSlide.Y = BottomChromeHideDistance();
            BottomChromeSlideHost.IsHitTestVisible = false;
            UpdateSignatureStage();
        }

        /// <summary>
        /// One-shot: ignores zero-height sizes, then unsubscribes and retries the snap.
        /// </summary>
        private void OnBottomChromeHostSizedForStartupHide(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Height < 1)
                return;
            if (sender is FrameworkElement host)
                host.SizeChanged -= OnBottomChromeHostSizedForStartupHide;
            SnapBottomChromeHidden();
        }

        /// <summary>
        /// Treats the post-edit bar as visible during an expanding slide. Otherwise it is off
        /// screen when the elements are missing, the chrome is collapsed, or Y is more than 1 DIP
        /// below its shown position.
        /// </summary>
        private bool IsPostEditBarOffScreen()
        {
            if (BottomChromeSlideHost == null || BottomChromeSlide == null)
                return true;
            if (_bottomChromeAnimating && !_bottomChromeCollapsed)
                return false;
            return _bottomChromeCollapsed || BottomChromeSlide.Y > 1;
        }

        private void OnBottomChromeHostSizedForPostEditExpand(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Height < 1)
                return;
            if (sender is FrameworkElement host)
                host.SizeChanged -= OnBottomChromeHostSizedForPostEditExpand;
            ExpandBottomChromeForPostEdit();
        }

        /// <summary>
        /// Brings the chrome into view for post-meeting edit, always by an animated slide from the
        /// fully hidden position.
        /// </summary>
        private void ExpandBottomChromeForPostEdit()
        {
            if (_expandingBottomChrome || !_postMeetingEditActive)
                return;
            if (BottomChromeSlideHost == null || BottomChromeSlide == null)
                return;

            _expandingBottomChrome = true;
            try
            {
                // Forces a layout pass so ActualHeight is current before it is tested.
                BottomChromeSlideHost.UpdateLayout();
                if (BottomChromeSlideHost.ActualHeight < 1)
                {
                    BottomChromeSlideHost.SizeChanged -= OnBottomChromeHostSizedForPostEditExpand;
                    BottomChromeSlideHost.SizeChanged += OnBottomChromeHostSizedForPostEditExpand;
                    return;
                }

                BottomChromeSlideHost.SizeChanged -= OnBottomChromeHostSizedForPostEditExpand;
                // During a slide this returns; if that slide ends collapsed, its completion calls
                // back here.
                if (_bottomChromeAnimating)
                    return;

                // Already shown and in place: only input needs turning back on.
                if (!_bottomChromeCollapsed && BottomChromeSlide.Y <= 1)
                {
                    BottomChromeSlideHost.IsHitTestVisible = true;
                    return;
                }

                // Jumps to the hidden offset and marks the chrome collapsed so the call below does
                // not take the early return and slides up from the bottom.
                BottomChromeSlideHost.IsHitTestVisible = false;
                BottomChromeSlide.BeginAnimation(TranslateTransform.YProperty, null);
                BottomChromeSlide.Y = BottomChromeHideDistance();
                if (!_bottomChromeCollapsed)
                    _bottomChromeCollapsed = true;
                SetBottomChromeCollapsed(false);
            }
            finally
            {
                _expandingBottomChrome = false;
            }
        }

        /// <summary>
        /// Hide offset is the host height plus 14 DIP, so the bar clears the edge. Example: height
        /// 60 gives 74. An unmeasured host gives 14, below 20, so the 66 fallback is used.
        /// </summary>
        private double BottomChromeHideDistance()
        {
            double distance = (BottomChromeSlideHost?.ActualHeight ?? 0) + 14;
            if (distance < 20)
                distance = 66;
            return distance;
        }

        /// <summary>
        /// Chrome top for a collapsed bar is the overlay height minus the 16 DIP slot margin,
        /// accepted only when above 80 and inside the overlay. Example: 1080 gives 1064 (true); 90
        /// gives 74 (false).
        /// </summary>
        private bool TryGetCollapsedSignatureChromeTop(double overlayHeight, out double chromeTop)
        {
            chromeTop = overlayHeight - SignatureSlotMargin;
            return chromeTop > 80 && chromeTop < overlayHeight;
        }

        /// <summary>
        /// Moves every signature stroke (one with a client ID) vertically by dy on the canvas, in
        /// undo snapshots and on every stored page, then moves the slot rectangles to match.
        /// </summary>
        private void ShiftSignaturesForChrome(double dy)
        {
            var matrix = new Matrix();
            matrix.Translate(0, dy);
            var seen = new HashSet<Stroke>();

            void Move(Stroke stroke)
            {
                // A stroke object reachable from more than one source would otherwise be moved
                // twice.
                if (!seen.Add(stroke))
                    return;
                if (TryGetSignatureClientId(stroke) == null)
                    return;
                stroke.Transform(matrix, false);
            }

            if (MeetingInkCanvas != null)
            {
                foreach (Stroke stroke in MeetingInkCanvas.Strokes)
                    Move(stroke);
            }

            var snapshotStrokes = new List<Stroke>();
            _postEditUndo.CollectSnapshotStrokes(snapshotStrokes);
            foreach (Stroke stroke in snapshotStrokes)
                Move(stroke);

            // The current page is skipped here; its strokes were already handled through the
            // canvas above.
            int currentPage = CurrentMeetingPageIndex;
            for (int page = 0; page < _meetingPages.Count; page++)
            {
                if (page == currentPage)
                    continue;
                foreach (Stroke stroke in _meetingPages.StrokesOn(page))
                    Move(stroke);
            }

            // Keys are copied first so the dictionary can be written while looping.
            foreach (string clientId in new List<string>(_signatureSlotsByClient.Keys))
            {
                Rect slot = _signatureSlotsByClient[clientId];
                _signatureSlotsByClient[clientId] = new Rect(slot.X, slot.Y + dy, slot.Width, slot.Height);
            }

            // Saves the current page so the stored copy matches the moved strokes.
            PersistCurrentMeetingPage(false);
        }

        internal void SetCloudBoardAnnotationEnabled(bool enabled)
        {
            _cloudBoardAnnotationEnabled = enabled;
        }

        /// <summary>
        /// Ignored while an enter or leave is in progress, so quick repeated toggles cannot
        /// interleave.
        /// </summary>
        internal void ToggleMeetingDesktopOverlay()
        {
            if (_enteringDesktopOverlayTransition)
                return;
            if (_meetingDesktopOverlay)
            {
                LeaveMeetingDesktopOverlay();
                return;
            }
            EnterMeetingDesktopOverlay();
        }

        /// <summary>
        /// Switching Topmost off and back on pushes the overlay to the top of the z-order again;
        /// failures are swallowed.
        /// </summary>
        internal void ActivateDesktopOverlayIfShown()
        {
            if (!_meetingDesktopOverlay)
                return;
            MeetingDesktopOverlayWindow? overlay = _desktopOverlayWindow;
            if (overlay == null)
                return;
            try
            {
                overlay.Topmost = false;
                overlay.Topmost = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches the meeting into desktop mode; on success the transition flag stays set until
        /// the settle timer clears it.
        /// </summary>
        private void EnterMeetingDesktopOverlay()
        {
            if (_meetingDesktopOverlay)
                return;

            // Closes meeting-only UI and saves the page before the window is minimized.
            EndSignatureMouseDrag(true);
            HideSignatureDeleteMenu();
            CancelClearConfirm();
            CloseMeetingPagePreview();
            PersistCurrentMeetingPage(true);
            LeavePostMeetingEdit();
            EndLiveViewEraserHold();

            bool withOverlay = _cloudBoardAnnotationEnabled;
            // If the overlay cannot be created, entry stops here before any state has changed.
            if (withOverlay)
            {
                EnsureDesktopOverlayWindow();
                if (_desktopOverlayWindow == null)
                    return;
            }

            _enteringDesktopOverlayTransition = true;
            try
            {
                _meetingDesktopOverlay = true;
                ChromeBar?.SetDesktopOverlayActive(true);
                if (withOverlay)
                {
                    // The overlay starts with the meeting's current pen color, effective width and
                    // eraser settings.
                    _desktopOverlayWindow!.PrepareAndShow(_meetingInkColor, GetEffectiveMeetingPenWidth(), _eraserRadius, _mainScreenEraserSizeThreshold);
                    UpdateMeetingStatusBadge();
                }
                MinimizeMeetingForDesktop();
                RefreshPageHint();
                DesktopOverlaySinkChanged?.Invoke(this, EventArgs.Empty);
                ArmDesktopOverlaySettle();
            }
            catch (Exception ex)
            {
                // Rollback: every step of entry is undone and the meeting window is brought back
                // to the front.
                CrashLogger.LogException("UI: EnterMeetingDesktopOverlay", ex);
                StopDesktopOverlaySettleTimer();
                _meetingDesktopOverlay = false;
                ChromeBar?.SetDesktopOverlayActive(false);
                DestroyDesktopOverlayWindow();
                RestoreMeetingFromDesktop();
                BringMeetingWindowToForeground();
                RefreshPageHint();
                _enteringDesktopOverlayTransition = false;
            }
        }

        /// <summary>
        /// Leaves desktop mode: destroys the overlay, notifies listeners, then restores and focuses
        /// the meeting window.
        /// </summary>
        private void LeaveMeetingDesktopOverlay()
        {
            if (!_meetingDesktopOverlay)
                return;

            StopDesktopOverlaySettleTimer();
            _enteringDesktopOverlayTransition = true;
            try
            {
                _meetingDesktopOverlay = false;
                ChromeBar?.SetDesktopOverlayActive(false);
                DestroyDesktopOverlayWindow();
                DesktopOverlaySinkChanged?.Invoke(this, EventArgs.Empty);
                RestoreMeetingFromDesktop();
                BringMeetingWindowToForeground();
                RefreshPageHint();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: LeaveMeetingDesktopOverlay", ex);
            }
            finally
            {
                _enteringDesktopOverlayTransition = false;
                // If the window is still minimized after leaving, for example because a step
                // threw, the restore is tried once more with errors ignored.
                if (!_meetingDesktopOverlay && WindowState == WindowState.Minimized)
                {
                    try
                    {
                        RestoreMeetingFromDesktop();
                        BringMeetingWindowToForeground();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Every 80 ms, waits while either mouse button is held, for at most 15 ticks (about 1.2
        /// s). It then re-applies the minimize, lets mouse input pass through the overlay and ends
        /// the transition. Example: a button held the whole time still finishes on tick 15.
        /// </summary>
        private void ArmDesktopOverlaySettle()
        {
            StopDesktopOverlaySettleTimer();
            int ticks = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _desktopOverlaySettleTimer = timer;
            timer.Tick += (_, _) =>
            {
                // Desktop mode was left before the settle finished; the timer just stops.
                if (!_meetingDesktopOverlay)
                {
                    StopDesktopOverlaySettleTimer();
                    return;
                }

                ticks++;
                if ((IsMouseButtonDown(VkLButton) || IsMouseButtonDown(VkRButton)) && ticks < 15)
                    return;

                StopDesktopOverlaySettleTimer();
                MinimizeMeetingForDesktop();
                _desktopOverlayWindow?.SetMousePassthrough(true);
                _enteringDesktopOverlayTransition = false;
            };
            timer.Start();
        }

        /// <summary>
        /// The field is cleared before Stop so any later caller sees no pending settle; errors from
        /// Stop are ignored.
        /// </summary>
        private void StopDesktopOverlaySettleTimer()
        {
            DispatcherTimer? timer = _desktopOverlaySettleTimer;
            _desktopOverlaySettleTimer = null;
            if (timer == null)
                return;
            try
            {
                timer.Stop();
            }
            catch
            {
            }
        }

        private static bool IsMouseButtonDown(int vk)
        {
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// Applies a change of the cloud-board annotation setting while in desktop mode, without
        /// leaving it: creates and shows a missing overlay when enabled, destroys it when disabled.
        /// </summary>
        internal void SyncDesktopOverlayWithCloudBoardAnnotation()
        {
            if (!_meetingDesktopOverlay)
                return;

            if (_cloudBoardAnnotationEnabled)
            {
                if (_desktopOverlayWindow != null)
                    return;
                EnsureDesktopOverlayWindow();
                _desktopOverlayWindow?.PrepareAndShow(_meetingInkColor, GetEffectiveMeetingPenWidth(), _eraserRadius, _mainScreenEraserSizeThreshold);
                UpdateMeetingStatusBadge();
                ActivateDesktopOverlayIfShown();
                DesktopOverlaySinkChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            DestroyDesktopOverlayWindow();
            DesktopOverlaySinkChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates the overlay once and wires its four events; it only appears when PrepareAndShow
        /// is called.
        /// </summary>
        private void EnsureDesktopOverlayWindow()
        {
            if (_desktopOverlayWindow != null)
                return;
            var overlay = new MeetingDesktopOverlayWindow();
            overlay.CanvasSizeChanged += OnDesktopOverlayCanvasSizeChanged;
            overlay.ReturnToMeetingRequested += OnDesktopOverlayReturnToMeeting;
            overlay.LiveMeetingPanelRequested += OnDesktopOverlayLiveMeetingPanel;
            overlay.Closed += OnDesktopOverlayWindowClosed;
            _desktopOverlayWindow = overlay;
        }

        /// <summary>
        /// Closing the overlay from its own side takes the meeting out of desktop mode, except
        /// while this class is closing it.
        /// </summary>
        private void OnDesktopOverlayWindowClosed(object? sender, EventArgs e)
        {
            if (_destroyingDesktopOverlay)
                return;
            if (!_meetingDesktopOverlay)
                return;
            LeaveMeetingDesktopOverlay();
        }

        /// <summary>
        /// Ends desktop mode and drops the overlay without notifying listeners or restoring the
        /// meeting window.
        /// </summary>
        private void CloseDesktopOverlayWindow()
        {
            _meetingDesktopOverlay = false;
            ChromeBar?.SetDesktopOverlayActive(false);
            DestroyDesktopOverlayWindow();
        }

        /// <summary>
        /// Stops a pending settle and clears the transition flag for it, since that tick will no
        /// longer run. It then unhooks the overlay's events before closing it.
        /// </summary>
        private void DestroyDesktopOverlayWindow()
        {
            bool settlePending = _desktopOverlaySettleTimer != null;
            StopDesktopOverlaySettleTimer();
            if (settlePending)
                _enteringDesktopOverlayTransition = false;
            MeetingDesktopOverlayWindow? overlay = _desktopOverlayWindow;
            _desktopOverlayWindow = null;
            if (overlay == null)
                return;

            overlay.CanvasSizeChanged -= OnDesktopOverlayCanvasSizeChanged;
            overlay.ReturnToMeetingRequested -= OnDesktopOverlayReturnToMeeting;
            overlay.LiveMeetingPanelRequested -= OnDesktopOverlayLiveMeetingPanel;
            overlay.Closed -= OnDesktopOverlayWindowClosed;

            _destroyingDesktopOverlay = true;
            try
            {
                overlay.Close();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("UI: DestroyDesktopOverlayWindow", ex);
            }
            finally
            {
                _destroyingDesktopOverlay = false;
            }
        }

        private void OnDesktopOverlayReturnToMeeting(object? sender, EventArgs e)
        {
            LeaveMeetingDesktopOverlay();
        }

        /// <summary>
        /// Opens the live-view QR window from the overlay, only while live view is active; a
        /// missing host gives an empty URL.
        /// </summary>
        private void OnDesktopOverlayLiveMeetingPanel(object? sender, EventArgs e)
        {
            if (!IsLiveViewActive)
                return;
            ShowLiveViewQrWindow(_liveViewHost?.ViewerUrl ?? string.Empty);
        }

        /// <summary>
        /// Forwards the size change first, then re-applies the pen to the resized overlay while it
        /// is still in use.
        /// </summary>
        private void OnDesktopOverlayCanvasSizeChanged(object? sender, EventArgs e)
        {
            RaiseHidCanvasSizeChanged();
            if (!_meetingDesktopOverlay || _desktopOverlayWindow == null)
                return;
            _desktopOverlayWindow.ApplyPen(_meetingInkColor, GetEffectiveMeetingPenWidth());
        }

        /// <summary>
        /// A non-minimized state change outside a transition means the meeting window was restored,
        /// so desktop mode is left.
        /// </summary>
        private void OnDesktopOverlayHostStateChanged(object? sender, EventArgs e)
        {
            if (!_meetingDesktopOverlay || _enteringDesktopOverlayTransition)
                return;
            if (WindowState == WindowState.Minimized)
                return;
            LeaveMeetingDesktopOverlay();
        }

        private void MinimizeMeetingForDesktop()
        {
            if (WindowState != WindowState.Minimized)
                WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Always returns to maximized and makes the window visible.
        /// </summary>
        private void RestoreMeetingFromDesktop()
        {
            if (WindowState != WindowState.Maximized)
                WindowState = WindowState.Maximized;
            Show();
        }

        /// <summary>
        /// Attaches this thread's input to the foreground window's thread and to this window's
        /// thread, when they differ. This lets SetForegroundWindow and Activate take focus. Each
        /// attachment is released in finally only if it succeeded, and failures are swallowed.
        /// </summary>
        private void BringMeetingWindowToForeground()
        {
            IntPtr hwnd = IntPtr.Zero;
            uint currentThread = 0;
            uint foregroundThread = 0;
            uint windowThread = 0;
            bool attachedForeground = false;
            bool attachedWindow = false;
            try
            {
                hwnd = new WindowInteropHelper(this).Handle;
                // No handle yet means there is nothing to raise.
                if (hwnd == IntPtr.Zero)
                    return;

                IntPtr foreground = GetForegroundWindow();
                currentThread = GetCurrentThreadId();
                foregroundThread = foreground != IntPtr.Zero ? GetWindowThreadProcessId(foreground, out _) : 0;
                windowThread = GetWindowThreadProcessId(hwnd, out _);

                if (foregroundThread != 0 && foregroundThread != currentThread)
                    attachedForeground = AttachThreadInput(currentThread, foregroundThread, true);
                if (windowThread != 0 && windowThread != currentThread)
                    attachedWindow = AttachThreadInput(currentThread, windowThread, true);

                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
                Activate();
            }
            catch
            {
            }
            finally
            {
                if (attachedWindow)
                    AttachThreadInput(currentThread, windowThread, false);
                if (attachedForeground)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }
}
