/*
 * Decides which manipulation gesture, if any, a pointer at an ink-space point starts on a straight
 * ruler, set square, compass or protractor control. The public entry dispatches on the control's
 * concrete type to a per-tool resolver, and any other control yields false. Each resolver maps the
 * point into the tool's local frame and tests hit areas in a fixed priority order, so the first
 * match wins. Hit areas grow with the model's Scale and with inflateDip. The straight ruler and
 * set square first reject points in their edge ink band, and they grant Move only when
 * RulerMoveDragPolicy also allows it.
 */
using System;
using System.Windows;
using Vector = System.Windows.Vector;

namespace CalmeFen.Ruler;

/// <summary>对 WPF 参考线控件解析操作手势。</summary>
internal static class RulerManipGeometry {
    /// <summary>解析手势。落在边界墨迹带内的点不构成任何手势。</summary>
    public static bool TryResolveManipGesture(
        FrameworkElement control,
        Point ink,
        RulerConstraintService constraintService,
        double inflateDip,
        out RulerManipGesture gesture) {
        // The out value must be set on every path, including the default arm that returns false,
        // so callers should read it only when the method returns true.
        gesture = RulerManipGesture.Move;
        return control switch {
            StraightRulerControl rx => TryResolveStraightRuler(rx.Model, ink, constraintService, inflateDip, out gesture),
            SetSquareControl sq => TryResolveSetSquare(sq.Model, ink, constraintService, inflateDip, out gesture),
            CompassControl cx => TryResolveCompass(cx.Model, ink, inflateDip, out gesture),
            ProtractorControl pr => TryResolveProtractor(pr.Model, ink, inflateDip, out gesture),
            _ => false
        };
    }

    private static bool TryResolveStraightRuler(StraightRulerModel model, Point ink, RulerConstraintService constraintService, double inflateDip, out RulerManipGesture gesture) {
        gesture = RulerManipGesture.Move;
        var (outerMargin, innerMargin) = RulerGeometry.GetScaledEdgeInkBandMargins(model.Scale);
        // The edge band is checked before any handle, so a point in the band returns false even if
        // it also lies inside a handle box.
        if (RulerGeometry.IsInEdgeInkBand(ink, model, outerMargin, innerMargin)) { return false; }
        Point local = RulerGeometry.InkToLocal(model, ink);
        double k = model.Scale;
        double l = model.DisplayLengthDip, b = model.DisplayBodyHeightDip, cx = l * 0.5, cy = b * 0.5;
        // Half-width of a square handle hit box: half of a 30-DIP handle times Scale, plus the
        // inflation. At Scale 1 with inflateDip 4 this gives 15 + 4 = 19, a 38-DIP box.
        double rot = 30.0 * k * 0.5 + inflateDip;
        // Handle row height, measured from the body's vertical midpoint: with a body height of 60,
        // edgeCy = 43.2 − 30 = 13.2.
        double edgeCy = 0.72 * b - cy;
        // At Scale 1 the two handle centres are 38 DIP apart. When inflation makes the boxes
        // overlap, the resize test runs first and takes the shared area.
        double cx1 = cx - 40.0 * k, cx2 = cx - 78.0 * k;
        if (InSquare(local, cx1, edgeCy, rot)) { gesture = RulerManipGesture.ResizeLength; return true; }
        if (InSquare(local, cx2, edgeCy, rot)) { gesture = RulerManipGesture.Rotate; return true; }
        // The body test covers the rest of the ruler, but Move still needs the constraint service
        // to report no edge band at this point.
        if (RulerGeometry.IsPointInsideRulerBody(ink, model) && RulerMoveDragPolicy.CanBeginMoveDrag(constraintService, ink)) {
            gesture = RulerManipGesture.Move; return true;
        }
        return false;
    }

