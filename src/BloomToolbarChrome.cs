namespace CalmeFen;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Bloom overlay <see cref="Canvas"/>: hit-tests only layout bounds (rectangle),
/// not painted target shapes, so the toolbar does not need manual arc geometry.
/// </summary>
public class BloomOverlayCanvas : Canvas
{
    /// <summary>Whether this point should intercept input (toolbar magnet / tab hit). Uses the same hit policy as PreviewMouse.</summary>
    public bool InterceptsInputAt(Point pointInOverlay)
    {
        // false selects the native hit-test policy; InterceptsInputViaWpfRouting passes true for
        // the same radii without a HitTestResult.
        return ToolbarOverlayHitTest.InterceptsInputAt(this, pointInOverlay, false);
    }

    /// <summary>Same radii/policy as <see cref="InterceptsInputAt"/> but no HitTestResult — use for Mouse.PreviewMouse* when native input is disabled (IsHitTestVisible false).</summary>
    public bool InterceptsInputViaWpfRouting(Point pointInOverlay)
    {
        return ToolbarOverlayHitTest.InterceptsInputAt(this, pointInOverlay, true);
    }

    /// <summary>Only magnet/tab layout bounds (not WebView2 or presentation dock pill drag).</summary>
    public bool InterceptsInputAtLayoutBounds(Point pointInOverlay)
    {
        // Only layout rectangles count here, so points over the WebView2 or presentation dock pill
        // return false even if other paths would intercept them.
        return ToolbarOverlayHitTest.InterceptsInputAtLayoutBoundsOnly(this, pointInOverlay);
    }

    // WPF hit test through IsHitTestVisible="False" uses the canvas Background (often null → miss for all points).
    // So we never fall back to base.HitTestCore; the overlay hit test decides for the layout rect.
    // Also used to pass PreviewMouse* when native input is suppressed (IsHitTestVisible false).
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // base.HitTestCore is never called. With a null Background it would miss every point, so
        // the overlay rule alone decides hits inside the layout rect.
        return ToolbarOverlayHitTest.HitTestCore(this, hitTestParameters.HitPoint, true);
    }
}

/// <summary>磁吸条与竖向 Tab 的 hit-test 点团（独立 Boards 控件树，不套用 FluentFlyout）。</summary>
public sealed class BloomToolbarToggleChrome
{
    /// <summary>
    /// The constructor only stores references and defaults to the left edge; SlideSign is derived
    /// from isRightSide.
    /// </summary>
    public BloomToolbarToggleChrome(
        Border host,
        Border shadowChrome,
        Button modeButton,
        FluentIcon chevron,
        bool isRightSide = false)
    {
        Host = host;
        ShadowChrome = shadowChrome;
        ModeButton = modeButton;
        Chevron = chevron;
        IsRightSide = isRightSide;
    }

    public Border Host { get; }
    public Border ShadowChrome { get; }
    public Button ModeButton { get; }
    public FluentIcon Chevron { get; }

    /// <summary>True for the right edge; flips outward scale and tab tuck-off.</summary>
    public bool IsRightSide { get; }

    /// <summary>
    /// Slide / press sign for transforms anchored on the true screen-outer edge.
    /// Left tab extends to X &lt; 0, so slide is negative; right tab mirrors to positive.
    /// </summary>
    public int SlideSign => IsRightSide ? +1 : -1;
}
