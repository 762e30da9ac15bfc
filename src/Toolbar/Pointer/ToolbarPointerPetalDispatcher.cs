/*
 * Turns a pen or touch tap on a bloom petal button into one click, keeping one pending press per
 * contact id. Bind must be called first: without a resolver no session starts, and without a
 * window no click is dispatched. On up, the press clicks only when it was not an ink gesture,
 * moved at most 8 units per axis, and the same petal is still hit.
 */
namespace CalmeFen.Toolbar.Pointer;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

/// <summary>Bloom petal tap arbiter.</summary>
internal static class ToolbarPointerPetalDispatcher
{
    public static bool DispatchEnabled { get; set; } = true;

    private const double ClickSlopPx = 8.0;

    private static readonly Dictionary<int, PetalSession> _sessions = [];

    /// <summary>
    /// Ids whose last up was handed to ClickGuard as a click. An id is cleared when that contact
    /// begins again.
    /// </summary>
    private static readonly HashSet<int> _recentArbiterClickContactIds = [];

    private sealed class PetalSession
    {
        public PetalSession(Button button, Point downInWindow)
        {
            Button = button;
            DownInWindow = downInWindow;
        }

        public Button Button { get; }
        public Point DownInWindow { get; }
    }

    private static Window? _window;
    private static ToolbarInputHitResolver? _resolver;

    public static void Bind(Window window, ToolbarInputHitResolver resolver)
    {
        _window = window;
        _resolver = resolver;
    }

    public static bool IsTrackingContact(int contactId) => _sessions.ContainsKey(contactId);

    public static void CancelSession(int contactId) => _sessions.Remove(contactId);

    public static void CancelAllSessions() => _sessions.Clear();

    public static bool ShouldSuppressWindowFallbackForContact(int contactId) =>
        _sessions.ContainsKey(contactId);

    public static bool ShouldSuppressAttachClickSuppressForContact(int contactId)
        => _recentArbiterClickContactIds.Contains(contactId);

    public static void OnForeignToolbarContactBegan(int contactId)
    {
        if (_sessions.Count == 0)
        {
            return;
        }

        var staleContactKeys = new List<int>();
        foreach (int key in _sessions.Keys)
        {
            if (key != contactId)
            {
                staleContactKeys.Add(key);
            }
        }

        foreach (int key in staleContactKeys)
        {
            _sessions.Remove(key);
        }
    }

    public static bool TryBeginSession(int contactId, Point posInWindow, PointerIntent intent, ToolbarBloomOverlay? bloom)
    {
        _recentArbiterClickContactIds.Remove(contactId);

        if (!DispatchEnabled || _resolver is null ||
            intent != PointerIntent.PetalClick)
        {
            return false;
        }

        // A null bloom skips this check and the core-button check below, so any routed hit counts
        // as a petal.
        if (bloom?.ArePetalsPointerSuppressed == true)
        {
            return false;
        }

        Button? button = _resolver.HitBloomButtonViaWpfRouting(posInWindow);
        // Core toolbar buttons inside the bloom are refused here.
        if (button is null || bloom?.IsCoreToolbarButton(button) == true)
        {
            return false;
        }

        // Drops any core-pointer tracking the bloom still holds for this id before the petal
        // session is stored.
        bloom?.ClearStaleCorePointerTrackingForContact(contactId);
        _sessions[contactId] = new PetalSession(button, posInWindow);
        return true;
    }

    public static bool TryCompleteSession(int contactId, Point posInWindow, out string? detail)
    {
        detail = null;
        if (!_sessions.TryGetValue(contactId, out PetalSession? session))
        {
            return false;
        }

        // Removed before any check, so a failed up still ends the press.
        _sessions.Remove(contactId);
        if (_window is not null && ClickGuard.IsInkGesture(_window, contactId))
        {
            detail = "inkGesture";
            return false;
        }

        Vector delta = posInWindow - session.DownInWindow;
        // Slop here is a fixed 8 units per axis, not scaled by DPI. A move of (6, 9) fails on Y.
        if (Math.Abs(delta.X) > ClickSlopPx || Math.Abs(delta.Y) > ClickSlopPx)
        {
            detail = "slop";
            return false;
        }

        Button? hit = _resolver?.HitBloomButtonViaWpfRouting(posInWindow);
        if (hit is null || hit != session.Button)
        {
            detail = "btnMismatch";
            return false;
        }

        SchedulePetalClick(session.Button, contactId);
        detail = "click btn=" + session.Button.Name;
        return true;
    }

    private static void SchedulePetalClick(Button button, int contactId)
    {
        if (_window is null)
        {
            return;
        }

        // The contact is recorded before the click is dispatched, so the attach-click suppression
        // check sees it.
        _recentArbiterClickContactIds.Add(contactId);
        ClickGuard.DispatchClickAfterUp(_window, button, contactId);
    }
}
