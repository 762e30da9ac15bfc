/*
 * Turns a pen or touch press on a toolbar button into a single click, keeping one pending press
 * per contact id from down to up. On down, TryBeginSession (or TryBeginSessionWithButton, when the
 * caller already has the button) stores the button, window, resolver, down point and intent, and
 * highlights the button. On up, TryCompleteSession removes the session and clicks only if the
 * contact was not an ink gesture, stayed within the DPI-scaled slop and is still over the same
 * button. Both collections are static and shared by all windows. The cancel methods drop pending
 * presses without clicking.
 */
namespace CalmeFen.Toolbar.Pointer;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

internal static class ToolbarPointerClassicDispatcher
{
    /// <summary>
    /// When false, both begin methods return false, so no new session starts. Sessions already
    /// stored can still complete.
    /// </summary>
    public static bool DispatchEnabled { get; set; } = true;

    private sealed class ClassicSession
    {
        public ClassicSession(
            ToolbarInputHitResolver resolver,
            Window window,
            ButtonBase target,
            Point downInWindow,
            PointerIntent intent)
        {
            Resolver = resolver;
            Window = window;
            Target = target;
            DownInWindow = downInWindow;
            Intent = intent;
        }

        public ToolbarInputHitResolver Resolver { get; }
        public Window Window { get; }
        public ButtonBase Target { get; }
        public Point DownInWindow { get; }
        public PointerIntent Intent { get; }
    }

    /// <summary>
    /// Pending presses keyed by contact id. An entry lives from an accepted down until its up, a
    /// cancel, or the start of another toolbar contact.
    /// </summary>
    private static readonly Dictionary<int, ClassicSession> _sessions = [];

    /// <summary>
    /// Contacts whose last up produced a click through this class. An id stays here until that
    /// contact id begins again.
    /// </summary>
    private static readonly HashSet<int> _recentArbiterClickContactIds = [];

    public static bool IsTrackingContact(int contactId) => _sessions.ContainsKey(contactId);

    public static void CancelSession(int contactId) => _sessions.Remove(contactId);

    public static void CancelAllSessions() => _sessions.Clear();

    public static bool ShouldSuppressWindowFallbackForContact(int contactId) => _sessions.ContainsKey(contactId);

    public static bool ShouldSuppressAttachClickSuppressForContact(int contactId)
        => _recentArbiterClickContactIds.Contains(contactId);

    /// <summary>
    /// A new toolbar contact discards every other pending press without clicking, and keeps only a
    /// session already stored under its own id. Keys are gathered into a list first, so the
    /// dictionary is not changed while it is being enumerated.
    /// </summary>
    public static void OnForeignToolbarContactBegan(int contactId)
    {
        if (_sessions.Count == 0)
        {
            return;
        }

        var staleContactKeys = new List<int>();
        foreach (var key in _sessions.Keys)
        {
            if (key != contactId)
            {
                staleContactKeys.Add(key);
            }
        }

        foreach (var key in staleContactKeys)
        {
            _sessions.Remove(key);
        }
    }

    public static bool TryBeginSession(
        ToolbarInputHitResolver resolver,
        Window window,
        int contactId,
        Point posInWindow,
        PointerIntent intent)
    {
        // The id is cleared from the recent-click set before any check. A leftover entry from an
        // earlier tap with the same id therefore never survives a new down, even a down that is
        // refused.
        _recentArbiterClickContactIds.Remove(contactId);

        if (!DispatchEnabled)
        {
            ToolbarPointerArbiterDebug.LogClassicDispatch("DownMiss", contactId, posInWindow, "disabled");
            return false;
        }

        // Only these three intents have a button resolver below; a down with any other intent is
        // refused.
        if (intent is not (PointerIntent.ClassicToolbarClick or PointerIntent.Flyout or PointerIntent.RulerChrome))
        {
            ToolbarPointerArbiterDebug.LogClassicDispatch("DownMiss", contactId, posInWindow, $"intent={intent}");
            return false;
        }

        ButtonBase? button = ResolveToolbarButtonAt(resolver, posInWindow, intent);
        if (button is null)
        {
            ToolbarPointerArbiterDebug.LogClassicDispatch("DownMiss", contactId, posInWindow, "noButton");
            return false;
        }

        return TryBeginSessionWithButton(resolver, window, contactId, posInWindow, intent, button);
    }

    public static bool TryBeginSessionWithButton(
        ToolbarInputHitResolver resolver,
        Window window,
        int contactId,
        Point posInWindow,
        PointerIntent intent,
        ButtonBase button)
    {
        _recentArbiterClickContactIds.Remove(contactId);

        if (!DispatchEnabled)
        {
            return false;
        }

        // A repeated down for the same contact on the same button keeps the existing session and
        // its original down point. A different button replaces the session.
        if (_sessions.TryGetValue(contactId, out ClassicSession? existing) && existing.Target == button)
        {
            return true;
        }

        _sessions[contactId] = new ClassicSession(resolver, window, button, posInWindow, intent);
        // Only plain Button targets go through ClickGuard.ConsumeBlock. Other ButtonBase types
        // skip it but still get the press highlight.
        if (button is Button gestureButton)
        {
            ClickGuard.ConsumeBlock(gestureButton);
        }

        ClickGuard.SetPressHighlight(button);
        ToolbarPointerArbiterDebug.LogClassicDispatch("Down", contactId, posInWindow,
            $"btn={button.Name} intent={intent}");
        return true;
    }

