/*
 * Keeps pen, touch and ink input from firing toolbar and dialog buttons by mistake, and raises a
 * Click itself when a clean tap produced none. InstallFor records, per window, each digitizer Down
 * point and whether it began where ink is allowed. Attach, AttachFallbackFor and the dialog
 * helpers read that record on Up to decide whether a tap is void because it was ink or moved
 * beyond the click slop. Shared static state includes the ink contact set with its owning windows,
 * the single press-highlight button, per-button block and in-flight flags, and the marked dialog
 * windows. Synthetic Clicks are queued on the dispatcher and stand down if a native Click set the
 * shared flag first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Ink;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen
{
    /// <summary>
    /// Prevents accidental button activation when a conflicting input (digitizer draw,
    /// or a second touch finger) interrupts the pending tap gesture.
    /// </summary>
    internal static class ClickGuard
    {
        /// <summary>Synthetic contact id for mouse-driven toolbar path (not a real stylus/touch contact).</summary>
        internal const int RealMouseInkBloomSuppressContactId = -1;

        /// <summary>
        /// Logs only when the window is a FloatingIconWindow; any other window, and null, which
        /// fails the type pattern, produce no log line.
        /// </summary>
        private static void DbgFloating(System.Windows.Window? window, string message)
        {
            if (window is not FloatingIconWindow)
                return;
            DesktopAnnotationInputDebug.Log("FloatingFallback", message);
        }

        // ── Ink pointer-down tracking (bloom dim suppress) ───────────────

        private static readonly HashSet<int> _inkDrawBloomSuppressContactIds = new();
        /// <summary>
        /// Maps each contact id in the suppress set to the window that reported it.
        /// TryEnterBloomSuppress, EndBloomSuppressContact and ClearBloomSuppressAll change the set
        /// and this map together, so their keys stay the same.
        /// </summary>
        private static readonly Dictionary<int, System.Windows.Window> _inkDrawBloomSuppressOwnerByContactId = new();
        /// <summary>
        /// Callbacks stay in this dictionary until SetBloomSuppressCallback is called again for the
        /// same window with a null callback.
        /// </summary>
        private static readonly Dictionary<System.Windows.Window, Action<bool>> _bloomInteractionSuppressByWindow = new();

        /// <summary>Registers the per-window callback toggled while ink contacts owned by that window are active.</summary>
        public static void SetBloomSuppressCallback(System.Windows.Window window, Action<bool>? callback)
        {
            // A null window is ignored, so no callback can be keyed on null.
            if (window == null)
                return;

            // A null callback unregisters the window, and a non-null one replaces any earlier
            // callback. Registering does not invoke the callback; it first runs on the next
            // UpdateBloomSuppress.
            if (callback == null)
                _bloomInteractionSuppressByWindow.Remove(window);
            else
                _bloomInteractionSuppressByWindow[window] = callback;
        }

        /// <summary>True while any stylus/touch down is still tracked as ink.</summary>
        internal static bool IsBloomSuppressActive => _inkDrawBloomSuppressContactIds.Count > 0;

        /// <summary>
        /// The real mouse path uses the reserved id -1 in this same set, so this test covers touch,
        /// stylus and mouse pseudo-contacts alike.
        /// </summary>
        internal static bool IsInkDrawSuppressContact(int contactId)
            => _inkDrawBloomSuppressContactIds.Contains(contactId);

        /// <summary>True while the real mouse ink gesture is still pending (separate from touch/stylus contact ids).</summary>
        internal static bool IsRealMouseInkBloomSuppressActive
            => IsInkDrawSuppressContact(RealMouseInkBloomSuppressContactId);

        /// <summary>
        /// Suppression begins only if a hit resolver allows ink at the point; a Down over toolbar
        /// UI leaves the suppress set untouched.
        /// </summary>
        internal static void NotifyInkDown(System.Windows.Window window, int contactId,
            Point posInWindow)
            => TryEnterBloomSuppress(window, contactId, posInWindow);

        /// <summary>
        /// Ids that were never entered are ignored and trigger no callbacks.
        /// </summary>
        internal static void NotifyInkUp(int contactId)
            => EndBloomSuppressContact(contactId);

        /// <summary>
        /// Once both collections are empty, UpdateBloomSuppress passes false to every registered
        /// callback and leaves hover and press highlight alone, because the set is empty.
        /// </summary>
        internal static void ClearBloomSuppressAll()
        {
            _inkDrawBloomSuppressContactIds.Clear();
            _inkDrawBloomSuppressOwnerByContactId.Clear();
            UpdateBloomSuppress();
        }

        /// <summary>
        /// Prefers the resolver from the arbiter's dispatch context for this window and falls back
        /// to ToolbarInputHitResolver.Current.
        /// </summary>
        private static void TryEnterBloomSuppress(System.Windows.Window window, int contactId,
            Point posInWindow)
        {
            ToolbarInputHitResolver? resolver = null;
            if (ToolbarPointerArbiter.TryGetToolbarDispatchContext(window, out var arbiterResolver, out _, out _))
                resolver = arbiterResolver;
            resolver ??= ToolbarInputHitResolver.Current;
            // Comparing the nullable result with true makes a missing resolver count as "ink not
            // allowed", so nothing is suppressed when no resolver exists.
            if (resolver?.AllowsInkInput(posInWindow) != true)
                return;

            // HashSet.Add returns false for a contact already tracked. A repeated Down for that id
            // keeps its first owner and does not invoke the callbacks again.
            if (_inkDrawBloomSuppressContactIds.Add(contactId))
            {
                _inkDrawBloomSuppressOwnerByContactId[contactId] = window;
                UpdateBloomSuppress();
            }
        }

        /// <summary>
        /// Removing an unknown id returns early, so stray Ups cause no callback round.
        /// </summary>
        private static void EndBloomSuppressContact(int contactId)
        {
            if (!_inkDrawBloomSuppressContactIds.Remove(contactId))
                return;

            _inkDrawBloomSuppressOwnerByContactId.Remove(contactId);
            UpdateBloomSuppress();
        }

        /// <summary>
        /// Calls every registered window's callback with true if at least one active contact is
        /// owned by that window, otherwise false. For example, with contacts 5 owned by A and 7
        /// owned by B and callbacks for A, B and C, A and B receive true and C receives false.
        /// </summary>
        private static void UpdateBloomSuppress()
        {
            foreach (var kv in _bloomInteractionSuppressByWindow)
            {
                bool windowOwnsInk = false;
                // Scans all owner values for each window, so the cost is windows times contacts.
                // Both are small in practice, and no reverse index is kept.
                foreach (var owner in _inkDrawBloomSuppressOwnerByContactId.Values)
                {
                    if (owner == kv.Key)
                    {
                        windowOwnsInk = true;
                        break;
                    }
                }
                kv.Value(windowOwnsInk);
            }

            // While any ink contact is active, the toolbar's hover state is told about it and the
            // press highlight is dropped. Nothing here restores either when the set becomes empty.
            if (_inkDrawBloomSuppressContactIds.Count > 0)
            {
                ToolbarMouseOnlyHover.OnBloomSuppressActivated();
                ClearPressHighlight();
            }
        }

        // ── Mouse-only manual press highlight ───────────────────────────

        private static Button? _pressHighlightButton;

        /// <summary>
        /// Reference comparison against the single highlighted button; false whenever no highlight
        /// is set.
        /// </summary>
        internal static bool IsPressHighlightButton(Button button)
            => button == _pressHighlightButton;

        /// <summary>Mouse-only manual press states call this before SetPressed. Single active highlight target.</summary>
        internal static void SetPressHighlight(ButtonBase button)
        {
            // Only Button instances can be highlighted. Other ButtonBase types such as
            // ToggleButton or RepeatButton are ignored.
            if (button is not Button b)
                return;
            // No highlight is applied while ink is active, which matches UpdateBloomSuppress
            // clearing it when suppression starts.
            if (IsBloomSuppressActive)
                return;
            // Highlighting the same button again is a no-op and does not reapply the visual.
            if (ReferenceEquals(b, _pressHighlightButton))
                return;

            // At most one button is highlighted at a time, so the previous visual is removed
            // before the new one is applied.
            ClearPressHighlight();
            _pressHighlightButton = b;
            ToolbarMouseOnlyHover.ApplyPressHighlightVisual(b);
        }

        /// <summary>
        /// Clears the field before removing the visual, so a nested call made during
        /// RemovePressHighlightVisual finds null and returns.
        /// </summary>
        internal static void ClearPressHighlight()
        {
            if (_pressHighlightButton == null)
                return;
            var b = _pressHighlightButton;
            _pressHighlightButton = null;
            ToolbarMouseOnlyHover.RemovePressHighlightVisual(b);
        }

        /// <summary>
        /// Compared ordinally against a button's Tag. A Tag that is not a string becomes null
        /// through the as cast and never matches.
        /// </summary>
        private const string ToolbarToggleSelectedTag = "ToolbarSelected";

        private static bool IsToolbarToggleSelected(Button button)
            => string.Equals(button.Tag as string, ToolbarToggleSelectedTag, StringComparison.Ordinal);

        // ── Per-window digitizer gesture state ──────────────────────────

        private sealed class WindowDigitizerGestureGuardState
        {
            /// <summary>
            /// Set on the first InstallFor for a window; later calls return early and never add a
            /// second set of handlers.
            /// </summary>
            public bool HandlersInstalled;
            /// <summary>
            /// Last accepted Down point per contact, in window coordinates. RecordDown adds it and
            /// ClearGestureContact removes it on the bubbling Up.
            /// </summary>
            public readonly Dictionary<int, Point> DownInWindow = new();
            /// <summary>
            /// Contacts whose latest Down landed where ink is allowed. Removal is deferred to idle,
            /// so the id outlives its Up briefly.
            /// </summary>
            public readonly HashSet<int> InkGestureContactIds = new();
        }

        /// <summary>
        /// Keyed weakly by window, so the guard state does not keep a closed window alive and goes
        /// away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<System.Windows.Window, WindowDigitizerGestureGuardState> _windowGestureGuardStates = new();

        /// <summary>
        /// Only the first call for a window installs handlers, so the allowsInkInputAtPoint
        /// predicate captured then is the one used for that window's lifetime. Later calls with a
        /// different predicate have no effect.
        /// </summary>
        public static void InstallFor(System.Windows.Window window, Func<Point, bool> allowsInkInputAtPoint)
        {
            // Per-window state; handlers are installed once per window.
            var state = _windowGestureGuardStates.GetValue(window, _ => new WindowDigitizerGestureGuardState());
            if (state.HandlersInstalled)
                return;
            state.HandlersInstalled = true;

            // Stylus + touch paths: record the Down point and whether it starts an ink gesture.
            window.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                // Each handler is added with handledEventsToo, so it also sees events that a
                // control has already marked handled.
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null)
                    return;
                var tabletType = stylusDevice.TabletDevice?.Type;
                // A device whose type is known and is not Stylus, such as a touch digitizer
                // raising stylus events, is left to the touch handler. A device with no reported
                // tablet is still recorded.
                if (tabletType != null && tabletType != TabletDeviceType.Stylus)
                    return;
                RecordDown(stylusDevice.Id, e.GetPosition(window));
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                RecordDown(e.TouchDevice.Id, e.GetTouchPoint(window).Position);
            }), handledEventsToo: true);
            // The bubbling Up runs after all Preview Up handlers, so code in the tunnelling phase
            // still sees the Down point recorded for this contact.
            window.AddHandler(UIElement.StylusUpEvent, new StylusEventHandler((_, e) =>
            {
                ClearGestureContact(e.StylusDevice.Id);
            }), handledEventsToo: true);
            window.AddHandler(UIElement.TouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice != null)
                    ClearGestureContact(e.TouchDevice.Id);
            }), handledEventsToo: true);

            // Mouse promoted from an ink stylus contact must not press a toolbar button.
            window.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
            {
                // MouseButtonEventArgs.StylusDevice is null for a real mouse, so only mouse input
                // promoted from a stylus or touch contact can be blocked here.
                int? pid = e.StylusDevice?.Id;
                if (!pid.HasValue || !state.InkGestureContactIds.Contains(pid.Value))
                    return;
                // Walks visual parents from the hit element and stops at the nearest Button, which
                // may be the element itself.
                var btn = FindToolbarButtonAncestor(e.OriginalSource as DependencyObject);
                if (btn == null)
                    return;
                // Marking the Down handled keeps the button from pressing and capturing. Capture
                // is released anyway, and any exception from that is ignored.
                e.Handled = true;
                try { btn.ReleaseMouseCapture(); } catch { }
                ClearPressHighlight();
            }), handledEventsToo: true);

            // The ink flag is refreshed on every Down, but the stored point is kept when the new
            // Down lies within the slop on both axes. For example, with a slop of 4, a stored
            // (10,10) and a new (12,13), the old point stays; a new (15,10) replaces it, and only
            // a replacement is logged.
            void RecordDown(int contactId, Point posInWindow)
            {
                bool allowsInk = allowsInkInputAtPoint(posInWindow);
                if (allowsInk)
                    state.InkGestureContactIds.Add(contactId);
                else
                    state.InkGestureContactIds.Remove(contactId);

                if (state.DownInWindow.TryGetValue(contactId, out var prev))
                {
                    double slop = ClickSlopDip(window);
                    if (Math.Abs(posInWindow.X - prev.X) <= slop
                        && Math.Abs(posInWindow.Y - prev.Y) <= slop)
                        return;
                }

                state.DownInWindow[contactId] = posInWindow;
                DbgFloating(window,
                    $"GestureGuard Down id={contactId} pos={DesktopAnnotationInputDebug.Pt(posInWindow)} ink={allowsInk}");
            }

            // The Down point goes away at once, while an ink id is only removed at
            // ApplicationIdle. Non-ink contacts are logged and finished immediately.
            void ClearGestureContact(int contactId)
            {
                state.DownInWindow.Remove(contactId);
                if (!state.InkGestureContactIds.Contains(contactId))
                {
                    DbgFloating(window, $"GestureGuard Clear id={contactId}");
                    return;
                }

                // Defer so handlers later in this Up still see the contact as an ink gesture.
                DbgFloating(window, $"GestureGuard Clear id={contactId} inkGesture=deferred");
                // ApplicationIdle runs after pending input, so mouse events promoted from this Up,
                // which check InkGestureContactIds, are handled before the id disappears.
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                {
                    state.InkGestureContactIds.Remove(contactId);
                    DbgFloating(window, $"GestureGuard Clear id={contactId} inkGesture=idle");
                });
            }
        }

        /// <summary>
        /// Suppresses when the contact started as ink, or when its Up lies beyond the slop from its
        /// recorded Down on either axis. It returns false if the window has no guard or no Down was
        /// kept for the contact. For example, with a slop of 5, a Down at (100,40) and an Up at
        /// (103,47), dY is 7, which exceeds 5, so it returns true.
        /// </summary>
        private static bool ShouldSuppressNativeClickForWindow(System.Windows.Window window, int contactId, Point upInWindow)
        {
            if (!_windowGestureGuardStates.TryGetValue(window, out var state))
                return false;

            if (state.InkGestureContactIds.Contains(contactId))
                return true;

            if (!state.DownInWindow.TryGetValue(contactId, out var down))
                return false;

            var delta = upInWindow - down;
            double slop = ClickSlopDip(window);
            return Math.Abs(delta.X) > slop || Math.Abs(delta.Y) > slop;
        }

        /// <summary>
        /// All slop comparisons in this class go through this one call, so Down/Up distance tests
        /// agree for a given window.
        /// </summary>
        private static double ClickSlopDip(System.Windows.Window? window)
            => ToolbarPointerMetrics.ClickSlopDip(window);

        /// <summary>True when the window's gesture guard stored this contactId as ink gesture.</summary>
        internal static bool IsInkGesture(System.Windows.Window window, int contactId)
            => _windowGestureGuardStates.TryGetValue(window, out var state)
                && state.InkGestureContactIds.Contains(contactId);

        /// <summary>Overload for callers without a window; uses the arbiter window.</summary>
        internal static bool IsInkGesture(int contactId)
        {
            // Without an arbiter window there is no guard state to query, so the answer is false.
            var window = ToolbarPointerArbiter.ArbiterWindow;
            return window != null && IsInkGesture(window, contactId);
        }

        /// <summary>Floating petal host only: mouse up after stylus ink or gesture-guard suppress must not reach Attach/TapUp.</summary>
        internal static bool ShouldSuppressFloatingPetalRealMouseClick(
            System.Windows.Window window,
            MouseButtonEventArgs e,
            Point upInWindow)
        {
            // The checks run from cheapest to most specific, and any one of them is enough to
            // swallow the mouse Up.
            if (IsBloomSuppressActive || IsRealMouseInkBloomSuppressActive)
                return true;

            // Any digitizer contact still down counts as a conflicting input, whichever window
            // owns it.
            if (ContactManager.ActiveCount > 0)
                return true;

            // Environment.TickCount64 is in milliseconds. With the last Down at 10,000, an Up at
            // 10,150 (150 ms) is suppressed and one at 10,250 is allowed.
            if (Environment.TickCount64 - ContactManager.LastDownTick64 < 200)
                return true;

            // A promoted mouse event carries the contact id and gets the per-contact ink and slop
            // tests. A real mouse has no id, so it is blocked while the window still lists any ink
            // id, including ids waiting for their deferred idle removal.
            int? pid = e.StylusDevice?.Id;
            if (pid is int contactId)
            {
                if (IsInkGesture(window, contactId))
                    return true;
                if (ShouldSuppressNativeClickForWindow(window, contactId, upInWindow))
                    return true;
            }
            else if (_windowGestureGuardStates.TryGetValue(window, out var st)
                     && st.InkGestureContactIds.Count > 0)
                return true;

            return false;
        }

        /// <summary>Last Down position recorded for a digitizer contactId on this window.</summary>
        private static Point? GetWindowDigitizerDownPointOrNull(System.Windows.Window window, int contactId)
        {
            // Returns null both when the window never ran InstallFor and when this contact has no
            // stored Down, for example after its bubbling Up removed it.
            if (!_windowGestureGuardStates.TryGetValue(window, out var state)
                || !state.DownInWindow.TryGetValue(contactId, out var p))
                return null;
            return p;
        }

        /// <summary>
        /// True when the arbiter has a dispatch context with a resolver for this window, and the
        /// point is either inside the bloom toolbar with bloom wired, or over a classic, flyout or
        /// floating toolbar button with classic dispatch wired. AttachFallbackFor uses this to
        /// leave such taps to the arbiter.
        /// </summary>
        private static bool IsWindowPointHandledByArbiterToolbarDispatch(System.Windows.Window window, Point posInWindow)
        {
            if (!ToolbarPointerArbiter.TryGetToolbarDispatchContext(window, out var resolver, out var bloomWired, out var classicWired)
                || resolver == null)
            {
                return false;
            }

            if (bloomWired && resolver.IsPointInBloomToolbar(posInWindow))
                return true;

            if (classicWired)
            {
                if (resolver.HitClassicToolbarButton(posInWindow) != null
                    || resolver.HitFlyoutToolbarButton(posInWindow) != null
                    || resolver.HitFloatingToolbarButton(posInWindow) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the Begin check, the classic branch needs the resolver to return the very same
        /// button instance at the Down point. A button the resolver does not report still completes
        /// through the window fallback.
        /// </summary>
        private static bool ShouldSkipWindowFallbackComplete(
            System.Windows.Window window,
            ButtonBase? downBtn,
            Point downInWindow)
        {
            if (!ToolbarPointerArbiter.TryGetToolbarDispatchContext(window, out var resolver, out var bloomWired, out var classicWired)
                || resolver == null)
            {
                return false;
            }

            if (bloomWired && resolver.IsPointInBloomToolbar(downInWindow))
                return true;

            // With no Down button, or with classic dispatch not wired, only the bloom branch above
            // can skip.
            if (downBtn == null || !classicWired)
                return false;

            return ReferenceEquals(downBtn, resolver.HitClassicToolbarButton(downInWindow))
                || ReferenceEquals(downBtn, resolver.HitFlyoutToolbarButton(downInWindow))
                || ReferenceEquals(downBtn, resolver.HitFloatingToolbarButton(downInWindow));
        }

        // ── Single tap-claim + business mutual exclusion ------------------

        private sealed class ClickSuppressState
        {
            /// <summary>
            /// Set by MarkBusinessClickBlocked, read by PeekBlock without changing it, and cleared
            /// by ConsumeBlock or ClearBusinessClickBlock.
            /// </summary>
            public bool BlockBusinessClick;
        }

        /// <summary>
        /// Both tables are keyed weakly by button, so per-button flags vanish with the button.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, ClickSuppressState> _clickSuppressStates = new();
        private static readonly ConditionalWeakTable<Button, BusinessClickGate> _businessClickGates = new();
        private sealed class BusinessClickGate
        {
            /// <summary>
            /// True between a successful TryEnterBusinessClick and its ExitBusinessClick.
            /// </summary>
            public bool InFlight;
        }
        /// <summary>
        /// Refuses a second entry while the first is still running, including a nested Click raised
        /// from inside the handler. Each true result must be paired with ExitBusinessClick, which
        /// Attach does in a finally block.
        /// </summary>
        internal static bool TryEnterBusinessClick(Button button)
        {
            var gate = _businessClickGates.GetValue(button, _ => new BusinessClickGate());
            if (gate.InFlight)
                return false;
            gate.InFlight = true;
            return true;
        }
        /// <summary>
        /// A button that never entered has no gate, and the call does nothing.
        /// </summary>
        internal static void ExitBusinessClick(Button button)
        {
            if (_businessClickGates.TryGetValue(button, out var gate))
                gate.InFlight = false;
        }
        /// <summary>
        /// Only the presence of a key matters; the stored object is a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<System.Windows.Window, object> _dialogClickWindows = new();
        /// <summary>
        /// ConditionalWeakTable.Add throws ArgumentException for an existing key, which turns
        /// repeated marking into a no-op.
        /// </summary>
        private static void MarkDialogClickWindow(System.Windows.Window window)
        {
            try
            {
                _dialogClickWindows.Add(window, new object());
            }
            catch (ArgumentException)
            {
                // Already marked.
            }
        }
        /// <summary>
        /// Attach's TryClaimRelease checks this to leave dialog taps to the dialog helpers' own
        /// Click scheduling.
        /// </summary>
        private static bool IsDialogClickWindow(System.Windows.Window? window)
            => window != null && _dialogClickWindows.TryGetValue(window, out _);
        /// <summary>
        /// Reads and clears the block in one step, so for one block only the first caller gets
        /// true.
        /// </summary>
        internal static bool ConsumeBlock(Button button)
        {
            if (!_clickSuppressStates.TryGetValue(button, out var state) || !state.BlockBusinessClick)
                return false;
            state.BlockBusinessClick = false;
            return true;
        }
        /// <summary>
        /// Does not clear the flag, so both the Click handler and the mouse-Up handler in Attach
        /// can see the same block within one tap.
        /// </summary>
        private static bool PeekBlock(Button button)
            => _clickSuppressStates.TryGetValue(button, out var state) && state.BlockBusinessClick;

        private static void ClearBlockForDispatch(Button button)
            => ClearBusinessClickBlock(button);

        // ContactIds whose toolbar Click was already raised by DispatchClickAfterUp.
        private static readonly HashSet<int> _arbiterClickDispatchedIds = new();

        /// <summary>
        /// Ids are removed through ConsumeArbiterToolbarClickDispatched in
        /// TrySuppressWithClassicArbiter; Remove returns true only the first time.
        /// </summary>
        internal static void MarkArbiterToolbarClickDispatched(int contactId)
            => _arbiterClickDispatchedIds.Add(contactId);

        internal static bool ConsumeArbiterToolbarClickDispatched(int contactId)
            => _arbiterClickDispatchedIds.Remove(contactId);

        /// <summary>
        /// Clears the block synchronously, so the Click raised later passes Attach's PeekBlock. The
        /// Click is then raised at Input priority, and the contact is marked as dispatched only if
        /// RaiseEvent returns without throwing. An exception from a handler leaves the id unmarked.
        /// </summary>
        internal static void DispatchClickAfterUp(System.Windows.Window window, Button button, int contactId)
        {
            ClearBlockForDispatch(button);
            window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                try
                {
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                    MarkArbiterToolbarClickDispatched(contactId);
                }
                catch
                {
                    // Best-effort.
                }
            });
        }

        // ---- Per-button wiring (single Click path + drag/grip suppress) ----

        private static void MarkBusinessClickBlocked(Button button)
            => _clickSuppressStates.GetValue(button, _ => new ClickSuppressState())
                .BlockBusinessClick = true;

        /// <summary>
        /// A button with no state entry is left without one, since only a missing or false flag
        /// means "not blocked".
        /// </summary>
        private static void ClearBusinessClickBlock(Button button)
        {
            if (_clickSuppressStates.TryGetValue(button, out var state))
                state.BlockBusinessClick = false;
        }

        /// <summary>
        /// Each call captures its own tracking locals, so one button follows one pen or touch
        /// contact at a time. Preview Down arms the contact; Leave disarms it. Preview Up either
        /// voids the tap through TrySuppressWithClassicArbiter or claims it through
        /// TryClaimRelease, which queues the fallback. The native Click only sets flags that make
        /// that fallback stand down.
        /// </summary>
        public static void Attach(Button button, RoutedEventHandler clickHandler)
        {
            // Null is ignored instead of throwing, so callers may pass an optional button.
            if (button == null)
                return;
            // Null means no contact is being followed. It is set by ArmIfFree and cleared by
            // ReleaseIfMatched or TryClaimRelease.
            int? trackedContactId = null;
            Point? trackedDownPosInButton = null;

            // Any valid native WPF Click marks this contact as claimed exactly once.
            var clickSuppressedFallback = false;
            // True once Attach's fallback has executed on this tap.
            // Lets Click-suppress skip a redundant fallback dispatch and lets Attach
            // itself skip a Click that was actually produced by its own fallback, so
            // the handler can never run twice for one pointer-up.
            var fallbackDispatched = false;
            // This handler never invokes clickHandler. It only records that a native Click
            // arrived, was blocked, or trailed the fallback, so the queued fallback skips.
            button.Click += (_, _) =>
            {
                var win = System.Windows.Window.GetWindow(button);
                // A blocked Click also sets the flag, so the fallback does not run the handler in
                // its place. The block itself is only read here, not cleared.
                if (PeekBlock(button))
                {
                    DbgFloating(win, "Attach Click blocked btn=" + DesktopAnnotationInputDebug.Btn(button));
                    clickSuppressedFallback = true;
                    return;
                }
                if (fallbackDispatched)
                {
                    // The fallback already ran the handler for this tap; this Click is
                    // the trailing native dispatch and must not run it a second time.
                    MarkBusinessClickBlocked(button);
                    clickSuppressedFallback = true;
                    DbgFloating(win, "Attach native Click skip fallbackAlreadyRan btn=" + DesktopAnnotationInputDebug.Btn(button));
                    return;
                }
                DbgFloating(win, "Attach native Click btn=" + DesktopAnnotationInputDebug.Btn(button));
                // A normal native Click claims the tap, and the queued fallback will reset this
                // flag and return.
                clickSuppressedFallback = true;
            };
            // The fallback is queued rather than run inline, so a native Click that arrives before
            // it runs can set clickSuppressedFallback first.
            void ScheduleFallbackIfNeeded()
            {
                button.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    // The flag is reset when consumed, so it does not carry over to the next tap
                    // on this button.
                    if (clickSuppressedFallback)
                    {
                        clickSuppressedFallback = false;
                        return;
                    }
                    try
                    {
                        DbgFloating(System.Windows.Window.GetWindow(button), "Attach schedule fallback Click btn="
                            + DesktopAnnotationInputDebug.Btn(button));
                        // Both flags and the block are set before the handler runs, so a native
                        // Click for the same tap takes the fallbackDispatched branch.
                        fallbackDispatched = true;
                        // Pre-arm suppression: if the native Click fires for this tap,
                        // it must not run the handler a second time.
                        clickSuppressedFallback = true;
                        MarkBusinessClickBlocked(button);
                        // If a business click is already running, the handler is skipped, but the
                        // flags and the block stay set for this tap.
                        if (!TryEnterBusinessClick(button))
                            return;
                        try
                        {
                            // A fresh RoutedEventArgs with no source is passed, since there is no
                            // native Click event to forward.
                            clickHandler(button, new RoutedEventArgs());
                        }
                        finally
                        {
                            ExitBusinessClick(button);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and the exception does not leave the
                        // dispatcher callback.
                        DbgFloating(System.Windows.Window.GetWindow(button), "Attach fallback Click failed btn="
                            + DesktopAnnotationInputDebug.Btn(button) + ": " + ex.Message);
                    }
                });
            }

            // Refuses a null id and refuses any contact while one is already tracked, so a second
            // finger cannot take over a pending tap. Success resets the per-tap flags, and the
            // caller then stores the Down position.
            bool ArmIfFree(int? contactId)
            {
                if (!contactId.HasValue || trackedContactId.HasValue)
                    return false;
                trackedContactId = contactId;
                trackedDownPosInButton = null;
                clickSuppressedFallback = false;
                fallbackDispatched = false;
                return true;
            }

            // Only the tracked contact is released; Leave events from other contacts are ignored.
            // The per-tap flags are not touched.
            void ReleaseIfMatched(int? contactId)
            {
                if (!contactId.HasValue)
                    return;
                if (trackedContactId == contactId)
                {
                    trackedContactId = null;
                    trackedDownPosInButton = null;
                }
            }

            // The tracked id is cleared before any test, so every Up of the tracked contact ends
            // the tap even when the click is voided.
            bool TryClaimRelease(int? contactId, Point ptInButton)
            {
                if (!contactId.HasValue || trackedContactId != contactId)
                    return false;
                trackedContactId = null;

                // The Up point must still hit this button and stay within the click slop
                // of the recorded Down point; otherwise the click is voided.
                double w = button.ActualWidth;
                // A button with no layout size cannot contain the point, so the click is voided.
                double h = button.ActualHeight;
                if (w <= 0 || h <= 0)
                    return false;
                // The test uses the button's own coordinates. On a 40×30 button, an Up at (41,10)
                // is outside and voids the click.
                if (!new Rect(0, 0, w, h).Contains(ptInButton))
                    return false;
                // Without a stored Down position, only the bounds test applies.
                if (trackedDownPosInButton is Point down)
                {
                    var wShell = System.Windows.Window.GetWindow(button);
                    var delta = ptInButton - down;
                    double slop = ClickSlopDip(wShell);
                    if (Math.Abs(delta.X) > slop || Math.Abs(delta.Y) > slop)
                        return false;
                }
                trackedDownPosInButton = null;

                // Dialog window: Click arrives via the native path, so this
                // path must not run the handler again.
                var win = System.Windows.Window.GetWindow(button);
                // Returns true (claimed) without queueing, because the dialog path raises the
                // Click there.
                if (IsDialogClickWindow(win))
                    return true;

                // Toolbar window: native Click may be suppressed or gestures may be
                // contactId-conflicted -> authoritative dispatch from this Up.
                ScheduleFallbackIfNeeded();
                return true;
            }

            // Returns true when the tap must be voided. A contact claimed by the classic or petal
            // dispatcher, or already clicked by DispatchClickAfterUp, is never voided here.
            // Because of the short-circuit, the dispatched mark is removed only when neither
            // dispatcher claims the contact.
            bool TrySuppressWithClassicArbiter(System.Windows.Window? win, int contactId, Point upInWindow)
            {
                if (ToolbarPointerClassicDispatcher.ShouldSuppressAttachClickSuppressForContact(contactId)
                    || ToolbarPointerPetalDispatcher.ShouldSuppressAttachClickSuppressForContact(contactId)
                    || ConsumeArbiterToolbarClickDispatched(contactId))
                {
                    return false;
                }

                // Beyond those cases, the tap is voided only if the window's gesture guard calls
                // it ink or a drag past the slop.
                if (win == null
                    || !ShouldSuppressNativeClickForWindow(win, contactId, upInWindow))
                {
                    return false;
                }

                DbgFloating(win, "Attach suppress native Click btn="
                    + DesktopAnnotationInputDebug.Btn(button) + " id=" + contactId
                    + " up=" + DesktopAnnotationInputDebug.Pt(upInWindow));
                // The block makes the native Click and mouse-Up handlers on this button skip for
                // this tap. Tracking is released, capture dropped and the highlight cleared.
                MarkBusinessClickBlocked(button);
                ReleaseIfMatched(contactId);
                try { button.ReleaseMouseCapture(); }
                catch { /* Native WPF Click path. */ }
                ClearPressHighlight();
                return true;
            }

            // Touch and pen: track the contact on this button and claim the tap on Up.

            button.PreviewTouchDown += (_, e) =>
            {
                // Only the first free contact arms; its position is relative to the button for
                // TryClaimRelease's bounds and slop tests.
                if (!ArmIfFree(e.TouchDevice?.Id))
                    return;
                trackedDownPosInButton = e.GetTouchPoint(button).Position;
            };
            button.TouchLeave += (_, e) =>
            {
                // A finger sliding off the button cancels the pending tap for that contact.
                ReleaseIfMatched(e.TouchDevice?.Id);
            };
            button.PreviewTouchUp += (_, e) =>
            {
                // The suppress test uses window coordinates to match the guard's stored Down,
                // while the claim uses button coordinates.
                var ptInButton = e.GetTouchPoint(button).Position;
                var win = System.Windows.Window.GetWindow(button);
                // With no touch device the suppress test is skipped, and TryClaimRelease returns
                // false for the null id.
                if (e.TouchDevice != null && win != null
                    && TrySuppressWithClassicArbiter(win, e.TouchDevice.Id, e.GetTouchPoint(win).Position))
                {
                    e.Handled = true;
                    return;
                }
                TryClaimRelease(e.TouchDevice?.Id, ptInButton);
            };

            button.PreviewStylusDown += (_, e) =>
            {
                // Unlike InstallFor, a device with no reported tablet type is rejected here, since
                // IsToolbarDigitizerTablet(null) is false.
                if (!IsToolbarDigitizerTablet(e.StylusDevice.TabletDevice?.Type))
                    return;
                if (!ArmIfFree(e.StylusDevice.Id))
                    return;
                trackedDownPosInButton = e.GetPosition(button);
            };
            button.StylusLeave += (_, e) =>
            {
                // The stylus equivalent of TouchLeave, and it releases only the matching id.
                ReleaseIfMatched(e.StylusDevice.Id);
            };
            button.PreviewStylusUp += (_, e) =>
            {
                // The same tablet filter as the Down handler, so an Up is processed only for a
                // contact that could have armed.
                if (!IsToolbarDigitizerTablet(e.StylusDevice.TabletDevice?.Type))
                    return;
                Point ptInButton = e.GetPosition(button);
                var win = System.Windows.Window.GetWindow(button);
                if (win != null
                    && TrySuppressWithClassicArbiter(win, e.StylusDevice.Id, e.GetPosition(win)))
                {
                    e.Handled = true;
                    return;
                }
                TryClaimRelease(e.StylusDevice.Id, ptInButton);
            };

            // Ink gestures must not fire toolbar actions: block PreviewMouseLeftButtonDown when StylusDevice is a known ink contact.
            button.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((_, e) =>
                {
                    // A real mouse has no stylus device and passes through to normal button
                    // behaviour.
                    int? pid = e.StylusDevice?.Id;
                    if (!pid.HasValue)
                        return;
                    var win = System.Windows.Window.GetWindow(button);
                    // Unlike the window-level guard, this does not require the source to be inside
                    // a Button, since it is attached to the button itself.
                    if (win == null || !IsInkGesture(win, pid.Value))
                        return;
                    e.Handled = true;
                    try { button.ReleaseMouseCapture(); }
                    catch { /* Native WPF Click path. */ }
                    ClearPressHighlight();
                }), handledEventsToo: true);

            button.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler((_, e) =>
                {
                    // The block is checked for every mouse Up, including a real mouse. It is only
                    // read, so the Click handler can still see it.
                    if (PeekBlock(button))
                    {
                        e.Handled = true;
                        try { button.ReleaseMouseCapture(); }
                        catch { /* Native WPF Click path. */ }
                        ClearPressHighlight();
                        return;
                    }
                    // Only mouse events promoted from a digitizer go on to the arbiter and slop
                    // test.
                    int? pid = e.StylusDevice?.Id;
                    if (!pid.HasValue)
                        return;
                    var win = System.Windows.Window.GetWindow(button);
                    if (win == null)
                        return;
                    var ptInWindow = e.GetPosition(win);
                    // The same suppress rule as the digitizer Up path, applied to the promoted
                    // mouse Up, which may reach the button on its own.
                    if (!TrySuppressWithClassicArbiter(win, pid.Value, ptInWindow))
                        return;
                    e.Handled = true;
                }), handledEventsToo: true);
        }

        /// <summary>
        /// Window-level digitizer gesture fallback for toolbar buttons: a pen or touch tap
        /// whose Down and Up hit the same button within the click slop raises its Click.
        /// </summary>
        public static void AttachFallbackFor(
            System.Windows.Window window,
            Func<IReadOnlyList<Button>> getButtons,
            Func<int, bool>? suppressClickScheduleForContact = null,
            Action<int>? onToolbarContactBegin = null)
        {
            // One set of locals per call: the window tracks one contact at a time. The Click flag
            // is shared with the Click handlers of the buttons it wires.
            int? trackedContactId = null;
            Point? trackedDownPosInWindow = null;
            Button? trackedDownButton = null;

            // Set by a wired button's non-blocked Click and by ScheduleToolbarButtonClick after it
            // raises a Click. It is reset only when a new contact begins on a button.
            bool clickFiredForCurrentPointer = false;

            // Does not reset clickFiredForCurrentPointer, which belongs to the pending Click
            // check.
            void ClearGeometry()
            {
                trackedContactId = null;
                trackedDownPosInWindow = null;
                trackedDownButton = null;
            }

            // A native Click on a wired button marks the current pointer as handled,
            // so the scheduled fallback Click is skipped.
            var wiredButtons = new HashSet<Button>();
            // Buttons gain this Click handler lazily, the first time a hit test visits them. This
            // code does not remove the handler.
            void WireButtonOnce(Button b)
            {
                if (!wiredButtons.Add(b))
                    return;
                b.Click += (_, _) =>
                {
                    // A blocked Click does not count as fired, so the queued fallback can still
                    // raise one.
                    if (PeekBlock(b))
                        return;
                    clickFiredForCurrentPointer = true;
                };
            }

            // Remembers the toolbar button under the Down point so Up can dispatch
            // the tap on the same button.
            void TryBeginToolbarGestureFromWindowPoint(int? contactId, Point posInWindow,
                Func<IInputElement, Point> getPosInElement)
            {
                // A different contact going down discards the current tracking and may take over.
                // The same contact going down again keeps its first record. For example, while
                // tracking id 3, a Down for id 4 clears it and tracks id 4 if it hits a button; a
                // new Down for id 3 returns.
                if (!contactId.HasValue)
                    return;
                if (trackedContactId.HasValue)
                {
                    if (trackedContactId != contactId)
                        ClearGeometry();
                }
                if (trackedContactId.HasValue)
                    return;
                // Points the arbiter dispatches itself are not tracked, so no second Click is
                // queued for them.
                if (IsWindowPointHandledByArbiterToolbarDispatch(window, posInWindow))
                {
                    DbgFloating(window, $"WinFallback Begin skip arbiter pos="
                        + DesktopAnnotationInputDebug.Pt(posInWindow) + " id=" + contactId);
                    return;
                }

                var hitDirect = HitButtonAtWindowPoint(posInWindow, getPosInElement);
                if (hitDirect == null)
                {
                    DbgFloating(window, $"WinFallback Begin miss id=" + contactId + " pos=" + DesktopAnnotationInputDebug.Pt(posInWindow));
                    return;
                }

                DbgFloating(window, $"WinFallback Begin btn=" + DesktopAnnotationInputDebug.Btn(hitDirect)
                    + " id=" + contactId + " pos=" + DesktopAnnotationInputDebug.Pt(posInWindow));
                // The begin callback runs only for taps that hit a button handled by this
                // fallback.
                onToolbarContactBegin?.Invoke(contactId.Value);
                // This toolbar press owns the click: drop any stale business-click block.
                ClearBusinessClickBlock(hitDirect);
                trackedContactId = contactId;
                trackedDownPosInWindow = posInWindow;
                trackedDownButton = hitDirect;
                clickFiredForCurrentPointer = false;
            }

            // Returns the toolbar button hit at the given window point, or null.
            // Used by both Begin and Up so they share the same hit-test geometry.
            Button? HitButtonAtWindowPoint(Point posInWindow, Func<IInputElement, Point>? getPosInElement)
            {
                // The lookup order is: transform hit over getButtons, then no hit inside the bloom
                // toolbar, then the resolver's classic hit when the arbiter does not dispatch
                // classic taps, then per-element positions from the event. Up passes null, so the
                // last step runs only at Down.
                var hit = HitToolbarButtonAtWindowPoint(window, getButtons(), posInWindow, WireButtonOnce);
                if (hit != null)
                    return hit;

                // An early null keeps the classic and per-element tests from picking a button
                // inside the bloom toolbar.
                if (ToolbarInputHitResolver.Current?.IsPointInBloomToolbar(posInWindow) == true)
                    return null;

                if (!ToolbarPointerArbiter.IsWired || !ToolbarPointerArbiter.ClassicToolbarDispatchEnabled)
                {
                    var classic = ToolbarInputHitResolver.Current?.HitClassicToolbarButton(posInWindow);
                    if (classic != null)
                    {
                        WireButtonOnce(classic);
                        return classic;
                    }
                }

                if (getPosInElement == null)
                    return null;

                return HitTestToolbarButton(getButtons(), getPosInElement, WireButtonOnce);
            }

            window.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                // Positions come from the event itself, so the per-element fallback works without
                // a window transform.
                TryBeginToolbarGestureFromWindowPoint(e.TouchDevice?.Id,
                    e.GetTouchPoint(window).Position,
                    el => e.GetTouchPoint(el).Position);
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                TryBeginToolbarGestureFromWindowPoint(stylusDevice.Id,
                    e.GetPosition(window),
                    el => e.GetPosition(el));
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                // When no Up position can be found, null makes the release clear tracking and
                // skip.
                Point? upInWindow = TryGetTouchPointInWindow(e, window, out var upPt)
                    ? upPt
                    : null;
                ReleaseToolbarGestureAfterWindowUp(e.TouchDevice.Id, upInWindow);
            }), handledEventsToo: true);

            window.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                ReleaseToolbarGestureAfterWindowUp(stylusDevice.Id,
                    e.GetPosition(window));
            }), handledEventsToo: true);

            void ReleaseToolbarGestureAfterWindowUp(int contactId, Point? posInWindow)
            {
                // Ink contacts never produce a Click here; tracking is cleared so the next Down
                // starts fresh.
                if (IsInkGesture(window, contactId))
                {
                    DbgFloating(window, $"WinFallback Up skip inkGesture id={contactId}");
                    ClearGeometry();
                    return;
                }

                if (posInWindow is not Point upInWindow)
                {
                    DbgFloating(window, $"WinFallback Up skip noPos id={contactId}");
                    ClearGeometry();
                    return;
                }

                // Use the tracked Down when this contact began on a button; otherwise fall
                // back to the Down point recorded by the window gesture guard.
                var storedDown = GetWindowDigitizerDownPointOrNull(window, contactId);
                // The tracked button and Down are used only when this Up belongs to the tracked
                // contact, and tracking is cleared before any other test, so each Up ends it.
                bool matched = trackedContactId == contactId;
                var downBtn = matched ? trackedDownButton : null;
                Point? down = matched ? trackedDownPosInWindow : null;
                ClearGeometry();

                // Falls back to the guard's Down point for a contact that began off a button, or
                // that went down while another contact was tracked.
                if (!down.HasValue)
                    down = storedDown;

                // With no tracked button, the Down point is hit-tested again, without per-element
                // positions, so the final same-button test has something to compare.
                if (downBtn == null && down is Point downForHit)
                    downBtn = HitButtonAtWindowPoint(downForHit, null);

                // This voids ink contacts and drags beyond the slop measured from the guard's
                // stored Down.
                if (ShouldSuppressNativeClickForWindow(window, contactId, upInWindow))
                {
                    DbgFloating(window, $"WinFallback Up skip suppress id={contactId} up=" + DesktopAnnotationInputDebug.Pt(upInWindow)
                        + " downBtn=" + DesktopAnnotationInputDebug.Btn(downBtn));
                    return;
                }

                // The caller can veto a Click for a given contact, for example one its own code
                // already handled.
                if (suppressClickScheduleForContact?.Invoke(contactId) == true)
                {
                    DbgFloating(window, $"WinFallback Up skip suppressCallback id={contactId}");
                    return;
                }

                // The distance is tested again against the Down chosen above. This still applies
                // when the window has no gesture guard, in which case the check above returns
                // false.
                if (down is Point p)
                {
                    var delta = upInWindow - p;
                    double slop = ClickSlopDip(window);
                    if (Math.Abs(delta.X) > slop || Math.Abs(delta.Y) > slop)
                    {
                        DbgFloating(window, $"WinFallback Up skip slop id={contactId} delta=({delta.X:F1},{delta.Y:F1}) max={slop:F1} btn="
                            + DesktopAnnotationInputDebug.Btn(downBtn));
                        return;
                    }
                }
                else
                {
                    DbgFloating(window, $"WinFallback Up skip noDown id={contactId}");
                    return;
                }

                // The Up must hit the very same button instance as the Down, so sliding onto a
                // neighbouring button cancels.
                var btnUp = HitButtonAtWindowPoint(upInWindow, null);
                if (btnUp == null || downBtn == null || !ReferenceEquals(btnUp, downBtn))
                {
                    DbgFloating(window, $"WinFallback Up skip btnMismatch id=" + contactId
                        + " down=" + DesktopAnnotationInputDebug.Btn(downBtn)
                        + " up=" + DesktopAnnotationInputDebug.Btn(btnUp));
                    return;
                }

                // The arbiter may own the Down button even though Begin did not skip it; in that
                // case no second Click is queued here.
                if (down is Point downPt && ShouldSkipWindowFallbackComplete(window, downBtn, downPt))
                {
                    DbgFloating(window, $"WinFallback Up skip arbiterSkip btn="
                        + DesktopAnnotationInputDebug.Btn(downBtn));
                    return;
                }

                DbgFloating(window, $"WinFallback Up schedule Click btn=" + DesktopAnnotationInputDebug.Btn(btnUp)
                    + " id=" + contactId);
                // The block is cleared before queueing; the Click itself still stands down if a
                // native Click set the flag first.
                ClearBusinessClickBlock(btnUp);
                ScheduleToolbarButtonClick(window, btnUp,
                    () => clickFiredForCurrentPointer,
                    v => clickFiredForCurrentPointer = v);
            }
        }

        /// <summary>
        /// Modal dialog Click attachment. A pen or touch tap raises Click on the button
        /// under the Up point unless a native Click already fired for that pointer.
        /// </summary>
        public static void AttachDialog(System.Windows.Window window, Panel buttonPanel)
            => AttachDialogCore(window, () =>
            {
                // Reads the panel's direct children each time buttons are requested. Only direct
                // Button children count; buttons nested deeper are not found.
                var list = new List<Button>();
                foreach (var child in buttonPanel.Children)
                    if (child is Button b)
                        list.Add(b);
                return list;
            });

        /// <summary>
        /// The params array is captured, not copied, and null entries are dropped each time the
        /// list is built.
        /// </summary>
        public static void AttachDialog(System.Windows.Window window, params Button[] buttons)
            => AttachDialogCore(window, () =>
            {
                var list = new List<Button>(buttons.Length);
                foreach (var b in buttons)
                    if (b != null)
                        list.Add(b);
                return list;
            });

        /// <summary>
        /// The delegate is called on every Up, so the button list can change while the dialog is
        /// open.
        /// </summary>
        public static void AttachDialog(System.Windows.Window window, Func<IReadOnlyList<Button>> getButtons)
            => AttachDialogCore(window, getButtons);

        /// <summary>
        /// Collects every <see cref="Button"/> in the visual tree of <paramref name="window"/>
        /// as a dialog button; the tree is walked again on each hit-test.
        /// </summary>
        public static void AttachDialogTree(System.Windows.Window window)
            => AttachDialogCore(window, () => CollectVisualButtons(window));

        /// <summary>Attaches a dialog with buttons and optional simple inputs
        /// (toggle buttons, text and password boxes).</summary>
        public static void AttachMeetingDialog(System.Windows.Window window,
            params Button[] buttons)
            => AttachMeetingDialog(window, () =>
            {
                // Same filtering as AttachDialog, but goes through the meeting-dialog path, which
                // has Down tracking and a slop check.
                var list = new List<Button>(buttons.Length);
                foreach (var b in buttons)
                    if (b != null)
                        list.Add(b);
                return list;
            });

        /// <summary>
        /// Passes no inputs, so only buttons are handled.
        /// </summary>
        public static void AttachMeetingDialog(System.Windows.Window window,
            Func<IReadOnlyList<Button>> getButtons)
            => AttachMeetingDialog(window, getButtons, null);

        public static void AttachMeetingDialog(System.Windows.Window window,
            Func<IReadOnlyList<Button>> getButtons,
            Func<IReadOnlyList<FrameworkElement>>? getInputs)
            => AttachMeetingDialogCore(window, getButtons, getInputs);

        /// <summary>Walks the visual tree of <paramref name="window"/> and
        /// collects both buttons and simple inputs.</summary>
        public static void AttachMeetingDialogTree(System.Windows.Window window)
            => AttachMeetingDialogCore(window, () => CollectVisualButtons(window),
                () => CollectVisualInputs(window));

        /// <summary>
        /// Walks the whole visual tree on each call; a dialog with many elements pays that cost on
        /// every hit test.
        /// </summary>
        private static List<Button> CollectVisualButtons(DependencyObject root)
        {
            var list = new List<Button>();
            CollectVisualButtonsCore(root, list);
            return list;
        }

        /// <summary>
        /// Pre-order, depth first: a parent is added before its descendants. The hit tests scan
        /// from the end, so later-collected, deeper buttons win over their ancestors.
        /// </summary>
        private static void CollectVisualButtonsCore(DependencyObject node, List<Button> list)
        {
            if (node is Button b)
                list.Add(b);

            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
                CollectVisualButtonsCore(VisualTreeHelper.GetChild(node, i), list);
        }

        /// <summary>
        /// Marks the window as a dialog so Attach's TryClaimRelease leaves Clicks to this path.
        /// Only the Up point matters here: there is no Down button or slop test. A Click is queued
        /// for whatever button lies under the Up, unless a native Click fired first.
        /// </summary>
        private static void AttachDialogCore(System.Windows.Window window,
            Func<IReadOnlyList<Button>> getButtons)
        {
            MarkDialogClickWindow(window);
            // Any Down sets both ids to the same value, so an Up matches whichever device reported
            // the most recent Down.
            int? trackedPenId = null;
            int? trackedTouchId = null;

            bool clickFiredForCurrentPointer = false;
            var wiredButtons = new HashSet<Button>();
            void WireButtonOnce(Button b)
            {
                if (!wiredButtons.Add(b))
                    return;
                b.Click += LocalClick;
            }

            void LocalClick(object? sender, RoutedEventArgs e)
            {
                clickFiredForCurrentPointer = true;
            }

            // The most recent Down replaces any earlier one. Stylus capture is released and the
            // window activated, so the dialog receives the rest of the gesture.
            void Down(int contactId)
            {
                // Release any pen capture so the dialog receives the input.
                InkCanvasStrokeAdapter.ReleaseStylusCapture();
                trackedPenId = contactId;
                trackedTouchId = contactId;
                clickFiredForCurrentPointer = false;
                try { window.Activate(); } catch { /* ignore */ }
            }

            // An Up for any contact other than the latest Down is ignored.
            void Up(int contactId, Point posInWindow)
            {
                if (trackedPenId != contactId && trackedTouchId != contactId)
                    return;
                trackedPenId = null;
                trackedTouchId = null;

                // Buttons are wired on the first Up whose hit test reaches them. That sets up
                // native Click detection for later taps on the button.
                var hit = HitToolbarButtonAtWindowPoint(window, getButtons(), posInWindow, WireButtonOnce);
                if (hit == null)
                    return;

                ScheduleToolbarButtonClick(window, hit,
                    () => clickFiredForCurrentPointer,
                    v => clickFiredForCurrentPointer = v);
            }

            // Stylus events are filtered to pen and touch tablets, the same filter the toolbar
            // paths use.
            window.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                Down(stylusDevice.Id);
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                Up(stylusDevice.Id, e.GetPosition(window));
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                Down(e.TouchDevice.Id);
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                // If no Up position can be found, the tap is dropped and the tracked ids remain
                // until the next Down replaces them.
                if (!TryGetTouchPointInWindow(e, window, out var upPt))
                    return;
                Up(e.TouchDevice.Id, upPt);
            }), handledEventsToo: true);
        }

        private static List<FrameworkElement> CollectVisualInputs(DependencyObject root)
        {
            var list = new List<FrameworkElement>();
            CollectVisualInputsCore(root, list);
            return list;
        }

        /// <summary>
        /// Collects ToggleButtons, which include CheckBox and RadioButton, together with TextBoxes
        /// and PasswordBoxes that are hit-test visible. It keeps walking into the children of a
        /// matched element.
        /// </summary>
        private static void CollectVisualInputsCore(DependencyObject node, List<FrameworkElement> list)
        {
            if (node is not Button
                && node is FrameworkElement fe
                && (node is ToggleButton || node is TextBox || node is PasswordBox)
                && fe.IsHitTestVisible)
            {
                list.Add(fe);
            }

            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
                CollectVisualInputsCore(VisualTreeHelper.GetChild(node, i), list);
        }

        /// <summary>
        /// Extends the dialog path with Down tracking: the button or input under the Down is
        /// remembered, and on Up it is activated only if the contact stayed within the slop and is
        /// still over the same element. At Down, buttons take precedence over inputs.
        /// </summary>
        private static void AttachMeetingDialogCore(System.Windows.Window window,
            Func<IReadOnlyList<Button>> getButtons,
            Func<IReadOnlyList<FrameworkElement>>? getInputs)
        {
            MarkDialogClickWindow(window);
            int? trackedContactId = null;
            Point? trackedDownPos = null;
            Button? trackedDownButton = null;
            FrameworkElement? trackedDownInput = null;
            // Set by a wired button or toggle Click, or by a text box gaining keyboard focus. Any
            // of these means the native path already handled the tap.
            bool nativeFired = false;
            var wiredButtons = new HashSet<Button>();
            var wiredInputs = new HashSet<FrameworkElement>();

            void WireButtonOnce(Button b)
            {
                if (!wiredButtons.Add(b))
                    return;
                b.Click += (_, _) => nativeFired = true;
            }

            // Other input types are recorded as wired but get no handler, so nativeFired is never
            // set for them.
            void WireInputOnce(FrameworkElement el)
            {
                if (!wiredInputs.Add(el))
                    return;
                if (el is ToggleButton tb)
                {
                    tb.Click += (_, _) => nativeFired = true;
                }
                else if (el is TextBox or PasswordBox)
                {
                    // Keyboard focus counts as "handled", so a tap that already focused a text box
                    // gets no second, queued Focus call.
                    el.GotKeyboardFocus += (_, _) => nativeFired = true;
                }
            }

            void ClearTracked()
            {
                trackedContactId = null;
                trackedDownPos = null;
                trackedDownButton = null;
                trackedDownInput = null;
            }

            Button? HitButton(Point posInWindow)
                => HitToolbarButtonAtWindowPoint(window, getButtons(), posInWindow, WireButtonOnce);

            // All inputs are wired before the hit test, even ones that are hidden or disabled,
            // which the hit test then skips.
            FrameworkElement? HitInput(Point posInWindow)
            {
                if (getInputs == null)
                    return null;
                var inputs = getInputs();
                for (int i = 0; i < inputs.Count; i++)
                    WireInputOnce(inputs[i]);
                return HitFrameworkElementAtWindowPoint(window, inputs, posInWindow);
            }

            // Digitizer Down: release pen capture, activate the dialog and remember
            // the button or input under the contact.
            void Down(int contactId, Point posInWindow)
            {
                // Releases stylus capture and activates the window first, as AttachDialogCore
                // does, then replaces any earlier tracking with this contact.
                InkCanvasStrokeAdapter.ReleaseStylusCapture();
                try { window.Activate(); } catch { /* ignore */ }
                ClearTracked();
                nativeFired = false;
                trackedContactId = contactId;
                trackedDownPos = posInWindow;
                // The input hit test runs only when no button lies under the Down point.
                trackedDownButton = HitButton(posInWindow);
                if (trackedDownButton == null)
                    trackedDownInput = HitInput(posInWindow);
            }

            // Digitizer Up: within the click slop, activate whatever the Down landed on,
            // unless the native Click or focus already handled it.
            void Up(int contactId, Point posInWindow)
            {
                // An Up from any contact other than the tracked one is ignored and leaves tracking
                // in place.
                if (trackedContactId != contactId)
                    return;
                var downBtn = trackedDownButton;
                var downIn = trackedDownInput;
                var down = trackedDownPos;
                // Tracking is cleared before any test, so a voided tap does not leak into the next
                // one.
                ClearTracked();

                if (down is not Point p)
                    return;
                var delta = posInWindow - p;
                double slop = ClickSlopDip(window);
                // For example, with a slop of 6, a Down at (50,20) and an Up at (54,27), dY is 7,
                // so nothing is activated.
                if (Math.Abs(delta.X) > slop || Math.Abs(delta.Y) > slop)
                    return;

                if (downBtn is not null)
                {
                    var btn = HitButton(posInWindow);
                    if (btn == null || !ReferenceEquals(btn, downBtn))
                        return;
                    ScheduleToolbarButtonClick(window, btn,
                        () => nativeFired,
                        v => nativeFired = v);
                    return;
                }

                if (downIn is null)
                    return;
                var hit = HitInput(posInWindow);
                if (hit == null || !ReferenceEquals(hit, downIn))
                    return;
                // The native-fired check is deferred to when the queued work runs, so a Click or
                // focus that arrives first cancels it.
                ScheduleMeetingDialogInput(window, hit, () => nativeFired);
            }

            window.AddHandler(UIElement.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                Down(stylusDevice.Id, e.GetPosition(window));
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler((_, e) =>
            {
                var stylusDevice = e.StylusDevice;
                if (stylusDevice == null || !IsToolbarDigitizerTablet(stylusDevice.TabletDevice?.Type))
                    return;
                Up(stylusDevice.Id, e.GetPosition(window));
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                Down(e.TouchDevice.Id, e.GetTouchPoint(window).Position);
            }), handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) =>
            {
                if (e.TouchDevice == null)
                    return;
                if (!TryGetTouchPointInWindow(e, window, out var upPt))
                    return;
                Up(e.TouchDevice.Id, upPt);
            }), handledEventsToo: true);
        }

        /// <summary>
        /// Runs at Input priority and skips if a native Click or focus already handled the tap. A
        /// RadioButton is only ever checked, never unchecked. A CheckBox toggles. Other
        /// ToggleButtons get no action. Text boxes receive keyboard and logical focus.
        /// </summary>
        private static void ScheduleMeetingDialogInput(System.Windows.Window window, FrameworkElement element,
            Func<bool> alreadyHandled)
        {
            window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (alreadyHandled())
                    return;
                try
                {
                    if (element is RadioButton rb)
                    {
                        rb.IsChecked = true;
                    }
                    else if (element is CheckBox cb)
                    {
                        // An indeterminate (null) state counts as unchecked: null becomes true,
                        // true becomes false, false becomes true.
                        cb.IsChecked = !(cb.IsChecked ?? false);
                    }
                    else if (element is TextBox or PasswordBox)
                    {
                        Keyboard.Focus(element);
                        element.Focus();
                    }
                }
                catch { /* ignore malformed element */ }
            });
        }

        /// <summary>
        /// Tries, in order: the window directly, the captured element, the original source, and
        /// finally the Down point kept by the window's gesture guard. That last source is a Down
        /// position, so the Up then equals the Down and passes any slop test.
        /// </summary>
        internal static bool TryGetTouchPointInWindow(TouchEventArgs e, System.Windows.Window window,
            out Point positionInWindow)
        {
            positionInWindow = default;
            if (e.TouchDevice == null)
                return false;

            // ArgumentOutOfRangeException from GetTouchPoint is treated as "not available", and
            // the next source is tried.
            try { positionInWindow = e.GetTouchPoint(window).Position; return true; }
            catch (ArgumentOutOfRangeException) { }

            if (e.TouchDevice.Captured is UIElement captured)
            {
                try
                {
                    var fromCaptured = e.GetTouchPoint(captured).Position;
                    // TransformToAncestor throws InvalidOperationException when the element is not
                    // under the window; that case also moves on to the next source.
                    positionInWindow = captured.TransformToAncestor(window).Transform(fromCaptured);
                    return true;
                }
                catch (ArgumentOutOfRangeException) { }
                catch (InvalidOperationException) { }
            }

            // The window itself is skipped here because the first attempt already used it.
            if (e.OriginalSource is UIElement original && !ReferenceEquals(original, window))
            {
                try
                {
                    var fromOriginal = e.GetTouchPoint(original).Position;
                    positionInWindow = original.TransformToAncestor(window).Transform(fromOriginal);
                    return true;
                }
                catch (ArgumentOutOfRangeException) { }
                catch (InvalidOperationException) { }
            }

            // Works only if InstallFor was called for this window and the contact's Down is still
            // stored.
            if (GetWindowDigitizerDownPointOrNull(window, e.TouchDevice.Id) is Point storedDown)
            {
                positionInWindow = storedDown;
                return true;
            }

            return false;
        }

        private static Button? FindToolbarButtonAncestor(DependencyObject? node)
        {
            // The node itself counts, so a Button passed in directly is returned as is.
            for (DependencyObject? cur = node; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is Button b)
                    return b;
            }
            return null;
        }

        /// <summary>
        /// Scans from the last button to the first, so later entries win where buttons overlap.
        /// Hidden, disabled and zero-sized buttons are skipped. A button is wired before its bounds
        /// are tested, so it gains the Click handler even when the point misses it.
        /// </summary>
        private static Button? HitToolbarButtonAtWindowPoint(System.Windows.Window window, IReadOnlyList<Button> buttons, Point posInWindow,
            Action<Button> wireButtonOnce)
        {
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                var b = buttons[i];
                if (b.Visibility != Visibility.Visible || !b.IsEnabled || !b.IsVisible)
                    continue;
                if (b.ActualWidth <= 0 || b.ActualHeight <= 0)
                    continue;
                wireButtonOnce(b);
                try
                {
                    var topLeft = b.TransformToAncestor(window)
                        .Transform(new Point(0, 0));
                    var bottomRight = b.TransformToAncestor(window)
                        .Transform(new Point(b.ActualWidth, b.ActualHeight));
                    // Min and Max normalise the two transformed corners, so a flipping transform
                    // still gives a rectangle with positive size.
                    var rect = new Rect(
                        new Point(Math.Min(topLeft.X, bottomRight.X),
                                    Math.Min(topLeft.Y, bottomRight.Y)),
                        new Point(Math.Max(topLeft.X, bottomRight.X),
                                    Math.Max(topLeft.Y, bottomRight.Y)));
                    if (rect.Contains(posInWindow))
                        return b;
                }
                catch { /* not shown */ }
            }
            return null;
        }

        /// <summary>
        /// The same reverse scan, visibility filter and corner normalisation as the button version,
        /// without wiring handlers.
        /// </summary>
        private static FrameworkElement? HitFrameworkElementAtWindowPoint(System.Windows.Window window, IReadOnlyList<FrameworkElement> elements,
            Point posInWindow)
        {
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                var el = elements[i];
                if (el.Visibility != Visibility.Visible || !el.IsEnabled || !el.IsVisible)
                    continue;
                if (el.ActualWidth <= 0 || el.ActualHeight <= 0)
                    continue;
                try
                {
                    var topLeft = el.TransformToAncestor(window).Transform(new Point(0, 0));
                    var bottomRight = el.TransformToAncestor(window)
                        .Transform(new Point(el.ActualWidth, el.ActualHeight));
                    var rect = new Rect(
                        new Point(Math.Min(topLeft.X, bottomRight.X),
                            Math.Min(topLeft.Y, bottomRight.Y)),
                        new Point(Math.Max(topLeft.X, bottomRight.X),
                            Math.Max(topLeft.Y, bottomRight.Y)));
                    if (rect.Contains(posInWindow))
                        return el;
                }
                catch { /* not shown */ }
            }
            return null;
        }

        /// <summary>
        /// Tests in each button's own space, using the position the event reports relative to that
        /// button, so no window transform is needed.
        /// </summary>
        private static Button? HitTestToolbarButton(
            IReadOnlyList<Button> buttons,
            Func<IInputElement, Point> getPosition,
            Action<Button> wireButtonOnce)
        {
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                var b = buttons[i];
                if (b.Visibility != Visibility.Visible || !b.IsEnabled || !b.IsVisible)
                    continue;
                if (b.ActualWidth <= 0 || b.ActualHeight <= 0)
                    continue;
                // Wiring happens before the position call, so a button is wired even if that call
                // throws.
                wireButtonOnce(b);
                try
                {
                    var pt = getPosition(b);
                    if (new Rect(0, 0, b.ActualWidth, b.ActualHeight)
                        .Contains(pt))
                    {
                        return b;
                    }
                }
                catch { /* not shown */ }
            }
            return null;
        }

        /// <summary>
        /// Shared by the window fallback and both dialog paths. The already-fired check runs when
        /// the queued work executes, not when it is queued. The flag is set only after RaiseEvent
        /// returns, so a throwing handler leaves it false.
        /// </summary>
        private static void ScheduleToolbarButtonClick(System.Windows.Window window, Button button,
            Func<bool> clickAlreadyFired, Action<bool> setClickFired)
        {
            window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (clickAlreadyFired())
                    return;
                try
                {
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                    setClickFired(true);
                }
                catch
                {
                    // Best-effort.
                }
            });
        }

        /// <summary>
        /// Only Stylus and Touch tablets qualify; a null type, meaning no tablet was reported, is
        /// rejected.
        /// </summary>
        private static bool IsToolbarDigitizerTablet(TabletDeviceType? tabletType)
            => tabletType is TabletDeviceType.Stylus or TabletDeviceType.Touch;
    }
}
