/*
 * Decides whether a pen or touch contact on the floating icon ellipse is a tap or a drag, and
 * forwards the result to callback sinks registered per window. TryBeginSession starts a session
 * only when the window has a sink with BeginPress and no other session, and the point hits the
 * ellipse. TryForwardMove switches to dragging once the contact moves more than 25 units, then
 * streams positions. TryCompleteSession ends the drag, toggles on a short tap, or only releases
 * capture. Afterwards the window is marked as awaiting the promoted mouse up, so callers can
 * ignore that echo.
 */
namespace CalmeFen.Toolbar.Pointer;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// Floating ellipse (icon) tap/drag arbiter.
/// </summary>
internal static class ToolbarPointerIconEllipseDispatcher
{
    /// <summary>
    /// Checked on up against the squared distance: any movement beyond 8 (64 squared) without a
    /// drag counts as slop, not a tap.
    /// </summary>
    private const double TapSlopPx = 8.0;
    /// <summary>
    /// A move starts a drag only when its squared distance from the down exceeds this value. A move
    /// to (10,10) from the down gives 200, which is not yet a drag. If the up lands there, 200 &gt;
    /// 64, so the up is neither a tap nor a drag and only releases capture.
    /// </summary>
    private const double DragThresholdSq = 625.0; // 25px squared

    private static readonly Dictionary<int, IconSession> _sessions = [];
    private static readonly Dictionary<Window, FloatingIconEllipseDispatchSink> _sinkByWindow = [];
    /// <summary>
    /// Tick of the latest accepted down for each window. ShouldSwallowPromotedMouse reads it and
    /// uses 0 when no down has been recorded.
    /// </summary>
    private static readonly Dictionary<Window, long> _lastDownTickByWindow = [];
    /// <summary>
    /// Windows whose session ended on a digitizer up and whose promoted mouse up has not yet been
    /// reported through NotifyPromotedMouseUpSeen.
    /// </summary>
    private static readonly HashSet<Window> _awaitingPromotedMouseUp = [];

    public static bool DispatchEnabled { get; set; } = true;

    private sealed class IconSession
    {
        public required Window Window { get; init; }
        public required Point DownInWindow { get; init; }
        public required FloatingIconEllipseDispatchSink Sink { get; init; }
        public bool Dragging { get; set; }
    }

    public static void SetSink(Window window, FloatingIconEllipseDispatchSink? sink)
    {
        if (window is null)
        {
            return;
        }

        if (sink is null)
        {
            _ = _sinkByWindow.Remove(window);
            return;
        }

        _sinkByWindow[window] = sink;
    }

    public static bool IsTrackingContact(int contactId) => _sessions.ContainsKey(contactId);

    public static bool HasActiveSession(Window window)
    {
        foreach (IconSession pointerSession in _sessions.Values)
        {
            if (pointerSession.Window == window)
            {
                return true;
            }
        }

        return false;
    }

    public static void CancelSession(int contactId)
    {
        if (!_sessions.TryGetValue(contactId, out IconSession? session))
        {
            return;
        }

        _ = _sessions.Remove(contactId);
        // Cancelling ends a drag or releases capture but never fires a tap.
        CompleteDragOrRelease(session, tapOnUp: false);
    }

    public static void CancelAllForWindow(Window window)
    {
        // Ids are collected first and cancelled afterwards, so the sink callbacks run outside the
        // enumeration of the dictionary.
        var removeIds = new List<int>();
        foreach (KeyValuePair<int, IconSession> kv in _sessions)
        {
            if (kv.Value.Window == window)
            {
                removeIds.Add(kv.Key);
            }
        }

        foreach (int id in removeIds)
        {
            CancelSession(id);
        }

        _ = _awaitingPromotedMouseUp.Remove(window);
    }

    public static void OnForeignToolbarContactBegan(int contactId)
    {
        if (_sessions.Count == 0)
        {
            return;
        }

        var removeIds = new List<int>();
        foreach (int id in _sessions.Keys)
        {
            if (id != contactId)
            {
                removeIds.Add(id);
            }
        }

        foreach (int id in removeIds)
        {
            CancelSession(id);
        }
    }

    public static bool ShouldSwallowPromotedMouse(Window window, MouseEventArgs e)
    {
        bool hasSession = HasActiveSession(window);
        // A window with no recorded down yields tick 0, so the 200 ms recency test is measured
        // from system start and does not trip. For that window, only live contacts, a
        // stylus-backed event or this window's active session can mark the mouse as promoted.
        _ = _lastDownTickByWindow.TryGetValue(window, out long tick);
        bool promoted = ToolbarPointerPromotedMousePolicy.IsPromotedForHostMouseHybridGuard(
            e,
            ToolbarPointerArbiter.DigitizerContactsDown,
            tick,
            hasSession,
            false);
        return promoted;
    }

    public static bool IsAwaitingPromotedMouseUp(Window window)
    {
        return _awaitingPromotedMouseUp.Contains(window);
    }

    public static bool ShouldSuppressMouseTapAfterDigitizer(Window window, MouseEventArgs e)
    {
        if (ContactManager.ClassifyMouse(e) != PointerSource.PromotedMouse)
        {
            return false;
        }

        // Only promoted mouse events are suppressed, and only while a session is live or the
        // window's promoted up is still pending.
        return _awaitingPromotedMouseUp.Contains(window) || HasActiveSession(window);
    }

