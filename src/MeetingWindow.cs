/*
 * Manages the meeting board's pages: turning, deleting, saving the live page and starting a new
 * one, rescaling ink after layout changes, and writing or restoring the whole session, plus a
 * post-meeting annotation mode. The canvas always holds clones of the current page's strokes, so
 * every page change follows the same order: persist the canvas into the page store, change the
 * current index, load the new page back into the canvas, then refresh labels. Saving a page can
 * start a flyer animation that shrinks a rendered shot onto its thumbnail in the page preview,
 * polling the dispatcher until the preview is ready. Session snapshots store each page's canvas
 * and projection size so a restore can rescale strokes and projections to the current canvas. In
 * post-edit mode, local mouse and touch ink are enabled and dry, wet and eraser events are
 * recorded as undo steps.
 */
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.Undo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CalmeFen;

/// <summary>Full-screen meeting board: same Ink Plug-in as the original app, bottom toolbar.</summary>
public partial class MeetingWindow : Window
{
    /// <summary>
    /// The target is the current index plus direction, e.g. page 2 with direction -1 gives 1. The
    /// preview hold is taken only for a valid target, but the finally block releases it in every
    /// case, so an exception while switching pages still frees the preview.
    /// </summary>
    private void TurnMeetingPage(int direction)
    {
        if (_meetingWindowClosed)
            return;

        var target = CurrentMeetingPageIndex + direction;
        // 任意方向合法目标页（含从页板出来的上一页）都进页码预览；
        // 非法时不隐藏，保留当前这一条。
        var isValidTarget = target >= 0 && target < MeetingPageCount;

        if (isValidTarget)
            _pagePreview?.HoldForPageTurn();

        try
        {
            if (isValidTarget)
                SwitchToMeetingPage(target);

            RevealPagePreviewForTurn();
        }
        finally
        {
            _pagePreview?.ReleasePageTurnHold();
        }
    }

    /// <summary>
    /// The canvas is persisted first, with wet ink aborted, so its strokes are stored before the
    /// page list shifts; out-of-range indices and the live page are rejected only after that.
    /// </summary>
    internal void DeleteMeetingPage(int index)
    {
        CancelClearConfirm();
        CancelPageCollect();
        PersistCurrentMeetingPage(abortIncomingInk: true);

        var count = MeetingPageCount;
        if (index < 0 || index >= count)
            return;

        // 不允许删实时白页/快照浏览的逻辑尾页（_signaturePageIndex）。
        if (index == LiveMeetingPageIndex)
            return;

        var wasCurrent = index == _meetingPages.CurrentIndex;
        int newCurrent;
        if (wasCurrent)
        {
            // With 5 pages, deleting the current page 4 (the last) makes 3 current; deleting the
            // current page 2 keeps index 2, which now holds the page that was at 3.
            newCurrent = index < count - 1 ? index : index - 1;
        }
        else if (index < _meetingPages.CurrentIndex)
        {
            // Removing an earlier page shifts the current page down by one, e.g. current 3 and
            // deleting 1 gives 2.
            newCurrent = _meetingPages.CurrentIndex - 1;
        }
        else
        {
            newCurrent = _meetingPages.CurrentIndex;
        }

        // The signature page index follows the same shift: it is dropped if that page is deleted
        // and decremented if it sat after it.
        var wasSignaturePage = _signaturePageIndex == index;
        _meetingPages.RemoveAt(index);
        if (wasSignaturePage)
        {
            _signaturePageIndex = -1;
        }
        else if (_signaturePageIndex > index)
        {
            _signaturePageIndex--;
        }
        // The per-page serial and projection lists must lose the same index so they stay aligned
        // with _meetingPages.
        RemoveSignatureSerialAt(index);
        RemovePageProjectionAt(index);
        // The clamp keeps the new current index inside the shrunken page count.
        _meetingPages.CurrentIndex = Math.Clamp(newCurrent, 0, _meetingPages.Count - 1);

        // The canvas still shows the old page's clones, so it is reloaded with incoming ink
        // aborted before labels are refreshed.
        LoadCurrentMeetingPageIntoCanvas(abortIncomingInk: true);
        if (wasSignaturePage)
            StopSignatureHost();
        RefreshMeetingPageLabels();
    }

    /// <summary>原板 WPF 插件逻辑尺寸（撤销镜像预览、平滑等）。</summary>
    internal (double Width, double Height) GetMeetingCanvasSize()
    {
        // A canvas that is not laid out yet (size 1 or less) falls back to 1920x1080, so callers
        // that divide by these values never divide by zero.
        var c = MeetingInkCanvas;
        var width = c is { ActualWidth: > 1 } ? c.ActualWidth : 1920d;
        var height = c is { ActualHeight: > 1 } ? c.ActualHeight : 1080d;
        return (width, height);
    }

