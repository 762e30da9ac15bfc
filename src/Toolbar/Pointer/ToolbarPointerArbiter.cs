/*
 * Routes every pen, touch and left-mouse pointer event of registered windows to one of several
 * toolbar paths: bloom core, icon ellipse, bloom petal, classic toolbar strip, ruler manipulation,
 * or plain canvas ink. When a path claims the event, the arbiter marks it handled. Each wired
 * window gets a session that keeps its resolver, its optional bloom overlay and host, and the
 * dispatch flags captured at wire time; at event time those flags are ANDed with the global static
 * toggles. Down handlers register the contact, classify intent, notify ink guards and abort dry
 * ink, then try the core path before the digitizer chain. Up handlers first forward contacts owned
 * by another window to that owner, then try to complete a session, then release the contact. Mouse
 * handlers tell real mouse apart from mouse promoted from pen or touch, and swallow promoted
 * events that would repeat digitizer input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Ruler;

namespace CalmeFen.Toolbar.Pointer
{
    /// <summary>
    /// Process-wide pointer arbiter: configurable per-window dispatch paths for bloom, petals,
    /// classic tools, and canvas ink.
    /// Picture Viewer ink handlers stay on (<see cref="IsArbiterWiredWindow"/>).
    /// </summary>
    internal static class ToolbarPointerArbiter
    {
        // ============================================================================
        // PER-WINDOW TOOLBAR DISPATCH PATHS
        // Primary toolbar windows: bloom / petal / classic / ink paths.
        // Floating toolbars: classic tool path only.
        // ============================================================================
        internal static bool IsWired => _sessions.Count > 0;

        /// <summary>
        /// Active pen/touch contacts — strongest “digitizer tool” signal for ruler show/hide.
        /// </summary>
        public static int DigitizerContactsDown => ContactManager.ActiveCount;

        /// <summary>
        /// Last pen/touch contact-down (QPC ms). Compare to a mouse button-down time to rank winners.
        /// </summary>
        public static long LastDigitizerDownTick64 => ContactManager.LastDownTick64;

        /// <summary>
        /// One session per window, keyed by the Window reference. Every event handler looks up its
        /// sender here, and events from a window with no entry are ignored.
        /// </summary>
        private static readonly Dictionary<Window, ArbiterWindowSession> _sessions = new();

        /// <summary>
        /// The global toggles are read twice: the wire methods copy them into the session, and the
        /// handlers check them again on each event. Turning one off later disables that path for
        /// every wired window, but turning it on cannot enable a path a session was wired without.
        /// </summary>
        public static bool BloomCoreDispatchEnabled { get; set; } = true;
        public static bool BloomPetalDispatchEnabled { get; set; } = true;
        public static bool InkDispatchEnabled { get; set; } = true;
        public static bool ClassicToolbarDispatchEnabled { get; set; } = true;
        public static bool IconEllipseDispatchEnabled { get; set; } = true;

        /// <summary>
        /// Snapshot of one window's wiring. All properties are init-only, so changing a window's
        /// paths means Unwire followed by a fresh wire call.
        /// </summary>
        private sealed class ArbiterWindowSession
        {
            public required Window Window { get; init; }
            public required ToolbarInputHitResolver Resolver { get; init; }
            public ToolbarBloomOverlay? Bloom { get; init; }
            public BloomOverlayCanvas? BloomHost { get; init; }
            /// <summary>
            /// Per-window path flags. Each one only takes effect while the matching global toggle
            /// is also on.
            /// </summary>
            public bool BloomCoreDispatch { get; init; }
            public bool BloomPetalDispatch { get; init; }
            public bool ClassicToolbarDispatch { get; init; }
            public bool IconEllipseDispatch { get; init; }
            /// <summary>
            /// Enables promoted-mouse ink swallowing and dry-ink abort on digitizer down. It also
            /// exempts the window from the foreign-contact promoted-mouse swallow.
            /// </summary>
            public bool InkPromotedMouseDispatch { get; init; }
            /// <summary>
            /// Set only by Wire. Deactivation of such a window cancels every petal and classic
            /// session, not just this window's.
            /// </summary>
            public bool IsPrimaryToolbarWindow { get; init; }
        }

        /// <summary>
        /// Cached handler delegates shared by all windows, so AttachWindowHandlers and
        /// DetachWindowHandlers pass the same instances.
        /// </summary>
        private static readonly StylusDownEventHandler PreviewStylusDownHandler = OnPreviewStylusDown;
        private static readonly StylusEventHandler PreviewStylusMoveHandler = OnPreviewStylusMove;
        private static readonly StylusEventHandler PreviewStylusUpHandler = OnPreviewStylusUp;
        private static readonly StylusEventHandler PreviewStylusLeaveHandler = OnPreviewStylusLeave;
        private static readonly EventHandler<TouchEventArgs> PreviewTouchDownHandler = OnPreviewTouchDown;
        private static readonly EventHandler<TouchEventArgs> PreviewTouchMoveHandler = OnPreviewTouchMove;
        private static readonly EventHandler<TouchEventArgs> PreviewTouchUpHandler = OnPreviewTouchUp;
        private static readonly EventHandler<TouchEventArgs> PreviewTouchLeaveHandler = OnPreviewTouchLeave;
        private static readonly MouseButtonEventHandler PreviewMouseLeftButtonDownHandler = OnPreviewMouseLeftButtonDown;
        private static readonly MouseEventHandler PreviewMouseMoveHandler = OnPreviewMouseMove;
        private static readonly MouseButtonEventHandler PreviewMouseLeftButtonUpHandler = OnPreviewMouseLeftButtonUp;
        /// <summary>
        /// Deactivation releases the window's digitizer contacts so a contact lifted outside the
        /// window does not stay registered.
        /// </summary>
        private static readonly EventHandler WindowDeactivatedHandler = OnWindowDeactivated;

        /// <summary>Primary wired toolbar window (MainWindow). Bloom core claims use this host for mouse.</summary>
        private static Window? _primaryToolbarWindow;

        /// <summary>
        /// Abort MainWindow dry-ink session when a toolbar click happens during a digitizer stroke.
        /// MainWindow registers this at wire time; Picture Viewer leaves it unset.
        /// </summary>
        private static readonly Dictionary<Window, Action> _abortDryInkByWindow = new();
        /// <summary>
        /// Called from ForwardDigitizerUpToOwner when a pen or touch up arrives on a window other
        /// than the one that owns the contact. The argument is null for touch.
        /// </summary>
        private static readonly Dictionary<Window, Action<StylusDevice?>> _finalizeDigitizerUpByWindow = new();

        /// <summary>
        /// Predicates are evaluated on each event rather than cached, so the owning window can flip
        /// its answer at any time.
        /// </summary>
        private static readonly Dictionary<Window, Func<bool>> _suppressInkDrawBloomNotifyByWindow = new();

        /// <summary>
        /// When false, a window skips <see cref="ClickGuard.NotifyInkDown"/> / <see cref="ClickGuard.NotifyInkUp"/>
        /// for core ink draws (e.g. MainWindow when classic Select is active). Select mode uses the
        /// narrow floating-petal-only suppress for <see cref="ClickGuard.ShouldBlockFloatingBloomClick"/>.
        /// </summary>
        public static void SetShouldSuppressInkDrawBloomNotify(
            Window? window,
            Func<bool>? shouldSuppress)
        {
            // A null window is ignored without error.
            if (window is null)
                return;

            // Passing null removes the predicate, which makes the window behave as if the
            // predicate returned false.
            if (shouldSuppress is null)
                _suppressInkDrawBloomNotifyByWindow.Remove(window);
            else
                _suppressInkDrawBloomNotifyByWindow[window] = shouldSuppress;
        }

        /// <summary>
        /// Set by MainWindow while classic Select arms <see cref="ToolbarBloomOverlay.CoreMouseDigitizerWindowRoute"/>.
        /// Arbiter skips core pointer dispatch and promoted-mouse swallowing so ribbon bloom does not
        /// toggle during classic Select. Picture Viewer leaves this null (always dispatch core bloom).
        /// </summary>
        public static Func<bool>? ShouldSuppressBloomCorePointerDispatch { get; set; }

        /// <summary>
        /// A null delegate counts as not suppressed. While this is true, core dispatch in down,
        /// move and stylus/touch up is skipped, and the event falls through to the digitizer chain.
        /// </summary>
        internal static bool IsBloomCorePointerDispatchSuppressed =>
            ShouldSuppressBloomCorePointerDispatch?.Invoke() == true;

        /// <summary>Primary toolbar window that hosts <see cref="ToolbarInputHitResolver"/> (MainWindow).</summary>
        internal static Window? ArbiterWindow => _primaryToolbarWindow;

        /// <summary>
        /// Reports wiring of any kind, including meeting-chrome and floating windows, not only ink
        /// hosts.
        /// </summary>
        public static bool IsArbiterWiredWindow(Window? window) =>
            window is not null && _sessions.ContainsKey(window);

        /// <summary>
        /// Requires both the session flag from wiring and the current global ink toggle. A window
        /// wired while InkDispatchEnabled was false stays excluded after the toggle turns back on.
        /// </summary>
        public static bool IsInkDispatchHostWindow(Window? window) =>
            window is not null &&
            _sessions.TryGetValue(window, out var session) &&
            session.InkPromotedMouseDispatch &&
            InkDispatchEnabled;

        /// <summary>
        /// True when a toolbar pen/petal/classic session owns this contact — window fallback handlers skip.
        /// </summary>
        public static bool ShouldSuppressWindowFallbackForContact(int contactId) =>
            ToolbarPointerPetalDispatcher.ShouldSuppressWindowFallbackForContact(contactId)
            || ToolbarPointerClassicDispatcher.ShouldSuppressWindowFallbackForContact(contactId)
            || ToolbarPointerIconEllipseDispatcher.IsTrackingContact(contactId);

        /// <summary>
        /// True when this digitizer contact must not feed InkCanvas — petal/classic session, toolbar
        /// chrome, or a wired bloom session (overlay can deactivate before MainWindow StylusUp and
        /// reopen ruler chrome via generation zero).
        /// </summary>
        public static bool ShouldSuppressInkForDigitizerContact(int contactId)
        {
            // Checks run cheapest and most specific first, and the first true result wins:
            // snip-menu flag, ruler manipulation, petal or ellipse tracking, then bloom overlays.
            if (IsSnipMenuInkSuppressContact(contactId))
                return true;

            if (RulerManipInkSuppress.ShouldSuppress(contactId))
                return true;

            if (ToolbarPointerPetalDispatcher.IsTrackingContact(contactId)
                || ToolbarPointerIconEllipseDispatcher.IsTrackingContact(contactId))
                return true;

            // Scans the bloom overlays of every wired window, not just the one receiving the
            // stroke, so an overlay in any window can keep a contact off InkCanvas.
            foreach (var session in _sessions.Values)
            {
                if (session.Bloom?.ShouldSuppressInkForDigitizerContact(contactId) == true)
                    return true;
            }

            // No owner claimed the contact, so ink may proceed.
            return false;
        }

        /// <summary>
        /// Wet two-finger contacts get no plane InkCanvas; wet two-finger strokes stay on
        /// <see cref="ToolbarBloomOverlay"/>. Never add <see cref="ScreenshotDryInkInkCanvas"/>
        /// for wet two-finger touch or that same stroke also opens the ruler dry-ink overlay.
        /// </summary>
        public static bool ShouldSuppressWetInkForDigitizerContact(int contactId) =>
            ShouldSuppressInkForDigitizerContact(contactId)
            || RulerDryInkSessionContacts.Contains(contactId);

        /// <summary>
        /// Gate for ink-draw bloom notifications and petal clearing. It needs petal dispatch wired,
        /// the global petal toggle on, and an overlay present.
        /// </summary>
        private static bool SupportsInkDrawBloomSuppress(ArbiterWindowSession session) =>
            session.BloomPetalDispatch && BloomPetalDispatchEnabled && session.Bloom is not null;

        /// <summary>
        /// A window without a registered predicate yields false, so notifications go through.
        /// </summary>
        private static bool ShouldSuppressInkDrawBloomNotifyFor(ArbiterWindowSession session) =>
            _suppressInkDrawBloomNotifyByWindow.TryGetValue(session.Window, out var predicate)
            && predicate();

        // ============================================================================
        // SNIP MENU INK SUPPRESS (window capper path)
        // ============================================================================
        //
        // When the capper's hold-to-menu fires, the WPF menu can abort the old
        // bloom-dismiss Classify window before wet pen move / up reach InkCanvas.
        // This per-contact flag is the final word on ownerless StylusMove/Up: while
        // the contact is down the flag stops SnipMenu strokes; when it clears, the
        // same pen can resume SnipMenu dry ink.

        private static readonly HashSet<int> _snipMenuInkSuppressContactIds = new();

        /// <summary>
        /// Contact id 0 is ignored. Adding an id already present leaves the set unchanged, so
        /// repeated suppress calls need only one release.
        /// </summary>
        public static void SuppressSnipMenuInkContact(int contactId)
        {
            if (contactId == 0) return;
            _snipMenuInkSuppressContactIds.Add(contactId);
        }

        /// <summary>
        /// Removing an id that was never added is a no-op.
        /// </summary>
        public static void ReleaseSnipMenuInkContact(int contactId) =>
            _snipMenuInkSuppressContactIds.Remove(contactId);

        /// <summary>
        /// Drops every suppressed id at once, for all pens and windows.
        /// </summary>
        public static void ClearSnipMenuInkSuppressContacts() =>
            _snipMenuInkSuppressContactIds.Clear();

        /// <summary>
        /// Consulted first by ShouldSuppressInkForDigitizerContact.
        /// </summary>
        internal static bool IsSnipMenuInkSuppressContact(int contactId) =>
            _snipMenuInkSuppressContactIds.Contains(contactId);

        /// <summary>
        /// Cancel foreign petal claim when another window's strip draws a digitizer stroke.
        /// </summary>
        public static void OnForeignToolbarContactBegan(int contactId)
        {
            // Lets each dispatcher drop its own claim on the contact. Order is petal, classic,
            // then icon ellipse.
            ToolbarPointerPetalDispatcher.OnForeignToolbarContactBegan(contactId);
            ToolbarPointerClassicDispatcher.OnForeignToolbarContactBegan(contactId);
            ToolbarPointerIconEllipseDispatcher.OnForeignToolbarContactBegan(contactId);
        }

        /// <summary>
        /// Wire preview handlers for a window. MainWindow uses petal + ink; Picture Viewer ink only.
        /// </summary>
        public static void Wire(
            Window window,
            ToolbarInputHitResolver resolver,
            ToolbarBloomOverlay? bloom,
            BloomOverlayCanvas? bloomHost)
        {
            // Null arguments return silently; Wire has no result to signal failure, and a
            // duplicate window is also ignored inside WireInternal.
            if (window is null || resolver is null)
                return;

            // Marks the window primary, which also binds the petal dispatcher to it. Icon ellipse
            // dispatch is off here regardless of IconEllipseDispatchEnabled.
            WireInternal(
                window,
                resolver,
                bloom,
                bloomHost,
                bloomCoreDispatch: BloomCoreDispatchEnabled,
                bloomPetalDispatch: BloomPetalDispatchEnabled,
                classicToolbarDispatch: ClassicToolbarDispatchEnabled,
                iconEllipseDispatch: false,
                inkPromotedMouseDispatch: InkDispatchEnabled,
                isPrimaryToolbarWindow: true);
        }

        /// <summary>Wire a window for classic toolbar strip only (no bloom host).</summary>
        public static bool WireMeetingChrome(Window window, ToolbarInputHitResolver resolver) =>
            window is not null &&
            resolver is not null &&
            WireInternal(
                window,
                resolver,
                bloom: null,
                bloomHost: null,
                bloomCoreDispatch: false,
                bloomPetalDispatch: false,
                classicToolbarDispatch: ClassicToolbarDispatchEnabled,
                iconEllipseDispatch: false,
                inkPromotedMouseDispatch: false,
                isPrimaryToolbarWindow: false);

        /// <summary>Wire a floating toolbar window (classic strip + optional ellipse dispatch).</summary>
        public static bool WireFloatingToolbar(Window window, ToolbarInputHitResolver resolver) =>
            window is not null &&
            resolver is not null &&
            WireInternal(
                window,
                resolver,
                bloom: null,
                bloomHost: null,
                bloomCoreDispatch: false,
                bloomPetalDispatch: false,
                classicToolbarDispatch: ClassicToolbarDispatchEnabled,
                iconEllipseDispatch: IconEllipseDispatchEnabled,
                inkPromotedMouseDispatch: false,
                isPrimaryToolbarWindow: false);

        /// <summary>
        /// Wire a desktop/sprout annotation window: optional bloom+petal (not primary), classic strip,
        /// promoted mouse ink — without Picture Viewer mouse overlay (no Ctrl+A select, ruler-guard, etc.).
        /// Pass null bloom to ink + classic only.
        /// </summary>
        public static bool WireDesktopAnnotation(
            Window window,
            ToolbarInputHitResolver resolver,
            ToolbarBloomOverlay? bloom = null,
            BloomOverlayCanvas? bloomHost = null)
        {
            // Unlike Wire, this returns false for nulls or an already wired window so the caller
            // can tell wiring did not happen.
            if (window is null || resolver is null)
                return false;

            // Core bloom dispatch stays off even with a bloom overlay, so taps on the core go
            // through the petal and classic paths instead.
            var wired = WireInternal(
                window,
                resolver,
                bloom: bloom,
                bloomHost: bloomHost,
                bloomCoreDispatch: false,
                bloomPetalDispatch: bloom is not null && BloomPetalDispatchEnabled,
                classicToolbarDispatch: ClassicToolbarDispatchEnabled,
                iconEllipseDispatch: IconEllipseDispatchEnabled,
                inkPromotedMouseDispatch: true,
                isPrimaryToolbarWindow: false);
            // Non-primary windows are not bound inside WireInternal, so petal binding happens
            // here, and only after wiring succeeded.
            if (wired && bloom is not null && BloomPetalDispatchEnabled)
                ToolbarPointerPetalDispatcher.Bind(window, resolver);

            // False means no handlers were attached and no petal binding happened.
            return wired;
        }

        /// <summary>Bind menu-flyout + icon-bloom ellipse display for a floating window.</summary>
        public static void SetFloatingIconEllipseSink(
            Window? window,
            FloatingIconEllipseDispatchSink? sink) =>
            ToolbarPointerIconEllipseDispatcher.SetSink(window, sink);

        /// <summary>
        /// Gives other toolbar code the window's resolver and which toolbar paths are live right
        /// now; returns false for windows that were never wired.
        /// </summary>
        internal static bool TryGetToolbarDispatchContext(
            Window window,
            out ToolbarInputHitResolver resolver,
            out bool bloomCoreOrPetalDispatch,
            out bool classicToolbarDispatch)
        {
            // Outputs are reset first so callers see a null resolver and both flags false when the
            // window has no session.
            resolver = null!;
            bloomCoreOrPetalDispatch = false;
            classicToolbarDispatch = false;
            if (!_sessions.TryGetValue(window, out var session))
                return false;

            resolver = session.Resolver;
            // Mixes session and global flags loosely. For example, petal-only wiring with the
            // global core toggle on and the global petal toggle off gives
            // (false||true)&&(true||false) = true.
            bloomCoreOrPetalDispatch =
                (session.BloomCoreDispatch || session.BloomPetalDispatch) &&
                (BloomCoreDispatchEnabled || BloomPetalDispatchEnabled);
            // Classic needs both its session flag and the global toggle.
            classicToolbarDispatch = session.ClassicToolbarDispatch && ClassicToolbarDispatchEnabled;
            return true;
        }

        /// <summary>
        /// Ignores null and unknown windows, so calling it twice is harmless.
        /// </summary>
        public static void Unwire(Window? window)
        {
            if (window is null || !_sessions.TryGetValue(window, out var session))
                return;

            // Contacts are released while the session and handlers still exist, so every
            // dispatcher session tied to them is cancelled before the window disappears.
            ReleaseDigitizerContactsOwnedByWindow(window);
            ToolbarPointerIconEllipseDispatcher.CancelAllForWindow(window);
            DetachWindowHandlers(window);
            _sessions.Remove(window);
            _abortDryInkByWindow.Remove(window);
            _finalizeDigitizerUpByWindow.Remove(window);
            _suppressInkDrawBloomNotifyByWindow.Remove(window);
            // Clears the icon-ellipse sink as well, so the dispatcher keeps no reference to the
            // window.
            SetFloatingIconEllipseSink(window, null);

            // The primary slot is cleared only if it still points at this exact window.
            if (ReferenceEquals(_primaryToolbarWindow, window))
                _primaryToolbarWindow = null;
        }

        /// <summary>
        /// Register MainWindow dry-ink stroke abort for toolbar interception.
        /// Set to null to remove (e.g. on window teardown).
        /// </summary>
        public static void SetAbortDryInkHandler(Window? window, Action? handler)
        {
            // A null window is ignored.
            if (window is null)
                return;

            // Null removes the handler; otherwise the new handler replaces any earlier one for the
            // window.
            if (handler is null)
                _abortDryInkByWindow.Remove(window);
            else
                _abortDryInkByWindow[window] = handler;
        }

        /// <summary>
        /// MainWindow only: after core pointer-up when digitizer contacts are still down from a tool swap.
        /// Picture Viewer leaves this unset (no plane InkCanvas to finalize).
        /// </summary>
        public static void SetFinalizeDigitizerUpHandler(
            Window? window,
            Action<StylusDevice?>? handler)
        {
            // A null window is ignored.
            if (window is null)
                return;

            // Null removes the handler; otherwise the new one replaces the previous handler.
            if (handler is null)
                _finalizeDigitizerUpByWindow.Remove(window);
            else
                _finalizeDigitizerUpByWindow[window] = handler;
        }

        /// <summary>
        /// No-op when the window registered no abort handler.
        /// </summary>
        private static void InvokeAbortDryInkForWindow(Window window)
        {
            if (_abortDryInkByWindow.TryGetValue(window, out var abort))
                abort();
        }

        /// <summary>
        /// Runs on the owner window's callback, not the window that received the up event. No-op
        /// when none is registered.
        /// </summary>
        private static void ForwardDigitizerUpToOwner(Window owner, StylusDevice? stylus)
        {
            if (_finalizeDigitizerUpByWindow.TryGetValue(owner, out var finalize))
                finalize(stylus);
        }

        /// <summary>
        /// Public passthrough so other code classifies mouse events the same way the arbiter does.
        /// </summary>
        public static PointerSource ClassifyMouse(MouseEventArgs e) =>
            ContactManager.ClassifyMouse(e);

        /// <summary>
        /// Shared wiring core. Stores the session, records and binds the primary window, then
        /// attaches handlers.
        /// </summary>
        private static bool WireInternal(
            Window window,
            ToolbarInputHitResolver resolver,
            ToolbarBloomOverlay? bloom,
            BloomOverlayCanvas? bloomHost,
            bool bloomCoreDispatch,
            bool bloomPetalDispatch,
            bool classicToolbarDispatch,
            bool iconEllipseDispatch,
            bool inkPromotedMouseDispatch,
            bool isPrimaryToolbarWindow)
        {
            // A second wire call for the same window returns false and keeps the first session and
            // its flags unchanged.
            if (_sessions.ContainsKey(window))
                return false;

            _sessions[window] = new ArbiterWindowSession
            {
                Window = window,
                Resolver = resolver,
                Bloom = bloom,
                BloomHost = bloomHost,
                BloomCoreDispatch = bloomCoreDispatch,
                BloomPetalDispatch = bloomPetalDispatch,
                ClassicToolbarDispatch = classicToolbarDispatch,
                IconEllipseDispatch = iconEllipseDispatch,
                InkPromotedMouseDispatch = inkPromotedMouseDispatch,
                IsPrimaryToolbarWindow = isPrimaryToolbarWindow
            };

            // A later primary wire replaces _primaryToolbarWindow; the earlier window keeps its
            // session and handlers.
            if (isPrimaryToolbarWindow)
            {
                _primaryToolbarWindow = window;
                ToolbarPointerPetalDispatcher.Bind(window, resolver);
            }

            // Handlers are attached last, after the session exists, so the first event already
            // finds it.
            AttachWindowHandlers(window);
            return true;
        }

        private static void AttachWindowHandlers(Window window)
        {
            // The third argument registers the handler for events that another element has already
            // marked handled.
            window.AddHandler(UIElement.PreviewStylusDownEvent, PreviewStylusDownHandler, true);
            window.AddHandler(UIElement.PreviewStylusMoveEvent, PreviewStylusMoveHandler, true);
            window.AddHandler(UIElement.PreviewStylusUpEvent, PreviewStylusUpHandler, true);
            // The leave events end the contact when it exits the window, so a lift outside the
            // window does not leave it registered.
            window.AddHandler(UIElement.StylusLeaveEvent, PreviewStylusLeaveHandler, true);

            window.AddHandler(UIElement.PreviewTouchDownEvent, PreviewTouchDownHandler, true);
            window.AddHandler(UIElement.PreviewTouchMoveEvent, PreviewTouchMoveHandler, true);
            window.AddHandler(UIElement.PreviewTouchUpEvent, PreviewTouchUpHandler, true);
            window.AddHandler(UIElement.TouchLeaveEvent, PreviewTouchLeaveHandler, true);

            window.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, PreviewMouseLeftButtonDownHandler, true);
            window.AddHandler(UIElement.PreviewMouseMoveEvent, PreviewMouseMoveHandler, true);
            window.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, PreviewMouseLeftButtonUpHandler, true);

            // Plain CLR event; DetachWindowHandlers removes it with the same cached delegate.
            window.Deactivated += WindowDeactivatedHandler;
        }

        /// <summary>
        /// Mirrors AttachWindowHandlers one to one.
        /// </summary>
        private static void DetachWindowHandlers(Window window)
        {
            window.RemoveHandler(UIElement.PreviewStylusDownEvent, PreviewStylusDownHandler);
            window.RemoveHandler(UIElement.PreviewStylusMoveEvent, PreviewStylusMoveHandler);
            window.RemoveHandler(UIElement.PreviewStylusUpEvent, PreviewStylusUpHandler);
            window.RemoveHandler(UIElement.StylusLeaveEvent, PreviewStylusLeaveHandler);

            window.RemoveHandler(UIElement.PreviewTouchDownEvent, PreviewTouchDownHandler);
            window.RemoveHandler(UIElement.PreviewTouchMoveEvent, PreviewTouchMoveHandler);
            window.RemoveHandler(UIElement.PreviewTouchUpEvent, PreviewTouchUpHandler);
            window.RemoveHandler(UIElement.TouchLeaveEvent, PreviewTouchLeaveHandler);

            window.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, PreviewMouseLeftButtonDownHandler);
            window.RemoveHandler(UIElement.PreviewMouseMoveEvent, PreviewMouseMoveHandler);
            window.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, PreviewMouseLeftButtonUpHandler);

            window.Deactivated -= WindowDeactivatedHandler;
        }

        /// <summary>
        /// Resolves the event sender to its session; non-Window senders and unwired windows give
        /// false.
        /// </summary>
        private static bool TryGetSession(object? sender, out ArbiterWindowSession session)
        {
            if (sender is Window window && _sessions.TryGetValue(window, out session!))
                return true;

            session = null!;
            return false;
        }

        /// <summary>
        /// Digitizer-down chain in priority order: icon ellipse, then petal, then classic toolbar
        /// for click or flyout intents, then ruler chrome. True means a dispatcher claimed the
        /// contact and the caller marks the event handled.
        /// </summary>
        private static bool TryDispatchDigitizerDown(
            ArbiterWindowSession session,
            int contactId,
            Point posInWindow,
            PointerIntent intent,
            StylusDevice? stylus = null,
            TouchDevice? touch = null,
            DependencyObject? originalSource = null)
        {
            // Ellipse dispatch comes first, so a contact on a floating icon ellipse never reaches
            // the petal or classic checks.
            if (session.IconEllipseDispatch &&
                IconEllipseDispatchEnabled &&
                ToolbarPointerIconEllipseDispatcher.TryBeginSession(
                    session.Resolver,
                    session.Window,
                    contactId,
                    posInWindow,
                    intent,
                    stylus,
                    touch))
            {
                return true;
            }

            // Petal sessions are offered every intent; the petal dispatcher decides from intent
            // and position whether to claim.
            if (session.BloomPetalDispatch &&
                BloomPetalDispatchEnabled &&
                ToolbarPointerPetalDispatcher.TryBeginSession(
                    contactId,
                    posInWindow,
                    intent,
                    session.Bloom))
                return true;

            if (session.ClassicToolbarDispatch && ClassicToolbarDispatchEnabled)
            {
                // The classic strip only claims clicks and flyouts. RulerChrome gets its own
                // classic attempt further down.
                if (intent is PointerIntent.ClassicToolbarClick or PointerIntent.Flyout)
                {
                    // A flyout contact inside the page-preview vertical scroll band is left
                    // unhandled, so native scrolling receives it without any classic session
                    // starting.
                    if (intent == PointerIntent.Flyout &&
                        session.Resolver.IsPointInPagePreviewVerticalScrollBarBand(posInWindow))
                    {
                        return false;
                    }

                    // A classic session that starts takes the contact.
                    if (ToolbarPointerClassicDispatcher.TryBeginSession(
                            session.Resolver,
                            session.Window,
                            contactId,
                            posInWindow,
                            intent))
                        return true;

                    // A flyout point that no classic session took but that lies inside an open
                    // tool flyout or menu flyout root is still swallowed, unless the resolver
                    // allows page-preview scroll passthrough there.
                    if (intent == PointerIntent.Flyout &&
                        (session.Resolver.IsPointInOpenToolFlyout(posInWindow) ||
                         session.Resolver.IsPointOverMenuFlyoutRoot(posInWindow)))
                    {
                        // WPF 26H1 fluent strip ScrollBar: let native thumb drag win — do not
                        // return true and swallow; real mouse promoted-pen fallback owns thumb.
                        return !session.Resolver.ShouldAllowPagePreviewScrollPassthrough(posInWindow);
                    }
                }
            }

            // Ruler chrome tries a classic session first, then ruler manipulation from the window
            // point.
            if (intent == PointerIntent.RulerChrome)
            {
                if (session.ClassicToolbarDispatch && ClassicToolbarDispatchEnabled &&
                    ToolbarPointerClassicDispatcher.TryBeginSession(
                        session.Resolver,
                        session.Window,
                        contactId,
                        posInWindow,
                        intent))
                {
                    return true;
                }

                if (RulerManipDispatcher.TryBeginFromWindowPoint(
                        session.Window,
                        posInWindow,
                        contactId,
                        stylus,
                        touch))
                {
                    return true;
                }

                if (!IsRulerChromeButtonSource(originalSource))
                    return false;

                // Radial/overflow button clicks use MouseButtonDown+Up. Pen-on-chrome keeps WPF dispatch
                // (no full-window ink overlay; graphite cannot draw over ScreenshotToolRulerChrome).
                return false;
            }

            return false;
        }

        /// <summary>True for chrome buttons that should get a full promoted mouse click (ruler move, settings, …).</summary>
        private static bool IsRulerChromeButtonSource(DependencyObject? source)
        {
            // Walks up the visual tree from the hit element. The first ButtonBase gives true;
            // reaching a ruler, compass, set square or protractor control first gives false, as
            // does reaching the root.
            for (var cur = source; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is ButtonBase)
                    return true;

                if (cur is StraightRulerControl or CompassControl or SetSquareControl or ProtractorControl)
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Up-side counterpart of TryDispatchDigitizerDown, in the same priority order. The first
        /// dispatcher that completes a session for the contact claims the up event.
        /// </summary>
        private static bool TryDispatchDigitizerUp(int contactId, Point posInWindow)
        {
            if (ToolbarPointerIconEllipseDispatcher.TryCompleteSession(
                    contactId,
                    posInWindow,
                    out _))
            {
                return true;
            }

            if (ToolbarPointerPetalDispatcher.TryCompleteSession(contactId, posInWindow, out _))
                return true;

            if (ToolbarPointerClassicDispatcher.TryCompleteSession(contactId, posInWindow, out _))
                return true;

            return false;
        }

        /// <summary>
        /// Decides whether a promoted mouse down would repeat a digitizer toolbar gesture. Core
        /// taps and petal clicks are swallowed always; classic, flyout and ruler-chrome intents
        /// only when classic dispatch is live.
        /// </summary>
        private static bool ShouldSwallowPromotedMouseDown(
            ArbiterWindowSession session,
            PointerIntent intent)
        {
            if (intent is PointerIntent.CoreTap or PointerIntent.PetalClick ||
                (session.ClassicToolbarDispatch &&
                 ClassicToolbarDispatchEnabled &&
                 intent is PointerIntent.ClassicToolbarClick or PointerIntent.Flyout or PointerIntent.RulerChrome))
            {
                return true;
            }

            // Otherwise swallow while the bloom overlay is tracking a core pointer of either kind,
            // so the promoted copy cannot disturb that gesture.
            return session.Bloom?.IsCoreDigitizerPointerTracking == true ||
                   session.Bloom?.IsCoreMousePointerTracking == true;
        }

        /// <summary>
        /// Swallows the promoted mouse copy of an ink stroke on ink host windows, so the stroke is
        /// not handled both as pen and as mouse.
        /// </summary>
        private static bool ShouldSwallowPromotedMouseInk(
            ArbiterWindowSession session,
            PointerIntent intent,
            PointerSource source) =>
            session.InkPromotedMouseDispatch &&
            InkDispatchEnabled &&
            source == PointerSource.PromotedMouse &&
            intent == PointerIntent.Ink;

        /// <summary>
        /// Digitizer owns the contact on another window — do not swallow promoted pen on Picture Viewer.
        /// </summary>
        private static bool ShouldSwallowPromotedMouseForForeignDigitizerContact(
            ArbiterWindowSession session,
            PointerSource source,
            MouseEventArgs e)
        {
            // Only applies to promoted mouse on windows that are not ink hosts.
            if (source != PointerSource.PromotedMouse || session.InkPromotedMouseDispatch)
                return false;

            // Asks whether any digitizer contact is currently owned by another window; the
            // specific event is not consulted.
            return ContactManager.HasContactOwnedByOtherWindow(session.Window);
        }

        private static bool ShouldSwallowPromotedMouseForIconEllipse(
            ArbiterWindowSession session,
            Point pos,
            PointerSource source,
            MouseEventArgs e)
        {
            // Only for windows with ellipse dispatch and promoted mouse input.
            if (!session.IconEllipseDispatch || source != PointerSource.PromotedMouse)
                return false;

            // While the ellipse dispatcher waits for the promoted up, anything on the ellipse is
            // swallowed without asking the dispatcher.
            if (ToolbarPointerIconEllipseDispatcher.IsAwaitingPromotedMouseUp(session.Window) &&
                session.Resolver.IsPointOnFloatingIconEllipse(pos))
            {
                return true;
            }

            // Points off the ellipse are never swallowed here.
            if (!session.Resolver.IsPointOnFloatingIconEllipse(pos))
                return false;

            // Defers the final decision to the dispatcher, which gets the event itself.
            return ToolbarPointerIconEllipseDispatcher.ShouldSwallowPromotedMouse(session.Window, e);
        }

        /// <summary>
        /// Floating ellipse chrome uses real mouse — forward to <see cref="ToolbarBloomOverlay"/>
        /// like MainWindow (pitch-dark wave canvas under menu chrome).
        /// </summary>
        private static bool IsFloatingIconEllipseRealMouseInput(
            ArbiterWindowSession session,
            Point pos,
            PointerSource source) =>
            session.IconEllipseDispatch &&
            source == PointerSource.RealMouse &&
            session.Resolver.IsPointOnFloatingIconEllipse(pos);

        /// <summary>
        /// Delegates ownership checks to ContactManager, which maps contact ids to windows.
        /// </summary>
        private static bool IsContactOwnedByOtherWindow(int contactId, Window window) =>
            ContactManager.IsOwnedByOtherWindow(contactId, window);

        private static void RegisterDigitizerFromTouch(TouchDevice touchDevice, Window owner) =>
            ContactManager.RegisterTouch(touchDevice, owner);

        /// <summary>
        /// An already active id keeps its first owner, so a repeated stylus down does not
        /// re-register it under this window.
        /// </summary>
        private static void RegisterDigitizerFromStylus(StylusDevice stylus, Window owner)
        {
            if (ContactManager.IsActive(stylus.Id))
                return;

            ContactManager.RegisterStylus(stylus, owner);
        }

        /// <summary>
        /// Tears down a contact everywhere: cancels ellipse, petal and classic sessions, releases
        /// the ruler ink suppress and the ClickGuard ink-down state, then releases the contact in
        /// ContactManager last.
        /// </summary>
        private static void EndDigitizerContactById(int contactId)
        {
            ToolbarPointerIconEllipseDispatcher.CancelSession(contactId);
            ToolbarPointerPetalDispatcher.CancelSession(contactId);
            ToolbarPointerClassicDispatcher.CancelSession(contactId);
            RulerManipInkSuppress.ReleaseContact(contactId);
            ClickGuard.NotifyInkUp(contactId);
            ContactManager.Release(contactId);
        }

        private static void EndDigitizerContactFromStylus(StylusDevice? stylus, Window sessionWindow)
        {
            // Only pen and touch tablet devices are ended here; a null device or other tablet
            // types are ignored.
            if (stylus is null || stylus.TabletDevice?.Type is not (TabletDeviceType.Stylus or TabletDeviceType.Touch))
                return;

            // A contact owned by another window is left for its owner to end.
            if (IsContactOwnedByOtherWindow(stylus.Id, sessionWindow))
                return;

            EndDigitizerContactById(stylus.Id);
        }

        private static void EndDigitizerContactFromTouch(TouchDevice? touchDevice, Window sessionWindow)
        {
            // A null touch device is ignored.
            if (touchDevice is null)
                return;

            // A contact owned by another window is left for its owner to end.
            if (IsContactOwnedByOtherWindow(touchDevice.Id, sessionWindow))
                return;

            EndDigitizerContactById(touchDevice.Id);
        }

        private static void ReleaseDigitizerContactsOwnedByWindow(Window window)
        {
            // Ids are copied into a local list first, and EndDigitizerContactById then runs over
            // that list.
            var orphanIds = new List<int>();
            ContactManager.CollectContactsOwnedByWindow(window, orphanIds);

            foreach (var contactId in orphanIds)
                EndDigitizerContactById(contactId);
        }

        private static void OnPreviewStylusLeave(object? sender, StylusEventArgs e)
        {
            if (!TryGetSession(sender, out var session))
                return;

            EndDigitizerContactFromStylus(e.StylusDevice, session.Window);
        }

        private static void OnPreviewTouchLeave(object? sender, TouchEventArgs e)
        {
            if (sender is null || !TryGetSession(sender, out var session))
                return;

            EndDigitizerContactFromTouch(e.TouchDevice, session.Window);
        }

        /// <summary>
        /// Releases this window's contacts. For the primary window it also cancels every petal and
        /// classic session across all windows.
        /// </summary>
        private static void OnWindowDeactivated(object? sender, EventArgs e)
        {
            if (sender is not Window window || !_sessions.TryGetValue(window, out var session))
                return;

            ReleaseDigitizerContactsOwnedByWindow(window);
            if (session.IsPrimaryToolbarWindow)
            {
                ToolbarPointerPetalDispatcher.CancelAllSessions();
                ToolbarPointerClassicDispatcher.CancelAllSessions();
            }
        }

        /// <summary>
        /// Core bloom coordinates are relative to the bloom host when there is one, otherwise to
        /// the window.
        /// </summary>
        private static Point PosInBloomHost(ArbiterWindowSession session, StylusEventArgs e)
        {
            if (session.BloomHost is null)
                return e.GetPosition(session.Window);
            return e.GetPosition(session.BloomHost);
        }

        /// <summary>
        /// Pen down flow: register the contact, bail if another window owns it, classify intent,
        /// notify guards, abort dry ink, then try core dispatch before the digitizer chain.
        /// </summary>
        private static void OnPreviewStylusDown(object? sender, StylusDownEventArgs e)
        {
            if (!TryGetSession(sender, out var session) || e.StylusDevice is null)
                return;

            // Only pen and touch tablets are registered; stylus events from other tablet types
            // pass through without a contact entry.
            if (e.StylusDevice.TabletDevice?.Type is TabletDeviceType.Stylus or TabletDeviceType.Touch)
                RegisterDigitizerFromStylus(e.StylusDevice, session.Window);

            // Registration runs before this check, so a fresh contact becomes owned by this window
            // and passes, while one owned elsewhere is left alone.
            if (IsContactOwnedByOtherWindow(e.StylusDevice.Id, session.Window))
                return;

            var posInWindow = e.GetPosition(session.Window);
            var surface = session.Resolver.Resolve(posInWindow);
            var intent = IntentClassifier.Classify(posInWindow, PointerSource.Stylus, session.Resolver, session.Bloom);
            var hitBloomBtn = session.Resolver.AllowsInkInput(posInWindow);
            // Captured before any dispatch, so the abandon logic and the debug log see the core
            // state as it was before this contact.
            var coreTrackingBefore = session.Bloom?.IsCorePointerActive == true;
            var dispatchDetail = "dispatch=none";

            // Runs first, so a stray contact can abandon an in-progress core gesture before new
            // dispatch starts.
            NotifyDigitizerDownMayAbandonCoreGesture(session, e.StylusDevice.Id, intent, coreTrackingBefore);
            // Ink strokes notify ClickGuard so bloom petals can be guarded during the draw, unless
            // the window's predicate suppresses it, for example in select mode.
            if (intent == PointerIntent.Ink
                && SupportsInkDrawBloomSuppress(session)
                && !ShouldSuppressInkDrawBloomNotifyFor(session))
            {
                ClickGuard.NotifyInkDown(session.Window, e.StylusDevice.Id, posInWindow);
            }

            // Ink, petal and core-tap contacts abort any pending dry-ink stroke on ink host
            // windows.
            if (session.InkPromotedMouseDispatch &&
                InkDispatchEnabled &&
                intent is PointerIntent.Ink or PointerIntent.PetalClick or PointerIntent.CoreTap)
            {
                InvokeAbortDryInkForWindow(session.Window);
            }

            // The core path comes first; the digitizer chain runs only when the core did not claim
            // the pen.
            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                TryDispatchCoreStylusDown(session, e, intent))
            {
                dispatchDetail = "dispatch=coreStylusDown";
                e.Handled = true;
            }
            else if (TryDispatchDigitizerDown(
                         session,
                         e.StylusDevice.Id,
                         posInWindow,
                         intent,
                         e.StylusDevice,
                         null,
                         e.OriginalSource as DependencyObject))
            {
                dispatchDetail = $"dispatch=digitizer intent={intent}";
                e.Handled = true;
            }

            // Logged on every pen down whether handled or not; dispatchDetail records which path
            // claimed it.
            ToolbarPointerArbiterDebug.LogStylusDown(
                session.Window.GetType().Name,
                posInWindow,
                surface,
                intent,
                hitBloomBtn,
                session.Bloom?.IsPointOnCoreInWindow(posInWindow) == true,
                coreTrackingBefore,
                dispatchDetail);
        }

        /// <summary>
        /// Pen move forwards to the core when it is tracking, otherwise to the icon ellipse. Petal
        /// clearing runs in either case.
        /// </summary>
        private static void OnPreviewStylusMove(object? sender, StylusEventArgs e)
        {
            if (!TryGetSession(sender, out var session) || e.StylusDevice is null)
                return;

            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                TryDispatchCoreStylusMove(session, e))
            {
                e.Handled = true;
            }
            else if (session.IconEllipseDispatch &&
                     IconEllipseDispatchEnabled &&
                     ToolbarPointerIconEllipseDispatcher.TryForwardMove(
                         e.StylusDevice.Id,
                         e.GetPosition(session.Window)))
            {
                e.Handled = true;
            }

            // With no mouse event passed, this can clear petal state but always returns false, so
            // it never marks the move handled.
            TryClearBloomPetalsDuringInkDraw(
                session,
                e.GetPosition(session.Window),
                skipWhenSelectMode: true);
        }

        /// <summary>
        /// Pen up flow: a contact owned elsewhere is handed to its owner; otherwise core then
        /// digitizer completion, followed by cleanup.
        /// </summary>
        private static void OnPreviewStylusUp(object? sender, StylusEventArgs e)
        {
            if (!TryGetSession(sender, out var session) || e.StylusDevice is null)
                return;

            var contactId = e.StylusDevice.Id;
            var posInWindow = e.GetPosition(session.Window);

            // The up lands here but the stroke belongs to another window, so that window's
            // finalize callback runs, the contact ends, and no local dispatch happens.
            if (IsContactOwnedByOtherWindow(contactId, session.Window))
            {
                if (ContactManager.TryGetOwner(contactId, out var contactOwner) &&
                    contactOwner is not null)
                {
                    ForwardDigitizerUpToOwner(contactOwner, e.StylusDevice);
                }

                EndDigitizerContactById(contactId);
                e.Handled = true;
                return;
            }

            // Core up is tried first; a skip or waitTouchUp result falls through to the digitizer
            // chain.
            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                TryDispatchCoreStylusUp(session, e))
            {
                e.Handled = true;
            }
            else if (TryDispatchDigitizerUp(contactId, posInWindow))
            {
                e.Handled = true;
            }

            // After any own up, a leftover core mouse gesture is dropped without toggling the
            // bloom.
            session.Bloom?.AbandonCoreMouseGestureWithoutToggle();
            // The contact is released after dispatch, so the completion calls above still find
            // their sessions.
            EndDigitizerContactFromStylus(e.StylusDevice, session.Window);
        }

        /// <summary>
        /// Touch down mirrors OnPreviewStylusDown without the ink-button hit test. Touch contacts
        /// are always registered here, unlike stylus registration, which checks IsActive first.
        /// </summary>
        private static void OnPreviewTouchDown(object? sender, TouchEventArgs e)
        {
            if (sender is null || !TryGetSession(sender, out var session) || e.TouchDevice is null)
                return;

            RegisterDigitizerFromTouch(e.TouchDevice, session.Window);

            if (IsContactOwnedByOtherWindow(e.TouchDevice.Id, session.Window))
                return;

            // Window-relative touch position, used for classification and digitizer dispatch.
            var posInWindow = e.GetTouchPoint(session.Window).Position;
            var surface = session.Resolver.Resolve(posInWindow);
            var intent = IntentClassifier.Classify(posInWindow, PointerSource.Touch, session.Resolver, session.Bloom);
            var coreTrackingBefore = session.Bloom?.IsCorePointerActive == true;
            var dispatchDetail = "dispatch=none";

            NotifyDigitizerDownMayAbandonCoreGesture(session, e.TouchDevice.Id, intent, coreTrackingBefore);
            if (intent == PointerIntent.Ink
                && SupportsInkDrawBloomSuppress(session)
                && !ShouldSuppressInkDrawBloomNotifyFor(session))
            {
                ClickGuard.NotifyInkDown(session.Window, e.TouchDevice.Id, posInWindow);
            }

            if (session.InkPromotedMouseDispatch &&
                InkDispatchEnabled &&
                intent is PointerIntent.Ink or PointerIntent.PetalClick or PointerIntent.CoreTap)
            {
                InvokeAbortDryInkForWindow(session.Window);
            }

            // Core touch dispatch comes first; otherwise the touch device goes through the shared
            // digitizer chain.
            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                TryDispatchCoreTouchDown(session, e, intent))
            {
                dispatchDetail = "dispatch=coreTouchDown";
                e.Handled = true;
            }
            else if (TryDispatchDigitizerDown(
                         session,
                         e.TouchDevice.Id,
                         posInWindow,
                         intent,
                         touch: e.TouchDevice,
                         originalSource: e.OriginalSource as DependencyObject))
            {
                dispatchDetail = $"dispatch=digitizer intent={intent}";
                e.Handled = true;
            }

            // Logged on every touch down with the chosen path.
            ToolbarPointerArbiterDebug.LogTouchDown(
                session.Window.GetType().Name,
                posInWindow,
                surface,
                intent,
                dispatchDetail);
        }

        /// <summary>
        /// Touch move mirrors the pen move: core forward first, then ellipse forward, then petal
        /// clearing.
        /// </summary>
        private static void OnPreviewTouchMove(object? sender, TouchEventArgs e)
        {
            if (sender is null || !TryGetSession(sender, out var session) || e.TouchDevice is null)
                return;

            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                session.Bloom?.TryForwardWindowCoreTouchMove(e, out _) == true)
            {
                e.Handled = true;
            }
            else if (session.IconEllipseDispatch &&
                     IconEllipseDispatchEnabled &&
                     ToolbarPointerIconEllipseDispatcher.TryForwardMove(
                         e.TouchDevice.Id,
                         e.GetTouchPoint(session.Window).Position))
            {
                e.Handled = true;
            }

            TryClearBloomPetalsDuringInkDraw(
                session,
                e.GetTouchPoint(session.Window).Position,
                skipWhenSelectMode: true);
        }

        /// <summary>
        /// Touch up mirrors pen up, except it first needs a window position from ClickGuard.
        /// </summary>
        private static void OnPreviewTouchUp(object? sender, TouchEventArgs e)
        {
            if (sender is null || !TryGetSession(sender, out var session) || e.TouchDevice is null)
                return;

            var contactId = e.TouchDevice.Id;
            // Without a usable position there is nothing to dispatch, so the contact just ends.
            if (!ClickGuard.TryGetTouchPointInWindow(e, session.Window, out var posInWindow))
            {
                EndDigitizerContactFromTouch(e.TouchDevice, session.Window);
                return;
            }

            if (IsContactOwnedByOtherWindow(contactId, session.Window))
            {
                if (ContactManager.TryGetOwner(contactId, out var contactOwner) &&
                    contactOwner is not null)
                {
                    // Touch has no StylusDevice, so the owner's finalize callback receives null.
                    ForwardDigitizerUpToOwner(contactOwner, stylus: null);
                }

                EndDigitizerContactById(contactId);
                e.Handled = true;
                return;
            }

            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                session.Bloom?.TryForwardWindowCoreTouchUp(e, out _) == true)
            {
                e.Handled = true;
            }
            else if (TryDispatchDigitizerUp(contactId, posInWindow))
            {
                e.Handled = true;
            }

            session.Bloom?.AbandonCoreMouseGestureWithoutToggle();
            EndDigitizerContactFromTouch(e.TouchDevice, session.Window);
        }

        /// <summary>
        /// Mouse down flow for real and promoted mouse: reconcile stale contacts, classify, then
        /// apply swallow rules and core abandon checks.
        /// </summary>
        private static void OnPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (!TryGetSession(sender, out var session))
                return;

            // Reconciliation runs before classification so ClassifyMouse sees up-to-date contacts.
            ContactManager.ReconcileStaleBeforeMouse(e);

            var posInWindow = e.GetPosition(session.Window);
            var source = ContactManager.ClassifyMouse(e);
            // Real mouse on a floating ellipse returns at once, so the ellipse chrome gets the
            // event without any swallowing.
            if (IsFloatingIconEllipseRealMouseInput(session, posInWindow, source))
                return;

            var intent = IntentClassifier.Classify(posInWindow, source, session.Resolver, session.Bloom);

            // The swallow checks are exclusive; the first match marks the event handled.
            if (ShouldSwallowPromotedMouseForForeignDigitizerContact(session, source, e))
            {
                e.Handled = true;
            }
            else if (ShouldSwallowPromotedMouseForIconEllipse(session, posInWindow, source, e))
            {
                e.Handled = true;
            }
            else if (session.BloomCoreDispatch || session.BloomPetalDispatch ||
                     session.ClassicToolbarDispatch)
            {
                if (source == PointerSource.PromotedMouse &&
                    ShouldSwallowPromotedMouseDown(session, intent))
                {
                    e.Handled = true;
                }
                else if (session.BloomCoreDispatch && BloomCoreDispatchEnabled)
                {
                    // Core mouse down never handles the event; it only abandons a stale core mouse
                    // gesture when the press lands off the core.
                    TryDispatchCoreMouseDown(session, e, posInWindow);
                }
            }

            // While ClickGuard's bloom suppress is active, a promoted press on the bloom toolbar
            // clears transient petal state and is swallowed.
            if (SupportsInkDrawBloomSuppress(session)
                && ClickGuard.IsBloomSuppressActive
                && source == PointerSource.PromotedMouse
                && session.Resolver.IsPointInBloomToolbar(posInWindow))
            {
                session.Bloom?.ClearPetalTransientPointerState();
                e.Handled = true;
            }

            if (ShouldSwallowPromotedMouseInk(session, intent, source))
                e.Handled = true;

            // Real mouse ink uses contact id -1 in ClickGuard; the mouse up path releases it with
            // NotifyInkUp(-1).
            if (intent == PointerIntent.Ink &&
                source == PointerSource.RealMouse &&
                SupportsInkDrawBloomSuppress(session) &&
                !ShouldSuppressInkDrawBloomNotifyFor(session))
            {
                ClickGuard.NotifyInkDown(session.Window, contactId: -1, posInWindow);
            }
        }

        /// <summary>
        /// Move events are ignored unless the left button is held.
        /// </summary>
        private static void OnPreviewMouseMove(object? sender, MouseEventArgs e)
        {
            if (!TryGetSession(sender, out var session) || e.LeftButton != MouseButtonState.Pressed)
                return;

            var posInWindow = e.GetPosition(session.Window);
            var source = ContactManager.ClassifyMouse(e);
            if (IsFloatingIconEllipseRealMouseInput(session, posInWindow, source))
                return;

            // Core mouse moves are forwarded only while the core is already tracking a mouse
            // gesture.
            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                !IsBloomCorePointerDispatchSuppressed &&
                session.Bloom?.IsCoreMousePointerTracking == true &&
                session.Bloom.TryForwardWindowCoreMouseMove(e, out _))
            {
                e.Handled = true;
            }

            // With the event passed in, a successful petal clear marks the move handled.
            if (TryClearBloomPetalsDuringInkDraw(session, posInWindow, e, skipWhenSelectMode: false))
                e.Handled = true;

            if (ShouldSwallowPromotedMouseForForeignDigitizerContact(session, source, e))
            {
                e.Handled = true;
            }
            else if (ShouldSwallowPromotedMouseForIconEllipse(session, posInWindow, source, e))
            {
                e.Handled = true;
            }

            // Intent is classified after the earlier swallow decisions; only the ink swallow uses
            // it.
            var intent = IntentClassifier.Classify(posInWindow, source, session.Resolver, session.Bloom);
            if (ShouldSwallowPromotedMouseInk(session, intent, source))
                e.Handled = true;
        }

        /// <summary>
        /// Mouse up flow: swallow checks, then the floating-petal click path, then core mouse up,
        /// then ClickGuard release.
        /// </summary>
        private static void OnPreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            if (!TryGetSession(sender, out var session))
                return;

            var posInWindow = e.GetPosition(session.Window);
            var source = ContactManager.ClassifyMouse(e);
            if (IsFloatingIconEllipseRealMouseInput(session, posInWindow, source))
                return;

            if (ShouldSwallowPromotedMouseForForeignDigitizerContact(session, source, e))
            {
                e.Handled = true;
            }
            else if (ShouldSwallowPromotedMouseForIconEllipse(session, posInWindow, source, e))
            {
                // Tells the ellipse dispatcher its awaited promoted up has arrived.
                if (e.RoutedEvent == UIElement.PreviewMouseLeftButtonUpEvent)
                    ToolbarPointerIconEllipseDispatcher.NotifyPromotedMouseUpSeen(session.Window);
                e.Handled = true;
            }

            var intent = IntentClassifier.Classify(posInWindow, source, session.Resolver, session.Bloom);
            if (ShouldSwallowPromotedMouseInk(session, intent, source))
                e.Handled = true;

            // Promoted ups are swallowed by the same rule as downs, so a swallowed down does not
            // leave a stray up.
            if (source == PointerSource.PromotedMouse &&
                ShouldSwallowPromotedMouseDown(session, intent))
            {
                e.Handled = true;
            }

            // A floating petal click that goes through returns early, skipping core mouse up. It
            // still releases the -1 ink-down.
            if (TryDispatchFloatingBloomPetalRealMouseClick(
                    session,
                    posInWindow,
                    source,
                    e))
            {
                ClickGuard.NotifyInkUp(-1);
                return;
            }

            // Core mouse up depends only on the session flag and the global core toggle.
            if (session.BloomCoreDispatch &&
                BloomCoreDispatchEnabled &&
                TryDispatchCoreMouseUp(session, e, source, out _))
            {
                e.Handled = true;
            }

            // Real mouse releases the -1 ink-down registered on mouse down; promoted mouse does
            // not.
            if (source == PointerSource.RealMouse)
                ClickGuard.NotifyInkUp(-1);
        }

        /// <summary>Floating secondary toolbar: real mouse on petal runs claim/finish (no pen/avatar).</summary>
        private static bool TryDispatchFloatingBloomPetalRealMouseClick(
            ArbiterWindowSession session,
            Point posInWindow,
            PointerSource source,
            MouseButtonEventArgs e)
        {
            // Any of these guards returns false: primary windows, petal dispatch off, a missing
            // overlay or resolver, non-real mouse, or a button other than left.
            if (session.IsPrimaryToolbarWindow ||
                !session.BloomPetalDispatch ||
                !BloomPetalDispatchEnabled ||
                session.Bloom is null ||
                session.Resolver is null ||
                source != PointerSource.RealMouse ||
                e.ChangedButton != MouseButton.Left)
            {
                return false;
            }

            // ClickGuard can veto the click, for example right after an ink stroke.
            if (ClickGuard.ShouldSuppressFloatingPetalRealMouseClick(session.Window, e, posInWindow))
                return false;

            // Layout-bounds fallback lets a click in a petal's layout area count even when
            // hit-testing misses the button; core toolbar buttons are excluded.
            var hit = session.Resolver.HitBloomButtonForPetalDispatch(posInWindow, allowLayoutBoundsFallback: true);
            if (hit is null || session.Bloom.IsCoreToolbarButton(hit))
                return false;

            // When petals accept pointer input and the press went to the button itself, WPF's own
            // click handling runs instead of a second synthetic Click.
            if (!session.Bloom.ArePetalsPointerSuppressed &&
                IsDescendantOf(e.OriginalSource as DependencyObject, hit))
            {
                return false;
            }

            try
            {
                // Raises Click directly on the hit button; exceptions from its handlers are caught
                // here.
                hit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, hit));
            }
            catch (Exception)
            {
                // swallow
            }

            // The event is marked handled so no other element also treats the release as a click.
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Includes the node itself, so a direct hit on the ancestor returns true.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? node, DependencyObject ancestor)
        {
            for (var cur = node; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (ReferenceEquals(cur, ancestor))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Starts a core gesture from a pen contact, but only for CoreTap intent with both overlay
        /// and host present. A pen begin is tried first, then a finger-stylus begin.
        /// </summary>
        private static bool TryDispatchCoreStylusDown(
            ArbiterWindowSession session,
            StylusDownEventArgs e,
            PointerIntent intent)
        {
            if (session.Bloom is null || session.BloomHost is null ||
                intent != PointerIntent.CoreTap)
            {
                return false;
            }

            var posInHost = PosInBloomHost(session, e);
            if (session.Bloom.TryBeginCorePenStylusFromWindow(e, posInHost, out _))
                return true;

            if (session.Bloom.TryBeginCoreFingerStylusFromWindow(e, posInHost, out _))
                return true;

            // Neither begin took the tap, so a core mouse gesture that is still tracking is
            // dropped.
            AbandonStaleCoreMouseOnCoreTapMiss(session);

            return false;
        }

        private static bool TryDispatchCoreTouchDown(
            ArbiterWindowSession session,
            TouchEventArgs e,
            PointerIntent intent)
        {
            if (session.Bloom is null || session.BloomHost is null ||
                intent != PointerIntent.CoreTap)
            {
                return false;
            }

            // Position relative to the bloom host, which the guard above requires to be set.
            var posInWindow = session.BloomHost is not null
                ? e.GetTouchPoint(session.BloomHost).Position
                : e.GetTouchPoint(session.Window).Position;

            if (session.Bloom.TryBeginCoreTouchFromWindow(e, posInWindow, out _))
                return true;

            // Same stale-mouse cleanup as the stylus miss.
            AbandonStaleCoreMouseOnCoreTapMiss(session);

            return false;
        }

        /// <summary>
        /// Forwards the pen move to the overlay; false when there is no overlay or it was not
        /// tracking.
        /// </summary>
        private static bool TryDispatchCoreStylusMove(ArbiterWindowSession session, StylusEventArgs e) =>
            session.Bloom?.TryForwardWindowCoreStylusMove(e, out _) == true;

        /// <summary>
        /// Forwarded core pen ups count as handled unless the overlay reports "skip" or a detail
        /// starting with "waitTouchUp". In those cases the event continues to the digitizer chain.
        /// </summary>
        private static bool TryDispatchCoreStylusUp(ArbiterWindowSession session, StylusEventArgs e)
        {
            if (session.Bloom is null)
                return false;

            if (!session.Bloom.TryForwardWindowCoreStylusUp(e, out var detail))
                return false;

            if (detail == "skip")
                return false;

            if (detail.StartsWith("waitTouchUp", StringComparison.Ordinal))
                return false;

            return true;
        }

        /// <summary>
        /// Never marks the event handled. It ignores true pen input and mouse when the core is not
        /// tracking, and abandons the core gesture when the press lands off the core.
        /// </summary>
        private static void TryDispatchCoreMouseDown(
            ArbiterWindowSession session,
            MouseButtonEventArgs e,
            Point posInWindow)
        {
            if (session.Bloom is null)
                return;

            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
                return;

            if (!session.Bloom.IsCoreMousePointerTracking)
                return;

            if (!session.Bloom.IsPointOnCoreInWindow(posInWindow))
                session.Bloom.AbandonCoreMouseGestureWithoutToggle();
        }

        /// <summary>
        /// Clears transient petal pointer state while an ink draw passes over the bloom toolbar or
        /// its petal layout bounds, as long as ClickGuard's bloom suppress is active.
        /// </summary>
        private static bool TryClearBloomPetalsDuringInkDraw(
            ArbiterWindowSession session,
            Point posInWindow,
            MouseEventArgs? e = null,
            bool skipWhenSelectMode = false)
        {
            if (!SupportsInkDrawBloomSuppress(session))
                return false;

            // Pen and touch moves pass true here, so a window whose predicate is suppressing
            // notifications also skips clearing.
            if (skipWhenSelectMode && ShouldSuppressInkDrawBloomNotifyFor(session))
                return false;

            if (session.Bloom is null)
                return false;

            if (!ClickGuard.IsBloomSuppressActive)
                return false;

            if (!session.Resolver.IsPointInBloomToolbar(posInWindow) &&
                !session.Resolver.IsPointInBloomToolbarPetalLayoutBounds(posInWindow))
            {
                return false;
            }

            // For mouse moves, real mouse with no digitizer contacts down and no real-mouse ink
            // suppress leaves petals alone.
            if (e is not null &&
                ContactManager.ClassifyMouse(e) != PointerSource.PromotedMouse &&
                ContactManager.ActiveCount <= 0 &&
                !ClickGuard.IsRealMouseInkBloomSuppressActive)
            {
                return false;
            }

            session.Bloom.ClearPetalTransientPointerState();
            // True only for mouse callers, which then mark the move handled; digitizer callers get
            // false even after clearing.
            return e is not null;
        }

        /// <summary>
        /// Finishes a core mouse gesture on button up; detail stays "skip" when nothing runs.
        /// </summary>
        private static bool TryDispatchCoreMouseUp(
            ArbiterWindowSession session,
            MouseButtonEventArgs e,
            PointerSource source,
            out string detail)
        {
            detail = "skip";
            if (session.Bloom is null)
                return false;

            // A core gesture driven by pen or touch is finished by the digitizer handlers, not by
            // mouse up.
            if (session.Bloom.IsCoreDigitizerPointerTracking)
                return false;

            // Promoted mouse completes only a core mouse gesture that is already tracking.
            if (source == PointerSource.PromotedMouse)
            {
                if (!session.Bloom.IsCoreMousePointerTracking)
                    return false;

                return TryCompleteCoreMouseUp(session, e, out detail);
            }

            // A mouse event with a stylus device and neither promoted nor real classification is
            // left alone.
            if (source != PointerSource.RealMouse && e.StylusDevice is not null)
                return false;

            return TryCompleteCoreMouseUp(session, e, out detail);
        }

        /// <summary>
        /// Finalizing at window preview is tried first; the forwarded window up runs only if that
        /// did not complete.
        /// </summary>
        private static bool TryCompleteCoreMouseUp(
            ArbiterWindowSession session,
            MouseButtonEventArgs e,
            out string detail)
        {
            if (session.Bloom!.TryFinalizeCoreMouseUpAtWindowPreview(e, out detail))
                return true;

            return session.Bloom.TryForwardWindowCoreMouseUp(e, out detail);
        }

        /// <summary>
        /// No-op unless a core mouse gesture is tracking.
        /// </summary>
        private static void AbandonStaleCoreMouseOnCoreTapMiss(ArbiterWindowSession session)
        {
            if (session.Bloom?.IsCoreMousePointerTracking != true)
                return;

            session.Bloom.AbandonCoreMouseGestureWithoutToggle();
        }

        /// <summary>
        /// Decides whether a new digitizer down cancels a core gesture that was active before it.
        /// The check uses the pre-dispatch tracking state captured by the caller.
        /// </summary>
        private static void NotifyDigitizerDownMayAbandonCoreGesture(
            ArbiterWindowSession session,
            int contactId,
            PointerIntent intent,
            bool coreTrackingBefore)
        {
            if (!coreTrackingBefore || session.Bloom is null)
                return;

            // The same contact landing off the core abandons its own gesture; a repeat CoreTap
            // leaves it running.
            if (session.Bloom.IsCoreDigitizerContact(contactId))
            {
                // Same contact tapped again on core — own abandon, not the stray-finger abandon below.
                if (intent != PointerIntent.CoreTap)
                    session.Bloom.AbandonActiveCorePointerGesture();
                return;
            }

            // Mouse- or stranger-finger digitizer down while core is tracking finger drag — never let
            // AbandonPendingGestures flip transient select from a stray contact.
            if (intent is PointerIntent.Ink
                or PointerIntent.ClassicToolbarClick
                or PointerIntent.Flyout
                or PointerIntent.Chrome)
            {
                // A different contact abandons the core gesture only for ink, classic, flyout or
                // chrome intents; other intents, such as a petal click or core tap, leave it
                // running.
                session.Bloom.AbandonActiveCorePointerGesture();
            }
        }
    }
}
