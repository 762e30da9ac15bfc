/*
 * Converts a straight ruler's pose (center, angle in degrees, display length and body height) into
 * ink-space points and tests points against its body and snap edge. Local X runs along the ruler
 * and local Y across it. GetSnapEdge and InkToLocal apply the forward and reverse of the same
 * rotation about CenterInk. The segment helpers (projection, distance along an edge, inward
 * normal, band test) take plain points, and RulerConstraintService also uses them for set squares.
 */
using System.Windows;

namespace CalmeFen.Ruler;

/// <summary>Ink-space geometry for a straight ruler.</summary>
internal static class RulerGeometry
{
    /// <summary>
    /// Left end of the center line, half the length back along the angle; e.g. center (500,300),
    /// length 400 and angle 0 give (300,300).
    /// </summary>
    public static Point GetLeftPivotInk(StraightRulerModel model)
    {
        var halfLen = -(model.DisplayLengthDip / 2);
        var angleRad = model.AngleDeg * Math.PI / 180;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        return new Point(
            model.CenterInk.X + cos * halfLen,
            model.CenterInk.Y + sin * halfLen);
    }

    /// <summary>
    /// Inverse of GetLeftPivotInk: (300,300) with angle 0 and length 400 returns (500,300).
    /// </summary>
    public static Point CenterFromLeftPivot(Point leftPivotInk, double angleDeg, double displayLengthDip)
    {
        var halfLen = displayLengthDip / 2;
        var angleRad = angleDeg * Math.PI / 180;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        return new Point(
            leftPivotInk.X + cos * halfLen,
            leftPivotInk.Y + sin * halfLen);
    }

    public static double MinLengthDip() => 397.952755906;

    public static double MaxLengthDip() => 1531.811023624;

    /// <summary>Projects endpoint motion onto the pre-rotation ruler axis.</summary>
    public static double DeltaAlongRulerAxis(Point startInk, Point currentInk, double angleDeg)
    {
        var delta = currentInk - startInk;
        var angleRad = angleDeg * Math.PI / 180;
        var cosA = Math.Cos(angleRad);
        var sinA = Math.Sin(angleRad);
        // Dot product with the unit axis (cos, sin), so motion across the ruler contributes
        // nothing; e.g. delta (3,4) at 90° gives 4.
        return delta.X * cosA + delta.Y * sinA;
    }

    /// <summary>Top edge of the display body (local -Y side) in ink space.</summary>
    public static (Point P0, Point P1) GetSnapEdge(StraightRulerModel model)
    {
        var halfLen = model.DisplayLengthDip / 2;
        var halfH = model.DisplayBodyHeightDip / 2;
        var angleRad = model.AngleDeg * Math.PI / 180;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);

        // Rotates a local offset by the ruler angle and adds the center.
        Point localToInk(double lx, double ly) =>
            new Point(
                model.CenterInk.X + cos * lx - sin * ly,
                model.CenterInk.Y + sin * lx + cos * ly);