    public static bool TryCompleteSession(int contactId, Point posInWindow, out string? detail)
    {
        detail = null;
        if (!_sessions.TryGetValue(contactId, out ClassicSession? session))
        {
            return false;
        }

        // The session is removed and the highlight cleared before any check, so every outcome of
        // this up, success or failure, ends the press.
        _sessions.Remove(contactId);
        ClickGuard.ClearPressHighlight();

        if (ClickGuard.IsInkGesture(session.Window, contactId))
        {
            detail = "inkGesture";
            ToolbarPointerArbiterDebug.LogClassicDispatch("UpFail", contactId, posInWindow, detail);
            return false;
        }

        // Slop is tested per axis, not as a distance. At DPI scale 1.0 it is 8 DIP (8 × max(1,
        // 0.85)). At 1.5 it is 8 × 1.275 = 10.2, so an up 11 DIP to the right of the down fails.
        double slop = ToolbarPointerMetrics.ClickSlopDip(session.Window);
        Vector delta = posInWindow - session.DownInWindow;
        if (Math.Abs(delta.X) > slop || Math.Abs(delta.Y) > slop)
        {
            detail = $"slop dx={delta.X:F1} dy={delta.Y:F1} max={slop:F1}";
            ToolbarPointerArbiterDebug.LogClassicDispatch("UpFail", contactId, posInWindow, detail);
            return false;
        }

        if (!TryAcceptUpForSession(session, posInWindow, out detail))
        {
            ToolbarPointerArbiterDebug.LogClassicDispatch("UpFail", contactId, posInWindow, detail ?? "btnMismatch");
            return false;
        }

        // Recorded before the click is dispatched, so ShouldSuppressAttachClickSuppressForContact
        // already reports this contact when the click arrives.
        _recentArbiterClickContactIds.Add(contactId);

        if (session.Target is Button attachedButton)
        {
            ClickGuard.DispatchClickAfterUp(session.Window, attachedButton, contactId);
        }
        else
        {
            // Non-Button targets get a Click routed event queued at Input priority on the window's
            // dispatcher, so it runs after this up handler returns. Any exception thrown while
            // raising it is caught and dropped.
            session.Window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                try
                {
                    session.Target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, session.Target));
                }
                catch
                {
                    // ignored
                }
            });
        }

        detail = $"click btn={session.Target.Name} intent={session.Intent}";
        ToolbarPointerArbiterDebug.LogClassicDispatch("Up", contactId, posInWindow, detail);
        return true;
    }

    private static ButtonBase? ResolveToolbarButtonAt(ToolbarInputHitResolver resolver, Point posInWindow, PointerIntent intent)
    {
        // Ruler and flyout intents each use their own hit test. Every other intent tries the
        // classic toolbar first and falls back to the floating toolbar.
        return intent switch
        {
            PointerIntent.RulerChrome => resolver.HitRulerChromeButton(posInWindow),
            PointerIntent.Flyout => resolver.HitFlyoutToolbarButton(posInWindow),
            _ => resolver.HitClassicToolbarButton(posInWindow) ?? resolver.HitFloatingToolbarButton(posInWindow)
        };
    }

    private static bool TryAcceptUpForSession(ClassicSession session, Point posInWindow, out string? detail)
    {
        detail = null;
        ToolbarInputHitResolver resolver = session.Resolver;

        // A flyout button must be hit again exactly on up; there is no bounds fallback.
        if (session.Intent == PointerIntent.Flyout)
        {
            ButtonBase? upFlyout = resolver.HitFlyoutToolbarButton(posInWindow);
            if (upFlyout is null || upFlyout != session.Target)
            {
                detail = "btnMismatch flyout up=" + (upFlyout?.Name ?? "null") +
                    " down=" + session.Target.Name;
                return false;
            }

            return true;
        }

        if (session.Intent == PointerIntent.RulerChrome)
        {
            ButtonBase? upRuler = resolver.HitRulerChromeButton(posInWindow);
            if (upRuler is not null && upRuler == session.Target)
            {
                return true;
            }

            // The up is still accepted when the point lies inside the pressed button's toolbar
            // bounds, even if the hit test returned another button or none.
            if (resolver.IsPointOverToolbarButtonBounds(session.Target, posInWindow))
            {
                return true;
            }

            detail = "btnMismatch ruler up=" + (upRuler?.Name ?? "null") +
                " down=" + session.Target.Name;
            return false;
        }

        {
            // Reached for the classic click intent and for any intent passed to
            // TryBeginSessionWithButton other than Flyout or RulerChrome, since that method does
            // not filter intent.
            ButtonBase? upClassic = resolver.HitClassicToolbarButton(posInWindow)
                ?? resolver.HitFloatingToolbarButton(posInWindow);
            if (upClassic is not null && upClassic == session.Target)
            {
                return true;
            }

            if (resolver.IsPointOverToolbarButtonBounds(session.Target, posInWindow))
            {
                return true;
            }

            detail = "btnMismatch classic up=" + (upClassic?.Name ?? "null") +
                " down=" + session.Target.Name;
            return false;
        }
    }
}
