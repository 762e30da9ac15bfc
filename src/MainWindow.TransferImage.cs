/*
 * Puts transferred images and text on the current page. Each insert checks the canvas, decodes or
 * trims the input, sizes it against the canvas and picks a centre with FindUploadPlacementCenter.
 * It then saves the displayed pages, clones the page's store before and after the insert, pushes a
 * snapshot undo step, rebuilds the canvas, refreshes thumbnails and selects the new item. The
 * static helpers build cascade slots and ranked candidate points, and
 * UploadCenterTooCloseToExisting checks separation against both images and texts.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CalmeFen.BoardInBoard;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
using CalmeFen.Pages;
using CalmeFen.Share;
using CalmeFen.Timing;
using Windows.UI;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CalmeFen.Undo;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Grid step of successive pictures placed from uploads.</summary>
    private const double UploadCascadeStepX = 220;
    /// <summary>
    /// The vertical step of the same grid.
    /// </summary>
    private const double UploadCascadeStepY = 160;

    /// <summary>
    /// Example: bounds 0..900 by 0..600 give 4 columns and 3 rows (12 slots); index 10 is slot 10,
    /// column 2 and row 2, so the centre is (562.5, 500) before the origin nudge.
    /// </summary>
    private static Point BuildCascadedUploadCenter(
        Point origin,
        int index,
        double minX,
        double maxX,
        double minY,
        double maxY)
    {
        double width = Math.Max(1, maxX - minX);
        double height = Math.Max(1, maxY - minY);
        // At least 3 columns and rows are used even for narrow bounds.
        int columns = Math.Max(3, (int)Math.Floor(width / UploadCascadeStepX));
        int rows = Math.Max(3, (int)Math.Floor(height / UploadCascadeStepY));
        int slotsPerWave = columns * rows;
        int wave = index / slotsPerWave;
        int slot = index % slotsPerWave;
        int column = slot % columns;
        int row = slot / columns;

        // Each full wave of slots shifts right by 28 DIP, cycling through 0, 28, 56 and 84, and
        // every fourth wave also shifts down by 28.
        double x = minX + (column + 0.5) * (width / columns) + wave % 4 * 28;
        double y = minY + (row + 0.5) * (height / rows) + wave / 4 * 28;

        double relativeX = origin.X - (minX + maxX) * 0.5;
        double relativeY = origin.Y - (minY + maxY) * 0.5;
        // Moves the point 2% of the origin's offset from the bounds centre, so placement leans
        // slightly toward the origin.
        x += relativeX * 0.02;
        y += relativeY * 0.02;

        return new Point(
            Math.Clamp(x, minX, maxX),
            Math.Clamp(y, minY, maxY));
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed; a centre exactly minSeparation away
    /// does not count as too close. The slots are ensured first so the current page index is valid
    /// in both stores.
    /// </summary>
    private bool UploadCenterTooCloseToExisting(Point center, double minSeparation)
    {
        EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
        double minSq = minSeparation * minSeparation;
        foreach (var existing in _pageImageStore[_inkPages.CurrentIndex])
        {
            double dx = existing.CenterX - center.X;
            double dy = existing.CenterY - center.Y;
            if (dx * dx + dy * dy < minSq)
                return true;
        }

        foreach (var existing in _pageTextStore[_inkPages.CurrentIndex])
        {
            double dx = existing.CenterX - center.X;
            double dy = existing.CenterY - center.Y;
            if (dx * dx + dy * dy < minSq)
                return true;
        }

        return false;
    }

    private static IEnumerable<Point> EnumerateUploadPlacementCandidates(
        double canvasW,
        double canvasH,
        double minSeparation,
        Point origin,
        double minX,
        double maxX,
        double minY,
        double maxY)
    {
        // Grid spacing is at least 1.35 times the separation or 14% of the canvas, whichever is
        // larger.
        double stepX = Math.Max(minSeparation * 1.35, canvasW * 0.14);
        double stepY = Math.Max(minSeparation * 1.35, canvasH * 0.14);

        List<Point> points = new();
        HashSet<long> seen = new();
        void Add(double x, double y)
        {
            Point p = new(Math.Clamp(x, minX, maxX), Math.Clamp(y, minY, maxY));
            // The key packs rounded X into the high 32 bits and rounded Y into the low ones, so
            // points that round to the same pair appear only once.
            long key = ((long)Math.Round(p.X) << 32) ^ (uint)Math.Round(p.Y);
            if (seen.Add(key))
                points.Add(p);
        }

        // The origin first, then the fallback slots, then an even grid across the bounds.
        Add(origin.X, origin.Y);
        // Fallback slots are canvas fractions; Add clamps them into the bounds.
        foreach (var (fx, fy) in UploadFallbackSlotFractions)
            Add(canvasW * fx, canvasH * fy);

        // Example: a 900 DIP span with a 200 step gives ceil(4.5) + 1 = 6 columns spaced 180
        // apart, endpoints included.
        int columns = Math.Max(3, (int)Math.Ceiling((maxX - minX) / stepX) + 1);
        int rows = Math.Max(3, (int)Math.Ceiling((maxY - minY) / stepY) + 1);
        for (int row = 0; row < rows; row++)
        for (int col = 0; col < columns; col++)
        {
            double x = minX + (columns <= 1 ? 0 : (maxX - minX) * col / (columns - 1));
            double y = minY + (rows <= 1 ? 0 : (maxY - minY) * row / (rows - 1));
            Add(x, y);
        }

        // Prefer placements closest to the current position, with a little reading-order bias.
        points.Sort((a, b) =>
        {
            double da = (a.X - origin.X) * (a.X - origin.X) + (a.Y - origin.Y) * (a.Y - origin.Y);
            double db = (b.X - origin.X) * (b.X - origin.X) + (b.Y - origin.Y) * (b.Y - origin.Y);
            int distanceOrder = da.CompareTo(db);
            if (distanceOrder != 0)
                return distanceOrder;
            return a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
        });

        return points;
    }

    /// <summary>
    /// Returns false for an unsized canvas, undecodable bytes or a failed rectangle build. The
    /// first rectangle, built at the canvas centre, only supplies the picture's size for choosing a
    /// spot; the second is built at the chosen centre.
    /// </summary>
    private bool InsertTransferredImage(byte[] data)
    {
        if (MainInkCanvas is null) return false;
        if (MainInkCanvas.ActualWidth < 1 || MainInkCanvas.ActualHeight < 1)
            return false;

        var source = DecodeImageBytes(data);
        if (source is null) return false;

        double cw = MainInkCanvas.ActualWidth;
        double ch = MainInkCanvas.ActualHeight;
        if (!CanvasImageDropPlacement.TryBuildCanvasRectAtCenter(
                source, new Point(cw * 0.5, ch * 0.5), cw, ch, out var anchorRect,
                0.4))
            return false;

        Point insertCenter = FindUploadPlacementCenter(cw, ch, anchorRect.Width, anchorRect.Height);
        if (!CanvasImageDropPlacement.TryBuildCanvasRectAtCenter(
                source, insertCenter, cw, ch, out var canvasRect,
                0.4))
            return false;

        // Displayed pages are saved first, so the before-snapshot matches what is on screen.
        PersistAllDisplayedPagesToStore();
        EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
        var imagesBefore = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
        var inserted = InsertSnipImageToPage(_inkPages.CurrentIndex, source, canvasRect);
        // When the insert returns null, no undo step is pushed.
        if (inserted is null)
            return false;
        var imagesAfter = ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
        RebuildPageImageCanvas(_inkPages.CurrentIndex);
        _undoController.Push(new PageImagesSnapshotUndoStep(
            _inkPages.CurrentIndex, imagesBefore, imagesAfter));
        RefreshPageThumbnails();
        SelectPageImagesAfterExternalInsert(new[] { inserted });
        return true;
    }

    private bool InsertTransferredText(string text)
    {
        if (MainInkCanvas is null) return false;
        if (MainInkCanvas.ActualWidth < 1 || MainInkCanvas.ActualHeight < 1)
            return false;

        // Empty or whitespace-only text inserts nothing, and text past 4000 characters is cut;
        // 5000 characters keep the first 4000.
        var normalized = text.Trim();
        if (normalized.Length == 0)
            return false;
        if (normalized.Length > 4000)
            normalized = normalized[..4000];

        double cw = MainInkCanvas.ActualWidth;
        double ch = MainInkCanvas.ActualHeight;
        // Starts at 96 high and the smaller of 360 or 32% of the canvas width, then fits to
        // content, so placement uses the fitted size.
        double width = Math.Min(360, cw * 0.32);
        double height = 96;
        var item = new PageTextItem
        {
            Text = normalized,
            Width = width,
            Height = height,
            FontFamily = Localizer.BoardTextFontFamily,
            FontSize = PageTextDefaultFontSize
        };
        FitPageTextItemToContent(item);
        width = item.Width;
        height = item.Height;

        Point insertCenter = FindUploadPlacementCenter(cw, ch, width, height);

        PersistAllDisplayedPagesToStore();
        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
        var textsBefore = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
        var insertedText = InsertPageTextAt(
            _inkPages.CurrentIndex,
            normalized,
            insertCenter,
            width,
            height);
        // Fitted again after insertion, on the stored item itself.
        FitPageTextItemToContent(insertedText);
        var textsAfter = ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
        RebuildPageTextCanvas(_inkPages.CurrentIndex);
        _undoController.Push(new PageTextsSnapshotUndoStep(
            _inkPages.CurrentIndex, textsBefore, textsAfter));
        RefreshPageThumbnails();
        SelectPageTextsAfterExternalInsert(new[] { insertedText });
        return true;
    }

    /// <summary>
    /// OnLoad reads all pixels before the stream is disposed, and Freeze lets the frame be used off
    /// its creating thread. Only the first frame is kept; any decode exception is logged and gives
    /// null.
    /// </summary>
    private static BitmapSource DecodeImageBytes(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data, writable: false);
            var decoder = BitmapDecoder.Create(ms,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
                return null;
            var frame = decoder.Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("TransferImage: DecodeImageBytes", ex);
            return null;
        }
    }
}
