/*
 * Ruler overlay canvas that lets selected points fall through to what lies beneath it. Returning
 * null from HitTestCore makes WPF treat the point as a miss on this visual, so input reaches lower
 * layers. Points over the toolbars, an open tool flyout or a ruler edge ink band pass through, and
 * everything else goes to ToolbarOverlayHitTest. Both pass-through checks need
 * ToolbarInputHitResolver.Current and an owning Window; without either they report no
 * pass-through.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen.Ruler;

public sealed class RulerOverlayCanvas : Canvas {
    // 命中测试：
    //   ① 工具条 / 浮出面板区域跳过；
    //   ② 参考线边界墨迹带跳过，让笔输入落到墨迹层；
    //   ③ 其余区域交给 ToolbarOverlayHitTest。
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) {
        // A hidden overlay, or one with hit testing turned off, never claims a point.
        if (!IsHitTestVisible || Visibility != Visibility.Visible) {
            return null;
        }

        if (ShouldPassThroughToToolbarOrFlyout(hitTestParameters.HitPoint)) {
            return null;
        }

        if (ShouldPassThroughToInkForEdgeInkBand(hitTestParameters.HitPoint)) {
            return null;
        }

        return ToolbarOverlayHitTest.HitTestCore(this, hitTestParameters.HitPoint, false);
    }

    // 将 HitPoint 从 Overlay 局部坐标转换到 Window 坐标，与工具条 Bounds 比较。
    private bool ShouldPassThroughToToolbarOrFlyout(Point pointInOverlay) {
        var resolver = ToolbarInputHitResolver.Current;
        if (resolver is null) {
            return false;
        }

        try {
            var window = Window.GetWindow(this);
            if (window is null) {
                return false;
            }

            // The resolver's bounds are in window coordinates, so the point must be converted
            // first. TransformToVisual throws when the two visuals share no common ancestor, and
            // the catch below handles that.
            var pointInWindow = TransformToVisual(window).Transform(pointInOverlay);
            return resolver.IsPointInBottomToolbar(pointInWindow)
                   || resolver.IsPointInBloomToolbar(pointInWindow)
                   || resolver.IsPointInOpenToolFlyout(pointInWindow);
        } catch (Exception) {
            // 坐标转换失败时不穿透。
            return false;
        }
    }

    // 将 HitPoint 从 Overlay 转换到 Window 坐标，判断是否落在参考线边界墨迹带内。
    private bool ShouldPassThroughToInkForEdgeInkBand(Point pointInOverlay) {
        var resolver = ToolbarInputHitResolver.Current;
        if (resolver is null) {
            return false;
        }

        try {
            var window = Window.GetWindow(this);
            if (window is null) {
                return false;
            }

            // Uses the same conversion as the toolbar check, because the edge band test also
            // expects window coordinates.
            var pointInWindow = TransformToVisual(window).Transform(pointInOverlay);
            return resolver.IsPointInRulerEdgeInkBand(pointInWindow);
        } catch (Exception) {
            // 坐标转换失败时不穿透。
            return false;
        }
    }
}
