/*
 * Records diagnostics for finger, stylus and mouse presses on windows whose type name starts with
 * "Meeting", to show where a press landed and which element WPF picked for it. Attach runs once
 * per window, after it has loaded: it logs a style and DPI snapshot, adds routed Preview handlers,
 * and hooks the window procedure. Each handler builds one line from the position, DPI, capture
 * owners, source chain, two hit tests and a geometric button lookup, then passes it through
 * Log(window, ...). Every entry point checks Enabled first, so switching it off at runtime
 * silences windows that are already attached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CalmeFen;

/// <summary>
/// Finger-touch miss debugging for meeting windows.
/// Set <see cref="Enabled"/> = false to silence at runtime.
///
/// Preview* / WndProc lines show whether the event ever reached WPF (touch vs promoted mouse).
/// </summary>
internal static class MeetingPointerHitDebug {
    internal const string Prefix = "[MeetHit]";

    internal static bool Enabled { get; set; } = false;

    /// <summary>
    /// Weak keys record which windows are attached without keeping closed windows alive, so calling
    /// Attach again adds no duplicate handlers or hooks.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _attached = new();

    /// <summary>
    /// Matching is by runtime type name with an ordinal prefix test, so a subclass named "MeetingX"
    /// qualifies and "meetingX" does not.
    /// </summary>
    internal static bool ShouldLog(Window? window) =>
        Enabled && window is not null &&
        window.GetType().Name.StartsWith("Meeting", StringComparison.Ordinal);

    internal static void Log(string message) {
        if (!Enabled) return;
    }

    internal static void Log(Window? window, string message) {
        if (!Enabled || !ShouldLog(window)) return;
        // The counter is shared by all windows, so numbers give one global order of events across
        // meeting windows.
        int n = Interlocked.Increment(ref _seq);
        Log($"{window!.GetType().Name} #{n} {message}");
    }

    internal static void LogClickGuard(Window? window, string message) =>
        Log(window, $"ClickGuard {message}");

    internal static void Attach(Window? window) {
        if (!Enabled || window is null) return;
        if (_attached.TryGetValue(window, out _)) return;
        _attached.Add(window, new object());
        // The HWND and layout only exist after load, so an unloaded window defers all three steps
        // to its Loaded event.
        if (window.IsLoaded) {
            LogSnapshot(window);
            AddPreviewHandlers(window);
            TryAddWndProcHook(window);
        } else {
            window.Loaded += (_, _) => {
                LogSnapshot(window);
                AddPreviewHandlers(window);
                TryAddWndProcHook(window);
            };
        }
    }

    internal static string Pt(Point p) => $"({p.X:F1},{p.Y:F1})";

    internal static string DpiTag(Window window) {
        try {
            DpiScale scale = VisualTreeHelper.GetDpi(window);
            // A non-positive scale falls back to 1.0 so the pixel sizes stay usable; at scale 1.5,
            // a 400-DIP-wide window reports px=600.
            double sx = scale.DpiScaleX > 0 ? scale.DpiScaleX : 1.0;
            double sy = scale.DpiScaleY > 0 ? scale.DpiScaleY : 1.0;
            return $"dpi={sx:F2}/{sy:F2} dip={window.ActualWidth:F0}x{window.ActualHeight:F0} " +
                   $"px={window.ActualWidth * sx:F0}x{window.ActualHeight * sy:F0} layered={window.AllowsTransparency}";
        } catch (Exception ex) {
            return $"dpi=? ex={ex.GetType().Name}";
        }
    }

    internal static string DescribeSource(object? source) {
        if (source is not DependencyObject obj) {
            return source?.GetType().Name ?? "null";
        }
        var parts = new List<string>(8);
        // Walks at most 10 steps up the visual tree from the source, so the output reads innermost
        // first, for example "Path<-Grid<-Button:PenButton".
        for (int depth = 0; depth < 10 && obj is not null; depth++, obj = VisualTreeHelper.GetParent(obj)) {
            if (obj is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name)) {
                parts.Add($"{fe.GetType().Name}:{fe.Name}");
            } else {
                parts.Add(obj.GetType().Name);
            }
        }
        return string.Join("<-", parts);
    }

    internal static string DescribeHit(UIElement root, Point posInWindow) {
        if (root is null) return "root=null";
        string inputHit;
        string visHit;
        // Each hit test has its own try block, so if one throws the other result is still reported
        // next to it.
        try {
            inputHit = DescribeSource(root.InputHitTest(posInWindow));
        } catch (Exception ex) {
            inputHit = $"InputHitEX:{ex.GetType().Name}";
        }
        try {
            visHit = DescribeSource(ToolbarInputHitResolver.HitTestInputVisible(root, posInWindow)?.VisualHit);
        } catch (Exception ex) {
            visHit = $"VisHitEX:{ex.GetType().Name}";
        }
        return $"inputHit={inputHit} visHit={visHit}";
    }

    internal static string LayoutButtonAt(Window? window, Point posInWindow) {
        if (window is null) return "(no-win)";
        Button? best = null;
        Rect bestRect = default;
        // Pure geometry: among visible, hit-testable buttons whose window-space bounds contain the
        // point, the one with the smallest area wins. A 40x40 button nested in a 200x40 one is
        // chosen (1600 < 8000), and on equal areas the first button visited is kept.
        WalkButtons(window, (btn, rect) => {
            if (!rect.Contains(posInWindow)) return;
            if (best is not null && rect.Width * rect.Height >= bestRect.Width * bestRect.Height) return;
            best = btn;
            bestRect = rect;
        });
        return best is null
            ? "(none)"
            : $"{Btn(best)} rect=({bestRect.X:F1},{bestRect.Y:F1},{bestRect.Width:F1}x{bestRect.Height:F1})";
    }

    internal static string Btn(Button? button) {
        if (button is null) return "(null)";
        if (!string.IsNullOrEmpty(button.Name)) return button.Name;
        return button.GetType().Name;
    }

    internal static string CaptureTag() {
        string stylusCap = NameOrType(Stylus.Captured);
        string mouseCap = NameOrType(Mouse.Captured);
        return $"stylusCap={stylusCap} mouseCap={mouseCap}";
    }

    private static int _seq;

    /// <summary>
    /// Extended style bits are read straight from the HWND, so the log shows the native layered and
    /// transparent flags and not only the WPF property.
    /// </summary>
    private static void LogSnapshot(Window window) {
        string exStyle = "?";
        try {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            int ex = NativeGetWindowLong(hwnd, GwlExStyle);
            exStyle = $"0x{ex:X8} layeredBit={((ex & WsExLayered) != 0)} transparentBit={((ex & WsExTransparent) != 0)} hwnd=0x{hwnd.ToInt64():X}";
        } catch (Exception ex) {
            exStyle = ex.GetType().Name;
        }

        Log(window, $"ATTACH {DpiTag(window)} owner={window.Owner?.GetType().Name ?? "none"} " +
                    $"style={window.WindowStyle} ex={exStyle}");
    }

    private static void AddPreviewHandlers(Window window) {
        // Each handler is registered with handledEventsToo set to true, so an event is still
        // logged after another handler has marked it handled.
        window.AddHandler(UIElement.PreviewStylusDownEvent,
            new StylusDownEventHandler((_, e) => LogDigitizer(window, "PreviewStylusDown", e, e.StylusDevice)), true);
        window.AddHandler(UIElement.PreviewStylusUpEvent,
            new StylusEventHandler((_, e) => LogDigitizer(window, "PreviewStylusUp", e, e.StylusDevice)), true);
        window.AddHandler(UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, e) => LogTouch(window, "PreviewTouchDown", e)), true);
        window.AddHandler(UIElement.PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>((_, e) => LogTouch(window, "PreviewTouchUp", e)), true);
        window.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) => LogMouse(window, "PreviewMouseDown", e)), true);
        window.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, e) => LogMouse(window, "PreviewMouseUp", e)), true);
    }

    private static void LogDigitizer(Window window, string phase, StylusEventArgs e, StylusDevice? stylus) {
        // Enabled is checked again on every event because it can be switched off after the
        // handlers were added.
        if (!ShouldLog(window)) return;
        Point pos = e.GetPosition(window);
        string tablet = stylus?.TabletDevice?.Type.ToString() ?? "null";
        Log(window, $"{phase} tablet={tablet} id={stylus?.Id.ToString() ?? "-"} pos={Pt(pos)} " +
                    $"handled={e.Handled} {DpiTag(window)} {CaptureTag()} " +
                    $"src={DescribeSource(e.OriginalSource)} {DescribeHit(window, pos)} " +
                    $"layoutBtn={LayoutButtonAt(window, pos)}");
    }

    private static void LogTouch(Window window, string phase, TouchEventArgs e) {
        if (!ShouldLog(window)) return;
        Point pos;
        try {
            pos = e.GetTouchPoint(window).Position;
        } catch (Exception ex) {
            // If the touch point cannot be read, only the phase, exception type and source are
            // logged, and the richer line is skipped.
            Log(window, $"{phase} GetTouchPoint EX={ex.GetType().Name} src={DescribeSource(e.OriginalSource)}");
            return;
        }
        Log(window, $"{phase} id={e.TouchDevice?.Id.ToString() ?? "-"} pos={Pt(pos)} " +
                    $"handled={e.Handled} {DpiTag(window)} {CaptureTag()} " +
                    $"src={DescribeSource(e.OriginalSource)} {DescribeHit(window, pos)} " +
                    $"layoutBtn={LayoutButtonAt(window, pos)}");
    }

    private static void LogMouse(Window window, string phase, MouseButtonEventArgs e) {
        if (!ShouldLog(window)) return;
        Point pos = e.GetPosition(window);
        // A mouse event raised from a stylus or touch carries a StylusDevice, so null here means a
        // real mouse.
        bool promoted = e.StylusDevice is not null;
        string tablet = e.StylusDevice?.TabletDevice?.Type.ToString() ?? "RealMouse";
        Log(window, $"{phase} promoted={promoted} tablet={tablet} id={e.StylusDevice?.Id.ToString() ?? "-"} " +
                    $"pos={Pt(pos)} handled={e.Handled} {DpiTag(window)} {CaptureTag()} " +
                    $"src={DescribeSource(e.OriginalSource)} {DescribeHit(window, pos)} " +
                    $"layoutBtn={LayoutButtonAt(window, pos)}");
    }

    private static void TryAddWndProcHook(Window window) {
        try {
            if (PresentationSource.FromVisual(window) is not HwndSource src) return;
            // The hook only observes: it returns zero and never sets handled, so every message
            // keeps flowing to WPF.
            src.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) => {
                if (msg is not (WmPointerDown or WmPointerUp or WmLButtonDown or WmLButtonUp)) {
                    return IntPtr.Zero;
                }
                // The pointer id is the low word of wParam.
                int pid = (int)(wParam.ToInt64() & 0xffff);
                // Casting to short keeps coordinates that are negative on monitors left of or
                // above the primary one.
                int rawX = unchecked((short)(lParam.ToInt64() & 0xffff));
                int rawY = unchecked((short)((lParam.ToInt64() >> 16) & 0xffff));
                string tag = msg switch {
                    WmPointerDown => "WM_POINTERDOWN",
                    WmPointerUp => "WM_POINTERUP",
                    WmLButtonDown => "WM_LBUTTONDOWN",
                    _ => "WM_LBUTTONUP",
                };
                string dip = "";
                try {
                    var dev = src.CompositionTarget?.TransformFromDevice;
                    // Only the mouse-button messages are converted, since their lParam holds
                    // client-area device pixels; at scale 1.5, raw (300,150) becomes dip
                    // (200,100). Conversion errors are swallowed and dip stays empty.
                    if (dev is { } m && msg is WmLButtonDown or WmLButtonUp) {
                        Point d = m.Transform(new Point(rawX, rawY));
                        dip = $" dip={Pt(d)}";
                    }
                } catch { }
                Log(window, $"WndProc {tag} hwnd=0x{hwnd.ToInt64():X} pid={pid} raw=({rawX},{rawY}){dip}");
                return IntPtr.Zero;
            });
        } catch (Exception ex) {
            Log(window, $"WndProc hook failed {ex.GetType().Name}:{ex.Message}");
        }
    }

    private static void WalkButtons(DependencyObject root, Action<Button, Rect> visit) {
        Window? win = root as Window ?? Window.GetWindow(root);
        if (win is null) return;
        Walk(root, win, visit);
    }

    /// <summary>
    /// Recursion goes on into a button's children as well, so nested buttons are also visited.
    /// </summary>
    private static void Walk(DependencyObject node, Window window, Action<Button, Rect> visit) {
        if (node is Button btn && btn.IsVisible && btn.IsHitTestVisible &&
            btn.ActualWidth > 0 && btn.ActualHeight > 0) {
            try {
                // Both corners are transformed and then ordered with min/max, so a mirrored or
                // flipped transform still yields a valid rectangle. A button that cannot be
                // transformed to the window is skipped.
                Point tl = btn.TransformToAncestor(window).Transform(new Point(0, 0));
                Point br = btn.TransformToAncestor(window).Transform(
                    new Point(btn.ActualWidth, btn.ActualHeight));
                var r = new Rect(
                    new Point(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y)),
                    new Point(Math.Max(tl.X, br.X), Math.Max(tl.Y, br.Y)));
                visit(btn, r);
            } catch { }
        }
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++) {
            Walk(VisualTreeHelper.GetChild(node, i), window, visit);
        }
    }

    private static string NameOrType(IInputElement? el) {
        if (el is null) return "null";
        if (el is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name)) {
            return $"{fe.GetType().Name}:{fe.Name}";
        }
        return el.GetType().Name;
    }

    private static int NativeGetWindowLong(IntPtr hwnd, int index) {
        // In a 64-bit process the pointer-sized entry point is used; truncating to int keeps the
        // low 32 bits, which hold the extended-style flags tested here.
        if (IntPtr.Size == 8) {
            return unchecked((int)GetWindowLongPtr64(hwnd, index).ToInt64());
        }
        return GetWindowLong32(hwnd, index);
    }

    private const int WmPointerDown = 0x0246;
    private const int WmPointerUp = 0x0247;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int GwlExStyle = -20;
    private const int WsExLayered = 0x00080000;
    private const int WsExTransparent = 0x00000020;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
}
