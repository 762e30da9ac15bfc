/*
 * Keeps free-floating text boxes on ink pages, with one list of PageTextItem per page in
 * _pageTextStore, kept the same length as _inkPages. Each item holds a centre, size, angle in
 * degrees, font, colour and z-order. The geometry helpers for measuring, resizing, scaling,
 * rotating and hit-testing change the items first, and a caller then refreshes the WPF TextBlocks
 * through RebuildPageTextCanvas or SyncPageTextVisual. Measurement builds throwaway TextBlocks
 * with the same padding and typography call as rendering, so measured sizes track what is drawn.
 * Undo restores a page by replacing its whole list with cloned snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using CalmeFen.PageTexts;
using CalmeFen.Selection;
using CalmeFen.Undo;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Font size of a new text box, and the smallest one after scaling.</summary>
    internal const double PageTextDefaultFontSize = 28;
    /// <summary>
    /// Floor for FontSize in measurement, padding and the resize and scale paths, so shrinking a
    /// box cannot take its text below this size.
    /// </summary>
    internal const double PageTextMinFontSize = 8;
    /// <summary>Smallest text box, in DIP.</summary>
    internal const double PageTextMinWidthPx = 40;
    /// <summary>
    /// Used by the min-size checks and by the uniform scaling clamps together with
    /// PageTextMinWidthPx.
    /// </summary>
    internal const double PageTextMinHeightPx = 24;

    /// <summary>
    /// Sets up the inline edit TextBox so a finger or pen contact asks for the on-screen keyboard,
    /// while a plain mouse click does not.
    /// </summary>
    private void WirePageTextEditBoxTouchKeyboard(TextBox textBox)
    {
        // Turning off press-and-hold and flicks stops WPF from turning a held touch into
        // right-click emulation, or a quick stroke into a flick gesture, inside the edit box.
        Stylus.SetIsPressAndHoldEnabled(textBox, false);
        Stylus.SetIsFlicksEnabled(textBox, false);
        // handledEventsToo is needed because the TextBox can mark touch and stylus input handled
        // itself, and a plain subscription would then never run.
        textBox.AddHandler(
            UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, _) => TryShowInlineEditTouchKeyboard()),
            handledEventsToo: true);
        textBox.AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler((_, e) =>
        {
            if (e.StylusDevice?.TabletDevice?.Type is TabletDeviceType.Touch or TabletDeviceType.Stylus)
            {
                TryShowInlineEditTouchKeyboard();
            }
        }), handledEventsToo: true);
        // Mouse events promoted from touch or pen carry a StylusDevice, but a real mouse leaves it
        // null, so the pattern fails and no keyboard is requested.
        textBox.PreviewMouseDown += (_, e) =>
        {
            if (e.StylusDevice?.TabletDevice?.Type is TabletDeviceType.Touch or TabletDeviceType.Stylus)
            {
                TryShowInlineEditTouchKeyboard();
            }
        };
    }

    /// <summary>
    /// Width is the input and height is the output: it keeps the width at 40 DIP or more, then sets
    /// the height to the wrapped text height at that width. For example, a width of 25 becomes 40
    /// before measuring.
    /// </summary>
    private static void FitPageTextItemToContent(PageTextItem item)
    {
        item.Text = NormalizePageTextNewlines(item.Text);
        item.Width = Math.Max(PageTextMinWidthPx, item.Width);
        item.Height = MeasurePageTextWrappedHeight(item);
    }

    /// <summary>
    /// 改行単位の折り返しは開始時に固定したまま、幅だけ各行の実測最大に合わせる。
    /// </summary>
    private static void ShrinkPageTextItemWidthToLongestLine(PageTextItem item)
    {
        // The old size is kept so the code can tell whether fitting changed anything and, if so,
        // by how much the centre must move.
        var widthBefore = item.Width;
        var heightBefore = item.Height;
        var longestLineWidth = MeasurePageTextLongestLineWidth(item);
        // This only ever narrows the box, with a 0.5 DIP tolerance. The measured width is never
        // below PageTextMinWidthPx, so the result stays at least 40.
        if (longestLineWidth < item.Width - 0.5)
        {
            item.Width = longestLineWidth;
        }

        // Recomputes the height for the new width and normalizes newlines in the text.
        FitPageTextItemToContent(item);

        // 幅が変わると回転中心の左上基準がずれ、見た目のセンターが左右に飛ぶため補正する。
        // サイズが変わらないときは補正しない（ドラッグ移動で CenterX を変えうるため）。
        if (Math.Abs(item.Width - widthBefore) < 0.5 && Math.Abs(item.Height - heightBefore) < 0.5)
        {
            return;
        }

        // The box is re-centred by half the size change along its own rotated axes. At 0° with the
        // width going from 200 to 150, localDx is -25, CenterX drops by 25 and the left edge stays
        // put. In right-to-left flow the sign flips, so the right edge stays put instead.
        var angleRad = item.AngleDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        var localDx = (item.Width - widthBefore) * 0.5;
        if (Localizer.BoardTextFlowDirection == FlowDirection.RightToLeft)
        {
            localDx = -localDx;
        }

        // Half the height change moves the centre down its local y axis so the top edge stays put.
        // At 90° (cos 0, sin 1), CenterX moves by -localDy and CenterY by localDx.
        var localDy = (item.Height - heightBefore) * 0.5;
        item.CenterX += localDx * cos - localDy * sin;
        item.CenterY += localDx * sin + localDy * cos;
    }

    /// <summary>
    /// Blank text is measured as the placeholder, because blank boxes render the placeholder. If
    /// that is blank too, a single space is used so the split still gives one line with real size.
    /// </summary>
    private static string TextForPageTextLineMeasure(PageTextItem item)
    {
        var source = NormalizePageTextNewlines(item.Text);
        if (string.IsNullOrWhiteSpace(source))
        {
            source = Localizer.GetString("text.placeholder");
        }

        return string.IsNullOrWhiteSpace(source) ? " " : source;
    }

    /// <summary>
    /// 各行を単行で計測した実要素幅の最大（非回転）。
    /// </summary>
    private static double MeasurePageTextLongestLineWidth(PageTextItem item)
    {
        // Measures each LF-separated line without wrapping and returns the widest, including
        // horizontal padding. Only the horizontal padding matters here, since no height is
        // produced.
        var font = Math.Max(PageTextMinFontSize, item.FontSize);
        GetPageTextPadding(font, out var padX, out _);
        var measureText = TextForPageTextLineMeasure(item);
        var lines = measureText.Split('\n');
        // Starting from the minimum width means the result is never below PageTextMinWidthPx, even
        // for very short lines.
        double longest = PageTextMinWidthPx;
        foreach (var raw in lines)
        {
            // An empty line between two newlines becomes a space so it still measures as a real
            // line.
            var line = raw.Length == 0 ? " " : raw;
            var block = new TextBlock
            {
                Text = line,
                Padding = new Thickness(padX, 0, padX, 0),
                FontFamily = new FontFamily(item.FontFamily),
                FontSize = font,
                FontWeight = item.FontWeight,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None,
                FlowDirection = FlowDirection.LeftToRight,
                UseLayoutRounding = false
            };
            // The same typography call as rendering is used, so the single-line widths match the
            // drawn glyphs.
            ApplyPageTextTypography(block);
            // With NoWrap and an infinite constraint, DesiredSize.Width is the line's natural
            // width plus padding.
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Rounds up and adds 1 DIP of slack. For example, 153.2 becomes 155.
            longest = Math.Max(longest, Math.Ceiling(block.DesiredSize.Width) + 1.0);
        }

        return longest;
    }

    /// <summary>
    /// Narrows every selected text box to its longest line, then refreshes whichever visual
    /// currently shows the items, and finally refreshes the selection frame.
    /// </summary>
    private void ShrinkSelectedPageTextsWidthToLongestLine()
    {
        if (!HasTextSelection)
        {
            return;
        }

        foreach (var item in _selection!.SelectedPageTexts)
        {
            ShrinkPageTextItemWidthToLongestLine(item);
        }

        // While editing inline, the item is shown by the edit TextBox rather than its TextBlock,
        // so the box is synced and grown instead.
        if (IsInlinePageTextEditActive)
        {
            SyncInlineEditBoxToItem();
            GrowInlineEditBoxToContent();
        }
        else
        {
            SyncSelectedPageTextVisuals();
        }

        UpdateSelectionBoundsVisual();
    }

    /// <summary>
    /// The TextBlock Width includes padding, so text wraps at the item width minus 2×padX. The
    /// result is at least one font line plus vertical padding: at the default size 28 with padY 4,
    /// that is 36 DIP.
    /// </summary>
    private static double MeasurePageTextWrappedHeight(PageTextItem item)
    {
        var font = Math.Max(PageTextMinFontSize, item.FontSize);
        GetPageTextPadding(font, out var padX, out var padY);
        var contentWidth = Math.Max(PageTextMinWidthPx, item.Width);
        var block = new TextBlock
        {
            Text = string.IsNullOrEmpty(item.Text) ? " " : item.Text,
            Width = contentWidth,
            Padding = new Thickness(padX, padY, padX, padY),
            FontFamily = new FontFamily(item.FontFamily),
            FontSize = font,
            FontWeight = item.FontWeight,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            FlowDirection = Localizer.BoardTextFlowDirection,
            UseLayoutRounding = false
        };
        ApplyPageTextTypography(block);
        block.Measure(new Size(contentWidth, double.PositiveInfinity));
        // Rounds up and adds 1 DIP of slack. For example, a desired height of 71.3 gives 73,
        // unless the one-line floor is larger.
        return Math.Max(font + padY * 2, Math.Ceiling(block.DesiredSize.Height) + 1.0);
    }

    /// <summary>
    /// テキスト内の改行を LF に正規化する。CR のみの区切りも視覚上の改行として扱い、
    /// テキストボックスには本文として表示させない。CRLF は LF に変換する。
    /// </summary>
    private static string NormalizePageTextNewlines(string? text)
    {
        // Null becomes an empty string, and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        // CRLF must be replaced first; otherwise each "\r\n" would turn into two LFs and add a
        // blank line. For example, "a\r\nb\rc" becomes "a\nb\nc".
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>
    /// Padding scales with the font relative to the default size 28. At 28 it is 8 by 4; at 14 it
    /// is 4 by 2; at the floor of 8 the scale is about 0.286, giving about 2.29 by 1.14.
    /// </summary>
    private static void GetPageTextPadding(double fontSize, out double padX, out double padY)
    {
        var scale = Math.Max(PageTextMinFontSize, fontSize) / PageTextDefaultFontSize;
        padX = Math.Max(2.0, 8.0 * scale);
        padY = Math.Max(1.0, 4.0 * scale);
    }

    /// <summary>
    /// Acts only when exactly one text box is selected, and then starts inline editing on it.
    /// </summary>
    private void ShowPageTextFontFlyoutIfNeeded()
    {
        if (!HasTextSelection || _selection!.SelectedPageTexts.Count != 1)
        {
            return;
        }

        BeginInlinePageTextEdit(_selection.SelectedPageTexts[0]);
    }

    /// <summary>
    /// Pads with empty lists, or trims from the end, until there is one list per ink page. Trimming
    /// discards the text items of the removed pages.
    /// </summary>
    private void SyncPageTextStoreCountToStrokeStore()
    {
        while (_pageTextStore.Count < _inkPages.Count)
        {
            _pageTextStore.Add(new List<PageTextItem>());
        }

        while (_pageTextStore.Count > _inkPages.Count && _pageTextStore.Count > 0)
        {
            _pageTextStore.RemoveAt(_pageTextStore.Count - 1);
        }
    }

    /// <summary>
    /// After syncing, this pads further if pageIndex is past the page count. The store can then be
    /// longer than _inkPages until the next sync trims it back.
    /// </summary>
    private void EnsurePageTextStoreSlot(int pageIndex)
    {
        SyncPageTextStoreCountToStrokeStore();
        while (_pageTextStore.Count <= pageIndex)
        {
            _pageTextStore.Add(new List<PageTextItem>());
        }
    }

    /// <summary>
    /// Returns one above the highest ZIndex on the page, counting items both above and below ink,
    /// or 0 for an empty page.
    /// </summary>
    private int NextTextZIndexForPage(int pageIndex)
    {
        EnsurePageTextStoreSlot(pageIndex);
        var list = _pageTextStore[pageIndex];
        return list.Count == 0 ? 0 : list.Max(i => i.ZIndex) + 1;
    }

    /// <summary>
    /// Rotates the drag vector into the box's frame, takes the width from local x and a font scale
    /// from local y, refits the height to the content, then moves the centre so the corner opposite
    /// the drag stays at fixedCornerWorld.
    /// </summary>
    private void ResizePageTextFromOrientedCorner(
        PageTextItem item,
        SelectionResizeCorner dragCorner,
        Point fixedCornerWorld,
        Point dragWorld,
        double startW,
        double startH,
        double startFontSize,
        double minScale,
        double maxScale)
    {
        var dx = dragWorld.X - fixedCornerWorld.X;
        var dy = dragWorld.Y - fixedCornerWorld.Y;
        // The negative angle undoes the box rotation, so localDx and localDy run along the box's
        // own edges.
        var angleRad = -item.AngleDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        var localDx = dx * cos - dy * sin;
        var localDy = dx * sin + dy * cos;

        // Right-hand corners (BR, TR) grow with positive local x and left-hand ones with negative.
        // An unknown corner keeps the start size.
        var desiredUnsignedW = dragCorner switch
        {
            SelectionResizeCorner.BR => localDx,
            SelectionResizeCorner.TL => -localDx,
            SelectionResizeCorner.TR => localDx,
            SelectionResizeCorner.BL => -localDx,
            _ => startW
        };
        // Bottom corners (BR, BL) grow with positive local y and top corners with negative.
        var desiredUnsignedH = dragCorner switch
        {
            SelectionResizeCorner.BR => localDy,
            SelectionResizeCorner.TL => -localDy,
            SelectionResizeCorner.TR => -localDy,
            SelectionResizeCorner.BL => localDy,
            _ => startH
        };

        // For example, with startW 200, minScale 0.1 and maxScale 5, minW is max(40, 20) = 40 and
        // the cap is 1000. Dragging past the fixed corner gives a negative desired width, which
        // clamps to 40.
        var minW = Math.Max(PageTextMinWidthPx, Math.Max(0.5, startW * minScale));
        item.Width = Math.Clamp(desiredUnsignedW, minW, Math.Max(minW, startW * maxScale));

        // Vertical drag sets the font size, not the height. For example, startH 60 and localDy 90
        // give a scale of 1.5, so the font goes from 28 to 42. The font is capped at 200, and 1e-6
        // guards against a zero start height.
        var scale = desiredUnsignedH / Math.Max(1e-6, startH);
        scale = Math.Clamp(scale, minScale, maxScale);
        item.FontSize = Math.Clamp(startFontSize * scale, PageTextMinFontSize, 200.0);
        // The final height comes from wrapping the text at the new width and font, so it can
        // differ from where the pointer is.
        FitPageTextItemToContent(item);

        // The centre lies half the final size away from the fixed corner, toward the drag side, in
        // local axes, and is then rotated by +angle into world space. For example, at 0° dragging
        // BR with a fixed corner at (10,10) and a result of 120 by 50, the centre is (70,35).
        var halfW = item.Width * 0.5;
        var halfH = item.Height * 0.5;
        var centerOffsetX = dragCorner switch
        {
            SelectionResizeCorner.BR => halfW,
            SelectionResizeCorner.TL => -halfW,
            SelectionResizeCorner.TR => halfW,
            SelectionResizeCorner.BL => -halfW,
            _ => 0.0
        };
        var centerOffsetY = dragCorner switch
        {
            SelectionResizeCorner.BR => halfH,
            SelectionResizeCorner.TL => -halfH,
            SelectionResizeCorner.TR => -halfH,
            SelectionResizeCorner.BL => halfH,
            _ => 0.0
        };
        var angleRad2 = item.AngleDegrees * Math.PI / 180.0;
        var cos2 = Math.Cos(angleRad2);
        var sin2 = Math.Sin(angleRad2);
        item.CenterX = fixedCornerWorld.X + centerOffsetX * cos2 - centerOffsetY * sin2;
        item.CenterY = fixedCornerWorld.Y + centerOffsetX * sin2 + centerOffsetY * cos2;
    }

    /// <summary>
    /// True only when both width and height are within 0.5 DIP of their minimums.
    /// </summary>
    private static bool IsPageTextAtMinSize(PageTextItem item)
    {
        return item.Width <= PageTextMinWidthPx + 0.5 && item.Height <= PageTextMinHeightPx + 0.5;
    }

    /// <summary>
    /// If any item is already at the minimum width or height, a shrinking step (either factor below
    /// the last one) is undone by restoring both last factors. Growing steps still pass, and an
    /// empty set changes nothing.
    /// </summary>
    private static void ClampPageTextUniformShrink(
        IEnumerable<PageTextItem> items,
        ref double sxNow,
        ref double syNow,
        double lastSx,
        double lastSy)
    {
        var minW = double.MaxValue;
        var minH = double.MaxValue;
        var any = false;
        foreach (var item in items)
        {
            any = true;
            minW = Math.Min(minW, item.Width);
            minH = Math.Min(minH, item.Height);
        }

        if (!any)
        {
            return;
        }

        // For example, an item 40.3 wide with sxNow 0.9 against lastSx 0.95 makes both factors
        // fall back to lastSx and lastSy.
        if (minW <= PageTextMinWidthPx + 0.5 || minH <= PageTextMinHeightPx + 0.5)
        {
            if (sxNow < lastSx || syNow < lastSy)
            {
                sxNow = lastSx;
                syNow = lastSy;
            }
        }
    }

    private static void TranslatePageTextItems(IEnumerable<PageTextItem> items, double dx, double dy)
    {
        foreach (var item in items)
        {
            item.CenterX += dx;
            item.CenterY += dy;
        }
    }

    /// <summary>
    /// Scales about the anchor by the smaller of sx and sy, so boxes keep their aspect ratio. A
    /// non-positive, NaN or infinite factor leaves everything unchanged.
    /// </summary>
    private static void ScalePageTextItemsAt(IEnumerable<PageTextItem> items, double sx, double sy, Point anchor)
    {
        var uniform = Math.Min(sx, sy);
        if (uniform <= 0.0 || double.IsNaN(uniform) || double.IsInfinity(uniform))
        {
            return;
        }

        foreach (var item in items)
        {
            // Centres move by the full uniform factor even when an item's size is clamped below.
            item.CenterX = anchor.X + (item.CenterX - anchor.X) * uniform;
            item.CenterY = anchor.Y + (item.CenterY - anchor.Y) * uniform;
            var w = Math.Max(1e-6, item.Width);
            var h = Math.Max(1e-6, item.Height);
            // The size ratio is the smaller of the two floored ratios, so it is never below
            // uniform. For example, 200 by 60 at a uniform factor of 0.5 gives ratios 0.5 and 0.5,
            // so the box becomes 100 by 30 with font 14.
            var minW = Math.Max(PageTextMinWidthPx, w * uniform);
            var minH = Math.Max(PageTextMinHeightPx, h * uniform);
            var clampRatio = Math.Min(minW / w, minH / h);
            item.Width = w * clampRatio;
            item.Height = h * clampRatio;
            item.FontSize = Math.Max(PageTextMinFontSize, item.FontSize * clampRatio);
        }
    }

    /// <summary>
    /// Each call sets items from their start snapshot times scale, so repeated calls during one
    /// gesture do not compound. Items missing from the snapshot are left as they are, and duplicate
    /// Ids in the snapshot make ToDictionary throw.
    /// </summary>
    private void ApplyPageTextItemsAbsoluteUniformScale(
        IReadOnlyList<PageTextItem> items,
        IReadOnlyList<PageTextItem> startSnapshot,
        double scale,
        Point anchor)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Without a snapshot this falls back to scaling relative to the current state.
        if (startSnapshot is null || startSnapshot.Count == 0)
        {
            ScalePageTextItemsAt(items, scale, scale, anchor);
            return;
        }

        var startById = startSnapshot.ToDictionary(t => t.Id);
        foreach (var item in items)
        {
            if (!startById.TryGetValue(item.Id, out var start))
            {
                continue;
            }

            var effectiveScale = scale;
            // The per-item floor is the largest scale that keeps width ≥ 40, height ≥ 24 and font
            // ≥ 8, with 0.01 guarding division. For example, a start of 200 by 60 at font 28 gives
            // a floor of max(0.2, 0.4, 0.286) = 0.4. A scale of 0.25 is raised to 0.4, giving 80
            // by 24 at font 11.2.
            var minAllowedScale = Math.Max(PageTextMinWidthPx / Math.Max(0.01, start.Width), PageTextMinHeightPx / Math.Max(0.01, start.Height));
            minAllowedScale = Math.Max(minAllowedScale, PageTextMinFontSize / Math.Max(0.01, start.FontSize));
            if (effectiveScale < minAllowedScale)
            {
                effectiveScale = minAllowedScale;
            }

            item.Width = start.Width * effectiveScale;
            item.Height = start.Height * effectiveScale;
            item.FontSize = Math.Max(PageTextMinFontSize, start.FontSize * effectiveScale);
            // The centre uses the clamped scale too, so a clamped item stays farther from the
            // anchor than unclamped ones.
            item.CenterX = anchor.X + (start.CenterX - anchor.X) * effectiveScale;
            item.CenterY = anchor.Y + (start.CenterY - anchor.Y) * effectiveScale;
        }
    }

    /// <summary>
    /// Rendering padding comes from the same helper as measurement padding, so both use the same
    /// numbers.
    /// </summary>
    private Thickness CreatePageTextPadding(double fontSize)
    {
        GetPageTextPadding(fontSize, out var padX, out var padY);
        return new Thickness(padX, padY, padX, padY);
    }

    /// <summary>
    /// Each centre is rotated about the pivot and deltaDeg is added to each angle, which is not
    /// wrapped into a range. For example, a centre at (10,0) around (0,0) by 90° moves to (0,10).
    /// </summary>
    private static void RotatePageTextItemsAt(IEnumerable<PageTextItem> items, double deltaDeg, Point pivot)
    {
        var radians = deltaDeg * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        foreach (var item in items)
        {
            var vx = item.CenterX - pivot.X;
            var vy = item.CenterY - pivot.Y;
            item.CenterX = pivot.X + (vx * cos - vy * sin);
            item.CenterY = pivot.Y + (vx * sin + vy * cos);
            item.AngleDegrees = item.AngleDegrees + deltaDeg;
        }
    }

    /// <summary>
    /// Factors within 0.0001 of 1 are treated as no change. Otherwise every non-empty page is
    /// scaled, and only the current page's visuals are rebuilt.
    /// </summary>
    private void ScalePageTextStoreToMatchCanvasSize(double sx, double sy)
    {
        if (Math.Abs(sx - 1.0) < 0.0001 && Math.Abs(sy - 1.0) < 0.0001)
        {
            return;
        }

        SyncPageTextStoreCountToStrokeStore();
        for (var i = 0; i < _pageTextStore.Count; i++)
        {
            if (_pageTextStore[i].Count > 0)
            {
                PageTextItem.ScaleGeometry(_pageTextStore[i], sx, sy);
            }
        }

        RebuildPageTextCanvas(_inkPages.CurrentIndex);
    }

    /// <summary>
    /// Inverse-rotates the point offset into the box frame and tests it against the half-size, with
    /// edges counted inside. Boxes under 0.5 DIP in either size never hit, and rotation is skipped
    /// for a near-zero angle.
    /// </summary>
    private static bool PageTextContainsPoint(PageTextItem item, Point p)
    {
        if (item.Width < 0.5 || item.Height < 0.5)
        {
            return false;
        }

        var dx = p.X - item.CenterX;
        var dy = p.Y - item.CenterY;
        if (Math.Abs(item.AngleDegrees) > 1e-6)
        {
            var r = -item.AngleDegrees * Math.PI / 180.0;
            var cos = Math.Cos(r);
            var sin = Math.Sin(r);
            var lx = dx * cos - dy * sin;
            var ly = dx * sin + dy * cos;
            dx = lx;
            dy = ly;
        }

        return Math.Abs(dx) <= item.Width * 0.5 && Math.Abs(dy) <= item.Height * 0.5;
    }

    private PageTextItem? HitTestTopmostPageTextAt(Point pInk)
    {
        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
        PageTextItem? best = null;
        var bestZ = int.MinValue;
        foreach (var item in _pageTextStore[_inkPages.CurrentIndex])
        {
            if (!PageTextContainsPoint(item, pInk))
            {
                continue;
            }

            // Adding 1,000,000 ranks above-ink items over below-ink ones while ZIndex stays under
            // that. With >=, ties go to the later list item, which is also drawn later by the
            // stable OrderBy in RebuildPageTextCanvas.
            var z = item.ZIndex + (item.IsAboveInk ? 1_000_000 : 0);
            if (best is null || z >= bestZ)
            {
                best = item;
                bestZ = z;
            }
        }

        return best;
    }

    /// <summary>
    /// Assumes _selection is non-null.
    /// </summary>
    private void SyncSelectedPageTextVisuals()
    {
        foreach (var item in _selection!.SelectedPageTexts)
        {
            SyncPageTextVisual(item);
        }
    }

    /// <summary>
    /// Returns a CloneShallow copy of each current-page item, for use as an undo "before" state.
    /// </summary>
    private List<PageTextItem> CloneCurrentPageTextsSnapshot()
    {
        EnsurePageTextStoreSlot(_inkPages.CurrentIndex);
        return ClonePageTextList(_pageTextStore[_inkPages.CurrentIndex]);
    }

    /// <summary>
    /// Finds the highest ZIndex among above-ink items, starting at 0, then moves the given items to
    /// the foreground layer with consecutive ZIndex values in the order given. For example,
    /// above-ink values {2,5} give the items 6 and 7.
    /// </summary>
    private void BringPageTextsToFront(IReadOnlyList<PageTextItem> items)
    {
        var pageIndex = _inkPages.CurrentIndex;
        EnsurePageTextStoreSlot(pageIndex);
        var list = _pageTextStore[pageIndex];
        var z = 0;
        foreach (var i in list)
        {
            if (i.IsAboveInk && i.ZIndex > z)
            {
                z = i.ZIndex;
            }
        }

        foreach (var item in items)
        {
            item.IsAboveInk = true;
            item.ZIndex = ++z;
        }

        RebuildPageTextCanvas(pageIndex);
    }

    /// <summary>
    /// Each copy gets a new Id, is shifted by offset on both axes, gets a ZIndex above the page
    /// maximum, and is appended to the current page. The copies come back in input order.
    /// </summary>
    private IReadOnlyList<PageTextItem> DuplicatePageTexts(IReadOnlyList<PageTextItem> items, double offset)
    {
        var pageIndex = _inkPages.CurrentIndex;
        EnsurePageTextStoreSlot(pageIndex);
        var list = _pageTextStore[pageIndex];
        var z = list.Count == 0 ? 0 : list.Max(i => i.ZIndex);
        var copies = new List<PageTextItem>(items.Count);
        foreach (var item in items)
        {
            var copy = item.CloneShallow();
            copy.Id = Guid.NewGuid();
            copy.CenterX += offset;
            copy.CenterY += offset;
            copy.ZIndex = ++z;
            list.Add(copy);
            copies.Add(copy);
        }

        RebuildPageTextCanvas(pageIndex);
        return copies;
    }

    /// <summary>
    /// Removes the items from the current page's list; items not in the list are skipped by
    /// List.Remove.
    /// </summary>
    private void RemovePageTexts(IEnumerable<PageTextItem> items)
    {
        var pageIndex = _inkPages.CurrentIndex;
        EnsurePageTextStoreSlot(pageIndex);
        var list = _pageTextStore[pageIndex];
        foreach (var item in items)
        {
            list.Remove(item);
        }

        RebuildPageTextCanvas(pageIndex);
    }

    private void OnPageTextsUndoSessionCommitted(IReadOnlyList<PageTextItem> before, IReadOnlyList<PageTextItem> after)
    {
        // Both lists are cloned again, so later edits to the live items or the caller's lists do
        // not change history. The step is tied to the page current at commit time.
        _undoController.Push(new PageTextsSnapshotUndoStep(_inkPages.CurrentIndex, ClonePageTextList(before), ClonePageTextList(after)));
    }

    private List<PageTextItem> ClonePageTextList(IReadOnlyList<PageTextItem> items)
    {
        var result = new List<PageTextItem>(items.Count);
        foreach (var item in items)
        {
            result.Add(item.CloneShallow());
        }

        return result;
    }

    private void ApplyPageTextsUndoStep(PageTextsSnapshotUndoStep step, bool useUndoSnapshot)
    {
        // The page gets a clone of the snapshot, so the stored snapshot stays intact for repeated
        // undo and redo.
        var snapshot = useUndoSnapshot ? step.UndoSnapshot : step.RedoSnapshot;
        EnsurePageTextStoreSlot(step.PageIndex);
        _pageTextStore[step.PageIndex] = ClonePageTextList(snapshot);
        // Visuals and selection are touched only when the step's page is on screen; otherwise only
        // the store changes.
        if (step.PageIndex == _inkPages.CurrentIndex)
        {
            RebuildPageTextCanvas(_inkPages.CurrentIndex);
            // The selection still points at item objects that were just replaced in the store.
            ClearSelectionAfterCanvasReplace();
        }
    }

    /// <summary>
    /// Clears both text canvases and recreates one TextBlock per item in ascending ZIndex, skipping
    /// boxes under 0.5 DIP. Blank text shows the placeholder at 0.55 opacity. Nothing happens while
    /// PageTextCanvas is null.
    /// </summary>
    private void RebuildPageTextCanvas(int pageIndex)
    {
        if (PageTextCanvas is null)
        {
            return;
        }

        PageTextCanvas.Children.Clear();
        PageTextForegroundCanvas?.Children.Clear();
        // The canvases are cleared whatever pageIndex is, but the Id-to-visual map is only reset
        // and filled for the current page.
        if (pageIndex == _inkPages.CurrentIndex)
        {
            _pageTextVisuals.Clear();
        }

        EnsurePageTextStoreSlot(pageIndex);
        foreach (var item in _pageTextStore[pageIndex].OrderBy(i => i.ZIndex))
        {
            if (item.Width < 0.5 || item.Height < 0.5)
            {
                continue;
            }

            var visibleText = string.IsNullOrWhiteSpace(item.Text) ? Localizer.GetString("text.placeholder") : item.Text;
            var block = new TextBlock
            {
                Text = visibleText,
                Width = item.Width,
                Height = item.Height,
                Padding = CreatePageTextPadding(item.FontSize),
                FontFamily = new FontFamily(item.FontFamily),
                FontSize = item.FontSize,
                FontWeight = item.FontWeight,
                Foreground = new SolidColorBrush(PageTextItem.ColorFromArgb(item.ColorArgb)),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Opacity = string.IsNullOrWhiteSpace(item.Text) ? 0.55 : 1.0,
                Tag = item.Id,
                IsHitTestVisible = false,
                FlowDirection = Localizer.BoardTextFlowDirection,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(item.AngleDegrees),
                UseLayoutRounding = false
            };
            ApplyPageTextTypography(block);
            // This can raise item.Height in the model, so it must run before Top is computed from
            // the height.
            ExpandPageTextItemToFitVisual(item, block);
            Canvas.SetLeft(block, item.CenterX - item.Width * 0.5);
            Canvas.SetTop(block, item.CenterY - item.Height * 0.5);
            // If the foreground canvas is null, above-ink items are not drawn or recorded.
            var layer = item.IsAboveInk ? PageTextForegroundCanvas : PageTextCanvas;
            if (layer is not null)
            {
                layer.Children.Add(block);
                if (pageIndex == _inkPages.CurrentIndex)
                {
                    _pageTextVisuals[item.Id] = block;
                }
            }
        }
    }

    /// <summary>
    /// Updates an item's existing TextBlock in place with the same properties RebuildPageTextCanvas
    /// sets. The item being edited inline is synced through the edit box instead, and an item with
    /// no visual triggers a full rebuild.
    /// </summary>
    private void SyncPageTextVisual(PageTextItem item)
    {
        if (IsInlinePageTextEditActive && _inlineEditItem is not null && item.Id == _inlineEditItem.Id)
        {
            SyncInlineEditBoxToItem();
            return;
        }

        if (!_pageTextVisuals.TryGetValue(item.Id, out var element) || element is not TextBlock block)
        {
            RebuildPageTextCanvas(_inkPages.CurrentIndex);
            return;
        }

        var visibleText = string.IsNullOrWhiteSpace(item.Text) ? Localizer.GetString("text.placeholder") : item.Text;
        block.Text = visibleText;
        block.Width = item.Width;
        block.Height = item.Height;
        block.Padding = CreatePageTextPadding(item.FontSize);
        block.FontFamily = new FontFamily(item.FontFamily);
        block.FontSize = item.FontSize;
        block.FontWeight = item.FontWeight;
        block.TextWrapping = TextWrapping.Wrap;
        block.TextTrimming = TextTrimming.None;
        block.Foreground = new SolidColorBrush(PageTextItem.ColorFromArgb(item.ColorArgb));
        block.Opacity = string.IsNullOrWhiteSpace(item.Text) ? 0.55 : 1.0;
        block.FlowDirection = Localizer.BoardTextFlowDirection;
        block.RenderTransform = new RotateTransform(item.AngleDegrees);
        ApplyPageTextTypography(block);
        ExpandPageTextItemToFitVisual(item, block);
        Canvas.SetLeft(block, item.CenterX - item.Width * 0.5);
        Canvas.SetTop(block, item.CenterY - item.Height * 0.5);
    }

    /// <summary>
    /// フォント差し替えで折り返し幅が変わったとき、レンダー済み実高さを下限にする。
    /// </summary>
    private static void ExpandPageTextItemToFitVisual(PageTextItem item, TextBlock block)
    {
        // A NaN height lets Measure report the content height at the item width. Height only ever
        // grows here: a desired 73 replaces a stored 60, while a desired 50 leaves 60 in place.
        block.TextWrapping = TextWrapping.Wrap;
        block.Width = item.Width;
        block.Height = double.NaN;
        block.Measure(new Size(Math.Max(1, item.Width), double.PositiveInfinity));
        var desired = Math.Ceiling(block.DesiredSize.Height) + 1.0;
        if (desired > item.Height + 0.5)
        {
            item.Height = desired;
        }

        // The block is then fixed to the final item size so it matches the position set by the
        // caller.
        block.Width = item.Width;
        block.Height = item.Height;
    }

    /// <summary>
    /// Creates a white box at the board font and the default size, with a width of at least 80 and
    /// a height of at least PageTextMinWidthPx, on top of the page's z-order. Null text becomes
    /// empty. Visuals are not rebuilt here.
    /// </summary>
    private PageTextItem InsertPageTextAt(int pageIndex, string text, Point center, double width, double height)
    {
        EnsurePageTextStoreSlot(pageIndex);
        var item = new PageTextItem
        {
            Text = text ?? "",
            CenterX = center.X,
            CenterY = center.Y,
            Width = Math.Max(80.0, width),
            Height = Math.Max(PageTextMinWidthPx, height),
            ZIndex = NextTextZIndexForPage(pageIndex),
            FontFamily = Localizer.BoardTextFontFamily,
            FontSize = PageTextDefaultFontSize,
            ColorArgb = 0xFFFFFFFF
        };
        _pageTextStore[pageIndex].Add(item);
        return item;
    }
}
