/*
 * Lets a mouse drag, keep inside a band and re-lay-out groups of signature ink on the meeting
 * canvas, and refreshes the meeting status badges. A stroke belongs to a signature group when it
 * has the signature ink colour and carries a client id, and all strokes sharing that id move
 * together. A drag starts in TryBeginSignatureMouseDrag, advances in the preview mouse-move
 * handler and always finishes in EndSignatureMouseDrag, which either persists the page or, for a
 * press with no real movement, opens the delete menu. _signatureSlotsByClient holds one rectangle
 * per client, and drag, pull, reflow, rebuild and prune keep it in step with the ink. The badge
 * code listens to DeviceManager device-list changes, moves them onto the UI thread, redraws the
 * page, live-view and desktop-overlay badges, and resyncs the pen LED only when the verified
 * device count changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Share;
using WinForms = System.Windows.Forms;

namespace CalmeFen;

public partial class MeetingWindow : Window
{
    /// <summary>
    /// Returns true, marks the event handled and captures the mouse only when a left-button press
    /// lands inside the padded bounds of a signature group that has strokes.
    /// </summary>
    private bool TryBeginSignatureMouseDrag(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only one drag at a time, and none while the desktop overlay is active.
        if (_signatureDragActive || _meetingDesktopOverlay || MeetingInkCanvas == null)
            return false;
        // A non-null StylusDevice means the mouse event was promoted from pen or touch input, so
        // that input is left to normal inking.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.StylusDevice != null)
            return false;

        var canvasPos = e.GetPosition(MeetingInkCanvas);
        // The hit-test returns the topmost group under the point, so overlapping signatures
        // resolve to the last-drawn one.
        var clientId = HitTestSignatureClientAt(canvasPos);
        if (string.IsNullOrEmpty(clientId))
            return false;

        // The drag moves these same Stroke instances directly, so the list is captured once here
        // rather than looked up again on every move.
        var strokes = CollectSignatureStrokes(clientId);
        if (strokes.Count == 0)
            return false;

        // _signatureDragMoved stays false until the pointer leaves the click slop. A press and
        // release without leaving it is treated as a click, not a move.
        _signatureDragActive = true;
        _signatureDragMoved = false;
        _signatureDragClientId = clientId;
        _signatureDragStrokes = strokes;
        _signatureDragOrigin = canvasPos;
        _signatureDragLast = canvasPos;
        _signatureDragAccumX = 0;
        _signatureDragAccumY = 0;
        // Capture keeps move and up events arriving while the pointer is outside the canvas. A
        // failure to capture is ignored and the drag still runs.
        try { MeetingInkCanvas.CaptureMouse(); } catch (Exception) { }
        e.Handled = true;
        UpdateMouseCursorOverInkFromCurrentPosition();
        return true;
    }

    /// <summary>
    /// Each event moves the group by the clamped offset since the previous event. The clamped
    /// offsets also add up into the accumulators, which EndSignatureMouseDrag applies to the stored
    /// slot.
    /// </summary>
    private void OnSignaturePreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_signatureDragActive)
            return;

        // The button is no longer down, or pen input took over without an up event reaching this
        // handler, so the drag ends and the offset reached so far is kept.
        if (e.StylusDevice != null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            EndSignatureMouseDrag(commit: true);
            return;
        }
        // With no canvas or no strokes left to move, the drag ends without persisting.
        if (MeetingInkCanvas == null || _signatureDragStrokes == null || _signatureDragStrokes.Count == 0)
        {
            EndSignatureMouseDrag(commit: false);
            return;
        }

        var pos = e.GetPosition(MeetingInkCanvas);
        // The distance from the press point is compared squared, so no square root is needed. With
        // a slop of 4, a move of (3, 2) gives 9 + 4 = 13 ≤ 16 and still counts as a click.
        if (!_signatureDragMoved)
        {
            var totalDx = pos.X - _signatureDragOrigin.X;
            var totalDy = pos.Y - _signatureDragOrigin.Y;
            if (totalDx * totalDx + totalDy * totalDy <= SignatureClickSlopDip * SignatureClickSlopDip)
                return;
            _signatureDragMoved = true;
            // Once the press becomes a real drag, any delete menu opened for the group is hidden.
            HideSignatureDeleteMenu();
        }
        // The delta is measured from the previous event, not the origin. _signatureDragLast
        // advances before the region and clamp checks, so movement rejected by those checks is
        // dropped rather than replayed later.
        var dx = pos.X - _signatureDragLast.X;
        var dy = pos.Y - _signatureDragLast.Y;
        _signatureDragLast = pos;

        // Without a measurable region the event is swallowed and the group stays where it is.
        if (!TryGetSignatureMoveRegion(out var region))
        {
            e.Handled = true;
            return;
        }

        // Clamping may shrink either component. Zero on both axes means the group already sits
        // against the region edge in that direction.
        ClampSignatureDelta(_signatureDragStrokes, region, ref dx, ref dy);
        if (dx == 0 && dy == 0)
        {
            e.Handled = true;
            return;
        }

        // A default WPF Matrix is the identity, so Translate yields a pure offset. Passing false
        // to Transform leaves the stylus tip shape unchanged.
        var matrix = default(System.Windows.Media.Matrix);
        matrix.Translate(dx, dy);
        foreach (var stroke in _signatureDragStrokes)
            stroke.Transform(matrix, false);
        // Only the clamped offsets are summed, so the slot shift in EndSignatureMouseDrag matches
        // the distance the ink actually moved.
        _signatureDragAccumX += dx;
        _signatureDragAccumY += dy;
        e.Handled = true;
    }

    /// <summary>
    /// The region runs from just below the signature rule (rule top plus rule height plus gap) down
    /// to the bottom of the lowest slot row, and from SlotLeft to SlotRightLimit. These band values
    /// are in overlay coordinates and are translated into canvas coordinates.
    /// </summary>
    private bool TryGetSignatureMoveRegion(out System.Windows.Rect region)
    {
        region = System.Windows.Rect.Empty;
        if (MeetingInkCanvas == null || SignatureStageOverlay == null)
            return false;
        if (!TryMeasureSignatureBand(out var band))
            return false;

        var ruleBottom = band.RuleTop + SignatureRuleHeight + SignatureRuleGap;
        var slotBottom = band.BottomRowY + SignatureSlotHeight;
        try
        {
            var topLeft = SignatureStageOverlay.TranslatePoint(
                new System.Windows.Point(band.SlotLeft, ruleBottom), MeetingInkCanvas);
            var bottomRight = SignatureStageOverlay.TranslatePoint(
                new System.Windows.Point(band.SlotRightLimit, slotBottom), MeetingInkCanvas);
            // Min and Abs rebuild a normal rectangle even if the translation swaps the corners.
            var left = Math.Min(topLeft.X, bottomRight.X);
            var top = Math.Min(topLeft.Y, bottomRight.Y);
            region = new System.Windows.Rect(left, top, Math.Abs(bottomRight.X - topLeft.X), Math.Abs(bottomRight.Y - topLeft.Y));
            // A region 8 DIP or less on either side is reported as unavailable, even though region
            // is still filled in.
            return region.Width > 8 && region.Height > 8;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Changes dx and dy so that the union bounds of the whole group stay inside the region. A
    /// group with empty bounds, or bounds under half a DIP on either side, gets zero on both axes
    /// and never moves.
    /// </summary>
    private static void ClampSignatureDelta(
        IReadOnlyList<System.Windows.Ink.Stroke> strokes,
        System.Windows.Rect region,
        ref double dx,
        ref double dy)
    {
        var bounds = System.Windows.Rect.Empty;
        foreach (var stroke in strokes)
            bounds.Union(stroke.GetBounds());
        if (bounds.IsEmpty || bounds.Width < 0.5 || bounds.Height < 0.5)
        {
            dx = 0;
            dy = 0;
            return;
        }

        dx = ClampSignatureAxis(bounds.X, bounds.Width, region.Left, region.Right, dx);
        dy = ClampSignatureAxis(bounds.Y, bounds.Height, region.Top, region.Bottom, dy);
    }

    /// <summary>
    /// The allowed range for the group's new start is [regionStart, regionEnd - size], and the
    /// result is the clamped new start minus the old start. Example: region 0..100, size 30, origin
    /// 60, delta +20 gives 80, clamped to 70, so 10 is returned. A zero delta can still return a
    /// non-zero correction for a group already outside the region.
    /// </summary>
    private static double ClampSignatureAxis(
        double origin,
        double size,
        double regionStart,
        double regionEnd,
        double delta)
    {
        var minDelta = regionStart;
        var maxDelta = regionEnd - size;
        // When the group is larger than the region, for example size 120 in 0..100, the bounds
        // become [-20, 0]. The group's start then lands in that range and it overhangs the region
        // by the same amount.
        if (maxDelta < minDelta)
        {
            var swap = minDelta;
            minDelta = maxDelta;
            maxDelta = swap;
        }

        return Math.Clamp(origin + delta, minDelta, maxDelta) - origin;
    }

    /// <summary>
    /// Applies a zero requested delta to every signature group, so the clamp alone pushes any group
    /// lying outside the region back just inside it. The page is persisted once, only if something
    /// moved.
    /// </summary>
    private void PullSignaturesIntoRegion()
    {
        if (MeetingInkCanvas == null || !TryGetSignatureMoveRegion(out var region))
            return;

        var movedAny = false;
        foreach (var clientId in CollectSignatureClientOrder())
        {
            var strokes = CollectSignatureStrokes(clientId);
            var dx = 0.0;
            var dy = 0.0;
            ClampSignatureDelta(strokes, region, ref dx, ref dy);
            if (dx == 0 && dy == 0)
                continue;

            var matrix = default(System.Windows.Media.Matrix);
            matrix.Translate(dx, dy);
            foreach (var stroke in strokes)
                stroke.Transform(matrix, false);

            // Only clients that already have a slot entry get their rectangle shifted. Other
            // clients only have their ink moved.
            if (_signatureSlotsByClient.TryGetValue(clientId, out var slot))
                _signatureSlotsByClient[clientId] = new System.Windows.Rect(slot.X + dx, slot.Y + dy, slot.Width, slot.Height);
            movedAny = true;
        }

        if (movedAny)
            PersistCurrentMeetingPage(true);
    }

    /// <summary>
    /// Only the left-button, non-stylus release of an active drag ends it here, and it always
    /// commits.
    /// </summary>
    private void OnSignaturePreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_signatureDragActive || e.ChangedButton != System.Windows.Input.MouseButton.Left || e.StylusDevice != null)
            return;
        EndSignatureMouseDrag(commit: true);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture while dragging commits the offset reached so far.
    /// </summary>
    private void OnSignatureLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_signatureDragActive)
            return;
        EndSignatureMouseDrag(commit: true);
    }

    /// <summary>
    /// All drag fields are copied and cleared before capture is released. Releasing capture raises
    /// LostMouseCapture, which re-enters through OnSignatureLostMouseCapture and must then return
    /// at the guard above instead of ending the drag a second time.
    /// </summary>
    private void EndSignatureMouseDrag(bool commit)
    {
        if (!_signatureDragActive)
            return;

        var wasMoved = _signatureDragMoved;
        var clientId = _signatureDragClientId;
        var accumX = _signatureDragAccumX;
        var accumY = _signatureDragAccumY;
        _signatureDragActive = false;
        _signatureDragMoved = false;
        _signatureDragClientId = null;
        _signatureDragStrokes = null;
        _signatureDragAccumX = 0;
        _signatureDragAccumY = 0;

        if (MeetingInkCanvas != null && MeetingInkCanvas.IsMouseCaptured)
        {
            try { MeetingInkCanvas.ReleaseMouseCapture(); } catch (Exception) { }
        }

        // The slot rectangle shifts by the total clamped offset only after a real drag that moved
        // something, and only for a client that has a slot.
        if (wasMoved && !string.IsNullOrEmpty(clientId) && (accumX != 0 || accumY != 0)
            && _signatureSlotsByClient.TryGetValue(clientId, out var slot))
        {
            _signatureSlotsByClient[clientId] = new System.Windows.Rect(slot.X + accumX, slot.Y + accumY, slot.Width, slot.Height);
        }

        // A press that never left the slop opens the delete menu for that client, whether or not
        // commit is set. A drag ended with commit false leaves the ink moved but does not persist
        // it here.
        if (commit && wasMoved)
            PersistCurrentMeetingPage(true);
        else if (!wasMoved && !string.IsNullOrEmpty(clientId))
            ShowSignatureDeleteMenu(clientId);

        UpdateMouseCursorOverInkFromCurrentPosition();
    }

    /// <summary>
    /// Builds union bounds per client and records clients in the order of their last stroke in the
    /// collection. It then tests the clients from the end backwards, each with bounds inflated by
    /// SignatureHitPad. Example: strokes A, B, A give the order B, A, so A is tested first and wins
    /// where the two overlap.
    /// </summary>
    private string? HitTestSignatureClientAt(System.Windows.Point canvasPos)
    {
        if (MeetingInkCanvas == null)
            return null;

        var boundsByClient = new Dictionary<string, System.Windows.Rect>(StringComparer.Ordinal);
        var clientOrder = new List<string>();
        foreach (var stroke in MeetingInkCanvas.Strokes)
        {
            var clientId = TryGetSignatureClientId(stroke);
            if (clientId == null)
                continue;
            var bounds = stroke.GetBounds();
            // Rect is a struct, so Union changes only the local copy and the result has to be
            // written back into the dictionary.
            if (boundsByClient.TryGetValue(clientId, out var existing))
            {
                existing.Union(bounds);
                boundsByClient[clientId] = existing;
            }
            else
            {
                boundsByClient[clientId] = bounds;
            }
            // Remove then Add moves an already-seen client to the end, which keeps the order set
            // by each client's last stroke.
            clientOrder.Remove(clientId);
            clientOrder.Add(clientId);
        }

        for (var i = clientOrder.Count - 1; i >= 0; i--)
        {
            var clientId = clientOrder[i];
            var bounds = boundsByClient[clientId];
            bounds.Inflate(SignatureHitPad, SignatureHitPad);
            if (bounds.Contains(canvasPos))
                return clientId;
        }

        return null;
    }

    private List<System.Windows.Ink.Stroke> CollectSignatureStrokes(string clientId)
    {
        if (MeetingInkCanvas == null)
            return new List<System.Windows.Ink.Stroke>();
        return CollectSignatureStrokes(MeetingInkCanvas.Strokes, clientId);
    }

    /// <summary>
    /// Keeps the collection's order and includes every stroke for which StrokeHasClient matches.
    /// </summary>
    private static List<System.Windows.Ink.Stroke> CollectSignatureStrokes(
        IEnumerable<System.Windows.Ink.Stroke> strokes,
        string clientId)
    {
        var result = new List<System.Windows.Ink.Stroke>();
        foreach (var stroke in strokes)
        {
            if (StrokeHasClient(stroke, clientId))
                result.Add(stroke);
        }

        return result;
    }

    private static bool IsSignatureInkColor(System.Windows.Media.Color color)
    {
        return InkPenDrawingAttributes.RgbEquals(color, SignatureInkColor);
    }

    /// <summary>
    /// Strokes in any other colour are never signature strokes, whatever data they carry.
    /// </summary>
    private static string? TryGetSignatureClientId(System.Windows.Ink.Stroke stroke)
    {
        if (!IsSignatureInkColor(stroke.DrawingAttributes.Color))
            return null;
        return XsboardStrokeSerializer.GetSignatureClientId(stroke);
    }

    private List<string> CollectSignatureClientOrder()
    {
        if (MeetingInkCanvas == null)
            return new List<string>();
        return CollectSignatureClientOrder(MeetingInkCanvas.Strokes);
    }

    /// <summary>
    /// Gives distinct client ids in order of first appearance. This is the order reflow uses to
    /// assign slots.
    /// </summary>
    private static List<string> CollectSignatureClientOrder(IEnumerable<System.Windows.Ink.Stroke> strokes)
    {
        var order = new List<string>();
        foreach (var stroke in strokes)
        {
            var cid = TryGetSignatureClientId(stroke);
            if (cid != null && !order.Contains(cid))
                order.Add(cid);
        }
        return order;
    }

    /// <summary>
    /// Returns the indices of pages with at least one stroke for the client, stopping at the first
    /// match on each page. At least page 0 is scanned even when the page list is empty.
    /// </summary>
    private List<int> FindPagesWithSignatureClient(string clientId)
    {
        var pages = new List<int>();
        if (string.IsNullOrEmpty(clientId))
            return pages;
        var pageCount = Math.Max(1, _meetingPages.Count);
        for (var p = 0; p < pageCount; p++)
        {
            foreach (var stroke in _meetingPages.StrokesOn(p))
            {
                if (StrokeHasClient(stroke, clientId))
                {
                    pages.Add(p);
                    break;
                }
            }
        }
        return pages;
    }

    /// <summary>
    /// The current page is reflowed through the live canvas path, which may persist. Other pages
    /// are reflowed directly on their stored strokes without persisting here. Out-of-range indices
    /// are skipped.
    /// </summary>
    private void ReflowSignaturePages(IReadOnlyList<int> pages)
    {
        var current = _meetingPages.CurrentIndex;
        foreach (var pageIndex in pages)
        {
            if (pageIndex < 0 || pageIndex >= _meetingPages.Count)
                continue;
            if (pageIndex == current)
                ReflowCenteredSignatures();
            else
                ReflowSignatureGroups(_meetingPages.StrokesOn(pageIndex));
        }
    }

    /// <summary>
    /// Does nothing during a drag, so a group being dragged is not pulled away from the pointer.
    /// </summary>
    private void ReflowCenteredSignatures()
    {
        if (_signatureDragActive || MeetingInkCanvas == null)
            return;
        // With no signatures there is nothing pending, so the flag is cleared.
        if (CollectSignatureClientOrder().Count == 0)
        {
            _signatureRowNeedsReflow = false;
            return;
        }
        // If the band cannot be measured yet, the reflow is marked pending in
        // _signatureRowNeedsReflow instead of being done.
        if (!TryMeasureSignatureBand(out _))
        {
            _signatureRowNeedsReflow = true;
            return;
        }

        if (ReflowSignatureGroups(MeetingInkCanvas.Strokes))
            PersistCurrentMeetingPage(true);
        _signatureRowNeedsReflow = false;
    }

    /// <summary>
    /// Assigns slots by first-appearance order and records each slot for its client, even when that
    /// client's ink is already in place. Returns true only if some ink actually moved.
    /// </summary>
    private bool ReflowSignatureGroups(IEnumerable<System.Windows.Ink.Stroke> strokes)
    {
        var order = CollectSignatureClientOrder(strokes);
        if (order.Count == 0)
            return false;
        if (!TryMeasureSignatureBand(out _))
            return false;

        // The strokes are copied once because they are scanned again for every client.
        var allStrokes = new List<System.Windows.Ink.Stroke>(strokes);
        var slots = BuildCenteredSignatureSlots(order.Count);
        var changed = false;
        for (var i = 0; i < order.Count && i < slots.Count; i++)
        {
            var clientId = order[i];
            _signatureSlotsByClient[clientId] = slots[i];
            var group = CollectSignatureStrokes(allStrokes, clientId);
            changed |= MoveSignatureGroupToSlot(group, slots[i]);
        }
        return changed;
    }

    /// <summary>
    /// Example with 5 clients and 3 columns: rowCount = 2 and topLineY = bottomRowY - 84. The
    /// first, upper row gets 3 slots and the row at bottomRowY gets the remaining 2, each row
    /// centered on the rule.
    /// </summary>
    private List<System.Windows.Rect> BuildCenteredSignatureSlots(int count)
    {
        var slots = new List<System.Windows.Rect>(Math.Max(0, count));
        if (count <= 0)
            return slots;

        var (canvasW, canvasH) = GetMeetingCanvasSize();
        if (!TryMeasureSignatureBand(out var band))
        {
            var fallback = FallbackSignatureSlot(canvasW, canvasH);
            for (var i = 0; i < count; i++)
                slots.Add(fallback);
            return slots;
        }

        var slotLeft = band.SlotLeft;
        var slotRightLimit = band.SlotRightLimit;
        var bottomRowY = band.BottomRowY;
        var ruleCenterX = band.RuleLeft + band.RuleWidth * 0.5;
        // Band values are in overlay coordinates. If the translation throws, the overlay values
        // are used unchanged.
        if (MeetingInkCanvas != null && SignatureStageOverlay != null)
        {
            try
            {
                var leftCanvas = SignatureStageOverlay.TranslatePoint(
                    new System.Windows.Point(slotLeft, bottomRowY), MeetingInkCanvas);
                var rightCanvas = SignatureStageOverlay.TranslatePoint(
                    new System.Windows.Point(slotRightLimit, bottomRowY), MeetingInkCanvas);
                var centerCanvas = SignatureStageOverlay.TranslatePoint(
                    new System.Windows.Point(ruleCenterX, bottomRowY), MeetingInkCanvas);
                slotLeft = leftCanvas.X;
                slotRightLimit = rightCanvas.X;
                bottomRowY = leftCanvas.Y;
                ruleCenterX = centerCanvas.X;
            }
            catch (Exception)
            {
            }
        }

        // Both axes are a balanced, centered grid: `columns` slots per line and as
        // many lines as the clients need, stacking upward from the bottom rule.
        var columns = Math.Max(1, band.Columns);
        const double slotPitchX = 232.0;
        const double slotPitchY = 84.0;
        var rowCount = Math.Max(1, (int)Math.Ceiling(count / (double)columns));
        // At most 8 rows are built. Clients beyond 8 × columns are handled by the padding loop at
        // the end.
        if (rowCount > 8)
            rowCount = 8;

        // 모든 줄의 아래변을 같은 기준선에 맞춘다 — 위로 쌓이되 아래변은 항상 같은 곳.
        var topLineY = bottomRowY - (rowCount - 1) * slotPitchY;
        // Raising topLineY to the margin moves every row down with it, so the bottom row can then
        // lie below bottomRowY.
        if (topLineY < SignatureSlotMargin)
            topLineY = SignatureSlotMargin;

        var placed = 0;
        for (var row = 0; row < rowCount && placed < count; row++)
        {
            // Each row is centered on the rule's midpoint, then pushed right to slotLeft or left
            // to slotRightLimit - rowWidth. When the row is wider than the band, slotLeft wins.
            var inRow = Math.Min(columns, count - placed);
            var rowWidth = inRow * SignatureSlotWidth + Math.Max(0, inRow - 1) * SignatureSlotGap;
            var rowLeft = ruleCenterX - rowWidth * 0.5;
            var rowRightLimit = slotRightLimit - rowWidth;
            if (rowLeft < slotLeft)
                rowLeft = slotLeft;
            if (rowLeft > rowRightLimit)
                rowLeft = Math.Max(slotLeft, rowRightLimit);
            for (var col = 0; col < inRow; col++)
            {
                var x = rowLeft + col * slotPitchX;
                var y = topLineY + row * slotPitchY;
                slots.Add(new System.Windows.Rect(x, y, SignatureSlotWidth, SignatureSlotHeight));
                placed++;
            }
        }
        // Any clients left over get a copy of the last slot, or the fallback slot if none was
        // built, so the result always has count entries.
        while (slots.Count < count)
            slots.Add(slots.Count > 0 ? slots[^1] : FallbackSignatureSlot(canvasW, canvasH));
        return slots;
    }

    /// <summary>
    /// Centers the group's union bounds inside the slot. Degenerate bounds, or an offset under half
    /// a DIP on both axes, leave the strokes alone and return false.
    /// </summary>
    private static bool MoveSignatureGroupToSlot(List<System.Windows.Ink.Stroke> group, System.Windows.Rect slot)
    {
        if (group.Count == 0)
            return false;

        var bounds = System.Windows.Rect.Empty;
        foreach (var stroke in group)
            bounds.Union(stroke.GetBounds());
        if (bounds.IsEmpty || bounds.Width < 0.5 || bounds.Height < 0.5)
            return false;

        var targetX = slot.X + (slot.Width - bounds.Width) * 0.5;
        var targetY = slot.Y + (slot.Height - bounds.Height) * 0.5;
        var dx = targetX - bounds.X;
        var dy = targetY - bounds.Y;
        if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5)
            return false;

        var matrix = default(System.Windows.Media.Matrix);
        matrix.Translate(dx, dy);
        foreach (var stroke in group)
            stroke.Transform(matrix, false);
        return true;
    }

    /// <summary>
    /// Centers the slot horizontally and places its bottom 122 DIP above the canvas bottom. Both
    /// coordinates are kept at or above SignatureSlotMargin, and the right edge is pulled back
    /// inside the margin when the canvas is narrow.
    /// </summary>
    private static System.Windows.Rect FallbackSignatureSlot(double canvasW, double canvasH)
    {
        var slotX = Math.Max(SignatureSlotMargin, (canvasW - SignatureSlotWidth) * 0.5);
        var slotY = Math.Max(SignatureSlotMargin, canvasH - 110.0 - 12.0 - SignatureSlotHeight);
        if (slotX + SignatureSlotWidth > canvasW - SignatureSlotMargin)
            slotX = Math.Max(SignatureSlotMargin, canvasW - SignatureSlotMargin - SignatureSlotWidth);
        return new System.Windows.Rect(slotX, slotY, SignatureSlotWidth, SignatureSlotHeight);
    }

    /// <summary>
    /// Scales all source strokes uniformly by their shared point bounds so they fit the slot minus
    /// the pad, centered. Example: a 400×100 source into an available 200×80 area gives scale
    /// min(0.5, 0.8) = 0.5, so it becomes 200×50 with 15 spare above and below.
    /// </summary>
    private static List<StylusPointCollection> MapSignatureStrokesToSlot(
        IReadOnlyList<SignatureInkStroke> source,
        System.Windows.Rect slot)
    {
        var mapped = new List<StylusPointCollection>(source.Count);
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var stroke in source)
        {
            foreach (var pt in stroke.Points)
            {
                minX = Math.Min(minX, pt.X);
                minY = Math.Min(minY, pt.Y);
                maxX = Math.Max(maxX, pt.X);
                maxY = Math.Max(maxY, pt.Y);
            }
        }
        // Infinite bounds mean no points at all, so an empty list is returned.
        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
            return mapped;

        // Widths and heights are at least 1, so a straight horizontal or vertical line does not
        // divide by zero.
        var sourceW = Math.Max(1.0, maxX - minX);
        var sourceH = Math.Max(1.0, maxY - minY);
        const double pad = SignatureSlotMargin;
        var availW = Math.Max(1.0, slot.Width - pad);
        var availH = Math.Max(1.0, slot.Height - pad);
        var scale = Math.Min(availW / sourceW, availH / sourceH);
        var scaledW = sourceW * scale;
        var scaledH = sourceH * scale;
        var originX = slot.X + 8.0 + (availW - scaledW) * 0.5;
        var originY = slot.Y + 8.0 + (availH - scaledH) * 0.5;

        foreach (var stroke in source)
        {
            // Strokes with fewer than two points are skipped, but their points still count toward
            // the bounds used for scaling.
            if (stroke.Points.Count < 2)
                continue;
            var sp = new StylusPointCollection(stroke.Points.Count);
            foreach (var pt in stroke.Points)
                sp.Add(new StylusPoint(originX + (pt.X - minX) * scale, originY + (pt.Y - minY) * scale));
            mapped.Add(sp);
        }
        return mapped;
    }

    /// <summary>
    /// Drops slot entries for clients that no longer have signature ink on any page.
    /// </summary>
    private void ResetSignatureSerialOn(int pageIndex)
    {
        PruneSignatureSlotsWithoutInk();
    }

    /// <summary>
    /// Clears every slot entry, so later reflow or rebuild starts from an empty map.
    /// </summary>
    private void ResetAllSignatureSerials()
    {
        _signatureSlotsByClient.Clear();
    }

    /// <summary>
    /// Sets each client's slot to the union bounds of its signature ink across all stored pages.
    /// This reads stored page strokes, not the live canvas.
    /// </summary>
    private void RebuildSignatureSlotsFromInk()
    {
        _signatureSlotsByClient.Clear();
        var pageCount = Math.Max(1, _meetingPages.Count);
        for (var p = 0; p < pageCount; p++)
        {
            foreach (var stroke in _meetingPages.StrokesOn(p))
            {
                var clientId = TryGetSignatureClientId(stroke);
                if (clientId == null)
                    continue;
                var bounds = stroke.GetBounds();
                if (_signatureSlotsByClient.TryGetValue(clientId, out var existing))
                {
                    existing.Union(bounds);
                    _signatureSlotsByClient[clientId] = existing;
                }
                else
                {
                    _signatureSlotsByClient[clientId] = bounds;
                }
            }
        }
    }

    private void RemoveSignatureSerialAt(int index)
    {
        PruneSignatureSlotsWithoutInk();
    }

    /// <summary>
    /// Collects every client id still present and removes slot entries for all other clients. For
    /// the current page it reads the live canvas, and for the other pages their stored strokes.
    /// </summary>
    private void PruneSignatureSlotsWithoutInk()
    {
        if (_signatureSlotsByClient.Count == 0)
            return;

        var present = new HashSet<string>(StringComparer.Ordinal);
        var pageCount = Math.Max(1, _meetingPages.Count);
        // The clamp keeps the current-page check valid even when CurrentIndex is outside the page
        // range.
        var current = Math.Clamp(_meetingPages.CurrentIndex, 0, pageCount - 1);
        for (var p = 0; p < pageCount; p++)
        {
            if (p == current && MeetingInkCanvas != null)
            {
                foreach (var stroke in MeetingInkCanvas.Strokes)
                {
                    var cid = TryGetSignatureClientId(stroke);
                    if (cid != null)
                        present.Add(cid);
                }
                continue;
            }

            foreach (var stroke in _meetingPages.StrokesOn(p))
            {
                var cid = TryGetSignatureClientId(stroke);
                if (cid != null)
                    present.Add(cid);
            }
        }

        // Keys are gathered first because a Dictionary cannot be changed while its keys are being
        // enumerated.
        var stale = new List<string>();
        foreach (var key in _signatureSlotsByClient.Keys)
        {
            if (!present.Contains(key))
                stale.Add(key);
        }
        foreach (var key in stale)
            _signatureSlotsByClient.Remove(key);
    }

    /// <summary>
    /// _statusBadgeHooked guards against subscribing twice. After hooking, the badge and
    /// verified-dependent UI are refreshed, and the LED sync runs with "meeting-open", which is not
    /// a filtered reason.
    /// </summary>
    private void WireMeetingStatusBadge()
    {
        if (_statusBadgeHooked)
            return;
        DeviceManager.Instance.DeviceListChanged += OnMeetingStatusBadgeDeviceListChanged;
        _statusBadgeHooked = true;
        UpdateMeetingStatusBadge();
        UpdateVerifiedDependentUI();
        MaybeSyncMeetingPenLedOnDeviceListChanged("meeting-open");
    }

    private void UnwireMeetingStatusBadge()
    {
        if (!_statusBadgeHooked)
            return;
        // Unsubscribes the same handler and clears the flag, so a later WireMeetingStatusBadge can
        // hook again.
        DeviceManager.Instance.DeviceListChanged -= OnMeetingStatusBadgeDeviceListChanged;
        _statusBadgeHooked = false;
    }

    private void OnMeetingStatusBadgeDeviceListChanged(string reason)
    {
        // Events are ignored until _penLedFollowArmed is set, so the badge and LED do not follow
        // device changes before then.
        if (!_penLedFollowArmed)
            return;
        if (!Dispatcher.CheckAccess())
        {
            // Events from other threads are re-posted to the dispatcher, where this method runs
            // again and rechecks the armed flag.
            _ = Dispatcher.BeginInvoke(new Action(() => OnMeetingStatusBadgeDeviceListChanged(reason)));
            return;
        }

        UpdateMeetingStatusBadge();
        UpdateVerifiedDependentUI();
        MaybeSyncMeetingPenLedOnDeviceListChanged(reason);
    }

    /// <summary>
    /// 검증된 보드 수가 바뀔 때만 펜 LED 를 보드에 (재)동기화한다.
    /// 주기 RSSI 갱신은 동기화 근거가 아니다.
    /// </summary>
    private void MaybeSyncMeetingPenLedOnDeviceListChanged(string reason)
    {
        // Periodic signal-strength updates never change the verified count, so they skip the LED
        // sync entirely.
        if (string.Equals(reason, "BLE link quality periodic", StringComparison.Ordinal)
            || string.Equals(reason, "WiFiRssi", StringComparison.Ordinal))
            return;

        var verifiedCount = DeviceManager.Instance.VerifiedDeviceCount;
        // Resetting to 0 when no device is verified makes the next verified device trigger a push.
        // Example: 0→1 pushes, 1→1 does nothing, 1→2 pushes, 2→0 resets.
        if (verifiedCount <= 0)
        {
            _meetingPenLedSyncedVerified = 0;
            return;
        }
        if (verifiedCount == _meetingPenLedSyncedVerified)
            return;

        _meetingPenLedSyncedVerified = verifiedCount;
        PushMeetingPenLedToBoard();
    }

    /// <summary>
    /// Priority: post-meeting edit first, then a verified pen assigned to a board position,
    /// otherwise page preview. Every state shows the page fraction, and the live-view and
    /// desktop-overlay badges are then refreshed too.
    /// </summary>
    internal void UpdateMeetingStatusBadge()
    {
        if (StatusBadge == null)
            return;
        // A null list, from a failed lookup, counts as no pen assigned.
        var connected = TryGetMeetingConnectedDevices();
        // Pen status follows the collaborative board assignment of verified devices.
        var penAssigned = connected != null && connected.Count > 0
            && connected.Any(IsMeetingProjectionAssigned);
        var editBadge = _postMeetingEditActive;
        var isWifi = false;
        int? rssi = null;
        // Radio icons show whenever a verified wireless pen link is up.
        var showWirelessRssi = penAssigned
            && connected != null
            && TryGetMeetingWirelessRssi(connected, out isWifi, out rssi);
        if (editBadge)
        {
            StatusBadge.Apply(
                visible: true,
                text: Localizer.GetString("meeting.status.post_edit"),
                showSignalBars: false,
                isWifi: false,
                rssiDbm: null,
                miniKind: "pen",
                trailingSpaceSmallText: FormatPageFraction());
        }
        else if (penAssigned)
        {
            StatusBadge.Apply(
                visible: true,
                text: FormatRecordingStatusText(),
                showSignalBars: showWirelessRssi,
                isWifi: isWifi,
                rssiDbm: rssi,
                miniKind: "pen",
                trailingSpaceSmallText: FormatPageFraction());
        }
        else
        {
            StatusBadge.Apply(
                visible: true,
                text: FormatPagePlaceText(),
                showSignalBars: false,
                isWifi: false,
                rssiDbm: null,
                miniKind: "pagePreview",
                trailingSpaceSmallText: FormatPageFraction());
        }

        // Mirror the page status to the full-screen desktop overlay badge.
        ApplyLiveMeetingBadge();
        // The overlay's status badge is visible only in desktop overlay mode with an assigned pen.
        _desktopOverlayWindow?.ApplyStatusBadge(
            _meetingDesktopOverlay && penAssigned,
            Localizer.GetString("meeting.status.desktop"),
            showWirelessRssi,
            isWifi,
            rssi);
        _desktopOverlayWindow?.ApplyLiveMeetingBadge(
            IsLiveViewActive,
            FormatLiveMeetingBadgeText());
    }

    private void ApplyLiveMeetingBadge()
    {
        if (_liveViewCountLabel != null)
            _liveViewCountLabel.Text = FormatLiveViewerStatusText();

        LiveMeetingBadge?.Apply(
            visible: IsLiveViewActive,
            text: FormatLiveMeetingBadgeText(),
            showSignalBars: false,
            isWifi: false,
            rssiDbm: null,
            // Always the tablet-and-laptop icon.
            miniKind: "tabletLaptop",
            trailingSpaceSmallText: null);
    }

    private string FormatRecordingStatusText()
    {
        return Localizer.GetString("meeting.status.recording") + " · " + FormatPagePlaceText();
    }

    /// <summary>
    /// Picks one of two localized texts, depending on whether a frozen page is being viewed.
    /// </summary>
    private string FormatPagePlaceText()
    {
        return IsViewingFrozenMeetingPage
            ? Localizer.GetString("meeting.pen.to_live")
            : Localizer.GetString("meeting.page.live");
    }

    /// <summary>
    /// Shows a 1-based position that is always within range. Example: Count 0 gives total 1 and
    /// "[1/1]", and an index of 4 with 3 pages clamps to "[3/3]".
    /// </summary>
    private string FormatPageFraction()
    {
        var total = Math.Max(1, _meetingPages.Count);
        var current = Math.Clamp(_meetingPages.CurrentIndex + 1, 1, total);
        return $"[{current}/{total}]";
    }

    private string FormatLiveMeetingBadgeText()
    {
        return string.Format(
            Localizer.GetString("meeting.status.live_count"),
            _liveViewViewerCount);
    }

    /// <summary>
    /// Zero or a negative count uses the "none" text, exactly 1 the singular text, and anything
    /// higher the plural text with the count filled in.
    /// </summary>
    private string FormatLiveViewerStatusText()
    {
        if (_liveViewViewerCount <= 0)
            return Localizer.GetString("meeting.live.viewers_none");

        var key = _liveViewViewerCount == 1 ? "meeting.live.viewers_one" : "meeting.live.viewers_many";
        return string.Format(Localizer.GetString(key), _liveViewViewerCount);
    }

    /// <summary>
    /// A device counts only if it is connected, not suppressed as a USB duplicate, explicitly
    /// hardware-verified (a null value fails), and assigned a board position other than None.
    /// </summary>
    private static bool IsMeetingProjectionAssigned(HidDeviceInfo d)
    {
        if (!d.IsConnected || d.SuppressTouchAsUsbDuplicate || d.HardwareVerified != true)
            return false;
        return (d.CollaborativeInfo?.BoardPosition ?? BoardPosition.None) != BoardPosition.None;
    }

    private static List<HidDeviceInfo>? TryGetMeetingConnectedDevices()
    {
        // Any exception from the device manager becomes null, so badge updates never throw here.
        try { return DeviceManager.Instance.GetConnectedDeviceList(); }
        catch { return null; }
    }

    private static bool TryGetMeetingWirelessRssi(
        IReadOnlyList<HidDeviceInfo> list,
        out bool isWifi,
        out int? rssiDbm)
    {
        isWifi = false;
        rssiDbm = null;
        // BLE is checked before Wi-Fi, so a verified BLE link wins when both exist. The first
        // match is used and true is returned as soon as one is found, with whatever RSSI that
        // device reports.
        var ble = list.FirstOrDefault(d =>
            BleXsGattConstants.IsBleDevicePath(d.DevicePath) && d.IsConnected
            && d.HardwareVerified == true && !d.SuppressTouchAsUsbDuplicate);
        if (ble != null)
        {
            rssiDbm = ble.BleRssiDbm;
            return true;
        }
        var wifi = list.FirstOrDefault(d =>
            WifiDeviceManager.IsWifiDevicePath(d.DevicePath) && d.IsConnected
            && d.HardwareVerified == true && !d.SuppressTouchAsUsbDuplicate);
        if (wifi != null)
        {
            isWifi = true;
            rssiDbm = wifi.WifiRssiDbm;
            return true;
        }
        return false;
    }

}