    private static bool TryResolveSetSquare(SetSquareModel model, Point ink, RulerConstraintService constraintService, double inflateDip, out RulerManipGesture gesture) {
        gesture = RulerManipGesture.Move;
        if (SetSquareGeometry.IsInAnyEdgeInkBand(ink, model)) { return false; }
        Point local = SetSquareGeometry.InkToLocal(model, ink);
        double k = model.Scale, rot = 30.0 * k * 0.5 + inflateDip;
        SetSquareGeometry.GetLocalHandleCenters(model, out _, out _, out Point uni, out Point rotPt, out _);
        // Uniform resize is tested before rotate, so it wins wherever the two inflated boxes
        // overlap.
        if (InSquare(local, uni.X, uni.Y, rot)) { gesture = RulerManipGesture.ResizeUniform; return true; }
        if (InSquare(local, rotPt.X, rotPt.Y, rot)) { gesture = RulerManipGesture.Rotate; return true; }
        if (SetSquareGeometry.IsPointInside(ink, model) && RulerMoveDragPolicy.CanBeginMoveDrag(constraintService, ink)) {
            gesture = RulerManipGesture.Move; return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike the straight ruler and set square, the compass skips the edge band check. The order
    /// is: the perpendicular handle gives ResizeRadius, the circle around leg gives Move, the
    /// leg-side 46% of the leg–pen segment gives Rotate, and the rest of the segment gives
    /// SweepDraw.
    /// </summary>
    private static bool TryResolveCompass(CompassModel model, Point ink, double inflateDip, out RulerManipGesture gesture) {
        gesture = RulerManipGesture.Move;
        CompassGeometry.GetLocalLayout(model, out Point anchor, out Point pen, out Point leg, out _);
        Point lp = CompassGeometry.InkToLocal(model, ink);
        double scale = model.Scale;
        double headR = 22.0 * scale, nodeR = 26.0 * scale, rot = 30.0 * scale * 0.5 + inflateDip;
        Point mid = new((leg.X + pen.X) * 0.5, (leg.Y + pen.Y) * 0.5);
        Vector roleDir = PerpUnit(pen - leg);
        // The handle sits beside the segment midpoint, offset along the perpendicular. At Scale 1
        // the offset is 22·0.95 + 10 = 30.9 DIP.
        double rDist = headR * 0.95 + 10.0 * scale;
        Point rotHandle = new(mid.X + roleDir.X * rDist, mid.Y + roleDir.Y * rDist);
        if (InSquare(lp, rotHandle.X, rotHandle.Y, rot)) { gesture = RulerManipGesture.ResizeRadius; return true; }
        if (RulerGeometry.Distance(lp, leg) <= nodeR + inflateDip) { gesture = RulerManipGesture.Move; return true; }
        Point sweepMid = Lerp(leg, pen, 0.46);
        // Half-width of the capsule around each part of the segment. At Scale 1 with no inflation
        // it is 22·1.4·0.5 = 15.4 DIP.
        double rotHit = headR * 1.4 * 0.5 + inflateDip;
        if (DistanceToSegment(lp, leg, sweepMid) <= rotHit) { gesture = RulerManipGesture.Rotate; return true; }
        double sketchHit = headR * 1.4 * 0.5 + inflateDip;
        if (DistanceToSegment(lp, sweepMid, pen) <= sketchHit) { gesture = RulerManipGesture.SweepDraw; return true; }
        return false;
    }

    private static bool TryResolveProtractor(ProtractorModel model, Point ink, double inflateDip, out RulerManipGesture gesture) {
        gesture = RulerManipGesture.Move;
        Point lp = ProtractorGeometry.InkToLocal(model, ink);
        double k = model.Scale;
        double t = 30.0 * k, half = t * 0.5, handle = t * 0.55 + inflateDip;
        // Ray handles are tested first, with radius 0.55·t + inflateDip + 8·Scale (24.5 DIP at
        // Scale 1 with no inflation). Ray1 is tested before Ray2, so coincident rays resolve to
        // DragRay1.
        if (RulerGeometry.Distance(lp, ProtractorGeometry.GetRayHandleLocal(model, model.Ray1AngleDeg)) <= handle + 8.0 * k) { gesture = RulerManipGesture.DragRay1; return true; }
        if (RulerGeometry.Distance(lp, ProtractorGeometry.GetRayHandleLocal(model, model.Ray2AngleDeg)) <= handle + 8.0 * k) { gesture = RulerManipGesture.DragRay2; return true; }
        Point rc = ProtractorGeometry.GetToolbarButtonCenterLocal(model, ProtractorGeometry.ToolbarButtonKind.Rotate);
        if (InSquare(lp, rc.X, rc.Y, half + inflateDip)) { gesture = RulerManipGesture.Rotate; return true; }
        Point sc = ProtractorGeometry.GetToolbarButtonCenterLocal(model, ProtractorGeometry.ToolbarButtonKind.Stretch);
        if (InSquare(lp, sc.X, sc.Y, half + inflateDip)) { gesture = RulerManipGesture.ResizeRadius; return true; }
        // The centre-move test takes the ink point, while the body test takes the local point.
        if (ProtractorGeometry.IsPointOnCenterMoveHit(model, ink) || IsPointOnSemicircleBodyForMove(model, lp)) {
            gesture = RulerManipGesture.Move; return true;
        }
        return false;
    }

    /// <summary>
    /// The movable body is the upper half-disc, local Y ≤ 0, of display radius around the local
    /// origin. The diameter line itself counts, and a radius under 0.001 means there is no body.
    /// </summary>
    private static bool IsPointOnSemicircleBodyForMove(ProtractorModel model, Point local) {
        double r = model.DisplayRadiusDip;
        if (r < 0.001) { return false; }
        if (local.Y > 0) { return false; }
        Point c = new(0, 0);
        double d = RulerGeometry.Distance(local, c);
        return d <= r;
    }

    /// <summary>
    /// Axis-aligned box in the local frame, with inclusive edges.
    /// </summary>
    private static bool InSquare(Point local, double cx, double cy, double half)
        => Math.Abs(local.X - cx) <= half && Math.Abs(local.Y - cy) <= half;

    private static Point Lerp(Point a, Point b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Rotates v by 90°, normalises it and flips the sign so the result has non-positive Y. For
    /// example, v = (10, 0) gives (0, 1), which flips to (0, −1). A near-zero vector returns (0,
    /// −1) directly.
    /// </summary>
    private static Vector PerpUnit(Vector v) {
        double len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        if (len < 1e-6) { return new Vector(0, -1); }
        var n = new Vector(-v.Y / len, v.X / len);
        return n.Y <= 0 ? n : -n;
    }

    private static double DistanceToSegment(Point p, Point a, Point b) {
        // Projects with an unlimited distance cap, discards the returned flag and uses the
        // reported distance.
        _ = RulerGeometry.TryProjectToSegment(p, a, b, double.MaxValue, out _, out double d);
        return d;
    }
}
