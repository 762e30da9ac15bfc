/*
 * Builds the shapes and colours for drawing a compass: two legs from a hinge to a pivot tip and a
 * pencil tip, a crossbar between them, a hinge circle, and a neck and knob above the hinge. Sizes
 * scale from two inputs: the leg thickness, or the hinge radius for the parts at the hinge.
 * BuildLegsWithCrossbar joins the legs, crossbar and hinge circle into one outline. Tips, neck and
 * knob are built separately. Brushes and built geometries are frozen before they are stored or
 * returned, so they cannot be changed afterwards.
 */
using System.Windows;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace CalmeFen.Ruler;

internal static class CompassChromeVisual
{
    public const double OutlineThicknessDip = 2.0;
    /// <summary>
    /// These knob and neck factors are multiples of hingeR, and KnobTopY repeats the same sum, so
    /// changing one here shifts BuildTopKnob, BuildNeck and KnobTopY together.
    /// </summary>
    public const double KnobHeightFactor = 0.85;
    public const double KnobWidthFactor = 0.42;
    public const double NeckHeightFactor = 0.28;
    public const double NeckWidthFactor = 0.55;
    /// <summary>
    /// This is the fraction of each leg's hinge-to-tip length where the crossbar meets it.
    /// </summary>
    public const double CrossbarAlongLeg = 0.46;
    public const double PivotLegHitThicknessFactor = 1.25;
    public const double PencilLegHitThicknessFactor = 1.40;

