/*
 * Routes HID touch contacts into one of three paths and keeps the HID split-screen layout in step
 * with connected boards. The three paths are wet pen ink through a stylus plug-in, the eraser, and
 * dry strokes finished through the touch adapter. Per-contact state lives in several maps keyed by
 * contact id (_hidWetLive, _hidEraserContacts, _hidStrokeByContact, _hidContacts), and the abort
 * and lift methods must clear every one that holds the contact. Device-list changes bump a pass
 * counter and start one debounced refresh, which runs on the dispatcher and rebuilds regions from
 * the device manager's connected list. Regions sit under _hidDeviceLayoutLock, keyed both by
 * device index and by device path, with the layout-2 cross swap applied whenever a rect is stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using CalmeFen.HidDevice;
using CalmeFen.Ink;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// The wet plug-in and the lifted-point store both key on this combined id, so the same
        /// contact id arriving from two boards becomes two separate wet contacts; the dry-ink
        /// controller's CombineSessionKey supplies the scheme.
        /// </summary>
        private static int HidWetHardwareId(int deviceIndex, int contactId) =>
            DryInkStrokeSessionController.CombineSessionKey(deviceIndex, contactId);

        /// <summary>
        /// The exclusive-contact map is used as a set here: only key presence is written or
        /// removed, and the stored 0 is never read in this code.
        /// </summary>
        private void AddHidUiExclusiveEraser(int contactId) => _hidUiExclusiveContacts[contactId] = 0;
        private void RemoveHidUiExclusiveEraser(int contactId) => _hidUiExclusiveContacts.TryRemove(contactId, out _);
        /// <summary>
        /// Each call raises the dry-stroke counter by one, so it must be matched by one
        /// RemoveHidUiExclusiveDryStroke for the same contact, or the count drifts upward.
        /// </summary>
        private void AddHidUiExclusiveDryStroke(int contactId)
        {
            _hidUiExclusiveContacts[contactId] = 0;
            Interlocked.Increment(ref _hidUiDryStrokeCount);
        }

        private void RemoveHidUiExclusiveDryStroke(int contactId)
        {
            _hidUiExclusiveContacts.TryRemove(contactId, out _);
            // A removal without a matching add would leave the counter at -1; it is reset to 0 so
            // later adds count from zero again.
            if (Interlocked.Decrement(ref _hidUiDryStrokeCount) < 0)
                Interlocked.Exchange(ref _hidUiDryStrokeCount, 0);
        }

        /// <summary>
        /// With the overlay sink active, only the touch wet plug-in has to exist; otherwise the
        /// main wet plug-in must exist and HID input must currently target MainInkCanvas.
        /// </summary>
        private bool CanFeedHidPenToMainWetInk()
        {
            if (IsHidOverlaySinkActive())
                return GetHidTouchWetPlugIn() != null;
            return _mainWetInkPlugIn != null && GetHidTargetInkCanvas() == MainInkCanvas;
        }

        /// <summary>
        /// Returns true only when the plug-in accepted the sample; on any false return, nothing was
        /// enqueued and neither the lifted-point record nor _hidWetLive changed.
        /// </summary>
        private bool TryFeedHidPenToWetInk(int deviceIndex, int contactId, double x, double y,
            XsWetInkStylusPlugIn.ExternalPhase phase, int pressure = 0)
        {
            var plug = GetHidTouchWetPlugIn();
            if (plug == null)
                return false;
            // Up phases skip this check so a stroke that already started can still be closed after
            // the target canvas or sink changes mid-contact.
            if (phase != XsWetInkStylusPlugIn.ExternalPhase.Up && !CanFeedHidPenToMainWetInk())
                return false;
            if (phase == XsWetInkStylusPlugIn.ExternalPhase.Down && !IsHidOverlaySinkActive() && IsLocalHighlighterInk())
            {
                // Main window cannot render highlighter — drop Down only.
                return false;
            }

            var wetId = HidWetHardwareId(deviceIndex, contactId);
            // A fresh SpeedPressureStroke is attached only on Down while the meeting sink is
            // active, so each meeting stroke gets its own pressure state and Move or Up samples
            // carry none.
            bool enqueued = plug.EnqueueExternalSample(
                wetId,
                phase,
                new StylusPoint(x, y),
                bypassHostToolMode: true,
                tabletDeviceId: -1,
                trustFirmwareObjectIds: true,
                speedPressure: phase == XsWetInkStylusPlugIn.ExternalPhase.Down && IsMeetingHidSinkActive()
                    ? new SpeedPressureStroke()
                    : null);
            // Bailing out here keeps the lifted-point record and the live map consistent with what
            // the plug-in actually holds.
            if (!enqueued)
                return false;

            // Notes the point under the same combined id that AbortHidWetContact later passes to
            // Drop, so an aborted contact leaves no recorded points behind.
            HidLiftedStrokePoints.Note(wetId, phase, x, y, pressure);

            // _hidWetLive is keyed by contact id alone, but each entry stores the device index,
            // last position and tick, so the abort loops can recover which board a contact came
            // from.
            if (phase == XsWetInkStylusPlugIn.ExternalPhase.Up)
                _hidWetLive.TryRemove(contactId, out _);
            else
                _hidWetLive[contactId] = new HidWetLive(deviceIndex, x, y, Environment.TickCount64);
            return true;
        }

        /// <summary>
        /// Ends a wet contact without sending Up: it forgets the live entry, drops the noted points
        /// and tells the plug-in, if present, to abort that combined id.
        /// </summary>
        private void AbortHidWetContact(int deviceIndex, int contactId)
        {
            _hidWetLive.TryRemove(contactId, out _);
            int wetId = HidWetHardwareId(deviceIndex, contactId);
            HidLiftedStrokePoints.Drop(wetId);
            GetHidTouchWetPlugIn()?.AbortExternalContact(wetId);
        }

        /// <summary>
        /// Order matters: wet pen contacts are aborted first, then eraser contacts are ended, then
        /// every drying stroke is finished through the adapter, and only afterwards are the
        /// remaining contact maps cleared.
        /// </summary>
        private void AbortAllHidTouchContactsForSinkSwitch()
        {
            AbortAllHidWetPenContacts();
            // Iterates a snapshot because the loop body removes each id from _hidEraserContacts.
            var eraserIds = _hidEraserContacts.ToList();
            foreach (var contactId in eraserIds)
            {
                _hidContacts.Remove(contactId);
                HidTouchRemoveActivity(contactId);
                _hidEraserContacts.Remove(contactId);
                RemoveHidUiExclusiveEraser(contactId);
                _hidEraserLastSampleByContact.Remove(contactId);
            }

            // If any eraser contact was ended, the last-eraser teardown runs; otherwise only the
            // eraser preview is hidden, in case one is still showing.
            if (eraserIds.Count > 0)
                HidOnLastEraserContactEnded();
            else
                HideHidTouchEraserPreview();

            // Each drying stroke ends via ProcessDryInkSample(isUp).
            foreach (var kv in _hidStrokeByContact.ToList())
            {
                int contactId = kv.Key;
                var stroke = kv.Value;
                // The device index has to be read before HidTouchRemoveActivity below drops the
                // activity entry; a contact with no activity falls back to device 0.
                int deviceSource = _hidContactActivity.TryGetValue(contactId, out var activity)
                    ? activity.DeviceIndex
                    : 0;
                _hidContacts.Remove(contactId);
                HidTouchRemoveActivity(contactId);
                _hidStrokeByContact.Remove(contactId);
                RemoveHidUiExclusiveDryStroke(contactId);

                // The end sample uses the adapter's live tip when one exists, else the stroke's
                // last point; with no tip and an empty stroke, no end sample is sent, and no
                // adapter means nothing is finished.
                var endAdapter = GetHidTouchAdapter();
                if (endAdapter != null)
                {
                    if (endAdapter.TryGetDryInkLiveTip(deviceSource, contactId, out var liveX, out var liveY))
                        endAdapter.ProcessDryInkSample(deviceSource, contactId, liveX, liveY, contactEnded: true, strokeOnDown: null);
                    else if (stroke.StylusPoints.Count > 0)
                    {
                        var last = stroke.StylusPoints[^1];
                        endAdapter.ProcessDryInkSample(deviceSource, contactId, last.X, last.Y, contactEnded: true, strokeOnDown: null);
                    }
                }
            }

            // Clears tracked contacts that were neither wet, eraser nor drying strokes, together
            // with the meeting ignore set and the page-swipe state.
            _hidContacts.Clear();
            _hidIgnoredMeetingContacts.Clear();
            _meetingFingerPageSwipe.Clear();
        }

        private void AbortOtherHidWetContacts(int deviceIndex, int exceptContactId)
        {
            // Loops over a copy of the keys because AbortHidWetContact removes entries from
            // _hidWetLive.
            foreach (int cid in new List<int>(_hidWetLive.Keys))
            {
                // Each contact is aborted under its own board's index; deviceIndex is the fallback
                // when the entry is already gone.
                if (cid != exceptContactId)
                    AbortHidWetContact(_hidWetLive.TryGetValue(cid, out var w) ? w.DeviceIndex : deviceIndex, cid);
            }
        }

        /// <summary>
        /// Does nothing unless the meeting HID canvas is ready; otherwise every wet pen contact is
        /// aborted.
        /// </summary>
        internal void AbortHidWetInkForMeetingPageChange()
        {
            if (!IsMeetingHidCanvasReady())
                return;
            AbortAllHidWetPenContacts();
        }

        /// <summary>
        /// Unlike AbortHidWetContact alone, this also drops each contact from _hidContacts and its
        /// activity record, leaving no trace of the contact.
        /// </summary>
        private void AbortAllHidWetPenContacts()
        {
            foreach (int cid in new List<int>(_hidWetLive.Keys))
            {
                int devIdx = _hidWetLive.TryGetValue(cid, out var w) ? w.DeviceIndex : 0;
                AbortHidWetContact(devIdx, cid);
                _hidContacts.Remove(cid);
                HidTouchRemoveActivity(cid);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: eraser, then wet pen, then dry stroke. The result is false
        /// only when the contact was in none of these and was not tracked.
        /// </summary>
        private bool HidTryEndContactUp(int deviceIndex, int contactId, double endX, double endY, int pressure = 0)
        {
            _hidIgnoredMeetingContacts.TryRemove(contactId, out _);

            // Tracking is removed up front but its prior presence is kept in hadTracking, because
            // the unknown-contact test further down needs it.
            var hadTracking = _hidContacts.Remove(contactId);
            HidTouchRemoveActivity(contactId);

            if (_hidEraserContacts.Remove(contactId))
            {
                RemoveHidUiExclusiveEraser(contactId);
                _hidEraserLastSampleByContact.Remove(contactId);
                if (_hidEraserContacts.Count == 0)
                    HidOnLastEraserContactEnded();
                return true;
            }

            // A wet contact is always reported as handled, even if the Up sample was not enqueued.
            if (_hidWetLive.ContainsKey(contactId))
            {
                TryFeedHidPenToWetInk(deviceIndex, contactId, endX, endY, XsWetInkStylusPlugIn.ExternalPhase.Up, pressure);
                return true;
            }

            if (!hadTracking && !_hidStrokeByContact.ContainsKey(contactId))
                return false;

            // With an adapter, the dry stroke is ended through ProcessDryInkSample, and on a ready
            // meeting canvas the lift point is also noted under the combined id. Without an
            // adapter and outside the overlay sink, the stroke goes straight to undo.
            if (_hidStrokeByContact.Remove(contactId, out var stroke))
            {
                RemoveHidUiExclusiveDryStroke(contactId);
                if (stroke.StylusPoints.Count > 0)
                {
                    var adapter = GetHidTouchAdapter();
                    if (adapter != null)
                    {
                        if (IsMeetingHidCanvasReady())
                        {
                            HidLiftedStrokePoints.Note(
                                HidWetHardwareId(deviceIndex, contactId),
                                XsWetInkStylusPlugIn.ExternalPhase.Up,
                                endX,
                                endY,
                                pressure);
                        }

                        adapter.ProcessDryInkSample(deviceIndex, contactId, endX, endY, contactEnded: true, strokeOnDown: null);
                    }
                    else if (!IsHidOverlaySinkActive())
                    {
                        PushStrokeToUndoWithCap(stroke);
                    }
                }
                return true;
            }

            // A contact that was tracked but has no stroke is still reported as handled.
            return true;
        }

        private void OnHidDeviceListChanged(string reason)
        {
            // These two reasons only refresh the status badge and skip the layout pass entirely.
            if (string.Equals(reason, "BLE link quality periodic", StringComparison.Ordinal)
                || string.Equals(reason, "WiFiRssi", StringComparison.Ordinal))
            {
                UpdateStatusBadge();
                return;
            }

            // Each other event bumps the pass counter; the 0→1 CompareExchange lets only the first
            // caller start the debounce task, and later callers just bump the counter it watches.
            Interlocked.Increment(ref _hidLayoutRefreshPass);
            UpdateVerifiedDependentUI();
            if (Interlocked.CompareExchange(ref _hidLayoutRefreshScheduled, 1, 0) != 0)
                return;
            _ = DebounceRefreshHidLayoutAsync();
        }

        /// <summary>
        /// Waits until 150 ms pass with no new event. Example: events at 0, 100 and 200 ms give
        /// waits ending at 150, 300 and 450 ms; the pass changed during the first two waits, so the
        /// refresh runs after the third.
        /// </summary>
        private async Task DebounceRefreshHidLayoutAsync()
        {
            try
            {
                int passAtStart;
                do
                {
                    passAtStart = Volatile.Read(in _hidLayoutRefreshPass);
                    await Task.Delay(150).ConfigureAwait(false);
                }
                while (passAtStart != Volatile.Read(in _hidLayoutRefreshPass));

                await Dispatcher.InvokeAsync(() =>
                {
                    // The scheduled flag is cleared on the dispatcher before the refresh, so an
                    // event raised during or after the refresh schedules a new pass.
                    Interlocked.Exchange(ref _hidLayoutRefreshScheduled, 0);
                    RefreshHidLayoutFromDevices();
                    ApplyRotateObjectEraserSettingToInkAdapters(pushObjectShapeEnToHidDevices: true);
                });
            }
            catch
            {
                // Resetting the flag on failure keeps later device events able to schedule a
                // refresh again.
                Interlocked.Exchange(ref _hidLayoutRefreshScheduled, 0);
            }
        }

        /// <summary>
        /// Replaces all stored regions with the settings result, then updates the visuals and
        /// published state outside the layout lock.
        /// </summary>
        internal void ApplyHidLayoutFromSettingsResult(
            List<(int DeviceIndex, float X0, float Y0, float X1, float Y1)> regions,
            List<(bool Horizontal, float Value)> dividerLines)
        {
            if (_isExiting)
                return;

            // Zoom overlays reference the current layout; drop them before it changes.
            HidClearZoom();

            bool hasRegions;
            lock (_hidDeviceLayoutLock)
            {
                _hidDeviceRegions.Clear();
                _hidNormRectByDevicePath.Clear();
                _hidDividerLines.Clear();

                foreach (var region in regions)
                {
                    // Regions are stored with the layout-2 swap already applied when cross
                    // projection is on.
                    var visual = LayoutRectForStorage(
                        new HidNormRect(region.X0, region.Y0, region.X1, region.Y1)); // Layout 2: cross-swap for geometry only
                    _hidDeviceRegions[region.DeviceIndex] = visual;
                    // The path map gets an entry only when the device manager resolves a path for
                    // the index; TryResolveHidDeviceRegion falls back to it.
                    string path = DeviceManager?.GetDevicePathByIndex(region.DeviceIndex);
                    if (!string.IsNullOrEmpty(path))
                        _hidNormRectByDevicePath[path] = visual;
                }

                // Divider lines are kept only when at least one region came with them.
                if (regions.Count > 0 && dividerLines != null && dividerLines.Count > 0)
                    _hidDividerLines.AddRange(dividerLines);

                // Captured inside the lock so the publish below matches the regions just written.
                hasRegions = _hidDeviceRegions.Count > 0;
            }

            UpdateHidDividerVisuals();
            PublishHidInterconnectLayout(hasRegions);
            UpdateStatusBadge();
        }

        /// <summary>Maps each layout's device path to the region stored for its device index.</summary>
        private static Dictionary<string, HidNormRect> BuildNormRectPathMap(
            IEnumerable<DeviceLayoutInfo> layouts,
            IReadOnlyDictionary<int, HidNormRect> regionsByIndex)
        {
            // Paths compare case-insensitively; layouts with no path or no region are skipped, and
            // a repeated path keeps the last region seen.
            var map = new Dictionary<string, HidNormRect>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in layouts)
            {
                if (string.IsNullOrEmpty(d.DevicePath))
                    continue;
                if (regionsByIndex.TryGetValue(d.DeviceIndex, out var r))
                    map[d.DevicePath] = r;
            }
            return map;
        }

        private void CommitHidLayoutRegions(
            Dictionary<int, HidNormRect> regionsByIndex,
            Dictionary<string, HidNormRect> regionsByPath,
            List<(bool Horizontal, float Value)> dividers)
        {
            // Inputs are taken unswapped; each rect passes through LayoutRectForStorage, so both
            // maps hold crossed rects when cross projection is on.
            lock (_hidDeviceLayoutLock)
            {
                _hidDeviceRegions.Clear();
                foreach (var kv in regionsByIndex)
                    _hidDeviceRegions[kv.Key] = LayoutRectForStorage(kv.Value); // Layout 2: cross-swap for geometry only

                _hidNormRectByDevicePath.Clear();
                foreach (var kv in regionsByPath)
                    _hidNormRectByDevicePath[kv.Key] = LayoutRectForStorage(kv.Value); // Layout 2: cross-swap for geometry only

                _hidDividerLines.Clear();
                _hidDividerLines.AddRange(dividers);
            }
        }

        // Layout 2 Cross Project: exchange which half of the screen each side paints onto.
        internal bool Layout2CrossProject => _layout2CrossProject;

        /// <summary>
        /// A repeated value does nothing. Otherwise the setting is saved, then cached rects and
        /// existing ink are moved; because the half swap is symmetric, the same steps undo it when
        /// the setting is turned off.
        /// </summary>
        internal void SetLayout2CrossProject(bool enabled)
        {
            if (_layout2CrossProject == enabled)
                return;
            _layout2CrossProject = enabled;
            SaveConfig();
            SwapCachedLayout2Halves();
            SwapLayout2InkHalves();
            UpdateHidDividerVisuals();
            ApplyHidZoomRenderTransform();
        }

        // Applies the layout-2 half swap when cross projection is enabled.
        private HidNormRect LayoutRectForStorage(HidNormRect rect)
        {
            if (!_layout2CrossProject)
                return rect;
            return SwapLayout2Half(rect);
        }

        /// <summary>
        /// Example: (0, 0, 0.5, 1) qualifies; (0, 0.05, 0.5, 1) fails the height test, and (0, 0,
        /// 0.7, 1) fails the width test.
        /// </summary>
        private static bool IsLayout2Half(HidNormRect rect)
        {
            // Full height, roughly half width.
            if (rect.Y0 > 0.02f || rect.Y1 < 0.98f)
                return false;
            float width = rect.X1 - rect.X0;
            return width >= 0.4f && width <= 0.6f;
        }

        /// <summary>
        /// Example: (0, 0, 0.5, 1) has X1 ≤ 0.52 and becomes (0.5, 0, 1, 1); that rect has X0 ≥
        /// 0.48 and maps back to (0, 0, 0.5, 1). A rect such as (0.25, 0, 0.75, 1) is left
        /// unchanged.
        /// </summary>
        private static HidNormRect SwapLayout2Half(HidNormRect rect)
        {
            if (!IsLayout2Half(rect))
                return rect;
            if (rect.X1 <= 0.52f)
                return new HidNormRect(rect.X0 + 0.5f, rect.Y0, rect.X1 + 0.5f, rect.Y1); // naturally left → paints right
            if (rect.X0 >= 0.48f)
                return new HidNormRect(rect.X0 - 0.5f, rect.Y0, rect.X1 - 0.5f, rect.Y1); // naturally right → paints left
            return rect; // straddles the middle
        }

        /// <summary>True when any layout-2 half is cached.</summary>
        private bool HasLayout2Halves()
        {
            // Only the index-keyed map is inspected, not the path map.
            lock (_hidDeviceLayoutLock)
            {
                foreach (var rect in _hidDeviceRegions.Values)
                    if (IsLayout2Half(rect))
                        return true;
            }
            return false;
        }

        /// <summary>Swap every cached layout-2 half, both by device index and by device path.</summary>
        private void SwapCachedLayout2Halves()
        {
            lock (_hidDeviceLayoutLock)
            {
                // Iterates a key snapshot while overwriting values in the same dictionary.
                foreach (int deviceIndex in _hidDeviceRegions.Keys.ToList())
                {
                    // Symmetric in-place swap (natural ↔ crossed regardless of direction).
                    _hidDeviceRegions[deviceIndex] = SwapLayout2Half(_hidDeviceRegions[deviceIndex]);
                }

                foreach (string path in _hidNormRectByDevicePath.Keys.ToList())
                    _hidNormRectByDevicePath[path] = SwapLayout2Half(_hidNormRectByDevicePath[path]);
            }
        }

        /// <summary>Move existing layout-2 half ink to the other half (x ± W/2) on the live canvas
        /// and on every stored page, then reset undo history and page thumbnails.</summary>
        private void SwapLayout2InkHalves()
        {
            // Ink is moved only when at least one cached region is a layout-2 half and a canvas
            // width of at least 1 is known from any of the three sources below.
            if (!HasLayout2Halves())
                return;
            double width = MainInkCanvas?.ActualWidth ?? 0;
            if (width < 1)
                width = _mainInkStrokeScaleLastCanvasW;
            if (width < 1)
                width = _hidMapCanvasW;
            if (width < 1)
                return;

            ClearSelectionAfterCanvasReplace();
            ShiftInkHalves(MainInkCanvas?.Strokes, width);
            // When HID writes to a page other than the one shown, that page's strokes live on the
            // background canvas, so they are shifted there and the page loop skips it to avoid a
            // double shift.
            bool aliasActive = HidBackgroundInkCanvas != null && _hidActivePageIndex != _inkPages.CurrentIndex;
            if (aliasActive)
                ShiftInkHalves(HidBackgroundInkCanvas.Strokes, width);
            for (int i = 0; i < _inkPages.Count; i++)
            {
                if (i == _inkPages.CurrentIndex || (aliasActive && i == _hidActivePageIndex))
                    continue; // already shifted via the live/background canvas above
                ShiftInkHalves(_inkPages.StrokesOn(i), width);
            }

            // Undo history is cleared because recorded strokes no longer sit where the history
            // expects; thumbnails are nulled and queued for redraw.
            _undoController.ClearAll();
            for (int i = 0; i < _pageThumbCache.Count; i++)
                _pageThumbCache[i] = null;
            QueueDisplayedThumbnailRefresh();
            QueueRemainingThumbnailFill(_inkPages.CurrentIndex);
        }

        /// <summary>
        /// Strokes that carry a signature client id are never moved; a failed transform is logged,
        /// and the loop continues with the next stroke.
        /// </summary>
        private static void ShiftInkHalves(IEnumerable<Stroke> strokes, double width)
        {
            if (strokes == null)
                return;
            double mid = width * 0.5;
            foreach (var stroke in strokes.ToList())
            {
                if (XsboardStrokeSerializer.GetSignatureClientId(stroke) != null)
                    continue;
                if (TryLayout2HalfShift(stroke, mid, out double dx))
                {
                    try
                    {
                        stroke.Transform(new System.Windows.Media.Matrix(1, 0, 0, 1, dx, 0), true);
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException("HID: Layout2 cross project shift stroke", ex);
                    }
                }
            }
        }

        /// <summary>Horizontal shift moving one half's strokes onto the opposite half.
        /// False when the stroke doesn't sit wholly in one half.</summary>
        private static bool TryLayout2HalfShift(Stroke stroke, double mid, out double dx)
        {
            dx = 0;
            StylusPointCollection points;
            try
            {
                // Reading the points is guarded; a stroke whose points throw is simply not moved.
                points = stroke.StylusPoints;
            }
            catch
            {
                return false;
            }
            if (points == null || points.Count == 0)
                return false;
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            foreach (StylusPoint point in points)
            {
                if (point.X < minX) minX = point.X;
                if (point.X > maxX) maxX = point.X;
            }
            if (maxX <= mid + 1)
            {
                dx = mid;   // natural left → natural right
                return true;
            }
            if (minX >= mid - 1)
            {
                dx = -mid;  // natural right → natural left
                return true;
            }
            return false;
        }

        private void ClearHidLayoutRegions()
        {
            lock (_hidDeviceLayoutLock)
            {
                _hidDeviceRegions.Clear();
                _hidDividerLines.Clear();
                _hidNormRectByDevicePath.Clear();
            }
        }

        /// <summary>
        /// On a path hit, the region is cached under the index inside the same lock, so the next
        /// lookup for that device succeeds directly; on a miss, region is default.
        /// </summary>
        private bool TryResolveHidDeviceRegion(int deviceIndex, out HidNormRect region)
        {
            lock (_hidDeviceLayoutLock)
            {
                if (_hidDeviceRegions.TryGetValue(deviceIndex, out region))
                    return true;

                string path = DeviceManager?.GetDevicePathByIndex(deviceIndex);
                if (!string.IsNullOrEmpty(path)
                    && _hidNormRectByDevicePath.TryGetValue(path, out region))
                {
                    _hidDeviceRegions[deviceIndex] = region;
                    return true;
                }
            }

            region = default;
            return false;
        }

        /// <summary>Restore a device's cached physical size from its device path.</summary>
        private void TryRebindPhysicalSizeFromPath(int deviceIndex)
        {
            // Sizes are re-bound only when a path exists and a size was cached for it.
            string path = DeviceManager?.GetDevicePathByIndex(deviceIndex);

            if (string.IsNullOrEmpty(path))
                return;

            lock (_hidSplitLock)
            {
                if (_hidPhysicalSizeByDevicePath.TryGetValue(path, out var cached))
                    _hidSplitPhysicalSizes[deviceIndex] = cached;
            }
        }

        private void RefreshHidLayoutFromDevices()
        {
            RefreshHidLayoutFromDevices(respectOpenSettingsDialog: true);
        }

        internal void RefreshHidLayoutFromDevicesForce()
        {
            RefreshHidLayoutFromDevices(respectOpenSettingsDialog: false);
        }

        /// <summary>
        /// Rebuild split zones from the DeviceManager's connected-device cache, optionally
        /// overriding one device's board position.
        /// </summary>
        internal void ApplyHidLayoutFromLiveDeviceCache(
            string overridePath = null, BoardPosition? overridePosition = null)
        {
            // The override map is built only when both a path and a position are given; otherwise
            // no overrides apply.
            var overrides = (overridePosition != null && !string.IsNullOrEmpty(overridePath))
                ? new Dictionary<string, BoardPosition>(StringComparer.OrdinalIgnoreCase)
                {
                    [overridePath] = overridePosition.Value,
                }
                : null;
            ApplyHidLayoutFromLiveDeviceCache(overrides);
        }

        internal void ApplyHidLayoutFromLiveDeviceCache(
            IReadOnlyDictionary<string, BoardPosition> overrides)
        {
            // Builds one layout entry per usable connected device; devices with no path, touch
            // suppressed as a USB duplicate, or no resolvable index are left out.
            var dm = DeviceManager;
            if (dm == null || _isExiting)
                return;

            List<HidDeviceInfo> connected;
            try
            {
                connected = dm.GetConnectedDeviceList();
            }
            catch (Exception ex)
            {
                // A failed device query is logged and leaves the current layout untouched.
                CrashLogger.LogException("HID: ApplyHidLayoutFromLiveDeviceCache", ex);
                return;
            }

            var layouts = new List<DeviceLayoutInfo>(connected.Count);
            foreach (var deviceInfo in connected)
            {
                if (string.IsNullOrEmpty(deviceInfo.DevicePath)
                    || deviceInfo.SuppressTouchAsUsbDuplicate
                    || !dm.TryGetDeviceIndexByPath(deviceInfo.DevicePath, out int deviceIndex))
                    continue;

                BoardPosition position = deviceInfo.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
                if (overrides != null && !string.IsNullOrEmpty(deviceInfo.DevicePath)
                    && overrides.TryGetValue(deviceInfo.DevicePath, out var overridden))
                    position = overridden;

                // An unverified board always gets position None and is never interactive, whatever
                // its stored or overridden position.
                bool verified = deviceInfo.HardwareVerified == true;
                layouts.Add(new DeviceLayoutInfo
                {
                    DeviceIndex = deviceIndex,
                    DevicePath = deviceInfo.DevicePath,
                    Position = verified ? position : BoardPosition.None,
                    // Marks chosen in the calibration panel are persisted WB_WRITE commands — the
                    // identity survives PC restarts inside the firmware, and the Meeting picker
                    // offers the same left/right split for unverified boards. Between sessions the
                    // device is almost always closed, so gate on the PERSISTED pick (position set),
                    // not on TouchStream presence: otherwise peek falls back to side-seen and turns
                    // of a left/right back-to-back pair land on the wrong window (hover-mark race).
                    SupportsInteractive = verified
                        ? (deviceInfo.CollaborativeInfo?.SupportsInteractive == true || position != BoardPosition.None)
                        : false,
                    HardwareVerified = verified,
                    DisplayName = deviceInfo.ProductName ?? string.Empty,
                    ProductName = deviceInfo.ProductName ?? string.Empty,
                    WidthMm = deviceInfo.WidthMm,
                    HeightMm = deviceInfo.HeightMm,
                });
            }

            // With no usable device, only size and name caches are cleared and the pen style is
            // refreshed; stored regions and dividers are not touched on this path.
            if (layouts.Count == 0)
            {
                lock (_hidSplitLock)
                {
                    _hidSplitPhysicalSizes.Clear();
                    _hidProductNameByDeviceIndex.Clear();
                    _hidPhysicalSizeByDevicePath.Clear();
                }
                RefreshWetInkPenStyleSnapshot();
                return;
            }

            int layoutSeq = Interlocked.Increment(ref _hidLayoutApplySeq);
            ApplyHidLayoutInfosOnUi(layouts);
        }

        private string[] CopyConnectedTouchProductNames()
        {
            // Copies under the split lock so callers get a stable array; null names become empty
            // strings.
            lock (_hidSplitLock)
            {
                if (_hidProductNameByDeviceIndex.Count == 0)
                    return Array.Empty<string>();

                var names = new string[_hidProductNameByDeviceIndex.Count];
                int i = 0;
                foreach (var kv in _hidProductNameByDeviceIndex)
                    names[i++] = kv.Value ?? string.Empty;
                return names;
            }
        }

        private void ApplyHidLayoutInfosOnUi(List<DeviceLayoutInfo> layouts)
        {
            // Meeting writing rects are captured before the layout changes so live meeting strokes
            // can be remapped afterwards.
            var oldMeetingRects = SnapshotMeetingWritingRects(out double meetingOldW, out double meetingOldH);

            lock (_hidSplitLock)
            {
                _hidSplitPhysicalSizes.Clear();
                _hidProductNameByDeviceIndex.Clear();
                _hidPhysicalSizeByDevicePath.Clear();
                foreach (var layout in layouts)
                {
                    // Physical sizes are cached both by index and by path, which lets
                    // TryRebindPhysicalSizeFromPath restore them when a device's index changes.
                    _hidSplitPhysicalSizes[layout.DeviceIndex] = (layout.WidthMm, layout.HeightMm);
                    _hidProductNameByDeviceIndex[layout.DeviceIndex] = layout.ProductName ?? string.Empty;
                    if (!string.IsNullOrEmpty(layout.DevicePath))
                        _hidPhysicalSizeByDevicePath[layout.DevicePath] =
                            (layout.WidthMm, layout.HeightMm);
                }
            }

            RefreshWetInkPenStyleSnapshot();

            // An empty list tears everything down: zoom, regions, dividers and the published
            // layout state.
            if (layouts.Count == 0)
            {
                HidClearZoom();
                ClearHidLayoutRegions();
                UpdateHidDividerVisuals();
                PublishHidInterconnectLayout(false);
                UpdateStatusBadge();
                return;
            }

            ApplyHidDeviceLayouts(layouts);
            UpdateHidDividerVisuals();
            RemapMeetingLivePage(oldMeetingRects, meetingOldW, meetingOldH);
            bool meetingActive = false;
            // The interconnect layout is published as on only if applying the layouts left at
            // least one region.
            lock (_hidDeviceLayoutLock)
                meetingActive = _hidDeviceRegions.Count > 0;
            PublishHidInterconnectLayout(meetingActive);
            UpdateStatusBadge();
        }

        private Dictionary<string, Rect> SnapshotMeetingWritingRects(out double width, out double height)
        {
            // Rects are keyed by device path, case-insensitive, so a device whose index changes
            // during the refresh still matches its old rect.
            var map = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
            width = 0;
            height = 0;
            if (!TryMeetingWritingMap(out width, out height))
                return map;

            List<int> deviceIndices;
            lock (_hidDeviceLayoutLock)
                deviceIndices = _hidDeviceRegions.Keys.ToList();

            var dm = DeviceManager;
            if (dm == null)
                return map;

            foreach (int deviceIndex in deviceIndices)
            {
                string path = dm.GetDevicePathByIndex(deviceIndex);
                if (string.IsNullOrEmpty(path))
                    continue;
                if (TryGetMeetingWritingRect(deviceIndex, width, height, out var rect))
                    map[path] = rect;
            }

            return map;
        }

        private bool TryMeetingWritingMap(out double width, out double height)
        {
            width = 0;
            height = 0;
            // A writing map exists only in an active meeting session whose window is not a desktop
            // overlay; cached map dimensions win, with the HID canvas's actual size as fallback.
            if (!Volatile.Read(in _meetingSessionActive) || _meetingWindow == null || _meetingWindow.IsMeetingDesktopOverlay)
                return false;

            width = Volatile.Read(in _hidMapCanvasW);
            height = Volatile.Read(in _hidMapCanvasH);
            if (width >= 1 && height >= 1)
                return true;

            var hidCanvas = _meetingWindow.HidInkCanvas;
            if (hidCanvas == null || hidCanvas.ActualWidth < 1 || hidCanvas.ActualHeight < 1)
                return false;

            width = hidCanvas.ActualWidth;
            height = hidCanvas.ActualHeight;
            return true;
        }

        private void RemapMeetingLivePage(
            Dictionary<string, Rect> oldByPath,
            double width,
            double height)
        {
            // Only devices present both before and after, with both rects at least 1 px in each
            // dimension, are considered.
            if (oldByPath.Count == 0 || width < 1 || height < 1 || _meetingWindow == null)
                return;

            List<int> deviceIndices;
            lock (_hidDeviceLayoutLock)
                deviceIndices = _hidDeviceRegions.Keys.ToList();

            var dm = DeviceManager;
            if (dm == null)
                return;

            var remaps = new List<(Rect OldRect, Rect NewRect)>();
            foreach (int deviceIndex in deviceIndices)
            {
                string path = dm.GetDevicePathByIndex(deviceIndex);
                if (string.IsNullOrEmpty(path) || !oldByPath.TryGetValue(path, out var oldRect))
                    continue;
                if (!TryGetMeetingWritingRect(deviceIndex, width, height, out var newRect))
                    continue;
                if (oldRect.Width < 1 || oldRect.Height < 1 || newRect.Width < 1 || newRect.Height < 1)
                    continue;

                // Example: old (0, 0, 960, 1080) and new (960, 0, 960, 1080) differ by 960 in X,
                // so the pair is remapped; differences under 0.5 px are ignored.
                bool rectChanged = Math.Abs(oldRect.X - newRect.X) >= 0.5
                    || Math.Abs(oldRect.Y - newRect.Y) >= 0.5
                    || Math.Abs(oldRect.Width - newRect.Width) >= 0.5
                    || Math.Abs(oldRect.Height - newRect.Height) >= 0.5;
                if (!rectChanged)
                    continue;

                remaps.Add((oldRect, newRect));
            }

            if (remaps.Count == 0)
                return;

            // All changed rects go to the meeting window in a single call.
            _meetingWindow.RemapLivePageStrokes(remaps);
        }

        private void PublishHidInterconnectLayout(bool on)
        {
            // Acts only when the on/off state actually changes.
            if (_hasHidInterconnectLayout == on)
                return;

            _hasHidInterconnectLayout = on;
            if (on)
            {
                // While a courseware import is running, bringing the writing page forward is
                // deferred through the flag instead of done now.
                if (_coursewareImportActive)
                    _deferHidWritingPage = true;
                else
                    EnsureHidWritingPageInFront();
            }
            else
            {
                // Turning off clears any pending deferral and remembers the writing page
                // signature.
                _deferHidWritingPage = false;
                RememberHidWritingPageSig();
            }

            // Thumbnails are refreshed only if the page preview flyout is open.
            if (IsPagePreviewFlyoutOpen)
                RefreshPageThumbnails();
        }
    }
}
