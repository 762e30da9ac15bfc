/*
 * Full-screen view of a TimerSession. The constructor subscribes to the session's TimeChanged and
 * StateChanged events, and closing the window unsubscribes them. Each event queues
 * UpdateTimeDisplay on the window's dispatcher. On load the window localizes its text, draws the
 * current time, then sizes itself to the monitor that holds its owner and makes itself topmost
 * through SetWindowPos. Escape or any left click closes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;
using CalmeFen;

namespace CalmeFen.Timing
{
    /// <summary>计时器全屏显示窗口。</summary>
    public partial class TimerFullscreenWindow : Window
    {
        private static readonly Brush NormalBrush = Brushes.White;
        private static readonly Brush UrgentBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
        /// <summary>
        /// The Win32 HWND_TOPMOST insert-after value used with SetWindowPos.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private readonly TimerSession _session;
        private IntPtr _hwnd;

        public TimerFullscreenWindow(TimerSession session, Window screenAnchor)
        {
            _session = session;
            InitializeComponent();
            // The owner doubles as the anchor that picks which monitor to cover in CoverScreen.
            Owner = screenAnchor;

            _session.TimeChanged += OnSessionTimeChanged;
            _session.StateChanged += OnSessionStateChanged;

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyLocalizedStrings();
            UpdateTimeDisplay();
            CoverScreen();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Unsubscribing releases the session's references to this window, so later ticks no
            // longer update a closed window.
            _session.TimeChanged -= OnSessionTimeChanged;
            _session.StateChanged -= OnSessionStateChanged;
        }

        private void ApplyLocalizedStrings()
        {
            FinishedText.Text = Localizer.GetString("timer.countdown.finished");
        }

        private void OnSessionTimeChanged()
        {
            // TimerSession raises events from its poll thread, so the UI update is marshalled to
            // the dispatcher instead of touching controls directly.
            Dispatcher.BeginInvoke(new Action(UpdateTimeDisplay));
        }

        private void OnSessionStateChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateTimeDisplay));
        }

        private void UpdateTimeDisplay()
        {
            // A finished countdown replaces the digits with the localized finished text.
            if (_session.IsCountdownFinished)
            {
                TimePanel.Visibility = Visibility.Collapsed;
                FinishedText.Visibility = Visibility.Visible;
                return;
            }

            TimePanel.Visibility = Visibility.Visible;
            FinishedText.Visibility = Visibility.Collapsed;

            var t = _session.DisplayTime;
            // TotalHours is used so durations past a day keep counting hours: 25:30:00 shows "25",
            // where Hours would give "1".
            HourText.Text = ((int)t.TotalHours).ToString("D2");
            MinuteText.Text = t.Minutes.ToString("D2");
            SecondText.Text = t.Seconds.ToString("D2");

            // Digits and both colons turn red while the session reports the countdown as urgent,
            // which is 10 seconds or less remaining.
            var brush = _session.IsCountdownUrgent ? UrgentBrush : NormalBrush;
            HourText.Foreground = brush;
            MinuteText.Foreground = brush;
            SecondText.Foreground = brush;
            Colon1TopDot.Fill = brush;
            Colon1BottomDot.Fill = brush;
            Colon2TopDot.Fill = brush;
            Colon2BottomDot.Fill = brush;
        }

        private void CoverScreen()
        {
            try
            {
                _hwnd = new WindowInteropHelper(this).EnsureHandle();

                // Monitor choice order: the owner's monitor, then the primary screen, then the
                // first screen listed; with none, the window keeps its XAML size.
                Screen? screen = null;
                if (Owner != null)
                {
                    IntPtr ownerHwnd = new WindowInteropHelper(Owner).EnsureHandle();
                    if (ownerHwnd != IntPtr.Zero)
                    {
                        screen = Screen.FromHandle(ownerHwnd);
                    }
                }

                screen ??= Screen.PrimaryScreen ?? Screen.AllScreens.FirstOrDefault();
                if (screen == null)
                {
                    return;
                }

                var bounds = screen.Bounds;
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;

                // The same rectangle is applied to the native handle, placing the window above
                // non-topmost windows; 0x0040 is the Win32 SWP_SHOWWINDOW flag.
                SetWindowPos(_hwnd, HWND_TOPMOST, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0040);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so the window still opens, just without
                // covering the screen.
                CrashLogger.LogException("TimerFullscreenWindow.CoverScreen", ex);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr ins, int x, int y, int cx, int cy, uint flags);
    }
}