    /// <summary>
    /// Alpha is out of 255, so 204 is about 80% opacity and 153 (OutlineBrush) is about 60%.
    /// </summary>
    public static readonly WpfBrush BodyFill = Freeze(new SolidColorBrush(WpfColor.FromArgb(204, 232, 232, 232)));
    public static readonly WpfBrush AccentFill = Freeze(new SolidColorBrush(WpfColor.FromArgb(204, 176, 176, 176)));
    public static readonly WpfBrush OutlineBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(153, 136, 136, 136)));
    public static readonly WpfBrush MetalTipBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(204, 160, 160, 160)));
    public static readonly WpfBrush PencilTipBrush = Freeze(new SolidColorBrush(WpfColor.FromArgb(221, 43, 43, 43)));
    public static readonly WpfBrush AccentMeasureBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x1E, 0x88, 0xE5)));
    public static readonly WpfBrush WhiteHandleBrush = Freeze(WpfBrushes.White);
    public static readonly WpfBrush HandleIconBrush = Freeze(new SolidColorBrush(WpfColor.FromRgb(0x55, 0x55, 0x55)));

    public static Geometry BuildLeg(WpfPoint hinge, WpfPoint tip, double thickness)
    {
        var axis = tip - hinge;
        var length = axis.Length;
        // A leg of zero length has no direction, so this returns early rather than divide by a
        // near-zero length below.
        if (length < 1e-6)
            return Geometry.Empty;

        axis /= length;
        // The axis turned a quarter turn gives the sideways direction used to widen the leg.
        var normal = new Vector(-axis.Y, axis.X);
        // The quad is trimmed by 0.55 × thickness at both ends, so it starts clear of the hinge
        // and stops short of the tip.
        var neckLength = thickness * NeckWidthFactor;
        var neckStart = hinge + axis * neckLength;
        var neckEnd = tip - axis * neckLength;
        // The leg tapers from a half-width of 0.48 × thickness at the hinge end to 0.22 ×
        // thickness at the tip end. With thickness 10 it is 9.6 wide near the hinge and 4.4 wide
        // near the tip.
        var neckHalf = thickness * 0.48;
        var shoulderHalf = thickness * 0.22;

        return ClosedQuad(
            neckStart + normal * neckHalf,
            neckStart - normal * neckHalf,
            neckEnd - normal * shoulderHalf,
            neckEnd + normal * shoulderHalf);
    }

    public static Geometry BuildTip(WpfPoint hinge, WpfPoint tip, double thickness)
    {
        var axis = tip - hinge;
        var length = axis.Length;
        if (length < 1e-6)
            return Geometry.Empty;

        axis /= length;
        var normal = new Vector(-axis.Y, axis.X);
        // The triangle's base has the same half-width as the leg's narrow end. It sits 0.7 ×
        // thickness back from the tip, behind the leg's end at 0.55 × thickness, so tip and leg
        // overlap with no gap.
        var shoulder = tip - axis * (thickness * 0.7);
        var halfWidth = thickness * 0.22;
        return ClosedTriangle(tip, shoulder + normal * halfWidth, shoulder - normal * halfWidth);
    }

    public static Geometry BuildCrossbar(WpfPoint hinge, WpfPoint pivot, WpfPoint pencil, double thickness)
    {
        var pivotCross = Lerp(hinge, pivot, CrossbarAlongLeg);
        var pencilCross = Lerp(hinge, pencil, CrossbarAlongLeg);
        var axis = pencilCross - pivotCross;
        if (axis.Length < 1e-6)
            return Geometry.Empty;

        axis.Normalize();
        var normal = new Vector(-axis.Y, axis.X);
        var halfWidth = thickness * 0.15;
        var overhang = thickness * 0.45;
        var pivotCap = pivotCross - axis * overhang;
        var pencilCap = pencilCross + axis * overhang;

        // The Nonzero fill rule lets the overlapping bar and end circles fill as one solid shape.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(ClosedQuad(
            pivotCap + normal * halfWidth,
            pivotCap - normal * halfWidth,
            pencilCap - normal * halfWidth,
            pencilCap + normal * halfWidth));
        group.Children.Add(new EllipseGeometry(pivotCap, halfWidth, halfWidth));
        group.Children.Add(new EllipseGeometry(pencilCap, halfWidth, halfWidth));
        group.Freeze();
        return group;
    }

    public static Geometry BuildLegsWithCrossbar(
        WpfPoint hinge,
        WpfPoint pivot,
        WpfPoint pencil,
        double thickness,
        double hingeR)
    {
        var pivotLeg = BuildLeg(hinge, pivot, thickness);
        var pencilLeg = BuildLeg(hinge, pencil, thickness);
        var crossbar = BuildCrossbar(hinge, pivot, pencil, thickness);
        var hingeCircle = new EllipseGeometry(hinge, hingeR, hingeR);
        var combined = Geometry.Combine(pivotLeg, pencilLeg, GeometryCombineMode.Union, Transform.Identity);
        // A crossbar whose attach points coincide comes back as Geometry.Empty, so the union skips
        // it.
        if (!ReferenceEquals(crossbar, Geometry.Empty))
            combined = Geometry.Combine(combined, crossbar, GeometryCombineMode.Union, Transform.Identity);
        combined = Geometry.Combine(combined, hingeCircle, GeometryCombineMode.Union, Transform.Identity);
        combined.Freeze();
        return combined;
    }

    public static Geometry BuildTopKnob(WpfPoint hinge, double hingeR)
    {
        var knobWidth = hingeR * KnobWidthFactor;
        var knobHeight = hingeR * KnobHeightFactor;
        var neckHeight = hingeR * NeckHeightFactor;
        // Y grows downward. The knob sits above the hinge circle's top and above the neck. With
        // hingeR 20, the neck is 5.6 tall and the knob is 17 tall and 8.4 wide, spanning from
        // hinge.Y − 25.6 up to hinge.Y − 42.6.
        var knobBottom = hinge.Y - hingeR - neckHeight;
        var knobTop = knobBottom - knobHeight;
        var knobX = hinge.X - knobWidth * 0.5;
        var rect = new Rect(knobX, knobTop, knobWidth, knobHeight);
        var geo = new RectangleGeometry(rect, knobWidth * 0.2, knobWidth * 0.2);
        geo.Freeze();
        return geo;
    }

    public static Geometry BuildNeck(WpfPoint hinge, double hingeR)
    {
        var neckWidth = hingeR * NeckWidthFactor;
        var neckHeight = hingeR * NeckHeightFactor;
        var neckBottom = hinge.Y - hingeR;
        var neckTop = neckBottom - neckHeight;
        var neckX = hinge.X - neckWidth * 0.5;
        // The extra 1 DIP of height pushes the neck down into the hinge circle, so no seam shows
        // between them.
        var rect = new Rect(neckX, neckTop, neckWidth, neckHeight + 1);
        var geo = new RectangleGeometry(rect, neckWidth * 0.15, neckWidth * 0.15);
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// This gives the same value as knobTop in BuildTopKnob without building the geometry.
    /// </summary>
    public static double KnobTopY(WpfPoint hinge, double hingeR) =>
        hinge.Y - hingeR - hingeR * NeckHeightFactor - hingeR * KnobHeightFactor;

    /// <summary>
    /// At t = 0 this returns a and at t = 1 it returns b. The crossbar uses 0.46.
    /// </summary>
    private static WpfPoint Lerp(WpfPoint a, WpfPoint b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// The points must be given in order around the edge. Out-of-order points make a self-crossing
    /// figure.
    /// </summary>
    private static Geometry ClosedQuad(WpfPoint a, WpfPoint b, WpfPoint c, WpfPoint d)
    {
        var figure = new PathFigure
        {
            StartPoint = a,
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new LineSegment(b, isStroked: true));
        figure.Segments.Add(new LineSegment(c, isStroked: true));
        figure.Segments.Add(new LineSegment(d, isStroked: true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private static Geometry ClosedTriangle(WpfPoint a, WpfPoint b, WpfPoint c)
    {
        var figure = new PathFigure
        {
            StartPoint = a,
            IsClosed = true,
            IsFilled = true,
        };
        figure.Segments.Add(new LineSegment(b, isStroked: true));
        figure.Segments.Add(new LineSegment(c, isStroked: true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private static WpfBrush Freeze(WpfBrush b)
    {
        // Freeze throws on a brush that cannot be frozen, so such a brush is returned unchanged
        // instead.
        if (b.CanFreeze)
            b.Freeze();
        return b;
    }
}
