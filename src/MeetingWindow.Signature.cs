/*
 * Receives remote signatures for the meeting window and draws them as ink on a signing page. It
 * lays out the divider rule, the slot rows and the QR margin, and keeps each page's projected size
 * in step with that layout. Requests from the signature host are queued to the dispatcher, then
 * placed into per-client slots or removed on revoke. UpdateSignatureStage is the central refresh:
 * it decides QR and rule visibility, measures the band, reflows signatures, and ends in
 * SyncMeetingProjection. SyncMeetingProjection remaps ink whenever the stored size for the current
 * page index differs from the new projection. Shared state includes _signaturePageIndex,
 * _signatureQrShowing, _signatureSlotsByClient, _pageProjection and the _projectionSyncing
 * re-entry flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using CalmeFen.Ink;
using CalmeFen.Share;

namespace CalmeFen;

public partial class MeetingWindow
{
    /// <summary>
    /// Stores the host and subscribes to its requests; only a WanSignatureHost also gets its
    /// session-end event wired, so other host types never stop the session this way.
    /// </summary>
    private void AttachSignatureHost(ISignatureInkHost host)
    {
        _signatureHost = host;
        host.SignatureRequestReceived += OnSignatureRequestReceived;

        if (host is WanSignatureHost wan)
            wan.SessionEnded += OnWanSignatureSessionEnded;
    }

    /// <summary>
    /// BeginInvoke queues StopSignatureHost on the window's dispatcher, so it runs on the UI thread
    /// whichever thread raised the event, and only after this handler has returned.
    /// </summary>
    private void OnWanSignatureSessionEnded()
    {
        // Signer page disconnected — stop the session.
        Dispatcher
            .BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(StopSignatureHost)
            );
    }

    private void OnSignatureRequestReceived(SignatureInkRequest request)
    {
        // Every stroke tag and slot is keyed by ClientId, so a request without one cannot be
        // applied or revoked.
        if (request == null || string.IsNullOrEmpty(request.ClientId))
            return;

        try
        {
            // The queued work and the queuing itself each log their own exceptions, so a failure
            // never propagates back into the host's event.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    try
                    {
                        // A hidden window or an absent canvas drops the request outright; it is
                        // not retried later.
                        if (!IsVisible || MeetingInkCanvas == null)
                            return;

                        if (request.Revoke)
                        {
                            // The drag is cancelled without committing, and the live page is
                            // persisted so the stored pages match the canvas before they are
                            // scanned.
                            EndSignatureMouseDrag(commit: false);
                            PersistCurrentMeetingPage(true);

                            // Capture the affected pages before the client's ink is removed.
                            var affectedPages = FindPagesWithSignatureClient(request.ClientId);
                            // Reflow and stage refresh run only when some stroke was actually
                            // removed; revoking an unknown client changes nothing.
                            if (RemoveSignatureInkForClient(request.ClientId))
                            {
                                ReflowSignaturePages(affectedPages);
                                UpdateSignatureStage();
                            }
                            return;
                        }

                        if (request.Strokes == null || request.Strokes.Count == 0)
                            return;

                        // Any drag in progress is cancelled before new ink lands, because placing
                        // the ink reflows the slots.
                        EndSignatureMouseDrag(commit: false);
                        // The toast shows only for a client's first submission, because the apply
                        // method returns false when it replaced existing ink from the same client.
                        if (ApplySignatureInkToLivePage(request.ClientId, request.Strokes))
                            NotifySignatureReceived();
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException("Sign: apply/revoke", ex);
                    }
                }));
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Sign: dispatch SignatureRequestReceived", ex);
        }
    }

    private void NotifySignatureReceived() => ShowSignatureReceivedToast();

    private string GetSignModeTitle() =>
        Localizer.GetString(_shareMode == ShareMode.Lan ? "sign.title_lan" : "sign.title_internet");

    /// <summary>
    /// Appends the page language as a query parameter unless "lang=" already appears anywhere in
    /// the URL, case-insensitively. For example "/sign" becomes "/sign?lang=xx", while "/sign?a=1"
    /// becomes "/sign?a=1&amp;lang=xx". Null or empty input is returned unchanged.
    /// </summary>
    private static string WithSignPageLang(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (url.Contains("lang=", StringComparison.OrdinalIgnoreCase)) return url;
        var lang = Localizer.PageLanguageCode;
        var sep = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return url + sep + "lang=" + lang;
    }

    private void ShowSignatureQrBadge(string signUrl)
    {
        if (SignatureQrCard == null)
            return;

        // The QR encodes the language-tagged URL, not the raw one, and the icon is composed over
        // its centre afterwards.
        var png = ShareQrHelper.GenerateQrPngBytes(WithSignPageLang(signUrl), 10);
        var qr = ShareQrHelper.ComposeQrWithCenterIcon(png);
        SignatureQrCard.QrSource = qr;
        SignatureQrCard.Caption = Localizer.GetString("sign.qr_caption");
        SignatureQrCard.ModeText = GetSignModeTitle();
        // The flag must be set before UpdateSignatureStage, since that method shows the card only
        // when this flag, an active session and the signing page all agree.
        _signatureQrShowing = true;
        if (SignatureQrCard != null) SignatureQrCard.Visibility = Visibility.Visible;
        UpdateSignatureStage();
        UpdateVerifiedDependentUI();
    }

    private void OnSignatureQrCloseClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Closing the badge stops the whole signature host, not just the card.
        StopSignatureHost();
    }

    private void ShowSignatureReceivedToast()
    {
        if (SignatureToast == null)
            return;

        if (SignatureToastText != null)
            SignatureToastText.Text = Localizer.GetString("sign.toast_received");

        SignatureToast.Visibility = Visibility.Visible;

        // The timer is created once and reused. Removing the Tick handler before adding it keeps
        // exactly one subscription, and Stop followed by Start restarts the 4-second countdown, so
        // each new signature keeps the toast up 4 s from now.
        if (_signatureToastTimer == null)
        {
            _signatureToastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
        }

        _signatureToastTimer.Tick -= OnSignatureToastTick;
        _signatureToastTimer.Tick += OnSignatureToastTick;
        _signatureToastTimer.Stop();
        _signatureToastTimer.Start();
    }

    private void StopSignatureToast()
    {
        _signatureToastTimer?.Stop();
        if (SignatureToast != null)
            SignatureToast.Visibility = Visibility.Collapsed;
    }

    private void OnSignatureToastTick(object sender, EventArgs e) => StopSignatureToast();

    // ---- Projection geometry ------------------------------------------------------------------

    internal bool TryGetHidProjectionSize(out double width, out double height)
    {
        // Projection size is the ink canvas size, with the height cut down to the divider top
        // while the band is shown. For example, a 1920x1080 canvas with the rule at canvas y 800
        // reports 1920x800. The method fails when the canvas is missing or under 1 px in either
        // direction.
        width = MeetingInkCanvas?.ActualWidth ?? 0;
        height = MeetingInkCanvas?.ActualHeight ?? 0;
        if (width < 1 || height < 1)
            return false;

        // While the signature divider is shown, only the area above it is projected.
        if (TryGetSignatureProjectionHeight(out var stageHeight)
            && stageHeight > 1
            && stageHeight < height - 0.5)
            height = stageHeight;

        return true;
    }

    /// <summary>
    /// The rule's Visibility is the single switch: UpdateSignatureStage makes it visible only after
    /// a band was measured.
    /// </summary>
    private bool IsMeetingProjectionBandActive() =>
        SignatureRule != null && SignatureRule.Visibility == Visibility.Visible;

    private bool TryGetSignatureProjectionHeight(out double height)
    {
        // The band is measured in stage-overlay coordinates and the rule top is then converted to
        // ink-canvas coordinates. If that transform throws, the stage value is kept. The result
        // counts only when it is above 1 px.
        height = 0;
        // Only when the signature divider is on the meeting page.
        if (!IsMeetingProjectionBandActive())
            return false;

        if (!TryMeasureSignatureBand(out var band))
            return false;

        height = band.RuleTop;

        if (SignatureStageOverlay != null && MeetingInkCanvas != null)
        {
            try
            {
                var ruleStageY = new System.Windows.Point(0, band.RuleTop);
                var ink = SignatureStageOverlay.TransformToVisual(MeetingInkCanvas)
                    .Transform(ruleStageY);
                height = ink.Y;
            }
            catch (Exception)
            {
                // Fall back to stage coordinates when canvas is not attached.
            }
        }

        return height > 1;
    }

    private void SetPageProjectionSize(int pageIndex, double width, double height)
    {
        // The list is padded with 0x0 entries so any page index can be addressed;
        // SyncMeetingProjection treats a size under 1 as "use the full canvas". Negative indexes
        // are ignored.
        if (pageIndex < 0)
            return;

        while (_pageProjection.Count <= pageIndex)
            _pageProjection.Add(new Size(0, 0));

        _pageProjection[pageIndex] = new Size(width, height);
    }

    private void RemovePageProjectionAt(int index)
    {
        // RemoveAt shifts every later entry down by one; an out-of-range index is ignored.
        if (index >= 0 && index < _pageProjection.Count)
            _pageProjection.RemoveAt(index);
    }

    private void ClearPageProjection() => _pageProjection.Clear();

    /// <summary>
    /// Reconciles ink on the current page with the current HID projection size
    /// (only when it actually changed).
    /// </summary>
    private void SyncMeetingProjection()
    {
        // The flag is set around the remap and cleared in finally, so a call that arrives while a
        // remap is in progress returns at once.
        if (_projectionSyncing || MeetingInkCanvas == null)
            return;

        if (!TryGetHidProjectionSize(out var newWidth, out var newHeight))
            return;

        var idx = _meetingPages.CurrentIndex;
        if (idx < 0)
            return;

        while (_pageProjection.Count <= idx)
            _pageProjection.Add(new Size(0, 0));

        var canvasW = MeetingInkCanvas.ActualWidth;
        var canvasH = MeetingInkCanvas.ActualHeight;
        var prev = _pageProjection[idx];
        var prevW = prev.Width;
        var prevH = prev.Height;
        // With no recorded size, the page is assumed to have been drawn at the full current canvas
        // size.
        if (prevW < 1 || prevH < 1)
        {
            prevW = canvasW;
            prevH = canvasH;
        }

        // Re-project only when the HID size really changed.
        var projectionMatchesCanvasHeight =
            Math.Abs(newHeight - canvasH) < 0.5
            && Math.Abs(newWidth - canvasW) < 0.5;

        // Without a divider, the new projection equals the full canvas. The remap is skipped when
        // the stored size equals the canvas size last recorded for stroke scaling and the canvas
        // has since changed. For example, last stroke-scale canvas 1600x900, stored 1600x900 and
        // canvas now 1920x1080: the method returns and the entry stays 1600x900.
        if (projectionMatchesCanvasHeight)
        {
            var inkStrokeScaleSettled = _inkStrokeScaleLastCanvasW > 1
                && (Math.Abs(canvasW - _inkStrokeScaleLastCanvasW) > 0.5
                    || Math.Abs(canvasH - _inkStrokeScaleLastCanvasH) > 0.5);
            var projectionMatchesStrokeScaleCanvas = Math.Abs(prevW - _inkStrokeScaleLastCanvasW) < 0.5
                && Math.Abs(prevH - _inkStrokeScaleLastCanvasH) < 0.5;
            if (inkStrokeScaleSettled && projectionMatchesStrokeScaleCanvas)
                return;

            // An unchanged projection only refreshes the stored entry, and no ink is moved.
            var projectionUnchanged = Math.Abs(prevW - newWidth) < 0.5
                && Math.Abs(prevH - newHeight) < 0.5;
            if (projectionUnchanged)
            {
                _pageProjection[idx] = new Size(newWidth, newHeight);
                return;
            }
        }
        else if (Math.Abs(prevW - newWidth) < 0.5 && Math.Abs(prevH - newHeight) < 0.5)
        {
            // With the divider shown, an equal stored size likewise just records the value and
            // returns.
            _pageProjection[idx] = new Size(newWidth, newHeight);
            return;
        }

        if (Application.Current?.MainWindow is not MainWindow mw)
        {
            // Without the main window the remap is impossible, so the new size is recorded anyway
            // and the next call compares against it.
            _pageProjection[idx] = new Size(newWidth, newHeight);
            return;
        }

        _projectionSyncing = true;
        try
        {
            // The strokes are copied into a list before remapping. Strokes without a signature
            // client tag count as ordinary ink.
            var snapshot = new List<Stroke>(MeetingInkCanvas.Strokes.Count);
            var hasNonSignatureInk = false;
            foreach (var s in MeetingInkCanvas.Strokes)
            {
                snapshot.Add(s);
                if (XsboardStrokeSerializer.GetSignatureClientId(s) == null)
                    hasNonSignatureInk = true;
            }
            // The undo helper is given the pre-remap stroke list before RemapInkToHidProjection
            // runs.
            _postEditUndo.CollectSnapshotStrokes(snapshot);

            var remapped = mw.RemapInkToHidProjection(
                snapshot,
                prevW, prevH,
                newWidth, newHeight,
                new HashSet<Stroke>());
            // If the remap fails on a page with ordinary ink, the entry is left unchanged so the
            // next sync retries from the same previous size. Pages holding only signatures accept
            // the new size even when the remap reports false.
            if (hasNonSignatureInk && !remapped)
                return;

            _pageProjection[idx] = new Size(newWidth, newHeight);
            // Persisting runs only after the entry is updated, and listeners are then told the
            // projection changed.
            PersistCurrentMeetingPage();
            RaiseHidCanvasSizeChanged();
        }
        finally
        {
            _projectionSyncing = false;
        }
    }

    /// <summary>
    /// Syncs the signature rule and QR visibility. Sign slot layout lives in
    /// <see cref="ReflowCenteredSignatures"/> — never move the user-placed QR here.
    /// </summary>
    private void UpdateSignatureStage()
    {
        if (SignatureRule == null || SignatureStageOverlay == null)
            return;

        // The QR card shows only when the badge flag is set, the host's session is active and the
        // signing page is the current page.
        var sessionActive = _signatureHost?.IsSessionActive == true;
        var onSigningPage = _signaturePageIndex >= 0
            && CurrentMeetingPageIndex == _signaturePageIndex;
        var showQr = _signatureQrShowing && sessionActive && onSigningPage;
        // A LAN restart is triggered only while the card should show but is not yet visible. The
        // _signatureLanRestart flag keeps repeated refreshes from queuing more than one restart
        // before the queued work runs.
        if (showQr && SignatureQrCard is { Visibility: not Visibility.Visible }
            && SignatureLanAddressStale() && !_signatureLanRestart)
        {
            // A new IPv4 appeared while signing — restart the session on a fresh server.
            showQr = false;
            // The page is captured now, and the queued restart is skipped if the user has moved to
            // another page by the time it runs.
            var pageAtRequest = _signaturePageIndex;
            _signatureLanRestart = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (CurrentMeetingPageIndex != pageAtRequest)
                        return;
                    StopSignatureHost();
                    StartSignature();
                }
                finally
                {
                    // The flag is cleared in finally, so a throwing StopSignatureHost or
                    // StartSignature cannot block later restarts.
                    _signatureLanRestart = false;
                }
            }));
        }

        // A band is needed while a live session is on the signing page, even before any ink
        // arrives, or whenever the current page already holds tagged signature strokes.
        var onPageWithClient = sessionActive && onSigningPage;
        var hasInkOnPage = onPageWithClient || CurrentPageHasSignatureInk();

        if (SignatureQrCard != null)
            SignatureQrCard.Visibility = showQr
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (!hasInkOnPage)
        {
            // The rule is collapsed before SyncMeetingProjection because TryGetHidProjectionSize
            // reads the rule's visibility; in this order the projection returns to the full canvas
            // height.
            SignatureRule.Visibility = Visibility.Collapsed;
            PlaceShareQrCards();
            SyncMeetingProjection();
            RaiseHidCanvasSizeChanged();
            return;
        }

        // An unmeasurable band, such as a stage smaller than 200 px, is handled exactly like a
        // page with no signature ink.
        if (!TryMeasureSignatureBand(out var band))
        {
            SignatureRule.Visibility = Visibility.Collapsed;
            PlaceShareQrCards();
            SyncMeetingProjection();
            RaiseHidCanvasSizeChanged();
            return;
        }

        // The rule is positioned on the stage overlay's canvas using the band's left, top and
        // width.
        SignatureRule.Visibility = Visibility.Visible;
        SignatureRule.Width = band.RuleWidth;
        Canvas.SetLeft(SignatureRule, band.RuleLeft);
        Canvas.SetTop(SignatureRule, band.RuleTop);
        // New waiting card keeps its corner slot even while a previous client has ink,
        // and hugs the divider margin so it can sit below the first sign row.
        if (showQr && SignatureQrCard != null && !SignatureQrCard.IsUserPlaced)
            PinCornerQr(SignatureQrCard, band.QrBottomMargin);

        // Each new client may add a row/column — keep rule and card above any sign row.
        if (_signatureRowNeedsReflow && !_signatureDragActive)
            ReflowCenteredSignatures();

        // Reflow and pull are both skipped while a signature is being dragged, leaving positions
        // to the drag until a later refresh.
        if (!_signatureDragActive)
            PullSignaturesIntoRegion();

        // Corner QRs realign after every sign reflow/pull.
        PlaceShareQrCards();

        // The bottom row is stored before the projection sync, which again runs after the rule's
        // visibility has been settled.
        _signatureBandBottomY = band.BottomRowY;
        SyncMeetingProjection();
        RaiseHidCanvasSizeChanged();
    }

    /// <summary>
    /// Returns true on the first tagged stroke; untagged ink never counts.
    /// </summary>
    private bool CurrentPageHasSignatureInk()
    {
        if (MeetingInkCanvas == null)
            return false;

        foreach (var stroke in MeetingInkCanvas.Strokes)
        {
            if (XsboardStrokeSerializer.GetSignatureClientId(stroke) != null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Distinct client ids are counted with ordinal comparison, so many strokes from one client
    /// count once.
    /// </summary>
    private int CountSignatureClientsOnCanvas()
    {
        if (MeetingInkCanvas == null)
            return 0;

        var clients = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stroke in MeetingInkCanvas.Strokes)
        {
            var id = XsboardStrokeSerializer.GetSignatureClientId(stroke);
            if (id != null)
                clients.Add(id);
        }
        return clients.Count;
    }

    private FrameworkElement? VisibleSignatureBottomBar()
    {
        // Only PostEditBar is considered, and only once it is visible and has been laid out with a
        // height above 1 px.
        if (PostEditBar != null
            && PostEditBar.Visibility == Visibility.Visible
            && PostEditBar.ActualHeight > 1)
        {
            return PostEditBar;
        }

        return null;
    }

    private void PinCornerQr(CornerQrCard card, double bottom)
    {
        // The card is pinned to the right corner, or to the left under right-to-left UI. The edge
        // margin goes on that side and the given bottom margin below.
        var rtl = Localizer.UiFlowDirection == FlowDirection.RightToLeft;
        card.HorizontalAlignment = rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        card.Margin = rtl
            ? new Thickness(SignatureEdgeMargin, 0, 0, bottom)
            : new Thickness(0, 0, SignatureEdgeMargin, bottom);
    }

    /// <summary>
    /// The row count is derived from the distinct clients currently on the canvas.
    /// </summary>
    private bool TryMeasureSignatureBand(out SignatureBandLayout band)
        => TryMeasureSignatureBand(CountSignatureClientsOnCanvas(), out band);

    /// <summary>Card exists and is visible.</summary>
    private static bool IsQrCardVisible(CornerQrCard? card) =>
        card is { Visibility: Visibility.Visible };

    /// <summary>Parked QR sitting in its corner default (not user-placed).</summary>
    private static bool IsCornerQrParked(CornerQrCard? card) =>
        IsQrCardVisible(card) && !card!.IsUserPlaced;

    /// <summary>
    /// Lays out rule + sign slots. Sign row sits below the bottom bar (trimmed when collapsed).
    /// </summary>
    private bool TryMeasureSignatureBand(int clients, out SignatureBandLayout band)
    {
        // Stage size falls back to the window size when the overlay has not been laid out yet.
        // Below 200 px in either direction no band is produced.
        band = default;

        if (SignatureStageOverlay == null)
            return false;

        var stageW = SignatureStageOverlay.ActualWidth;
        var stageH = SignatureStageOverlay.ActualHeight;
        if (stageW < 1)
            stageW = ActualWidth;
        if (stageH < 1)
            stageH = ActualHeight;
        if (stageW < 200 || stageH < 200)
            return false;

        // By default the region ends 110 px above the stage bottom. A collapsed footer, or the
        // bottom bar's measured top, can replace that limit.
        var regionBottomLimit = stageH - 110;

        // While collapsed, count the hidden footer as already slid off-screen.
        if (_bottomChromeCollapsed
            && !_bottomChromeAnimating
            && TryGetCollapsedSignatureChromeTop(stageH, out var collapsedTop))
        {
            regionBottomLimit = collapsedTop;
        }
        else if (VisibleSignatureBottomBar() is { } bottomBar)
        {
            try
            {
                // Measure layout bounds, then remove the mid-slide translate.
                var layout = bottomBar.TransformToVisual(SignatureStageOverlay)
                    .Transform(new Point(0, 0));
                // During the slide animation the translate is subtracted, so the band follows the
                // bar's resting position rather than a mid-slide frame.
                if (_bottomChromeAnimating && BottomChromeSlide != null)
                    layout.Y -= BottomChromeSlide.Y;
                // A bar top is accepted only between 80 px and the stage height; anything else
                // keeps the previous limit.
                if (layout.Y > 80 && layout.Y < stageH)
                    regionBottomLimit = layout.Y;
            }
            catch (Exception)
            {
                // Keep default region-bottom limit when toolbar is not attached yet.
            }
        }

        var anyQrParked = IsCornerQrParked(SignatureQrCard) || IsCornerQrParked(ShareQrCard);
        var anyQrVisible = IsQrCardVisible(SignatureQrCard) || IsQrCardVisible(ShareQrCard);

        // Reserve one corner slot when no card is shown or a card sits in its corner.
        const double cornerSlotW = 208;
        // The 208 px corner reserve applies when no QR card is visible or a card is parked in its
        // corner. A user-placed card frees the corner.
        var cornerReserve = !anyQrVisible || anyQrParked ? cornerSlotW : 0;

        var rightEnd = stageW - SignatureEdgeMargin - cornerReserve;
        // leftStart mirrors the right inset, so the reserve narrows both sides equally. With
        // stageW 1920, rightEnd is 1920 − margin − 208 and leftStart is margin + 208.
        var leftStart = stageW - rightEnd;

        // When that span cannot hold one slot, a single slot width is centred instead, kept at
        // least the edge margin from the left.
        if (rightEnd - leftStart < SignatureSlotWidth)
        {
            leftStart = Math.Max(SignatureEdgeMargin, (stageW - SignatureSlotWidth) / 2);
            rightEnd = leftStart + SignatureSlotWidth;
        }

        var ruleLeft = leftStart;
        var ruleRight = rightEnd;

        // Push the sign row below the bottom bar. As the page resizes, region pull
        // moves signatures down to the new bottom limit.
        var bottomRowY = regionBottomLimit - 12 - SignatureSlotHeight;
        // The bottom row sits 12 px above the region limit, clamped so it never rises above the
        // slot margin.
        if (bottomRowY < SignatureSlotMargin)
            bottomRowY = SignatureSlotMargin;

        const double slotUnit = 232;
        // Columns are floor((span + gap) / 232), at least 1, so a span plus gap of 1000 gives 4
        // columns. Five clients in 4 columns need 2 rows, and zero clients still reserve 1 row.
        var columns = Math.Max(1, (int)Math.Floor((ruleRight - ruleLeft + SignatureSlotGap) / slotUnit));
        var rowCount = clients <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling((double)clients / columns));
        const double slotStackGap = 84;
        // Extra rows stack upward 84 px apart, so the rule sits above the highest row; its top is
        // clamped to 8 px.
        var ruleTop = bottomRowY - (rowCount - 1) * slotStackGap - SignatureRuleGap - SignatureRuleHeight;
        if (ruleTop < 8)
            ruleTop = 8;

        band.RuleLeft = ruleLeft;
        band.RuleTop = ruleTop;
        band.RuleWidth = Math.Max(80, ruleRight - ruleLeft);
        band.SlotLeft = ruleLeft;
        band.BottomRowY = bottomRowY;
        band.SlotRightLimit = ruleRight;
        band.Columns = columns;
        // This is the gap from the stage bottom to the bottom row's lower edge. With the default
        // limit it is 110 + 12 = 122 px for any slot height, and it is never under 8 px.
        band.QrBottomMargin = Math.Max(8, stageH - (bottomRowY + SignatureSlotHeight));
        return true;
    }

    private bool ApplySignatureInkToLivePage(
        string clientId,
        IReadOnlyList<SignatureInkStroke> source)
    {
        if (MeetingInkCanvas == null)
            return false;

        // EnsureInk runs before the canvas is checked a second time, which is why the null test
        // repeats.
        EnsureInk();
        if (MeetingInkCanvas == null)
            return false;

        // Ink always goes to the signing page, which need not be the page on screen; an index
        // outside the page range rejects the request.
        var pageIndex = _signaturePageIndex;
        if (pageIndex < 0 || pageIndex >= MeetingPageCount)
            return false;

        var visibleOnSigningPage = CurrentMeetingPageIndex == pageIndex;
        IEnumerable<Stroke> target = visibleOnSigningPage
            ? MeetingInkCanvas.Strokes
            : _meetingPages.StrokesOn(pageIndex);

        // The client order is read before the client's old ink is removed, so a resubmitting
        // client keeps its position and slot while new clients are appended at the end.
        var clientOrder = CollectSignatureClientOrder(target);
        var index = clientOrder.IndexOf(clientId);
        // The client's old strokes are removed from every page, and wasReplacement records whether
        // any existed.
        var wasReplacement = RemoveSignatureInkForClient(clientId);
        if (index < 0)
            clientOrder.Add(clientId);

        var slots = BuildCenteredSignatureSlots(clientOrder.Count);
        if (slots.Count == 0)
            return false;

        // If the client falls outside the built slots, it is placed in the last slot.
        var slotIndex = clientOrder.IndexOf(clientId);
        if (slotIndex < 0 || slotIndex >= slots.Count)
            slotIndex = slots.Count - 1;

        if (slotIndex >= 0 && slotIndex < slots.Count)
            _signatureSlotsByClient[clientId] = slots[slotIndex];
        var slot = slots[slotIndex];
        // The incoming strokes are fitted into the chosen slot; an empty mapping rejects the
        // request.
        var groups = MapSignatureStrokesToSlot(source, slot);
        if (groups.Count == 0)
            return false;

        // All strokes share one pen at the meeting width and signature colour with pressure
        // ignored; each stroke gets its own clone of it.
        var drawing = InkPenDrawingAttributes.CreatePen(GetEffectiveMeetingPenWidth(), SignatureInkColor);
        drawing.IgnorePressure = true;

        // On the visible page the strokes go to the canvas, followed by reflow, persist and a
        // stage refresh. Otherwise they go into the stored stroke list, and only those groups are
        // reflowed.
        if (visibleOnSigningPage)
        {
            foreach (var pts in groups)
            {
                var incoming = new Stroke(pts, drawing.Clone());
                XsboardStrokeSerializer.TagSignatureClient(incoming, clientId);
                MeetingInkCanvas.Strokes.Add(incoming);
            }

            ReflowCenteredSignatures();
            PersistCurrentMeetingPage(true);
            UpdateSignatureStage();
        }
        else
        {
            var list = _meetingPages.StrokesOn(pageIndex);
            foreach (var pts in groups)
            {
                var incoming = new Stroke(pts, drawing.Clone());
                XsboardStrokeSerializer.TagSignatureClient(incoming, clientId);
                list.Add(incoming);
            }

            ReflowSignatureGroups(list);
        }

        // True only for a new client, which is the case that shows the toast.
        return !wasReplacement;
    }

    /// <summary>Removes every stroke tagged for this client (all pages).</summary>
    private bool RemoveSignatureInkForClient(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return false;

        // The canvas is persisted first so the stored copy of the current page matches what is on
        // screen before the stored pages are scanned.
        PersistCurrentMeetingPage(true);

        var removed = false;
        // At least one page is scanned even when the page collection reports zero pages.
        var pageCount = Math.Max(1, _meetingPages.Count);
        for (var p = 0; p < pageCount; p++)
        {
            var list = _meetingPages.StrokesOn(p);
            if (list.RemoveAll(s => StrokeHasClient(s, clientId)) > 0)
                removed = true;
        }

        if (MeetingInkCanvas != null)
        {
            // Matches are gathered into a separate list first, because the stroke collection is
            // modified while it is being enumerated otherwise.
            var toRemove = new List<Stroke>();
            foreach (var s in MeetingInkCanvas.Strokes)
            {
                if (StrokeHasClient(s, clientId))
                    toRemove.Add(s);
            }

            foreach (var s in toRemove)
                MeetingInkCanvas.Strokes.Remove(s);

            if (toRemove.Count > 0)
                removed = true;
        }

        // A second persist writes the canvas removal into the store.
        if (removed)
            PersistCurrentMeetingPage(true);
        return removed;
    }

    private static bool StrokeHasClient(Stroke stroke, string clientId)
    {
        // Client ids are compared ordinally, so ids that differ only in letter case are different
        // clients.
        var id = TryGetSignatureClientId(stroke);
        return string.Equals(id, clientId, StringComparison.Ordinal);
    }
}
