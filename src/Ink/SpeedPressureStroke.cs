/*
 * Keeps a running list of finite, deduplicated stylus positions and hands it with the pen width to
 * InkWaterWidth.ApplySpeedPressure to reshape a preview collection; Collect adds first, then
 * applies.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>在实时指迹之前收集原始采样，用于测速算笔锋（笔尖近似速度 0 → 笔头宽）。</summary>
public sealed class SpeedPressureStroke
{
    private readonly List<StylusPoint> _raw = new();

    /// <summary>
    /// Movement over 0.05 on either axis counts; (1.03, 1.04) after (1.0, 1.0) is dropped.
    /// </summary>
    public static bool IsNewSample(double x, double y, double lastX, double lastY) =>
        Math.Abs(lastX - x) > 0.05 || Math.Abs(lastY - y) > 0.05;

    public void Add(IReadOnlyList<StylusPoint> points)
    {
        if (points == null || points.Count == 0)
            return;

        for (var i = 0; i < points.Count; i++)
        {
            double x = points[i].X, y = points[i].Y;
            if (!double.IsFinite(x) || !double.IsFinite(y))
                continue;
            // Compares with the last kept point, so input at 0, 0.03, 0.06 keeps 0 and 0.06.
            if (_raw.Count > 0 && !IsNewSample(x, y, _raw[^1].X, _raw[^1].Y))
                continue;
            // Only the position is kept; the input pressure is not carried over.
            _raw.Add(new StylusPoint(x, y));
        }
    }

    public void Apply(StylusPointCollection? preview, double penWidth)
    {
        // Nothing is applied until at least one sample is stored and the width is positive.
        if (preview == null || penWidth <= 0 || _raw.Count == 0)
            return;
        InkWaterWidth.ApplySpeedPressure(preview, _raw, penWidth);
    }

    public void Collect(IReadOnlyList<StylusPoint> points, StylusPointCollection? preview, double penWidth)
    {
        Add(points);
        Apply(preview, penWidth);
    }
}
