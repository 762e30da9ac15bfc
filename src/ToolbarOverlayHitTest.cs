/*
 * Decides whether a Canvas overlay claims input at a point by checking its children from the last
 * in the collection to the first. A child claims the point when its rendered visuals are hit
 * there, or, when fallback is enabled, when the point lies in the rectangle made by its
 * Canvas.Left and Canvas.Top and its RenderSize. InterceptsInputAt returns only a yes or no for
 * routing, HitTestCore returns a PointHitTestResult naming the claiming child, and
 * InterceptsInputAtLayoutBoundsOnly tests the rectangles alone. An overlay that is hidden or not
 * hit-testable claims nothing on the first two paths.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen
{
    /// <summary>
    /// Layer- and route-specific overlay child intercept maps — never a toolbar-only shortcut for
    /// settings, flyout, or chrome overlays.
    /// </summary>
    internal static class ToolbarOverlayHitTest
    {
        /// <summary>
        /// A child with Opacity 0 is treated as non-interactive even when it is visible and
        /// hit-testable.
        /// </summary>
        public static bool IsInteractive(UIElement element) =>
            element.IsHitTestVisible
            && element.Visibility == Visibility.Visible
            && element.Opacity > 0;

        /// <param name="boundsFallbackForVisualMiss">
        /// When true, opaque geometry misses may still claim input if the point lies inside the child's
        /// rectangular layout bounds (toolbar canvas + hover path only).
        /// </param>
        public static bool InterceptsInputAt(
            Canvas overlay,
            Point pointInOverlay,
            bool boundsFallbackForVisualMiss)
        {
            if (!overlay.IsHitTestVisible || overlay.Visibility != Visibility.Visible)
            {
                return false;
            }

            return TryHitChild(
                overlay,
                pointInOverlay,
                boundsFallbackForVisualMiss,
                out _);
        }

        public static HitTestResult? HitTestCore(
            Canvas overlay,
            Point pointInOverlay,
            bool boundsFallbackForVisualMiss)
        {
            if (!overlay.IsHitTestVisible || overlay.Visibility != Visibility.Visible)
            {
                return null;
            }

            if (!TryHitChild(
                    overlay,
                    pointInOverlay,
                    boundsFallbackForVisualMiss,
                    out UIElement? child)
                || child is null)
            {
                return null;
            }

            // The result names the claiming top-level child, not the deeper element under the
            // point, and keeps the point in overlay coordinates.
            return new PointHitTestResult(child, pointInOverlay);
        }

        /// <summary>Pure layout-bounds parity (regression / geometry tests).</summary>
        public static bool InterceptsInputAtLayoutBoundsOnly(
            Canvas overlay,
            Point pointInOverlay)
        {
            // Unlike the other paths, IsHitTestVisible is not checked here for the overlay or its
            // children; only Visibility and Opacity are.
            if (overlay.Visibility != Visibility.Visible)
            {
                return false;
            }

            var children = new List<UIElement>();
            for (int i = 0; i < overlay.Children.Count; i++)
            {
                UIElement? c = overlay.Children[i];
                if (c is not null)
                {
                    children.Add(c);
                }
            }

            for (int i = children.Count - 1; i >= 0; i--)
            {
                UIElement child = children[i];
                if (child.Visibility != Visibility.Visible || child.Opacity <= 0)
                {
                    continue;
                }

                if (IsPointInCanvasChildBounds(overlay, child, pointInOverlay))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryHitChild(
            Canvas overlay,
            Point pointInOverlay,
            bool boundsFallbackForVisualMiss,
            out UIElement? hitChild)
        {
            hitChild = null;
            // Snapshot of the non-null children, scanned from the end so that the last-added child
            // is tested first.
            var children = new List<UIElement>();
            for (int i = 0; i < overlay.Children.Count; i++)
            {
                UIElement? c = overlay.Children[i];
                if (c is not null)
                {
                    children.Add(c);
                }
            }

            for (int i = children.Count - 1; i >= 0; i--)
            {
                UIElement child = children[i];
                if (!IsInteractive(child))
                {
                    continue;
                }

                Point p;
                try
                {
                    // A child the point cannot be translated into is skipped rather than ending
                    // the scan.
                    p = overlay.TranslatePoint(pointInOverlay, child);
                }
                catch
                {
                    continue;
                }

                // VisualTreeHelper.HitTest returns null where the child draws nothing at the
                // point, such as the empty interior of a stroke-only shape; that case falls to the
                // bounds check.
                if (VisualTreeHelper.HitTest(child, p) is not null)
                {
                    hitChild = child;
                    return true;
                }

                if (boundsFallbackForVisualMiss
                    && IsPointInCanvasChildBounds(overlay, child, pointInOverlay))
                {
                    hitChild = child;
                    return true;
                }
            }

            return false;
        }

        private static bool IsPointInCanvasChildBounds(
            Canvas canvas,
            UIElement child,
            Point p)
        {
            // An unset Left or Top (NaN) counts as 0. Right and Bottom are not read, and the edges
            // are inclusive. Example: Left 10, Top 20 and size 100×30 contain (110, 50) but not
            // (110.5, 50).
            double left = Canvas.GetLeft(child);
            double top = Canvas.GetTop(child);
            if (double.IsNaN(left))
            {
                left = 0;
            }

            if (double.IsNaN(top))
            {
                top = 0;
            }

            double w = child.RenderSize.Width;
            double h = child.RenderSize.Height;
            // A child that has not been laid out, or has zero width or height, never claims input
            // through its bounds.
            if (w <= 0 || h <= 0)
            {
                return false;
            }

            return p.X >= left && p.X <= left + w && p.Y >= top && p.Y <= top + h;
        }
    }
}
