/*
 * Lays out a two-legged compass in a local frame and maps between that frame and ink space by
 * rotating about the pivot tip (CenterInk) through PencilAngleDeg. HingeHeightDip and
 * GetLocalLayout fix the hinge and tip points. InkToLocal and CenterInkForVisualCenter then use
 * the same rotation in opposite directions, and IsPointOnChrome hit-tests the drawn parts in local
 * space. SampleArc and the angle helpers turn pivot-to-pencil angles into polylines and wrapped
 * deltas.
 */
using System.Windows;

namespace CalmeFen.Ruler;

internal static class CompassGeometry
{
    /// <summary>
    /// Height of the leg triangle: with tips r apart and legs of length L it is sqrt(L² − (r/2)²),
    /// floored at the scaled minimum. At scale 1 with the default radius, half ≈ 151.2 and L ≈
    /// 378.0, giving about 346.4.
    /// </summary>
    public static double HingeHeightDip(CompassModel model)
    {
        double radiusDip = model.DisplayRadiusDip;
        double legDip = model.DisplayLegLengthDip;
        // Isosceles: half-base = r/2, height follows from leg length.
        double half = radiusDip * 0.5;
        // Capping half just under the leg length keeps the square root's argument non-negative
        // when the radius exceeds twice the leg, so the height drops to the floor rather than
        // becoming NaN.
        double maxHalfAllowed = Math.Max(0, legDip - 0.001);
        if (half > maxHalfAllowed) half = maxHalfAllowed;
        double topH2 = legDip * legDip - half * half;
        double h = Math.Sqrt(Math.Max(0, topH2));
        return Math.Max(model.DisplayHingeHeightMinDip, h);
    }

    /// <summary>
    /// Both tips share y = hingeH and sit r apart, with the hinge centred above them at y = 0; y
    /// grows downward as in WPF.
    /// </summary>
    public static void GetLocalLayout(CompassModel model, out Point pivotLocal, out Point pencilLocal, out Point hingeLocal, out double hingeH)
    {
        double rDip = model.DisplayRadiusDip;
        hingeH = HingeHeightDip(model);
        pivotLocal = new Point(0, hingeH);
        pencilLocal = new Point(rDip, hingeH);
        hingeLocal = new Point(rDip * 0.5, 0);
    }

    public static Point InkToLocal(CompassModel model, Point ink)
    {
        // Undoes the pencil rotation: the offset from CenterInk is rotated by −angle, then shifted
        // so CenterInk lands on the local pivot point.
        double rad = -model.PencilAngleDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double dx = ink.X - model.CenterInk.X, dy = ink.Y - model.CenterInk.Y;
        GetLocalLayout(model, out Point pivotLocal, out _, out _, out _);
        return new Point(cos * dx - sin * dy + pivotLocal.X,
                         sin * dx + cos * dy + pivotLocal.Y);
    }

    /// <summary>
    /// Maps the desired ink-space center of the drawn chrome to
    /// the pivot-anchor point the rotation transform uses.
    /// </summary>
    public static Point CenterInkForVisualCenter(CompassModel model, Point visualCenterInk)
    {
        double rDip = model.DisplayRadiusDip;
        double hingeH = HingeHeightDip(model);
        // Flooring the scale keeps a zero or negative scale from collapsing the box.
        double s = Math.Max(model.Scale, 0.01);

        double legThickness = 26 * s;
        double hingeKnobR = 30 * s * 0.5;
        double pComboHalfWidth = 16 * s;
        double gap = 10 * s;

        // The box is measured relative to the pivot, hence −hingeH at the top. Its centre is
        // rotated by the pencil angle, and subtracting that from the wanted centre gives the pivot
        // position.
        double minXLocal = 0;
        double maxXLocal = rDip + hingeKnobR * 1.1;
        double minYLocal = -hingeH - legThickness - hingeKnobR * 2.3;
        double maxYLocal = pComboHalfWidth + gap;

        double centerX = (minXLocal + maxXLocal) * 0.5;
        double centerY = (minYLocal + maxYLocal) * 0.5;

        double rad = model.PencilAngleDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double rotatedCx = cos * centerX - sin * centerY;
        double rotatedCy = sin * centerX + cos * centerY;

        return new Point(
            visualCenterInk.X - rotatedCx,
            visualCenterInk.Y - rotatedCy);
    }

