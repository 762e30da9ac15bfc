/*
 * Manages the board's pages and their bottom-bar thumbnails: it adds, deletes and switches pages,
 * clears one device region's strokes from page 0, and renders and caches a small bitmap per page.
 * Each page change first persists the displayed canvases into the page store, then changes the
 * store, reloads the canvases and refreshes the page number and thumbnails. A thumbnail host is
 * registered by page index, and a missing cache entry queues a background walk that renders one
 * stale page per dispatcher turn until a full lap finds none stale. A cache entry stays valid
 * while its content and chrome signatures match freshly computed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Prompt;
using CalmeFen.BoardInBoard;
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
using CalmeFen.Undo;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Size of a page thumbnail in the bottom page bar, in DIP.</summary>
    private const double PageThumbCardW = 160;
    /// <summary>
    /// Used both as the render size and as the displayed size of every thumbnail, so bitmaps are
    /// drawn at card size and shown without rescaling.
    /// </summary>
    private const double PageThumbCardH = 90;

    /// <summary>The board's background grid.</summary>
    private BoardGridType _boardGridType;
    /// <summary>Keeps the page number still while imported courseware pages arrive.</summary>
    private bool _freezePageNumberDuringCoursewareImport;
    /// <summary>
    /// Set while a Render-priority refresh of the displayed pages is pending, so repeated requests
    /// share one dispatch.
    /// </summary>
    private bool _pageThumbDisplayedQueued;
    /// <summary>
    /// Set while a Background-priority stale-thumbnail walk step is pending, so at most one step is
    /// queued at a time.
    /// </summary>
    private bool _pageThumbWalkQueued;
    /// <summary>
    /// Page index where the next walk step starts scanning; it wraps modulo the page count and is
    /// reset to 0 when out of range.
    /// </summary>
    private int _pageThumbWalkCursor;
    /// <summary>Signature of page 0 when it was set aside as the HID writing page.</summary>
    private bool _hidWritingPageReserved;
    private int _hidWritingPageSig;

    /// <summary>
    /// Maps a canvas-local rectangle to screen coordinates and divides by the DPI scale to get DIP,
    /// e.g. a screen X of 300 at DpiScaleX 1.5 becomes 200. Regions under 2 on a side are rejected
    /// before conversion, and results under 2, or with NaN corners, are rejected after it. Any
    /// exception, such as PointToScreen on a visual not connected to a presentation source, returns
    /// false with an empty rect.
    /// </summary>
    private static bool TryCanvasRegionScreenDip(
        FrameworkElement canvas,
        double x,
        double y,
        double w,
        double h,
        out Rect dip)
    {
        dip = Rect.Empty;
        if (w < 2 || h < 2)
            return false;

        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(canvas);
            // A DPI scale at or below 0.01 is treated as 1, so the division never inflates
            // coordinates or divides by zero.
            double scaleX = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            double scaleY = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            Point topLeft = canvas.PointToScreen(new Point(x, y));
            Point bottomRight = canvas.PointToScreen(new Point(x + w, y + h));
            dip = new Rect(
                new Point(topLeft.X / scaleX, topLeft.Y / scaleY),
                new Point(bottomRight.X / scaleX, bottomRight.Y / scaleY));
            return dip.Width > 2 && dip.Height > 2 && !double.IsNaN(dip.X) && !double.IsNaN(dip.Y);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same conversion for the whole element, from (0,0) to its ActualWidth and ActualHeight; there
    /// is no size check beforehand, so an unlaid-out element is rejected only by the result check.
    /// </summary>
    private static bool TryElementScreenDip(FrameworkElement element, out Rect dip)
    {
        dip = Rect.Empty;
        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(element);
            double scaleX = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            double scaleY = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            Point topLeft = element.PointToScreen(new Point(0, 0));
            Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            dip = new Rect(
                new Point(topLeft.X / scaleX, topLeft.Y / scaleY),
                new Point(bottomRight.X / scaleX, bottomRight.Y / scaleY));
            return dip.Width > 2 && dip.Height > 2 && !double.IsNaN(dip.X) && !double.IsNaN(dip.Y);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes from page 0 every stroke that StrokeBelongsToDeviceRegion places in the given
    /// device's content rectangle, as one undoable step. The rectangle comes from the canvas's
    /// laid-out size, so nothing happens before layout gives the canvas a size of at least 1 by 1.
    /// </summary>
    private void TryClearHidDeviceStrokesOnFirstPage(int deviceIndex)
    {
        if (MainInkCanvas == null)
            return;

        double canvasW = MainInkCanvas.ActualWidth;
        double canvasH = MainInkCanvas.ActualHeight;
        if (canvasW < 1 || canvasH < 1)
            return;

        if (!TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH, out double x, out double y, out double w, out double h))
            return;

        // Persisting first makes page 0 in the store include strokes still held only by a
        // displayed canvas, so they are tested and kept or removed too.
        PersistAllDisplayedPagesToStore();
        var region = new Rect(x, y, w, h);
        // Clones form the undo snapshot, so later changes to the live strokes cannot alter what
        // undo restores.
        var before = new List<Stroke>(_inkPages.StrokesOn(0).Count);
        foreach (var stroke in _inkPages.StrokesOn(0))
            before.Add(stroke.Clone());

        var kept = new List<Stroke>();
        int removed = 0;
        foreach (var stroke in _inkPages.StrokesOn(0))
        {
            if (StrokeBelongsToDeviceRegion(stroke, region))
                removed++;
            else
                kept.Add(stroke);
        }

        // With nothing removed, the page, the canvases and the undo stack are left untouched.
        if (removed == 0)
            return;

        _inkPages.SetStrokes(0, kept);
        var after = new List<Stroke>(kept.Count);
        foreach (var stroke in kept)
            after.Add(stroke.Clone());

        // The snapshot is tagged for the main canvas when page 0 is the current page, otherwise
        // for the HID background canvas.
        var canvasKind = _inkPages.CurrentIndex == 0
            ? SnapshotCanvasKind.Main
            : SnapshotCanvasKind.HidBackground;
        _undoController.Push(new CanvasSnapshotUndoStep(before, after, canvasKind));
        // Reloads both canvases from the store so they show the trimmed page 0.
        ReloadDisplayedInkPagesPreservingHidZoom();
        _inkAdapter?.ClearActiveDrawingTracking();
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        UpdatePageNavigationUi();
        RefreshPageThumbnails();
    }

    /// <summary>
    /// Returns true if any page has a background, image, text or stroke, or the board-in-board
    /// session has strokes, despite the method name. Displayed canvases and the board-in-board page
    /// are persisted and the image and text stores are resized to the page count first, so the
    /// checks see current data in lists that line up with the pages.
    /// </summary>
    private bool DocumentHasAnyStrokeContent()
    {
        if (IsClassroomSessionCanvasUsable())
            PersistAllDisplayedPagesToStore();

        _boardInBoardPanel?.PersistCurrentPage();
        SyncPageBackgroundListCountToStore();
        SyncPageImageStoreCountToStrokeStore();
        SyncPageTextStoreCountToStrokeStore();

        if (_inkPages.AnyBackgrounds())
            return true;
        if (_pageImageStore.Any(page => page.Count > 0))
            return true;
        if (_pageTextStore.Any(page => page.Count > 0))
            return true;
        if (_inkPages.AnyStrokes())
            return true;

        return _boardInBoardSession.HasAnyStrokes();
    }

    private void ToolbarNewSessionButton_Click(object sender, RoutedEventArgs e)
    {
        TryAddNewInkPage();
    }

    /// <summary>
    /// Appends an empty page, capped at MaxInkPages, and makes it current while the HID active page
    /// returns to 0. The undo history is cleared, so no earlier step can be undone on the new
    /// layout.
    /// </summary>
    private void TryAddNewInkPage()
    {
        if (_inkPages.Count >= MaxInkPages)
        {
            ShowAppPromptCooperatingWithAiAnswer(
                string.Format(Localizer.GetString("message.max_pages_reached"), MaxInkPages),
                Localizer.GetString("app.name"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                PromptVisualTone.Standard);
            return;
        }

        PersistAllDisplayedPagesToStore();
        AddEmptyInkPageWithStores();
        int nextIndex = _inkPages.Count - 1;
        _hidActivePageIndex = 0;
        _inkPages.CurrentIndex = nextIndex;
        LoadPageIntoMainInkCanvas(nextIndex);
        LoadHidActivePageIntoBackgroundCanvas();
        _inkAdapter?.ClearActiveDrawingTracking();
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        _undoController.ClearAll();
        UpdatePageNavigationUi();
        RefreshPageThumbnails();
        SetPagePreviewFlyoutOpen(false);
        UpdateHidDividerVisuals();
    }

    /// <summary>
    /// Does nothing on the first page; there is no wrap-around to the last.
    /// </summary>
    private void PrevPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_inkPages.CurrentIndex <= 0)
            return;

        SwitchToInkPage(_inkPages.CurrentIndex - 1);
    }

    /// <summary>
    /// Does nothing on the last page; there is no wrap-around to the first.
    /// </summary>
    private void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_inkPages.CurrentIndex >= _inkPages.Count - 1)
            return;

        SwitchToInkPage(_inkPages.CurrentIndex + 1);
    }

    /// <summary>
    /// Routes swipes through the button handlers so they get the same bounds checks.
    /// </summary>
    private void TurnClassroomPageFromFingerSwipe(bool previous)
    {
        if (previous)
        {
            PrevPageButton_Click(PrevPageButton, new RoutedEventArgs());
            return;
        }

        NextPageButton_Click(NextPageButton, new RoutedEventArgs());
    }

    /// <summary>
    /// The page number is 1-based, e.g. index 2 of 5 pages shows "3 / 5". It stays unchanged while
    /// a courseware import freezes it. The badge is rewritten only in the HID interconnect layout
    /// when the board is unlocked and the badge is visible.
    /// </summary>
    private void UpdatePageNavigationUi()
    {
        if (!_freezePageNumberDuringCoursewareImport)
            PageNumberText.Text = $"{_inkPages.CurrentIndex + 1} / {_inkPages.Count}";
        if (_hasHidInterconnectLayout && !_isBoardLocked && StatusBadge?.Visibility == Visibility.Visible && StatusBadgeText != null)
            StatusBadgeText.Text = FormatClassroomRecordingBadgeText();
    }

    /// <summary>
    /// Fits the board into a card of cw by ch with a 2 DIP inset, using one uniform scale and
    /// centering the result. The board size is the host's size, else the canvas's, else 1280 by
    /// 720. Example: card 160 by 90, board 1920 by 1080: the available area is 156 by 86, scale =
    /// min(0.08125, 0.0796) = 0.0796, drawn size 152.9 by 86, offsetX = 2 + (156 - 152.9) / 2 ≈
    /// 3.56, offsetY = 2.
    /// </summary>
    private void GetPagePreviewFit(
        double cw,
        double ch,
        out double scale,
        out double offsetX,
        out double offsetY,
        out double canvasW,
        out double canvasH)
    {
        canvasW = MainInkCanvasHost is { ActualWidth: > 1 } ? MainInkCanvasHost.ActualWidth
            : MainInkCanvas is { ActualWidth: > 1 } ? MainInkCanvas.ActualWidth
            : 1280;
        canvasH = MainInkCanvasHost is { ActualHeight: > 1 } ? MainInkCanvasHost.ActualHeight
            : MainInkCanvas is { ActualHeight: > 1 } ? MainInkCanvas.ActualHeight
            : 720;
        const double inset = 2;
        double avail = Math.Max(1, cw - 2 * inset);
        double availH = Math.Max(1, ch - 2 * inset);
        scale = Math.Min(avail / canvasW, availH / canvasH);
        // A non-positive, NaN or infinite scale falls back to 1.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
            scale = 1;
        double drawnW = canvasW * scale;
        double drawnH = canvasH * scale;
        offsetX = inset + (avail - drawnW) / 2;
        offsetY = inset + (availH - drawnH) / 2;
    }

    /// <summary>
    /// Deletes a page after confirmation, refusing the HID recording first page and the only
    /// remaining page. A prompt can close the preview flyout, so it is reopened after each prompt
    /// if it was open beforehand.
    /// </summary>
    private void TryDeleteInkPage(int index)
    {
        if (index < 0 || index >= _inkPages.Count)
            return;

        bool keepPreviewAfterPrompt = IsPagePreviewFlyoutOpen;

        if (IsHidRecordingFirstPage(index))
        {
            ShowAppPromptCooperatingWithAiAnswer(
                Localizer.GetString("message.cannot_delete_hid_recording_page"),
                Localizer.GetString("app.name"),
                MessageBoxButton.OK,
                MessageBoxImage.None,
                PromptVisualTone.Blocked);
            RestorePagePreviewAfterPrompt(keepPreviewAfterPrompt);
            return;
        }

        if (_inkPages.Count <= 1)
        {
            ShowAppPromptCooperatingWithAiAnswer(
                Localizer.GetString("message.cannot_delete_last_page"),
                Localizer.GetString("app.name"),
                MessageBoxButton.OK,
                MessageBoxImage.None,
                PromptVisualTone.Blocked);
            RestorePagePreviewAfterPrompt(keepPreviewAfterPrompt);
            return;
        }

        var confirm = ShowAppPromptCooperatingWithAiAnswer(
            string.Format(Localizer.GetString("dialog.delete_page_confirm"), index + 1),
            Localizer.GetString("dialog.delete_page_title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            PromptVisualTone.Standard);
        RestorePagePreviewAfterPrompt(keepPreviewAfterPrompt);

        if (confirm != MessageBoxResult.Yes)
            return;

        // Persists before removal so unsaved canvas ink is stored under the right indices before
        // they shift.
        PersistAllDisplayedPagesToStore();

        int currentIndex = _inkPages.CurrentIndex;
        int hidIndex = _hidActivePageIndex;

        RemoveInkPageWithStores(index);

        // A current page after the deleted one shifts down by one; if the current page itself was
        // deleted, the index stays put but is clamped to the new last page. Example: 5 pages,
        // current 4, delete 4 gives current 3; current 2, delete 1 gives current 1.
        if (currentIndex > index)
            currentIndex--;
        else if (currentIndex == index)
            currentIndex = Math.Min(currentIndex, _inkPages.Count - 1);

        // The HID page shifts the same way; if it was deleted, it goes to 0 in the interconnect
        // layout, otherwise to the last page.
        if (hidIndex > index)
            hidIndex--;
        else if (hidIndex == index)
            hidIndex = _hasHidInterconnectLayout ? 0 : _inkPages.Count - 1;

        _inkPages.CurrentIndex = Math.Max(0, currentIndex);
        // In the interconnect layout the HID active page is always 0; otherwise it is clamped into
        // range.
        _hidActivePageIndex = _hasHidInterconnectLayout
            ? 0
            : Math.Max(0, Math.Min(hidIndex, _inkPages.Count - 1));

        LoadPageIntoMainInkCanvas(_inkPages.CurrentIndex);
        LoadHidActivePageIntoBackgroundCanvas();
        _undoController.ClearAll();
        _inkAdapter?.ClearActiveDrawingTracking();
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        UpdatePageNavigationUi();
        RestorePagePreviewAfterPrompt(keepPreviewAfterPrompt);
        // With the preview open, its own thumbnails are refreshed; otherwise the window's
        // thumbnails are.
        if (keepPreviewAfterPrompt)
            _pagePreview?.RefreshPageThumbnails();
        else
            RefreshPageThumbnails();
        UpdateHidDividerVisuals();
    }

    /// <summary>
    /// Reopens the flyout only when it was open before the prompt and is now closed.
    /// </summary>
    private void RestorePagePreviewAfterPrompt(bool keepPreview)
    {
        if (!keepPreview || IsPagePreviewFlyoutOpen)
            return;

        SetPagePreviewFlyoutOpen(true);
    }

    /// <summary>
    /// Registers host as the thumbnail target for the page and shows its cached image, if any. The
    /// host is cleared first, so an invalid index or an uncached page leaves it empty.
    /// </summary>
    private void TryFillPagePreviewThumbnail(
        Border host,
        int pageIndex,
        double cw,
        double ch)
    {
        host.Child = null;

        if (pageIndex < 0 || pageIndex >= _inkPages.Count)
            return;

        // Filling page 0 trims cache and host entries beyond the page count, so entries left by
        // deleted pages go away.
        if (pageIndex == 0)
        {
            if (_pageThumbCache.Count > _inkPages.Count)
                _pageThumbCache.RemoveRange(_inkPages.Count, _pageThumbCache.Count - _inkPages.Count);
            if (_pageThumbHosts.Count > _inkPages.Count)
                _pageThumbHosts.RemoveRange(_inkPages.Count, _pageThumbHosts.Count - _inkPages.Count);
        }
        // Pads the host list with nulls up to the index so it can be assigned by position.
        while (_pageThumbHosts.Count <= pageIndex)
            _pageThumbHosts.Add(null);
        _pageThumbHosts[pageIndex] = host;

        // With a zero-sized card, the host is registered but given no image.
        if (cw <= 0 || ch <= 0)
            return;

        // An uncached page starts the background walk at this index; the host meanwhile shows
        // whatever the cache holds.
        if (pageIndex >= _pageThumbCache.Count || _pageThumbCache[pageIndex] == null)
            QueueRemainingThumbnailFill(pageIndex);

        SetThumbHostChild(host, pageIndex, cw, ch);
    }

    /// <summary>
    /// Coalesces refresh requests into one Render-priority dispatch.
    /// </summary>
    private void QueueDisplayedThumbnailRefresh()
    {
        if (_pageThumbDisplayedQueued)
            return;

        _pageThumbDisplayedQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RefreshDisplayedPageThumbnails));
    }

    /// <summary>
    /// Clears the flag first so a request made during this run queues another. It persists both
    /// displayed canvases so the current page and the HID active page are captured with their live
    /// ink; the HID page is skipped when it is the same page.
    /// </summary>
    private void RefreshDisplayedPageThumbnails()
    {
        _pageThumbDisplayedQueued = false;
        if (_inkPages.Count == 0)
            return;

        int mainIndex = _inkPages.CurrentIndex;
        PersistMainPageToStore();
        PersistHidBackgroundToStore();
        CapturePageThumbnail(mainIndex);
        if (_hidActivePageIndex != mainIndex)
            CapturePageThumbnail(_hidActivePageIndex);
    }

    /// <summary>
    /// A non-negative preferIndex moves the walk's start only when no step is pending; the walk
    /// queues itself with -1 so its cursor is kept.
    /// </summary>
    private void QueueRemainingThumbnailFill(int preferIndex)
    {
        if (preferIndex >= 0 && !_pageThumbWalkQueued)
            _pageThumbWalkCursor = preferIndex;

        if (_pageThumbWalkQueued)
            return;

        _pageThumbWalkQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FillOneStaleThumbnail));
    }

    /// <summary>
    /// Renders at most one stale thumbnail per Background-priority dispatch, so the UI keeps
    /// responding between pages. It scans from the cursor with wrap-around, e.g. with 4 pages and
    /// cursor 2 it checks 2, 3, 0, 1. After rendering it moves the cursor past that page and queues
    /// the next step; a lap with no stale page ends the walk.
    /// </summary>
    private void FillOneStaleThumbnail()
    {
        _pageThumbWalkQueued = false;
        int count = _inkPages.Count;
        if (count == 0)
            return;

        if (_pageThumbWalkCursor < 0 || _pageThumbWalkCursor >= count)
            _pageThumbWalkCursor = 0;

        int start = _pageThumbWalkCursor;
        for (int step = 0; step < count; step++)
        {
            int i = (start + step) % count;
            // The current and HID pages are persisted before their signature is checked so it
            // reflects ink still on a canvas.
            if (i == _inkPages.CurrentIndex)
                PersistMainPageToStore();
            else if (i == _hidActivePageIndex)
                PersistHidBackgroundToStore();

            if (PageThumbnailIsCurrent(i))
                continue;

            CapturePageThumbnail(i);
            _pageThumbWalkCursor = (i + 1) % count;
            QueueRemainingThumbnailFill(preferIndex: -1);
            return;
        }
    }

    /// <summary>
    /// Renders only when the cached signatures are stale, then pushes the cached image to the
    /// page's registered host, if one is in the visual tree.
    /// </summary>
    private void CapturePageThumbnail(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _inkPages.Count)
            return;

        if (!PageThumbnailIsCurrent(pageIndex))
        {
            RenderPageThumbnail(
                pageIndex,
                PageThumbCardW,
                PageThumbCardH);
        }

        ApplyPageThumbToHost(
            pageIndex,
            PageThumbCardW,
            PageThumbCardH);
    }

    /// <summary>
    /// A missing or null entry counts as stale. An entry holding a null image for an empty page
    /// counts as current while its signatures match.
    /// </summary>
    private bool PageThumbnailIsCurrent(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _pageThumbCache.Count)
            return false;

        var cached = _pageThumbCache[pageIndex];
        if (cached == null)
            return false;

        var strokes = _inkPages.StrokesOn(pageIndex);
        GetPageThumbSigs(
            pageIndex,
            strokes,
            PageThumbCardW,
            PageThumbCardH,
            out int contentSig,
            out int chromeSig);
        return cached.ContentSig == contentSig && cached.ChromeSig == chromeSig;
    }

    private void RenderPageThumbnail(int pageIndex, double cw, double ch)
    {
        if (pageIndex < 0 || pageIndex >= _inkPages.Count || cw <= 0 || ch <= 0)
            return;

        var strokes = _inkPages.StrokesOn(pageIndex);
        bool hasBg = _inkPages.HasBackground(pageIndex);
        bool paintGrid = !hasBg && _boardGridType != BoardGridType.None && BoardGridCanvas?.Background != null;
        bool hasImages = pageIndex < _pageImageStore.Count && _pageImageStore[pageIndex].Count > 0;
        bool hasTexts = pageIndex < _pageTextStore.Count && _pageTextStore[pageIndex].Count > 0;
        GetPageThumbSigs(pageIndex, strokes, cw, ch, out int contentSig, out int chromeSig);

        // An empty page stores an entry with a null image, so the walk does not render it again
        // and the host shows nothing.
        if (strokes.Count == 0 && !hasBg && !paintGrid && !hasImages && !hasTexts)
        {
            StorePageThumbCache(pageIndex, contentSig, chromeSig, null);
            return;
        }

        GetPagePreviewFit(cw, ch, out double scale, out double offsetX, out double offsetY, out _, out _);
        // Renders at device pixels, e.g. 1.5 pixels per DIP turns a 160 by 90 card into 240 by 135
        // pixels at 144 DPI.
        double pixelsPerDip = PageThumbPixelsPerDip();
        int pixW = Math.Max(1, (int)Math.Ceiling(cw * pixelsPerDip));
        int pixH = Math.Max(1, (int)Math.Ceiling(ch * pixelsPerDip));
        double renderDpi = 96 * pixelsPerDip;

        BitmapSource? bg = null;
        if (hasBg)
        {
            // The current page reuses the live background bitmap when it is visible; other pages
            // decode their background at the thumbnail's pixel width.
            if (pageIndex == _inkPages.CurrentIndex
                && PageBackgroundImage is { Visibility: Visibility.Visible } live
                && live.Source is BitmapSource liveSource)
                bg = liveSource;
            else
                bg = _inkPages.DecodeBackground(pageIndex, pixW);
        }

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (bg != null)
            {
                // UniformToFill covers the whole card and may crop the background.
                dc.DrawRectangle(
                    new ImageBrush(bg) { Stretch = Stretch.UniformToFill },
                    null,
                    new Rect(0, 0, cw, ch));
            }
            else
            {
                dc.DrawRectangle(
                    new SolidColorBrush(_boardBackgroundColor),
                    null,
                    new Rect(0, 0, cw, ch));
            }

            // The grid is drawn only when no background bitmap was drawn.
            if (bg == null && _boardGridType != BoardGridType.None && BoardGridCanvas?.Background != null)
                dc.DrawRectangle(BoardGridCanvas.Background, null, new Rect(0, 0, cw, ch));

            // Scales then translates, mapping board coordinates into the card; the overlays
            // therefore get identity scale and offset.
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(scale, scale));
            transform.Children.Add(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(transform);
            // Draw order: below-ink images, below-ink texts, strokes (highlighters before pens),
            // above-ink images, then above-ink texts.
            DrawPageImagesToDc(
                dc,
                pageIndex,
                scale: 1,
                offsetX: 0,
                offsetY: 0,
                aboveInkFilter: false);
            DrawPageTextsToDc(
                dc,
                pageIndex,
                scale: 1,
                offsetX: 0,
                offsetY: 0,
                aboveInkFilter: false);
            InkPenDrawingAttributes.DrawStrokesHighlighterThenPen(dc, strokes);
            DrawPageImagesToDc(
                dc,
                pageIndex,
                scale: 1,
                offsetX: 0,
                offsetY: 0,
                aboveInkFilter: true);
            DrawPageTextsToDc(
                dc,
                pageIndex,
                scale: 1,
                offsetX: 0,
                offsetY: 0,
                aboveInkFilter: true);
            dc.Pop();
        }

        var bmp = new RenderTargetBitmap(
            pixW,
            pixH,
            renderDpi,
            renderDpi,
            PixelFormats.Pbgra32);
        bmp.Render(dv);
        // Freezing makes the bitmap immutable, so every Image showing it can share it.
        if (bmp.CanFreeze)
            bmp.Freeze();

        StorePageThumbCache(pageIndex, contentSig, chromeSig, bmp);
    }

    /// <summary>
    /// The content signature depends on the page's data; the chrome signature depends on board
    /// colour, grid type, board size and DPI, so any change to those invalidates every thumbnail.
    /// </summary>
    private void GetPageThumbSigs(
        int pageIndex,
        List<Stroke> strokes,
        double cw,
        double ch,
        out int contentSig,
        out int chromeSig)
    {
        double pixelsPerDip = PageThumbPixelsPerDip();
        GetPagePreviewFit(cw, ch, out _, out _, out _, out double boardW, out double boardH);
        contentSig = PageThumbContentSig(pageIndex, strokes);
        chromeSig = PageThumbChromeSig(boardW, boardH, pixelsPerDip);
    }

    /// <summary>
    /// Leaves an existing Image alone when it already shows the same bitmap reference; otherwise it
    /// replaces the child, or clears it when there is no image. Fill is used because the bitmap was
    /// rendered at card size.
    /// </summary>
    private void SetThumbHostChild(Border host, int pageIndex, double cw, double ch)
    {
        ImageSource? src = pageIndex >= 0 && pageIndex < _pageThumbCache.Count
            ? _pageThumbCache[pageIndex]?.Image
            : null;

        if (host.Child is Image imageChild && ReferenceEquals(imageChild.Source, src))
            return;

        host.Child = src == null
            ? null
            : new Image
            {
                Width = cw,
                Height = ch,
                Source = src,
                Stretch = Stretch.Fill
            };
    }

    /// <summary>
    /// The unsigned compare rejects negative and too-large indices at once; hosts that are
    /// unregistered or detached from a parent are skipped.
    /// </summary>
    private void ApplyPageThumbToHost(int pageIndex, double cw, double ch)
    {
        if ((uint)pageIndex >= (uint)_pageThumbHosts.Count)
            return;

        var host = _pageThumbHosts[pageIndex];
        if (host == null || host.Parent == null)
            return;

        SetThumbHostChild(host, pageIndex, cw, ch);
    }

    /// <summary>
    /// Inserts a null slot at index in both lists, padding each with nulls first. This shifts later
    /// pages' entries along with their pages and leaves the new page stale. Example: a cache of 2
    /// entries with insert at 4 is padded to 4, then gets a null at index 4.
    /// </summary>
    private void InsertPageThumbSlot(int index)
    {
        if (index < 0)
            return;

        while (_pageThumbCache.Count < index)
            _pageThumbCache.Add(null);
        if (index <= _pageThumbCache.Count)
            _pageThumbCache.Insert(index, null);

        while (_pageThumbHosts.Count < index)
            _pageThumbHosts.Add(null);
        if (index <= _pageThumbHosts.Count)
            _pageThumbHosts.Insert(index, null);
    }

    /// <summary>
    /// Grows the cache with nulls as needed and replaces the page's entry with a new one.
    /// </summary>
    private void StorePageThumbCache(
        int pageIndex,
        int contentSig,
        int chromeSig,
        ImageSource? image)
    {
        while (_pageThumbCache.Count <= pageIndex)
            _pageThumbCache.Add(null);

        _pageThumbCache[pageIndex] = new PageThumbCache
        {
            ContentSig = contentSig,
            ChromeSig = chromeSig,
            Image = image
        };
    }

    /// <summary>
    /// Folds values into a 31-multiplier hash; unchecked lets overflow wrap. The background counts
    /// by array reference, so a new byte array changes the signature even with equal bytes. Each
    /// stroke adds its point count, colour packed as A,B,G,R bytes from high to low, highlighter
    /// flag, pen size and every point. Coordinates go through float bits, so changes smaller than
    /// float precision are not seen.
    /// </summary>
    private int PageThumbContentSig(int pageIndex, List<Stroke> strokes)
    {
        unchecked
        {
            int sig = 0;
            byte[]? bg = _inkPages.BackgroundPngOn(pageIndex);
            sig = sig * 31 + (bg == null ? 0 : RuntimeHelpers.GetHashCode(bg));
            sig = sig * 31 + PageThumbOverlaySig(pageIndex);
            sig = sig * 31 + strokes.Count;
            for (int si = 0; si < strokes.Count; si++)
            {
                var pts = strokes[si].StylusPoints;
                sig = sig * 31 + pts.Count;
                var da = strokes[si].DrawingAttributes;
                sig = sig * 31 + (int)da.Color.R + ((int)da.Color.G << 8) + ((int)da.Color.B << 16) + ((int)da.Color.A << 24);
                sig = sig * 31 + (da.IsHighlighter ? 1 : 0);
                sig = sig * 31 + ThumbFloatBits(da.Width);
                sig = sig * 31 + ThumbFloatBits(da.Height);
                for (int pi = 0; pi < pts.Count; pi++)
                {
                    sig = sig * 31 + ThumbFloatBits(pts[pi].X);
                    sig = sig * 31 + ThumbFloatBits(pts[pi].Y);
                }
            }

            return sig;
        }
    }

    /// <summary>
    /// Rounds sizes to whole DIP and pixelsPerDip to thousandths, e.g. 1.25 becomes 1250.
    /// </summary>
    private int PageThumbChromeSig(double canvasW, double canvasH, double pixelsPerDip)
    {
        unchecked
        {
            int sig = 0;
            sig = sig * 31 + ((int)_boardBackgroundColor.R + ((int)_boardBackgroundColor.G << 8)
                + ((int)_boardBackgroundColor.B << 16) + ((int)_boardBackgroundColor.A << 24));
            sig = sig * 31 + (int)_boardGridType;
            sig = sig * 31 + (int)Math.Round(canvasW);
            sig = sig * 31 + (int)Math.Round(canvasH);
            sig = sig * 31 + (int)Math.Round(pixelsPerDip * 1000);
            return sig;
        }
    }

    /// <summary>
    /// Hashes images by source reference, geometry, z-order and above-ink flag, then a constant 17
    /// as a separator, then texts by content, geometry, font, weight, colour, z-order and above-ink
    /// flag. Pages outside either store contribute only the counts and separator that are reached.
    /// </summary>
    private int PageThumbOverlaySig(int pageIndex)
    {
        unchecked
        {
            int sig = 0;
            if (pageIndex >= 0 && pageIndex < _pageImageStore.Count)
            {
                var images = _pageImageStore[pageIndex];
                sig = images.Count;
                for (int i = 0; i < images.Count; i++)
                {
                    var item = images[i];
                    sig = sig * 31 + (item.Source == null ? 0 : RuntimeHelpers.GetHashCode(item.Source));
                    sig = sig * 31 + ThumbFloatBits(item.CenterX);
                    sig = sig * 31 + ThumbFloatBits(item.CenterY);
                    sig = sig * 31 + ThumbFloatBits(item.Width);
                    sig = sig * 31 + ThumbFloatBits(item.Height);
                    sig = sig * 31 + ThumbFloatBits(item.AngleDegrees);
                    sig = sig * 31 + item.ZIndex;
                    sig = sig * 31 + (item.IsAboveInk ? 1 : 0);
                }
            }

            sig = sig * 31 + 17;
            if (pageIndex >= 0 && pageIndex < _pageTextStore.Count)
            {
                var texts = _pageTextStore[pageIndex];
                sig = sig * 31 + texts.Count;
                for (int i = 0; i < texts.Count; i++)
                {
                    var item = texts[i];
                    sig = sig * 31 + (item.Text?.GetHashCode() ?? 0);
                    sig = sig * 31 + ThumbFloatBits(item.CenterX);
                    sig = sig * 31 + ThumbFloatBits(item.CenterY);
                    sig = sig * 31 + ThumbFloatBits(item.Width);
                    sig = sig * 31 + ThumbFloatBits(item.Height);
                    sig = sig * 31 + ThumbFloatBits(item.AngleDegrees);
                    sig = sig * 31 + ThumbFloatBits(item.FontSize);
                    sig = sig * 31 + (item.FontFamily?.GetHashCode() ?? 0);
                    sig = sig * 31 + item.FontWeight.ToOpenTypeWeight();
                    sig = sig * 31 + (int)item.ColorArgb;
                    sig = sig * 31 + item.ZIndex;
                    sig = sig * 31 + (item.IsAboveInk ? 1 : 0);
                }
            }

            return sig;
        }
    }

    /// <summary>
    /// Narrows to float and returns its raw 32-bit pattern as the hash input.
    /// </summary>
    private static int ThumbFloatBits(double value)
    {
        return BitConverter.SingleToInt32Bits((float)value);
    }

    /// <summary>
    /// Returns 1.0 before the window is loaded, on any exception, or when the value is NaN or
    /// outside 0.5 to 4.0.
    /// </summary>
    private double PageThumbPixelsPerDip()
    {
        try
        {
            double ppd = IsLoaded
                ? VisualTreeHelper.GetDpi(this).PixelsPerDip
                : 1.0;
            return ppd < 0.5 || double.IsNaN(ppd) || ppd > 4.0 ? 1.0 : ppd;
        }
        catch
        {
            return 1.0;
        }
    }

    private void PageNumberButton_Click(object? sender, RoutedEventArgs e)
    {
        TogglePagePreviewPanel();
    }

    /// <summary>
    /// True only while an edit is flagged active and both its text box and its item are set.
    /// </summary>
    private bool IsInlinePageTextEditActive =>
        _inlineEditActive && _inlineEditBox != null && _inlineEditItem != null;
}