    internal BitmapSource? RenderMeetingPageThumbnail(int index, double destW)
    {
        var (cw, ch) = GetMeetingCanvasSize();
        // Height keeps the canvas aspect ratio: a 1600x900 canvas with destW 160 gives destH 90.
        var destH = destW * ch / cw;
        // An out-of-range index is clamped to the nearest existing page instead of failing.
        var page = Math.Clamp(index, 0, MeetingPageCount - 1);
        return RenderMeetingStrokesToBitmap(
            _meetingPages.StrokesOn(page),
            cw,
            ch,
            destW,
            destH);
    }

    internal void SaveMeetingPageAndStartNew()
    {
        // Paging is not available in the desktop overlay mode.
        if (_meetingDesktopOverlay)
            return;

        // An empty live page is not saved; the hint is shown only when the live page is on screen,
        // so browsing a frozen page stays silent.
        if (!LiveMeetingPageHasInk())
        {
            if (!IsViewingFrozenMeetingPage)
                ShowTransientPageHint("meeting.page.already_new");
            return;
        }

        if (_meetingPages.Count >= MaxMeetingPages)
        {
            ShowTransientPageHint("meeting.page.full", MaxMeetingPages);
            return;
        }

        CancelClearConfirm();
        CancelPageCollect();
        // Switching to the live page before persisting makes sure the page stored, and rendered
        // for the shot, is the live page with its latest strokes.
        EnsureLiveMeetingPageVisible();
        PersistCurrentMeetingPage();

        var savedIndex = _meetingPages.CurrentIndex;
        // The shot may be null; the page is then still saved and a new one added, just without the
        // animation.
        var shot = TryRenderCollectShot(savedIndex);

        PageCollectFlyer? flyer = null;
        // The flyer needs both screen rectangles: it starts over the whole window and lands on the
        // canvas area.
        if (shot is not null &&
            MeetingInkCanvas is not null &&
            TryScreenDipRect(this, out var startRect) &&
            TryScreenDipRect(MeetingInkCanvas, out var endRect))
        {
            // The flyer is registered in _pageCollect before it is shown; its Closed handler
            // clears that field only while it still points at this flyer.
            flyer = new PageCollectFlyer(shot) { Owner = this };
            flyer.Closed += OnPageCollectClosed;
            _pageCollect = flyer;
            flyer.ShowOver(startRect, endRect);
        }

        // The new page is added after the flyer is on screen, and the collect animation starts
        // only after labels and hint reflect the new page count.
        _meetingPages.AddEmptyPage();
        RefreshMeetingPageLabels();
        RefreshPageHint();

        if (flyer is not null)
            BeginPageCollect(savedIndex, flyer);
    }

    /// <summary>
    /// 画面比例变化后，把本页墨迹相对画布的位置搬到新画布（圆心落在旧条里的墨迹）。
    /// </summary>
    internal void RemapLivePageStrokes(
        IReadOnlyList<(Rect OldSlot, Rect NewSlot)> moves)
    {
        // An empty or null move list, or the overlay mode, leaves all ink untouched.
        if (_meetingDesktopOverlay || moves is null || moves.Count == 0)
            return;

        bool moved;
        if (IsViewingFrozenMeetingPage)
        {
            // While a frozen page is shown, the canvas holds another page, so the live page's
            // stored strokes are shifted directly.
            moved = ShiftMeetingStrokes(
                _meetingPages.StrokesOn(LiveMeetingPageIndex),
                moves);
        }
        else
        {
            if (MeetingInkCanvas is null)
                return;
            // On the live page the canvas strokes are shifted, then persisted without aborting ink
            // in progress, and post-edit undo is cleared because its snapshots still hold the old
            // positions.
            moved = ShiftMeetingStrokes(MeetingInkCanvas.Strokes, moves);
            if (moved)
            {
                PersistCurrentMeetingPage(abortIncomingInk: false);
                ClearPostEditUndo();
            }
        }

        // The preview is rebuilt only when at least one stroke actually moved.
        if (moved)
            _pagePreview?.RebuildFromInk();
    }

