using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen
{
    /// <summary>
    /// Child-aware hit map for the always-mounted tool flyout canvas. Window-level transparent
    /// <c>HitTest</c> resolves through <see cref="HitTestCore"/>: opaque visual hits and (for mounted
    /// flyout roots) narrow layout-bounds fallback for stroke-only dropdown chrome. Never used as the
    /// universal settings or toolbar overlay.
    /// </summary>
    public class ToolFlyoutOverlayCanvas : Canvas
    {
        /// <summary>
        /// True when <paramref name="root"/> is currently attached as a flyout child. Used by the
        /// window hit-test to gate the bounds-fallback path (flyout or color palette).
        /// </summary>
        public bool IsFlyoutRootMounted(UIElement root) => Children.Contains(root);

        /// <summary>Attach a flyout root so input lands on its visuals. Idempotent.</summary>
        public void MountFlyoutRoot(UIElement root)
        {
            // Visibility and hit-testability are restored even when the root is already a child,
            // so a collapsed mounted root becomes live again.
            root.Visibility = Visibility.Visible;
            root.IsHitTestVisible = true;

            if (!Children.Contains(root))
            {
                Children.Add(root);
            }
        }

        /// <summary>Detach a flyout root and clear its child-aware hit-test scope. Idempotent.</summary>
        public void UnmountFlyoutRoot(UIElement root)
        {
            if (Children.Contains(root))
            {
                Children.Remove(root);
            }

            // The root is collapsed and made non-hit-testable even if it was not a child, so it
            // ends hidden either way.
            root.Visibility = Visibility.Collapsed;
            root.IsHitTestVisible = false;
        }

        /// <summary>Detach every passed root in one call; safe to call when the tool flyout is closed.</summary>
        public void UnmountAllFlyoutRoots(params UIElement[] roots)
        {
            // Null entries are skipped, so optional roots can be passed without checks.
            foreach (UIElement? root in roots)
            {
                if (root is not null)
                {
                    UnmountFlyoutRoot(root);
                }
            }
        }

        /// <summary>Geometry-only overlay route test (multi-window router).</summary>
        public bool InterceptsInputAt(Point pointInOverlay)
        {
            // Same child map and bounds fallback as HitTestCore, so routing and WPF hit-testing
            // agree on which points this canvas claims.
            return ToolbarOverlayHitTest.InterceptsInputAt(
                this,
                pointInOverlay,
                boundsFallbackForVisualMiss: true);
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // When no child claims the point the helper returns null, which means the canvas
            // itself reports no hit there. The null-forgiving operator only satisfies the
            // non-nullable override signature.
            return ToolbarOverlayHitTest.HitTestCore(
                this,
                hitTestParameters.HitPoint,
                boundsFallbackForVisualMiss: true)!;
        }
    }
}
