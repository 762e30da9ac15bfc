using System.Windows;

namespace CalmeFen.Ruler;

/// <summary>
/// 参考线共用的<strong>移动拖拽起手策略</strong>。
/// </summary>
internal static class RulerMoveDragPolicy {
    // 边界墨迹带内不允许开始移动拖拽。
    public static bool CanBeginMoveDrag(RulerConstraintService constraintService, Point ink) =>
        !constraintService.IsPointInAnyEdgeInkBand(ink.X, ink.Y);
}