        // Both endpoints sit at local Y = -halfH, so the edge spans the full length of one long
        // side.
        return (localToInk(-halfLen, -halfH), localToInk(halfLen, -halfH));
    }

    public static bool TryProjectToSegment(
        Point p,
        Point a,
        Point b,
        double thresholdDip,
        out Point projected,
        out double distanceDip)
    {
        var ab = new Vector(b.X - a.X, b.Y - a.Y);
        var lenSq = ab.X * ab.X + ab.Y * ab.Y;
        // A degenerate segment collapses to point a.
        if (lenSq < 1e-6)
        {
            projected = a;
            distanceDip = Distance(p, a);
            return distanceDip <= thresholdDip;
        }

        // t is the fractional position of p's foot along ab; clamping it to [0,1] makes points
        // beyond an end project onto that end.
        var t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / lenSq;
        t = Math.Clamp(t, 0, 1);
        projected = new Point(a.X + t * ab.X, a.Y + t * ab.Y);
        distanceDip = Distance(p, projected);
        return distanceDip <= thresholdDip;
    }

    public static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Arc length between two projections along the same edge segment.</summary>
    public static double DistanceAlongEdge(Point edgeStart, Point edgeEnd, Point startProj, Point endProj)
    {
        var dir = new Vector(edgeEnd.X - edgeStart.X, edgeEnd.Y - edgeStart.Y);
        var lenSq = dir.X * dir.X + dir.Y * dir.Y;
        if (lenSq < 1e-6)
        {
            return Distance(startProj, endProj);
        }

        // Both points are reduced to positions along the edge line, so a perpendicular offset they
        // share cancels; the result is unsigned.
        var t0 = ((startProj.X - edgeStart.X) * dir.X + (startProj.Y - edgeStart.Y) * dir.Y) / lenSq;
        var t1 = ((endProj.X - edgeStart.X) * dir.X + (endProj.Y - edgeStart.Y) * dir.Y) / lenSq;
        var lenVec = Math.Sqrt(lenSq);
        return Math.Abs(t1 - t0) * lenVec;
    }

    public static Point ProjectOntoEdgeSegment(Point edgeStart, Point edgeEnd, Point p)
    {
        // An infinite threshold makes the projection always succeed; only the point is kept.
        TryProjectToSegment(p, edgeStart, edgeEnd, double.MaxValue, out var projected, out _);
        return projected;
    }

    public static Point InkToLocal(StraightRulerModel model, Point ink)
    {
        // Rotating by the negative angle undoes GetSnapEdge's rotation, so the snap edge maps to
        // local Y = -halfH.
        var angleRad = -model.AngleDeg * Math.PI / 180;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        var dx = ink.X - model.CenterInk.X;
        var dy = ink.Y - model.CenterInk.Y;
        return new Point(cos * dx - sin * dy, sin * dx + cos * dy);
    }

    public static bool IsPointInsideRulerBody(Point ink, StraightRulerModel model)
    {
        var halfLen = model.DisplayLengthDip / 2;
        var halfH = model.DisplayBodyHeightDip / 2;
        var local = InkToLocal(model, ink);
        // All bounds are inclusive.
        return Math.Abs(local.X) <= halfLen && local.Y >= -halfH && local.Y <= halfH;
    }

    /// <summary>
    /// Band along the display body edge: <paramref name="aboveMarginDip"/> outside the snap line,
    /// <paramref name="belowMarginDip"/> inside (toward ruler center).
    /// </summary>
    public static bool IsInEdgeInkBand(
        Point ink,
        StraightRulerModel model,
        double aboveMarginDip,
        double belowMarginDip)
    {
        var (e0, e1) = GetSnapEdge(model);
        return IsInSegmentEdgeInkBand(ink, e0, e1, model.CenterInk, aboveMarginDip, belowMarginDip, clampAlongEdge: false);
    }

    /// <summary>
    /// Both margins equal EdgeInkBandAboveScaleDip times scale, so the band is symmetric about the
    /// edge.
    /// </summary>
    internal static (double Outer, double Inner) GetScaledEdgeInkBandMargins(double scale)
    {
        const double Base = RulerConstraintService.EdgeInkBandAboveScaleDip;
        var m = Base * scale;
        return (m, m);
    }

    /// <param name="clampAlongEdge">
    /// False for ruler tools so dry strokes that must pass under the body are not captured by the band.
    /// True for set squares (finite edge segments with hypotenuse / leg caps).
    /// </param>
    internal static bool IsInSegmentEdgeInkBand(
        Point ink,
        Point edgeStart,
        Point edgeEnd,
        Point inwardHintInk,
        double outsideMarginDip,
        double insideMarginDip,
        bool clampAlongEdge = true)
    {
        var ab = edgeEnd - edgeStart;
        var lenSq = ab.X * ab.X + ab.Y * ab.Y;
        if (lenSq < 1e-6)
        {
            return false;
        }

        // Unclamped position along the edge: with clampAlongEdge false, points past either end
        // fall outside the band, while with true they are measured from the nearest endpoint.
        var tRaw = ((ink.X - edgeStart.X) * ab.X + (ink.Y - edgeStart.Y) * ab.Y) / lenSq;
        if (!clampAlongEdge)
        {
            if (tRaw < 0 || tRaw > 1)
            {
                return false;
            }
        }

        var t = clampAlongEdge ? Math.Clamp(tRaw, 0, 1) : tRaw;
        var proj = new Point(edgeStart.X + t * ab.X, edgeStart.Y + t * ab.Y);
        var inward = GetEdgeInwardNormal(edgeStart, edgeEnd, inwardHintInk);
        // Positive values lie on the inward (hint) side of the edge, negative values outside it.
        var signedDist = (ink.X - proj.X) * inward.X + (ink.Y - proj.Y) * inward.Y;

        // Inclusive bounds with epsilon (floating-point at band boundary).
        const double perpEpsilon = 0.001;
        var corner = Math.Max(outsideMarginDip, insideMarginDip) + perpEpsilon;

        // Example with both margins 10: signedDist 7 passes the inside test, -9.9995 passes the
        // outside test, and 10.5 fails all three.
        if (signedDist >= -perpEpsilon && signedDist <= insideMarginDip + perpEpsilon)
        {
            return true;
        }

        if (signedDist <= perpEpsilon && -signedDist <= outsideMarginDip + perpEpsilon)
        {
            return true;
        }

        // Symmetric allowance using the wider of the two margins.
        if (Math.Abs(signedDist) <= corner)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the unit perpendicular that points from the edge midpoint toward the hint. A
    /// zero-length edge returns (0,-1), and a hint exactly on the edge line gets the (uy,-ux) side.
    /// </summary>
    internal static Vector GetEdgeInwardNormal(Point e0, Point e1, Point inwardHint)
    {
        var dir = e1 - e0;
        var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (len < 1e-6)
        {
            return new Vector(0, -1);
        }

        var ux = dir.X / len;
        var uy = dir.Y / len;
        var mid = new Point((e0.X + e1.X) * 0.5, (e0.Y + e1.Y) * 0.5);
        var toHint = inwardHint - mid;
        var n1 = new Vector(-uy, ux);
        var dot = n1.X * toHint.X + n1.Y * toHint.Y;
        if (dot > 0)
        {
            return n1;
        }

        return new Vector(uy, -ux);
    }
}
