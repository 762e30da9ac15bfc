/*
 * Routes HID touch contacts into the window's ink surfaces and the meeting window. Each point is
 * mapped from its device region onto a canvas and then either fed to wet ink on the HID background
 * thread or handed back to the UI thread. TryHandleHidTouchFrameOnBackground decides for each
 * frame whether to return the whole frame, a trimmed frame or null, and passes meeting frames to
 * SplitMeetingHidFrameOnBackground, which also feeds finger contacts to the page-swipe tracker.
 * Eraser contacts build up fitted spans that are flushed at Render priority, and the undo session
 * is committed when the last eraser contact ends. Contact maps such as _hidWetLive and
 * _hidIgnoredMeetingContacts are touched from both threads, and cross-thread flags and sizes are
 * read with Volatile.Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Snipping;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Converts a HID point to screen coordinates. On the meeting path it maps onto the HID
        /// touch canvas using the cached map size; otherwise it maps onto MainInkCanvas's live
        /// size. The result then goes through PointToScreen. It returns false, with screenPoint
        /// left at default, when no surface exists, a size is below 1, or PointToScreen throws (for
        /// example when the element is not connected to a presentation source).
        /// </summary>
        private bool TryMapHidTouchToScreenPoint(int deviceIndex, HidTouchPoint pt, out Point screenPoint)
        {
            screenPoint = default;
            if (IsMeetingHidCanvasReady())
            {
                var layer = GetHidTouchCanvas();
                if (layer == null)
                {
                    return false;
                }
                // The cached size is published from another thread. A width or height below 1
                // means it is not usable yet, so the layer's current layout size is used instead.
                var meetW = System.Threading.Volatile.Read(in _hidMapCanvasW);
                var meetH = System.Threading.Volatile.Read(in _hidMapCanvasH);
                if (meetW < 1 || meetH < 1)
                {
                    meetW = layer.ActualWidth;
                    meetH = layer.ActualHeight;
                }
                // Both the cached and the live size can still be below 1 before first layout;
                // mapping onto a zero-sized canvas would collapse every point, so the call fails
                // instead.
                if (meetW < 1 || meetH < 1)
                {
                    return false;
                }
                var meetOnCanvas = MapHidPointToMainCanvas(deviceIndex, pt, meetW, meetH);
                try
                {
                    screenPoint = layer.PointToScreen(meetOnCanvas);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            if (MainInkCanvas == null)
            {
                return false;
            }

            var mapW = MainInkCanvas.ActualWidth;
            var mapH = MainInkCanvas.ActualHeight;
            if (mapW < 1 || mapH < 1)
            {
                return false;
            }

            var onCanvas = MapHidPointToMainCanvas(deviceIndex, pt, mapW, mapH);
            try
            {
                // The point is computed against MainInkCanvas's size but converted to the screen
                // through the host element when one exists.
                var surface = MainInkCanvasHost ?? (FrameworkElement)MainInkCanvas;
                screenPoint = surface.PointToScreen(onCanvas);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the dashed divider lines over the ink host. The overlay is cleared before any
        /// further checks, so zoom, a page that suppresses dividers, a zero-sized host or an empty
        /// divider list all leave it empty. Positions are fractions of the host size: a vertical
        /// divider at 0.5 on an 800×600 host is drawn at x=400 from y=0 to y=600.
        /// </summary>
        private void UpdateHidDividerVisuals()
        {
            UpdateMeetingBoardGlasses();
            if (HidDividerOverlay == null || MainInkCanvasHost == null)
            {
                return;
            }

            HidDividerOverlay.Children.Clear();
            if (_hidZoomActive)
            {
                return;
            }

            if (CurrentPageSuppressesHidDividers())
            {
                return;
            }

            List<(bool Vertical, float Position)> snapshot;
            lock (_hidDeviceLayoutLock)
            {
                // Copies the divider list while holding _hidDeviceLayoutLock, so the loop below
                // iterates a stable snapshot and the lock is not held while WPF elements are
                // created.
                snapshot = new List<(bool, float)>(_hidDividerLines);
            }

            var w = MainInkCanvasHost.ActualWidth;
            var h = MainInkCanvasHost.ActualHeight;
            if (w <= 0 || h <= 0 || snapshot.Count == 0)
            {
                return;
            }

            // A single brush is shared by every line: white with alpha 0xA0 (160 of 255, roughly
            // 63% opacity).
            var brush = new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF));
            foreach (var (vertical, position) in snapshot)
            {
                var line = new Line
                {
                    Stroke = brush,
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 4, 4 }
                };
                if (vertical)
                {
                    var x = position * w;
                    line.X1 = x;
                    line.X2 = x;
                    line.Y1 = 0;
                    line.Y2 = h;
                }
                else
                {
                    var y = position * h;
                    line.X1 = 0;
                    line.X2 = w;
                    line.Y1 = y;
                    line.Y2 = y;
                }
                HidDividerOverlay.Children.Add(line);
            }
        }

        /// <summary>HID 路径橡皮：沿擦除路径在当前 HID 触控画布上擦除笔画。</summary>
        private void HidEraseAlongPath(HidFittedEraseSpan span)
        {
            var path = span.Path;
            var inkCanvas = GetHidTouchCanvas();
            if (inkCanvas == null || path == null || path.Count == 0)
            {
                return;
            }

            // Returning here also means an empty canvas never starts the session's stroke refs or
            // undo baseline.
            if (inkCanvas.Strokes.Count == 0)
            {
                return;
            }

            // Read once, so the baseline capture, the effect flag, the split bookkeeping and the
            // adapter reset below all agree about the sink.
            var overlaySink = IsHidOverlaySinkActive();

            // Only capture the pre-erase stroke refs and undo baseline on the first erase of the
            // session; overlay sinks do not take part in this page's undo.
            if (!overlaySink)
            {
                // Both stay non-null until TryCommitHidEraserUndoSession clears them, so only the
                // first erase of a session fills them. The ref set holds the live Stroke objects,
                // while the baseline holds clones, so later erasing or splitting of the live
                // strokes cannot alter it.
                if (_hidSessionStartStrokeRefs == null)
                {
                    _hidSessionStartStrokeRefs = new HashSet<Stroke>(inkCanvas.Strokes);
                }
                if (_hidEraserUndoBaseline == null)
                {
                    _hidEraserUndoBaseline = new List<Stroke>(inkCanvas.Strokes.Count);
                    foreach (var st in inkCanvas.Strokes)
                    {
                        _hidEraserUndoBaseline.Add(st.Clone());
                    }
                }
            }

            StylusShape stylusShape;
            // A circle uses Width for both axes and ignores Height and RotationDeg. A rectangle
            // uses Width×Height turned by RotationDeg.
            if (span.Circle)
            {
                stylusShape = new EllipseStylusShape(span.Width, span.Width);
            }
            else
            {
                stylusShape = new RectangleStylusShape(span.Width, span.Height, span.RotationDeg);
            }

            var erased = InkStrokeEraserUtil.EraseAlongPath(
                inkCanvas.Strokes,
                path,
                stylusShape,
                span.Coarse);
            // The flag is sticky for the session: once any span erases something, it stays true
            // until the commit resets it.
            if (erased && !overlaySink)
            {
                _hidEraserUndoHadEffect = true;
            }

            if (erased)
            {
                // After a successful erase, strokes longer than the 360 threshold are split, and
                // each split is reported as the old stroke and its two parts. On a non-overlay
                // sink, each split is mirrored into the session-start refs, so fragments of
                // original strokes are not later treated as deleted.
                foreach (var (oldS, a, b) in InkStrokeEraserUtil.SplitLongInkStrokes(inkCanvas.Strokes, 360))
                {
                    if (!overlaySink)
                    {
                        UpdateHidEraserSessionRefsAfterStrokeSplit(oldS, a, b);
                    }
                }
            }

            // On an overlay sink, only the current HID touch adapter's drawing tracking is reset.
            // Otherwise both the main adapter and the HID-page adapter are reset.
            if (overlaySink)
            {
                GetHidTouchAdapter()?.ClearActiveDrawingTracking();
                return;
            }

            _inkAdapter?.ClearActiveDrawingTracking();
            _inkAdapterHidPage?.ClearActiveDrawingTracking();
        }

        /// <summary>
        /// HID 橡皮擦除把会话起点的原始笔画切成片段时，把新生成的片段也纳入会话起点引用集合，
        /// 否则结束 HID 橡皮会话会把这些残留片段误当已删除的笔画从撤销/重做栈中移除。
        /// </summary>
        private void UpdateHidEraserSessionRefsAfterStrokeSplit(Stroke oldS, Stroke a, Stroke b)
        {
            // Fragments are added only when oldS is itself in the set, so splits of strokes drawn
            // during the session stay out. Example: starting with {S}, splitting S into A and B
            // gives {A, B}; splitting A into A1 and A2 then gives {A1, A2, B}.
            if (_hidSessionStartStrokeRefs == null) return;
            if (_hidSessionStartStrokeRefs.Remove(oldS))
            {
                _hidSessionStartStrokeRefs.Add(a);
                _hidSessionStartStrokeRefs.Add(b);
            }
        }

        /// <summary>以 Render 优先级安排一次 HID 拟合橡皮的批量擦除。</summary>
        private void ScheduleHidFittedFlush()
        {
            // The pending flag merges many pulses into one queued FlushHidFittedErase. The flush
            // clears the flag as its first step, so a pulse that arrives after that schedules a
            // new flush.
            if (_hidFittedFlushPending)
            {
                return;
            }

            _hidFittedFlushPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(FlushHidFittedErase));
        }

        private void ApplyFittedPulse(in HidFittedPulse pulse)
        {
            // A pulse can carry a preview to show at once, a request for a batched flush, or both;
            // the two are handled independently.
            if (pulse.ImmediatePreview.HasValue)
            {
                ShowHidTouchEraserPreview(pulse.ImmediatePreview.Value);
            }

            if (pulse.NeedsFlush)
            {
                ScheduleHidFittedFlush();
            }
        }

        private void FlushHidFittedErase()
        {
            // The flag is cleared before the session check, so a missing session still lets later
            // pulses schedule again.
            _hidFittedFlushPending = false;
            if (_hidFittedRectSession == null)
            {
                return;
            }

            var spans = new List<HidFittedEraseSpan>();
            // Drain moves the queued spans into the list and hands back the latest preview. The
            // preview is shown before the erase runs.
            _hidFittedRectSession.Drain(spans, out var previewSnap);
            if (previewSnap.HasValue)
            {
                ShowHidTouchEraserPreview(previewSnap.Value);
            }

            ApplyFittedSpans(spans);
        }

        private void ApplyFittedSpans(List<HidFittedEraseSpan> spans)
        {
            if (spans.Count == 0)
            {
                return;
            }

            // On the meeting canvas, all spans go in one call to the meeting's reported-rect
            // eraser, which bypasses HidEraseAlongPath and its undo bookkeeping here. Otherwise
            // each span is erased in queue order.
            if (IsMeetingHidCanvasReady())
            {
                GetMeetingHidReportedRectEraser().EraseSpans(spans);
                return;
            }

            for (var i = 0; i < spans.Count; i++)
            {
                HidEraseAlongPath(spans[i]);
            }
        }

        /// <summary>
        /// HID 路径橡皮会话结束时提交撤销：先执行挂起的擦除，再把已被擦掉的会话起点笔画移出撤销/重做栈，
        /// 笔迹确有变化时才按基线与当前笔画记一条撤销。
        /// </summary>
        private void TryCommitHidEraserUndoSession()
        {
            // Runs any queued flush first, so the last spans are erased before the end state is
            // compared with the baseline.
            if (_hidFittedFlushPending)
            {
                FlushHidFittedErase();
            }

            // Overlay sinks do not take part in page undo, so all session state is discarded
            // without recording anything.
            if (IsHidOverlaySinkActive())
            {
                _hidSessionStartStrokeRefs = null;
                _hidEraserUndoBaseline = null;
                _hidEraserUndoHadEffect = false;
                return;
            }

            if (_hidSessionStartStrokeRefs != null)
            {
                // Stroke refs are pruned from Undo/Redo only if something was actually erased. In
                // every case the set is dropped afterwards.
                if (_hidEraserUndoHadEffect && _hidSessionStartStrokeRefs.Count > 0)
                {
                    var endInk = GetHidTargetInkCanvas();
                    if (endInk != null)
                    {
                        // Strokes compare by reference; what is left after ExceptWith are session-start
                        // strokes that are no longer on the canvas, and they are removed from Undo/Redo.
                        var endSet = new HashSet<Stroke>(endInk.Strokes);
                        _hidSessionStartStrokeRefs.ExceptWith(endSet);
                        if (_hidSessionStartStrokeRefs.Count > 0)
                        {
                            RemoveStrokesFromUndoRedoStacks(_hidSessionStartStrokeRefs);
                        }
                    }
                }
                _hidSessionStartStrokeRefs = null;
            }

            if (_hidEraserUndoBaseline == null)
            {
                return;
            }

            // No erase had an effect, so the baseline is dropped and no undo entry is written.
            if (!_hidEraserUndoHadEffect)
            {
                _hidEraserUndoBaseline = null;
                return;
            }

            var ink = GetHidTargetInkCanvas();
            if (ink == null)
            {
                // With no target canvas, the method returns before the reset below, so the
                // baseline and effect flag stay set.
                return;
            }

            // Clones the current strokes as the after-snapshot, which pairs with the cloned
            // baseline for the undo entry.
            var after = new List<Stroke>(ink.Strokes.Count);
            foreach (var st in ink.Strokes)
            {
                after.Add(st.Clone());
            }

            // Attribute the commit to the page whose strokes were actually edited.
            if (_hidActivePageIndex != _inkPages.CurrentIndex)
            {
                OnEraserUndoSessionCommittedHid(_hidEraserUndoBaseline, after);
            }
            else
            {
                OnEraserUndoSessionCommitted(_hidEraserUndoBaseline, after);
            }
            // Both are reset only after a commit has been recorded.
            _hidEraserUndoBaseline = null;
            _hidEraserUndoHadEffect = false;
        }

        /// <summary>
        /// Ends every tracked contact except exceptContactId. ToList takes a snapshot because
        /// _hidContacts is changed inside the loop. Each contact is removed from the contact set
        /// and activity map, then handled by the first category that matches: an eraser ends its
        /// eraser state, a live wet contact gets an Up, and a dry stroke is finished through the
        /// adapter or pushed to undo.
        /// </summary>
        private void HidAbandonOtherContacts(int deviceIndex, int exceptContactId)
        {
            foreach (var id in _hidContacts.Where(i => i != exceptContactId).ToList())
            {
                // The contact's own board is read before HidTouchRemoveActivity drops its record;
                // deviceIndex is the fallback when none was recorded.
                int deviceSource = _hidContactActivity.TryGetValue(id, out var activity)
                    ? activity.DeviceIndex
                    : deviceIndex;
                _hidContacts.Remove(id);
                HidTouchRemoveActivity(id);
                if (_hidEraserContacts.Remove(id))
                {
                    RemoveHidUiExclusiveEraser(id);
                    _hidEraserLastSampleByContact.Remove(id);
                    if (_hidEraserContacts.Count == 0)
                    {
                        // When the last eraser contact goes, the eraser session is finalized:
                        // leftover spans are applied and undo is committed.
                        HidOnLastEraserContactEnded();
                    }
                    continue;
                }

                if (_hidWetLive.TryRemove(id, out var removedWet))
                {
                    // TryRemove comes first, so the background path no longer sees the contact as
                    // live. The Up is fed at the last recorded position, with the device recorded
                    // for the contact and a pressure of 0.
                    TryFeedHidPenToWetInk(removedWet.DeviceIndex, id, removedWet.X, removedWet.Y, XsWetInkStylusPlugIn.ExternalPhase.Up, 0);
                    continue;
                }

                if (_hidStrokeByContact.TryGetValue(id, out var ghost))
                {
                    _hidStrokeByContact.Remove(id);
                    RemoveHidUiExclusiveDryStroke(id);
                    var abandonAdapter = GetHidTouchAdapter();
                    if (abandonAdapter != null)
                    {
                        // The adapter's live tip is preferred; otherwise the ghost's last stylus
                        // point is used. If neither exists, nothing is fed, but the contact is
                        // still skipped past the undo push.
                        if (abandonAdapter.TryGetDryInkLiveTip(deviceSource, id, out var liveAx, out var liveAy))
                        {
                            abandonAdapter.ProcessDryInkSample(deviceSource, id, liveAx, liveAy, true, null);
                        }
                        else if (ghost.StylusPoints.Count > 0)
                        {
                            var lastPt = ghost.StylusPoints[ghost.StylusPoints.Count - 1];
                            abandonAdapter.ProcessDryInkSample(deviceSource, id, lastPt.X, lastPt.Y, true, null);
                        }

                        continue;
                    }

                    // Without an adapter, a non-empty ghost stroke is pushed to undo directly,
                    // except on an overlay sink.
                    if (!IsHidOverlaySinkActive() && ghost.StylusPoints.Count > 0)
                    {
                        PushStrokeToUndoWithCap(ghost);
                    }
                }
            }
        }

        /// <summary>
        /// 最后一个橡皮接触结束时收尾：隐藏预览、执行剩余擦除、提交撤销并按需开启擦除后的宽限期。
        /// </summary>
        private void HidOnLastEraserContactEnded()
        {
            // The steps run in a fixed order. The preview is hidden, then the live-eraser flag is
            // cleared so finger gestures are no longer suppressed, and any half-tracked finger
            // swipe is dropped. Next, the spans returned by EndSession are applied and undo is
            // committed, which also runs a pending flush. Finally, the post-session grace period
            // is armed when the session was marked eligible.
            HideHidTouchEraserPreview();
            System.Threading.Volatile.Write(ref _hidEraserContactsLive, 0);

            _meetingFingerPageSwipe.Clear();

            if (_hidFittedRectSession != null)
            {
                ApplyFittedSpans(_hidFittedRectSession.EndSession());
            }

            TryCommitHidEraserUndoSession();

            if (_hidEraserSessionEligibleForPostGrace)
            {
                InkLargeAreaAutoEraserPolicy.ArmPostSessionGrace(ref _hidPostLargeEraserGraceUntilTick);
            }

            // Eligibility is reset whether or not grace was armed, so each session has to earn it
            // again.
            _hidEraserSessionEligibleForPostGrace = false;
        }

        /// <summary>
        /// Whether the frame holds a pressed contact small enough to be a fine pen.
        /// </summary>
        private static bool MeetingFrameHasPressedFinePen(HidTouchFrame frame)
        {
            var pts = frame.Points;
            if (pts == null || pts.Length == 0)
            {
                return false;
            }

            // ActiveCount is capped by the array length, so a frame reporting more active contacts
            // than points is read safely.
            var count = Math.Min(frame.ActiveCount, pts.Length);
            for (var i = 0; i < count; i++)
            {
                var p = pts[i];
                if (p.IsPressed && IsMeetingHidFinePenDiameter(p.ContactSize))
                {
                    return true;
                }
            }

            return false;
        }

        private bool MeetingPenHoldsEraser(HidTouchFrame frame)
        {
            // A wet pen contact, or a fine-pen contact entering this frame
            return !_hidWetLive.IsEmpty || MeetingFrameHasPressedFinePen(frame);
        }

        /// <summary>
        /// Inspect the HID frame on the background thread and either:
        ///  - return the unchanged frame, meaning "let the UI thread handle this frame", or
        ///  - return a (possibly trimmed) frame containing just the contacts that have to be routed
        ///    through the UI thread, the others having been fed to wet ink here;
        ///  - or return null when there's nothing left for the UI thread (everything was consumed
        ///    here).
        /// </summary>
        private HidTouchFrame? TryHandleHidTouchFrameOnBackground(int deviceIndex, HidTouchFrame frame)
        {
            // snipOverlay is true for any visible snipping target; snipOverlayMeeting is true only
            // when that target is the MeetingExplainWindow.
            bool meetingSink = System.Threading.Volatile.Read(in _meetingSessionActive);
            bool snipOverlay = _activeSnippingHidTarget is { } st && st.IsSnippingOverlayVisible;
            bool snipOverlayMeeting = _activeSnippingHidTarget is MeetingExplainWindow so && so.IsSnippingOverlayVisible;
            // Outside a meeting, a visible snipping overlay takes the whole frame on the UI
            // thread.
            if (!meetingSink && snipOverlay)
            {
                return frame;
            }

            // A non-zero flag turns off background wet ink entirely, and every frame goes to the
            // UI thread.
            if (System.Threading.Volatile.Read(in _hidBlockBackgroundWetInk) != 0)
            {
                return frame;
            }

            if (meetingSink)
            {
                // A meeting session whose sink is inactive forwards only finger contacts while a
                // snipping overlay is visible; otherwise the frame is dropped.
                if (!IsMeetingHidSinkActive())
                {
                    return snipOverlay ? MeetingFingerRemainder(frame) : null;
                }

                var meetMw = _meetingWindow;
                // While a frozen meeting page is being viewed outside the desktop overlay, the UI
                // thread handles the whole frame.
                if (meetMw is { IsViewingFrozenMeetingPage: true, IsMeetingDesktopOverlay: false })
                {
                    return frame;
                }
                if (snipOverlay && !snipOverlayMeeting)
                {
                    // Finger contacts go to the snipping overlay; pen/eraser contacts remain
                    // current-page meeting ink.
                    return MeetingFingerRemainder(frame);
                }
            }
            else if (_isInDesktopMode)
            {
                // In desktop mode, an inactive classroom sink drops the frame; with no wet
                // plug-in, the UI thread handles it.
                if (!IsClassroomDesktopHidSinkActive())
                {
                    return null;
                }

                if (GetHidTouchWetPlugIn() == null)
                {
                    return frame;
                }
            }
            else
            {
                // In board mode, the background path works only if the main wet plug-in exists and
                // the HID page is the visible page.
                if (_mainWetInkPlugIn == null || _hidActivePageIndex != _inkPages.CurrentIndex)
                {
                    return frame;
                }
            }

            // A device with no resolved region contributes nothing, so the frame is dropped.
            if (!TryResolveHidDeviceRegion(deviceIndex, out var normRect))
            {
                return null;
            }

            var canvasW = System.Threading.Volatile.Read(in _hidMapCanvasW);
            var canvasH = System.Threading.Volatile.Read(in _hidMapCanvasH);
            // A canvas size that is not yet published cannot map points, so the UI thread takes
            // the frame.
            if (canvasW <= 0 || canvasH <= 0)
            {
                return frame;
            }

            if (meetingSink)
            {
                return SplitMeetingHidFrameOnBackground(deviceIndex, frame, canvasW, canvasH, snipOverlay);
            }

            // Single-point writing only considers the first active contact.
            var pointCount = IsHidSinglePointWriting() ? Math.Min(1, frame.ActiveCount) : frame.ActiveCount;

            // Pass 1 (read-only): check if any contact still needs the UI dispatcher
            // (UI-exclusive contacts, or a new large-area / post-grace eraser contact).
            for (int i = 0; i < pointCount; i++)
            {
                var p = frame.Points[i];
                int cid = p.ContactId;
                if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(cid))
                {
                    continue;
                }

                // A contact already owned by the UI thread sends the whole frame there, so that
                // contact's later samples stay on the same path.
                if (_hidUiExclusiveContacts.ContainsKey(cid))
                {
                    return frame;
                }

                // A newly pressed contact that is eraser-sized, or that lands during the
                // post-session grace period, goes to the UI thread, but only when no wet contact
                // and no UI dry stroke is live. If one is live, the contact falls through to pass
                // 2 and is fed as wet ink.
                if (p.IsPressed && !_hidWetLive.ContainsKey(cid))
                {
                    var autoErase = InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(
                        p.ContactSize,
                        _hidEraserSizeThreshold);

                    var graceActive = InkLargeAreaAutoEraserPolicy.IsPostSessionGraceActive(_hidPostLargeEraserGraceUntilTick);
                    var isLargeErase = autoErase || graceActive;

                    if (isLargeErase && _hidWetLive.IsEmpty
                        && System.Threading.Volatile.Read(in _hidUiDryStrokeCount) == 0)
                    {
                        return frame;
                    }
                }
            }

            // When zoomed onto another device, a switch of the zoom to this device is queued. The
            // condition is checked again inside the callback because zoom state can change before
            // it runs. A dispatch failure is only logged, and the frame still goes on.
            if (!IsHidOverlaySinkActive() && _hidZoomActive && deviceIndex != _hidZoomDeviceIndex)
            {
                var zoomDevice = deviceIndex;
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_hidZoomActive && zoomDevice != _hidZoomDeviceIndex)
                        {
                            HidZoomToDeviceRegion(zoomDevice);
                        }
                    }));
                }
                catch (Exception err)
                {
                    CrashLogger.LogException("HID: BeginInvoke zoom from background", err);
                }
            }

            // Pass 2: feed wet ink / release snip suppress — contacts already in _hidWetLive are
            // always handled so their strokes end correctly.
            for (int i = 0; i < pointCount; i++)
            {
                var p = frame.Points[i];
                int cid = p.ContactId;
                if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(cid))
                {
                    // A suppressed contact is skipped for as long as it is pressed; lifting it
                    // releases the suppression.
                    if (!p.IsPressed)
                    {
                        ToolbarPointerArbiter.ReleaseSnipMenuInkContact(cid);
                    }

                    continue;
                }

                if (_hidIgnoredMeetingContacts.ContainsKey(cid))
                {
                    // An ignored contact stays ignored until it is lifted, and then its mark is
                    // removed.
                    if (!p.IsPressed)
                    {
                        _hidIgnoredMeetingContacts.TryRemove(cid, out _);
                    }

                    continue;
                }

                // A lift from a contact that never started wet ink has nothing to end.
                if (!p.IsPressed && !_hidWetLive.ContainsKey(cid))
                {
                    continue;
                }

                var pt = MapHidPointToMainCanvas(deviceIndex, p, canvasW, canvasH);
                // The phase comes from pressed state and whether the contact is live: not pressed
                // gives Up, pressed and live gives Move, pressed and new gives Down.
                var phase = !p.IsPressed
                    ? XsWetInkStylusPlugIn.ExternalPhase.Up
                    : _hidWetLive.ContainsKey(cid)
                        ? XsWetInkStylusPlugIn.ExternalPhase.Move
                        : XsWetInkStylusPlugIn.ExternalPhase.Down;
                // In single-point writing, a new Down first aborts the other live wet contacts, so
                // only one stroke is drawn at a time.
                if (phase == XsWetInkStylusPlugIn.ExternalPhase.Down
                    && IsHidSinglePointWriting()
                    && !_hidWetLive.IsEmpty)
                {
                    AbortOtherHidWetContacts(deviceIndex, cid);
                }

                // A failed feed hands the whole frame to the UI thread. Contacts earlier in this
                // pass have already been fed by then.
                if (!TryFeedHidPenToWetInk(deviceIndex, cid, pt.X, pt.Y, phase, p.Pressure))
                {
                    return frame;
                }
            }

            // Every contact was consumed here, so the UI thread has nothing to do.
            return null;
        }

        /// <summary>
        /// Sorts each meeting contact. UI-owned contacts are kept. Live pen contacts continue as
        /// wet ink, or are aborted when they reach eraser size. Finger-sized contacts feed the
        /// swipe tracker, or are kept for a snipping overlay. Eraser-sized contacts are kept for
        /// the UI thread unless a pen is busy. Fine pens are written on this thread, and anything
        /// else is ignored until it is lifted. It returns a frame of the kept contacts, or null if
        /// none are kept.
        /// </summary>
        private HidTouchFrame? SplitMeetingHidFrameOnBackground(
            int deviceIndex,
            HidTouchFrame frame,
            double canvasW,
            double canvasH,
            bool sendFingerToUi)
        {
            var pts = frame.Points;
            if (pts == null)
            {
                return null;
            }

            var count = Math.Min(frame.ActiveCount, pts.Length);
            // Computed once for the whole frame: any live wet contact, or any pressed fine pen in
            // this frame, means eraser-sized contacts are dropped rather than erasing.
            var penHoldsEraser = MeetingPenHoldsEraser(frame);

            var keep = new List<HidTouchPoint>(count);
            for (var i = 0; i < count; i++)
            {
                var p = pts[i];
                var contactId = p.ContactId;
                if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(contactId))
                {
                    if (!p.IsPressed)
                    {
                        ToolbarPointerArbiter.ReleaseSnipMenuInkContact(contactId);
                    }

                    continue;
                }

                var autoErase = InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(
                    p.ContactSize,
                    _hidEraserSizeThreshold);

                if (_hidUiExclusiveContacts.ContainsKey(contactId))
                {
                    keep.Add(p);
                    continue;
                }

                if (_hidWetLive.ContainsKey(contactId))
                {
                    // A live pen contact that grows to eraser size has its wet stroke aborted. It
                    // then goes to the UI thread as an eraser, unless a pen holds the eraser.
                    if (autoErase)
                    {
                        AbortHidWetContact(deviceIndex, contactId);
                        if (!penHoldsEraser)
                        {
                            keep.Add(p);
                        }

                        continue;
                    }

                    // Contacts that the background feed cannot take are kept for the UI thread.
                    if (!TryFeedMeetingPenOnBackground(deviceIndex, p, canvasW, canvasH))
                    {
                        keep.Add(p);
                    }

                    continue;
                }

                if (_hidIgnoredMeetingContacts.ContainsKey(contactId))
                {
                    var isFinger = IsMeetingHidKnuckleOrFinger(p.ContactSize);
                    // Ignored finger samples feed the swipe tracker only when fingers are not
                    // going to the snipping overlay. Ignored non-finger noise is neither fed nor
                    // kept.
                    if (!sendFingerToUi && isFinger)
                    {
                        NoteMeetingFingerForPageSwipe(deviceIndex, p, canvasW, canvasH, penHoldsEraser);
                    }

                    if (!p.IsPressed)
                    {
                        _hidIgnoredMeetingContacts.TryRemove(contactId, out _);
                    }

                    if (sendFingerToUi && isFinger)
                    {
                        keep.Add(p);
                    }

                    continue;
                }

                if (IsMeetingHidKnuckleOrFinger(p.ContactSize))
                {
                    if (sendFingerToUi)
                    {
                        keep.Add(p);
                        continue;
                    }

                    // Marking a pressed finger as ignored sends its later samples through the
                    // ignored branch above. Its lift sample still reaches the swipe tracker below.
                    if (p.IsPressed)
                    {
                        _hidIgnoredMeetingContacts[contactId] = 0;
                    }
                    NoteMeetingFingerForPageSwipe(deviceIndex, p, canvasW, canvasH, penHoldsEraser);
                    continue;
                }

                // An unknown contact that is already lifted has nothing to start.
                if (!p.IsPressed)
                {
                    continue;
                }

                // A large (eraser-size) contact erases via the UI thread unless a pen is writing;
                // a fine-pen contact inks.
                if (autoErase)
                {
                    if (!penHoldsEraser)
                    {
                        keep.Add(p);
                    }

                    continue;
                }

                if (!IsMeetingHidFinePenDiameter(p.ContactSize))
                {
                    // Neither knuckle nor writing pen — treated as noise and ignored until released.
                    _hidIgnoredMeetingContacts[contactId] = 0;
                    continue;
                }

                // HID pen → wet ink directly on the background thread.
                if (!TryFeedMeetingPenOnBackground(deviceIndex, p, canvasW, canvasH))
                {
                    keep.Add(p);
                }
            }

            if (keep.Count == 0)
            {
                return null;
            }

            // The trimmed frame's active count equals the number of kept contacts.
            return new HidTouchFrame(keep.ToArray(), keep.Count);
        }

        private void NoteMeetingFingerForPageSwipe(
            int deviceIndex,
            HidTouchPoint p,
            double canvasW,
            double canvasH,
            bool penOrEraserBusy)
        {
            // Feeds finger positions to the page-swipe tracker. Suppression is checked three
            // times: before sampling, when the tracker fires, and again on the UI thread just
            // before navigating, because a pen or eraser can start in between.
            if (_meetingWindow == null || !IsMeetingHidKnuckleOrFinger(p.ContactSize))
            {
                return;
            }

            // A busy pen or eraser clears the tracker, so a swipe cannot be assembled from samples
            // taken before and after the stroke.
            if (penOrEraserBusy || MeetingFingerGestureSuppressed())
            {
                _meetingFingerPageSwipe.Clear();
                return;
            }

            var pt = MapHidPointToMainCanvas(deviceIndex, p, canvasW, canvasH);
            // The callback's flag picks the direction: true goes to the previous meeting page, and
            // false goes to the next one.
            _meetingFingerPageSwipe.Sample(p.ContactId, pt.X, pt.Y, p.IsPressed, previous =>
            {
                if (MeetingFingerGestureSuppressed())
                {
                    return;
                }

                // The window is captured in a local, so the queued action uses the same instance
                // even if the field changes first.
                var meet = _meetingWindow;
                if (meet == null)
                {
                    return;
                }

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (MeetingFingerGestureSuppressed())
                    {
                        return;
                    }

                    if (previous)
                    {
                        meet.GoToPreviousMeetingPage();
                    }
                    else
                    {
                        meet.GoToNextMeetingPage();
                    }
                }));
            });
        }

        /// <summary>
        /// A live eraser session or a live pen contact cancels a finger gesture so a draw/erase
        /// can never also switch pages.
        /// </summary>
        private bool MeetingFingerGestureSuppressed()
        {
            return System.Threading.Volatile.Read(in _hidEraserContactsLive) != 0 || !_hidWetLive.IsEmpty;
        }

        /// <summary>
        /// Feed a meeting pen contact to wet ink on the calling (HID background) thread.
        /// </summary>
        private bool TryFeedMeetingPenOnBackground(int deviceIndex, HidTouchPoint p, double canvasW, double canvasH)
        {
            var pt = MapHidPointToMainCanvas(deviceIndex, p, canvasW, canvasH);
            // Whether the contact is already live decides between Down and Move.
            var was = _hidWetLive.ContainsKey(p.ContactId);
            var phase = !p.IsPressed
                ? XsWetInkStylusPlugIn.ExternalPhase.Up
                : was ? XsWetInkStylusPlugIn.ExternalPhase.Move : XsWetInkStylusPlugIn.ExternalPhase.Down;
            if (!was)
            {
                // A lift for a contact that never started is reported as handled, so the caller
                // does not forward it to the UI thread.
                if (!p.IsPressed)
                {
                    return true;
                }

                // A new pen contact dismisses the meeting page preview.
                if (_meetingWindow is { } meet)
                {
                    // Queued at Background priority, so hiding the preview does not delay the
                    // wet-ink feed on this thread.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => meet.HidePagePreviewForPen()));
                }
            }
            // The feed result tells the caller whether to keep the contact for the UI thread.
            return TryFeedHidPenToWetInk(deviceIndex, p.ContactId, pt.X, pt.Y, phase, p.Pressure);
        }

        /// <summary>
        /// Meeting path: keep only the finger-sized contacts of the frame for the UI thread;
        /// no wet ink.
        /// </summary>
        private HidTouchFrame? MeetingFingerRemainder(HidTouchFrame frame)
        {
            var pts = frame.Points;
            if (pts == null || pts.Length == 0)
            {
                return null;
            }

            var count = Math.Min(frame.ActiveCount, pts.Length);
            if (count <= 0)
            {
                return null;
            }

            var keep = new List<HidTouchPoint>(count);
            for (var i = 0; i < count; i++)
            {
                var p = pts[i];
                if (!p.IsPressed)
                {
                    // Any lifted contact clears its ignored mark, whatever its size, so a contact
                    // that is reused starts fresh.
                    _hidIgnoredMeetingContacts.TryRemove(p.ContactId, out _);
                }

                // Only finger-sized contacts are kept; pen and eraser contacts are dropped and get
                // no wet ink on this path.
                if (IsMeetingHidKnuckleOrFinger(p.ContactSize))
                {
                    keep.Add(p);
                }
            }

            return keep.Count == 0 ? null : new HidTouchFrame(keep.ToArray(), keep.Count);
        }

        /// <summary>
        /// 带笔画的报告出现时，若 HID 录制页不是当前可见页，则切换到该页，确保笔画落在可见图层上。
        /// </summary>
        /// <returns>已切换且当前页即为录制页时返回 true。</returns>
        private bool EnsureHidRecordingPageVisibleForIncomingStroke()
        {
            // Returns false both when no switch is needed and when the switch did not land on the
            // recording page.
            if (!HidRecordingPageIsNotVisible())
            {
                return false;
            }

            var targetIndex = _hidActivePageIndex;
            SwitchToInkPage(targetIndex);

            return _inkPages.CurrentIndex == targetIndex;
        }

        /// <summary>
        /// 锁定的录制页与当前可见页是否不一致（不变更 UI）。
        /// </summary>
        private bool HidRecordingPageIsNotVisible()
        {
            // Without an interconnect layout there is no locked recording page, so no mismatch is
            // reported.
            if (!_hasHidInterconnectLayout)
            {
                return false;
            }

            var ptIdx = _hidActivePageIndex;
            // An out-of-range index is treated as visible rather than as a page to switch to.
            if (ptIdx < 0 || ptIdx >= _inkPages.Count)
            {
                return false;
            }

            return _inkPages.CurrentIndex != ptIdx;
        }

        /// <summary>
        /// 当前帧里是否存在一条<b>首次出现</b>的、处于按下状态的触点
        /// （跳过 snip-menu 抑制的接触）。
        /// </summary>
        private bool HidFrameHasNewPressedContact(HidTouchFrame frame, int pointCount)
        {
            // The caller must pass a pointCount no larger than frame.Points' length, because this
            // loop does not cap it.
            for (int i = 0; i < pointCount; i++)
            {
                var p = frame.Points[i];
                if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(p.ContactId))
                {
                    continue;
                }

                if (!p.IsPressed)
                {
                    continue;
                }

                // A contact already tracked by the UI path (_hidContacts) or by wet ink
                // (_hidWetLive) is not new.
                if (_hidContacts.Contains(p.ContactId))
                {
                    continue;
                }

                if (_hidWetLive.ContainsKey(p.ContactId))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// 当前帧里是否存在一条<b>首次出现</b>的、处于按下状态的细笔**或**橡皮接触。
        /// </summary>
        private bool HidFrameHasNewMeetingPenOrEraserContact(HidTouchFrame frame, int pointCount)
        {
            for (int i = 0; i < pointCount; i++)
            {
                var p = frame.Points[i];
                if (ToolbarPointerArbiter.IsSnipMenuInkSuppressContact(p.ContactId))
                {
                    continue;
                }

                if (!p.IsPressed)
                {
                    continue;
                }

                if (_hidContacts.Contains(p.ContactId))
                {
                    continue;
                }

                if (_hidWetLive.ContainsKey(p.ContactId))
                {
                    continue;
                }

                // Contacts already marked as ignored (fingers or noise) never count as new.
                if (_hidIgnoredMeetingContacts.ContainsKey(p.ContactId))
                {
                    continue;
                }

                // Only eraser-sized or fine-pen-sized contacts count; sizes that are neither, such
                // as fingers, are skipped.
                if (InkLargeAreaAutoEraserPolicy.HidContactQualifiesForAutoErase(
                        p.ContactSize,
                        _hidEraserSizeThreshold)
                    || IsMeetingHidFinePenDiameter(p.ContactSize))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