    /// <summary>
    /// Tests the hinge disc first, then each leg as a capsule around its segment, then the stem,
    /// top knob and side knob; the first match returns true.
    /// </summary>
    public static bool IsPointOnChrome(CompassModel model, Point ink)
    {
        GetLocalLayout(model, out Point pivotLocal, out Point pencilLocal, out Point hingeLocal, out _);
        Point p = InkToLocal(model, ink);
        double s = model.Scale;
        double legThickness = 22 * s;
        double legHalfW = legThickness * 1.25 * 0.5;
        double tipHalfW = legThickness * 1.4 * 0.5;
        double hingeKnobR = 26 * s + 10 * s;

        if (Distance(p, hingeLocal) <= hingeKnobR) return true;
        if (DistanceToSegment(p, hingeLocal, pivotLocal) <= legHalfW) return true;
        if (DistanceToSegment(p, hingeLocal, pencilLocal) <= tipHalfW) return true;

        // Stem between the hinge and the top knob.
        double hingeHeadSize = 26 * s;
        double knobTopY = CompassChromeVisual.KnobTopY(hingeLocal, hingeHeadSize);
        double stemW = hingeHeadSize * 0.42;
        // The stem runs from the knob top down to hingeHeadSize above the hinge centre.
        var stemRect = new Rect(hingeLocal.X - stemW * 0.5, knobTopY, stemW, hingeLocal.Y - hingeHeadSize - knobTopY);
        if (stemRect.Contains(p)) return true;

        // Top knob, 10px gap above the stem.
        double knobD = 30 * s;
        var topKnob = new Rect(hingeLocal.X - knobD * 0.5, knobTopY - knobD - 10 * s,
                               knobD, knobD);
        if (topKnob.Contains(p)) return true;

        // Knob beside the pencil leg.
        Point arcBcenter = Midpoint(hingeLocal, pencilLocal);
        // PerpUnit points upward on screen, so the side knob sits above the pencil leg's midpoint.
        Vector perp = PerpUnit(pencilLocal - hingeLocal);
        double sideOffset = legThickness * 0.95 + 10 * s;
        Point sideKnobCenter = new(arcBcenter.X + perp.X * sideOffset, arcBcenter.Y + perp.Y * sideOffset);
        var sideKnobRect = new Rect(sideKnobCenter.X - knobD * 0.5, sideKnobCenter.Y - knobD * 0.5, knobD, knobD);
        return sideKnobRect.Contains(p);
    }

    /// <summary>Samples an arc (possibly a full circle if |endDeg-startDeg| is ~360) as a polyline.</summary>
    public static List<Point> SampleArc(Point center, double radius, double startDeg, double endDeg, double maxStepDeg = 2.0, double maxStepDip = 4.0)
    {
        var pts = new List<Point>();
        double delta = endDeg - startDeg;
        // A zero sweep or a radius under half a DIP yields one point at startDeg.
        if (Math.Abs(delta) < 1e-6 || radius < 0.5)
        {
            double ar = startDeg * Math.PI / 180.0;
            pts.Add(new Point(center.X + Math.Cos(ar) * radius, center.Y + Math.Sin(ar) * radius));
            return pts;
        }

        // Clamping keeps the polyline from wrapping more than one full turn.
        if (delta > 360.0) delta = 360.0;
        if (delta < -360.0) delta = -360.0;
        endDeg = startDeg + delta;

        double arcLengthDip = Math.Abs(delta) * Math.PI / 180.0 * radius;
        // The finer of the two limits wins. For radius 100 and a 90° sweep, length gives
        // ceil(157.1/4) = 40 and angle gives 45, so 46 points result, with the first and last
        // exactly on the ends.
        int segByLen = Math.Max(1, (int)Math.Ceiling(arcLengthDip / maxStepDip));
        int segByAngle = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / maxStepDeg));
        int segments = Math.Max(segByLen, segByAngle);

        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            double a = (startDeg + delta * t) * Math.PI / 180.0;
            pts.Add(new Point(center.X + Math.Cos(a) * radius, center.Y + Math.Sin(a) * radius));
        }
        return pts;
    }

    public static double NormalizeAngleDeg(double angle)
    {
        // C# % keeps the dividend's sign, so both corrections are needed to land in (−180, 180];
        // −190 stays −190 after %, then becomes 170. Results within 1e-9 of zero snap to 0.
        double a = angle % 360.0;
        if (a > 180.0) a -= 360.0;
        if (a <= -180.0) a += 360.0;
        return Math.Abs(a) < 1e-9 ? 0 : a;
    }

    /// <summary>The signed shortest-arc delta from <paramref name="fromDeg"/> to <paramref name="toDeg"/>, in [-180, 180].</summary>
    public static double ShortestDeltaDeg(double fromDeg, double toDeg)
    {
        // From 170 to −170, d is −340 and one pass adds 360, giving 20.
        double d = toDeg - fromDeg;
        while (d > 180.0) d -= 360.0;
        while (d < -180.0) d += 360.0;
        return d;
    }

    /// <summary>
    /// Result is in (−180, 180]; with y downward, positive angles turn clockwise on screen,
    /// matching GetPencilTipInk.
    /// </summary>
    public static double AngleDegFromCenter(Point center, Point tip) =>
        Math.Atan2(tip.Y - center.Y, tip.X - center.X) * 180.0 / Math.PI;

    private static Point Midpoint(Point a, Point b) => new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    private static Vector PerpUnit(Vector v)
    {
        double len = v.Length;
        // A zero-length vector falls back to straight up.
        if (len < 1e-6) return new Vector(0, -1);
        var perp = new Vector(-v.Y / len, v.X / len);
        // Of the two perpendiculars, the one with non-positive Y, upward on screen, is kept.
        if (perp.Y > 0) perp = -perp;
        return perp;
    }

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = new Vector(b.X - a.X, b.Y - a.Y);
        double abLenSq = ab.X * ab.X + ab.Y * ab.Y;
        // A degenerate segment is treated as a point.
        if (abLenSq < 1e-6) return Distance(p, a);

        // t is p's projection onto ab as a fraction of its length; clamping to [0, 1] measures to
        // the nearer endpoint when the projection falls outside.
        double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / abLenSq;
        t = Math.Clamp(t, 0, 1);
        var proj = new Point(a.X + t * ab.X, a.Y + t * ab.Y);
        return Distance(p, proj);
    }
}
