/*
 * Keeps a multi-page board in a page store and shows it on two canvases. `_inkPages` holds strokes
 * and backgrounds, and parallel lists hold images, texts and thumbnail slots; the lists must keep
 * the same page indices, so pages are added, inserted and removed through helpers that touch all
 * of them. The main canvas shows the current page, and a hidden HID background canvas shows the
 * HID-active page when that is a different page. Switching pages writes both canvases back to the
 * store, loads the new page and clears undo. Opening and saving convert between the store and
 * `DocumentDto`, with saved pages rescaled once the canvas is laid out. Strokes in a HID region of
 * page 0 can be copied onto a new page 1, shown by a flying snapshot that lands on its thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Windows.Point;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.Pages;
using CalmeFen.PageTexts;
using CalmeFen.Undo;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Most pages a board holds; adding, opening and HID page saving stop there.</summary>
    internal const int MaxInkPages = 50;

    /// <summary>Pen, eraser, selection and shape input on the main canvas and on the HID page canvas.</summary>
    private InkCanvasStrokeAdapter? _inkAdapter;
    /// <summary>
    /// Adapter for the hidden HID background canvas, created in SetupHidBackgroundInkAdapter;
    /// GetInkAdapterForHid returns it only while the HID-active page differs from the current page.
    /// </summary>
    private InkCanvasStrokeAdapter? _inkAdapterHidPage;
    /// <summary>Wet-ink preview of the main canvas.</summary>
    private XsWetInkStylusPlugIn? _mainWetInkPlugIn;
    /// <summary>Where the wet strokes are drawn, on their own ink thread.</summary>
    private FloatingLineVisualHost? _mainWetPreviewHost;
    private InkPreviewDispatcherManager? _mainWetInkPreviewDispatcher;
    private LaserPointerLayer? _laserPointerLayer;
    /// <summary>The eraser's last outline on the main canvas, while it is shown.</summary>
    private InkEraserPreviewInfo? _lastMainInkEraserPreview;

    /// <summary>The board document the pages came from or were last saved to; null for a new board.</summary>
    private string? _currentFilePath;

    /// <summary>The flight of a HID region saved to a new page, while it runs.</summary>
    private PageCollectFlyer? _hidSaveCollect;
    /// <summary>
    /// Closes the page preview 5 seconds after a flight lands, when the preview was opened only for
    /// that flight; null when no close is pending.
    /// </summary>
    private DispatcherTimer? _hidCollectPreviewHideTimer;
    /// <summary>
    /// Set by CancelCollectPreviewAutoHide. While set, ScheduleHidCollectPreviewHide starts no
    /// timer; BeginHidSaveCollect clears it for each new flight.
    /// </summary>
    private bool _hidCollectPreviewHideCancelled;
    /// <summary>
    /// True while the page preview was opened transparent for a flight and still has to be made
    /// opaque; RevealHidCollectPreview and ShowHidCollectPreviewNow reset it.
    /// </summary>
    private bool _hidCollectRevealPreview;
    /// <summary>Leaving page 0 while zoomed into a HID region: zoom back in on return.</summary>
    private bool _restoreHidZoomOnReturnToPage0;

    /// <summary>
    /// Change signature used to decide whether a thumbnail is stale; it is not a full content hash.
    /// It folds values in with the multiplier 31, and int overflow wraps. Only stroke and point
    /// counts, colour, highlighter flag, width, background byte length, image count and text
    /// lengths go in, so moving a stroke without changing these leaves the value equal. Example: an
    /// empty page that has empty image and text slots gives 1 → 31 → 961 → 29791 → 923521.
    /// </summary>
    private int LivePageContentSig(int pageIndex)
    {
        // The unsigned cast rejects negative and too-large indices in one test: -1 becomes
        // 4294967295. Those indices return 0.
        if ((uint)pageIndex >= (uint)_inkPages.Count)
            return 0;

        int sig = 1;
        var strokes = _inkPages.StrokesOn(pageIndex);
        sig = sig * 31 + strokes.Count;
        foreach (var s in strokes)
        {
            sig = sig * 31 + s.StylusPoints.Count;
            var da = s.DrawingAttributes;
            sig = sig * 31 + da.Color.R;
            sig = sig * 31 + da.Color.G;
            sig = sig * 31 + da.Color.B;
            sig = sig * 31 + (da.IsHighlighter ? 1 : 0);
            // The float's raw bits go in, so any change in width changes the signature, however
            // small.
            sig = sig * 31 + BitConverter.SingleToInt32Bits((float)da.Width);
        }

        var bg = _inkPages.BackgroundPngOn(pageIndex);
        // Only the length of the background enters the signature; a null or empty background adds
        // 0.
        sig = sig * 31 + (bg?.Length ?? 0);

        // 將 Image / Text 子物件的數量與內容雜湊納入側邊預覽縮圖的失效判斷：
        // 否則插入或編輯 Image / Text 時，頁面縮圖不會被挑為「dirty」而持續顯示舊快照。
        if ((uint)pageIndex < (uint)_pageImageStore.Count)
            sig = sig * 31 + _pageImageStore[pageIndex].Count;
        // The image and text stores may be shorter than the page store, so each is read only when
        // it has a slot. A text whose Text is null counts as length 0.
        if ((uint)pageIndex < (uint)_pageTextStore.Count)
        {
            var texts = _pageTextStore[pageIndex];
            sig = sig * 31 + texts.Count;
            foreach (var t in texts)
                sig = sig * 31 + (t.Text?.Length ?? 0);
        }

        return sig;
    }

    /// <summary>
    /// 即時判定某一頁是否為空白頁：有筆跡、有背景、有 Image 或有 Text 即非空白。
    /// </summary>
    private bool IsLivePageBlank(int pageIndex)
    {
        // An index outside the store counts as blank. Otherwise the page is blank only when none
        // of the four kinds of content is present.
        if (pageIndex < 0 || pageIndex >= _inkPages.Count)
            return true;
        if (_inkPages.StrokesOn(pageIndex).Count > 0)
            return false;
        if (_inkPages.HasBackground(pageIndex))
            return false;
        // A page with no image or text slot counts as having no images or texts.
        if (pageIndex < _pageImageStore.Count && _pageImageStore[pageIndex].Count > 0)
            return false;
        if (pageIndex < _pageTextStore.Count && _pageTextStore[pageIndex].Count > 0)
            return false;
        return true;
    }

    /// <summary>將底圖應用到 PageBackgroundImage UI（依目前頁）。</summary>
    private void ApplyPageBackgroundVisual(int pageIndex)
    {
        if (PageBackgroundImage == null)
            return;
        // The background list count is synced before the range check and the decode read the
        // current page.
        SyncPageBackgroundListCountToStore();
        if (pageIndex < 0 || pageIndex >= _inkPages.Count)
        {
            PageBackgroundImage.Source = null;
            PageBackgroundImage.Visibility = Visibility.Collapsed;
            if (BoardGridCanvas != null)
                BoardGridCanvas.Visibility = Visibility.Visible;   // 底圖不顯示時還原畫布背景網格
            return;
        }

        // A null decode result takes the same path as an out-of-range index. The background image
        // and the board grid are always shown one at a time.
        var bmp = _inkPages.DecodeBackground(pageIndex);
        if (bmp == null)
        {
            PageBackgroundImage.Source = null;
            PageBackgroundImage.Visibility = Visibility.Collapsed;
            if (BoardGridCanvas != null)
                BoardGridCanvas.Visibility = Visibility.Visible;   // 無底圖時顯示畫布背景網格
            return;
        }

        PageBackgroundImage.Source = bmp;
        PageBackgroundImage.Visibility = Visibility.Visible;
        // 有底圖時隱藏畫布背景網格。
        if (BoardGridCanvas != null)
            BoardGridCanvas.Visibility = Visibility.Collapsed;
    }

    /// <summary>設定 HID 背景頁 InkCanvas 與其筆跡配接器。</summary>
    private void SetupHidBackgroundInkAdapter()
    {
        if (HidBackgroundInkCanvas == null)
            return;
        HidBackgroundInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
        HidBackgroundInkCanvas.UseCustomCursor = true;
        HidBackgroundInkCanvas.Cursor = Cursors.None;
        HidBackgroundInkCanvas.Focusable = false;
        // The canvas is invisible and takes no hit testing; it only holds the strokes of the
        // HID-active page while that is not the current page.
        HidBackgroundInkCanvas.Opacity = 0;
        // HID 背景 InkCanvas 不接收指針事件，由主 InkCanvas 處理。
        HidBackgroundInkCanvas.IsHitTestVisible = false;
        // Shares the main undo stacks, but eraser sessions are pushed as HidBackground snapshots,
        // and the canvas's own stylus events are not subscribed.
        _inkAdapterHidPage = new InkCanvasStrokeAdapter(
            HidBackgroundInkCanvas,
            stroke => PushStrokeToUndoWithCap(stroke),
            RemoveStrokesFromUndoRedoStacks,
            OnEraserUndoSessionCommittedHid,
            subscribeCanvasStylusEvents: false,
            onDryInkSessionCompleted: OnHidStrokeSessionCompletedForUndo,
            onDryInkCurrentSegmentChanged: OnHidCurrentSegmentChanged);
        // Eraser radius, large-touch threshold, board size and device names are taken from the
        // main canvas settings, so erasing on this canvas matches the main one.
        _inkAdapterHidPage.IsPenMode = true;
        _inkAdapterHidPage.SetEraserRadius(GetEffectiveMainEraserRadiusForCanvas());
        _inkAdapterHidPage.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
        _inkAdapterHidPage.BoardPhysicalSizeMmProvider = GetBoardPhysicalMmForInkContactMapping;
        _inkAdapterHidPage.SetConnectedTouchProductNames(CopyConnectedTouchProductNames());
        ApplyRotateObjectEraserSettingToInkAdapters(pushObjectShapeEnToHidDevices: true);
        // Any stroke change on this canvas queues a thumbnail refresh, because the page it shows
        // is not the one on the main canvas.
        HidBackgroundInkCanvas.Strokes.StrokesChanged += (_, _) => QueueDisplayedThumbnailRefresh();
    }

    private void OnEraserUndoSessionCommittedHid(
        IReadOnlyList<Stroke> before,
        IReadOnlyList<Stroke> after)
    {
        // Both lists are cloned so the undo step keeps its own strokes while the canvas goes on
        // changing.
        _undoController.Push(new CanvasSnapshotUndoStep(
            before.Select(s => s.Clone()).ToList(),
            after.Select(s => s.Clone()).ToList(),
            SnapshotCanvasKind.HidBackground));
    }

    /// <summary>
    /// HID input goes to the main canvas when the HID-active page is the page on screen, and to the
    /// hidden background canvas otherwise. GetInkAdapterForHid makes the same choice, so the two
    /// must be kept in step.
    /// </summary>
    private InkCanvas? GetHidTargetInkCanvas()
    {
        if (_hidActivePageIndex != _inkPages.CurrentIndex)
            return HidBackgroundInkCanvas;
        return MainInkCanvas;
    }

    private InkCanvasStrokeAdapter? GetInkAdapterForHid()
    {
        if (_hidActivePageIndex != _inkPages.CurrentIndex)
            return _inkAdapterHidPage;
        return _inkAdapter;
    }

    // --- 多頁 Ink ---

    private void PersistMainPageToStore()
    {
        if (MainInkCanvas == null)
            return;
        // Makes sure the current index has a slot before SetStrokes writes to it.
        EnsurePageStoreSlot(_inkPages.CurrentIndex);
        var list = new List<Stroke>();
        // The store gets copies, so later edits on the canvas reach the store only when this
        // method runs again.
        foreach (var s in MainInkCanvas.Strokes)
            list.Add(CloneStrokeForPageStore(s, fromMainCanvas: true));
        _inkPages.SetStrokes(_inkPages.CurrentIndex, list);
    }

    private void PersistHidBackgroundToStore()
    {
        if (HidBackgroundInkCanvas == null)
            return;
        var hidI = _hidActivePageIndex;
        var main = _inkPages.CurrentIndex;
        // When both indices are the same, the main canvas owns that page and the background canvas
        // is kept empty. Writing here would replace the page's strokes with an empty list.
        if (hidI == main)
            return;
        EnsurePageStoreSlot(hidI);
        var list = new List<Stroke>();
        foreach (var s in HidBackgroundInkCanvas.Strokes)
            list.Add(s.Clone());
        _inkPages.SetStrokes(hidI, list);
    }

    private void ClearAllPageStores()
    {
        // All five parallel lists are emptied together, leaving zero pages; callers add a page
        // afterwards.
        _inkPages.Clear();
        _pageImageStore.Clear();
        _pageTextStore.Clear();
        _pageThumbCache.Clear();
        _pageThumbHosts.Clear();
    }

    private void ResetAllPageStoresToSingleEmptyPage()
    {
        ClearAllPageStores();
        AddEmptyInkPageWithStores();
        // Leaves exactly one empty page and makes it the current page.
        _inkPages.CurrentIndex = 0;
    }

    private void AddEmptyInkPageWithStores()
    {
        // Every list gets an entry for the new last page, so the indices stay aligned.
        _inkPages.AddEmptyPage();
        _pageImageStore.Add(new List<PageImageItem>());
        _pageTextStore.Add(new List<PageTextItem>());
        InsertPageThumbSlot(_inkPages.Count - 1);
    }

    private void AddInkPageWithStores(List<Stroke> strokes, byte[]? background)
    {
        _inkPages.AddPage(strokes, background);
        _pageImageStore.Add(new List<PageImageItem>());
        _pageTextStore.Add(new List<PageTextItem>());
        InsertPageThumbSlot(_inkPages.Count - 1);
    }

    private void InsertInkPageWithStores(int index, List<Stroke> strokes, byte[]? background = null)
    {
        // The new page goes in at the same index in every list, which shifts later pages by one in
        // all of them.
        _inkPages.InsertPage(index, strokes, background);
        _pageImageStore.Insert(index, new List<PageImageItem>());
        _pageTextStore.Insert(index, new List<PageTextItem>());
        InsertPageThumbSlot(index);
    }

    private void RemoveInkPageWithStores(int index)
    {
        // The stroke store's RemoveAt is not bounds-checked here. The side lists are checked
        // because they may be shorter than the stroke store.
        _inkPages.RemoveAt(index);
        if (index >= 0 && index < _pageImageStore.Count)
            _pageImageStore.RemoveAt(index);
        if (index >= 0 && index < _pageTextStore.Count)
            _pageTextStore.RemoveAt(index);
        if (index >= 0 && index < _pageThumbCache.Count)
            _pageThumbCache.RemoveAt(index);
        if (index >= 0 && index < _pageThumbHosts.Count)
            _pageThumbHosts.RemoveAt(index);
    }

    [Conditional("DEBUG")]
    private void DebugAssertPageStoresAligned()
    {
        // 假設 page store 與此兩者同步
        var n = _pageImageStore.Count;
        var n2 = _pageTextStore.Count;
        var n3 = _inkPages.Count;
    }

    private void EnsurePageStoreSlot(int pageIndex)
    {
        // Grows the stroke, image and text stores so that pageIndex exists; thumbnail slots are
        // not touched here.
        _inkPages.EnsureSlot(pageIndex);
        EnsurePageImageStoreSlot(pageIndex);
        EnsurePageTextStoreSlot(pageIndex);
    }

    private void LoadPageIntoMainInkCanvas(int pageIndex)
    {
        if (MainInkCanvas == null)
            return;
        // Rulers, laser trail, curtain and HID wet-pen contacts are cleared before the strokes are
        // replaced, so none of them carries over onto the new page.
        ClearAllRulers();
        ClearLaserPointerTrail();
        CloseCurtain();
        AbortAllHidWetPenContacts();
        EnsurePageStoreSlot(pageIndex);
        MainInkCanvas.Strokes.Clear();
        // The canvas gets clones, and the store stays unchanged until PersistMainPageToStore
        // copies the canvas back.
        foreach (var st in _inkPages.StrokesOn(pageIndex))
            MainInkCanvas.Strokes.Add(st.Clone());
        _inkAdapter?.ClearActiveDrawingTracking();
        // Selection is cleared after the strokes are replaced, and background, images and texts
        // are rebuilt afterwards for the same index.
        ClearSelectionAfterCanvasReplace();
        ApplyPageBackgroundVisual(pageIndex);
        RebuildPageImageCanvas(pageIndex);
        RebuildPageTextCanvas(pageIndex);
        WarmupStrokeSplitAsync(MainInkCanvas.Strokes, SnapshotCanvasKind.Main);
    }

    private void LoadHidActivePageIntoBackgroundCanvas()
    {
        if (HidBackgroundInkCanvas == null)
            return;
        var hidI = _hidActivePageIndex;
        var mainI = _inkPages.CurrentIndex;
        // If the HID-active page is the current page, the main canvas already shows it; the
        // background canvas is emptied so the page is not held twice. PersistHidBackgroundToStore
        // skips this same case.
        if (hidI == mainI)
        {
            HidBackgroundInkCanvas.Strokes.Clear();
            _inkAdapterHidPage?.ClearActiveDrawingTracking();
            return;
        }

        EnsurePageStoreSlot(hidI);
        HidBackgroundInkCanvas.Strokes.Clear();
        foreach (var st in _inkPages.StrokesOn(hidI))
            HidBackgroundInkCanvas.Strokes.Add(st.Clone());
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        WarmupStrokeSplitAsync(HidBackgroundInkCanvas.Strokes, SnapshotCanvasKind.HidBackground);
    }

    private void PersistAllDisplayedPagesToStore()
    {
        // An inline text edit in progress is accepted before the canvases are stored, so what was
        // typed is not lost on a page change or a save.
        CommitInlinePageTextEdit(accept: true);
        PersistMainPageToStore();
        PersistHidBackgroundToStore();
    }

    private void SwitchToInkPage(int newIndex)
    {
        if (newIndex < 0 || newIndex >= _inkPages.Count || MainInkCanvas == null)
            return;

        // A running save flight is stopped before the page store and current index change.
        CancelHidSaveCollect();

        // 離開主畫布第 0 頁時，保留 HID 放大意圖：先記下區索引，
        // 待回到第 0 頁時自動放大。
        var wasPage0WithZoom = _inkPages.CurrentIndex == 0 && _hidZoomActive;
        // The zoom state is read before anything changes, because HidClearZoom below resets it.
        var savedZoomIdx = _hidZoomDeviceIndex;
        var previousIndex = _inkPages.CurrentIndex;

        // Storing must come before CurrentIndex changes; otherwise the canvas strokes would be
        // written to the new page. The thumbnail of the page being left is taken only when the
        // index really changes.
        PersistAllDisplayedPagesToStore();
        if (previousIndex != newIndex)
            CapturePageThumbnail(previousIndex);
        _inkPages.CurrentIndex = newIndex;

        // HID zoom is kept only on page 0. Example: zoomed on region 2 at page 0, switching to
        // page 3 sets the restore flag with index 2 and clears the zoom; 3 → 5 keeps the flag;
        // returning to page 0 zooms region 2 again and clears the flag.
        if (newIndex != 0)
        {
            // 離開第 0 頁：保存放大狀態待回來恢復；立即退出放大視覺。
            if (wasPage0WithZoom && savedZoomIdx >= 0)
            {
                _restoreHidZoomOnReturnToPage0 = true;
                _hidZoomDeviceIndexToRestore = savedZoomIdx;
            }
            HidClearZoom();
        }

        LoadPageIntoMainInkCanvas(newIndex);
        LoadHidActivePageIntoBackgroundCanvas();
        CapturePageThumbnail(newIndex);

        // 回到第 0 頁：如果有待恢復的 HID 放大，重新放大至原區。
        if (newIndex == 0 && _restoreHidZoomOnReturnToPage0 && _hidZoomDeviceIndexToRestore >= 0)
        {
            var toRestore = _hidZoomDeviceIndexToRestore;
            _restoreHidZoomOnReturnToPage0 = false;
            _hidZoomDeviceIndexToRestore = -1;
            HidZoomToDeviceRegion(toRestore);
        }

        // Undo is cleared on every switch, since its steps refer to strokes of the page that was
        // left.
        _undoController.ClearAll();
        _inkAdapter?.ClearActiveDrawingTracking();
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        UpdatePageNavigationUi();
        if (IsPagePreviewFlyoutOpen)
            _pagePreview?.FollowCurrentPageIfOpen();
        UpdateHidDividerVisuals();
    }

    private void ApplyOpenDocument(DocumentDto doc, string? filePath)
    {
        var hadHidLayout = _hasHidInterconnectLayout;
        var pageDtos = doc.Pages ?? new List<PageDto>();
        var firstPageBlank = pageDtos.Count > 0 && IsBlankSavedPage(pageDtos[0]);
        // With a HID layout, page 0 must be an empty page. A blank saved first page serves as page
        // 0; otherwise one empty page is added and one fewer page is loaded. Example: 60 saved
        // pages with a non-blank first page give 1 reserved page + 49 loaded = 50.
        var reserveBlankPage = hadHidLayout && !firstPageBlank;
        var maxPages = reserveBlankPage ? MaxInkPages - 1 : MaxInkPages;
        var loadCount = Math.Min(pageDtos.Count, Math.Max(0, maxPages));
        var truncated = pageDtos.Count > loadCount;

        // HID zoom is cleared before the stores are emptied, while the old pages still exist.
        ClearHidZoomForDocumentReplace();
        ClearAllPageStores();

        if (reserveBlankPage)
            AddEmptyInkPageWithStores();

        for (var i = 0; i < loadCount; i++)
        {
            var pageDto = pageDtos[i];
            // The store index of the page just added, which is one past the reserved page when
            // there is one, so images and texts attach to the right page.
            var restoredIndex = _inkPages.Count;
            AddInkPageWithStores(
                XsboardStrokeSerializer.PageDtoToStrokes(pageDto),
                PageBackgroundPngFromDto(pageDto));
            LoadPageImagesFromDtos(restoredIndex, pageDto);
            LoadPageTextsFromDtos(restoredIndex, pageDto);
        }

        // A document without pages still opens with one empty page.
        if (_inkPages.Count == 0)
            AddEmptyInkPageWithStores();

        SyncPageBackgroundListCountToStore();
        _hidActivePageIndex = 0;
        // With a HID layout and more than one page, page 1 is shown and page 0 stays the
        // HID-active page.
        _inkPages.CurrentIndex = hadHidLayout && _inkPages.Count > 1 ? 1 : 0;
        _currentFilePath = filePath;

        ApplySavedBoardInBoard(doc.BoardInBoard);

        void Finish()
        {
            // Pages saved on a canvas of another size are rescaled to this one.
            TryScalePageStoreToMatchSavedCanvasDimensions(pageDtos, reserveBlankPage ? 1 : 0);
            LoadPageIntoMainInkCanvas(_inkPages.CurrentIndex);
            LoadHidActivePageIntoBackgroundCanvas();
            RefreshPageThumbnails();
            _undoController.ClearAll();
            _inkAdapter?.ClearActiveDrawingTracking();
            _inkAdapterHidPage?.ClearActiveDrawingTracking();
            UpdatePageNavigationUi();
            // 還原時即時依實際 ActualWidth/Height 把「HID-out」頁面 X 切線與左右拖移
            // （MenuPageDividerDragUp/Down + AdjustVoumes Min/Max）做等比例換算。
            // MainInkCanvas 尚未 Layout 時會安全跳過（等下一次 LayoutUpdated）。
            TryScaleHidInterconnectSpansToCurrentBoardSize();
            if (IsPagePreviewFlyoutOpen)
                _pagePreview?.FollowCurrentPageIfOpen();
            UpdateHidDividerVisuals();
        }

        // Rescaling needs the canvas size, so Finish waits for Loaded priority when the canvas has
        // no layout yet.
        if (MainInkCanvas != null && MainInkCanvas.ActualWidth >= 1 && MainInkCanvas.ActualHeight >= 1)
            Finish();
        else
            Dispatcher.BeginInvoke(Finish, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Fits the HID interconnect layout to the board as it is now laid out. Regions and divider
    /// lines are kept as fractions of the board, so their spans follow the canvas once the HID
    /// mapping has the canvas's current size and the dividers are drawn again. Before layout it does
    /// nothing.
    /// </summary>
    private void TryScaleHidInterconnectSpansToCurrentBoardSize()
    {
        // Does nothing without a HID layout or before the canvas has a size of at least 1 DIP on
        // both sides.
        if (!_hasHidInterconnectLayout || MainInkCanvas is not { ActualWidth: >= 1, ActualHeight: >= 1 })
            return;
        PublishHidMapCanvasSize();
        UpdateHidDividerVisuals();
    }

    /// <summary>
    /// The whole board as it is saved: each page's strokes, background, images and texts with the
    /// canvas size they were made on, and the board-in-board pages.
    /// </summary>
    private DocumentDto BuildDocumentDto()
    {
        // In desktop mode the main canvas holds desktop ink, so the store is saved as it was last
        // written rather than copying the canvas.
        if (IsClassroomSessionCanvasUsable())
            PersistAllDisplayedPagesToStore();
        SyncPageBackgroundListCountToStore();
        // The image and text store counts are matched to the stroke store before the loop reads
        // them for each page index.
        SyncPageImageStoreCountToStrokeStore();
        SyncPageTextStoreCountToStrokeStore();
        // Every page records the same current canvas size; before layout it is null, and loading
        // later skips rescaling for such pages.
        float? canvasW = MainInkCanvas is { ActualWidth: >= 1 } cw ? (float)cw.ActualWidth : null;
        float? canvasH = MainInkCanvas is { ActualHeight: >= 1 } ch ? (float)ch.ActualHeight : null;
        var pages = new List<PageDto>(_inkPages.Count);
        for (var i = 0; i < _inkPages.Count; i++)
        {
            var background = _inkPages.BackgroundPngOn(i);
            pages.Add(new PageDto
            {
                Strokes = XsboardStrokeSerializer.StrokesToDtos(_inkPages.StrokesOn(i)),
                BackgroundImagePngBase64 = background is { Length: > 0 } ? Convert.ToBase64String(background) : null,
                CanvasWidthDip = canvasW,
                CanvasHeightDip = canvasH,
                Images = BuildPageImageDtos(i),
                Texts = BuildPageTextDtos(i)
            });
        }

        return new DocumentDto { Pages = pages, BoardInBoard = BuildBoardInBoardDto() };
    }

    /// <summary>
    /// Saves the board to its .xsboard file, asking for a file first when it has none. False when
    /// the user cancels or the file can't be written.
    /// </summary>
    private async Task<bool> SaveCurrentDocumentAsync()
    {
        var path = _currentFilePath;
        // A null path, or one that is not a board document path, leads to the dialog. The default
        // name is built from the local date and time in yyyyMMdd-HHmm form.
        if (!BoardDocumentFormats.IsBoardDocumentPath(path))
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Localizer.GetString("menu.save"),
                Filter = Localizer.GetString("menu.save") + "|" + BoardDocumentFormats.SaveBoardFilterPattern,
                DefaultExt = BoardDocumentFormats.PrimaryExtension,
                AddExtension = true,
                FileName = DateTime.Now.ToString("yyyyMMdd-HHmm") + BoardDocumentFormats.PrimaryExtension
            };
            if (dlg.ShowDialog(this) != true)
                return false;
            path = dlg.FileName;
        }

        // The document is built on the UI thread because it reads canvases and stores; only the
        // file write runs on the thread pool.
        var doc = BuildDocumentDto();
        try
        {
            await Task.Run(() => XsboardStrokeSerializer.WriteDocument(path!, doc));
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("SaveCurrentDocumentAsync", ex);
            ShowAppPromptCooperatingWithAiAnswer(ex.Message, Localizer.GetString("app.name"), MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The path is kept only after a successful write, so a failed save leaves the current file
        // unchanged.
        _currentFilePath = path;
        return true;
    }

    /// <summary>
    /// Whether the main canvas shows the board's current page, so that its strokes may be written
    /// back to the page store: the canvas exists and the window is not in desktop annotation mode,
    /// where the canvas holds desktop ink.
    /// </summary>
    private bool IsClassroomSessionCanvasUsable() => MainInkCanvas != null && !_isInDesktopMode;

    /// <summary>
    /// Keeps the board for the next start (classroom-session.json), or removes an old snapshot when
    /// the board is empty. Called when the classroom closes.
    /// </summary>
    internal void SaveClassroomSessionSnapshot()
    {
        if (!DocumentHasAnyStrokeContent())
        {
            ClassroomSessionSnapshotStore.Delete();
            return;
        }

        ClassroomSessionSnapshotStore.Save(new ClassroomSessionSnapshotStore.SnapshotDto
        {
            CurrentIndex = _inkPages.CurrentIndex,
            Document = BuildDocumentDto()
        });
    }

    /// <summary>
    /// Set the first time the restore check passes, so the prompt is shown at most once per run.
    /// </summary>
    private bool _classroomSessionRestoreOffered;

    private void MainWindow_Loaded_OfferClassroomSessionRestore(object sender, RoutedEventArgs e)
    {
        // Unsubscribes itself, so only the first Loaded event leads to the offer.
        Loaded -= MainWindow_Loaded_OfferClassroomSessionRestore;
        OfferClassroomSessionRestoreIfNeeded();
    }

    /// <summary>
    /// Once a run, when the classroom board is shown: if the last session left a board, asks
    /// whether to restore it. Yes opens it on the page it was left on; no discards it.
    /// </summary>
    private void OfferClassroomSessionRestoreIfNeeded()
    {
        // The flag is set only after the canvas check passes, so a call made in desktop mode
        // leaves a later call free to offer the restore.
        if (_classroomSessionRestoreOffered || !IsClassroomSessionCanvasUsable())
            return;
        _classroomSessionRestoreOffered = true;

        var snapshot = ClassroomSessionSnapshotStore.TryLoad();
        // A snapshot that cannot be loaded or has no content is deleted without asking.
        if (!ClassroomSessionSnapshotStore.SnapshotHasContent(snapshot))
        {
            ClassroomSessionSnapshotStore.Delete();
            return;
        }

        var answer = ShowAppPromptCooperatingWithAiAnswer(
            Localizer.GetString("message.classroom_session_restore"),
            Localizer.GetString("app.name"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            ClassroomSessionSnapshotStore.Delete();
            return;
        }

        // Opened with no file path, so the next save asks for a file.
        ApplyOpenDocument(snapshot!.Document!, null);
        var page = snapshot.CurrentIndex;
        // Queued behind the document's own loading, which may wait for layout.
        Dispatcher.BeginInvoke(() => SwitchToInkPage(Math.Clamp(page, 0, _inkPages.Count - 1)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 將頁面儲存於 .xsboard 時的畫布寬高做等比例換算。
    /// 本方法取得 <c>currentWidth / savedWidth</c> 與 <c>currentHeight / savedHeight</c> 兩個比值，
    /// 把每頁的筆跡、Image 與 Text 一併等比例換算。縮放僅在該頁有合法尺寸資料（尺寸欄不為 null 且不小於 1）、
    /// 有內容且比值不等於 1 時執行。
    /// </summary>
    private void TryScalePageStoreToMatchSavedCanvasDimensions(
        IReadOnlyList<PageDto> pageDtos,
        int storeOffset = 0)
    {
        // A negative offset, an empty list or a missing canvas changes nothing.
        if (MainInkCanvas == null || pageDtos.Count == 0 || storeOffset < 0)
            return;

        double curW = MainInkCanvas.ActualWidth;
        double curH = MainInkCanvas.ActualHeight;
        if (curW < 1d || curH < 1d)
            return;

        // Only pages that exist both in the store (after the offset) and in the DTO list are
        // considered.
        int count = Math.Min(_inkPages.Count - storeOffset, pageDtos.Count);
        for (int i = 0; i < count; i++)
        {
            int pageIndex = storeOffset + i;
            var dto = pageDtos[i];
            if (dto.CanvasWidthDip is not { } savedW || dto.CanvasHeightDip is not { } savedH)
                continue;
            if (savedW < 1f || savedH < 1f)
                continue;

            var strokes = _inkPages.StrokesOn(pageIndex);
            EnsurePageImageStoreSlot(pageIndex);
            EnsurePageTextStoreSlot(pageIndex);
            var images = _pageImageStore[pageIndex];
            var texts = _pageTextStore[pageIndex];
            // Empty pages are skipped, since there is nothing to scale.
            if (strokes.Count == 0 && images.Count == 0 && texts.Count == 0)
                continue;

            double xScale = curW / savedW;
            double yScale = curH / savedH;
            // Ratios within 0.0001 of 1 count as unchanged. The two axes are scaled separately: a
            // page saved at 1920×1080 and shown at 1600×1080 gets x 0.8333 and y 1.
            if (Math.Abs(xScale - 1d) < 0.0001 && Math.Abs(yScale - 1d) < 0.0001)
                continue;

            if (strokes.Count > 0)
                InkCanvasStrokeCoordinateScaler.ScaleStrokes(strokes, xScale, yScale);

            if (images.Count > 0)
                PageImageItem.ScaleGeometry(images, xScale, yScale);

            if (texts.Count > 0)
                PageTextItem.ScaleGeometry(texts, xScale, yScale);
        }
    }

    private static bool IsBlankSavedPage(PageDto page)
    {
        // A saved page is blank only with no background string, no images, no texts, and no stroke
        // that has any points. Null stroke entries and strokes without points count as empty.
        if (!string.IsNullOrEmpty(page.BackgroundImagePngBase64))
            return false;
        if (page.Images is { Count: > 0 })
            return false;
        if (page.Texts is { Count: > 0 })
            return false;
        if (page.Strokes is null)
            return true;
        foreach (var stroke in page.Strokes)
        {
            if (stroke?.Points is { Count: > 0 })
                return false;
        }

        return true;
    }

    private static byte[]? PageBackgroundPngFromDto(PageDto? pageDto)
    {
        if (pageDto is null || string.IsNullOrEmpty(pageDto.BackgroundImagePngBase64))
            return null;
        try
        {
            // Text that is not valid base64 is caught and, like decoded data of length 0, gives no
            // background.
            var raw = Convert.FromBase64String(pageDto.BackgroundImagePngBase64);
            return raw.Length == 0 ? null : raw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>筆畫外接矩形中心是否落在 HID 畫布分區內（畫布座標，與分區側判定一致）。</summary>
    private static bool StrokeBelongsToDeviceRegion(Stroke stroke, Rect deviceRect)
    {
        // A stroke with empty bounds belongs to no region.
        var bounds = stroke.GetBounds();
        if (bounds.IsEmpty)
            return false;
        var center = new Point(
            bounds.X + bounds.Width * 0.5,
            bounds.Y + bounds.Height * 0.5);
        // Only the centre of the bounds counts, so a stroke crossing a border goes to the region
        // holding its centre. Example: bounds (90, 10, 40, 20) have centre (110, 20), which lies
        // inside the rect (100, 0, 200, 100). Rect.Contains includes the edges.
        return deviceRect.Contains(center);
    }

    /// <summary>
    /// 將第 0 頁中指定 HID 分區內的筆畫放大置中並插入為第 2 頁（index 1），
    /// 再以飛行收納動畫落到頁面預覽中的該頁縮圖。
    /// </summary>
    private void TrySaveHidDeviceStrokesToNewPage(int deviceIndex)
    {
        // At the page limit the user is told and nothing is copied.
        if (_inkPages.Count >= MaxInkPages)
        {
            ShowAppPromptCooperatingWithAiAnswer(
                string.Format(Localizer.GetString("message.max_pages_reached"), MaxInkPages),
                Localizer.GetString("app.name"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (MainInkCanvas == null)
            return;

        var canvasW = MainInkCanvas.ActualWidth;
        var canvasH = MainInkCanvas.ActualHeight;
        if (canvasW < 1d || canvasH < 1d)
            return;

        // The region of the device on the canvas, in canvas pixels; an unknown device index stops
        // here.
        if (!TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
                out var regionX, out var regionY, out var regionW, out var regionH))
            return;

        // Both canvases are written back first, so page 0 in the store has the latest strokes
        // before it is read.
        PersistAllDisplayedPagesToStore();
        SyncPageImageStoreCountToStrokeStore();
        SyncPageTextStoreCountToStrokeStore();

        var deviceRect = new Rect(regionX, regionY, regionW, regionH);
        var saved = new List<Stroke>();
        foreach (var stroke in _inkPages.StrokesOn(0))
        {
            if (StrokeBelongsToDeviceRegion(stroke, deviceRect))
                saved.Add(stroke.Clone());
        }

        // A region without strokes adds no page.
        if (saved.Count == 0)
            return;

        // One scale for both axes fits the region inside the canvas, and the offsets centre it.
        // Example: canvas 1920×1080 and region 960×1080 at x 960 give scaleX 2, scaleY 1, scale 1,
        // offset (480, 0) and translate x −960 + 480 = −480, so the region's left edge lands at x
        // 480.
        var scaleX = canvasW / regionW;
        var scaleY = canvasH / regionH;
        var scale = Math.Min(scaleX, scaleY);
        var scaledRegionW = regionW * scale;
        var scaledRegionH = regionH * scale;
        var offsetX = (canvasW - scaledRegionW) * 0.5;
        var offsetY = (canvasH - scaledRegionH) * 0.5;

        var matrix = new Matrix(
            scale, 0,
            0, scale,
            -regionX * scale + offsetX,
            -regionY * scale + offsetY);

        foreach (var stroke in saved)
        {
            try
            {
                // With false, the stylus tip is not transformed, so pen width stays the same while
                // the points move. A stroke that throws is left as it was.
                stroke.Transform(matrix, false);
            }
            catch
            {
                /* 極端退化筆畫略過 */
            }
        }

        // The copy becomes page index 1, right after page 0. Any current page at or after 1 moved
        // up by one, so the index is raised to keep the same page on screen; for example 3 becomes
        // 4.
        InsertInkPageWithStores(1, saved, background: null);
        if (_inkPages.CurrentIndex >= 1)
            _inkPages.CurrentIndex++;

        ReloadDisplayedInkPagesPreservingHidZoom();
        _inkAdapter?.ClearActiveDrawingTracking();
        _inkAdapterHidPage?.ClearActiveDrawingTracking();
        // Undo is cleared because page indices have shifted under any recorded steps.
        _undoController.ClearAll();
        UpdatePageNavigationUi();
        // 側邊頁面預覽未開啟時，先以透明狀態暫時開啟，收納動畫完成後再顯示。
        var openedTemporarily = !IsPagePreviewFlyoutOpen;
        if (openedTemporarily && PagePreviewRootBorder != null)
            PagePreviewRootBorder.Opacity = 0;
        if (openedTemporarily)
            SetPagePreviewFlyoutOpen(true);

        RefreshPageThumbnails();
        UpdateHidDividerVisuals();
        BeginHidSaveCollect(
            landingIndex: 1,
            savedStrokes: saved,
            canvasW, canvasH,
            regionX, regionY, regionW, regionH,
            revealPreviewOnFly: openedTemporarily);
    }

    /// <summary>區域自動存頁時的主畫面飛行收納（單例；連點時換新批次）。</summary>
    private void BeginHidSaveCollect(
        int landingIndex,
        IReadOnlyList<Stroke> savedStrokes,
        double canvasW,
        double canvasH,
        double regionX,
        double regionY,
        double regionW,
        double regionH,
        bool revealPreviewOnFly)
    {
        // Only one flight exists at a time: a running one is cancelled, and the auto-hide block
        // and any pending close timer are reset.
        CancelHidSaveCollect();
        _hidCollectPreviewHideCancelled = false;
        StopHidCollectPreviewHide();

        // Without screen positions for the window and the region, no flight runs and the preview
        // is simply shown.
        if (MainInkCanvas == null
            || _pagePreview == null
            || !TryScreenDipRect(this, out var windowScreenDip)
            || !TryCanvasRegionScreenDip(MainInkCanvas, regionX, regionY, regionW, regionH,
                out var sourceScreenDip))
        {
            ShowHidCollectPreviewNow(revealPreviewOnFly);
            return;
        }

        // A failed snapshot render also falls back to showing the preview at once.
        var shot = RenderHidSaveCollectShot(savedStrokes, canvasW, canvasH);
        if (shot == null)
        {
            ShowHidCollectPreviewNow(revealPreviewOnFly);
            return;
        }

        _hidCollectRevealPreview = revealPreviewOnFly;
        if (revealPreviewOnFly && PagePreviewRootBorder != null)
            PagePreviewRootBorder.Opacity = 0;

        var flyer = new PageCollectFlyer(shot) { Owner = this };
        flyer.Closed += (_, _) =>
        {
            // A flyer that is no longer current does nothing on close. CancelHidSaveCollect clears
            // the field before calling Cancel, so a cancelled flight neither restores twice nor
            // schedules a close.
            if (!ReferenceEquals(_hidSaveCollect, flyer))
                return;
            _hidSaveCollect = null;
            // Landed: the thumbnail hidden for the landing shows again, and a preview opened only
            // for the flight closes after a while.
            var openedForFlight = _hidCollectRevealPreview;
            _pagePreview?.RestoreCollectThumb();
            RevealHidCollectPreview();
            if (openedForFlight)
                ScheduleHidCollectPreviewHide();
        };
        _hidSaveCollect = flyer;
        // The flight starts over the region's place on screen.
        flyer.ShowOver(windowScreenDip, sourceScreenDip);

        // 等待縮圖列完成排版後再釘選目標縮圖
        int tries = 0;
        // At idle the thumbnail strip has had time to lay out. On failure one more idle attempt is
        // queued, which sets the landing target again.
        Dispatcher.BeginInvoke(() =>
        {
            var f = _hidSaveCollect;
            if (f == null || MainInkCanvas == null || _pagePreview == null)
                return;
            if (!_pagePreview.TryPrepareCollectLanding(landingIndex, out var target) || !f.UpdateTarget(target))
            {
                if (++tries < 20)
                    Dispatcher.BeginInvoke(() =>
                    {
                        var retryF = _hidSaveCollect;
                        if (retryF == null || MainInkCanvas == null || _pagePreview == null)
                            return;
                        if (_pagePreview.TryPrepareCollectLanding(landingIndex, out var retryTarget))
                            retryF.UpdateTarget(retryTarget);
                    }, DispatcherPriority.ApplicationIdle);
                return;
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    private void CancelHidSaveCollect()
    {
        // The field is cleared before Cancel runs, so the flyer's Closed handler sees a different
        // flyer and returns. The landing thumbnail is restored and a transparent preview is made
        // visible.
        var flyer = _hidSaveCollect;
        _hidSaveCollect = null;
        _pagePreview?.RestoreCollectThumb();
        RevealHidCollectPreview();
        flyer?.Cancel();
    }

    private void CancelCollectPreviewAutoHide()
    {
        // Stops a pending close and blocks new ones until BeginHidSaveCollect starts another
        // flight.
        _hidCollectPreviewHideCancelled = true;
        StopHidCollectPreviewHide();
    }

    private void ScheduleHidCollectPreviewHide()
    {
        if (_hidCollectPreviewHideCancelled)
            return;
        // A new 5-second timer replaces any timer still running.
        StopHidCollectPreviewHide();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _hidCollectPreviewHideTimer = timer;
        timer.Tick += OnHidCollectPreviewHideTick;
        timer.Start();
    }

    private void StopHidCollectPreviewHide()
    {
        if (_hidCollectPreviewHideTimer is not { } timer)
            return;
        timer.Stop();
        timer.Tick -= OnHidCollectPreviewHideTick;
        _hidCollectPreviewHideTimer = null;
    }

    private void OnHidCollectPreviewHideTick(object? sender, EventArgs e)
    {
        // One shot: the timer is stopped on its first tick. The preview is not closed while
        // another flight runs or when it is already closed.
        StopHidCollectPreviewHide();
        if (_hidSaveCollect != null || !IsPagePreviewFlyoutOpen)
            return;
        SetPagePreviewFlyoutOpen(false);
    }

    private void RevealHidCollectPreview()
    {
        // Acts only when a flight opened the preview transparent.
        if (!_hidCollectRevealPreview)
            return;
        ShowHidCollectPreviewNow(reveal: true);
        _hidCollectRevealPreview = false;
    }

    private void ShowHidCollectPreviewNow(bool reveal)
    {
        // Makes the preview opaque and clears the pending reveal flag.
        if (!reveal)
            return;
        _hidCollectRevealPreview = false;
        if (PagePreviewRootBorder != null)
            PagePreviewRootBorder.Opacity = 1;
    }

    private BitmapSource? RenderHidSaveCollectShot(
        IReadOnlyList<Stroke> strokes,
        double canvasW,
        double canvasH)
    {
        if (strokes.Count == 0 || canvasW < 2 || canvasH < 2)
            return null;
        try
        {
            // The width is capped at 960 DIP and the aspect ratio kept. Example: a 1920×1080
            // canvas gives 960×540 at scale 0.5; an 800×600 canvas stays 800×600.
            var maxW = Math.Min(canvasW, 960d);
            var exportW = maxW;
            var exportH = exportW * canvasH / canvasW;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The board colour fills the whole image first, so the snapshot looks like the
                // canvas. Highlighter strokes are drawn before pen strokes.
                dc.DrawRectangle(
                    new SolidColorBrush(_boardBackgroundColor),
                    null,
                    new Rect(0, 0, exportW, exportH));
                dc.PushTransform(new ScaleTransform(exportW / canvasW, exportH / canvasH));
                InkPenDrawingAttributes.DrawStrokesHighlighterThenPen(dc, strokes);
                dc.Pop();
            }

            var w = Math.Max(1, (int)Math.Ceiling(exportW));
            var h = Math.Max(1, (int)Math.Ceiling(exportH));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Frozen so the bitmap can no longer change while the flyer shows it.
            if (rtb.CanFreeze)
                rtb.Freeze();
            return rtb;
        }
        catch
        {
            // Any rendering failure gives null, and the caller falls back to showing the preview.
            return null;
        }
    }

    private static bool TryScreenDipRect(FrameworkElement element, out Rect dip)
    {
        dip = Rect.Empty;
        // Elements smaller than 2 DIP on either side are treated as having no screen rect.
        if (element.ActualWidth < 2 || element.ActualHeight < 2)
            return false;
        return TryElementScreenDip(element, out dip);
    }
}
