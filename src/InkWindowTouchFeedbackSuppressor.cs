using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace CalmeFen;

/// <summary>
/// Keeps Windows' own touch and pen feedback (contact visualization, press-and-hold ring and
/// right-click emulation, tap and flick feedback) off the ink areas of a window, where it would
/// cover fresh ink or turn a resting pen into a right click.
/// </summary>
internal static class InkWindowTouchFeedbackSuppressor
{
    /// <summary>Turns the feedback off on the window and on the given ink area roots.</summary>
    internal static void Attach(Window window, params UIElement[] inkAreaRoots) =>
        Attach(window, forMeetingWindow: false, inkAreaRoots);

    /// <summary>
    /// As <see cref="Attach(Window, UIElement[])"/>; with <paramref name="forMeetingWindow"/> the
    /// whole window counts as an ink area too, not only the given roots.
    /// </summary>
    internal static void Attach(Window window, bool forMeetingWindow, params UIElement[] inkAreaRoots)
    {
        if (forMeetingWindow)
            SetElementFeedback(window, false);
        foreach (var root in inkAreaRoots)
        {
            if (root != null)
                SetElementFeedback(root, false);
        }

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero)
        {
            SuppressWindowFeedback(hwnd);
            return;
        }

        // Not shown yet: applied once its handle exists.
        void OnSourceInitialized(object? sender, EventArgs e)
        {
            window.SourceInitialized -= OnSourceInitialized;
            SuppressWindowFeedback(new WindowInteropHelper(window).Handle);
        }
        window.SourceInitialized += OnSourceInitialized;
    }

    /// <summary>Gives the roots their default feedback back (e.g. when an inset board closes).</summary>
    internal static void DetachInkAreaRoots(params UIElement[] inkAreaRoots)
    {
        foreach (var root in inkAreaRoots)
        {
            if (root == null)
                continue;
            root.ClearValue(Stylus.IsPressAndHoldEnabledProperty);
            root.ClearValue(Stylus.IsFlicksEnabledProperty);
            root.ClearValue(Stylus.IsTapFeedbackEnabledProperty);
            root.ClearValue(Stylus.IsTouchFeedbackEnabledProperty);
        }
    }

    private static void SetElementFeedback(DependencyObject element, bool enabled)
    {
        Stylus.SetIsPressAndHoldEnabled(element, enabled);
        Stylus.SetIsFlicksEnabled(element, enabled);
        Stylus.SetIsTapFeedbackEnabled(element, enabled);
        Stylus.SetIsTouchFeedbackEnabled(element, enabled);
    }

    // FEEDBACK_TYPE values of SetWindowFeedbackSetting.
    private const int FeedbackTouchContactVisualization = 1;
    private const int FeedbackPenPressAndHold = 5;
    private const int FeedbackPenRightTap = 6;
    private const int FeedbackTouchPressAndHold = 9;
    private const int FeedbackTouchRightTap = 10;

    private static void SuppressWindowFeedback(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !OperatingSystem.IsWindowsVersionAtLeast(6, 2))
            return;
        foreach (var type in new[]
                 {
                     FeedbackTouchContactVisualization, FeedbackPenPressAndHold, FeedbackPenRightTap,
                     FeedbackTouchPressAndHold, FeedbackTouchRightTap,
                 })
        {
            int off = 0;
            SetWindowFeedbackSetting(hwnd, type, 0, sizeof(int), ref off);
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowFeedbackSetting(IntPtr hwnd, int feedback, uint flags, uint size, ref int configuration);
}
