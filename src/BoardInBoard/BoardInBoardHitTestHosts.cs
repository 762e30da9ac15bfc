/*
 * Sends WPF point hit tests for two board overlay elements somewhere other than their own content.
 * BoardInBoardInkClipHost reports any hit in its area as a hit on its assigned InkCanvas, with the
 * point converted into the canvas's coordinates. BoardInBoardToolbarOverlayGrid asks its nearest
 * BoardInBoardPanel ancestor to hit-test by layout, and keeps the result only if the hit lies
 * within its own subtree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CalmeFen.BoardInBoard;

/// <summary>墨水层宿主：可见且可命中的 InkTarget 存在时，区域内命中一律转交墨水层。</summary>
public sealed class BoardInBoardInkClipHost : Border
{
    public InkCanvas? InkTarget { get; set; }

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        var ink = InkTarget;
        if (ink is null || !ink.IsHitTestVisible || !ink.IsVisible)
            return base.HitTestCore(hitTestParameters);

        Point p;
        try
        {
            // If no transform to the canvas can be made, the raw point is used so the hit still
            // goes to the ink layer.
            p = TransformToVisual(ink).Transform(hitTestParameters.HitPoint);
        }
        catch
        {
            p = hitTestParameters.HitPoint;
        }

        return new PointHitTestResult(ink, p);
    }
}

/// <summary>工具栏覆盖层：按所属面板的布局命中，只有落在自身子树内的命中才被接受。</summary>
public sealed class BoardInBoardToolbarOverlayGrid : Grid
{
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        var host = FindOwner();
        if (host is null)
            return null;

        Point p;
        try
        {
            p = TransformToVisual(host).Transform(hitTestParameters.HitPoint);
        }
        catch
        {
            return null;
        }

        // The owning panel decides what lies under the point; the grid claims that result only
        // when it is the grid itself or one of its descendants, and otherwise reports no hit.
        var hit = host.HitTestByLayout(p);
        var visual = hit?.VisualHit;
        if (visual is not null && IsUnder(visual, this))
            return hit;

        return null;
    }

    private BoardInBoardPanel? FindOwner()
    {
        for (var node = this as DependencyObject; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is BoardInBoardPanel panel)
                return panel;

        return null;
    }

    private static bool IsUnder(DependencyObject child, DependencyObject ancestor)
    {
        for (var node = child; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, ancestor))
                return true;

        return false;
    }
}
