/*
 * Computes where a semicircular protractor's parts sit and maps points between ink space and the
 * protractor's own local frame. In the local frame the pivot is at (0,0), the baseline runs along
 * the X axis, and the arc lies above it at negative Y. InkToLocal and LocalToInk are the shared
 * rotate-and-translate pair built from the model's CenterInk and AngleDeg, and every hit test and
 * ray-angle reading first converts ink to local. Sizes come from ProtractorModel constants times
 * Scale, so every position grows with zoom. The layout metrics and the visual-center conversions
 * place the drawn element relative to the pivot.
 */
using System;
using System.Windows;

namespace CalmeFen.Ruler;

/// <summary>
/// Coordinate transforms for a semicircular protractor whose hole (diameter) is the rotation center.
/// </summary>
internal static class ProtractorGeometry
{
    public enum ToolbarButtonKind
    {
        Close,
        Zoom,
        Rotate,
        Stretch
    }

    /// <summary>
    /// Buttons sit in one row 20·Scale above the baseline, mirrored about the pivot: Close and Zoom
    /// near the left end, Rotate and Stretch near the right. For example, at Scale 1 and radius
    /// 340, Close is at x = -340 + 98 = -242 and Zoom is 38 further in, at -204. Any other enum
    /// value falls back to the pivot's X.
    /// </summary>
    public static Point GetToolbarButtonCenterLocal(ProtractorModel model, ToolbarButtonKind kind)
    {
        var r = model.DisplayRadiusDip;
        var s = model.Scale;
        var rowY = -ProtractorModel.ToolbarRowAboveBaselineDip * s;
        var inset = ProtractorModel.ToolbarHorizontalInsetDip * s;
        var gap = ProtractorModel.HandleGapDip * s;
        var handle = ProtractorModel.HandleSizeDip * s;
        return kind switch
        {
            ToolbarButtonKind.Close => new Point(-r + inset, rowY),
            ToolbarButtonKind.Zoom => new Point(-r + inset + handle + gap, rowY),
            ToolbarButtonKind.Rotate => new Point(r - inset - handle - gap, rowY),
            ToolbarButtonKind.Stretch => new Point(r - inset, rowY),
            _ => new Point(0, rowY),
        };
    }

    public static double GetMeasuredAngleDeg(ProtractorModel model)
        => GetMeasuredAngleDeg(model.Ray1AngleDeg, model.Ray2AngleDeg);

    /// <summary>
    /// Both rays are clamped to 0–180 first, so the result is also 0–180 and does not depend on
    /// which ray is larger; rays at 30° and 120° give 90.
    /// </summary>
    public static double GetMeasuredAngleDeg(double ray1Deg, double ray2Deg)
        => Math.Abs(NormalizeRayAngleDeg(ray2Deg) - NormalizeRayAngleDeg(ray1Deg));

    /// <summary>Point on the working circle at boat angle θ (degrees, 0° = left, 90° = top).</summary>
    public static Point GetLocalPointOnArc(double radiusDip, double angleDeg)
    {
        var rad = angleDeg * Math.PI / 180.0;
        // Y is negated because screen Y grows downward: 0° gives (-r, 0), 90° gives (0, -r)
        // straight up, and 180° gives (r, 0).
        return new Point(-radiusDip * Math.Cos(rad), -radiusDip * Math.Sin(rad));
    }

    public static Point GetRayEndpointLocal(ProtractorModel model, double rayAngleDeg)
        => GetLocalPointOnArc(model.DisplayRadiusDip, rayAngleDeg);

    public static Point GetRayEndpointInk(ProtractorModel model, double rayAngleDeg)
        => LocalToInk(model, GetRayEndpointLocal(model, rayAngleDeg));

