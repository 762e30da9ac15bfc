/*
 * Controls the visibility and layout of the overlay elements: a full dim shown before any
 * selection, four dark bands around the selection in split mode, the selection frame, four corner
 * handles, the action menu and a freeform stroke. EnsureSplitShadeMode swaps the full dim for the
 * bands, and UpdateShadeRects positions them. ApplySelectionVisuals adds handle and menu layout,
 * and ResetToFullDim restores the initial look. Callers read _splitShadeMode through
 * SplitShadeMode to learn whether a drag has become visible. LensOnlyMode leaves the bands
 * untouched while the frame and handles still update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Snipping;

/// <summary>暗壳、选区框、手柄、工具条的可见性与布局。</summary>
internal sealed class SnippingShadeVisuals
{
    private readonly SnippingOverlayElements _el;
    /// <summary>
    /// True while the bands and frame replace the full dim; ForceSplitShadeMode can set it without
    /// changing any visibility.
    /// </summary>
    private bool _splitShadeMode;

    public SnippingShadeVisuals(SnippingOverlayElements elements)
    {
        _el = elements;
    }

    /// <summary>仅选区描边与手柄，不叠暗壳。</summary>
    public bool LensOnlyMode { get; set; }

    public bool SplitShadeMode => _splitShadeMode;

    public void SyncCanvasSize(double width, double height)
    {
        _el.OverlayCanvas.Width = width;
        _el.OverlayCanvas.Height = height;
        _el.FullDim.Width = width;
        _el.FullDim.Height = height;
    }

    public void UpdateShadeRects(Point a, Point b)
    {
        var x0 = Math.Min(a.X, b.X);
        var y0 = Math.Min(a.Y, b.Y);
        var x1 = Math.Max(a.X, b.X);
        var y1 = Math.Max(a.Y, b.Y);
        // Uses the canvas's laid-out size, which stays zero until the canvas has had a layout
        // pass.
        var cw = _el.OverlayCanvas.ActualWidth;
        var ch = _el.OverlayCanvas.ActualHeight;

        if (!LensOnlyMode)
        {
            // The top and bottom bands span the full width, while the side bands cover only the
            // selection's rows, so the four never overlap. For example, canvas 1000x800 with
            // selection (100,50)-(300,250) gives top 1000x50, bottom 1000x550 at y 250, left
            // 100x200, and right 700x200 at x 300.
            Canvas.SetLeft(_el.DarkTop, 0);
            Canvas.SetTop(_el.DarkTop, 0);
            _el.DarkTop.Width = cw;
            _el.DarkTop.Height = Math.Max(0, y0);

            Canvas.SetLeft(_el.DarkBottom, 0);
            Canvas.SetTop(_el.DarkBottom, y1);
            _el.DarkBottom.Width = cw;
            _el.DarkBottom.Height = Math.Max(0, ch - y1);

            Canvas.SetLeft(_el.DarkLeft, 0);
            Canvas.SetTop(_el.DarkLeft, y0);
            _el.DarkLeft.Width = Math.Max(0, x0);
            _el.DarkLeft.Height = Math.Max(0, y1 - y0);

            Canvas.SetLeft(_el.DarkRight, x1);
            Canvas.SetTop(_el.DarkRight, y0);
            _el.DarkRight.Width = Math.Max(0, cw - x1);
            _el.DarkRight.Height = Math.Max(0, y1 - y0);
        }

        Canvas.SetLeft(_el.SelectionFrame, x0);
        Canvas.SetTop(_el.SelectionFrame, y0);
        _el.SelectionFrame.Width = Math.Max(0, x1 - x0);
        _el.SelectionFrame.Height = Math.Max(0, y1 - y0);

        // The frame is made visible here only once split mode is on, so positioning it before the
        // drag threshold shows nothing.
        if (_splitShadeMode)
            _el.SelectionFrame.Visibility = Visibility.Visible;
    }

    public void EnsureSplitShadeMode()
    {
        // Only the first call changes visibility; later calls return at once, even if LensOnlyMode
        // has changed since.
        if (_splitShadeMode)
            return;
        _splitShadeMode = true;
        _el.FullDim.Visibility = Visibility.Collapsed;
        if (!LensOnlyMode)
        {
            _el.DarkTop.Visibility = Visibility.Visible;
            _el.DarkBottom.Visibility = Visibility.Visible;
            _el.DarkLeft.Visibility = Visibility.Visible;
            _el.DarkRight.Visibility = Visibility.Visible;
        }

        _el.SelectionFrame.Visibility = Visibility.Visible;
    }

    public void ShowSplitShade()
    {
        EnsureSplitShadeMode();
    }

    public void HideSplitShade()
    {
        _splitShadeMode = false;
        _el.DarkTop.Visibility = Visibility.Collapsed;
        _el.DarkBottom.Visibility = Visibility.Collapsed;
        _el.DarkLeft.Visibility = Visibility.Collapsed;
        _el.DarkRight.Visibility = Visibility.Collapsed;
        _el.SelectionFrame.Visibility = Visibility.Collapsed;
        HideFreeform();
        HideConfirmedChrome();
    }

    public void HideFreeform()
    {
        // Without a LassoStroke element, the freeform preview is skipped.
        if (_el.LassoStroke == null)
            return;
        _el.LassoStroke.Visibility = Visibility.Collapsed;
        _el.LassoStroke.Data = null;
    }

    public void UpdateFreeform(IReadOnlyList<Point> pts)
    {
        // At least two points are needed to draw a segment; the geometry is rebuilt from every
        // point on each call and frozen before assignment.
        if (_el.LassoStroke == null || pts == null || pts.Count < 2)
            return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
            AppendLiveStroke(ctx, pts);
        }

        geometry.Freeze();
        _el.LassoStroke.Data = geometry;
        _el.LassoStroke.Visibility = Visibility.Visible;
    }

    /// <summary>实时预览：按笔迹点逐段连成折线。</summary>
    private static void AppendLiveStroke(StreamGeometryContext ctx, IReadOnlyList<Point> pts)
    {
        for (var i = 1; i < pts.Count; i++)
            ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: true);
    }

    public void HideConfirmedChrome()
    {
        _el.HandleTL.Visibility = Visibility.Collapsed;
        _el.HandleTR.Visibility = Visibility.Collapsed;
        _el.HandleBL.Visibility = Visibility.Collapsed;
        _el.HandleBR.Visibility = Visibility.Collapsed;
        _el.ActionMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// HideSplitShade also clears the frame, lasso, handles and menu before the full dim is shown
    /// again.
    /// </summary>
    public void ResetToFullDim()
    {
        _splitShadeMode = false;
        HideSplitShade();
        _el.FullDim.Visibility = Visibility.Visible;
    }

    public void ApplySelectionVisuals(Rect selection, SnippingPhase phase, bool layoutMenuIfVisible)
    {
        EnsureSplitShadeMode();
        UpdateShadeRects(
            new Point(selection.Left, selection.Top),
            new Point(selection.Right, selection.Bottom));
        LayoutHandles(selection, phase);
        ConfigureSelectionDragSurface(phase);
        // Only repositions a menu that is already visible; ShowActionMenu is what makes it
        // visible.
        if (layoutMenuIfVisible && _el.ActionMenu.Visibility == Visibility.Visible)
            LayoutActionMenu(selection);
    }

    /// <summary>已确认 /调整/移动中：主体可持续接收 SizeAll 与 DownUp，不依赖上一拍光标。</summary>
    private void ConfigureSelectionDragSurface(SnippingPhase phase)
    {
        // In the interactive phases, the frame gets the near-invisible hit brush and a SizeAll
        // cursor. Otherwise its fill is transparent and its cursor cleared, with IsHitTestVisible
        // left as it was.
        if (phase is SnippingPhase.MoveSelection or SnippingPhase.ResizeSelection
            or SnippingPhase.Confirmed)
        {
            _el.SelectionFrame.Fill = SnippingSelectionGeometry.SelectionDragHitBrush;
            _el.SelectionFrame.Cursor = Cursors.SizeAll;
            _el.SelectionFrame.IsHitTestVisible = true;
        }
        else
        {
            _el.SelectionFrame.Fill = Brushes.Transparent;
            _el.SelectionFrame.ClearValue(FrameworkElement.CursorProperty);
        }
    }

    public void LayoutHandles(Rect selection, SnippingPhase phase)
    {
        void Place(Ellipse? el, double cx, double cy)
        {
            if (el == null)
                return;
            // Offset by 5, so each handle's top-left sits 5 DIP up and left of its corner.
            Canvas.SetLeft(el, cx - 5);
            Canvas.SetTop(el, cy - 5);
            el.Visibility = phase is SnippingPhase.Confirmed or SnippingPhase.MoveSelection or SnippingPhase.ResizeSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        Place(_el.HandleTL, selection.Left, selection.Top);
        Place(_el.HandleTR, selection.Right, selection.Top);
        Place(_el.HandleBL, selection.Left, selection.Bottom);
        Place(_el.HandleBR, selection.Right, selection.Bottom);
    }

    public void LayoutActionMenu(Rect selection)
    {
        if (selection.IsEmpty)
            return;
        // Measuring with unlimited space yields the menu's natural size before a position is
        // chosen.
        _el.ActionMenu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var mw = _el.ActionMenu.DesiredSize.Width;
        var mh = _el.ActionMenu.DesiredSize.Height;
        var vh = _el.OverlayCanvas.ActualHeight;
        var vw = _el.OverlayCanvas.ActualWidth;
        const double gap = 8;
        const double pad = 4;

        var cx = selection.Left + selection.Width * 0.5;
        // Centers the menu on the selection, then clamps it to the range pad to vw - mw - pad;
        // e.g. vw 1000, mw 200 and cx 950 give 850, which clamps to 796.
        var mx = Math.Max(pad, Math.Min(cx - mw * 0.5, Math.Max(pad, vw - mw - pad)));
        var belowY = selection.Bottom + gap;
        var aboveY = selection.Top - mh - gap;
        var fitsBelow = belowY + mh <= vh - pad;
        var fitsAbove = aboveY >= pad;
        double my;
        // Prefers 8 DIP below the selection, then 8 DIP above, and otherwise pins the menu to the
        // canvas bottom inside the 4 DIP pad.
        if (fitsBelow)
            my = belowY;
        else if (fitsAbove)
            my = aboveY;
        else
            my = Math.Max(pad, vh - mh - pad);

        Canvas.SetLeft(_el.ActionMenu, mx);
        Canvas.SetTop(_el.ActionMenu, my);
        _el.ActionMenu.Arrange(new Rect(mx, my, mw, mh));
    }

    public void ShowActionMenu(Rect selection)
    {
        _el.ActionMenu.Visibility = Visibility.Visible;
        LayoutActionMenu(selection);
    }

    /// <summary>
    /// Changes only the flag; unlike EnsureSplitShadeMode, it shows or hides nothing.
    /// </summary>
    public void ForceSplitShadeMode(bool value)
    {
        _splitShadeMode = value;
    }
}
