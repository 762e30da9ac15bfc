/*
 * Tracks which toolbar Button shows a hover highlight through the attached IsRealMouseHover flag,
 * and sets it only for mouse moves judged to come from a real mouse rather than from touch or pen
 * contact. WireWindow hooks the window's touch and stylus previews. When ToolbarPointerArbiter is
 * not wired, these record active digitizer contact ids and forward ink down and up to ClickGuard;
 * when it is wired, the arbiter's contact count and mouse classification are used instead.
 * WireToolbarHost hooks each toolbar host. Mouse moves there resolve the button under the pointer
 * and move the highlight to it, while touch and stylus downs set a ClickGuard press highlight that
 * ups and leaves clear. All state is static and shared across hosts: the single tracked
 * _hoverButton, the contact id set, the last digitizer down tick and the set of wired hosts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen
{
    /// <summary>
    /// Real-mouse hover slots for the always-mounted toolbar only: <see cref="Button"/> controls in the
    /// repository-placed <c>CurrentToolContainer</c> identified by explicit <see cref="IsRealMouseHoverProperty"/>
    /// (bound by active capture and by classified real-mouse preview only — no Enter/Leave hit-test drift).
    /// <para>Do not use for toolbar flyouts, color palette, settings, or other overlay chrome.</para>
    /// Enter/Stylus-with-Tablet button hover is blocked by gesture refusal rules (methodology P150/P153):
    /// synthetic mouse from digitizer contact is not a valid hover substitute.
    /// </summary>
    internal static class ToolbarMouseOnlyHover
    {
        /// <summary>
        /// Tag value that marks a toggle button as selected. The hover and press-highlight paths in
        /// this class skip setting the flag on any button whose Tag equals this string exactly.
        /// </summary>
        private const string ToolbarToggleSelectedTag = "ToolbarSelected";

        /// <summary>
        /// Max ms after last StylusDevice/TouchDevice PreviewDown on the window that we still treat
        /// synthetic mouse as “digitizer contact active” (some drivers forget TouchLeave).
        /// </summary>
        private const long Win32TouchToMouseMaxMs = 200;

        /// <summary>
        /// Environment.TickCount64 of the latest touch or digitizer stylus down seen by the window
        /// handlers. ShouldTreatAsRealMouseHover rejects mouse moves that arrive within
        /// Win32TouchToMouseMaxMs of it. The field starts at 0, so before any down only the tick
        /// count itself decides.
        /// </summary>
        private static long _lastDigitizerTouchDownTick64;

        /// <summary>True while at least one touch/stylus contact phase is active (pointer arbiter fan-out or window preview).</summary>
        private static readonly HashSet<int> _activeDigitizerContactIds = new HashSet<int>();

        /// <summary>
        /// Set by the first WireWindow call with a non-null window and never cleared in this class,
        /// so only that first window gets hooked; later calls return early.
        /// </summary>
        private static bool _windowInputHooked;

        /// <summary>
        /// Hosts currently wired. The bool results of Add and Remove make WireToolbarHost and
        /// UnwireToolbarHost no-ops on repeat calls.
        /// </summary>
        private static readonly HashSet<UIElement> _wiredToolbarHosts =
            new HashSet<UIElement>();

        /// <summary>
        /// Handlers are kept in static fields so that AddHandler and RemoveHandler receive the same
        /// delegate instances; RemoveHandler matches on the delegate passed to it.
        /// </summary>
        private static readonly EventHandler<TouchEventArgs> WindowPreviewTouchDownHandler =
            OnWindowPreviewTouchDown;

        private static readonly EventHandler<TouchEventArgs> WindowPreviewTouchUpHandler =
            OnWindowPreviewTouchUp;

        private static readonly EventHandler<TouchEventArgs> WindowTouchLeaveHandler =
            OnWindowTouchLeave;

        private static readonly StylusDownEventHandler WindowPreviewStylusDownHandler =
            OnWindowPreviewStylusDown;

        private static readonly StylusEventHandler WindowPreviewStylusUpHandler =
            OnWindowPreviewStylusUp;

        private static readonly StylusEventHandler WindowStylusLeaveHandler =
            OnWindowStylusLeave;

        private static readonly EventHandler WindowDeactivatedHandler =
            OnWindowDeactivated;

        /// <summary>
        /// Toolbar host handlers; UnwireToolbarHost detaches these exact instances.
        /// </summary>
        private static readonly MouseEventHandler ToolbarPreviewMouseMoveHandler =
            OnToolbarPreviewMouseMove;

        private static readonly MouseEventHandler ToolbarMouseLeaveHandler =
            OnToolbarMouseLeave;

        private static readonly EventHandler<TouchEventArgs> ToolbarPreviewTouchDownHandler =
            OnToolbarPreviewTouchDown;

        private static readonly EventHandler<TouchEventArgs> ToolbarPreviewTouchUpHandler =
            OnToolbarPreviewTouchUp;

        private static readonly EventHandler<TouchEventArgs> ToolbarTouchLeaveHandler =
            OnToolbarTouchLeave;

        private static readonly StylusDownEventHandler ToolbarPreviewStylusDownHandler =
            OnToolbarPreviewStylusDown;

        private static readonly StylusEventHandler ToolbarPreviewStylusMoveHandler =
            OnToolbarPreviewStylusMove;

        private static readonly StylusEventHandler ToolbarPreviewStylusUpHandler =
            OnToolbarPreviewStylusUp;

        private static readonly StylusEventHandler ToolbarStylusLeaveHandler =
            OnToolbarStylusLeave;

        /// <summary>Tracks the last button shown as real-mouse hover (cleared on Leave).</summary>
        private static Button? _hoverButton;

        /// <summary>
        /// Attached flag, false by default. This class sets it to true on the hovered or
        /// press-highlighted button and back to false when the highlight is cleared.
        /// </summary>
        public static readonly DependencyProperty IsRealMouseHoverProperty =
            DependencyProperty.RegisterAttached(
                "IsRealMouseHover",
                typeof(bool),
                typeof(ToolbarMouseOnlyHover),
                new PropertyMetadata(false));

        public static bool GetIsRealMouseHover(DependencyObject obj) =>
            (bool)obj.GetValue(IsRealMouseHoverProperty);

        public static void SetIsRealMouseHover(DependencyObject obj, bool value) =>
            obj.SetValue(IsRealMouseHoverProperty, value);

        /// <summary>
        /// When the arbiter is wired, the window handlers skip their own contact bookkeeping and
        /// ink notifications and only clear hover.
        /// </summary>
        private static bool UseArbiterInkDrawNotify =>
            ToolbarPointerArbiter.IsWired;

        /// <summary>
        /// Chooses where "contact is down" comes from: the arbiter's DigitizerContactsDown count
        /// when it is wired, otherwise the local id set filled by the window handlers.
        /// </summary>
        private static bool AnyActiveDigitizerContactsForHover =>
            UseArbiterInkDrawNotify
                ? ToolbarPointerArbiter.DigitizerContactsDown > 0
                : _activeDigitizerContactIds.Count > 0;

        /// <summary>
        /// Pointer arbiter post-selection cleanup — mirrors real-mouse hover visuals for press-highlight
        /// transfer without synthetic mouse (arbiter-owned).
        /// </summary>
        internal static void ApplyPressHighlightVisual(Button button)
        {
            // A selected toggle keeps its own look, matching the mouse-move path, which also skips
            // selected buttons.
            if (IsToolbarToggleSelected(button))
            {
                return;
            }

            SetIsRealMouseHover(button, true);
        }

        /// <summary>Clears press-transfer visuals (lateral press or toggle-selection handoff).</summary>
        internal static void RemovePressHighlightVisual(Button button)
        {
            // If the mouse is really hovering this button, the flag stays on so that ending a
            // press highlight does not erase a live mouse hover.
            if (ReferenceEquals(button, _hoverButton))
            {
                return;
            }

            SetIsRealMouseHover(button, false);
        }

        /// <summary>Drops real-mouse hover tracking when bloom enters press-throughput phase.</summary>
        internal static void OnBloomSuppressActivated()
        {
            ClearHover();
        }

        /// <summary>
        /// Subscribe once per window (e.g. after <c>InitializeComponent</c>) so digitizer contacts
        /// vetoed synthetic mouse hover and button-release swallow routes through one global bloom token.
        /// Idempotent.
        /// </summary>
        public static void WireWindow(Window window)
        {
            // A null window, or any call after the first hooked window, is a no-op.
            if (window is null || _windowInputHooked)
            {
                return;
            }

            _windowInputHooked = true;
            // handledEventsToo makes contacts get recorded even after another element marks the
            // event handled; a missed down would let synthetic mouse from that contact pass as
            // real mouse.
            window.AddHandler(UIElement.PreviewTouchDownEvent, WindowPreviewTouchDownHandler, handledEventsToo: true);
            window.AddHandler(UIElement.PreviewTouchUpEvent, WindowPreviewTouchUpHandler, handledEventsToo: true);
            window.AddHandler(UIElement.TouchLeaveEvent, WindowTouchLeaveHandler, handledEventsToo: true);
            window.AddHandler(
                UIElement.PreviewStylusDownEvent,
                WindowPreviewStylusDownHandler,
                handledEventsToo: true);
            window.AddHandler(
                UIElement.PreviewStylusUpEvent,
                WindowPreviewStylusUpHandler,
                handledEventsToo: true);
            window.AddHandler(
                UIElement.StylusLeaveEvent,
                WindowStylusLeaveHandler,
                handledEventsToo: true);
            // Deactivation empties the contact set and clears bloom suppression, so an id whose up
            // or leave never arrives cannot block hover after focus returns.
            window.Deactivated += WindowDeactivatedHandler;
        }

        /// <summary>
        /// Hooks PreviewMouseMove on the toolbar container and all descendants so moves propagate
        /// through the tunnel. Call once per persistent toolbar host.
        /// </summary>
        public static void WireToolbarHost(UIElement host)
        {
            // Add returns false for a host that is already wired, which turns a repeat call into a
            // no-op.
            if (host is null || !_wiredToolbarHosts.Add(host))
            {
                return;
            }

            // PreviewMouseMove tunnels from the root downward, so a handler on the host sees moves
            // over every descendant, including those marked handled.
            host.AddHandler(
                UIElement.PreviewMouseMoveEvent,
                ToolbarPreviewMouseMoveHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.MouseLeaveEvent,
                ToolbarMouseLeaveHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.PreviewTouchDownEvent,
                ToolbarPreviewTouchDownHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.PreviewTouchUpEvent,
                ToolbarPreviewTouchUpHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.TouchLeaveEvent,
                ToolbarTouchLeaveHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.PreviewStylusDownEvent,
                ToolbarPreviewStylusDownHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.PreviewStylusMoveEvent,
                ToolbarPreviewStylusMoveHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.PreviewStylusUpEvent,
                ToolbarPreviewStylusUpHandler,
                handledEventsToo: true);
            host.AddHandler(
                UIElement.StylusLeaveEvent,
                ToolbarStylusLeaveHandler,
                handledEventsToo: true);
        }

        public static void UnwireToolbarHost(UIElement host)
        {
            // Hosts that were never wired, or were already unwired, are ignored.
            if (host is null || !_wiredToolbarHosts.Remove(host))
            {
                return;
            }

            // If the tracked button lies inside this host, it is cleared first, because the host's
            // MouseLeave handler is about to be removed and could no longer clear it.
            if (_hoverButton is { } hb && IsDescendantOrSelf(hb, host))
            {
                ClearHover();
            }

            host.RemoveHandler(UIElement.PreviewMouseMoveEvent, ToolbarPreviewMouseMoveHandler);
            host.RemoveHandler(UIElement.MouseLeaveEvent, ToolbarMouseLeaveHandler);
            host.RemoveHandler(UIElement.PreviewTouchDownEvent, ToolbarPreviewTouchDownHandler);
            host.RemoveHandler(UIElement.PreviewTouchUpEvent, ToolbarPreviewTouchUpHandler);
            host.RemoveHandler(UIElement.TouchLeaveEvent, ToolbarTouchLeaveHandler);
            host.RemoveHandler(UIElement.PreviewStylusDownEvent, ToolbarPreviewStylusDownHandler);
            host.RemoveHandler(UIElement.PreviewStylusMoveEvent, ToolbarPreviewStylusMoveHandler);
            host.RemoveHandler(UIElement.PreviewStylusUpEvent, ToolbarPreviewStylusUpHandler);
            host.RemoveHandler(UIElement.StylusLeaveEvent, ToolbarStylusLeaveHandler);
        }

        /// <summary>
        /// Walks visual parents upward from node. Returns true when node is the host or lies under
        /// it, and false when the walk reaches a node with no parent.
        /// </summary>
        private static bool IsDescendantOrSelf(DependencyObject node, UIElement host)
        {
            while (node is not null)
            {
                if (ReferenceEquals(node, host))
                {
                    return true;
                }

                node = VisualTreeHelper.GetParent(node);
            }

            return false;
        }

        private static void OnToolbarMouseLeave(object? sender, MouseEventArgs e)
        {
            ClearHover();
        }

        private static void OnToolbarPreviewMouseMove(object? sender, MouseEventArgs e)
        {
            if (sender is not UIElement host)
            {
                return;
            }

            if (!ShouldTreatAsRealMouseHover(e))
            {
                // The synthetic move is marked handled only while a contact is down; other
                // rejected moves still route normally.
                if (AnyActiveDigitizerContactsForHover)
                {
                    // Swallow synthetic mouse from tablet contact — keeps the toolbar host from bubbling
                    // phantom moves and reduces Enter/Leave-adjacent hover wiggle. P153 still refuses
                    // Stylus/Leave toolbar buttons for actions, so contact-time hover highlight stays barred.
                    e.Handled = true;
                }

                // Any rejected move drops the current hover, whether or not it was swallowed.
                ClearHover();
                return;
            }

            Button? button;
            try
            {
                // Prefers the window's toolbar resolver, fed window coordinates. Without a window
                // or resolver, it hit-tests the host in host coordinates instead. A resolver hit
                // that is a ButtonBase but not a Button is mapped to its nearest Button ancestor.
                Window? win = Window.GetWindow(host);
                ToolbarInputHitResolver? resolver = TryGetResolverForWindow(win);
                if (win is not null && resolver is not null)
                {
                    ButtonBase? hit = resolver.HitToolbarButtonForHover(e.GetPosition(win));
                    button = hit as Button ?? FindAncestorButton(hit);
                }
                else
                {
                    DependencyObject? hit = host.InputHitTest(e.GetPosition(host)) as DependencyObject;
                    button = FindAncestorButton(hit);
                }
            }
            catch
            {
                // Any exception during hit resolution counts as no button under the pointer, which
                // clears the hover below.
                button = null;
            }

            // Same button as before, including null to null, needs no change, so flags are not
            // toggled on every move within a button.
            if (ReferenceEquals(button, _hoverButton))
            {
                return;
            }

            // The old hover is cleared before the new one is tracked. A selected toggle is still
            // tracked but not flagged, so further moves inside it hit the early return above.
            ClearHover();
            _hoverButton = button;

            if (button is not null && !IsToolbarToggleSelected(button))
            {
                SetIsRealMouseHover(button, true);
            }
        }

        /// <summary>
        /// Forgets the tracked button and clears its flag. The flag stays set when ClickGuard
        /// reports the button as the current press-highlight button.
        /// </summary>
        private static void ClearHover()
        {
            if (_hoverButton is null)
            {
                return;
            }

            // The field is nulled before the check, so tracking ends even when the visual is kept.
            Button b = _hoverButton;
            _hoverButton = null;

            // Keep transfer visuals until press release when transfer is pending.
            if (ClickGuard.IsPressHighlightButton(b))
            {
                return;
            }

            SetIsRealMouseHover(b, false);
        }

        private static void OnToolbarPreviewTouchDown(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            if (sender is not UIElement host)
            {
                return;
            }

            // A contact ClickGuard marks as ink-draw suppressed clears any press highlight instead
            // of starting one.
            if (e.TouchDevice is { } td && ClickGuard.IsInkDrawSuppressContact(td.Id))
            {
                ClickGuard.ClearPressHighlight();
                return;
            }

            // The position is passed as a lambda, so FindToolbarButtonAt reads it inside its own
            // try block; the result may be null when no button is under the contact.
            ClickGuard.SetPressHighlight(
                FindToolbarButtonAt(host, () => e.GetTouchPoint(host).Position));
        }

        private static void OnToolbarPreviewTouchUp(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            ClickGuard.ClearPressHighlight();
        }

        private static void OnToolbarTouchLeave(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            ClickGuard.ClearPressHighlight();
        }

        private static void OnToolbarPreviewStylusDown(object? sender, StylusDownEventArgs e)
        {
            if (sender is not UIElement host)
            {
                return;
            }

            // Only stylus events whose tablet type is Stylus or Touch set a press highlight;
            // events with no tablet device, or another type, do nothing here.
            if (e.StylusDevice?.TabletDevice?.Type is
                TabletDeviceType.Stylus or TabletDeviceType.Touch)
            {
                if (e.StylusDevice is { } sd && ClickGuard.IsInkDrawSuppressContact(sd.Id))
                {
                    ClickGuard.ClearPressHighlight();
                    return;
                }

                ClickGuard.SetPressHighlight(
                    FindToolbarButtonAt(host, () => e.GetPosition(host)));
            }
        }

        private static void OnToolbarPreviewStylusMove(object? sender, StylusEventArgs e)
        {
            // Stylus moves clear the mouse hover only while a digitizer contact is down or bloom
            // suppression is active.
            if (!AnyActiveDigitizerContactsForHover && !ClickGuard.IsBloomSuppressActive)
            {
                return;
            }

            ClearHover();
        }

        private static void OnToolbarPreviewStylusUp(object? sender, StylusEventArgs e)
        {
            ClickGuard.ClearPressHighlight();
        }

        private static void OnToolbarStylusLeave(object? sender, StylusEventArgs e)
        {
            ClickGuard.ClearPressHighlight();
        }

        private static void OnWindowPreviewTouchDown(object? sender, TouchEventArgs e)
        {
            // Without the arbiter, this handler records the contact and tells ClickGuard where the
            // ink went down. Hover is cleared in every case, since a new contact began.
            if (!UseArbiterInkDrawNotify)
            {
                RegisterDigitizerContactFromTouch(e.TouchDevice);

                if (sender is Window win && e.TouchDevice is { } td)
                {
                    ClickGuard.NotifyInkDown(win, td.Id, e.GetTouchPoint(win).Position);
                }
            }

            ClearHover();
        }

        private static void OnWindowPreviewTouchUp(object? sender, TouchEventArgs e)
        {
            // With the arbiter wired, up and leave bookkeeping belongs to it.
            if (UseArbiterInkDrawNotify)
            {
                return;
            }

            // ClickGuard is told about the up before the id leaves the local set.
            if (e.TouchDevice is { } td)
            {
                ClickGuard.NotifyInkUp(td.Id);
            }

            EndDigitizerContactFromTouch(e.TouchDevice);
        }

        /// <summary>
        /// A touch leaving the window is treated like a lift, so its id does not stay in the set.
        /// </summary>
        private static void OnWindowTouchLeave(object? sender, TouchEventArgs e)
        {
            if (UseArbiterInkDrawNotify)
            {
                return;
            }

            if (e.TouchDevice is { } td)
            {
                ClickGuard.NotifyInkUp(td.Id);
            }

            EndDigitizerContactFromTouch(e.TouchDevice);
        }

        private static void OnWindowPreviewStylusDown(object? sender, StylusDownEventArgs e)
        {
            if (!UseArbiterInkDrawNotify)
            {
                RegisterDigitizerContactFromStylus(e.StylusDevice);

                if (sender is Window win && e.StylusDevice is { } sd)
                {
                    ClickGuard.NotifyInkDown(win, sd.Id, e.GetPosition(win));
                }
            }

            ClearHover();
        }

        private static void OnWindowPreviewStylusUp(object? sender, StylusEventArgs e)
        {
            if (UseArbiterInkDrawNotify)
            {
                return;
            }

            if (e.StylusDevice is { } sd)
            {
                ClickGuard.NotifyInkUp(sd.Id);
            }

            EndDigitizerContactFromStylus(e.StylusDevice);
        }

        private static void OnWindowStylusLeave(object? sender, StylusEventArgs e)
        {
            if (UseArbiterInkDrawNotify)
            {
                return;
            }

            if (e.StylusDevice is { } sd)
            {
                ClickGuard.NotifyInkUp(sd.Id);
            }

            EndDigitizerContactFromStylus(e.StylusDevice);
        }

        private static void OnWindowDeactivated(object? sender, EventArgs e)
        {
            _activeDigitizerContactIds.Clear();
            ClickGuard.ClearBloomSuppressAll();
        }

        private static void RegisterDigitizerContactFromTouch(TouchDevice? touchDevice)
        {
            if (touchDevice is null)
            {
                return;
            }

            // The tick is stamped on each registered down, so the post-contact window restarts
            // from the latest contact.
            _lastDigitizerTouchDownTick64 = Environment.TickCount64;
            _activeDigitizerContactIds.Add(touchDevice.Id);
        }

        private static void RegisterDigitizerContactFromStylus(StylusDevice? stylus)
        {
            if (stylus is null)
            {
                return;
            }

            // Only devices from Touch or Stylus tablets are counted; a missing tablet gives a null
            // type and is skipped.
            TabletDeviceType? t = stylus.TabletDevice?.Type;
            if (t != TabletDeviceType.Touch && t != TabletDeviceType.Stylus)
            {
                return;
            }

            _lastDigitizerTouchDownTick64 = Environment.TickCount64;
            _activeDigitizerContactIds.Add(stylus.Id);
        }

        private static void EndDigitizerContactFromTouch(TouchDevice? touchDevice)
        {
            if (touchDevice is null)
            {
                return;
            }

            _activeDigitizerContactIds.Remove(touchDevice.Id);
        }

        private static void EndDigitizerContactFromStylus(StylusDevice? stylus)
        {
            if (stylus is null)
            {
                return;
            }

            // Uses the same tablet-type filter as registration, so every id this method removes
            // passes the filter RegisterDigitizerContactFromStylus used to add it.
            TabletDeviceType? t = stylus.TabletDevice?.Type;
            if (t != TabletDeviceType.Touch && t != TabletDeviceType.Stylus)
            {
                return;
            }

            _activeDigitizerContactIds.Remove(stylus.Id);
        }

        /// <summary>
        /// Looks up the arbiter's dispatch resolver for this window first. If there is none, it
        /// uses the current resolver only when the window is the arbiter's own window. Otherwise it
        /// returns null, and callers fall back to InputHitTest.
        /// </summary>
        private static ToolbarInputHitResolver? TryGetResolverForWindow(Window? window)
        {
            if (window is null)
            {
                return null;
            }

            if (ToolbarPointerArbiter.TryGetToolbarDispatchContext(
                    window,
                    out ToolbarInputHitResolver? dispatchResolver,
                    out _,
                    out _)
                && dispatchResolver is not null)
            {
                return dispatchResolver;
            }

            if (ReferenceEquals(window, ToolbarPointerArbiter.ArbiterWindow))
            {
                return ToolbarInputHitResolver.Current;
            }

            return null;
        }

        private static Button? FindToolbarButtonAt(UIElement host, Func<Point> getPositionInHost)
        {
            try
            {
                Window? win = Window.GetWindow(host);
                ToolbarInputHitResolver? resolver = TryGetResolverForWindow(win);
                if (win is not null && resolver is not null)
                {
                    // The host point is mapped into window coordinates for the resolver. A failed
                    // transform or hit test lands in the catch and yields null.
                    Point inWindow = host.TransformToAncestor(win).Transform(getPositionInHost());
                    ButtonBase? hit = resolver.HitToolbarButtonForHover(inWindow);
                    return hit as Button ?? FindAncestorButton(hit);
                }

                DependencyObject? hitVisual =
                    host.InputHitTest(getPositionInHost()) as DependencyObject;
                return FindAncestorButton(hitVisual);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks run in order. When the arbiter is wired, its classification alone decides.
        /// Otherwise the move is rejected while any tracked contact is down, while any pen tip
        /// touches, when the move carries a device from a Stylus tablet, or shortly after the last
        /// digitizer down.
        /// </summary>
        private static bool ShouldTreatAsRealMouseHover(MouseEventArgs e)
        {
            if (ToolbarPointerArbiter.IsWired)
            {
                return ToolbarPointerArbiter.ClassifyMouse(e) == PointerSource.RealMouse;
            }

            if (_activeDigitizerContactIds.Count > 0)
            {
                return false;
            }

            if (AnyStylusPenTipDown())
            {
                return false;
            }

            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus)
            {
                return false;
            }

            // Example: down at tick 10,000 and a move at 10,150 gives 150 < 200, so the move is
            // rejected; a move at 10,250 gives 250, so it passes.
            if (Environment.TickCount64 - _lastDigitizerTouchDownTick64 < Win32TouchToMouseMaxMs)
            {
                return false;
            }

            return true;
        }

        /// <summary>P141: touch may emit synthetic mouse; pen must never steer physical hover.</summary>
        private static bool AnyStylusPenTipDown()
        {
            try
            {
                // Only tablets of type Stylus are scanned, and any of their devices that is not
                // InAir counts as a pen tip down.
                foreach (TabletDevice tablet in Tablet.TabletDevices)
                {
                    if (tablet.Type != TabletDeviceType.Stylus)
                    {
                        continue;
                    }

                    foreach (StylusDevice sd in tablet.StylusDevices)
                    {
                        if (!sd.InAir)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// The match is exact and ordinal; a Tag that is not a string counts as not selected.
        /// </summary>
        private static bool IsToolbarToggleSelected(Button button) =>
            string.Equals(button.Tag as string, ToolbarToggleSelectedTag, StringComparison.Ordinal);

        /// <summary>
        /// Starts at node itself and walks visual parents, returning the first Button found; null
        /// input, or no Button up to the root, gives null.
        /// </summary>
        private static Button? FindAncestorButton(DependencyObject? node)
        {
            while (node is not null)
            {
                if (node is Button b)
                {
                    return b;
                }

                node = VisualTreeHelper.GetParent(node);
            }

            return null;
        }
    }
}
