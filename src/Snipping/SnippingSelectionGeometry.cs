/*
 * Geometry helpers for the snipping selection. They provide hit tests that tell a corner handle
 * from the body, the opposite-corner anchor used when resizing, and the rectangle spanned by an
 * anchor and the pointer. Handle hits take priority over the body, so a press near a corner
 * resizes rather than moves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen.Snipping;

/// <summary>选区几何、命中测试与手柄缩放。</summary>
internal static class SnippingSelectionGeometry
{
    /// <summary>
    /// All values are in DIP. MinDragPixels separates a drag from a tap, and HandleHitRadius is the
    /// grab distance around each corner.
    /// </summary>
    internal const double MinDragPixels = 4;
    internal const double MinFreeformPathLength = 28;
    internal const double FreeformCapturePadDip = 8.0;
    internal const double HandleHitRadius = 14;
    internal const double HandleVisualHalf = 5;

    /// <summary>拖出新选区：主体几乎不可视（alpha=1/255），仍可命中；略白避免与黑壳完全混成虚边。</summary>
    internal static readonly SolidColorBrush SelectionDragHitBrush;

    static SnippingSelectionGeometry()
    {
        SelectionDragHitBrush = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
        // Frozen once in the static constructor, so one shared instance serves every selection
        // frame.
        SelectionDragHitBrush.Freeze();
    }

    public static bool IsPointInSelectionBody(Rect selection, Point p)
    {
        // Empty or sub-4-DIP selections have no body, and points within a handle's radius count as
        // that handle, not the body.
        if (selection.IsEmpty || selection.Width < MinDragPixels || selection.Height < MinDragPixels)
            return false;
        if (TryHitResizeHandle(selection, p, out _))
            return false;

        // 内缩 3 DIP 留出描边/角标触控余量；小选区退化为整矩形判定
        const double innerMargin = 3;
        var badge = Math.Max(0, selection.Width - innerMargin * 2);
        var badgeH = Math.Max(0, selection.Height - innerMargin * 2);
        // For example, a width of 6.5 leaves 0.5 after the 3 DIP insets on each side, which is
        // below 1, so the whole rectangle is tested instead.
        if (badge < 1 || badgeH < 1)
            return ContainsPointInclusive(selection, p);

        var inner = new Rect(
            selection.X + innerMargin,
            selection.Y + innerMargin,
            badge,
            badgeH);
        return ContainsPointInclusive(inner, p);
    }

    public static bool TryHitResizeHandle(Rect selection, Point p, out SnippingResizeCorner corner)
    {
        corner = SnippingResizeCorner.None;
        // Corners are tested in the order TL, TR, BL, BR. On a selection narrower than 28 DIP, two
        // radii overlap and the earlier corner wins.
        if (Dist(p, new Point(selection.Left, selection.Top)) <= HandleHitRadius)
        {
            corner = SnippingResizeCorner.TL;
            return true;
        }

        if (Dist(p, new Point(selection.Right, selection.Top)) <= HandleHitRadius)
        {
            corner = SnippingResizeCorner.TR;
            return true;
        }

        if (Dist(p, new Point(selection.Left, selection.Bottom)) <= HandleHitRadius)
        {
            corner = SnippingResizeCorner.BL;
            return true;
        }

        if (Dist(p, new Point(selection.Right, selection.Bottom)) <= HandleHitRadius)
        {
            corner = SnippingResizeCorner.BR;
            return true;
        }

        return false;
    }

    public static Point GetOppositeCorner(Rect r, SnippingResizeCorner corner)
        => corner switch
        {
            SnippingResizeCorner.TL => new Point(r.Right, r.Bottom),
            SnippingResizeCorner.TR => new Point(r.Left, r.Bottom),
            SnippingResizeCorner.BL => new Point(r.Right, r.Top),
            SnippingResizeCorner.BR => new Point(r.Left, r.Top),
            _ => new Point(r.X + r.Width * 0.5, r.Y + r.Height * 0.5)
        };

    public static Rect RectFromCornerDrag(Point anchor, Point cur, SnippingResizeCorner corner)
    {
        // The result is the normalized box between anchor and pointer, so dragging past the anchor
        // flips it; e.g. anchor (100,100) and cur (80,130) give (80,100,20,30).
        var x = Math.Min(anchor.X, cur.X);
        var y = Math.Min(anchor.Y, cur.Y);
        var w = Math.Abs(cur.X - anchor.X);
        var h = Math.Abs(cur.Y - anchor.Y);
        if (corner is SnippingResizeCorner.TR or SnippingResizeCorner.BR)
            x = Math.Min(anchor.X, cur.X);
        if (corner is SnippingResizeCorner.BL or SnippingResizeCorner.BR)
            y = Math.Min(anchor.Y, cur.Y);
        return new Rect(x, y, w, h);
    }

    private static double Dist(Point a, Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Inclusive on every edge, so a point on the border counts as inside.
    /// </summary>
    private static bool ContainsPointInclusive(Rect r, Point p)
        => p.X >= r.X && p.X <= r.Right && p.Y >= r.Y && p.Y <= r.Bottom;
}