    public static void NotifyPromotedMouseUpSeen(Window window)
    {
        _ = _awaitingPromotedMouseUp.Remove(window);
    }

    public static bool TryBeginSession(
        ToolbarInputHitResolver resolver,
        Window window,
        int contactId,
        Point posInWindow,
        PointerIntent intent,
        StylusDevice? stylus = null,
        TouchDevice? touch = null)
    {
        if (!DispatchEnabled)
        {
            ToolbarPointerArbiterDebug.LogIconEllipse("DownMiss", contactId, posInWindow, "disabled");
            return false;
        }

        if (intent != PointerIntent.IconEllipseGesture)
        {
            ToolbarPointerArbiterDebug.LogIconEllipse("DownMiss", contactId, posInWindow, $"intent={intent}");
            return false;
        }

        if (!_sinkByWindow.TryGetValue(window, out FloatingIconEllipseDispatchSink? sink) || sink.BeginPress is null)
        {
            ToolbarPointerArbiterDebug.LogIconEllipse("DownMiss", contactId, posInWindow, "noSink");
            return false;
        }

        // One session per window: a second contact on the same window is refused while the first
        // is tracked.
        if (HasActiveSession(window))
        {
            ToolbarPointerArbiterDebug.LogIconEllipse("DownMiss", contactId, posInWindow, "busy");
            return false;
        }

        if (!resolver.TryGetFloatingIconEllipsePoint(posInWindow, out Point ellipsePt))
        {
            ToolbarPointerArbiterDebug.LogIconEllipse("DownMiss", contactId, posInWindow, "missEllipse");
            return false;
        }

        // The session is stored before BeginPress runs, so IsTrackingContact and HasActiveSession
        // already report it during that callback. A new down also clears any pending promoted-up
        // mark for the window.
        _sessions[contactId] = new IconSession
        {
            Window = window,
            DownInWindow = posInWindow,
            Sink = sink,
        };
        _lastDownTickByWindow[window] = Environment.TickCount64;
        _ = _awaitingPromotedMouseUp.Remove(window);

        // Capture goes to the sink's own element when it has one, and otherwise to the window.
        UIElement captureTarget = sink.CaptureTarget ?? window;
        sink.BeginPress(new FloatingIconEllipsePressArgs
        {
            ContactId = contactId,
            PosInWindow = posInWindow,
            PosInIconEllipse = ellipsePt,
            CaptureTarget = captureTarget,
            Stylus = stylus,
            Touch = touch,
        });

        ToolbarPointerArbiterDebug.LogIconEllipse("Down", contactId, posInWindow, "ok");
        return true;
    }

    public static bool TryForwardMove(int contactId, Point posInWindow)
    {
        if (!_sessions.TryGetValue(contactId, out IconSession? session))
        {
            return false;
        }

        double dx = posInWindow.X - session.DownInWindow.X;
        double dy = posInWindow.Y - session.DownInWindow.Y;
        if (!session.Dragging)
        {
            if ((dx * dx) + (dy * dy) <= DragThresholdSq)
            {
                return true;
            }

            // The move that crosses the threshold only raises DragBegin. Positions are forwarded
            // through DragMove from the next move on.
            session.Dragging = true;
            session.Sink.DragBegin?.Invoke();
            ToolbarPointerArbiterDebug.LogIconEllipse("DragBegin", contactId, posInWindow, "ok");
            return true;
        }

        session.Sink.DragMove?.Invoke(new FloatingIconEllipseMoveArgs
        {
            ContactId = contactId,
            PosInWindow = posInWindow,
        });
        return true;
    }

    public static bool TryCompleteSession(int contactId, Point posInWindow, out string? detail)
    {
        detail = null;
        if (!_sessions.TryGetValue(contactId, out IconSession? session))
        {
            return false;
        }

        _ = _sessions.Remove(contactId);

        // A finished drag raises DragEnd and releases capture, and fires no tap.
        if (session.Dragging)
        {
            CompleteDragOrRelease(session, tapOnUp: false);
            _ = _awaitingPromotedMouseUp.Add(session.Window);
            ToolbarPointerArbiterDebug.LogIconEllipse("Up", contactId, posInWindow, "dragEnd");
            return true;
        }

        Vector delta = posInWindow - session.DownInWindow;
        if ((delta.X * delta.X) + (delta.Y * delta.Y) > TapSlopPx * TapSlopPx)
        {
            session.Sink.ReleaseCapture?.Invoke();
            _ = _awaitingPromotedMouseUp.Add(session.Window);
            detail = "slop";
            ToolbarPointerArbiterDebug.LogIconEllipse("Up", contactId, posInWindow, detail);
            return true;
        }

        // A tap toggles before capture is released. Every path that ends a session here returns
        // true and marks the window as awaiting its promoted mouse up, including the slop case.
        session.Sink.TapToggle?.Invoke();
        session.Sink.ReleaseCapture?.Invoke();
        _ = _awaitingPromotedMouseUp.Add(session.Window);
        ToolbarPointerArbiterDebug.LogIconEllipse("Up", contactId, posInWindow, "tap");
        return true;
    }

    private static void CompleteDragOrRelease(IconSession session, bool tapOnUp)
    {
        if (session.Dragging)
        {
            session.Sink.DragEnd?.Invoke();
        }
        else if (tapOnUp)
        {
            session.Sink.TapToggle?.Invoke();
        }

        session.Sink.ReleaseCapture?.Invoke();
    }
}
