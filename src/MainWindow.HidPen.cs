/*
 * Maps HID touch boards onto regions of the whiteboard and handles zooming into one board's
 * region. Device layouts are queried off the UI thread and applied on the dispatcher only if they
 * still belong to the latest request. Layout matching turns board positions into normalized
 * rectangles and divider lines keyed by device index. TryGetHidDeviceContentRectPx turns a region
 * into canvas pixels, letterboxed to the board's physical aspect ratio when that is known; touch
 * mapping, the zoom transform and clip, meeting writing areas and ink remapping after resizes all
 * use it. While zoomed, stroke widths are divided by the zoom scale so lines keep their on-screen
 * thickness, and the division is undone on unzoom and when strokes are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using CalmeFen.HidDevice;
using CalmeFen.Ink;
using CalmeFen.Pages;
using CalmeFen.Snipping;
using CompositionTarget = System.Windows.Media.CompositionTarget;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>
    /// Fetches the connected layouts on a worker thread and hands them to the UI thread. When
    /// respectOpenSettingsDialog is true, it does nothing while a settings dialog is open on its
    /// layout tab.
    /// </summary>
    private void RefreshHidLayoutFromDevices(bool respectOpenSettingsDialog)
    {
        var mgr = DeviceManager;
        if (mgr is null || _isExiting)
            return;
        if (respectOpenSettingsDialog && SoftwareSettingsDialog.IsAnyOpenOnLayoutTab())
            return;

        // Each request takes a new generation number. If a newer request starts while this one is
        // querying, this result is dropped, so slow queries cannot overwrite a fresher layout.
        var gen = Interlocked.Increment(ref _hidLayoutApplySeq);
        _ = Task.Run(() =>
        {
            List<DeviceLayoutInfo> layouts;
            try
            {
                // Uses the manager's cached list when it reports the list is current, and
                // otherwise runs a full query.
                layouts = mgr.TryGetCachedConnectedLayoutsIfCurrent() ?? mgr.QueryConnectedLayouts();
            }
            catch (Exception ex)
            {
                // A failed query is logged and abandoned, and the current layout stays as it is.
                CrashLogger.LogException("HID: RefreshHidLayoutFromDevices", ex);
                return;
            }

            // The generation is checked before dispatching, which avoids queueing stale work.
            if (gen != Volatile.Read(ref _hidLayoutApplySeq))
                return;

            Dispatcher.BeginInvoke(() =>
            {
                if (_isExiting)
                    return;
                // The generation is checked again on the UI thread, because another refresh may
                // have started while this callback waited in the dispatcher queue.
                if (gen != Volatile.Read(ref _hidLayoutApplySeq))
                    return;
                ApplyHidLayoutInfosOnUi(layouts);
            });
        });
    }

    /// <summary>
    /// HID 位置与白板区域的对应关系（唯一映射表；改规格时只改这里）。
    /// 只收录「已硬件验证 + 支持交互」的板卡，没被列出的板卡直接忽略。
    /// 按以下顺序匹配，命中即止：
    ///   6 块  Six_*                      → 上行左中右、下行左中右，各占约 1/3 宽、1/2 高
    ///   3 行  RowTop/RowMiddle/RowBottom → (0,0)-(1,0.333) / (0,0.333)-(1,0.667) / (0,0.667)-(1,1)
    ///   4 块  TopLeft / BottomLeft / TopRight / BottomRight → (0,0)-(0.5,0.5) / (0,0.5)-(0.5,1) / (0.5,0)-(1,0.5) / (0.5,0.5)-(1,1)
    ///   2 块  Left/Right                 → 左(0,0)-(0.5,1)  右(0.5,0)-(1,1)
    ///   2 块  Top/Bottom                 → 上(0,0)-(1,0.5)  下(0,0.5)-(1,1)
    ///   1 块  OneToOne                   → 整块白板
    /// </summary>
    private void ApplyHidDeviceLayouts(List<DeviceLayoutInfo> layouts)
    {
        // 只看「经过硬件验证 + 支持交互」的板卡，其余一律忽略
        layouts = [.. layouts.Where(d => d.HardwareVerified && d.SupportsInteractive)];

        // Zoom is cleared before regions are rebuilt, so no zoom is left pointing at a device
        // index whose region is about to change.
        HidClearZoom();
        // Maps device index to its normalized region. If two boards share a device index, the
        // later assignment wins.
        var regions = new Dictionary<int, HidNormRect>();
        // Each divider is a normalized position across the canvas; vertical=true means an x
        // position. Only the first matching layout family adds dividers.
        var dividers = new List<(bool vertical, float norm)>();
        var layoutMatched = false;

        // 六块顺序固定：上行左中右，下行左中右
        BoardPosition[] sixPositions =
        [
            BoardPosition.SixTopLeft, BoardPosition.SixTopCenter, BoardPosition.SixTopRight,
            BoardPosition.SixBottomLeft, BoardPosition.SixBottomCenter, BoardPosition.SixBottomRight
        ];

        // 六联屏（Six_*）：优先匹配；2×3 = 6，各约 1/3 宽 × 1/2 高
        if (layouts.Any(d => sixPositions.Contains(d.Position)))
        {
            // The vertical lines at 1/3 and 2/3 and the horizontal line at 1/2 bound the six cells
            // in hidCells.
            dividers.Add((vertical: true, norm: 0.333f));
            dividers.Add((vertical: true, norm: 0.667f));
            dividers.Add((vertical: false, norm: 0.5f));

            var hidCells = new[]
            {
                new HidNormRect(0f, 0f, 0.333f, 0.5f),
                new HidNormRect(0.333f, 0f, 0.667f, 0.5f),
                new HidNormRect(0.667f, 0f, 1f, 0.5f),
                new HidNormRect(0f, 0.5f, 0.333f, 1f),
                new HidNormRect(0.333f, 0.5f, 0.667f, 1f),
                new HidNormRect(0.667f, 0.5f, 1f, 1f),
            };
            // sixPositions[s] pairs with hidCells[s]. For example, SixBottomCenter is index 4, so
            // it gets (0.333,0.5)-(0.667,1). Several boards at the same position share one cell.
            for (var s = 0; s < sixPositions.Length; s++)
            {
                foreach (var d in layouts.Where(d => d.Position == sixPositions[s]))
                    regions[d.DeviceIndex] = hidCells[s];
            }

            // Setting the flag skips every later family. Boards whose positions belong to another
            // family are then left without a region.
            layoutMatched = true;
        }

        // 三行：RowTop/RowMiddle/RowBottom 各占约 1/3 高
        if (!layoutMatched && layouts.Any(d =>
            d.Position == BoardPosition.RowTop || d.Position == BoardPosition.RowMiddle ||
            d.Position == BoardPosition.RowBottom))
        {
            dividers.Add((vertical: false, norm: 0.333f));
            dividers.Add((vertical: false, norm: 0.667f));

            BoardPosition[] rowPositions =
            [
                BoardPosition.RowTop, BoardPosition.RowMiddle, BoardPosition.RowBottom,
            ];
            // Full-width bands that follow the row order of rowPositions, with boundaries matching
            // the dividers at 0.333 and 0.667.
            var hidCells = new[]
            {
                new HidNormRect(0f, 0f, 1f, 0.333f),
                new HidNormRect(0f, 0.333f, 1f, 0.667f),
                new HidNormRect(0f, 0.667f, 1f, 1f),
            };
            for (var s = 0; s < rowPositions.Length; s++)
            {
                foreach (var d in layouts.Where(d => d.Position == rowPositions[s]))
                    regions[d.DeviceIndex] = hidCells[s];
            }

            layoutMatched = true;
        }

        // 四宫格：TopLeft/BottomLeft/TopRight/BottomRight 各占 1/4
        if (!layoutMatched && layouts.Any(d =>
            d.Position == BoardPosition.TopLeft || d.Position == BoardPosition.BottomLeft ||
            d.Position == BoardPosition.TopRight || d.Position == BoardPosition.BottomRight))
        {
            dividers.Add((vertical: true, norm: 0.5f));
            dividers.Add((vertical: false, norm: 0.5f));

            BoardPosition[] quadPositions =
            [
                BoardPosition.TopLeft, BoardPosition.BottomLeft,
                BoardPosition.TopRight, BoardPosition.BottomRight,
            ];
            // The cells run column by column to match quadPositions: TopLeft, BottomLeft,
            // TopRight, BottomRight.
            var hidCells = new[]
            {
                new HidNormRect(0f, 0f, 0.5f, 0.5f),
                new HidNormRect(0f, 0.5f, 0.5f, 1f),
                new HidNormRect(0.5f, 0f, 1f, 0.5f),
                new HidNormRect(0.5f, 0.5f, 1f, 1f),
            };
            for (var s = 0; s < quadPositions.Length; s++)
            {
                foreach (var d in layouts.Where(d => d.Position == quadPositions[s]))
                    regions[d.DeviceIndex] = hidCells[s];
            }

            layoutMatched = true;
        }

        // 横向两块：Left/Right 只画左右各 1/2
        if (!layoutMatched)
        {
            var left = layouts.Where(d => d.Position == BoardPosition.Left).ToList();
            var right = layouts.Where(d => d.Position == BoardPosition.Right).ToList();
            // One side alone is enough to match. The divider at 0.5 is still drawn, and the empty
            // half keeps no device.
            if (left.Count > 0 || right.Count > 0)
            {
                dividers.Add((vertical: true, norm: 0.5f));
                foreach (var d in left)  regions[d.DeviceIndex] = new HidNormRect(0f, 0f, 0.5f, 1f);
                foreach (var d in right) regions[d.DeviceIndex] = new HidNormRect(0.5f, 0f, 1f, 1f);
                layoutMatched = true;
            }
        }

        // 纵向两块：Top/Bottom 只画上下各 1/2
        if (!layoutMatched)
        {
            var top = layouts.Where(d => d.Position == BoardPosition.Top).ToList();
            var bottom = layouts.Where(d => d.Position == BoardPosition.Bottom).ToList();
            if (top.Count > 0 || bottom.Count > 0)
            {
                dividers.Add((vertical: false, norm: 0.5f));
                foreach (var d in top)    regions[d.DeviceIndex] = new HidNormRect(0f, 0f, 1f, 0.5f);
                foreach (var d in bottom) regions[d.DeviceIndex] = new HidNormRect(0f, 0.5f, 1f, 1f);
                layoutMatched = true;
            }
        }

        // 一机多屏：整块显示区域
        if (!layoutMatched)
        {
            // OneToOne adds no divider; each such board covers the whole canvas.
            var one = layouts.Where(d => d.Position == BoardPosition.OneToOne).ToList();
            if (one.Count > 0)
            {
                foreach (var d in one) regions[d.DeviceIndex] = new HidNormRect(0f, 0f, 1f, 1f);
                layoutMatched = true;
            }
        }

        // If no verified interactive board matched any family, the regions are cleared rather than
        // committed empty.
        if (regions.Count > 0)
            CommitHidLayoutRegions(regions, BuildNormRectPathMap(layouts, regions), dividers);
        else
            ClearHidLayoutRegions();
    }

    /// <summary>将归一化区域修正为与设备物理宽高比一致，在区域内居中。
    /// 输入与返回值均为 0–1 归一化坐标。</summary>
    private static HidNormRect HidComputeCenteredRegion(
        float rx0, float ry0, float rx1, float ry1,
        int devWidthMm, int devHeightMm,
        float canvasW, float canvasH)
    {
        // Unknown physical size or an unmeasured canvas returns the region unchanged, with no
        // letterboxing.
        if (devWidthMm <= 0 || devHeightMm <= 0)
            return new HidNormRect(rx0, ry0, rx1, ry1);
        if (canvasW <= 0 || canvasH <= 0)
            return new HidNormRect(rx0, ry0, rx1, ry1);

        var rw = rx1 - rx0;
        var rh = ry1 - ry0;
        // The aspect ratio is measured in pixels, because normalized widths and heights use
        // different pixel scales on a non-square canvas.
        var regionAspect = (rw * canvasW) / (rh * canvasH);
        var deviceAspect = (float)devWidthMm / devHeightMm;

        float w, h, offsetX, offsetY;
        // A board wider than the region fills the full width and is centered vertically. For
        // example, region (0,0)-(0.5,1) on a 1920×1080 canvas has aspect 960/1080 ≈ 0.889. A 16:9
        // board gives h = 960/1.778/1080 = 0.5 and offsetY = 0.25, so the result is
        // (0,0.25)-(0.5,0.75).
        if (deviceAspect > regionAspect)
        {
            var wPx = rw * canvasW;
            h = wPx / deviceAspect / canvasH;
            w = rw;
            offsetX = 0f;
            offsetY = (rh - h) / 2f;
        }
        else
        {
            // A board narrower than the region fills the full height and is centered horizontally.
            // For example, a 4:3 board in the whole 1920×1080 canvas gives w = 1080·1.333/1920 =
            // 0.75 and offsetX = 0.125, so the result is (0.125,0)-(0.875,1).
            var hPx = rh * canvasH;
            w = hPx * deviceAspect / canvasW;
            h = rh;
            offsetX = (rw - w) / 2f;
            offsetY = 0f;
        }

        return new HidNormRect(
            rx0 + offsetX, ry0 + offsetY,
            rx0 + offsetX + w, ry0 + offsetY + h);
    }

    /// <summary>替换文档时清除回到首页时的放大恢复标记，并在放大状态下取消 HID 放大。</summary>
    private void ClearHidZoomForDocumentReplace()
    {
        // Both restore markers are reset whatever page is showing, because the saved device index
        // would not apply to the new document.
        _restoreHidZoomOnReturnToPage0 = false;
        _hidZoomDeviceIndexToRestore = -1;
        if (_hidZoomActive)
        {
            HidClearZoom();
        }
    }

    private void HidClearZoom()
    {
        // Only on page 0 does clearing also cancel the pending restore. On other pages the markers
        // are kept.
        if (_inkPages.CurrentIndex == 0)
        {
            _restoreHidZoomOnReturnToPage0 = false;
            _hidZoomDeviceIndexToRestore = -1;
        }
        _hidZoomActive = false;
        _hidZoomDeviceIndex = -1;
        // With zoom off, the transform becomes identity, and stroke widths that were shrunk for
        // zoom are scaled back up.
        ApplyHidZoomRenderTransform();
        UpdateHidDividerVisuals();
        // The active snipping target, if any, is told that the host view changed so it can follow
        // the new transform.
        _activeSnippingHidTarget?.NotifyHostViewTransformChanged();
    }

    /// <summary>放大到指定设备的区域；区域无法解析时取消放大。</summary>
    private void HidZoomToDeviceRegion(int deviceIndex)
    {
        // Zoom is turned on only for a device whose region resolves. Otherwise any existing zoom
        // is cancelled, so the state never names an unmapped device.
        if (TryResolveHidDeviceRegion(deviceIndex, out _))
        {
            _hidZoomDeviceIndex = deviceIndex;
            _hidZoomActive = true;
        }
        else
        {
            _hidZoomActive = false;
            _hidZoomDeviceIndex = -1;
        }
        ApplyHidZoomRenderTransform();
        UpdateHidDividerVisuals();
        _activeSnippingHidTarget?.NotifyHostViewTransformChanged();
    }

    /// <summary>HID 放大时页面层 RenderTransform 的等比倍数，用于压感线宽抵消缩放。</summary>
    private bool TryGetHidZoomVisualScale(double canvasW, double canvasH, out double scale)
    {
        scale = 1d;
        if (!_hidZoomActive || _hidZoomDeviceIndex < 0)
            return false;
        if (canvasW <= 0 || canvasH <= 0)
            return false;
        if (!TryGetHidDeviceContentRectPx(_hidZoomDeviceIndex, canvasW, canvasH,
                out _, out _, out var cw, out var ch)
            || cw < 1 || ch < 1)
            return false;
        // Uses the same uniform fit as ApplyHidZoomRenderTransform, so callers get the scale the
        // page layer is actually drawn at.
        scale = Math.Min(canvasW / cw, canvasH / ch);
        return scale > 1e-6;
    }

    /// <summary>把画布上已有笔迹的绘制宽高按给定倍数缩放。</summary>
    private static void MultiplyInkCanvasStrokeDrawingWidths(InkCanvas? canvas, double multiplier)
    {
        // A multiplier of 1 is skipped, which avoids touching every stroke for nothing.
        if (canvas is null || Math.Abs(multiplier - 1.0) < 1e-12)
            return;
        foreach (var s in canvas.Strokes)
        {
            var da = s.DrawingAttributes;
            da.Width *= multiplier;
            da.Height *= multiplier;
        }
    }

    /// <summary>放大状态下从主画板把首页笔迹存入页面时，按当前 _hidLastStrokeWidthZoomScale 还原线宽，
    /// 使存储的笔迹与未放大时等宽。</summary>
    private Stroke CloneStrokeForPageStore(Stroke stroke, bool fromMainCanvas)
    {
        var c = stroke.Clone();
        // Page-0 strokes on the main canvas are stored at scale/zoom width while zoomed.
        // Multiplying by the last applied scale brings them back to their unzoomed width, for
        // example 1.5 × 2 = 3.
        if (fromMainCanvas && _hidZoomActive && _inkPages!.CurrentIndex == 0 && _hidLastStrokeWidthZoomScale > 1e-9)
        {
            var d = c.DrawingAttributes;
            d.Width *= _hidLastStrokeWidthZoomScale;
            d.Height *= _hidLastStrokeWidthZoomScale;
        }
        return c;
    }

    /// <summary>重新载入主画板与底图的当前页笔迹，放大状态下重新应用放大变换。</summary>
    private void ReloadDisplayedInkPagesPreservingHidZoom()
    {
        // Reloading replaces the canvases' strokes with stored ones at unzoomed widths. The scale
        // that was applied to the old strokes therefore no longer describes them.
        LoadPageIntoMainInkCanvas(_inkPages!.CurrentIndex);
        LoadHidActivePageIntoBackgroundCanvas();
        if (!_hidZoomActive)
            return;
        // 新载入的笔迹为未缩放线宽：先把倍数归一，再重新应用放大变换。
        _hidLastStrokeWidthZoomScale = 1.0;
        // Because the last scale was reset to 1, this pass computes a correction of 1/scale and
        // shrinks only the freshly loaded strokes.
        ApplyHidZoomRenderTransform();
    }
    private void ApplyHidZoomRenderTransform()
    {
        var hostLr = MainInkCanvasHost;
        if (hostLr is null)
            return;

        // The origin is set to the top-left so that the translate values below are in plain host
        // coordinates.
        hostLr.RenderTransformOrigin = new Point(0, 0);
        var hostW = hostLr.ActualWidth;
        var hostH = hostLr.ActualHeight;
        double scale = 1d;
        double rx = 0, ry = 0, rw = 0, rh = 0;
        var haveZoom = _hidZoomActive && _hidZoomDeviceIndex >= 0 && hostW > 0 && hostH > 0;
        if (haveZoom
            && TryGetHidDeviceContentRectPx(_hidZoomDeviceIndex, hostW, hostH, out rx, out ry, out rw, out rh)
            && rw >= 1 && rh >= 1)
        {
            // Uniform fit of the content rectangle into the host. For example, a 960×540 content
            // rect in a 1920×1080 host gives scale 2, and a 720×1080 one gives min(2.667, 1) = 1.
            scale = Math.Min(hostW / rw, hostH / rh);
        }
        else
        {
            haveZoom = false;
        }

        // The correction is the ratio of the previous scale to the new one. Zooming from 1 to 2
        // halves the stored widths, so the 2× render keeps the on-screen thickness. Unzooming from
        // 2 to 1 multiplies them by 2 again.
        var wCorr = _hidLastStrokeWidthZoomScale / scale;
        if (Math.Abs(wCorr - 1.0) > 1e-9)
        {
            MultiplyInkCanvasStrokeDrawingWidths(MainInkCanvas, wCorr);
            MultiplyInkCanvasStrokeDrawingWidths(HidBackgroundInkCanvas, wCorr);
        }

        // This must be updated after the correction, because the next call and
        // CloneStrokeForPageStore rely on it describing the widths now on the canvases.
        _hidLastStrokeWidthZoomScale = scale;

        Transform tr = Transform.Identity;
        if (haveZoom)
        {
            // The group first moves the content rect's corner to the origin, then scales, then
            // centers the leftover space. For example, a 720-wide rect scaled by 1 in a 1920 host
            // gets tx = 600.
            var tx = (hostW - rw * scale) / 2d;
            var ty = (hostH - rh * scale) / 2d;
            var g = new TransformGroup();
            g.Children.Add(new TranslateTransform(-rx, -ry));
            g.Children.Add(new ScaleTransform(scale, scale));
            g.Children.Add(new TranslateTransform(tx, ty));
            tr = g;
        }

        hostLr.RenderTransform = tr;

        // The clip uses the same unscaled content rectangle, so anything outside the zoomed board
        // is hidden on every layer.
        ApplyHidZoomSurfaceClip(haveZoom, rx, ry, rw, rh);
        // The main pen is reapplied after the transform changes, presumably so its width suits the
        // new zoom state.
        ApplyMainPenToInkCanvas();
    }

    /// <summary>放大时把各绘制层裁切到放大设备的内容矩形；未放大时取消裁切。</summary>
    private void ApplyHidZoomSurfaceClip(bool haveZoom, double rx, double ry, double rw, double rh)
    {
        // A null clip removes any earlier clip. The frozen geometry is shared by all eight
        // surfaces.
        Geometry? clip = null;
        if (haveZoom && rw >= 1 && rh >= 1)
        {
            clip = new RectangleGeometry(new Rect(rx, ry, rw, rh));
            if (clip.CanFreeze)
                clip.Freeze();
        }

        SetHidZoomClipOnSurface(MainInkCanvas, clip);
        SetHidZoomClipOnSurface(HidBackgroundInkCanvas, clip);
        SetHidZoomClipOnSurface(BoardGridCanvas, clip);
        SetHidZoomClipOnSurface(PageImageCanvas, clip);
        SetHidZoomClipOnSurface(PageImageForegroundCanvas, clip);
        SetHidZoomClipOnSurface(PageBackgroundImage, clip);
        SetHidZoomClipOnSurface(SelectionOverlayCanvas, clip);
        SetHidZoomClipOnSurface(InkOverlayCanvas, clip);
    }

    private static void SetHidZoomClipOnSurface(UIElement? surface, Geometry? clip)
    {
        if (surface is null)
            return;
        surface.Clip = clip;
    }

    // 把某个设备区域计算为实际显示的内容矩形（已知物理尺寸时按设备宽高比在区域内居中，否则为整个区域）。
    // out cx0,cy0,cw2,ch2：内容矩形的左上角和宽高（画布像素）。
    private bool TryGetHidDeviceContentRectPx(
        int deviceIndex, double canvasW, double canvasH,
        out double cx0, out double cy0, out double cw2, out double ch2)
    {
        // The out values are zeroed first so that callers see zeros whenever this returns false.
        cx0 = cy0 = cw2 = ch2 = 0;
        if (!TryResolveHidDeviceRegion(deviceIndex, out var reg))
            return false;
        var fw = (float)canvasW;
        var fh = (float)canvasH;
        var leftEdge = reg.X0 * fw;
        var topEdge = reg.Y0 * fh;
        var regionW = (reg.X1 - reg.X0) * fw;
        var regionH = (reg.Y1 - reg.Y0) * fh;
        // The physical size is read under _hidSplitLock. If neither dimension is known, it tries a
        // rebind from the device path with the lock released, then reads again to pick up any size
        // that was stored.
        int pw = 0, ph = 0;
        lock (_hidSplitLock)
        {
            if (_hidSplitPhysicalSizes.TryGetValue(deviceIndex, out var phys))
            {
                pw = phys.Item1;
                ph = phys.Item2;
            }
        }

        if (pw <= 0 && ph <= 0)
            TryRebindPhysicalSizeFromPath(deviceIndex);

        lock (_hidSplitLock)
        {
            if (_hidSplitPhysicalSizes.TryGetValue(deviceIndex, out var phys))
            {
                pw = phys.Item1;
                ph = phys.Item2;
            }
        }

        // Letterboxing needs both physical dimensions. If only one is known, or the region is
        // degenerate, the plain region rectangle is used instead.
        if (pw > 0 && ph > 0 && regionW > 0 && regionH > 0)
        {
            var dev = HidComputeCenteredRegion(
                reg.X0, reg.Y0, reg.X1, reg.Y1,
                pw, ph, fw, fh);
            cx0 = dev.X0 * fw;
            cy0 = dev.Y0 * fh;
            cw2 = (dev.X1 - dev.X0) * fw;
            ch2 = (dev.Y1 - dev.Y0) * fh;
            // Content narrower or shorter than one pixel counts as unusable, and callers fall
            // back.
            return cw2 >= 1 && ch2 >= 1;
        }
        cx0 = leftEdge;
        cy0 = topEdge;
        cw2 = regionW;
        ch2 = regionH;
        return cw2 >= 1 && ch2 >= 1;
    }

    /// <summary>
    /// Mapping is chosen in this order: the meeting writing rectangle, then the device content
    /// rectangle, then the whole canvas. For example, content (0,270,960,540) maps touch (0.5,0.5)
    /// to (480,540).
    /// </summary>
    private Point MapHidPointToMainCanvasCore(int deviceIndex, HidTouchPoint pt, double canvasW, double canvasH)
    {
        // 会议中：HID 归一化坐标直接投影到会议窗口给出的可写矩形（MeetingWindow.LayoutBoardGlasses）。
        if (TryGetMeetingWritingRect(deviceIndex, canvasW, canvasH, out var mtgRect))
        {
            var mpx = mtgRect.X + pt.NormalizedX * mtgRect.Width;
            var mpy = mtgRect.Y + pt.NormalizedY * mtgRect.Height;
            return new Point(mpx, mpy);
        }

        if (!TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH, out var cx0, out var cy0, out var cw, out var ch)
            || cw < 1
            || ch < 1)
        {
            // A device with no usable region still draws, spread across the entire canvas.
            return new Point(pt.NormalizedX * canvasW, pt.NormalizedY * canvasH);
        }

        return new Point(cx0 + pt.NormalizedX * cw, cy0 + pt.NormalizedY * ch);
    }

    private bool TryGetMeetingWritingRect(int deviceIndex, double canvasW, double canvasH, out Rect writing)
    {
        writing = default;
        if (!Volatile.Read(ref _meetingSessionActive))
            return false;
        var w = _meetingWindow;
        if (w is null || w.IsMeetingDesktopOverlay)
            return false;
        // The content rectangle of this device is used to find its entry among the meeting
        // layouts.
        if (!TryGetHidDeviceContentRectPx(deviceIndex, canvasW, canvasH,
                out var cx0, out var cy0, out var cw, out var ch)
            || cw < 1 || ch < 1)
            return false;
        var letter = new Rect(cx0, cy0, cw, ch);
        var holes = new List<Rect>();
        var indexSnapshot = new List<int>();
        // Device indices are copied under the layout lock. The per-device work then runs outside
        // it, because each lookup takes _hidSplitLock and may rebind.
        lock (_hidDeviceLayoutLock)
        {
            foreach (var idx in _hidDeviceRegions.Keys)
                indexSnapshot.Add(idx);
        }
        foreach (var idx in indexSnapshot)
        {
            if (!TryGetHidDeviceContentRectPx(idx, canvasW, canvasH, out var hx, out var hy, out var hw, out var hh)
                || hw < 1
                || hh < 1)
                continue;
            var hole = new Rect(hx, hy, hw, hh);
            // Boards that share the same content rectangle add a single hole, so the meeting
            // layout sees each glass once.
            if (!holes.Exists(existing => SameGlassRect(existing, hole)))
                holes.Add(hole);
        }
        var layouts = MeetingWindow.LayoutBoardGlasses(holes, canvasW, canvasH);
        foreach (var layout in layouts)
        {
            // The layout whose letterbox matches this device's rectangle supplies the writing
            // area. If none matches, or its writing area is under one pixel, meeting mapping is
            // not used.
            if (!SameGlassRect(layout.Letterbox, letter))
                continue;
            if (layout.Writing.Width < 1 || layout.Writing.Height < 1)
                return false;
            writing = layout.Writing;
            return true;
        }
        return false;
    }

    /// <summary>把 HID 归一化触点映射到主画布 DIP。</summary>
    private Point MapHidPointToMainCanvas(int deviceIndex, HidTouchPoint pt, double canvasW, double canvasH)
        => MapHidPointToMainCanvasCore(deviceIndex, pt, canvasW, canvasH);

    /// <summary>会议进行中改用已发布的映射画布尺寸（均不小于 1 时）。</summary>
    private void UsePublishedMeetingMapSize(ref double canvasW, ref double canvasH)
    {
        if (!Volatile.Read(ref _meetingSessionActive))
            return;
        // The published size replaces the caller's only when both values are at least 1. Otherwise
        // the caller's size is kept.
        var pw = Volatile.Read(ref _hidMapCanvasW);
        var ph = Volatile.Read(ref _hidMapCanvasH);
        if (pw < 1 || ph < 1)
            return;
        canvasW = pw;
        canvasH = ph;
    }

    // 画布尺寸变化后，按各设备内容区的新旧位置变换笔迹，使其保持在对应区域内。
    internal bool RemapInkToHidProjection(
        IReadOnlyList<Stroke> strokes,
        double oldW, double oldH, double newW, double newH,
        HashSet<Stroke> visited)
    {
        // An empty stroke list counts as success. A canvas size under 1 DIP, old or new, fails. A
        // change under half a DIP in both directions is treated as no change.
        if (strokes == null || strokes.Count == 0)
            return true;
        if (oldW < 1 || oldH < 1 || newW < 1 || newH < 1)
            return false;
        if (Math.Abs(oldW - newW) < 0.5 && Math.Abs(oldH - newH) < 0.5)
            return true;

        var indices = new List<int>();
        lock (_hidDeviceLayoutLock)
        {
            foreach (var idx in _hidDeviceRegions.Keys)
                indices.Add(idx);
        }
        var rects = new List<(Rect Content, Matrix M)>();
        foreach (var idx in indices)
        {
            if (!TryGetHidDeviceContentRectPx(idx, oldW, oldH, out var oldCx, out var oldCy, out var oldCw, out var oldCh))
                continue;
            if (!TryGetHidDeviceContentRectPx(idx, newW, newH, out var newCx, out var newCy, out var newCw, out var newCh))
                continue;
            if (oldCw < 1 || oldCh < 1 || newCw < 1 || newCh < 1)
                continue;
            // Maps each device's old content rect onto its new one. For example, old x 100 with
            // width 800 and new x 200 with width 1000 give sx = 1.25 and dx = 200 − 125 = 75, so x
            // = 100 maps to 200.
            var sx = newCw / oldCw;
            var sy = newCh / oldCh;
            var m = new Matrix(
                sx, 0d, 0d, sy,
                newCx - oldCx * sx,
                newCy - oldCy * sy);
            rects.Add((new Rect(oldCx, oldCy, oldCw, oldCh), m));
        }
        // Returns false when no device has usable rectangles at both sizes, leaving every stroke
        // untouched.
        if (rects.Count == 0)
            return false;

        var single = rects.Count == 1;
        foreach (var s in strokes)
        {
            // The visited set lets one caller pass overlapping lists without transforming any
            // stroke twice.
            if (!visited.Add(s))
                continue;
            // Strokes with a signature client id are never moved.
            if (XsboardStrokeSerializer.GetSignatureClientId(s) is not null)
                continue;
            Rect b;
            try
            {
                b = s.GetBounds();
            }
            catch
            {
                continue;
            }
            // With a single device, every stroke uses that device's matrix, even strokes that lie
            // outside it or have empty bounds.
            var chosen = 0;
            if (!single)
            {
                if (b.IsEmpty)
                    continue;
                // With several devices, the stroke's bounding-box center picks the first rectangle
                // that contains it. A stroke whose center falls in no rectangle stays in place.
                var mid = new Point(b.X + b.Width * 0.5, b.Y + b.Height * 0.5);
                chosen = -1;
                for (var i = 0; i < rects.Count; i++)
                {
                    if (rects[i].Content.Contains(mid))
                    {
                        chosen = i;
                        break;
                    }
                }
                if (chosen < 0)
                    continue;
            }
            try
            {
                // applyToStylusTip scales the tip with the points, so pen width follows the size
                // change.
                s.Transform(rects[chosen].M, applyToStylusTip: true);
            }
            catch
            {
                // 变换失败时保留原笔划
            }
        }
        // Returns true even when some strokes were skipped or failed to transform.
        return true;
    }
}
