/*
 * Shows a small, frameless, topmost window near the top-right corner of the monitor that holds an
 * anchor window. The window displays a running mm:ss time and a blinking dot. PrepareHidden
 * creates the native window ahead of time by showing and then hiding it at zero opacity.
 * ShowAndStartTimer resets the stopwatch, starts a one-second clock timer and a 500 ms blink
 * timer, shows the window, and once layout has run, strips its frame styles and places it.
 * HideAndStopTimer stops both timers and drops them. Placement turns logical sizes into device
 * pixels using this window's own DPI before calling SetWindowPos.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace CalmeFen.Recording;

public partial class RecordingIndicatorWindow : Window
{
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y,
        int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    /// <summary>
    /// Indices passed to GetWindowLong and SetWindowLong to read and write the standard and
    /// extended style words.
    /// </summary>
    private const int GWL_STYLE   = -16;
    private const int GWL_EXSTYLE = -20;

    /// <summary>
    /// Frame bits that TryApplyChrome clears, plus the extended tool-window bit it adds.
    /// </summary>
    private const int WS_BORDER     = 0x00800000;
    private const int WS_DLGFRAME   = 0x00400000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    /// <summary>
    /// Logical 96-DPI sizes that RepositionToTopRight multiplies by the window's DPI scale.
    /// LogicalWindowWidth is used only while ActualWidth is still 0, and LogicalHeight is a minimum
    /// height.
    /// </summary>
    private const int BlueMinLogicalWidth = 60;
    private const double LogicalWindowWidth = 200;
    private const int LogicalHeight   = 40;
    private const int MarginFromEdge  = 15;

    /// <summary>
    /// The clock text always reads elapsed time from here, so timer tick jitter never builds up
    /// into the displayed time.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Created lazily in ShowAndStartTimer and set back to null in HideAndStopTimer, so each show
    /// after a hide builds fresh timers.
    /// </summary>
    private DispatcherTimer? _timer;
    private DispatcherTimer? _blinkTimer;
    /// <summary>
    /// Native handle set by TryApplyChrome. While it is IntPtr.Zero, RepositionToTopRight does
    /// nothing.
    /// </summary>
    private IntPtr _hwnd;
    /// <summary>
    /// Set only after both style writes succeed, so the styles are applied at most once and a
    /// failed attempt is retried on the next call.
    /// </summary>
    private bool _chromeApplied;
    /// <summary>
    /// Only used to choose the monitor. When it is null, placement falls back to the primary
    /// screen.
    /// </summary>
    private Window? _screenAnchor;

    public RecordingIndicatorWindow()
    {
        InitializeComponent();
        Loaded += OnFirstLoaded;
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes itself so this handler runs only once, even if Loaded is raised again.
        Loaded -= OnFirstLoaded;
        TryApplyChrome();
        RepositionToTopRight();
    }

    public void PrepareHidden(Window screenAnchor)
    {
        _screenAnchor = screenAnchor;
        // Owner is cleared so the indicator has no owner relationship with the anchor window.
        Owner = null;

        // Showing at zero opacity and then hiding creates the native window without a visible
        // flash. The previous opacity is restored afterwards.
        double prevOpacity = Opacity;
        Opacity = 0;
        Show();
        Hide();
        Opacity = prevOpacity;
    }

    /// <summary>Match indicator size/position to the recorded monitor after per-window DPI changes.</summary>
    public void SetScreenAnchorAndReposition(Window screenAnchor)
    {
        _screenAnchor = screenAnchor;
        RepositionToTopRight();
    }

    private void TryApplyChrome()
    {
        if (_chromeApplied)
            return;

        try
        {
            // EnsureHandle creates the HWND if it doesn't exist yet, so this works before the
            // first Show.
            _hwnd = new WindowInteropHelper(this).EnsureHandle();

            int style = GetWindowLong(_hwnd, GWL_STYLE);
            // Removes the border, dialog frame and resizable frame so that only the XAML content
            // draws. The tool-window style keeps the window off the taskbar.
            style &= ~(WS_BORDER | WS_DLGFRAME | WS_THICKFRAME);
            SetWindowLong(_hwnd, GWL_STYLE, style);

            int ex = GetWindowLong(_hwnd, GWL_EXSTYLE);
            SetWindowLong(_hwnd, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW);

            _chromeApplied = true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Record: Indicator TryApplyChrome", ex);
        }
    }

    public void ShowAndStartTimer(Window screenAnchor)
    {
        _screenAnchor = screenAnchor;
        Owner = null;

        // Resets the text and the width floor, because a previous session may have widened the
        // bar.
        RecordingTimeText.Text = "00:00";
        IndicatorBorder.MinWidth = BlueMinLogicalWidth;
        _stopwatch.Restart();

        // The dot starts fully opaque, and OnBlinkTick then alternates it between 1.0 and 0.2.
        RecordingDot.Opacity = 1;

        _timer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Removing before adding keeps exactly one subscription when ShowAndStartTimer is called
        // again on the same timer instance.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        _timer.Start();

        _blinkTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _blinkTimer.Tick -= OnBlinkTick;
        _blinkTimer.Tick += OnBlinkTick;
        _blinkTimer.Start();

        Show();
        // Queued at Loaded priority so that layout has produced ActualWidth and ActualHeight
        // before the size and position are computed.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateLayout();
            TryApplyChrome();
            RepositionToTopRight();
        }, DispatcherPriority.Loaded);
    }

    public void HideAndStopTimer()
    {
        _timer?.Stop();
        _timer = null;
        _blinkTimer?.Stop();
        _blinkTimer = null;
        _stopwatch.Stop();
        Hide();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        TimeSpan elapsed = _stopwatch.Elapsed;
        // Minutes come from TotalMinutes truncated, so they keep counting past 59 instead of
        // rolling into hours. For example, 1 h 5 min 7 s shows as 65:07.
        RecordingTimeText.Text = $"{(int)elapsed.TotalMinutes:D2}:{elapsed.Seconds:D2}";
        GrowBlueBarWidthToFitContent();
    }

    /// <summary>Blue bar width follows content (min. <see cref="BlueMinLogicalWidth"/> logical px at 100% DPI semantics). Fixed height.</summary>
    private void GrowBlueBarWidthToFitContent()
    {
        try
        {
            // The current MinWidth acts as a floor, so the bar only grows during a session. If
            // "09:59" needed 64 and "10:00" measures 62, MinWidth stays 64.
            double floor = IndicatorBorder.MinWidth;
            // Cleared before measuring so DesiredSize reports the content's natural width, not the
            // old floor.
            IndicatorBorder.MinWidth = 0;
            IndicatorBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double naturalW = Math.Max(BlueMinLogicalWidth, IndicatorBorder.DesiredSize.Width);
            IndicatorBorder.MinWidth = Math.Max(floor, naturalW);
        }
        catch
        {
            // keep previous layout
        }
    }

    private void OnBlinkTick(object? sender, EventArgs e)
    {
        // Values at or above 0.5 drop to 0.2 and lower values return to 1.0, giving one full blink
        // cycle per second at the 500 ms interval.
        RecordingDot.Opacity = RecordingDot.Opacity >= 0.5 ? 0.2 : 1.0;
    }

    private void RepositionToTopRight()
    {
        try
        {
            // Makes sure the handle exists. If it still couldn't be obtained, nothing is moved.
            TryApplyChrome();
            if (_hwnd == IntPtr.Zero)
                return;

            // Monitor choice is the one holding the anchor's handle, then the primary screen, then
            // the first listed screen. With no screen at all, the window stays where it is.
            WinForms.Screen? screen = null;
            if (_screenAnchor is not null)
            {
                IntPtr ah = new WindowInteropHelper(_screenAnchor).EnsureHandle();
                if (ah != IntPtr.Zero)
                    screen = WinForms.Screen.FromHandle(ah);
            }

            screen ??= WinForms.Screen.PrimaryScreen;
            if (screen is null && WinForms.Screen.AllScreens.Length > 0)
                screen = WinForms.Screen.AllScreens[0];
            if (screen is null)
                return;

            // WorkingArea excludes the taskbar, so the corner placement doesn't sit under it.
            var wa = screen.WorkingArea;

            // GetDpiForWindow reflects this HWND's DPI (e.g. left monitor vs right when mixed).
            double dpiScale = GetDpiForWindow(_hwnd) / 96.0;
            double logW = ActualWidth > 0 ? ActualWidth : LogicalWindowWidth;
            // At 144 DPI the scale is 1.5: a 200-wide window becomes 300 px and the height is at
            // least 60 px. The margin is Math.Round(22.5), which rounds to even and gives 22. On a
            // working area with Right = 1920, x = 1920 − 22 − 300 = 1598 and y = Top + 22.
            int w = Math.Max(1, (int)Math.Round(logW * dpiScale));
            int h = Math.Max((int)Math.Round(ActualHeight * dpiScale), (int)Math.Round(LogicalHeight * dpiScale));
            int m = (int)Math.Round(MarginFromEdge * dpiScale);

            int x = wa.Right - m - w;
            int y = wa.Top + m;
            // Keeps the window inside the working area. The Math.Max upper bounds stop Math.Clamp
            // from throwing when the window is larger than the area and min would exceed max.
            y = Math.Clamp(y, wa.Top, Math.Max(wa.Top, wa.Bottom - h - m));
            x = Math.Clamp(x, wa.Left, Math.Max(wa.Left, wa.Right - w));

            // Sets the position, the size and the topmost z-order in a single call.
            SetWindowPos(_hwnd, HWND_TOPMOST, x, y, w, h, 0x0010);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Record: Indicator RepositionToTopRight", ex);
        }
    }
}