    public static Point GetRayHandleLocal(ProtractorModel model, double rayAngleDeg)
    {
        var r = model.DisplayRadiusDip;
        var s = model.Scale;
        var outset = ProtractorModel.HandleOutsetDip * s;
        var p = GetLocalPointOnArc(r, rayAngleDeg);
        // The arc point is pushed outward along its radius to r + HandleOutsetDip·Scale
        // (76·Scale), so the handle sits outside the scale. The length guard avoids dividing by
        // zero when the radius is about 0.
        var len = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        if (len < 1e-6)
        {
            return p;
        }

        var k = (r + outset) / len;
        return new Point(p.X * k, p.Y * k);
    }

    public static Point GetRayHandleInk(ProtractorModel model, int rayIndex)
    {
        // Index 1 selects Ray1, and any other value selects Ray2.
        var angle = rayIndex == 1 ? model.Ray1AngleDeg : model.Ray2AngleDeg;
        return LocalToInk(model, GetRayHandleLocal(model, angle));
    }

    public static Point InkToLocal(ProtractorModel model, Point ink)
    {
        // Rotating by -AngleDeg after removing the center undoes LocalToInk, so local X always
        // runs along the baseline whatever the chrome rotation.
        var rad = -model.AngleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var dx = ink.X - model.CenterInk.X;
        var dy = ink.Y - model.CenterInk.Y;
        return new Point(cos * dx - sin * dy, sin * dx + cos * dy);
    }

    public static Point LocalToInk(ProtractorModel model, Point local)
    {
        var rad = model.AngleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        return new Point(
            model.CenterInk.X + cos * local.X - sin * local.Y,
            model.CenterInk.Y + sin * local.X + cos * local.Y);
    }

    /// <summary>
    /// Used to turn a pointer position into a ray angle. Local points outside the arc still give a
    /// valid angle, because only direction and horizontal position matter.
    /// </summary>
    public static double RayAngleDegFromInk(ProtractorModel model, Point ink)
    {
        var local = InkToLocal(model, ink);
        return SemicircleAngleDegFromLocal(local, model.DisplayRadiusDip, model.Scale);
    }

    public static double RayAngleDegFromDrag(ProtractorModel model, Point startInk, Point currentInk, double startAngleDeg)
    {
        var local = InkToLocal(model, currentInk);
        return SemicircleAngleDegFromLocal(local, model.DisplayRadiusDip, model.Scale);
    }

    private static double SemicircleAngleDegFromLocal(Point local, double r, double scale)
    {
        if (r < 0.001)
        {
            return 0;
        }

        // Points on or below the baseline, with a tolerance of half a DIP times Scale, are read by
        // their horizontal position alone: with r = 340, local X = 170 gives acos(-0.5) = 120°.
        // Points beyond the ends clamp to 0° or 180°, so dragging below the straight edge slides
        // the ray along it.
        var snap = 0.5 * scale;
        if (local.Y >= -snap)
        {
            return Math.Acos(Math.Clamp(-local.X / r, -1.0, 1.0)) * 180.0 / Math.PI;
        }

        // Above the baseline the direction from the pivot is used, with the same convention as
        // GetLocalPointOnArc: local (-100, -100) gives 45°. The clamps keep the result within
        // 0–180.
        var deg = Math.Atan2(-local.Y, -local.X) * 180.0 / Math.PI;
        if (deg < 0)
        {
            deg = 0;
        }

        if (deg > 180)
        {
            deg = 180;
        }

        return deg;
    }

    /// <summary>
    /// Values are clamped rather than wrapped, so 200 becomes 180 and -10 becomes 0.
    /// </summary>
    public static double NormalizeRayAngleDeg(double angleDeg)
    {
        var v = angleDeg;
        if (v < 0)
        {
            v = 0;
        }

        if (v > 180)
        {
            v = 180;
        }

        return v;
    }