    private static bool ShiftMeetingStrokes(
        IEnumerable<Stroke> strokes,
        IReadOnlyList<(Rect OldSlot, Rect NewSlot)> moves)
    {
        var moved = false;
        // ToList takes a copy of the sequence so transforming strokes cannot disturb the
        // enumeration.
        foreach (var stroke in strokes.ToList())
        {
            // 会话章尺寸是像素，不参与页宽缩放。
            if (XsboardStrokeSerializer.GetSignatureClientId(stroke) is not null)
                continue;

            Rect bounds;
            try
            {
                // A stroke whose bounds cannot be computed is skipped instead of ending the whole
                // pass.
                bounds = stroke.GetBounds();
            }
            catch
            {
                continue;
            }

            if (bounds.IsEmpty)
                continue;

            var center = new Point(
                bounds.X + bounds.Width * 0.5,
                bounds.Y + bounds.Height * 0.5);

            var slotIndex = -1;
            for (var i = 0; i < moves.Count; i++)
            {
                var oldSlot = moves[i].OldSlot;
                // The old slot is grown by 1 DIP per side so centers lying exactly on an edge
                // still match; the first matching slot wins.
                oldSlot.Inflate(1, 1);
                if (oldSlot.Contains(center))
                {
                    slotIndex = i;
                    break;
                }
            }

            if (slotIndex < 0)
                continue;

            var o = moves[slotIndex].OldSlot;
            var n = moves[slotIndex].NewSlot;
            // Each stroke maps old slot to new slot: old (0,0,100,50) and new (200,0,200,100) give
            // sx = sy = 2 and an x offset of 200, so point (50,25) becomes (300,50).
            // applyToStylusTip scales the pen tip too, so line width follows the slot.
            var sx = n.Width / o.Width;
            var sy = n.Height / o.Height;
            try
            {
                stroke.Transform(
                    new Matrix(sx, 0, 0, sy, n.X - o.X * sx, n.Y - o.Y * sy),
                    applyToStylusTip: true);
                moved = true;
            }
            catch (Exception)
            {
                // 个别墨迹变换会失败（退化矩阵等）；跳过这一条，继续处理其余墨迹。
            }
        }

        // Returns true when at least one stroke was transformed.
        return moved;
    }

    private bool LiveMeetingPageHasInk()
    {
        // While a frozen page is on screen the canvas does not show the live page, so the stored
        // strokes are counted instead.
        if (IsViewingFrozenMeetingPage)
            return _meetingPages.StrokesOn(LiveMeetingPageIndex).Count > 0;

        return MeetingInkCanvas is not null && MeetingInkCanvas.Strokes.Count > 0;
    }

    private BitmapSource? TryRenderCollectShot(int index)
    {
        try
        {
            var (cw, ch) = GetMeetingCanvasSize();
            if (cw < 2 || ch < 2)
                return null;

            // The shot width is capped at 1280: a 1920x1080 canvas renders at 1280x720. Any
            // failure returns null, so the page is saved without animation.
            var destW = Math.Min(cw, 1280d);
            var destH = destW * ch / cw;
            return RenderMeetingStrokesToBitmap(_meetingPages.StrokesOn(index), cw, ch, destW, destH);
        }
        catch
        {
            return null;
        }
    }

