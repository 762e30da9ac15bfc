/*
 * Runs a countdown or stopwatch timer inside a floating panel, driving a TimerSession and
 * mirroring its time and state into digit text blocks, mode buttons, adjust arrows and a
 * play/pause icon. While the session runs, a one-shot inactivity timer switches the panel into a
 * compact layout showing only the digit row. A tap in compact mode, pausing, resetting, finishing
 * a countdown or opening fullscreen switches back. On each switch the ITimerFlyoutHost is asked to
 * move and resize the window so the digits stay at the same spot on screen. The host also forwards
 * mouse, touch and stylus drags, which move the window through the host's canvas position.
 * AttachHost must run before opening, because compact switching, realignment and dragging all do
 * nothing while no host is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Timing
{
    public partial class TimerFlyoutPanel : System.Windows.Controls.UserControl
    {
        // 完整态 580×400
        internal const double FullWidth = 580;
        internal const double FullHeight = 400;
        /// <summary>
        /// Offset between the window root and the main content, added to digit positions to turn
        /// them into root coordinates; on compact exit it is also passed as the compact window's
        /// left offset.
        /// </summary>
        private const double WindowOuterMargin = 12;
        /// <summary>
        /// Height of each arrow row in the time grid; the digit band starts this far below the
        /// grid's top in the full layout.
        /// </summary>
        private const double DigitAdjustRowHeight = 24;
        /// <summary>
        /// Height of the digit row, which is also the whole time area's height in compact layout.
        /// </summary>
        private const double DigitRowHeight = 102;
        /// <summary>
        /// Used only in compact mode, so that a small wobble still counts as a tap: moves of 3 DIPs
        /// on both axes are ignored, while 4 on either axis starts a drag.
        /// </summary>
        private const double CompactTapDragThreshold = 4;
        /// <summary>
        /// Interval of one-shot inactivity timer; each bit of activity restarts it, so the panel
        /// compacts 5 s after the last activity while running.
        /// </summary>
        private static readonly System.TimeSpan CompactInactivityDelay =
            System.TimeSpan.FromSeconds(5);
        private static readonly System.Windows.Media.SolidColorBrush ModeButtonSelectedBackground =
            new(System.Windows.Media.Color.FromRgb(0xF0, 0xF7, 0xF2));

        private static readonly System.Windows.Media.SolidColorBrush ModeButtonUnselectedForeground =
            new(System.Windows.Media.Color.FromRgb(0x99, 0x99, 0x99));

        /// <summary>
        /// The brushes are static and shared by every panel instance, so they are frozen to make
        /// them read-only and usable across threads.
        /// </summary>
        static TimerFlyoutPanel()
        {
            ModeButtonSelectedBackground.Freeze();
            ModeButtonUnselectedForeground.Freeze();
        }

        private readonly TimerSession _session = new();
        /// <summary>
        /// Stops itself on each tick, so it acts as a restartable one-shot delay rather than a
        /// repeating timer.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _compactDelayTimer;
        /// <summary>
        /// Null until AttachHost; compact switching, realignment and dragging return early while it
        /// is null.
        /// </summary>
        private ITimerFlyoutHost _host;
        private TimerFullscreenWindow _fullscreenWindow;
        private bool _isCompactMode;
        /// <summary>
        /// True from the switch to compact UI until the deferred host realignment has run; it
        /// blocks re-entry and any realign that would measure the half-switched layout.
        /// </summary>
        private bool _compactEnterPending;
        /// <summary>
        /// Top of the digit band inside MainContentBorder, measured in the full layout.
        /// </summary>
        private double _digitBandTop;
        private double _fullDigitBandTop;
        /// <summary>
        /// Zero until the first measurement, then the fixed compact window height.
        /// </summary>
        private double _compactWindowHeight;
        /// <summary>
        /// True between the start of a host drag and its end; a second drag cannot start while it
        /// is set.
        /// </summary>
        private bool _compactDragging;
        /// <summary>
        /// Becomes true once a drag has actually moved the window; a compact-mode gesture that ends
        /// with it false counts as a tap.
        /// </summary>
        private bool _compactDidDrag;
        /// <summary>
        /// Pointer position at drag start; each move uses the offset from this point rather than
        /// from the previous move.
        /// </summary>
        private System.Windows.Point _compactDragPointerInOverlay;
        private double _compactDragStartLeft;
        private double _compactDragStartTop;
        /// <summary>
        /// Touch and stylus devices that own the current drag, so their capture can be released
        /// when it ends; both stay null for a mouse drag.
        /// </summary>
        private System.Windows.Input.TouchDevice _compactDragTouchDevice;
        private System.Windows.Input.StylusDevice _compactDragStylusDevice;

        public TimerSession Session => _session;
        internal bool IsCompactMode => _isCompactMode;
        /// <summary>
        /// Exposed so the host can route pointer moves and releases back here while a drag is in
        /// progress.
        /// </summary>
        internal bool IsHostDragging => _compactDragging;
        internal System.Windows.Input.TouchDevice HostDragTouchDevice => _compactDragTouchDevice;
        internal System.Windows.Input.StylusDevice HostDragStylusDevice => _compactDragStylusDevice;

        public TimerFlyoutPanel()
        {
            InitializeComponent();

            _compactDelayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = CompactInactivityDelay
            };
            // Stops first so the timer fires once per arming; entering compact mode is queued at
            // Render priority rather than done inside the tick.
            _compactDelayTimer.Tick += (_, _) =>
            {
                _compactDelayTimer.Stop();
                // 延后到布局/位移结束后再渲染。
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, TryEnterCompactMode);
            };

            // Session events may arrive off the UI thread; both handlers marshal onto the
            // dispatcher before touching controls.
            _session.TimeChanged += OnSessionTimeChanged;
            _session.StateChanged += OnSessionStateChanged;
            // Either the main border or the digit grid changing size moves the digits, so both
            // trigger a re-measure and realign.
            MainContentBorder.SizeChanged += OnTimerChromeSizeChanged;
            TimeDisplayGrid.SizeChanged += OnTimerChromeSizeChanged;
            // Preview events are tunnelling, so pointer activity over any child, including buttons
            // that handle the click, still resets the inactivity timer.
            PreviewMouseMove += (_, _) => OnPanelActivity();
            PreviewMouseDown += (_, _) => OnPanelActivity();
        }

        internal void AttachHost(ITimerFlyoutHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Height is pinned first so measurement sees the final size; the digit band is then read
        /// again at Loaded priority, once queued layout has settled.
        /// </summary>
        internal void OnFlyoutOpened()
        {
            SyncFlyoutHeight();
            ApplyLocalizedStrings();
            SyncUiFromSession();
            MeasureLayoutMetrics();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, RefreshDigitBandTop);
            // Takes keyboard focus so UserControl_KeyDown can react to Escape.
            Focus();
        }

        internal void OnFlyoutClosed()
        {
            // Releases any drag capture first, then stops everything that could re-enter compact
            // mode or keep a fullscreen window alive.
            EndFlyoutDragGesture();
            _compactDelayTimer.Stop();
            CloseFullscreenWindow();
            _session.StopAndClear();
            if (_isCompactMode)
                ExitCompactMode();
        }

        /// <summary>
        /// Translated labels can change widths and move the digits, so a re-measure and realign is
        /// queued, but only once a host is attached.
        /// </summary>
        public void ApplyLocalizedStrings()
        {
            TitleLabel.Text = Localizer.GetString("toolbar.timer");
            CountdownModeButton.Content = Localizer.GetString("timer.countdown");
            StopwatchModeButton.Content = Localizer.GetString("timer.stopwatch");
            UpdateModeButtonVisuals();
            HourLabel.Text = Localizer.GetString("timer.hour");
            MinuteLabel.Text = Localizer.GetString("timer.minute");
            SecondLabel.Text = Localizer.GetString("timer.second");
            FullscreenLabel.Text = Localizer.GetString("timer.fullscreen");
            ResetLabel.Text = Localizer.GetString("timer.reset");
            CountdownFinishedText.Text = Localizer.GetString("timer.countdown.finished");
            UpdatePlayPauseButton();

            if (_host != null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, SyncLayoutMetricsAndRealign);
        }

        internal void OnDisplayEnvironmentChanged()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, SyncLayoutMetricsAndRealign);
        }

        /// <summary>
        /// Height, MinHeight and MaxHeight are set to the same value so layout cannot stretch or
        /// shrink the panel; e.g. 400 when full, 126 when compact.
        /// </summary>
        private void SyncFlyoutHeight()
        {
            double h = _isCompactMode ? _compactWindowHeight : FullHeight;
            Height = h;
            MinHeight = h;
            MaxHeight = h;
        }

        /// <summary>度量偏移，不移动窗口。</summary>
        private void MeasureLayoutMetrics()
        {
            // Forces pending measure and arrange so the transform below reflects the current
            // layout rather than a stale one.
            UpdateLayout();
            System.Windows.Point timerOrigin = TimeDisplayGrid
                .TransformToAncestor(MainContentBorder)
                .Transform(new System.Windows.Point(0, 0));
            // Example: if the digit grid's origin sits 80 DIPs below the border's top, the digit
            // band top becomes 80 + 24 = 104.
            _digitBandTop = timerOrigin.Y + DigitAdjustRowHeight;
            _fullDigitBandTop = _digitBandTop;
            _compactWindowHeight = 126;
        }

        // 只读布局，不移动窗口（避免 compact enter/exit 反馈环）
        private void RefreshDigitBandTop()
        {
            UpdateLayout();
            System.Windows.Point timerOrigin = TimeDisplayGrid
                .TransformToAncestor(MainContentBorder)
                .Transform(new System.Windows.Point(0, 0));
            _fullDigitBandTop = timerOrigin.Y + DigitAdjustRowHeight;
            _digitBandTop = _fullDigitBandTop;
        }

        // 尺寸变化后重新度量并对齐
        private void OnTimerChromeSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Skips events where the size did not change, so a realign does not run needlessly.
            if (e.NewSize.Width == e.PreviousSize.Width && e.NewSize.Height == e.PreviousSize.Height)
                return;
            SyncLayoutMetricsAndRealign();
        }

        // 语言刷新、主框/分割线变化：重量窗口后再 realign
        private void SyncLayoutMetricsAndRealign()
        {
            // During a compact switch the deferred callback in EnterCompactMode realigns the
            // window itself, so measuring here would read the half-switched layout.
            if (_compactEnterPending)
                return;

            MeasureLayoutMetrics();
            if (!_isCompactMode || _host == null)
                return;

            // Only the outer margin is passed as the digit band's offset, because the compact
            // layout collapses the rows above the digits.
            _host.PreserveDigitBandOnCompactEnter(WindowOuterMargin, _compactWindowHeight);
        }

        private void OnSessionTimeChanged()
        {
            if (Dispatcher.CheckAccess())
                UpdateTimeDisplay();
            else
                Dispatcher.BeginInvoke(new Action(UpdateTimeDisplay));
        }

        private void OnSessionStateChanged()
        {
            // Running restarts the inactivity countdown; any other state cancels it and leaves
            // compact mode (a no-op when already full).
            void Apply()
            {
                if (_session.RunState == TimerRunState.Running)
                {
                    ResetCompactInactivityTimer();
                }
                else
                {
                    CancelCompactInactivityTimer();
                    ExitCompactMode();
                }

                UpdateTimeDisplay();
                UpdatePlayPauseButton();
                UpdateAdjustButtonsEnabled();
                UpdateFullscreenButtonEnabled();
            }

            if (Dispatcher.CheckAccess())
                Apply();
            else
                Dispatcher.BeginInvoke(new Action(Apply));
        }

        private void SyncUiFromSession()
        {
            UpdateModeButtonVisuals();
            UpdateTimeDisplay();
            UpdatePlayPauseButton();
            UpdateAdjustButtonsEnabled();
            UpdateAdjustVisibility();
            UpdateFullscreenButtonEnabled();
        }

        /// <summary>
        /// Besides drawing the digits, this is where a finished countdown forces the full layout
        /// and swaps the digits for the finished message.
        /// </summary>
        private void UpdateTimeDisplay()
        {
            if (_session.IsCountdownFinished)
            {
                ExitCompactMode();
                // Hidden rather than Collapsed keeps the grid's layout space, so the surrounding
                // layout does not shift when the message appears.
                TimeDisplayGrid.Visibility = System.Windows.Visibility.Hidden;
                TimeDisplayGrid.IsHitTestVisible = false;
                CountdownFinishedText.Visibility = System.Windows.Visibility.Visible;
                UpdatePlayPauseButton();
                return;
            }

            TimeDisplayGrid.Visibility = System.Windows.Visibility.Visible;
            // The digits take no pointer input in compact mode, so presses fall through to the
            // drag and tap handling.
            TimeDisplayGrid.IsHitTestVisible = !_isCompactMode;
            CountdownFinishedText.Visibility = System.Windows.Visibility.Collapsed;

            System.TimeSpan ts = _session.DisplayTime;
            // Whole hours, not TimeSpan.Hours (the 0–23 component), so whole days are shown: 1 day
            // 2 h reads 26:00:00.
            HourTensText.Text = ((int)ts.TotalHours / 10).ToString();
            HourOnesText.Text = ((int)ts.TotalHours % 10).ToString();
            // Minutes and seconds use the 0–59 components; e.g. 3725 s reads 01:02:05.
            MinuteTensText.Text = (ts.Minutes / 10).ToString();
            MinuteOnesText.Text = (ts.Minutes % 10).ToString();
            SecondTensText.Text = (ts.Seconds / 10).ToString();
            SecondOnesText.Text = (ts.Seconds % 10).ToString();

            // The urgent brush is used when the session reports the countdown as urgent; both
            // brushes come from resources.
            System.Windows.Media.Brush digitBrush = _session.IsCountdownUrgent
                ? (System.Windows.Media.Brush)FindResource("TimerUrgentBrush")
                : (System.Windows.Media.Brush)FindResource("TimerDigitBrush");
            ApplyDigitBrush(digitBrush);

            UpdatePlayPauseButton();
        }

        private void OnPanelActivity()
        {
            // In compact mode activity does not restart the timer; leaving compact happens only
            // through a tap or a state change.
            if (_isCompactMode)
                return;
            ResetCompactInactivityTimer();
        }

        private void ResetCompactInactivityTimer()
        {
            // Always stops first, so each call pushes the deadline back: activity at 0 s and 3 s
            // while running gives compact mode at about 8 s.
            _compactDelayTimer.Stop();
            if (_session.RunState != TimerRunState.Running)
                return;
            if (_isCompactMode)
                return;
            TimerFullscreenWindow fs = _fullscreenWindow;
            // A visible fullscreen window suppresses compacting; its Closed handler re-arms the
            // timer.
            if (fs != null && fs.IsVisible)
                return;
            _compactDelayTimer.Start();
        }

        private void CancelCompactInactivityTimer()
        {
            _compactDelayTimer.Stop();
        }

        private void TryEnterCompactMode()
        {
            // Re-checks the conditions, because the session or fullscreen state may have changed
            // between the tick and this queued call.
            if (_session.RunState != TimerRunState.Running)
                return;
            if (_session.IsCountdownFinished)
                return;
            TimerFullscreenWindow fs = _fullscreenWindow;
            if (fs != null && fs.IsVisible)
                return;
            EnterCompactMode();
        }

        private void EnterCompactMode()
        {
            if (_isCompactMode || _host == null || _compactEnterPending)
                return;

            // The full-layout digit position is measured before any UI is collapsed, because
            // afterwards the measurement would no longer match the full layout.
            MeasureLayoutMetrics();
            // Example: margin 12 + band top 104 = 116, the root offset the host keeps on screen
            // while the window shrinks.
            double digitBandTopInRoot = WindowOuterMargin + _fullDigitBandTop;

            // 先切紧凑 UI，再重量窗口
            _compactEnterPending = true;
            _isCompactMode = true;
            CancelCompactInactivityTimer();
            ApplyCompactLayout(true);
            SyncFlyoutHeight();
            UpdateTimeDisplay();

            // 顶栏/按钮区/外→内 Margin 撤销后再 Resize，避免留白
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                try
                {
                    // The panel may have left compact mode before this callback runs; in that case
                    // the host is not asked to move the window.
                    if (!_isCompactMode || _host == null)
                        return;
                    _host.PreserveDigitBandOnCompactEnter(digitBandTopInRoot, _compactWindowHeight);
                    TimeDisplayGrid.IsHitTestVisible = false;
                    MainContentBorder.Cursor = System.Windows.Input.Cursors.SizeAll;
                    UpdateTimeDisplay();
                }
                finally
                {
                    // Cleared in finally so a throwing host call cannot leave compact switching
                    // and realignment blocked for good.
                    _compactEnterPending = false;
                }
            });
        }

        private void ExitCompactMode()
        {
            if (!_isCompactMode || _host == null)
                return;

            // In compact layout the content starts at the outer margin; that point is handed to
            // the host as the window's left offset to keep.
            double compactLeft = WindowOuterMargin;

            _isCompactMode = false;
            ApplyCompactLayout(false);

            // 主内容 Margin 撤销后，才量完整态标签/分割线
            UpdateLayout();
            RefreshDigitBandTop();

            SyncFlyoutHeight();
            // Called after the height is restored, so the host moves the now-taller window until
            // the digits line up with where they were in compact mode.
            _host.PreserveDigitBandOnCompactExit(compactLeft, WindowOuterMargin + _fullDigitBandTop);
            TimeDisplayGrid.IsHitTestVisible = true;
            MainContentBorder.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Compact shows only the digit row, with the arrow rows sized to zero; full restores the
        /// title, mode selector, buttons and all four row heights.
        /// </summary>
        private void ApplyCompactLayout(bool compact)
        {
            if (compact)
            {
                TitleBarBorder.Visibility = System.Windows.Visibility.Collapsed;
                ModeSelectorPanel.Visibility = System.Windows.Visibility.Collapsed;
                BottomButtonGrid.Visibility = System.Windows.Visibility.Collapsed;

                TimeAreaGrid.Height = DigitRowHeight;
                TimeAreaGrid.MinHeight = DigitRowHeight;
                TimeAreaGrid.Margin = new System.Windows.Thickness(0);

                TimeDisplayGrid.RowDefinitions[0].Height = new System.Windows.GridLength(0);
                TimeDisplayGrid.RowDefinitions[1].Height = new System.Windows.GridLength(DigitRowHeight);
                TimeDisplayGrid.RowDefinitions[2].Height = new System.Windows.GridLength(0);
                TimeDisplayGrid.RowDefinitions[3].Height = new System.Windows.GridLength(0);

                SetAdjustButtonsVisibility(System.Windows.Visibility.Collapsed);
                HourLabel.Visibility = System.Windows.Visibility.Collapsed;
                MinuteLabel.Visibility = System.Windows.Visibility.Collapsed;
                SecondLabel.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            TitleBarBorder.Visibility = System.Windows.Visibility.Visible;
            ModeSelectorPanel.Visibility = System.Windows.Visibility.Visible;
            BottomButtonGrid.Visibility = System.Windows.Visibility.Visible;

            TimeAreaGrid.Height = 172;
            TimeAreaGrid.MinHeight = 172;
            TimeAreaGrid.Margin = new System.Windows.Thickness(0, 4, 0, 0);

            TimeDisplayGrid.RowDefinitions[0].Height = new System.Windows.GridLength(DigitAdjustRowHeight);
            TimeDisplayGrid.RowDefinitions[1].Height = new System.Windows.GridLength(DigitRowHeight);
            TimeDisplayGrid.RowDefinitions[2].Height = new System.Windows.GridLength(DigitAdjustRowHeight);
            TimeDisplayGrid.RowDefinitions[3].Height = new System.Windows.GridLength(DigitAdjustRowHeight);

            // Arrow visibility follows the mode here rather than being forced visible, so a
            // stopwatch keeps its arrows hidden.
            UpdateAdjustVisibility();
            HourLabel.Visibility = System.Windows.Visibility.Visible;
            MinuteLabel.Visibility = System.Windows.Visibility.Visible;
            SecondLabel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Records the pointer and window origin once; each move sets the position to origin plus
        /// total pointer offset, so rounding does not pile up across moves.
        /// </summary>
        private void BeginFlyoutDrag(System.Windows.Point pointerInOverlay)
        {
            if (_host == null)
                return;
            _compactDragging = true;
            _compactDidDrag = false;
            _compactDragPointerInOverlay = pointerInOverlay;
            var origin = _host.GetFlyoutCanvasPosition();
            _compactDragStartLeft = origin.X;
            _compactDragStartTop = origin.Y;
        }

        private void MoveFlyoutDrag(System.Windows.Point pointerInOverlay)
        {
            if (!_compactDragging || _host == null)
                return;
            double dx = pointerInOverlay.X - _compactDragPointerInOverlay.X;
            double dy = pointerInOverlay.Y - _compactDragPointerInOverlay.Y;
            // The threshold applies only until the first real move; after that every offset moves
            // the window, and in full mode it never applies.
            if (_isCompactMode && !_compactDidDrag && Math.Abs(dx) < CompactTapDragThreshold && Math.Abs(dy) < CompactTapDragThreshold)
                return;
            _compactDidDrag = true;
            _host.SetFlyoutCanvasPosition(_compactDragStartLeft + dx, _compactDragStartTop + dy);
        }

        private void EndFlyoutDragGesture()
        {
            // Nothing to end when no drag is active and no device is held; this lets
            // OnFlyoutClosed call it unconditionally.
            if (!_compactDragging && _compactDragTouchDevice == null && _compactDragStylusDevice == null)
                return;

            // Both flags are read before being cleared, since the tap check at the end needs their
            // values from the gesture.
            bool wasCompact = _isCompactMode;
            bool didDrag = _compactDidDrag;
            _compactDragging = false;

            var touch = _compactDragTouchDevice;
            var stylus = _compactDragStylusDevice;
            _compactDragTouchDevice = null;
            _compactDragStylusDevice = null;

            // Capture release failures are swallowed so cleanup always reaches the state reset and
            // the tap check.
            try { touch?.Capture(null); } catch { }
            try { stylus?.Capture(null); } catch { }
            try
            {
                if (System.Windows.Input.Mouse.Captured is System.Windows.UIElement capturedElement)
                {
                    var ownerWindow = _host?.OwnerWindow;
                    // Mouse capture is released only when held by an element inside the main
                    // border or by the owner window, leaving capture held elsewhere untouched.
                    if (MainContentBorder.IsAncestorOf(capturedElement) || (ownerWindow != null && capturedElement == ownerWindow))
                    {
                        capturedElement.ReleaseMouseCapture();
                    }
                }
            }
            catch
            {
            }

            _compactDidDrag = false;

            // A compact-mode press released without moving is a tap: the full layout returns and
            // the inactivity timer restarts, so the panel compacts again 5 s later if still
            // running.
            if (wasCompact && !didDrag)
            {
                ExitCompactMode();
                UpdateTimeDisplay();
                ResetCompactInactivityTimer();
            }
        }

        /// <summary>
        /// True for stylus and touch digitizers; a device with no tablet gives a null type and so
        /// returns false.
        /// </summary>
        internal static bool IsDigitizerDragSource(System.Windows.Input.StylusDevice stylus)
        {
            var type = stylus.TabletDevice?.Type;
            return type == System.Windows.Input.TabletDeviceType.Stylus
                   || type == System.Windows.Input.TabletDeviceType.Touch;
        }

        internal bool TryBeginHostDrag(
            System.Windows.Point pointerInOverlay,
            System.Windows.Input.TouchDevice touch,
            System.Windows.Input.StylusDevice stylus,
            System.Windows.IInputElement captureTarget)
        {
            // Fails while a drag is in progress, so a second finger or pen cannot take over the
            // current gesture.
            if (_host == null || _compactDragging)
                return false;

            // Starting a drag counts as activity, which delays compacting while the user moves the
            // full panel.
            OnPanelActivity();
            _compactDragTouchDevice = touch;
            _compactDragStylusDevice = stylus;
            BeginFlyoutDrag(pointerInOverlay);
            // Capturing to the host's target keeps move and up events arriving after the pointer
            // leaves the panel.
            try { touch?.Capture(captureTarget); } catch { }
            try { stylus?.Capture(captureTarget); } catch { }
            return true;
        }

        internal bool TryBeginHostMouseDrag(System.Windows.Point pointerInOverlay, System.Windows.IInputElement captureTarget)
        {
            if (_host == null || _compactDragging)
                return false;

            OnPanelActivity();
            // Device fields are cleared so ending this drag releases only mouse capture.
            _compactDragTouchDevice = null;
            _compactDragStylusDevice = null;
            BeginFlyoutDrag(pointerInOverlay);
            try { System.Windows.Input.Mouse.Capture(captureTarget); } catch { }
            return true;
        }

        internal void MoveHostDrag(System.Windows.Point pointerInOverlay)
        {
            MoveFlyoutDrag(pointerInOverlay);
        }

        internal void EndHostDragGesture()
        {
            EndFlyoutDragGesture();
        }

    /// <summary>
    /// The six digit blocks and the four colon dots all get the same brush, so urgency recolours
    /// the whole clock at once.
    /// </summary>
    private void ApplyDigitBrush(System.Windows.Media.Brush brush)
    {
        TextBlock[] rings =
        {
            HourTensText, HourOnesText,
            MinuteTensText, MinuteOnesText,
            SecondTensText, SecondOnesText
        };
        foreach (TextBlock ring in rings)
            ring.Foreground = brush;

        Ellipse[] dots = { Colon1TopDot, Colon1BottomDot, Colon2TopDot, Colon2BottomDot };
        foreach (Ellipse dot in dots)
            dot.Fill = brush;
    }

        private void UpdateFullscreenButtonEnabled()
        {
            // Losing permission also closes an open fullscreen window, so it cannot outlive the
            // state that allowed it.
            bool can = _session.CanEnterFullscreen;
            FullscreenButton.IsEnabled = can;
            if (!can)
                CloseFullscreenWindow();
        }

        private void UpdatePlayPauseButton()
        {
            bool isPlaying = _session.RunState == TimerRunState.Running;
            PlayPauseButton.IsEnabled = !_session.IsCountdownFinished;
            // Forces the template to be applied so the named icon can be found even before the
            // button's first render; if it is not found the icon is left unchanged.
            PlayPauseButton.ApplyTemplate();
            if (PlayPauseButton.Template.FindName("PlayPauseIcon", PlayPauseButton) is FluentIcon icon)
                icon.Icon = isPlaying ? "pause" : "play";
        }

        private void UpdateAdjustButtonsEnabled()
        {
            bool canAdjust = _session.CanAdjust;
            BtnHourTensUp.IsEnabled = canAdjust;
            BtnHourTensDown.IsEnabled = canAdjust;
            BtnHourOnesUp.IsEnabled = canAdjust;
            BtnHourOnesDown.IsEnabled = canAdjust;
            BtnMinuteTensUp.IsEnabled = canAdjust;
            BtnMinuteTensDown.IsEnabled = canAdjust;
            BtnMinuteOnesUp.IsEnabled = canAdjust;
            BtnMinuteOnesDown.IsEnabled = canAdjust;
            BtnSecondTensUp.IsEnabled = canAdjust;
            BtnSecondTensDown.IsEnabled = canAdjust;
            BtnSecondOnesUp.IsEnabled = canAdjust;
            BtnSecondOnesDown.IsEnabled = canAdjust;
        }

        /// <summary>
        /// Also sets the unit labels, so one call hides or shows the whole adjust chrome.
        /// </summary>
        private void SetAdjustButtonsVisibility(System.Windows.Visibility vis)
        {
            BtnHourTensUp.Visibility = vis;
            BtnHourTensDown.Visibility = vis;
            BtnHourOnesUp.Visibility = vis;
            BtnHourOnesDown.Visibility = vis;
            BtnMinuteTensUp.Visibility = vis;
            BtnMinuteTensDown.Visibility = vis;
            BtnMinuteOnesUp.Visibility = vis;
            BtnMinuteOnesDown.Visibility = vis;
            BtnSecondTensUp.Visibility = vis;
            BtnSecondTensDown.Visibility = vis;
            BtnSecondOnesUp.Visibility = vis;
            BtnSecondOnesDown.Visibility = vis;
            HourLabel.Visibility = vis;
            MinuteLabel.Visibility = vis;
            SecondLabel.Visibility = vis;
        }

        private void UpdateAdjustVisibility()
        {
            // Hidden rather than Collapsed keeps the arrow rows' space in stopwatch mode, so the
            // digits do not move when the mode changes.
            System.Windows.Visibility vis = _session.Mode == TimerMode.Countdown
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Hidden;
            SetAdjustButtonsVisibility(vis);
        }

        private void UpdateModeButtonVisuals()
        {
            bool isCountdown = _session.Mode == TimerMode.Countdown;
            ApplyModeButtonSelected(CountdownModeButton, isCountdown);
            ApplyModeButtonSelected(StopwatchModeButton, !isCountdown);
        }

        /// <summary>
        /// The accent brush is read from resources on each call.
        /// </summary>
        private void ApplyModeButtonSelected(System.Windows.Controls.Button button, bool selected)
        {
            System.Windows.Media.Brush accentBrush = (System.Windows.Media.Brush)FindResource("TimerAccentBrush");
            if (selected)
            {
                button.Foreground = accentBrush;
                button.FontWeight = System.Windows.FontWeights.SemiBold;
                button.Background = ModeButtonSelectedBackground;
                button.BorderBrush = accentBrush;
            }
            else
            {
                button.Foreground = ModeButtonUnselectedForeground;
                button.FontWeight = System.Windows.FontWeights.Normal;
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.BorderBrush = System.Windows.Media.Brushes.Transparent;
            }
        }

        private void TimerModeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button)) return;
            // Any sender other than the countdown button selects stopwatch mode.
            TimerMode newMode = sender == CountdownModeButton ? TimerMode.Countdown : TimerMode.Stopwatch;
            _session.SetMode(newMode);
            UpdateModeButtonVisuals();
            UpdateAdjustVisibility();
            UpdateAdjustButtonsEnabled();
            UpdateTimeDisplay();
            UpdatePlayPauseButton();
            UpdateFullscreenButtonEnabled();
            OnPanelActivity();
        }

        private void PlayPauseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_session.IsCountdownFinished)
                return;
            // The UI refresh and compact timer changes follow from the session's StateChanged
            // event, not from this handler.
            _session.TogglePlayPause();
        }

        private void ResetButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Leaves compact mode before resetting so the full layout is back when the reset's
            // state change is handled.
            CancelCompactInactivityTimer();
            ExitCompactMode();
            _session.Reset();
            UpdateFullscreenButtonEnabled();
        }

        private void FullscreenButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_session.CanEnterFullscreen)
                return;
            if (_host == null)
                return;

            CancelCompactInactivityTimer();
            ExitCompactMode();

            TimerFullscreenWindow fs = _fullscreenWindow;
            // An already visible fullscreen window is brought forward instead of opening a second
            // one.
            if (fs != null && fs.IsVisible)
            {
                _fullscreenWindow.Activate();
                return;
            }

            var fullscreen = new TimerFullscreenWindow(_session, _host.OwnerWindow);
            _fullscreenWindow = fullscreen;
            // The field is cleared only if it still holds this window, so closing an older window
            // cannot forget a newer one; the inactivity timer is re-armed because fullscreen had
            // blocked it.
            fullscreen.Closed += (_, _) =>
            {
                if (_fullscreenWindow == fullscreen)
                    _fullscreenWindow = null;
                ResetCompactInactivityTimer();
            };
            fullscreen.Show();
        }

        private void CloseFullscreenWindow()
        {
            if (_fullscreenWindow == null)
                return;
            // Close failures are swallowed and the field is cleared regardless.
            try { _fullscreenWindow.Close(); } catch { }
            _fullscreenWindow = null;
        }

        /// <summary>
        /// Each arrow passes +1 or −1 for its digit to the session; carrying and limits are decided
        /// by TimerSession.
        /// </summary>
        private void BtnHourTensUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustHourTens(1);
        private void BtnHourTensDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustHourTens(-1);
        private void BtnHourOnesUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustHourOnes(1);
        private void BtnHourOnesDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustHourOnes(-1);
        private void BtnMinuteTensUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustMinuteTens(1);
        private void BtnMinuteTensDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustMinuteTens(-1);
        private void BtnMinuteOnesUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustMinuteOnes(1);
        private void BtnMinuteOnesDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustMinuteOnes(-1);
        private void BtnSecondTensUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustSecondTens(1);
        private void BtnSecondTensDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustSecondTens(-1);
        private void BtnSecondOnesUp_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustSecondOnes(1);
        private void BtnSecondOnesDown_Click(object sender, System.Windows.RoutedEventArgs e) => _session.AdjustSecondOnes(-1);

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _host?.RequestClose();
        }

        /// <summary>
        /// Any key counts as activity; Escape also asks the host to close the flyout.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            OnPanelActivity();
            if (e.Key == System.Windows.Input.Key.Escape)
                _host?.RequestClose();
        }
    }
}