    /// <summary>
    /// Converts a user-dragged visual center in ink into the stored CenterInk (drawing origin).
    /// </summary>
    public static Point CenterInkForVisualCenter(ProtractorModel model, Point visualCenterInk)
    {
        GetLayoutMetrics(model, out var width, out var height, out var ox, out var oy);
        // The element's visual center sits at a fixed local offset from the pivot. X cancels to 0,
        // and Y works out to -r/2 + 9·Scale, which is -161 at Scale 1 and radius 340. That offset
        // is rotated by AngleDeg and subtracted, so this method is the exact inverse of
        // VisualCenterInkFromCenter.
        var sample = new Point(width * 0.5 - ox, height * 0.5 - oy);
        var rad = model.AngleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var rx = cos * sample.X - sin * sample.Y;
        var ry = sin * sample.X + cos * sample.Y;
        return new Point(visualCenterInk.X - rx, visualCenterInk.Y - ry);
    }

    public static Point VisualCenterInkFromCenter(ProtractorModel model)
    {
        GetLayoutMetrics(model, out var width, out var height, out var ox, out var oy);
        // Applies the same rotated offset as CenterInkForVisualCenter, but adds it to the pivot.
        var sample = new Point(width * 0.5 - ox, height * 0.5 - oy);
        var rad = model.AngleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var rx = cos * sample.X - sin * sample.Y;
        var ry = sin * sample.X + cos * sample.Y;
        return new Point(model.CenterInk.X + rx, model.CenterInk.Y + ry);
    }

    public static void GetLayoutMetrics(
        ProtractorModel model,
        out double width,
        out double height,
        out double originX,
        out double originY)
    {
        var r = model.DisplayRadiusDip;
        var s = model.Scale;
        // The padding must fit the ray handles, which reach r + 76·Scale, plus room for their
        // size, giving 54·Scale + 76·Scale = 130·Scale. The pivot is placed at (pad + r, pad + r).
        // The height covers only the top half plus a small band below the baseline, because the
        // shape is a semicircle.
        var pad = ProtractorModel.HandleSizeDip * s * 1.8
                  + ProtractorModel.HandleOutsetDip * s;
        originX = pad + r;
        originY = pad + r;
        width = pad * 2 + r * 2;
        height = pad * 2 + r + ProtractorModel.HandleSizeDip * s * 0.6;
    }

    public static bool IsPointOnChrome(ProtractorModel model, Point ink)
    {
        var local = InkToLocal(model, ink);
        // Ray handles are hit within a circle of 0.55·30·Scale plus 8·Scale, which is 24.5 DIP at
        // Scale 1. Ray 1 is checked before Ray 2.
        var handleR = ProtractorModel.HandleSizeDip * model.Scale * 0.55;
        if (RulerGeometry.Distance(local, GetRayHandleLocal(model, model.Ray1AngleDeg)) <= handleR + 8 * model.Scale)
        {
            return true;
        }

        if (RulerGeometry.Distance(local, GetRayHandleLocal(model, model.Ray2AngleDeg)) <= handleR + 8 * model.Scale)
        {
            return true;
        }

        // Toolbar buttons use a square test with a half-size of 15·Scale + 4·Scale, measured
        // around each center from GetToolbarButtonCenterLocal.
        var btnR = ProtractorModel.HandleSizeDip * model.Scale * 0.5;
        foreach (var kind in new[]
                 {
                     ToolbarButtonKind.Close,
                     ToolbarButtonKind.Zoom,
                     ToolbarButtonKind.Rotate,
                     ToolbarButtonKind.Stretch,
                 })
        {
            var center = GetToolbarButtonCenterLocal(model, kind);
            if (Math.Abs(local.X - center.X) <= btnR + 4 * model.Scale &&
                Math.Abs(local.Y - center.Y) <= btnR + 4 * model.Scale)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsPointOnCenterMoveHit(ProtractorModel model, Point ink)
    {
        var local = InkToLocal(model, ink);
        var r = ProtractorModel.CenterMoveHitRadiusDip * model.Scale;
        // Only a disc of 22·Scale around the pivot counts as the move grip, so the rest of the
        // body stays free for other hits.
        return RulerGeometry.Distance(local, new Point(0, 0)) <= r;
    }
}
