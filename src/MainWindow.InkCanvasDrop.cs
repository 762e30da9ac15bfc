/*
 * Handles dropping images and text onto the main whiteboard, and inserting AI reply text and
 * images onto pages. The same drop handlers are attached to three elements. A drop is accepted
 * only inside the host's bounds, outside desktop mode, on a sized canvas, and with image or text
 * data. Every insertion follows the same sequence: persist displayed pages, clone the page's image
 * or text list as a before snapshot, insert, clone again as after, rebuild the visible canvas,
 * push one snapshot undo step, and refresh thumbnails. AI inserts stack below existing content
 * using NextFreeAiInsertTopY. Helpers also restore the pen flyout overlay after a magnifier
 * capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CalmeFen;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.Undo;
using CalmeFen.PageTexts;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CalmeFen
{
    /// <summary>
    /// 白板区「从资源管理器等拖入图片/文本」插入当前页。据拖放数据区分图片与文本，见 <c>PageImages/CanvasImageDropData.cs</c> 与 <c>PageTexts/CanvasTextDropData.cs</c>。
    /// </summary>
    /// <remarks>
    /// <para>拖放挂在主白板 Host、主白板与选择覆盖层的 <c>PreviewDragOver</c>/<c>PreviewDrop</c> 上；整区热区以 <see cref="MainInkCanvasHost"/> 逻辑宽高为边界。</para>
    /// <para>图片按鼠标在主白板 <see cref="MainInkCanvas"/> 上的位置居中贴入；文本见 <see cref="InsertDroppedPageText"/>。</para>
    /// </remarks>
    public partial class MainWindow
    {
        /// <summary>Set while the pen flyout overlay is hidden for a magnifier capture.</summary>
        private bool _penFlyoutOverlayHiddenForMagnifier;

        private void RestorePenFlyoutOverlayAfterMagnifier()
        {
            // Only acts when the overlay was hidden for the magnifier. The flag is cleared before
            // the overlay is shown again, then the tool popup state is synced to it.
            if (!_penFlyoutOverlayHiddenForMagnifier || this.PenFlyoutOverlay == null)
                return;
            _penFlyoutOverlayHiddenForMagnifier = false;
            this.PenFlyoutOverlay.Visibility = Visibility.Visible;
            SyncInkAdapterToolPopupState();
        }

        private void RestoreAfterMagnifierClosed()
        {
            // The bloom chrome is un-hidden first, then the pen flyout overlay is restored.
            SetBloomChromeHiddenForScreenCapture(false);
            RestorePenFlyoutOverlayAfterMagnifier();
        }

        private void SetupCanvasDrop()
        {
            // All three elements share the same handlers, so whichever receives the preview event
            // applies the same checks.
            RegisterCanvasDropTarget(this.MainInkCanvasHost);
            RegisterCanvasDropTarget(this.MainInkCanvas);
            RegisterCanvasDropTarget(this.SelectionOverlayCanvas);
        }

        private void RegisterCanvasDropTarget(UIElement target)
        {
            if (target == null)
                return;
            target.AllowDrop = true;
            target.PreviewDragOver += CanvasDropTarget_DragOver;
            target.PreviewDrop += CanvasDropTarget_Drop;
        }

        private void CanvasDropTarget_DragOver(object sender, DragEventArgs e)
        {
            // Outside the host's bounds, or when the board cannot accept a drop, the cursor shows
            // no-drop. Otherwise Copy is offered only for image or text data. Handled is always
            // set.
            if (!IsCanvasDropPoint(e))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            if (!CanAcceptCanvasDrop())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            bool acceptImage = CanvasImageDropData.CanAccept(e.Data);
            bool acceptText = CanvasTextDropData.CanAccept(e.Data);
            e.Effects = (acceptImage || acceptText)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void CanvasDropTarget_Drop(object sender, DragEventArgs e)
        {
            // Handled is set before any check, so even a rejected drop is not processed further.
            e.Handled = true;
            if (!IsCanvasDropPoint(e) || !CanAcceptCanvasDrop())
                return;
            if (this.MainInkCanvas == null)
                return;

            // Image data is tried first. If the bitmap cannot be extracted, execution falls
            // through to the text path. If no target rect fits, the method returns without trying
            // text.
            if (CanvasImageDropData.CanAccept(e.Data))
            {
                BitmapSource bmp = CanvasImageDropData.TryGetBitmapSource(e.Data);
                if (bmp != null)
                {
                    Point dropOnMain = e.GetPosition(this.MainInkCanvas);
                    // The rect is centred on the drop point with a scale of 0.4 of the canvas
                    // size.
                    if (!CanvasImageDropPlacement.TryBuildCanvasRectAtCenter(
                            bmp, dropOnMain,
                            this.MainInkCanvas.ActualWidth, this.MainInkCanvas.ActualHeight,
                            out Rect dropRectC, 0.4))
                        return;
                    // Persisting first makes the before clone match what is on screen. Both clones
                    // let undo restore the whole image list of the page.
                    PersistAllDisplayedPagesToStore();
                    EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
                    List<PageImageItem> before = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
                    PageImageItem inserted = InsertSnipImageToPage(_inkPages.CurrentIndex, bmp, dropRectC);
                    if (inserted == null)
                        return;
                    List<PageImageItem> after = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
                    RebuildPageImageCanvas(_inkPages.CurrentIndex);
                    _undoController.Push(new PageImagesSnapshotUndoStep(_inkPages.CurrentIndex, before, after));
                    RefreshPageThumbnails();
                    SelectPageImagesAfterExternalInsert(new[] { inserted });
                    return;
                }
            }

            // Reached when there is no image data or the bitmap could not be read.
            string str = CanvasTextDropData.TryGetText(e.Data);
            if (string.IsNullOrEmpty(str))
                return;

            InsertDroppedPageText(str, e.GetPosition(this.MainInkCanvas));
        }

        /// <summary>
        /// 是否可将 AI 回复文本插入当前可见主白板页（与拖放插入条件一致）。
        /// </summary>
        internal bool CanInsertAiReplyTextOnCanvas()
        {
            return CanAcceptCanvasDrop();
        }

        /// <summary>
        /// 将回复按顺序续插到「当前可见主白板」的空白区（追问连续插入时不会盖住上一轮）。
        /// </summary>
        internal int TryInsertAiReplyTextOnCanvas(string text, Window sourceWindow, double topY = 16.0)
        {
            // Returns 1 if the text was placed and 0 otherwise.
            if (!CanAcceptCanvasDrop() || this.MainInkCanvas == null)
                return 0;

            PageTextItem last = TryInsertAiReplyTextOnPage(_inkPages.CurrentIndex, text, topY, selectInserted: true);
            return last != null ? 1 : 0;
        }

        /// <summary>
        /// 将回复按顺序续插到指定页（白板页或截图浏览页）。
        /// </summary>
        internal PageTextItem TryInsertAiReplyTextOnPage(int pageIndex, string text, double topY = 16.0, bool selectInserted = false)
        {
            if (this.MainInkCanvas == null)
                return null;
            // The page may be any valid index, not only the visible one.
            if (pageIndex < 0 || pageIndex >= _inkPages.Count)
                return null;

            // Text is trimmed and capped at 20000 characters. Null or blank text inserts nothing.
            string full = (text ?? string.Empty).Trim();
            if (full.Length == 0)
                return null;
            if (full.Length > 20000)
                full = full.Substring(0, 20000);

            double canvasW = this.MainInkCanvas.ActualWidth;
            double canvasH = this.MainInkCanvas.ActualHeight;
            // If the canvas is unsized, 1280×720 is used for layout.
            if (canvasW < 1d)
                canvasW = 1280d;
            if (canvasH < 1d)
                canvasH = 720d;
            EnsurePageTextStoreSlot(pageIndex);

            // Starts below every existing text and image on the page, so repeated replies do not
            // overlap.
            topY = NextFreeAiInsertTopY(pageIndex, topY);

            string fontFamily = Localizer.BoardTextFontFamily;
            // Example: canvasW 1280 gives min(1088, 1232) = 1088, raised to PageTextMinWidthPx if
            // that is larger.
            double width = Math.Max(
                PageTextMinWidthPx,
                Math.Min(canvasW * 0.85, canvasW - 48d));
            double fontSize = PageTextDefaultFontSize;
            double maxH = Math.Max(80d, canvasH - 32d);

            // The font shrinks by 2 each pass until the measured height fits maxH. The loop stops
            // at PageTextMinFontSize without measuring that size, so text that never fits ends at
            // the minimum size.
            for (; fontSize > PageTextMinFontSize; fontSize = Math.Max(PageTextMinFontSize, fontSize - 2d))
            {
                PageTextItem probe = new PageTextItem
                {
                    Text = full,
                    Width = width,
                    FontFamily = fontFamily,
                    FontSize = fontSize
                };
                FitPageTextItemToContent(probe);
                ShrinkPageTextItemWidthToLongestLine(probe);
                if (probe.Height <= maxH)
                    break;
            }

            // 先持久化（多轮续插须看到上一轮），再在快照上插入，仅生成一条 PageTextsSnapshotUndoStep。
            PersistAllDisplayedPagesToStore();
            PageTextItem last = InsertAiReplyChunkOnPage(pageIndex, full, width, fontSize, fontFamily, canvasW, canvasH, topY);

            // The canvas is rebuilt and the text selected only when the page is visible. Other
            // pages change only in the store and thumbnails.
            if (pageIndex == _inkPages.CurrentIndex)
            {
                RebuildPageTextCanvas(pageIndex);
                if (selectInserted)
                    SelectPageTextsAfterExternalInsert(new[] { last });
            }
            RefreshPageThumbnails();
            return last;
        }
        /// <summary>
        /// 将 AI 回复图片按网格插入当前可见白板页 <c>MainInkCanvas</c>，返回已插入图片的最底边纵坐标（未插入时为 0）。
        /// </summary>
        internal double TryInsertAiReplyImagesOnCanvas(
            IReadOnlyList<BitmapSource> sources,
            Window sourceWindow,
            double topY = 16.0,
            ICollection<BitmapSource> insertedSources = null)
        {
            if (!CanAcceptCanvasDrop() || this.MainInkCanvas == null || sources == null || sources.Count == 0)
                return 0;
            double cw = this.MainInkCanvas.ActualWidth;
            double ch = this.MainInkCanvas.ActualHeight;
            // Unlike text, images use no fallback size: an unsized canvas inserts nothing.
            if (cw < 1d || ch < 1d)
                return 0;

            topY = NextFreeAiInsertTopY(_inkPages.CurrentIndex, topY);
            // When less than 80 px of height remains, placement restarts at the top, at y 16.
            if (ch - topY < 80d)
                topY = 16.0;

            int n = sources.Count;
            // One image uses 1 column at scale 0.42, 2 to 4 images use 2 columns, and 5 or more
            // use 3 columns, both at scale 0.28. Example: 5 images make rows of 3 and 2.
            int cols = n == 1 ? 1 : n <= 4 ? 2 : 3;
            double graphicScale = n == 1 ? 0.42 : 0.28;
            double gap = PopupGlowPaddingDip;

            List<(BitmapSource Src, double W, double H)> sized = new List<(BitmapSource, double, double)>(n);
            foreach (BitmapSource bmp in sources)
            {
                // Images under 8 px on a side, or with no rect that fits, are skipped. Centring on
                // the canvas is used only to get each item's width and height.
                if (bmp == null || bmp.PixelWidth < 8 || bmp.PixelHeight < 8)
                    continue;
                if (!CanvasImageDropPlacement.TryBuildCanvasRectAtCenter(
                        bmp, new Point(cw * 0.5, ch * 0.5), cw, ch, out Rect baseR, graphicScale))
                    continue;
                sized.Add((bmp, baseR.Width, baseR.Height));
            }
            if (sized.Count == 0)
                return 0;
            ScaleAiReplyImageLayoutToFit(sized, cols, gap, cw, ch, topY);

            PersistAllDisplayedPagesToStore();
            EnsurePageImageStoreSlot(_inkPages.CurrentIndex);

            List<PageImageItem> before = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
            var inserted = new List<PageImageItem>(sized.Count);
            double rowY = topY;
            double maxBottom = topY;
            // Each row is centred horizontally, with its left edge at least 16. Row height is the
            // tallest item. Example: cw 1000 with two 300-wide items and gap 10 gives rowW 610 and
            // x 195.
            for (int start = 0; start < sized.Count; start += cols)
            {
                int n2 = Math.Min(cols, sized.Count - start);
                double rowW = 0d;
                double rowH = 0d;
                for (int col = 0; col < n2; col++)
                {
                    rowW += sized[start + col].W;
                    if (col > 0)
                        rowW += gap;
                    rowH = Math.Max(rowH, sized[start + col].H);
                }

                double x = Math.Max(16.0, (cw - rowW) * 0.5);
                for (int col = 0; col < n2; col++)
                {
                    (BitmapSource bmp, double wPx, double hPx) = sized[start + col];
                    Rect r = new Rect(x, rowY, wPx, hPx);
                    PageImageItem ins = InsertSnipImageToPage(_inkPages.CurrentIndex, bmp, r);
                    // x advances even when an insert fails, so the remaining items keep their grid
                    // positions. maxBottom counts only inserted images.
                    if (ins != null)
                    {
                        inserted.Add(ins);
                        insertedSources?.Add(bmp);
                        maxBottom = Math.Max(maxBottom, rowY + hPx);
                    }
                    x += wPx + gap;
                }

                rowY += rowH + gap;
            }

            // Nothing is inserted, so no undo step is pushed.
            if (inserted.Count == 0)
                return 0;
            List<PageImageItem> after = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
            RebuildPageImageCanvas(_inkPages.CurrentIndex);
            _undoController.Push(new PageImagesSnapshotUndoStep(_inkPages.CurrentIndex, before, after));
            RefreshPageThumbnails();
            SelectPageImagesAfterExternalInsert(inserted);
            return maxBottom;
        }

        private double NextFreeAiInsertTopY(int pageIndex, double topY)
        {
            // A topY below 8 is raised to 16. Each existing item pushes topY to its bottom plus
            // 16. Example: CenterY 100 and Height 40 give bottom 120, so topY becomes 136.
            if (topY < 8d)
                topY = 16d;
            if (pageIndex >= 0 && pageIndex < _pageTextStore.Count)
            {
                foreach (PageTextItem shown in _pageTextStore[pageIndex])
                    topY = Math.Max(topY, shown.CenterY + shown.Height * 0.5 + 16d);
            }

            if (pageIndex >= 0 && pageIndex < _pageImageStore.Count)
            {
                foreach (PageImageItem shown in _pageImageStore[pageIndex])
                    topY = Math.Max(topY, shown.CenterY + shown.Height * 0.5 + 16d);
            }

            return topY;
        }

        /// <summary>
        /// AI 回复图插入：单块仍可略占画布；多列网格总尺寸要落进白板可见区（避免只露出第一行与后续 topY 换行错位）。
        /// </summary>
        private static void ScaleAiReplyImageLayoutToFit(
            List<(BitmapSource Src, double W, double H)> sized,
            int cols,
            double gap,
            double canvasW,
            double canvasH,
            double topY)
        {
            // One factor s, no greater than 1, is taken from the width and height limits, so the
            // grid only shrinks. Example: rowW 1200 with maxGridW 968 gives s ≈ 0.807. Any s of
            // 0.999 or more leaves the sizes as they are.
            double maxGridW = Math.Max(80d, canvasW - 32d);
            double maxGridH = Math.Max(80d, canvasH - topY - 16d);
            MeasureAiReplyImageGrid(sized, cols, gap, out double totalH, out double rowW);
            double s = 1d;
            if (rowW > maxGridW)
                s = Math.Min(s, maxGridW / rowW);
            if (totalH > maxGridH)
                s = Math.Min(s, maxGridH / totalH);
            if (s >= 0.999)
                return;
            for (int i = 0; i < sized.Count; i++)
            {
                (BitmapSource src, double w, double h) = sized[i];
                sized[i] = (src, w * s, h * s);
            }
        }

        private static void MeasureAiReplyImageGrid(
            List<(BitmapSource Src, double W, double H)> sized,
            int cols,
            double gap,
            out double totalH,
            out double maxRowW)
        {
            totalH = 0d;
            maxRowW = 0d;
            // Rows are cols items wide, with the last one possibly shorter. A gap is added between
            // rows but not before the first. maxRowW is the widest row.
            for (int start = 0; start < sized.Count; start += cols)
            {
                int n = Math.Min(cols, sized.Count - start);
                double rowW = 0d;
                double rowH = 0d;
                for (int col = 0; col < n; col++)
                {
                    rowW += sized[start + col].W;
                    if (col > 0)
                        rowW += gap;
                    rowH = Math.Max(rowH, sized[start + col].H);
                }

                maxRowW = Math.Max(maxRowW, rowW);
                if (totalH > 0d)
                    totalH += gap;
                totalH += rowH;
            }
        }

        private PageTextItem InsertAiReplyChunkOnPage(
            int pageIndex,
            string chunk,
            double width,
            double fontSize,
            string fontFamily,
            double canvasW,
            double canvasH,
            double topY)
        {
            EnsurePageTextStoreSlot(pageIndex);
            // The before snapshot is taken before the probe and the insert, so the single undo
            // step covers this whole insertion.
            List<PageTextItem> before = ClonePageTextList(_pageTextStore[pageIndex]);

            PageTextItem probe = new PageTextItem
            {
                Text = chunk,
                Width = width,
                FontFamily = fontFamily,
                FontSize = fontSize
            };
            FitPageTextItemToContent(probe);
            ShrinkPageTextItemWidthToLongestLine(probe);
            double itemH = probe.Height;
            double itemW = probe.Width;

            // The box is moved up so its bottom stays 16 above the canvas bottom, but never above
            // y 16. A box taller than the canvas starts at 16 and runs past the bottom.
            if (topY + itemH > canvasH - 16d)
                topY = Math.Max(16d, canvasH - 16d - itemH);
            if (topY < 16d)
                topY = 16d;

            Point dropOnCanvas = new Point(canvasW * 0.5, topY + itemH * 0.5);
            PageTextItem ins = InsertPageTextAt(pageIndex, chunk, dropOnCanvas, itemW, itemH);
            // Font, size and width are applied to the stored item and it is refitted, so it
            // matches the probe. The centre is then recomputed from the refitted height.
            ins.FontFamily = fontFamily;
            ins.FontSize = fontSize;
            ins.Width = itemW;
            FitPageTextItemToContent(ins);
            ShrinkPageTextItemWidthToLongestLine(ins);
            ins.CenterX = canvasW * 0.5;
            ins.CenterY = topY + ins.Height * 0.5;

            List<PageTextItem> after = ClonePageTextList(_pageTextStore[pageIndex]);
            // The undo step is pushed here. Rebuilding the canvas is left to the caller.
            _undoController.Push(new PageTextsSnapshotUndoStep(pageIndex, before, after));
            return ins;
        }

        private void InsertDroppedPageText(string text, Point dropCenter)
        {
            if (this.MainInkCanvas == null)
                return;
            if (this.MainInkCanvas.ActualWidth < 1d || this.MainInkCanvas.ActualHeight < 1d)
                return;

            // Dropped text is trimmed and capped at 4000 characters.
            string trimmed = text.Trim();
            if (trimmed.Length == 0)
                return;
            if (trimmed.Length > 4000)
                trimmed = trimmed.Substring(0, 4000);

            // The starting box is min(360, 32% of the canvas width) by 96, then refitted. Example:
            // an 800-wide canvas gives 256.
            double dropW = Math.Min(360d, this.MainInkCanvas.ActualWidth * 0.32d);
            double dropH = 96d;
            PageTextItem probe = new PageTextItem
            {
                Text = trimmed,
                Width = dropW,
                Height = dropH,
                FontFamily = Localizer.BoardTextFontFamily,
                FontSize = PageTextDefaultFontSize
            };
            FitPageTextItemToContent(probe);
            dropW = probe.Width;
            dropH = probe.Height;

            PersistAllDisplayedPagesToStore();
            EnsurePageTextStoreSlot(_inkPages.CurrentIndex);

            List<PageTextItem> before = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
            // The item is placed at the drop point in main canvas coordinates and refitted after
            // insertion.
            PageTextItem inserted = InsertPageTextAt(_inkPages.CurrentIndex, trimmed, dropCenter, dropW, dropH);
            FitPageTextItemToContent(inserted);

            List<PageTextItem> after = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
            RebuildPageTextCanvas(_inkPages.CurrentIndex);
            _undoController.Push(new PageTextsSnapshotUndoStep(_inkPages.CurrentIndex, before, after));
            RefreshPageThumbnails();
            SelectPageTextsAfterExternalInsert(new[] { inserted });
        }

        private bool IsCanvasDropPoint(DragEventArgs e)
        {
            if (this.MainInkCanvasHost == null || this.MainInkCanvas == null)
                return false;
            // The point is measured in host coordinates, and the edges count as inside.
            Point p = e.GetPosition(this.MainInkCanvasHost);
            return p.X >= 0
                && p.Y >= 0
                && p.X <= this.MainInkCanvasHost.ActualWidth
                && p.Y <= this.MainInkCanvasHost.ActualHeight;
        }

        private bool CanAcceptCanvasDrop()
        {
            // Drops are refused in desktop mode, and whenever the canvas has no size in either
            // dimension.
            if (this._isInDesktopMode)
                return false;
            if (this.MainInkCanvas == null)
                return false;
            return this.MainInkCanvas.ActualWidth >= 1d && this.MainInkCanvas.ActualHeight >= 1d;
        }
    }
}
