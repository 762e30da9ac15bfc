/*
 * Overlay hit testing walks the children from the last one added, which draws on top, down to the
 * first, skips any that are not interactive, and returns the first child that takes the point.
 * Board panels are tested against the rectangle set by Canvas.Left/Top and their render size.
 * Other children get a visual hit test after the point is translated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen.BoardInBoard;

/// <summary>
/// Hit-tests interactive children from the topmost down. A <see cref="BoardInBoardPanel"/> is hit-tested with
/// <see cref="BoardInBoardPanel.HitTestByLayout"/> so its content still receives hits; other children use
/// the regular visual hit test.
/// </summary>
public sealed class BoardInBoardOverlayCanvas : Canvas
{
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        var pt = hitTestParameters.HitPoint;
        for (var i = Children.Count - 1; i >= 0; i--)
        {
            // Entries that are not UIElements, and those ToolbarOverlayHitTest rejects, are
            // skipped, so they never block the children beneath them.
            if (Children[i] is not UIElement child || !ToolbarOverlayHitTest.IsInteractive(child))
            {
                continue;
            }

            // If the panel layout check fails, the panel still gets the ordinary visual test
            // below.
            if (TryHitBoardPanel(child, pt, out var panelHit) && panelHit is not null)
            {
                return panelHit;
            }

            Point childPoint;
            // A child whose position cannot be related to this canvas is skipped, so it does not
            // abort the whole hit test.
            try
            {
                childPoint = TranslatePoint(pt, child);
            }
            catch
            {
                continue;
            }

            if (VisualTreeHelper.HitTest(child, childPoint) is not null)
            {
                // The result names the child itself rather than the inner visual that was hit, and
                // keeps the point in overlay coordinates.
                return new PointHitTestResult(child, pt);
            }
        }

        return null;
    }

    private static bool TryHitBoardPanel(UIElement child, Point pointInOverlay, out HitTestResult? inner)
    {
        inner = null;
        if (child is not BoardInBoardPanel panel)
        {
            return false;
        }

        if (!TryGetCanvasChildLocalPoint(child, pointInOverlay, out var pointInChild))
        {
            return false;
        }

        inner = panel.HitTestByLayout(pointInChild);
        return inner is not null;
    }

    private static bool TryGetCanvasChildLocalPoint(UIElement child, Point pointInOverlay, out Point local)
    {
        local = default;
        var left = GetLeft(child);
        var top = GetTop(child);
        // An unset Canvas.Left or Canvas.Top reads as NaN, and the canvas places such children at
        // 0.
        if (double.IsNaN(left))
        {
            left = 0;
        }

        if (double.IsNaN(top))
        {
            top = 0;
        }

        var width = child.RenderSize.Width;
        var height = child.RenderSize.Height;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Edges count as inside. For example, with left 10 and width 100 the panel covers X from
        // 10 to 110, and X 60 maps to local X 50.
        if (pointInOverlay.X < left || pointInOverlay.X > left + width ||
            pointInOverlay.Y < top || pointInOverlay.Y > top + height)
        {
            return false;
        }

        local = new Point(pointInOverlay.X - left, pointInOverlay.Y - top);
        return true;
    }
}
