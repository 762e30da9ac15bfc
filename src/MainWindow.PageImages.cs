/*
 * Keeps the images placed on ink pages: one list of PageImageItem per page in _pageImageStore,
 * kept as long as the stroke pages and grown on demand by index. Items are placed by their center,
 * size, angle, a ZIndex and an above-ink flag. Geometry helpers hit-test, move, scale and rotate
 * items in canvas units. RebuildPageImageCanvas turns the current page's list into Image controls
 * on a background or a foreground canvas and records them by Id in _pageImageVisuals, which
 * SyncPageImageVisual then updates in place. Snapshot clones feed undo steps, and the DTO methods
 * convert images to and from base64 PNG for saving; DrawPageImagesToDc renders them into a
 * DrawingContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.Undo;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Pads with empty lists or trims from the end until the image store has one list per ink
        /// page. Example: 3 image lists and 5 pages gives two new empty lists; 6 lists and 5 pages
        /// drops the last list.
        /// </summary>
        private void SyncPageImageStoreCountToStrokeStore()
        {
            while (_pageImageStore.Count < _inkPages.Count)
            {
                _pageImageStore.Add(new List<PageImageItem>());
            }

            while (_pageImageStore.Count > _inkPages.Count && _pageImageStore.Count > 0)
            {
                _pageImageStore.RemoveAt(_pageImageStore.Count - 1);
            }
        }

        /// <summary>
        /// After syncing, the store is grown further if pageIndex lies past the page count, so
        /// indexing is safe; the extra lists are trimmed by the next sync.
        /// </summary>
        private void EnsurePageImageStoreSlot(int pageIndex)
        {
            SyncPageImageStoreCountToStrokeStore();
            while (_pageImageStore.Count <= pageIndex)
            {
                _pageImageStore.Add(new List<PageImageItem>());
            }
        }

        /// <summary>
        /// New images go on top of the page: one above the highest ZIndex there, or 0 on an empty
        /// page. Example: ZIndex values 0, 3 and 1 give 4.
        /// </summary>
        private int NextImageZIndexForPage(int pageIndex)
        {
            EnsurePageImageStoreSlot(pageIndex);
            var list = _pageImageStore[pageIndex];
            if (list.Count == 0)
            {
                return 0;
            }

            return list.Max(i => i.ZIndex) + 1;
        }

        /// <summary>
        /// Returns null and adds nothing for a null bitmap or a rectangle under half a unit on
        /// either side; otherwise the rectangle is turned into a center and size and the item is
        /// added on top of the page's z-order.
        /// </summary>
        private PageImageItem? InsertSnipImageToPage(int pageIndex, System.Windows.Media.Imaging.BitmapSource source,
            System.Windows.Rect canvasRect)
        {
            if (source == null || canvasRect.IsEmpty || canvasRect.Width < 0.5 || canvasRect.Height < 0.5)
            {
                return null;
            }

            var (centerX, centerY, w, h) = PageImageCoordinateMapper.CanvasRectToImagePlacement(canvasRect);
            EnsurePageImageStoreSlot(pageIndex);
            var item = new PageImageItem
            {
                Source = source,
                CenterX = centerX,
                CenterY = centerY,
                Width = w,
                Height = h,
                ZIndex = NextImageZIndexForPage(pageIndex)
            };
            _pageImageStore[pageIndex].Add(item);
            return item;
        }

        /// <summary>
        /// Rotates the point by the negative of the image angle around the image center, then
        /// compares it with the half extents. Example: center (100,100), size 40×20, angle 90 and
        /// point (100,115) give dx=0, dy=15, rotated to (15,0); 15 ≤ 20 and 0 ≤ 10, so the point is
        /// inside, though without rotation it would be outside.
        /// </summary>
        private static bool PageImageContainsPoint(PageImageItem item, System.Windows.Point p)
        {
            if (item.Width < 0.5 || item.Height < 0.5)
            {
                return false;
            }

            var dx = p.X - item.CenterX;
            var dy = p.Y - item.CenterY;
            // Angles within 1e-6 of zero skip the trigonometry and use the axis-aligned test.
            if (Math.Abs(item.AngleDegrees) > 1e-6)
            {
                var rad = -item.AngleDegrees * Math.PI / 180.0;
                var cos = Math.Cos(rad);
                var sin = Math.Sin(rad);
                var rx = dx * cos - dy * sin;
                var ry = dx * sin + dy * cos;
                dx = rx;
                dy = ry;
            }

            return Math.Abs(dx) <= item.Width * 0.5 && Math.Abs(dy) <= item.Height * 0.5;
        }

        /// <summary>
        /// Picks the image that draws on top at a point on the current page, or null when none
        /// contains it.
        /// </summary>
        private PageImageItem? HitTestTopmostPageImageAt(System.Windows.Point pInk)
        {
            EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
            PageImageItem? best = null;
            var bestZ = int.MinValue;
            foreach (var item in _pageImageStore[_inkPages.CurrentIndex])
            {
                if (!PageImageContainsPoint(item, pInk))
                {
                    continue;
                }

                // Foreground images get 1,000,000 added so they win over below-ink images whenever
                // ZIndex values differ by less than that. Example: below-ink ZIndex 5 scores 5 and
                // above-ink ZIndex 1 scores 1000001. Because the comparison is >=, a tie goes to
                // the later item in the list.
                var z = item.ZIndex + (item.IsAboveInk ? 1000000 : 0);
                if (best == null || z >= bestZ)
                {
                    best = item;
                    bestZ = z;
                }
            }

            return best;
        }

        /// <summary>
        /// Does nothing for items without a recorded visual, such as those skipped by
        /// RebuildPageImageCanvas or not on the current page.
        /// </summary>
        private void SyncPageImageVisual(PageImageItem item)
        {
            if (!_pageImageVisuals.TryGetValue(item.Id, out var image))
            {
                return;
            }

            image.Width = item.Width;
            image.Height = item.Height;
            System.Windows.Controls.Canvas.SetLeft(image, item.CenterX - item.Width * 0.5);
            System.Windows.Controls.Canvas.SetTop(image, item.CenterY - item.Height * 0.5);
            // Updating the existing RotateTransform avoids making a new transform on every drag
            // step; any other transform is replaced.
            if (image.RenderTransform is System.Windows.Media.RotateTransform rt)
            {
                rt.Angle = item.AngleDegrees;
            }
            else
            {
                image.RenderTransform = new System.Windows.Media.RotateTransform(item.AngleDegrees);
            }
        }

        private void SyncSelectedPageImageVisuals()
        {
            foreach (var item in _selection.SelectedPageImages)
            {
                SyncPageImageVisual(item);
            }
        }

        private static void TranslatePageImageItems(IEnumerable<PageImageItem> items, double dx, double dy)
        {
            foreach (var item in items)
            {
                item.CenterX += dx;
                item.CenterY += dy;
            }
        }

        /// <summary>
        /// With an anchor away from the origin, centers are scaled about the anchor and sizes are
        /// held at least PageTextMinWidthPx. Example: anchor (100,100), center (150,100), sx=2
        /// gives center (200,100). An anchor at (0,0) within 1e-6 goes to
        /// PageImageItem.ScaleGeometry instead.
        /// </summary>
        private static void ScalePageImageItemsAt(IEnumerable<PageImageItem> items, double sx, double sy,
            System.Windows.Point anchor)
        {
            if (Math.Abs(anchor.X) > 1e-6 || Math.Abs(anchor.Y) > 1e-6)
            {
                foreach (var item in items)
                {
                    item.CenterX = anchor.X + (item.CenterX - anchor.X) * sx;
                    item.CenterY = anchor.Y + (item.CenterY - anchor.Y) * sy;
                    item.Width = Math.Max(PageTextMinWidthPx, item.Width * sx);
                    item.Height = Math.Max(PageTextMinWidthPx, item.Height * sy);
                }

                return;
            }

            PageImageItem.ScaleGeometry(items, sx, sy);
        }

        /// <summary>
        /// Scales the images on every page when the canvas size changes, then redraws only the
        /// current page. Factors within 0.0001 of 1 on both axes are treated as no change.
        /// </summary>
        private void ScalePageImageStoreToMatchCanvasSize(double sx, double sy)
        {
            if (Math.Abs(sx - 1.0) < 0.0001 && Math.Abs(sy - 1.0) < 0.0001)
            {
                return;
            }

            SyncPageImageStoreCountToStrokeStore();
            for (var p = 0; p < _pageImageStore.Count; p++)
            {
                if (_pageImageStore[p].Count > 0)
                {
                    PageImageItem.ScaleGeometry(_pageImageStore[p], sx, sy);
                }
            }

            RebuildPageImageCanvas(_inkPages.CurrentIndex);
        }

        /// <summary>
        /// Rotates each center about the pivot and adds the same delta to each angle. Example:
        /// pivot (0,0), center (10,0) and 90 degrees give a center near (0,10) and an angle larger
        /// by 90.
        /// </summary>
        private static void RotatePageImageItemsAt(IEnumerable<PageImageItem> items, double deltaDeg,
            System.Windows.Point pivot)
        {
            var rad = deltaDeg * Math.PI / 180.0;
            var cos = Math.Cos(rad);
            var sin = Math.Sin(rad);
            foreach (var item in items)
            {
                var dx = item.CenterX - pivot.X;
                var dy = item.CenterY - pivot.Y;
                item.CenterX = pivot.X + dx * cos - dy * sin;
                item.CenterY = pivot.Y + dx * sin + dy * cos;
                item.AngleDegrees += deltaDeg;
            }
        }

        private List<PageImageItem> CloneCurrentPageImagesSnapshot()
        {
            EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
            return ClonePageImageList(_pageImageStore[_inkPages.CurrentIndex]);
        }

        /// <summary>
        /// Moves every foreground image on the current page below the ink, redrawing only if one
        /// changed; the return value tells the caller whether anything changed.
        /// </summary>
        private bool DemoteForegroundPageImagesBelowInk()
        {
            var index = _inkPages.CurrentIndex;
            EnsurePageImageStoreSlot(index);
            var changed = false;
            foreach (var item in _pageImageStore[index])
            {
                if (item.IsAboveInk)
                {
                    item.IsAboveInk = false;
                    changed = true;
                }
            }

            if (changed)
            {
                RebuildPageImageCanvas(index);
            }

            return changed;
        }

        /// <summary>
        /// Foreground ZIndex values restart above the highest existing foreground value, starting
        /// at 0 if there is none, and follow the order of items. Example: foreground values 2 and 5
        /// with two items give 6 and 7.
        /// </summary>
        private void BringPageImagesToFront(IReadOnlyList<PageImageItem> items)
        {
            var index = _inkPages.CurrentIndex;
            EnsurePageImageStoreSlot(index);
            var list = _pageImageStore[index];
            var maxForeground = 0;
            foreach (var item in list)
            {
                if (item.IsAboveInk && item.ZIndex > maxForeground)
                {
                    maxForeground = item.ZIndex;
                }
            }

            foreach (var item in items)
            {
                item.IsAboveInk = true;
                item.ZIndex = ++maxForeground;
            }

            RebuildPageImageCanvas(index);
        }

        /// <summary>
        /// Clones take new Ids so they get their own visuals, are shifted by the same offset on
        /// both axes, and are placed above every image on the page in the order given.
        /// </summary>
        private IReadOnlyList<PageImageItem> DuplicatePageImages(IReadOnlyList<PageImageItem> items, double offset)
        {
            var index = _inkPages.CurrentIndex;
            EnsurePageImageStoreSlot(index);
            var list = _pageImageStore[index];
            var maxZ = list.Count == 0 ? 0 : list.Max(i => i.ZIndex);
            var clones = new List<PageImageItem>(items.Count);
            foreach (var item in items)
            {
                var clone = item.CloneShallow();
                clone.Id = Guid.NewGuid();
                clone.CenterX += offset;
                clone.CenterY += offset;
                clone.ZIndex = ++maxZ;
                list.Add(clone);
                clones.Add(clone);
            }

            RebuildPageImageCanvas(index);
            return clones;
        }

        /// <summary>
        /// Items that are not in the current page's list are ignored by List.Remove; the canvas is
        /// redrawn in any case.
        /// </summary>
        private void RemovePageImages(IEnumerable<PageImageItem> items)
        {
            var index = _inkPages.CurrentIndex;
            EnsurePageImageStoreSlot(index);
            var list = _pageImageStore[index];
            foreach (var item in items)
            {
                list.Remove(item);
            }

            RebuildPageImageCanvas(index);
        }

        /// <summary>
        /// Stores a new list built by ClonePageImageList, not the caller's list, then redraws the
        /// current page.
        /// </summary>
        private void ReplaceCurrentPageImagesSnapshot(IReadOnlyList<PageImageItem> items)
        {
            EnsurePageImageStoreSlot(_inkPages.CurrentIndex);
            _pageImageStore[_inkPages.CurrentIndex] = ClonePageImageList(items);
            RebuildPageImageCanvas(_inkPages.CurrentIndex);
        }

        /// <summary>
        /// Builds an undo step for the current page from cloned lists of the before and after
        /// states.
        /// </summary>
        private void OnPageImagesUndoSessionCommitted(IReadOnlyList<PageImageItem> before, IReadOnlyList<PageImageItem> after)
        {
            _undoController.Push(new PageImagesSnapshotUndoStep(
                _inkPages.CurrentIndex,
                ClonePageImageList(before),
                ClonePageImageList(after)));
        }

        /// <summary>
        /// Writes the chosen snapshot into the store of the step's own page. The canvas is rebuilt
        /// and selection cleared only when that page is current, since the selection may point at
        /// items that were replaced; other pages show the change on their next rebuild.
        /// </summary>
        private void ApplyPageImagesUndoStep(PageImagesSnapshotUndoStep step, bool useUndoSnapshot)
        {
            var snapshot = useUndoSnapshot ? step.UndoSnapshot : step.RedoSnapshot;
            EnsurePageImageStoreSlot(step.PageIndex);
            _pageImageStore[step.PageIndex] = ClonePageImageList(snapshot);
            if (step.PageIndex == _inkPages.CurrentIndex)
            {
                RebuildPageImageCanvas(_inkPages.CurrentIndex);
                ClearSelectionAfterCanvasReplace();
            }
        }

        /// <summary>
        /// Both canvases are cleared whatever page is passed, but the visual map is reset and
        /// refilled only for the current page, so rebuilding another page puts its images on screen
        /// without recording them.
        /// </summary>
        private void RebuildPageImageCanvas(int pageIndex)
        {
            if (PageImageCanvas == null)
            {
                return;
            }

            PageImageCanvas.Children.Clear();
            PageImageForegroundCanvas?.Children.Clear();
            if (pageIndex == _inkPages.CurrentIndex)
            {
                _pageImageVisuals.Clear();
            }

            EnsurePageImageStoreSlot(pageIndex);
            // Sorting by ZIndex adds children from bottom to top, so later children draw over
            // earlier ones within each canvas.
            foreach (var item in _pageImageStore[pageIndex].OrderBy(i => i.ZIndex))
            {
                if (item.Source == null || item.Width < 0.5 || item.Height < 0.5)
                {
                    continue;
                }

                // Hit testing is off so that pen input reaches the ink layer; page-image hits go
                // through HitTestTopmostPageImageAt. Rotation about the element center matches the
                // center-based geometry used there.
                var img = new System.Windows.Controls.Image
                {
                    Source = item.Source,
                    Width = item.Width,
                    Height = item.Height,
                    Tag = item.Id,
                    IsHitTestVisible = false,
                    Stretch = System.Windows.Media.Stretch.Fill,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = new System.Windows.Media.RotateTransform(item.AngleDegrees)
                };
                System.Windows.Controls.Canvas.SetLeft(img, item.CenterX - item.Width * 0.5);
                System.Windows.Controls.Canvas.SetTop(img, item.CenterY - item.Height * 0.5);
                var host = item.IsAboveInk ? PageImageForegroundCanvas : PageImageCanvas;
                if (host != null)
                {
                    host.Children.Add(img);
                    if (pageIndex == _inkPages.CurrentIndex)
                    {
                        _pageImageVisuals[item.Id] = img;
                    }
                }
            }
        }

        private static List<PageImageItem> ClonePageImageList(IReadOnlyList<PageImageItem> items)
        {
            var list = new List<PageImageItem>(items.Count);
            foreach (var item in items)
            {
                list.Add(item.CloneShallow());
            }

            return list;
        }

        /// <summary>
        /// Returns null, and the image is dropped, when the DTO has no data or the base64 or image
        /// decode throws. OnLoad caching reads the whole stream during EndInit, and Freeze lets the
        /// bitmap be used from other threads.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? DecodePageImageFromDto(PageImageDto? dto)
        {
            if (dto == null || string.IsNullOrEmpty(dto.PngBase64))
            {
                return null;
            }

            try
            {
                var bytes = Convert.FromBase64String(dto.PngBase64);
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.StreamSource = new MemoryStream(bytes);
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PageImage] DecodePageImageFromDto failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The page's images as saved, each bitmap as PNG. Null, not an empty list, when the page
        /// has none; images without a bitmap are left out.
        /// </summary>
        private List<PageImageDto>? BuildPageImageDtos(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= _pageImageStore.Count || _pageImageStore[pageIndex].Count == 0)
            {
                return null;
            }

            var list = new List<PageImageDto>(_pageImageStore[pageIndex].Count);
            foreach (var item in _pageImageStore[pageIndex])
            {
                if (item.Source == null)
                {
                    continue;
                }

                // Each bitmap is encoded again as PNG on every call, whatever its source format.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(item.Source));
                using var png = new MemoryStream();
                encoder.Save(png);
                // Geometry is narrowed to float for storage, so values lose precision beyond
                // single precision on reload.
                list.Add(new PageImageDto
                {
                    Id = item.Id,
                    PngBase64 = Convert.ToBase64String(png.ToArray()),
                    CenterX = (float)item.CenterX,
                    CenterY = (float)item.CenterY,
                    Width = (float)item.Width,
                    Height = (float)item.Height,
                    AngleDegrees = (float)item.AngleDegrees,
                    ZIndex = item.ZIndex,
                    IsAboveInk = item.IsAboveInk
                });
            }

            return list;
        }

        private static PageImageItem? PageImageDtoToItem(PageImageDto? dto)
        {
            var source = DecodePageImageFromDto(dto);
            if (source == null)
            {
                return null;
            }

            // An empty Id is replaced with a new one so that each loaded item has its own key in
            // _pageImageVisuals. dto is not null here, since a bitmap was decoded from it.
            return new PageImageItem
            {
                Id = dto!.Id != Guid.Empty ? dto.Id : Guid.NewGuid(),
                Source = source,
                CenterX = dto.CenterX,
                CenterY = dto.CenterY,
                Width = dto.Width,
                Height = dto.Height,
                AngleDegrees = dto.AngleDegrees,
                ZIndex = dto.ZIndex,
                IsAboveInk = dto.IsAboveInk
            };
        }

        /// <summary>
        /// The page's list is cleared first, so a page without image data ends up empty rather than
        /// keeping old images; entries that fail to decode are skipped.
        /// </summary>
        private void LoadPageImagesFromDtos(int pageIndex, PageDto? pageDto)
        {
            EnsurePageImageStoreSlot(pageIndex);
            _pageImageStore[pageIndex].Clear();
            if (pageDto?.Images == null)
            {
                return;
            }

            foreach (var imageDto in pageDto.Images)
            {
                var item = PageImageDtoToItem(imageDto);
                if (item != null)
                {
                    _pageImageStore[pageIndex].Add(item);
                }
            }
        }

        /// <summary>
        /// Draws one page's images scaled and offset into a DrawingContext. A null filter draws all
        /// images; true or false draws only the foreground or background layer, so a caller can
        /// draw ink between two calls. Example: center 100, width 40, scale 0.5 and offsetX 10 give
        /// left (100-20)*0.5+10 = 50 and width 20.
        /// </summary>
        private void DrawPageImagesToDc(System.Windows.Media.DrawingContext dc, int pageIndex, double scale,
            double offsetX, double offsetY, bool? aboveInkFilter = null)
        {
            if (pageIndex < 0 || pageIndex >= _pageImageStore.Count)
            {
                return;
            }

            foreach (var item in _pageImageStore[pageIndex].OrderBy(i => i.ZIndex))
            {
                if (aboveInkFilter != null && item.IsAboveInk != aboveInkFilter.Value)
                {
                    continue;
                }

                if (item.Source == null || item.Width < 0.5 || item.Height < 0.5)
                {
                    continue;
                }

                var left = (item.CenterX - item.Width * 0.5) * scale + offsetX;
                var top = (item.CenterY - item.Height * 0.5) * scale + offsetY;
                var w = item.Width * scale;
                var h = item.Height * scale;
                // The rotation pivots on the scaled center, matching the rotation about the center
                // used on screen.
                dc.PushTransform(new System.Windows.Media.RotateTransform(item.AngleDegrees, left + w * 0.5, top + h * 0.5));
                dc.DrawImage(item.Source, new System.Windows.Rect(left, top, w, h));
                dc.Pop();
            }
        }
    }
}