    private void BeginPageCollect(int savedIndex, PageCollectFlyer flyer)
    {
        // The preview must be visible for the flyer to land; if showing it fails, the preview is
        // made opaque and the collect is cancelled.
        try
        {
            StopPagePreviewAutoHide();
            EnsurePagePreviewForCollect();
        }
        catch
        {
            if (_pagePreview is not null)
                _pagePreview.Opacity = 1;
            CancelPageCollect();
            return;
        }

        // tries is captured by Launch, so every retry shares one counter.
        var tries = 0;

        // Launch polls until the preview is loaded, visible and showing the source thumbnail: the
        // first check runs at Loaded priority, later ones at Input priority, and after 28 failed
        // checks the collect is cancelled.
        void Launch()
        {
            const int maxTries = 28;

            // If the flyer was closed meanwhile, polling stops and the collect is cleaned up.
            if (!flyer.IsOpen)
            {
                CancelPageCollect();
                return;
            }

            var host = _pagePreview;
            var ready = host is not null &&
                        host.IsLoaded &&
                        host.IsVisible &&
                        host.ShowsCollectSourceThumbnail;

            if (ready)
            {
                // The landing rectangle is the thumbnail of the saved page index, sized for the
                // flyer's landing size.
                var endDip = host!.ComputeCollectTargetDip(savedIndex, flyer.LandingSize);
                flyer.FlyTo(
                    endDip,
                    () =>
                    {
                        // The field is cleared only if it still holds this flyer, so a newer
                        // collect is not lost when an older one finishes.
                        if (ReferenceEquals(_pageCollect, flyer))
                            _pageCollect = null;
                        StopPagePreviewAutoHide();
                        if (host?.IsVisible == true)
                            host.CompleteCollectAndSnapToLatest();
                    },
                    () =>
                    {
                        // On failure the hidden source thumbnail is restored before the collect is
                        // cancelled.
                        _pagePreview?.RestoreCollectThumb();
                        CancelPageCollect();
                    });
                return;
            }

            if (++tries < maxTries)
                Dispatcher.BeginInvoke(Launch, System.Windows.Threading.DispatcherPriority.Input);
            else
                CancelPageCollect();
        }

        Dispatcher.BeginInvoke(Launch, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>暗色伸缩条常驻；收拢动画需要缩略图源时在此点出即可。</summary>
    private void EnsurePagePreviewForCollect()
    {
        if (_meetingDesktopOverlay)
            return;

        // A new preview starts transparent and not activated, so it can be laid out without
        // showing a blank frame or stealing focus.
        if (_pagePreview is null)
        {
            var preview = new MeetingPagePreviewWindow(this)
            {
                Owner = this,
                ShowActivated = false,
                Opacity = 0
            };
            preview.Closed += OnPagePreviewClosed;
            _pagePreview = preview;
            CloseMoreMenu();
            preview.PlaceOnHost();
            preview.Show();
            ChromeBar?.SetThumbnailOpen(true);
            return;
        }

        CloseMoreMenu();
        _pagePreview.PlaceOnHost();
        // An already visible preview is only repositioned; a hidden one is synced and laid out
        // before Show so the thumbnail exists when the flyer looks for it.
        if (_pagePreview.IsVisible)
            return;

        _pagePreview.Opacity = 0;
        _pagePreview.SyncToCurrentPage();
        _pagePreview.UpdateLayout();
        _pagePreview.Show();
        ChromeBar?.SetThumbnailOpen(true);
    }

    internal void CancelMeetingPageCollect() => CancelPageCollect();

    private void OnPageCollectClosed(object? sender, EventArgs e)
    {
        // The identity check keeps a newer flyer from being cleared by an older flyer's Closed
        // event.
        if (ReferenceEquals(_pageCollect, sender))
            _pageCollect = null;
    }

    private void CancelPageCollect()
    {
        var flyer = _pageCollect;
        // The field is cleared before Cancel, so the flyer's Closed handler finds a different
        // value and leaves it alone; the thumbnail is restored even when there is no flyer.
        _pageCollect = null;
        _pagePreview?.RestoreCollectThumb();
        if (flyer is null)
            return;
        flyer.Cancel();
    }

    private static bool TryScreenDipRect(FrameworkElement element, out Rect dip)
    {
        dip = Rect.Empty;
        // Elements of 2 DIP or less are rejected before any screen conversion.
        if (element.ActualWidth < 2 || element.ActualHeight < 2)
            return false;

        try
        {
            // PointToScreen returns device pixels, which are divided by the DPI scale to give
            // DIPs: at 150% scaling, screen point (1500,900) becomes (1000,600). A scale below
            // 0.01 is treated as 1.
            var dpi = VisualTreeHelper.GetDpi(element);
            var sx = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            var sy = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            var tl = element.PointToScreen(new Point(0, 0));
            var br = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            dip = new Rect(
                new Point(tl.X / sx, tl.Y / sy),
                new Point(br.X / sx, br.Y / sy));
            // Tiny or NaN results, and any exception from the conversion, report failure.
            return dip.Width > 2 && dip.Height > 2 && !double.IsNaN(dip.X) && !double.IsNaN(dip.Y);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when it actually left a frozen page and loaded the live page.
    /// </summary>
    internal bool EnsureLiveMeetingPageVisible()
    {
        if (_meetingDesktopOverlay)
            return false;

        if (!IsViewingFrozenMeetingPage)
            return false;

        PersistCurrentMeetingPage(abortIncomingInk: false);
        _meetingPages.CurrentIndex = LiveMeetingPageIndex;
        LoadCurrentMeetingPageIntoCanvas(abortIncomingInk: false);
        RefreshMeetingPageLabels();
        return true;
    }

    private void PersistCurrentMeetingPage(bool abortIncomingInk = true)
    {
        if (abortIncomingInk)
        {
            // Wet ink belongs to the old page; drop them before we swap canvases.
            _wetInkPlugIn?.AbortTransientWetStrokes();
            _inkAdapter?.ClearActiveDrawingTracking();
            CollapseEraserPreviewVisuals();
        }

        if (MeetingInkCanvas is null)
            return;

        // Clones are stored so the page store and the canvas never share Stroke objects; later
        // canvas edits reach the store only on the next persist.
        var snapshot = MeetingInkCanvas.Strokes.Select(s => s.Clone()).ToList();
        _meetingPages.SetStrokes(_meetingPages.CurrentIndex, snapshot);
    }

    private void LoadCurrentMeetingPageIntoCanvas(bool abortIncomingInk = true)
    {
        if (MeetingInkCanvas is null)
            return;

        HideSignatureDeleteMenu();

        // The flag is set for the bulk clear and re-add, and the finally block resets it even on
        // exception; the live view is notified once afterwards.
        _liveViewSuppressStrokeHook = true;

        try
        {
            if (abortIncomingInk)
            {
                _wetInkPlugIn?.AbortTransientWetStrokes();
                _inkAdapter?.ClearActiveDrawingTracking();
                CollapseEraserPreviewVisuals();

                // Wet ink on the main window's HID path is aborted too, so no stroke from the old
                // page can land on the new one.
                if (Application.Current?.MainWindow is MainWindow main)
                    main.AbortHidWetInkForMeetingPageChange();
            }

            MeetingInkCanvas.Strokes.Clear();
            foreach (var stroke in _meetingPages.StrokesOn(_meetingPages.CurrentIndex))
                MeetingInkCanvas.Strokes.Add(stroke.Clone());

            // Post-edit undo steps refer to the previous canvas strokes, so they are cleared once
            // the canvas is replaced.
            ClearPostEditUndo();
        }
        finally
        {
            _liveViewSuppressStrokeHook = false;
        }

        NotifyLiveViewPageLoaded();
        UpdateSignatureStage();
        DismissPageHint();
    }

    private void RefreshMeetingPageLabels()
    {
        UpdateMeetingStatusBadge();
        // The label is 1-based: index 0 of 3 pages shows page 1 of 3.
        EdgeRail?.SetPageLabel(CurrentMeetingPageIndex + 1, MeetingPageCount);
        if (_pagePreview is { IsVisible: true } preview)
            preview.SyncToCurrentPage();
    }

    internal void WriteMeetingSessionSnapshotOrClear()
    {
        // The canvas is persisted first so the snapshot includes strokes that are still only on
        // the canvas.
        PersistCurrentMeetingPage();
        if (!_meetingPages.AnyStrokes())
        {
            // With no ink now, a stored snapshot that still has ink is kept while the restore
            // prompt has not happened yet, so an empty session does not delete an unrestored one;
            // otherwise the file is deleted.
            if (!_sessionRestorePrompted && MeetingSessionSnapshotStore.HasInk())
                return;

            MeetingSessionSnapshotStore.Delete();
            return;
        }

        // A canvas 0.5 DIP or smaller records no size, and restore then leaves that page unscaled.
        float? canvasW = MeetingInkCanvas is { ActualWidth: > 0.5 }
            ? (float)MeetingInkCanvas.ActualWidth
            : null;
        float? canvasH = MeetingInkCanvas is { ActualHeight: > 0.5 }
            ? (float)MeetingInkCanvas.ActualHeight
            : null;

        var pages = new List<PageDto>(_meetingPages.Count);
        for (var i = 0; i < _meetingPages.Count; i++)
        {
            float? projW = null;
            float? projH = null;
            // A projection size is written only when this page has an entry larger than 1 in both
            // dimensions.
            if (i < _pageProjection.Count &&
                _pageProjection[i].Width > 1 &&
                _pageProjection[i].Height > 1)
            {
                projW = (float)_pageProjection[i].Width;
                projH = (float)_pageProjection[i].Height;
            }

            pages.Add(new PageDto
            {
                Strokes = XsboardStrokeSerializer.StrokesToDtos(_meetingPages.StrokesOn(i)),
                CanvasWidthDip = canvasW,
                CanvasHeightDip = canvasH,
                ProjectionWidthDip = projW,
                ProjectionHeightDip = projH
            });
        }

        MeetingSessionSnapshotStore.Save(new MeetingSessionSnapshotStore.SnapshotDto
        {
            CurrentIndex = _meetingPages.CurrentIndex,
            Pages = pages
        });
    }

    internal bool TryRestoreMeetingSessionSnapshot()
    {
        var dto = MeetingSessionSnapshotStore.TryLoad();
        // Returns false, with pages untouched, when the snapshot has no ink or no page list.
        if (!MeetingSessionSnapshotStore.SnapshotHasInk(dto) || dto!.Pages is null)
            return false;

        _meetingPages.Clear();
        // At most MaxMeetingPages pages are restored, and the saved current index is clamped into
        // the restored range.
        var take = Math.Min(MaxMeetingPages, dto.Pages.Count);
        for (var i = 0; i < take; i++)
        {
            var strokes = XsboardStrokeSerializer.PageDtoToStrokes(dto.Pages[i]);
            _meetingPages.AddPage(strokes, null);
        }

        if (_meetingPages.Count <= 0)
            _meetingPages.ResetToSingleEmptyPage();
        else
            _meetingPages.CurrentIndex = Math.Clamp(dto.CurrentIndex, 0, _meetingPages.Count - 1);

        // Strokes are scaled before the projections are recorded, and signature slots are rebuilt
        // from the scaled ink before the canvas loads it.
        TryScaleMeetingPagesToSnapshotCanvas(dto.Pages);
        RememberRestoredProjectionSizes(dto.Pages);

        // 若最后一页恢复后有墨迹且仍有空位，补一页空白，方便继续在"下一页"作答。
        var last = _meetingPages.Count - 1;
        if (last >= 0 &&
            _meetingPages.Count < MaxMeetingPages &&
            _meetingPages.StrokesOn(last).Count > 0)
        {
            _meetingPages.AddEmptyPage();
        }

        RebuildSignatureSlotsFromInk();
        LoadCurrentMeetingPageIntoCanvas();
        SyncMeetingInkStrokeScaleBaselineFromCanvas();
        RefreshMeetingPageLabels();
        return true;
    }

    internal void ResetMeetingPagesToEmpty()
    {
        // The canvas is persisted before the reset, and the per-page serial and projection lists
        // are cleared along with the pages.
        PersistCurrentMeetingPage();
        _meetingPages.ResetToSingleEmptyPage();
        ResetAllSignatureSerials();
        ClearPageProjection();
        LoadCurrentMeetingPageIntoCanvas();
        RefreshMeetingPageLabels();
    }

    private void TryScaleMeetingPagesToSnapshotCanvas(
        IReadOnlyList<PageDto> pageDtos)
    {
        if (MeetingInkCanvas is null || pageDtos.Count == 0)
            return;

        var w = MeetingInkCanvas.ActualWidth;
        var h = MeetingInkCanvas.ActualHeight;
        // Scaling needs a laid-out canvas; below 1 DIP nothing is scaled.
        if (w < 1 || h < 1)
            return;

        var n = Math.Min(_meetingPages.Count, pageDtos.Count);
        for (var i = 0; i < n; i++)
        {
            var saved = pageDtos[i];
            if (saved.CanvasWidthDip is not { } sw ||
                saved.CanvasHeightDip is not { } sh ||
                sw < 1 ||
                sh < 1)
                continue;

            var strokes = _meetingPages.StrokesOn(i);
            if (strokes.Count == 0)
                continue;

            // Scale is live size over saved size per page: saved 1280x720 on a live 1920x1080
            // canvas gives 1.5 on both axes. Pages with no saved size, no strokes or a ratio
            // within 0.0001 of 1 are skipped.
            var sx = (double)w / sw;
            var sy = (double)h / sh;
            if (Math.Abs(sx - 1) < 0.0001 && Math.Abs(sy - 1) < 0.0001)
                continue;

            InkCanvasStrokeCoordinateScaler.ScaleStrokes(strokes, sx, sy);
        }
    }

    private void RememberRestoredProjectionSizes(IReadOnlyList<PageDto> pageDtos)
    {
        ClearPageProjection();
        var liveW = MeetingInkCanvas?.ActualWidth ?? 0;
        var liveH = MeetingInkCanvas?.ActualHeight ?? 0;
        var n = Math.Min(_meetingPages.Count, pageDtos.Count);

        for (var i = 0; i < n; i++)
        {
            var saved = pageDtos[i];
            if (saved.ProjectionWidthDip is not { } pw ||
                saved.ProjectionHeightDip is not { } ph ||
                pw < 1 ||
                ph < 1)
            {
                // A zero size placeholder keeps _pageProjection indices aligned with pages that
                // have no saved projection.
                _pageProjection.Add(new Size(0, 0));
                continue;
            }

            // Projections scale by the same canvas ratio: projection 1000x500 saved with a
            // 1280x720 canvas becomes 1500x750 on 1920x1080; without valid sizes the scale stays
            // 1.
            var scaleX = 1d;
            var scaleY = 1d;
            if (saved.CanvasWidthDip is { } sw &&
                saved.CanvasHeightDip is { } sh &&
                sw > 1 &&
                sh > 1 &&
                liveW > 1 &&
                liveH > 1)
            {
                scaleX = liveW / sw;
                scaleY = liveH / sh;
            }

            _pageProjection.Add(new Size(pw * scaleX, ph * scaleY));
        }
    }

    internal bool IsPostMeetingEditActive => _postMeetingEditActive;

    internal event EventHandler? PostMeetingEditChanged;

    /// <summary>会议 More 菜单 / 底栏重复按钮：进入或退出会议后批注。</summary>
    internal void TogglePostMeetingEdit()
    {
        if (_meetingDesktopOverlay)
            return;

        // When annotation is on but its bar has slid off screen, a press brings the bar back
        // instead of leaving the mode.
        if (_postMeetingEditActive && IsPostEditBarOffScreen())
        {
            ExpandBottomChromeForPostEdit();
            return;
        }

        if (IsRapidPostEditToggle())
            return;

        // The tick is recorded before switching; leaving resets it to 0, so entering again right
        // after leaving is not debounced.
        _postEditToggleTick64 = Environment.TickCount64;

        if (_postMeetingEditActive)
            LeavePostMeetingEdit();
        else
            EnterPostMeetingEdit();
    }

    private bool IsRapidPostEditToggle()
    {
        // The window is the system double-click time clamped to 250–600 ms, e.g. 500 stays 500 and
        // 100 becomes 250; toggles inside it count as rapid and are ignored.
        var tol = System.Windows.Forms.SystemInformation.DoubleClickTime;
        if (tol < 250)
            tol = 250;
        if (tol > 600)
            tol = 600;
        return Environment.TickCount64 - _postEditToggleTick64 < tol;
    }

    private void EnterPostMeetingEdit()
    {
        if (_postMeetingEditActive || _meetingDesktopOverlay)
            return;

        // Signature drags, menus, clear confirmation and any page collect are ended before the
        // flag is set, so none of them runs in annotation mode.
        EndSignatureMouseDrag(true);
        HideSignatureDeleteMenu();
        CancelClearConfirm();
        CancelPageCollect();

        _postMeetingEditActive = true;
        DismissPageHint();
        AbortPostEditIncomingInk();
        // The undo stack is cleared so it holds only this session's edits.
        _postEditUndo.ClearAll();
        ApplyPostEditLocalInkFlags();
        ApplyPostEditToolPen();

        ApplyPostEditChromeVisibility();
        // Layout is updated before expanding so the bar's size is measured when the slide starts.
        BottomChromeSlideHost?.UpdateLayout();
        ExpandBottomChromeForPostEdit();
        RefreshPostEditUndoButtons();
        SetMoreMenuPostEditActive(true);
        UpdateMeetingStatusBadge();
        PostMeetingEditChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LeavePostMeetingEdit()
    {
        if (!_postMeetingEditActive)
            return;

        // Incoming ink is aborted while the flag is still set, then the mode is turned off and the
        // expand-on-resize handler is detached.
        AbortPostEditIncomingInk();
        _postMeetingEditActive = false;
        _postEditToggleTick64 = 0;
        _postEditUndo.ClearAll();
        if (BottomChromeSlideHost is not null)
            BottomChromeSlideHost.SizeChanged -= OnBottomChromeHostSizedForPostEditExpand;
        SetPostEditEraserSizeFlyoutOpen(false);
        ApplyPostEditLocalInkFlags();

        if (_inkAdapter is not null)
        {
            _inkAdapter.ToolEraserMode = false;
            _inkAdapter.IsPenMode = true;
        }

        // The tool returns to pen and the bottom chrome collapses before the visibility pass.
        SetBottomChromeCollapsed(true);
        ApplyPostEditChromeVisibility();
        RefreshPostEditUndoButtons();
        SetMoreMenuPostEditActive(false);
        UpdateMeetingStatusBadge();
        PostMeetingEditChanged?.Invoke(this, EventArgs.Empty);
        RefreshPageHint();
    }

    private void ApplyPostEditChromeVisibility()
    {
        if (PostEditBar is null)
        {
            UpdateSignatureStage();
            return;
        }

        if (_postMeetingEditActive)
            PostEditBar.Visibility = Visibility.Visible;
        else if (!_bottomChromeAnimating && _bottomChromeCollapsed)
            PostEditBar.Visibility = Visibility.Collapsed;

        UpdateSignatureStage();
    }

    private void ApplyPostEditLocalInkFlags()
    {
        if (_inkAdapter is null)
            return;

        // 非批注：只画 XSBoard HID 墨水，鼠标不落墨。
        // 批注：恢复本机鼠标 / 笔光标画画。
        _inkAdapter.IgnoreRealMouseInk = !_postMeetingEditActive;
        _inkAdapter.AcceptSystemTouch = _postMeetingEditActive;
    }

    private void AbortPostEditIncomingInk()
    {
        _wetInkPlugIn?.AbortTransientWetStrokes();
        _inkAdapter?.ClearActiveDrawingTracking();
        CollapseEraserPreviewVisuals();
    }

    private void WirePostEditBar()
    {
        // The flag makes wiring run once, so repeated calls cannot attach duplicate click
        // handlers.
        if (_postEditBarWired)
            return;

        _postEditBarWired = true;
        BottomToolbarControl.WireButton(
            PostEditBar?.PenButtonControl,
            OnPostEditPenClicked);
        BottomToolbarControl.WireButton(
            PostEditBar?.EraserButtonControl,
            OnPostEditEraserClicked);
        BottomToolbarControl.WireButton(
            PostEditBar?.UndoButtonControl,
            OnPostEditUndoClicked);
        BottomToolbarControl.WireButton(
            PostEditBar?.RedoButtonControl,
            OnPostEditRedoClicked);
        BottomToolbarControl.WireButton(
            PostEditBar?.DoneButtonControl,
            OnPostEditDoneClicked);
        WirePostEditEraserSizeFlyout();

        PostEditBar?.ApplyLanguage();
        PostEditBar?.SetPenIconColor(_meetingInkColor);
        RefreshPostEditUndoButtons();
    }

    private void OnPostEditPenClicked(object sender, RoutedEventArgs e)
    {
        if (!_postMeetingEditActive)
            return;

        // In eraser mode the pen button returns to the pen; if the pen is already active it cycles
        // the pen color.
        if (_inkAdapter?.ToolEraserMode == true)
            ApplyPostEditToolPen();
        else
            CycleMeetingPenColor();
    }

    private void OnPostEditEraserClicked(object sender, RoutedEventArgs e)
    {
        if (!_postMeetingEditActive)
            return;

        var wasEraser = _inkAdapter?.ToolEraserMode == true;
        var flyoutWasOpen = IsPostEditEraserSizeFlyoutOpen;

        ApplyPostEditToolEraser();

        // A second eraser click with its size flyout open closes the flyout; every other click
        // selects the eraser and opens the flyout.
        if (wasEraser && flyoutWasOpen)
            SetPostEditEraserSizeFlyoutOpen(false);
        else
            SetPostEditEraserSizeFlyoutOpen(true);
    }

    private void OnPostEditUndoClicked(object sender, RoutedEventArgs e) => UndoPostEditLast();

    private void OnPostEditRedoClicked(object sender, RoutedEventArgs e) => RedoPostEditLast();

    private void OnPostEditDoneClicked(object sender, RoutedEventArgs e) => LeavePostMeetingEdit();

    private void ApplyPostEditToolPen()
    {
        SetPostEditEraserSizeFlyoutOpen(false);
        if (_inkAdapter is not null)
        {
            _inkAdapter.ToolEraserMode = false;
            _inkAdapter.IsPenMode = true;
        }

        PostEditBar?.SetPenToolSelected(true);
        PostEditBar?.SetEraserToolSelected(false);
        ApplyMeetingPenStyle();
    }

    private void ApplyPostEditToolEraser()
    {
        if (_inkAdapter is not null)
        {
            _inkAdapter.IsPenMode = false;
            _inkAdapter.ToolEraserMode = true;
        }

        PostEditBar?.SetPenToolSelected(false);
        PostEditBar?.SetEraserToolSelected(true);
    }

    private void OnMeetingDryStrokeCollected(Stroke stroke)
    {
        if (!_postMeetingEditActive)
            return;
        // Outside annotation mode dry strokes are not recorded for undo.
        PushPostEditStrokeToUndo(stroke);
    }

    private void OnMeetingDryInkSessionCompleted(IReadOnlyList<Stroke> sessionStrokes)
    {
        if (!_postMeetingEditActive || MeetingInkCanvas is null)
            return;

        if (sessionStrokes is null || sessionStrokes.Count == 0)
            return;

        // A step is pushed only when every session stroke is still on the canvas; otherwise the
        // step is dropped.
        var sessionSet = new HashSet<Stroke>(sessionStrokes);
        var countInSet = 0;
        foreach (var s in MeetingInkCanvas.Strokes)
        {
            if (sessionSet.Contains(s))
                countInSet++;
        }

        if (countInSet != sessionStrokes.Count)
            return;

        var canvas = MeetingInkCanvas.Strokes;
        var total = canvas.Count;
        var before = new List<Stroke>(Math.Max(0, total - sessionStrokes.Count));
        var after = new List<Stroke>(total);
        // after is the full canvas in canvas order, and before is the same list without the
        // session strokes, so undo restores the canvas as it was before the session.
        foreach (var s in canvas)
        {
            after.Add(s);
            if (!sessionSet.Contains(s))
                before.Add(s);
        }

        _postEditUndo.Push(new CanvasSnapshotUndoStep(
            before,
            after,
            SnapshotCanvasKind.Main));
        RefreshPostEditUndoButtons();
    }

    private void OnMeetingWetStrokeCommitted(Stroke stroke)
    {
        // Any committed wet stroke cancels a pending clear confirmation, even outside annotation
        // mode.
        CancelClearConfirm();
        if (!_postMeetingEditActive)
            return;
        PushPostEditStrokeToUndo(stroke);
    }

    private void OnMeetingEraserUndoSessionCommitted(
        IReadOnlyList<Stroke> before,
        IReadOnlyList<Stroke> after)
    {
        if (!_postMeetingEditActive)
            return;

        // The lists are copied so later changes by the caller cannot alter the recorded step.
        _postEditUndo.Push(new CanvasSnapshotUndoStep(
            before.ToList(),
            after.ToList(),
            SnapshotCanvasKind.Main));
        RefreshPostEditUndoButtons();
    }
}
