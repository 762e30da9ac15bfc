/*
 * Turns HID writing-board touch frames into ink on this window. It also handles the board's
 * shortcut keys, the lock/status badge, pen colour changes and stroke rescaling when the canvas
 * size changes. ProcessHidTouchFrame first feeds any visible snipping overlay, then picks the sink
 * (meeting, classroom desktop or main board), resolves the device region and canvas size, and
 * walks each contact. Each contact goes to wet ink, to a dry Stroke held in _hidStrokeByContact,
 * or to the auto-eraser path through BeginHidAutoEraserContact and the fitted-rect session.
 * Per-contact state is shared between frames in _hidContacts, _hidEraserContacts, _hidWetLive and
 * _hidIgnoredMeetingContacts. Shortcut ids are checked against HidShortcutAction and dispatched,
 * all of them to the meeting window while a meeting runs; rescaling multiplies strokes, undo
 * snapshots, page images, text and stored pages by the new-to-old canvas size ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.HidBoardInk;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Toolbar.Pointer;
namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Switches a contact to erasing. Any wet ink or dry stroke the contact had started is
        /// dropped first, so the same id never writes and erases at once. It then updates whether
        /// the eraser session may grant a post-session grace, marks the contact as a live eraser
        /// and feeds its first sample to the fitted-rect session. It is called for new contacts and
        /// for meeting contacts that grow large while writing.
        /// </summary>
        private void BeginHidAutoEraserContact(
            int deviceIndex,
            int contactId,
            Point pos,
            int rawWidth,
            int rawHeight,
            bool inPostLargeEraserGrace,
            bool hidSizeQualifies)
        {
            // Wet ink and the eraser are both keyed by contactId, so the wet contact must be
            // aborted before the id is registered as an eraser.
            if (_hidWetLive.ContainsKey(contactId))
                AbortHidWetContact(deviceIndex, contactId);

            // The UI-exclusive dry-stroke marker is released only when a dry stroke was really
            // stored for this contact.
            if (_hidStrokeByContact.Remove(contactId, out _))
            {
                RemoveHidUiExclusiveDryStroke(contactId);
            }

            // Entering through the grace window clears it, so later contacts are judged by size
            // alone until a new session sets grace again.
            if (inPostLargeEraserGrace)
                InkLargeAreaAutoEraserPolicy.ClearPostSessionGrace(ref _hidPostLargeEraserGraceUntilTick);
            // The first eraser contact of a session resets eligibility. Contacts joining an
            // ongoing session can only set it to true, never clear it.
            if (_hidEraserContacts.Count == 0)
                _hidEraserSessionEligibleForPostGrace = false;
            if (inPostLargeEraserGrace || hidSizeQualifies)
                _hidEraserSessionEligibleForPostGrace = true;
            _hidEraserContacts.Add(contactId);
            // Volatile.Write publishes the live flag, so readers using Volatile.Read see it
            // without a stale cached value.
            System.Threading.Volatile.Write(ref _hidEraserContactsLive, 1);
            // Pending page-swipe tracking is discarded once erasing starts, so the erase gesture
            // is not also taken as a swipe.
            _meetingFingerPageSwipe.Clear();
            AddHidUiExclusiveEraser(contactId);
            _hidEraserLastSampleByContact[contactId] = pos;

            HidFittedRectSession session = GetHidFittedRectSession();
            // Preview is enabled for this contact before its first sample is fed to the session.
            session.AllowPreview(contactId);
            HidFittedPulse pulse = session.OnSample(deviceIndex, contactId, pos, rawWidth, rawHeight);
            // The pulse is applied at once; later samples of this contact go through the same
            // session in the eraser branch of ProcessHidTouchFrame.
            ApplyFittedPulse(in pulse);
        }

        /// <summary>
        /// Handles one frame of points from one device. In single-point writing mode only the first
        /// point is processed: a frame with 3 active points yields 1, and 0 stays 0. The
        /// background-wet-ink block raised while a page is brought into view is cleared in the
        /// finally block, even on an early return inside the try.
        /// </summary>
        void ProcessHidTouchFrame(int deviceIndex, HidTouchFrame frame)
        {
            // Only the meeting explain window's snipping overlay lets the frame go on to the ink
            // path after the snipper is fed. Any other visible snipping overlay consumes the whole
            // frame.
            var explainOverlayPassthrough =
                _activeSnippingHidTarget is MeetingExplainWindow { IsSnippingOverlayVisible: true };

            if (_activeSnippingHidTarget is { IsSnippingOverlayVisible: true } hidSnipping)
            {
                int snipCount = IsHidSinglePointWriting()
                    ? Math.Min(1, frame.ActiveCount)
                    : frame.ActiveCount;
                bool meetingScreenSnip = System.Threading.Volatile.Read(in _meetingSessionActive);
                for (int mi = 0; mi < snipCount; mi++)
                {
                    var mp = frame.Points[mi];
                    // During a meeting only finger- or knuckle-sized contacts drive the snip.
                    // Pen-sized contacts are skipped.
                    if (meetingScreenSnip && !IsMeetingHidKnuckleOrFinger(mp.ContactSize))
                        continue;
                    if (!TryMapHidTouchToScreenPoint(deviceIndex, mp, out var snipScreen))
                        continue;
                    // Id, screen point and pressed state are passed together, so the overlay can
                    // follow each contact from press to release.
                    hidSnipping.FeedHidPointer(mp.ContactId, snipScreen, mp.IsPressed);
                }

                if (!explainOverlayPassthrough)
                    return;
            }

            // During a meeting the frame is dropped unless the meeting sink is active. In desktop
            // mode outside a meeting, it is dropped unless the classroom desktop sink is active.
            bool meetingSinkForDeviceMap = System.Threading.Volatile.Read(in _meetingSessionActive);
            if (meetingSinkForDeviceMap && !IsMeetingHidSinkActive())
                return;
            if (!meetingSinkForDeviceMap && _isInDesktopMode && !IsClassroomDesktopHidSinkActive())
                return;

            // Frames from a device with no resolved region are dropped.
            if (!TryResolveHidDeviceRegion(deviceIndex, out var reg))
                return;

            int active = IsHidSinglePointWriting() ? Math.Min(1, frame.ActiveCount) : frame.ActiveCount;
            bool shownPageForInput = false;
            bool blockBackgroundWetInk = false;

            // The sink flags are read again here. The earlier read only gated entry; these values
            // decide how each contact is handled below.
            bool meetingSink = IsMeetingHidSinkActive();
            bool classroomSemanticSink = IsClassroomDesktopHidSinkActive();
            bool usesSemanticHidSink = meetingSink || classroomSemanticSink;

            try
            {
                if (meetingSink)
                {
                    // A new pen or eraser contact on a frozen meeting page (not the desktop
                    // overlay) first brings the live page into view. shownPageForInput then keeps
                    // new contacts in this frame off wet ink, so they start as dry strokes.
                    if (HidFrameHasNewMeetingPenOrEraserContact(frame, active))
                    {
                        MeetingWindow? meet = _meetingWindow;
                        if (meet is { IsViewingFrozenMeetingPage: true, IsMeetingDesktopOverlay: false })
                        {
                            System.Threading.Volatile.Write(ref _hidBlockBackgroundWetInk, 1);
                            blockBackgroundWetInk = true;
                            shownPageForInput = _meetingWindow!.EnsureLiveMeetingPageVisible();
                        }
                    }
                }
                else if (!classroomSemanticSink)
                {
                    // On the main board, a new press while the recording page is hidden brings
                    // that page into view. Background wet ink is blocked until this frame ends.
                    if (HidFrameHasNewPressedContact(frame, active) && HidRecordingPageIsNotVisible())
                    {
                        System.Threading.Volatile.Write(ref _hidBlockBackgroundWetInk, 1);
                        blockBackgroundWetInk = true;
                        shownPageForInput = EnsureHidRecordingPageVisibleForIncomingStroke();
                    }
                }

                // Returning here still runs the finally block, so the wet-ink block never stays
                // set.
                if (GetHidTouchCanvas() is not InkCanvas canvas)
                    return;

                double cw = canvas.ActualWidth;
                double ch = canvas.ActualHeight;
                // In a meeting the stored mapping size replaces the canvas's own size, but only
                // when both values are at least 1. Smaller values fall back to
                // ActualWidth/ActualHeight.
                if (meetingSink)
                {
                    double hid = Volatile.Read(in _hidMapCanvasW);
                    double hih = Volatile.Read(in _hidMapCanvasH);
                    if (hid >= 1.0 && hih >= 1.0)
                    {
                        cw = hid;
                        ch = hih;
                    }
                }
                if (cw <= 0 || ch <= 0)
                    return;

                // With zoom active, a touch from a different device moves the zoom to that
                // device's region; semantic sinks never zoom.
                if (!usesSemanticHidSink && _hidZoomActive && deviceIndex != _hidZoomDeviceIndex)
                    HidZoomToDeviceRegion(deviceIndex);

                // Computed once per frame: whether a pen holds the eraser. While it does, large
                // contacts are kept from starting auto-erase, both for new contacts and for
                // growing ones.
                bool penHoldsEraserFrame = meetingSink && MeetingPenHoldsEraser(frame);

                for (int i = 0; i < active; i++)
                {
                    var pt = frame.Points[i];
                    // Contacts reserved by the snip menu are skipped every frame until they lift;
                    // the lift releases the reservation.
                    if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(pt.ContactId))
                    {
                        if (!pt.IsPressed)
                            ToolbarPointerArbiter.ReleaseSnipMenuInkContact(pt.ContactId);
                        continue;
                    }

                    int contactId = pt.ContactId;
                    var mainPos = MapHidPointToMainCanvas(deviceIndex, pt, cw, ch);

                    // In explain passthrough, finger contacts were already fed to the snipper, so
                    // they are not also inked.
                    if (explainOverlayPassthrough &&
                        (IsMeetingHidKnuckleOrFinger(pt.ContactSize) || _hidIgnoredMeetingContacts.ContainsKey(contactId)))
                        continue;

                    // An ignored meeting contact stays ignored until it lifts. Fingers keep
                    // feeding page-swipe tracking, and the id is removed on release so a later
                    // contact may reuse it.
                    if (_hidIgnoredMeetingContacts.ContainsKey(contactId))
                    {
                        if (meetingSink && IsMeetingHidKnuckleOrFinger(pt.ContactSize))
                            NoteMeetingFingerForPageSwipe(deviceIndex, pt, cw, ch, penHoldsEraserFrame);
                        if (!pt.IsPressed)
                            _hidIgnoredMeetingContacts.TryRemove(contactId, out _);
                        continue;
                    }

                    // Outside a meeting this is always false, since size-based auto-erase of an
                    // ongoing contact applies only to the meeting sink.
                    bool sizeQualifiesForAutoErase =
                        meetingSink &&
                        InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(pt.ContactSize, _hidEraserSizeThreshold);

                    // A large pressed contact that appears while the pen holds the eraser is
                    // neither drawn nor used to erase. Any wet ink it had started is aborted.
                    if (pt.IsPressed && penHoldsEraserFrame && sizeQualifiesForAutoErase &&
                        !_hidEraserContacts.Contains(contactId))
                    {
                        if (_hidWetLive.ContainsKey(contactId))
                            AbortHidWetContact(deviceIndex, contactId);
                        continue;
                    }
                    else if (_hidWetLive.ContainsKey(contactId) && !sizeQualifiesForAutoErase)
                    {
                        if (pt.IsPressed)
                        {
                            TryFeedHidPenToWetInk(
                                deviceIndex,
                                contactId,
                                mainPos.X,
                                mainPos.Y,
                                XsWetInkStylusPlugIn.ExternalPhase.Move,
                                pt.Pressure);
                            HidTouchRefreshActivity(deviceIndex, contactId);
                        }
                        else
                        {
                            HidTryEndContactUp(deviceIndex, contactId, mainPos.X, mainPos.Y, pt.Pressure);
                        }
                        continue;
                    }

                    // Lifted contacts that are not wet end here, whether they were dry strokes or
                    // erasers.
                    if (!pt.IsPressed)
                    {
                        HidTryEndContactUp(deviceIndex, contactId, mainPos.X, mainPos.Y, pt.Pressure);
                        continue;
                    }

                    // A new meeting contact that is not large is sorted by size. Finger/knuckle
                    // contacts go to page-swipe tracking and are ignored. Contacts outside the
                    // fine-pen diameter are ignored as well. Only fine-pen or large contacts reach
                    // the writing logic.
                    if (meetingSink && !_hidContacts.Contains(contactId) && !_hidEraserContacts.Contains(contactId))
                    {
                        bool largeAreaForNewContact =
                            InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(pt.ContactSize, _hidEraserSizeThreshold);
                        if (!largeAreaForNewContact && IsMeetingHidKnuckleOrFinger(pt.ContactSize))
                        {
                            _hidIgnoredMeetingContacts[contactId] = 0;
                            NoteMeetingFingerForPageSwipe(deviceIndex, pt, cw, ch, penHoldsEraserFrame);
                            continue;
                        }
                        if (!largeAreaForNewContact && !IsMeetingHidFinePenDiameter(pt.ContactSize))
                        {
                            _hidIgnoredMeetingContacts[contactId] = 0;
                            continue;
                        }
                    }

                    // First pressed sample of a contact that has not been seen yet.
                    if (!_hidContacts.Contains(contactId))
                    {
                        _hidContacts.Add(contactId);
                        if (!meetingSink)
                            TryHidePagePreviewPanelForMainScreenInput(null);
                        // In single-point mode a second contact makes HidAbandonOtherContacts drop
                        // the others, keeping this newest one.
                        if (IsHidSinglePointWriting() && _hidContacts.Count > 1)
                            HidAbandonOtherContacts(deviceIndex, contactId);

                        bool postGrace =
                            InkLargeAreaAutoEraserPolicy.IsPostSessionGraceActive(_hidPostLargeEraserGraceUntilTick);
                        bool autoEraserCandidate =
                            InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(pt.ContactSize, _hidEraserSizeThreshold);

                        // In a meeting, a new large contact erases. Elsewhere a new contact erases
                        // when it is large or the post-session grace is active, but only while no
                        // dry stroke and no wet ink is live. For example, outside a meeting a
                        // small touch during grace with nothing being drawn erases instead of
                        // writing. A large touch while another stroke is live writes as a pen.
                        if (meetingSink
                            ? autoEraserCandidate && !penHoldsEraserFrame
                            : (postGrace || autoEraserCandidate) &&
                              _hidStrokeByContact.Count == 0 &&
                              _hidWetLive.IsEmpty)
                        {
                            BeginHidAutoEraserContact(
                                deviceIndex,
                                contactId,
                                mainPos,
                                pt.Width,
                                pt.Height,
                                postGrace,
                                autoEraserCandidate);
                        }
                        else if (!(meetingSink && autoEraserCandidate))
                        {
                            // Pen attributes come from the meeting window, the floating window for
                            // the classroom sink, or the main pen width and colour.
                            var attrs = meetingSink
                                ? _meetingWindow!.CreateHidPenDrawingAttributes()
                                : classroomSemanticSink
                                    ? _floatingIconWindow!.CreateHidPenDrawingAttributes()
                                    : InkPenDrawingAttributes.CreatePen(GetEffectiveMainPenWidthForCanvas(), _mainPenColor);

                            if (meetingSink && _meetingWindow != null)
                            {
                                var meetRef = _meetingWindow;
                                // Hiding the meeting page preview is queued at Background
                                // priority, so it runs after this input is handled rather than
                                // inside the frame.
                                base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => meetRef.HidePagePreviewForPen()));
                            }

                            // Wet ink is tried first; it is skipped in a frame that just brought a
                            // page into view.
                            bool wetStarted = !shownPageForInput && TryFeedHidPenToWetInk(
                                deviceIndex,
                                contactId,
                                mainPos.X,
                                mainPos.Y,
                                XsWetInkStylusPlugIn.ExternalPhase.Down,
                                pt.Pressure);
                            // Dry fallback: the Stroke starts with the first point and is stored
                            // per contact. Later moves go through the adapter, or are appended to
                            // this Stroke when there is no adapter.
                            if (!wetStarted)
                            {
                                var hidPoints = new StylusPointCollection();
                                hidPoints.Add(new StylusPoint(mainPos.X, mainPos.Y));
                                var newStroke = new Stroke(hidPoints, attrs);
                                _hidStrokeByContact[contactId] = newStroke;
                                // In a meeting the dry points are also noted under the
                                // device/contact hardware id, with the same Down/Move phases that
                                // wet ink uses.
                                if (meetingSink)
                                    HidLiftedStrokePoints.Note(HidWetHardwareId(deviceIndex, contactId), XsWetInkStylusPlugIn.ExternalPhase.Down, mainPos.X, mainPos.Y, pt.Pressure);
                                AddHidUiExclusiveDryStroke(contactId);

                                InkCanvasStrokeAdapter? adapter = GetHidTouchAdapter();
                                if (adapter != null)
                                {
                                    adapter.ProcessDryInkSample(deviceIndex, contactId,
                                        mainPos.X, mainPos.Y, false, newStroke);
                                }
                            }
                        }
                    }
                    else if (_hidEraserContacts.Contains(contactId))
                    {
                        // Eraser contacts keep their last position and feed every sample to the
                        // fitted-rect session, whose pulse is applied straight away.
                        _hidEraserLastSampleByContact[contactId] = mainPos;
                        HidFittedRectSession pipeline = GetHidFittedRectSession();
                        HidFittedPulse erasePulse = pipeline.OnSample(deviceIndex, contactId, mainPos, pt.Width, pt.Height);
                        ApplyFittedPulse(in erasePulse);
                    }
                    else
                    {
                        // 会议中已在书写的接触变为大面积时，转为自动橡皮。
                        if (meetingSink &&
                            InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(pt.ContactSize, _hidEraserSizeThreshold)
                            && !penHoldsEraserFrame)
                        {
                            // The grace flag is passed as currently computed; hidSizeQualifies is
                            // true because the size test above just passed.
                            BeginHidAutoEraserContact(
                                deviceIndex,
                                contactId,
                                mainPos,
                                pt.Width,
                                pt.Height,
                                inPostLargeEraserGrace: InkLargeAreaAutoEraserPolicy.IsPostSessionGraceActive(_hidPostLargeEraserGraceUntilTick),
                                hidSizeQualifies: true);
                        }
                        else if (_hidWetLive.ContainsKey(contactId))
                        {
                            TryFeedHidPenToWetInk(
                                deviceIndex,
                                contactId,
                                mainPos.X,
                                mainPos.Y,
                                XsWetInkStylusPlugIn.ExternalPhase.Move,
                                pt.Pressure);
                        }
                        else if (_hidStrokeByContact.TryGetValue(contactId, out var liveStroke))
                        {
                            InkCanvasStrokeAdapter? adapter = GetHidTouchAdapter();
                            if (adapter != null)
                            {
                                if (meetingSink)
                                    HidLiftedStrokePoints.Note(HidWetHardwareId(deviceIndex, contactId), XsWetInkStylusPlugIn.ExternalPhase.Move, mainPos.X, mainPos.Y, pt.Pressure);
                                adapter.ProcessDryInkSample(deviceIndex, contactId,
                                    mainPos.X, mainPos.Y, false, null);
                            }
                            else
                            {
                                liveStroke.StylusPoints.Add(
                                    new StylusPoint(mainPos.X, mainPos.Y));
                            }
                        }
                    }

                    // Only contacts that reach the end of the loop body are refreshed here;
                    // lifted, ignored and skipped contacts left earlier through continue.
                    HidTouchRefreshActivity(deviceIndex, contactId);
                }
            }
            finally
            {
                // Only a block raised in this frame is lowered, so a frame that raised none leaves
                // the flag alone.
                if (blockBackgroundWetInk)
                    Volatile.Write(ref _hidBlockBackgroundWetInk, 0);
            }
        }

        // ═══════════════════════════════════════════
        // Lock/Unlock Board
        // ═══════════════════════════════════════════
        private bool _isBoardLocked;

        /// <summary>
        /// Flips the lock state and redraws the badge; leaving desktop mode brings the board into
        /// view whether it was locked or unlocked.
        /// </summary>
        void ToggleLockBoard()
        {
            _isBoardLocked = !_isBoardLocked;
            UpdateStatusBadge();
            // If the user is in desktop annotation mode, restore to main screen
            if (_isInDesktopMode)
                RestoreFromDesktopMode();
        }

        /// <summary>
        /// Does nothing until all four badge elements exist. Without the interconnect layout the
        /// badge is hidden; in both cases an open page-preview flyout has its thumbnails refreshed.
        /// Locked shows the lock icon with no wireless icons. Unlocked shows the pen icon, the sync
        /// text and wireless icons when a wireless device is connected.
        /// </summary>
        void UpdateStatusBadge()
        {
            if (StatusBadge is null || StatusBadgeText is null || StatusBadgeBg is null || StatusBadgeIcon is null)
                return;

            if (!_hasHidInterconnectLayout)
            {
                StatusBadge.Visibility = Visibility.Collapsed;
                if (IsPagePreviewFlyoutOpen)
                {
                    _pagePreview?.RefreshPageThumbnails();
                }

                return;
            }

            StatusBadge.Visibility = Visibility.Visible;
            if (IsPagePreviewFlyoutOpen)
            {
                _pagePreview?.RefreshPageThumbnails();
            }

            if (_isBoardLocked)
            {
                StatusBadgeIcon.Icon       = "lockClosed";
                StatusBadgeIcon.Foreground = Brushes.White;
                StatusBadgeText.Text       = Localizer.GetString("status.locked");
                StatusBadgeText.Visibility = Visibility.Visible;
                StatusBadgeBg.Color        = Color.FromArgb(0xCC, 176, 64, 16);
                SetStatusBadgeWirelessIconsVisible(visible: false, isWifi: false, rssiDbm: null);
            }
            else
            {
                StatusBadgeIcon.Icon       = "pen";
                StatusBadgeIcon.Foreground = Brushes.White;
                StatusBadgeText.Text       = FormatClassroomRecordingBadgeText();
                StatusBadgeText.Visibility = Visibility.Visible;
                StatusBadgeBg.Color        = Color.FromArgb(0xCC, 45, 122, 79);
                if (TryGetConnectedWirelessRssi(out bool badgeIsWifi, out int? badgeRssi))
                    SetStatusBadgeWirelessIconsVisible(visible: true, isWifi: badgeIsWifi, rssiDbm: badgeRssi);
                else
                    SetStatusBadgeWirelessIconsVisible(visible: false, isWifi: false, rssiDbm: null);
            }
        }

        private string FormatClassroomRecordingBadgeText()
        {
            // The sync text gets the HID writing-page suffix only on the first page, index 0.
            string text = Localizer.GetString("status.sync");
            if (_inkPages.CurrentIndex == 0)
                text += " · " + Localizer.GetString("page.hid_writing");
            return text;
        }

        /// <summary>当前 HID（若有）是否为无线链路（与 <see cref="HidDeviceInfo.DevicePath"/> 判定一致）。</summary>
        private bool TryGetConnectedWirelessRssi(out bool isWifi, out int? rssiDbm)
        {
            // Bluetooth is checked before Wi-Fi, so with both connected the Bluetooth link is
            // reported. Devices not connected, or flagged as USB duplicates, are skipped.
            isWifi = false;
            rssiDbm = null;
            try
            {
                var list = DeviceManager?.GetConnectedDeviceList();
                // A null manager or an empty list reports no wireless link.
                if (list is not { Count: > 0 })
                    return false;

                HidDeviceInfo? ble = list.FirstOrDefault(d => BleXsGattConstants.IsBleDevicePath(d.DevicePath) && d.IsConnected && !d.SuppressTouchAsUsbDuplicate);
                if (ble is not null)
                {
                    isWifi = false;
                    rssiDbm = ble.BleRssiDbm;
                    return true;
                }

                HidDeviceInfo? wifi = list.FirstOrDefault(d => WifiDeviceManager.IsWifiDevicePath(d.DevicePath) && d.IsConnected && !d.SuppressTouchAsUsbDuplicate);
                if (wifi is not null)
                {
                    isWifi = true;
                    rssiDbm = wifi.WifiRssiDbm;
                    return true;
                }

                return false;
            }
            catch
            {
                // Any exception while reading the device list is treated as no wireless link, so
                // the badge never fails on it.
                return false;
            }
        }

        private void SetStatusBadgeWirelessIconsVisible(bool visible, bool isWifi, int? rssiDbm)
        {
            // The Bluetooth slot serves both links. For Wi-Fi it shows an RSSI-based glyph and
            // brush (a fixed brush when none is returned) and a tooltip with the dBm value, 0 when
            // unknown. For Bluetooth it shows the plain icon with no tooltip.
            if (StatusBadgeBluetooth is not null)
            {
                if (!visible)
                {
                    StatusBadgeBluetooth.Visibility = Visibility.Collapsed;
                }
                else if (isWifi)
                {
                    StatusBadgeBluetooth.Icon = BleXsGattConstants.RssiToWifiGlyph(rssiDbm);
                    StatusBadgeBluetooth.Foreground =
                        BleXsGattConstants.WifiRssiBrush(rssiDbm)
                        ?? new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
                    StatusBadgeBluetooth.Margin = new Thickness(10, -2, 0, 0);
                    StatusBadgeBluetooth.ToolTip = string.Format(Localizer.GetString("wifi.signal_fmt"),
                        rssiDbm ?? 0);
                    StatusBadgeBluetooth.Visibility = Visibility.Visible;
                }
                else
                {
                    StatusBadgeBluetooth.Icon = "bluetooth";
                    StatusBadgeBluetooth.Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0xC0, 0xFF));
                    StatusBadgeBluetooth.Margin = new Thickness(10, 0, 0, 0);
                    StatusBadgeBluetooth.ToolTip = null;
                    StatusBadgeBluetooth.Visibility = Visibility.Visible;
                }
            }

            if (StatusBadgeSignal is null)
                return;

            // The separate signal-bars icon is shown only for Bluetooth; Wi-Fi strength is already
            // in the glyph above.
            if (!visible || isWifi)
            {
                StatusBadgeSignal.Visibility = Visibility.Collapsed;
                return;
            }

            StatusBadgeSignal.Visibility = Visibility.Visible;
            string nextSig = BleXsGattConstants.RssiToSignalGlyph(rssiDbm);
            // Icon is reassigned only when the glyph text differs, so a badge refresh with
            // unchanged RSSI does not set the property.
            if (!string.Equals(StatusBadgeSignal.Icon, nextSig, StringComparison.Ordinal))
                StatusBadgeSignal.Icon = nextSig;
        }

        /// <summary>
        /// When minimized in desktop mode, the colour goes only to the annotation pen in the
        /// floating window; nothing is saved and the toolbar is not touched. Otherwise it becomes
        /// the main pen colour, is saved to config and switches the toolbar to the pen tool.
        /// </summary>
        private void ApplyHidPenColor(Color color, System.Windows.Controls.Button? penPopupColorButton)
        {
            if (_isInDesktopMode && WindowState == WindowState.Minimized)
            {
                _annotationPenColor = color;
                _floatingIconWindow?.SetInitialPenOptions(_annotationPenWidth, _annotationPenColor);
                return;
            }

            _mainPenColor = color;
            if (penPopupColorButton != null)
                ApplyPenPopupColorButtonVisual(penPopupColorButton);
            UpdatePenPopupThicknessColors();
            ApplyMainPenToInkCanvas();
            SaveConfig();
            // Match main UI pen color pick path: exit 圈选 before 笔 entry so marquee chrome clears.
            ExitMarqueeSelectToolMode();
            ExitEraserToolMode();
            SetToolbarToggleSelected(PenButton, true);
            SetToolbarToggleSelected(EraserButton, false);
        }

        // ═══════════════════════════════════════════
        // HID Shortcut Actions
        // ═══════════════════════════════════════════

        private void OnHidShortcutKeyReceived(int deviceIndex, int actionId)
        {
            // The id is cast to byte before the check. For example, 260 becomes 4 and is accepted
            // if 4 is defined; ids that map to no defined action are ignored.
            if (!Enum.IsDefined(typeof(HidShortcutAction), (byte)actionId))
                return;

            ExecuteHidShortcutAction((HidShortcutAction)(byte)actionId, deviceIndex);
        }

        /// <summary>
        /// HID 的「缩放/分屏」前置: 确保落点在主屏白板第一页。
        /// 顺序:
        ///   1) 若在桌面标注: 恢复主窗口 (RestoreFromDesktopMode);
        ///   2) 若不在第一页: 切到第一页 (SwitchToInkPage 0)。
        /// </summary>
        private void PrepareHidZoomSplitContext()
        {
            if (_isInDesktopMode)
                RestoreFromDesktopMode();

            if (_inkPages.CurrentIndex != 0)
                SwitchToInkPage(0);
        }

        /// <summary>
        /// Falls back to white when the button is null or its background is not a solid colour
        /// brush.
        /// </summary>
        private static Color ButtonColor(System.Windows.Controls.Button button) =>
            (button?.Background as SolidColorBrush)?.Color ?? Colors.White;

        private void ExecuteHidShortcutAction(HidShortcutAction action, int deviceIndex)
        {
            // In a meeting, the AI key runs the meeting's explain shortcut and every other shortcut
            // goes to the meeting window; none is handled here.
            if (IsMeetingSessionActive())
            {
                if (action == HidShortcutAction.AiAnswer)
                    TryExecuteMeetingAiShortcut();
                else
                    _meetingWindow?.TryExecuteHidShortcut(action, deviceIndex);
                return;
            }

            switch (action)
            {
                // ── Button 1: zoom to device region ──
                case HidShortcutAction.ZoomFullScreen:
                    ExecuteHidZoomFullScreen(deviceIndex);
                    break;

                // ── Button 2: toggle zoom / full screen ──
                case HidShortcutAction.ToggleZoomSplit:
                    ExecuteHidToggleZoomSplit(deviceIndex);
                    break;

                case HidShortcutAction.SplitScreen:
                    ExecuteHidSplitScreen();
                    break;

                // ── Button 3: clear device drawn strokes on page 1 ──
                case HidShortcutAction.ClearDeviceOnPage1:
                    // When minimized in desktop mode, the annotation canvas of the floating window
                    // is cleared instead of the device's strokes on page 1.
                    if (_isInDesktopMode && WindowState == WindowState.Minimized)
                    {
                        _floatingIconWindow?.ClearAnnotationCanvas();
                    }
                    else
                    {
                        TryClearHidDeviceStrokesOnFirstPage(deviceIndex);
                    }
                    break;

                // ── Button 4: desktop ──
                case HidShortcutAction.Desktop:
                    // Ignored while a desktop transition is entering or restoring, so repeated
                    // presses cannot start a second transition.
                    if (!_enteringDesktopModeTransition && !_restoreFromDesktopPending)
                    {
                        if (_isInDesktopMode && WindowState == WindowState.Minimized)
                            RestoreFromDesktopMode();
                        else if (DesktopButton is { IsEnabled: true })
                            DesktopButton_Click(DesktopButton, new RoutedEventArgs());
                    }
                    break;

                // ── Button 5: lock board ──
                case HidShortcutAction.LockBoard:
                    ToggleLockBoard();
                    break;

                // ── Buttons 6–8: pen colours ──
                case HidShortcutAction.PenWhite:
                    ApplyHidPenColor(ButtonColor(PenColorWhite), PenColorWhite);
                    break;

                case HidShortcutAction.PenRed:
                    ApplyHidPenColor(ButtonColor(PenColorRed), PenColorRed);
                    break;

                case HidShortcutAction.PenBlue:
                    ApplyHidPenColor(ButtonColor(PenColorBlue), PenColorBlue);
                    break;

                // ── Buttons 9–10: prev/next page ──
                case HidShortcutAction.PrevPage:
                    // Does nothing on the first page or when minimized in desktop mode; NextPage
                    // below mirrors this at the last page.
                    if (!(_isInDesktopMode && WindowState == WindowState.Minimized) &&
                        _inkPages.CurrentIndex > 0 &&
                        PrevPageButton is { })
                    {
                        PrevPageButton_Click(PrevPageButton, new RoutedEventArgs());
                    }
                    break;

                case HidShortcutAction.NextPage:
                    if (!(_isInDesktopMode && WindowState == WindowState.Minimized) &&
                        _inkPages.CurrentIndex < _inkPages.Count - 1 &&
                        NextPageButton is { })
                    {
                        NextPageButton_Click(NextPageButton, new RoutedEventArgs());
                    }
                    break;

                // ── Button 11: save device page button ──
                case HidShortcutAction.SaveDevicePage:
                    // Desktop mode is left first, so the new page is made on the visible main
                    // board.
                    if (_isInDesktopMode)
                        RestoreFromDesktopMode();
                    TrySaveHidDeviceStrokesToNewPage(deviceIndex);
                    break;

                case HidShortcutAction.AiAnswer:
                    // Skipped when minimized in desktop mode; AiWake below runs in every state.
                    if (!(_isInDesktopMode && WindowState == WindowState.Minimized))
                        RunAiAnswerSnippingFlow();
                    break;

                case HidShortcutAction.AiWake:
                    AiAnswer.DoubaoAppActivator.TryAiWakeFromShortcut("Doubao");
                    break;

                // ── Button 13: share ──
                case HidShortcutAction.Share:
                    // Only acts while the Share button is enabled, matching what a click would
                    // allow.
                    if (ShareButton is { IsEnabled: true })
                        ShareButton_Click(ShareButton, new RoutedEventArgs());
                    break;

                // ── Button 14: record screen ──
                case HidShortcutAction.RecordScreen:
                    // The record button's enabled state gates the key, but recording is toggled
                    // through the path shared by user and HID, not through the click handler.
                    if (RecordScreenButton is { IsEnabled: true })
                        ToggleScreenRecordingFromUserOrHid();
                    break;
            }
        }

        /// <summary>
        /// 放大到设备书写区域: 先回到主屏第一页, 再把设备区域映射到主屏显示。
        /// </summary>
        private void ExecuteHidZoomFullScreen(int deviceIndex)
        {
            PrepareHidZoomSplitContext();
            HidZoomToDeviceRegion(deviceIndex);
        }

        /// <summary>
        /// 恢复全屏: 先回到主屏第一页, 再撤销设备区域缩放。
        /// </summary>
        private void ExecuteHidSplitScreen()
        {
            PrepareHidZoomSplitContext();
            HidClearZoom();
        }

        /// <summary>
        /// 缩放/全屏切换:
        ///   当前未缩放 → 缩放到设备区域 (HidZoomToDeviceRegion)
        ///   当前已缩放 → 恢复主屏 (HidClearZoom)
        /// </summary>
        private void ExecuteHidToggleZoomSplit(int deviceIndex)
        {
            PrepareHidZoomSplitContext();
            // Each press flips between zoomed and full screen, after the board has been brought to
            // the first page.
            if (_hidZoomActive)
                HidClearZoom();
            else
                HidZoomToDeviceRegion(deviceIndex);
        }

        /// <summary>Canvas size the main ink was last scaled to; below 1 until the first baseline.</summary>
        private double _mainInkStrokeScaleLastCanvasW;
        private double _mainInkStrokeScaleLastCanvasH;
        /// <summary>
        /// Keeps WireTouchHidesSystemCursorUntilMouse from adding the stylus handlers more than
        /// once.
        /// </summary>
        private bool _touchStylusHideCursorHookRegistered;

        /// <summary>
        /// The first call with a real size only records the baseline. Later, going from 1600x900 to
        /// 1920x1080 gives scaleX = scaleY = 1.2. Strokes on both canvases, undo snapshots, page
        /// images and text, and the strokes of other pages are scaled by it, then the baseline
        /// becomes 1920x1080. Ratios within 0.0001 of 1 only update the baseline.
        /// </summary>
        private void TryScaleInkStrokesToMatchCanvasSize()
        {
            if (MainInkCanvas is null)
                return;

            double w = MainInkCanvas.ActualWidth;
            double h = MainInkCanvas.ActualHeight;
            if (w < 1 || h < 1)
                return;

            if (_mainInkStrokeScaleLastCanvasW < 1 || _mainInkStrokeScaleLastCanvasH < 1)
            {
                _mainInkStrokeScaleLastCanvasW = w;
                _mainInkStrokeScaleLastCanvasH = h;
                return;
            }

            double scaleX = w / _mainInkStrokeScaleLastCanvasW;
            double scaleY = h / _mainInkStrokeScaleLastCanvasH;
            if (Math.Abs(scaleX - 1.0) < 0.0001 && Math.Abs(scaleY - 1.0) < 0.0001)
            {
                _mainInkStrokeScaleLastCanvasW = w;
                _mainInkStrokeScaleLastCanvasH = h;
                return;
            }

            // One visited set is shared by every scaling call below, so a Stroke reached from more
            // than one place can be recognised as already handled.
            var visited = new HashSet<System.Windows.Ink.Stroke>();
            InkCanvasStrokeCoordinateScaler.ScaleAllStrokes(MainInkCanvas, scaleX, scaleY, visited);
            InkCanvasStrokeCoordinateScaler.ScaleAllStrokes(HidBackgroundInkCanvas, scaleX, scaleY, visited);
            _undoController.ScaleAllSnapshots(scaleX, scaleY, visited);

            // Page images and text were placed at the old canvas size; rescale them as well.
            ScalePageImageStoreToMatchCanvasSize(scaleX, scaleY);
            ScalePageTextStoreToMatchCanvasSize(scaleX, scaleY);

            // Pages other than the current one keep their strokes in the page store; scale those too.
            int n = _inkPages.Count;
            for (int i = 0; i < n; i++)
            {
                // The current page is skipped because its strokes live on MainInkCanvas and were
                // scaled above.
                if (i == _inkPages.CurrentIndex)
                    continue;
                InkCanvasStrokeCoordinateScaler.ScaleStrokes(_inkPages.StrokesOn(i), scaleX, scaleY, visited);
            }

            // Scaled strokes are written back to the page store before thumbnails are queued, so
            // the thumbnails are drawn from the new coordinates.
            PersistMainPageToStore();
            PersistHidBackgroundToStore();
            QueueDisplayedThumbnailRefresh();
            QueueRemainingThumbnailFill(preferIndex: -1);
            _mainInkStrokeScaleLastCanvasW = w;
            _mainInkStrokeScaleLastCanvasH = h;
        }

        /// <summary>
        /// Moves the baseline to the current size without scaling anything, so the next resize is
        /// measured from this size.
        /// </summary>
        private void SyncMainInkStrokeScaleBaselineFromCanvas()
        {
            if (MainInkCanvas is null)
                return;

            double w = MainInkCanvas.ActualWidth;
            double h = MainInkCanvas.ActualHeight;
            if (w < 1 || h < 1)
                return;

            _mainInkStrokeScaleLastCanvasW = w;
            _mainInkStrokeScaleLastCanvasH = h;
        }

        /// <summary>
        /// Called by WPF when the window's DPI changes. Refreshes dependent windows and overlays,
        /// then rescales strokes to the new canvas size once layout has settled.
        /// </summary>
        protected override void OnDpiChanged(System.Windows.DpiScale oldDpi, System.Windows.DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            _floatingIconWindow?.RefreshForDisplayEnvironment();
            ToolbarBloomOverlayHost.RefreshLayoutForDisplayChange();
            if (IsTimerFlyoutOpen)
                TimerFlyoutPanel?.OnDisplayEnvironmentChanged();
            // ContextIdle runs after pending layout work, by which time ActualWidth/ActualHeight
            // reflect the new DPI.
            Dispatcher.BeginInvoke(TryScaleInkStrokesToMatchCanvasSize, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Hides the system cursor while touch input is used on the window.
        /// </summary>
        private void WireTouchHidesSystemCursorUntilMouse()
        {
            if (_touchStylusHideCursorHookRegistered)
                return;
            _touchStylusHideCursorHookRegistered = true;
            // handledEventsToo lets these handlers run even when a child element has already
            // marked the stylus event handled.
            AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler(MainWindow_PreviewStylus_TouchHidesCursor), handledEventsToo: true);
            AddHandler(Stylus.PreviewStylusMoveEvent, new StylusEventHandler(MainWindow_PreviewStylus_TouchHidesCursor), handledEventsToo: true);
        }

        /// <summary>
        /// Only touch tablet devices hide the cursor; pen input leaves it alone.
        /// Mouse.OverrideCursor applies to the whole application, not just this window.
        /// </summary>
        private static void MainWindow_PreviewStylus_TouchHidesCursor(object? sender, StylusEventArgs e)
        {
            var dev = e.StylusDevice;
            if (dev?.TabletDevice?.Type != TabletDeviceType.Touch)
                return;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
        }
    }
}
