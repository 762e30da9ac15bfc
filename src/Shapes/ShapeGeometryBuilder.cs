/*
 * Turns a drag from a start point to an end point into polylines for a chosen shape kind, and can
 * wrap them in a WPF Geometry for preview. BuildShapePaths is the entry point. Line and arrow
 * kinds keep the raw start and end, so their direction survives. Anchor-drag kinds are built in a
 * frame as if dragged down-right and then reflected. Other kinds fill the normalized bounding
 * rectangle, either from corners, arcs and Bézier curves or from fixed reference drawings and SVG
 * templates scaled into it. Straight edges get extra points every SampleStepDip units. Everything
 * is static and stateless, so calls need no order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Shapes;

internal static class ShapeGeometryBuilder
{
    /// <summary>
    /// Spacing of the extra points placed along straight edges, and the divisor for Bézier step
    /// counts.
    /// </summary>
    private const double SampleStepDip = 2.0;
    /// <summary>
    /// Threshold for IsLargeEnough; reaching it on either axis is enough.
    /// </summary>
    private const double MinShapeSizeDip = 4.0;

    /// <summary>
    /// Gives a non-negative rectangle whatever the drag direction, e.g. start (10,20), end (4,5)
    /// gives left 4, top 5, width 6, height 15.
    /// </summary>
    public static Rect NormalizeBounds(Point start, Point end)
    {
        double left = Math.Min(start.X, end.X);
        double top = Math.Min(start.Y, end.Y);
        double width = Math.Abs(end.X - start.X);
        double height = Math.Abs(end.Y - start.Y);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Uses OR, so a drag 10 wide and 0 high still passes, as a straight line should.
    /// </summary>
    public static bool IsLargeEnough(ShapeKind kind, Point start, Point end)
    {
        Rect bounds = NormalizeBounds(start, end);
        return bounds.Width >= MinShapeSizeDip || bounds.Height >= MinShapeSizeDip;
    }

    /// <summary>
    /// Kinds whose shape is not symmetric and should follow the drag direction; they go through
    /// AnchorDragFrame and mirroring.
    /// </summary>
    private static bool UsesAnchorDrag(ShapeKind kind)
    {
        return kind is ShapeKind.Sector or ShapeKind.Semicircle or ShapeKind.EquilateralTriangle
            or ShapeKind.RightTriangle or ShapeKind.Parallelogram or ShapeKind.Diamond
            or ShapeKind.Trapezoid or ShapeKind.RightTrapezoid or ShapeKind.Lightning
            or ShapeKind.Crescent;
    }

    /// <summary>
    /// Flags record which axes were dragged backwards, e.g. start (50,50), end (10,80) gives frame
    /// (10,50,40,30), mirrorX true, mirrorY false.
    /// </summary>
    private static (Rect frame, bool mirrorX, bool mirrorY) AnchorDragFrame(Point start, Point end)
    {
        Rect frame = NormalizeBounds(start, end);
        bool mirrorX = end.X < start.X;
        bool mirrorY = end.Y < start.Y;
        return (frame, mirrorX, mirrorY);
    }

    /// <summary>
    /// Returns separate strokes, each a list of points; empty when the drag spans under half a unit
    /// on both axes or the kind has no case.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Point>> BuildShapePaths(ShapeKind kind, Point start, Point end)
    {
        if (UsesAnchorDrag(kind))
            return BuildAnchorDragShapePaths(kind, start, end);

        Rect bounds = NormalizeBounds(start, end);
        if (bounds.Width < 0.5 && bounds.Height < 0.5)
            return Array.Empty<IReadOnlyList<Point>>();

        // Single-path kinds go through Single, which drops a path of fewer than two points;
        // multi-stroke kinds return their own lists.
        return kind switch
        {
            ShapeKind.Line => Single(SampleOpenLine(start, end)),
            ShapeKind.DashedLine => BuildDashedLine(start, end),
            ShapeKind.Arrow => BuildArrowPaths(start, end, false),
            ShapeKind.DoubleArrow => BuildArrowPaths(start, end, true),
            ShapeKind.Rectangle => Single(SampleClosedPolygon(RectangleCorners(bounds))),
            ShapeKind.RoundedRect => Single(SampleRoundedRect(bounds)),
            ShapeKind.Ellipse => Single(SampleEllipse(bounds)),
            ShapeKind.Pentagon => Single(SampleClosedPolygon(RegularPolygon(bounds, 5, -Math.PI / 2))),
            ShapeKind.Star => Single(SampleClosedPolygon(Star(bounds, 5))),
            ShapeKind.Heart => Single(SampleHeart(bounds)),
            ShapeKind.Flame => SampleFlame(bounds),
            ShapeKind.Sun => SampleSun(bounds),
            ShapeKind.Cloud => Single(SampleCloud(bounds)),
            ShapeKind.Medal => SampleMedal(bounds),
            _ => Array.Empty<IReadOnlyList<Point>>()
        };
    }

    /// <summary>
    /// Reflection goes through the frame centre, so mirrored shapes stay inside the frame.
    /// Corner-based kinds are mirrored before sampling, while the pac-man, lightning and crescent
    /// paths are mirrored after. Diamond skips mirroring because it is symmetric on both axes.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> BuildAnchorDragShapePaths(ShapeKind kind, Point start, Point end)
    {
        var (frame, mirrorX, mirrorY) = AnchorDragFrame(start, end);
        if (frame.Width < 0.5 && frame.Height < 0.5)
            return Array.Empty<IReadOnlyList<Point>>();

        // With this centre, x maps to 2·cx − x, which swaps the frame's left and right edges.
        var center = new Point(frame.Left + frame.Width / 2, frame.Top + frame.Height / 2);

        return kind switch
        {
            ShapeKind.Sector => Single(MirrorPath(SamplePacMan(frame), center, mirrorX, mirrorY)),
            ShapeKind.Semicircle => Single(SampleClosedPolygon(MirrorCorners(Semicircle(frame), center, mirrorX, mirrorY))),
            ShapeKind.EquilateralTriangle => Single(SampleClosedPolygon(MirrorCorners(EquilateralTriangle(frame), center, mirrorX, mirrorY))),
            ShapeKind.RightTriangle => Single(SampleClosedPolygon(MirrorCorners(RightTriangle(frame), center, mirrorX, mirrorY))),
            ShapeKind.Parallelogram => Single(SampleClosedPolygon(MirrorCorners(Parallelogram(frame), center, mirrorX, mirrorY))),
            ShapeKind.Diamond => Single(SampleClosedPolygon(Diamond(frame))),
            ShapeKind.Trapezoid => Single(SampleClosedPolygon(MirrorCorners(Trapezoid(frame), center, mirrorX, mirrorY))),
            ShapeKind.RightTrapezoid => Single(SampleClosedPolygon(MirrorCorners(RightTrapezoid(frame), center, mirrorX, mirrorY))),
            ShapeKind.Lightning => Single(MirrorPath(SampleLightning(frame), center, mirrorX, mirrorY)),
            ShapeKind.Crescent => Single(MirrorPath(SampleCrescent(frame), center, mirrorX, mirrorY)),
            _ => Array.Empty<IReadOnlyList<Point>>()
        };
    }

    /// <summary>
    /// Each path becomes its own PathFigure in its own PathGeometry inside one GeometryGroup; paths
    /// with fewer than two points are skipped.
    /// </summary>
    public static Geometry BuildPreviewGeometry(ShapeKind kind, Point start, Point end)
    {
        IReadOnlyList<IReadOnlyList<Point>> paths = BuildShapePaths(kind, start, end);
        if (paths.Count == 0)
            return Geometry.Empty;

        var group = new GeometryGroup();
        foreach (IReadOnlyList<Point> path in paths)
        {
            if (path.Count < 2)
                continue;

            // The first point starts the figure and the rest follow as one stroked polyline;
            // IsClosedPath decides whether WPF joins the ends.
            var figure = new PathFigure
            {
                StartPoint = path[0],
                IsClosed = IsClosedPath(kind, path)
            };

            if (path.Count > 1)
                figure.Segments.Add(new PolyLineSegment(path.Skip(1), true));

            group.Children.Add(new PathGeometry(new[] { figure }));
        }

        return group;
    }

    /// <summary>
    /// Line-like kinds stay open. For Sun and Medal, the point count decides closure per stroke:
    /// Sun needs 8 or more points, Medal more than 4. Every other kind is closed.
    /// </summary>
    private static bool IsClosedPath(ShapeKind kind, IReadOnlyList<Point> path)
    {
        if (kind is ShapeKind.Line or ShapeKind.DashedLine or ShapeKind.Arrow or ShapeKind.DoubleArrow)
            return false;
        if (kind == ShapeKind.Sun)
            return path.Count >= 8;
        if (kind == ShapeKind.Medal)
            return path.Count > 4;
        return IsClosedShape(kind);
    }

    /// <summary>
    /// Icons come from ShapeIconGeometry, not from sampling.
    /// </summary>
    public static Geometry BuildIconGeometry(ShapeKind kind)
        => ShapeIconGeometry.GetIcon(kind);

    private static bool IsClosedShape(ShapeKind kind)
        => kind is not (ShapeKind.Line or ShapeKind.DashedLine or ShapeKind.Arrow or ShapeKind.DoubleArrow);

    /// <summary>
    /// A path with fewer than two points cannot be drawn, so it turns into no strokes at all.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> Single(IReadOnlyList<Point> path)
        => path.Count < 2 ? Array.Empty<IReadOnlyList<Point>>() : new[] { path };

    /// <summary>
    /// Start, then points every SampleStepDip, then end, e.g. length 7 gives points at distances 0,
    /// 2, 4, 6 and 7.
    /// </summary>
    private static IReadOnlyList<Point> SampleOpenLine(Point start, Point end)
    {
        var pts = new List<Point> { start };
        SampleLineSegment(start, end, pts);
        pts.Add(end);
        return pts;
    }

    /// <summary>
    /// Dashes are 8 units long with 6-unit gaps, so a new dash starts every 14 units; each dash is
    /// its own stroke.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> BuildDashedLine(Point start, Point end)
    {
        double length = (end - start).Length;
        if (length < 0.5)
            return Array.Empty<IReadOnlyList<Point>>();

        const double dashLen = 8;
        const double gapLen = 6;
        Vector dir = end - start;
        // Safe to normalize because lengths under 0.5 returned above.
        dir.Normalize();

        var subPaths = new List<IReadOnlyList<Point>>();
        // The last dash is clipped to the line end, e.g. length 30 gives dashes 0–8, 14–22 and
        // 28–30.
        for (double t = 0; t < length; t += dashLen + gapLen)
        {
            double segLen = Math.Min(dashLen, length - t);
            Point a = start + dir * t;
            Point b = start + dir * (t + segLen);
            subPaths.Add(SampleOpenLine(a, b));
        }

        return subPaths;
    }

    /// <summary>
    /// Shaft plus a head at the end; the double form adds a head pointing back at start.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> BuildArrowPaths(Point start, Point end, bool doubleHead)
    {
        var paths = new List<IReadOnlyList<Point>> { SampleOpenLine(start, end), BuildArrowHeadPath(start, end) };
        if (doubleHead)
            paths.Add(BuildArrowHeadPath(end, start));

        return paths;
    }

    /// <summary>
    /// Builds an open V: left wing, tip, right wing. A zero-length arrow gives an empty list, which
    /// the preview skips.
    /// </summary>
    private static IReadOnlyList<Point> BuildArrowHeadPath(Point from, Point to)
    {
        Vector dir = to - from;
        double length = dir.Length;
        if (length < 0.5)
            return Array.Empty<Point>();

        dir.Normalize();
        // Perpendicular to the shaft, used to spread the wings sideways.
        Vector normal = new Vector(-dir.Y, dir.X);
        // Head length is capped at 16 and at a quarter of the arrow, e.g. length 40 gives 10,
        // length 100 gives 16; each wing reaches 0.45 of that sideways.
        double headLen = Math.Min(16, length * 0.25);
        Point tip = to;
        Point left = tip - dir * headLen + normal * headLen * 0.45;
        Point right = tip - dir * headLen - normal * headLen * 0.45;

        var pts = new List<Point> { left };
        SampleLineSegment(left, tip, pts);
        pts.Add(tip);
        SampleLineSegment(tip, right, pts);
        pts.Add(right);
        return pts;
    }

    /// <summary>
    /// The first corner is repeated, so the list ends where it starts.
    /// </summary>
    private static Point[] RectangleCorners(Rect r)
        => new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft, r.TopLeft };

    /// <summary>
    /// Walks the outline clockwise on screen: top edge, then alternates arcs and edges around the
    /// four corners. A rectangle whose shorter side is under 1 has no room for rounding and gets
    /// square corners.
    /// </summary>
    private static IReadOnlyList<Point> SampleRoundedRect(Rect r)
    {
        double maxRadius = Math.Min(r.Width, r.Height) / 2;
        if (maxRadius < 0.5)
            return SampleClosedPolygon(RectangleCorners(r));

        // Radius is 20% of the shorter side, at least min(2, half the shorter side) and at most
        // half of it, e.g. 100×40 gives clamp(8, 2, 20) = 8.
        double radius = Math.Clamp(Math.Min(r.Width, r.Height) * 0.2, Math.Min(2, maxRadius), maxRadius);
        radius = Math.Min(radius, r.Width / 2);
        radius = Math.Min(radius, r.Height / 2);
        if (radius < 0.5)
            return SampleClosedPolygon(RectangleCorners(r));

        var pts = new List<Point>();
        Point tl = new Point(r.Left + radius, r.Top);
        Point tr = new Point(r.Right - radius, r.Top);
        Point bl = new Point(r.Left + radius, r.Bottom);

        pts.Add(tl);
        SampleLineSegment(tl, tr, pts);
        pts.Add(tr);
        // Top-right corner, from angle −π/2 (top) to 0 (right); because screen y grows downward,
        // increasing angle runs clockwise.
        SampleCircularArc(pts, r.Right - radius, r.Top + radius, radius, -Math.PI / 2, 0);
        // pts[^1] is where the previous arc ended, so each edge continues from the actual last
        // sample.
        SampleLineSegment(pts[^1], new Point(r.Right, r.Bottom - radius), pts);
        pts.Add(new Point(r.Right, r.Bottom - radius));
        SampleCircularArc(pts, r.Right - radius, r.Bottom - radius, radius, 0, Math.PI / 2);
        SampleLineSegment(pts[^1], bl, pts);
        pts.Add(bl);
        SampleCircularArc(pts, r.Left + radius, r.Bottom - radius, radius, Math.PI / 2, Math.PI);
        SampleLineSegment(pts[^1], new Point(r.Left, r.Top + radius), pts);
        pts.Add(new Point(r.Left, r.Top + radius));
        SampleCircularArc(pts, r.Left + radius, r.Top + radius, radius, Math.PI, Math.PI * 1.5);

        // The last arc already ends at tl; this only adds a join if rounding left a gap over 0.01.
        if ((pts[0] - pts[^1]).Length > 0.01)
        {
            SampleLineSegment(pts[^1], pts[0], pts);
            pts.Add(pts[0]);
        }

        return pts;
    }

    /// <summary>
    /// Appends points after the start angle up to and including the end angle; a zero or negative
    /// sweep adds nothing.
    /// </summary>
    private static void SampleCircularArc(List<Point> pts, double cx, double cy, double radius, double startAngle, double endAngle)
    {
        double sweep = endAngle - startAngle;
        if (sweep <= 0)
            return;

        // About one point per unit of arc length, at least 3, e.g. radius 8 and sweep π/2 give
        // ceil(12.57) = 13 steps.
        int steps = Math.Max(3, (int)Math.Ceiling(radius * sweep / 1.0));
        for (int i = 1; i <= steps; i++)
        {
            double t = startAngle + sweep * i / steps;
            pts.Add(new Point(cx + radius * Math.Cos(t), cy + radius * Math.Sin(t)));
        }
    }

    /// <summary>
    /// Like SampleCircularArc but with two radii, and the sweep may be negative; the start point is
    /// not appended.
    /// </summary>
    private static void SampleEllipticalArc(List<Point> pts, double cx, double cy, double rx, double ry,
        double startAngle, double sweepAngle, double lengthScale = 1.0)
    {
        if (Math.Abs(sweepAngle) < 1e-6)
            return;

        // Approximates arc length as the mean radius times the sweep, e.g. rx 10, ry 6, sweep π
        // gives 8π ≈ 25.1.
        double arcLength = Math.PI * (rx + ry) * Math.Abs(sweepAngle) / (2 * Math.PI);
        // lengthScale raises the count when points are later scaled up from small reference units,
        // as the crescent does.
        int steps = Math.Max(8, (int)Math.Ceiling(arcLength * lengthScale / 1.0));
        for (int i = 1; i <= steps; i++)
        {
            double t = startAngle + sweepAngle * i / steps;
            pts.Add(new Point(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t)));
        }
    }

    /// <summary>
    /// Cubic Bézier in Bernstein form, excluding p0. The step count comes from the straight
    /// distance p0–p3, not the curve length, with at least 4 steps.
    /// </summary>
    private static void SampleBezierSegment(List<Point> pts, Point p0, Point p1, Point p2, Point p3, double lengthScale = 1.0)
    {
        double controlLength = (p0 - p3).Length;
        int steps = Math.Max(4, (int)Math.Ceiling(controlLength * lengthScale / SampleStepDip));
        for (int i = 1; i <= steps; i++)
        {
            double t = i / (double)steps;
            double u = 1 - t;
            pts.Add(new Point(
                u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y));
        }
    }

    /// <summary>
    /// Starts at the rightmost point, and the inclusive loop ends at angle 2π, so the last point
    /// repeats the first and the ring closes.
    /// </summary>
    private static IReadOnlyList<Point> SampleEllipse(Rect r)
    {
        double cx = r.Left + r.Width / 2;
        double cy = r.Top + r.Height / 2;
        double rx = Math.Max(r.Width / 2, 0.5);
        double ry = Math.Max(r.Height / 2, 0.5);
        // Roughly half the circumference π(rx+ry), so points sit about 2 units apart, with at
        // least 24, e.g. 100×60 gives π·80/2 ≈ 125 steps.
        int steps = Math.Max(24, (int)(Math.PI * (rx + ry) / 2));
        var pts = new List<Point>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            double t = i * 2 * Math.PI / steps;
            pts.Add(new Point(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t)));
        }

        return pts;
    }

    /// <summary>
    /// Three-quarter ellipse with the lower-right quarter cut out: arc from top to right, straight
    /// into the centre, out to the bottom, then a half arc through the left back to the top.
    /// </summary>
    private static IReadOnlyList<Point> SamplePacMan(Rect r)
    {
        double cx = r.Left + r.Width / 2;
        double cy = r.Top + r.Height / 2;
        double rx = Math.Max(r.Width / 2, 0.5);
        double ry = Math.Max(r.Height / 2, 0.5);
        var center = new Point(cx, cy);
        var bottom = new Point(cx, cy + ry);

        var pts = new List<Point> { new(cx, cy - ry) };
        // 12→3 点顺时针弧
        SampleEllipticalArc(pts, cx, cy, rx, ry, -Math.PI / 2, Math.PI / 2);
        SampleLineSegment(pts[^1], center, pts);
        pts.Add(center);
        SampleLineSegment(center, bottom, pts);
        pts.Add(bottom);
        // Sweep π from π/2 ends at 3π/2, the top point where the path began.
        SampleEllipticalArc(pts, cx, cy, rx, ry, Math.PI / 2, Math.PI);

        if ((pts[0] - pts[^1]).Length > 0.01)
        {
            SampleLineSegment(pts[^1], pts[0], pts);
            pts.Add(pts[0]);
        }

        return pts;
    }

    /// <summary>
    /// Half ellipse resting on the bottom edge, centred at its middle, with ry the full frame
    /// height. The arc runs from angle π (bottom-left) through 3π/2 (top, since y points down) to
    /// bottom-right. The corner points it returns are then resampled by SampleClosedPolygon, which
    /// fills in the flat base.
    /// </summary>
    private static Point[] Semicircle(Rect r)
    {
        double cx = r.Left + r.Width / 2;
        double rx = Math.Max(r.Width / 2, 0.5);
        double ry = Math.Max(r.Height, 0.5);
        var pts = new List<Point>();
        // Named center, but this is the bottom-left corner, which equals the arc's first point
        // when the width is at least 1.
        var center = new Point(r.Left, r.Bottom);
        pts.Add(center);
        SampleEllipticalArc(pts, cx, r.Bottom, rx, ry, Math.PI, Math.PI);
        pts.Add(new Point(r.Right, r.Bottom));
        pts.Add(center);
        return pts.ToArray();
    }

    /// <summary>
    /// Drawn on a 24-unit reference grid whose box (2.5, 2.5, 19, 19) is stretched onto r: a disc
    /// of radius 4.5 at (12,12), and eight triangular rays.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> SampleSun(Rect r)
    {
        var paths = new List<IReadOnlyList<Point>>();
        paths.Add(MapRefPath(r, 2.5, 2.5, 19, 19, SampleEllipse(new Rect(7.5, 7.5, 9, 9))));
        for (int i = 0; i < 8; i++)
        {
            // Rays are 45° apart starting straight up; each has its tip at radius 9.5, which is
            // the box edge, and its base corners at radius 6.2, 18° either side.
            double t = i * Math.PI / 4 - Math.PI / 2;
            var outer = new Point(12 + Math.Cos(t) * 9.5, 12 + Math.Sin(t) * 9.5);
            var inner1 = new Point(12 + Math.Cos(t - Math.PI / 10) * 6.2, 12 + Math.Sin(t - Math.PI / 10) * 6.2);
            var inner2 = new Point(12 + Math.Cos(t + Math.PI / 10) * 6.2, 12 + Math.Sin(t + Math.PI / 10) * 6.2);
            paths.Add(MapRefPath(r, 2.5, 2.5, 19, 19,
                SampleClosedPolygon(new[] { inner1, outer, inner2, inner1 })));
        }

        return paths;
    }

    /// <summary>
    /// Reference area is x 3.5–20.5 and y 3.5–21.5, stretched onto r. Four cubic Béziers run from
    /// topCenter, which sits at the area's bottom edge on screen, up the left lobe to (3.5, 9.5),
    /// into the notch at (12, 6.5), over the right lobe and back down.
    /// </summary>
    private static IReadOnlyList<Point> SampleHeart(Rect r)
    {
        double left = r.Left;
        double top = r.Top;
        double w = r.Width;
        double h = r.Height;
        Point P(double x, double y) => new(
            left + (x - 3.5) / 17 * w,
            top + (y - 3.5) / 18 * h);

        Point topCenter = P(12, 21.5);
        var pts = new List<Point> { topCenter };
        SampleBezierSegment(pts, topCenter, P(6, 17.5), P(3.5, 13), P(3.5, 9.5));
        SampleBezierSegment(pts, pts[^1], P(3.5, 6), P(7, 3.5), P(12, 6.5));
        SampleBezierSegment(pts, pts[^1], P(17, 3.5), P(20.5, 6), P(20.5, 9.5));
        SampleBezierSegment(pts, pts[^1], P(20.5, 13), P(18, 17.5), topCenter);

        if ((pts[0] - pts[^1]).Length > 0.01)
            pts.Add(pts[0]);

        return pts;
    }

    /// <summary>
    /// Flame parts from fire.svg are mapped together so they keep their relative placement and
    /// aspect ratio.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> SampleFlame(Rect r)
        => SampleMultipleFromRefGeometries(BuildFlameRefGeometries(), r);

    private static IReadOnlyList<Geometry> BuildFlameRefGeometries()
        => ShapeSvgTemplate.LoadRefPathGeometries("fire.svg");

    /// <summary>
    /// In reference units, a circle of radius 7.56 and one 0.82 times that size, 3.96 further
    /// right, cross at top and bottom. The outline follows the big circle's left side down, then
    /// the small circle's left side back up, leaving a crescent that opens to the right. The result
    /// is stretched from its own bounding box onto r.
    /// </summary>
    private static IReadOnlyList<Point> SampleCrescent(Rect r)
    {
        const double outerR = 7.56;
        const double innerR = outerR * 0.82;
        double outerCx = 10.2;
        double innerCx = 14.16;

        // The second, wider centre pair is a fallback; if neither pair crosses, the result is
        // empty.
        if (!TryGetCircleIntersections(outerCx, 12, outerR, innerCx, 12, innerR,
                out Point top, out Point bottom))
        {
            outerCx = 8.4;
            innerCx = 15.6;
            if (!TryGetCircleIntersections(outerCx, 12, outerR, innerCx, 12, innerR,
                    out top, out bottom))
            {
                return Array.Empty<Point>();
            }
        }

        var pts = new List<Point> { top };
        // Reference units span about 18, so a shape 180 wide multiplies sample counts by 10; it
        // never drops below 1.
        double lengthScale = Math.Max(Math.Max(r.Width, r.Height) / 18, 1);
        SampleArcThrough(pts, outerCx, 12, outerR, Math.PI, top, bottom, lengthScale);
        SampleArcThrough(pts, innerCx, 12, innerR, Math.PI, bottom, top, lengthScale);

        if ((pts[0] - pts[^1]).Length > 0.01)
        {
            SampleLineSegment(pts[^1], pts[0], pts);
            pts.Add(pts[0]);
        }

        var bounds = GetPathBounds(pts);
        return MapRefPath(r, bounds.l, bounds.t, bounds.w, bounds.h, pts);
    }

    /// <summary>
    /// Needs at least one point. Width and height are floored at 1e-6 so MapRefPath never divides
    /// by zero.
    /// </summary>
    private static (double l, double t, double w, double h) GetPathBounds(IReadOnlyList<Point> path)
    {
        double minX = path[0].X, maxX = path[0].X;
        double minY = path[0].Y, maxY = path[0].Y;
        for (int i = 1; i < path.Count; i++)
        {
            minX = Math.Min(minX, path[i].X);
            maxX = Math.Max(maxX, path[i].X);
            minY = Math.Min(minY, path[i].Y);
            maxY = Math.Max(maxY, path[i].Y);
        }

        return (minX, minY, Math.Max(maxX - minX, 1e-6), Math.Max(maxY - minY, 1e-6));
    }

    /// <summary>
    /// Stretches each axis on its own, e.g. the box (2.5, 2.5, 19, 19) onto (0, 0, 190, 95) sends
    /// (12,12) to (95, 47.5).
    /// </summary>
    private static IReadOnlyList<Point> MapRefPath(Rect r, double refLeft, double refTop, double refW, double refH,
        IReadOnlyList<Point> path)
    {
        if (path.Count == 0)
            return path;

        var mapped = new Point[path.Count];
        for (int i = 0; i < path.Count; i++)
        {
            mapped[i] = new Point(
                r.Left + (path[i].X - refLeft) / refW * r.Width,
                r.Top + (path[i].Y - refTop) / refH * r.Height);
        }

        return mapped;
    }

    /// <summary>
    /// Of the two ways round the circle from start to end, keeps the one whose midpoint is closer
    /// in angle to viaAngle. Angle differences are wrapped with Atan2(sin, cos) so they compare
    /// within ±π.
    /// </summary>
    private static void SampleArcThrough(List<Point> pts, double cx, double cy, double r,
        double viaAngle, Point start, Point end, double lengthScale = 1.0)
    {
        double startAngle = Math.Atan2(start.Y - cy, start.X - cx);
        double endAngle = Math.Atan2(end.Y - cy, end.X - cx);
        double sweepCcw = NormalizeSweep(endAngle - startAngle);
        // Complementary sweep: opposite direction, same end angle, e.g. +π/2 becomes −3π/2.
        double sweepCw = sweepCcw > 0 ? sweepCcw - 2 * Math.PI : sweepCcw + 2 * Math.PI;

        double midCcw = startAngle + sweepCcw * 0.5;
        double midCw = startAngle + sweepCw * 0.5;
        double diffCcw = Math.Abs(Math.Atan2(Math.Sin(midCcw - viaAngle), Math.Cos(midCcw - viaAngle)));
        double diffCw = Math.Abs(Math.Atan2(Math.Sin(midCw - viaAngle), Math.Cos(midCw - viaAngle)));
        double sweep = diffCcw < diffCw ? sweepCcw : sweepCw;

        SampleEllipticalArc(pts, cx, cy, r, r, startAngle, sweep, lengthScale);
    }

    /// <summary>
    /// Brings a sweep into (−π, π], e.g. 3π/2 becomes −π/2.
    /// </summary>
    private static double NormalizeSweep(double sweep)
    {
        while (sweep <= -Math.PI)
            sweep += 2 * Math.PI;
        while (sweep > Math.PI)
            sweep -= 2 * Math.PI;
        return sweep;
    }

    /// <summary>
    /// The crescent icon reuses the sampled outline; cloud and flame icons map the SVG geometry
    /// itself, keeping the aspect ratio.
    /// </summary>
    internal static Geometry BuildCrescentIconGeometry(Rect r)
        => PathGeometryFromSampledPoints(SampleCrescent(r));

    internal static Geometry BuildCloudIconGeometry(Rect r)
        => ShapeSvgTemplate.MapToRect(BuildCloudRefGeometry(), r, preserveAspectRatio: true);

    internal static Geometry BuildFlameIconGeometry(Rect r)
        => ShapeSvgTemplate.MapGeometriesToRect(BuildFlameRefGeometries(), r, preserveAspectRatio: true);

    /// <summary>
    /// Builds one closed figure from sampled points; fewer than two points give Geometry.Empty.
    /// </summary>
    private static Geometry PathGeometryFromSampledPoints(IReadOnlyList<Point> pts)
    {
        if (pts.Count < 2)
            return Geometry.Empty;

        var figure = new PathFigure { StartPoint = pts[0], IsClosed = true };
        if (pts.Count > 1)
            figure.Segments.Add(new PolyLineSegment(pts.Skip(1), true));

        return new PathGeometry(new[] { figure });
    }

    /// <summary>
    /// Fails when the centres coincide, the circles are too far apart, or one lies wholly inside
    /// the other. E.g. radius 5 at (0,0) and radius 5 at (6,0) give a = 3 and h = 4, so the points
    /// are (3,4) and (3,−4), and top is (3,−4).
    /// </summary>
    internal static bool TryGetCircleIntersections(
        double ox, double oy, double outerR,
        double ix, double iy, double innerR,
        out Point top, out Point bottom)
    {
        top = bottom = default;

        double dx = ix - ox;
        double dy = iy - oy;
        double d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-6 || d > outerR + innerR || d < Math.Abs(outerR - innerR))
            return false;

        // a is the distance from the first centre along the centre line to the chord's midpoint
        // (mx, my); h is half the chord length.
        double a = (outerR * outerR - innerR * innerR + d * d) / (2 * d);
        double hSq = outerR * outerR - a * a;
        // Rounding near tangency can push this slightly negative; clamping gives one touching
        // point, returned twice.
        if (hSq < 0)
            hSq = 0;

        double h = Math.Sqrt(hSq);
        double mx = ox + a * dx / d;
        double my = oy + a * dy / d;
        double rx = -dy * h / d;
        double ry = dx * h / d;

        var p1 = new Point(mx + rx, my + ry);
        var p2 = new Point(mx - rx, my - ry);

        // Top is the point with the smaller Y, the upper one on screen.
        if (p1.Y <= p2.Y)
        {
            top = p1;
            bottom = p2;
        }
        else
        {
            top = p2;
            bottom = p1;
        }

        return true;
    }

    /// <summary>
    /// Wraps end − start into (−π, π] and returns that short sweep if any of its 37 evenly spaced
    /// angles lies within 0.2 rad of via; otherwise it returns the long way round.
    /// </summary>
    internal static double SweepPassingThrough(double start, double end, double via)
    {
        bool ContainsVia(double s, double sweepAngle, double v)
        {
            for (int i = 0; i <= 36; i++)
            {
                double t = s + sweepAngle * i / 36.0;
                if (Math.Abs(Math.Atan2(Math.Sin(t - v), Math.Cos(t - v))) < 0.2)
                    return true;
            }

            return false;
        }

        double sweep = end - start;
        while (sweep <= -Math.PI)
            sweep += 2 * Math.PI;
        while (sweep > Math.PI)
            sweep -= 2 * Math.PI;

        double other = sweep > 0 ? sweep - 2 * Math.PI : sweep + 2 * Math.PI;

        if (ContainsVia(start, sweep, via))
            return sweep;

        return other;
    }

    /// <summary>
    /// Only the first flattened figure of the cloud template is used.
    /// </summary>
    private static IReadOnlyList<Point> SampleCloud(Rect r)
        => SampleFromRefGeometry(BuildCloudRefGeometry(), r);

    private static Geometry BuildCloudRefGeometry()
        => ShapeSvgTemplate.LoadRefGeometry("cloud.svg");

    /// <summary>
    /// The scale is the larger ratio of target size to template size, at least 1. The tolerance
    /// multiple 0.5/scale, passed to the flattening, therefore shrinks as the drawn shape grows,
    /// e.g. a 24-wide template drawn 240 wide gives 0.05.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> SampleRefGeometryFigures(Geometry refGeo, Rect r)
    {
        Rect gb = refGeo.Bounds;
        double uniformScale = Math.Max(Math.Max(r.Width / gb.Width, r.Height / gb.Height), 1);
        double toleranceMultiple = 0.5 / uniformScale;
        var paths = new List<IReadOnlyList<Point>>();
        foreach (IReadOnlyList<Point> sub in ShapeSvgTemplate.FlattenToPointPaths(refGeo, toleranceMultiple))
        {
            if (sub.Count < 2)
                continue;

            paths.Add(MapRefPathUniform(r, gb.Left, gb.Top, gb.Width, gb.Height, sub));
        }

        return paths;
    }

    /// <summary>
    /// Empty when the template yields no figure with at least two points.
    /// </summary>
    private static IReadOnlyList<Point> SampleFromRefGeometry(Geometry refGeo, Rect r)
        => SampleMultipleFromRefGeometries(new[] { refGeo }, r).FirstOrDefault() ?? Array.Empty<Point>();

    /// <summary>
    /// One uniform transform built from the union bounds of all parts, so separate SVG pieces keep
    /// their positions relative to each other.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> SampleMultipleFromRefGeometries(
        IReadOnlyList<Geometry> refGeos, Rect r)
    {
        if (refGeos.Count == 0)
            return Array.Empty<IReadOnlyList<Point>>();

        Rect combined = ShapeSvgTemplate.GetUnionBounds(refGeos);
        double uniformScale = Math.Max(Math.Max(r.Width / combined.Width, r.Height / combined.Height), 1);
        double toleranceMultiple = 0.5 / uniformScale;
        var paths = new List<IReadOnlyList<Point>>();
        foreach (Geometry geo in refGeos)
        {
            foreach (IReadOnlyList<Point> sub in ShapeSvgTemplate.FlattenToPointPaths(geo, toleranceMultiple))
            {
                if (sub.Count < 2)
                    continue;

                paths.Add(MapRefPathUniform(r, combined.Left, combined.Top, combined.Width, combined.Height, sub));
            }
        }

        return paths;
    }

    /// <summary>
    /// One scale, the smaller ratio, with the content centred, e.g. a 20×10 reference in a 100×100
    /// rect gets scale 5, size 100×50, and a 25-unit top margin.
    /// </summary>
    private static IReadOnlyList<Point> MapRefPathUniform(Rect r, double refLeft, double refTop, double refW, double refH,
        IReadOnlyList<Point> path)
    {
        if (path.Count == 0)
            return path;

        double scale = Math.Min(r.Width / refW, r.Height / refH);
        double contentW = refW * scale;
        double contentH = refH * scale;
        double offsetX = r.Left + (r.Width - contentW) / 2;
        double offsetY = r.Top + (r.Height - contentH) / 2;

        var mapped = new Point[path.Count];
        for (int i = 0; i < path.Count; i++)
        {
            mapped[i] = new Point(
                offsetX + (path[i].X - refLeft) * scale,
                offsetY + (path[i].Y - refTop) * scale);
        }

        return mapped;
    }

    /// <summary>
    /// A 24-unit grid stretched onto r: an outer disc spanning 6.5–17.5, an inner disc spanning
    /// 9.5–14.5, and two ribbon tails below, each a separate stroke.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Point>> SampleMedal(Rect r)
    {
        double left = r.Left, top = r.Top, w = r.Width, h = r.Height;
        Point P(double x24, double y24) => new(
            left + w * x24 / 24.0,
            top + h * y24 / 24.0);

        return new IReadOnlyList<Point>[]
        {
            SampleEllipse(new Rect(P(6.5, 2.5), P(17.5, 13.5))),
            SampleEllipse(new Rect(P(9.5, 5.5), P(14.5, 10.5))),
            SampleClosedPolygon(new[] { P(9.5, 13), P(6, 20), P(8, 22.5), P(10.5, 20), P(11, 13.3), P(9.5, 13) }),
            SampleClosedPolygon(new[] { P(13, 13.3), P(14, 20), P(16, 22.5), P(18, 20), P(14.5, 13), P(13, 13.3) })
        };
    }

    /// <summary>
    /// Bolt outline as fractions of a 24-grid; the tip is repeated at the end, and the polyline is
    /// sampled as closed.
    /// </summary>
    private static IReadOnlyList<Point> SampleLightning(Rect r)
    {
        double left = r.Left, top = r.Top, w = r.Width, h = r.Height;
        Point P(double nx, double ny) => new(left + w * nx, top + h * ny);
        Point tip = P(14 / 24.0, 3 / 24.0);
        return SamplePolyline(new[]
        {
            tip,
            P(8 / 24.0, 14 / 24.0),
            P(12 / 24.0, 14 / 24.0),
            P(10 / 24.0, 21 / 24.0),
            P(16 / 24.0, 11 / 24.0),
            P(12 / 24.0, 11 / 24.0),
            tip
        }, true);
    }

    /// <summary>
    /// Reflects across the centre on each flagged axis: x becomes 2·cx − x.
    /// </summary>
    private static Point MirrorPoint(Point p, Point center, bool flipX, bool flipY)
        => new(
            flipX ? center.X * 2 - p.X : p.X,
            flipY ? center.Y * 2 - p.Y : p.Y);

    /// <summary>
    /// With no flips, an array input is returned as is rather than copied.
    /// </summary>
    private static Point[] MirrorCorners(IReadOnlyList<Point> corners, Point center, bool flipX, bool flipY)
    {
        if (!flipX && !flipY)
            return corners as Point[] ?? corners.ToArray();

        var mapped = new Point[corners.Count];
        for (int i = 0; i < corners.Count; i++)
            mapped[i] = MirrorPoint(corners[i], center, flipX, flipY);

        return mapped;
    }

    private static IReadOnlyList<Point> MirrorPath(IReadOnlyList<Point> path, Point center, bool flipX, bool flipY)
    {
        if (!flipX && !flipY)
            return path;

        var mapped = new Point[path.Count];
        for (int i = 0; i < path.Count; i++)
            mapped[i] = MirrorPoint(path[i], center, flipX, flipY);

        return mapped;
    }

    /// <summary>
    /// Apex at the top middle and base along the bottom edge, so the side lengths follow the
    /// frame's proportions.
    /// </summary>
    private static Point[] EquilateralTriangle(Rect r)
    {
        var apex = new Point(r.Left + r.Width / 2, r.Top);
        var left = new Point(r.Left, r.Bottom);
        var right = new Point(r.Right, r.Bottom);
        return new[] { apex, right, left, apex };
    }

    /// <summary>
    /// Right angle at the bottom-left corner.
    /// </summary>
    private static Point[] RightTriangle(Rect r)
        => new[] { r.TopLeft, r.BottomLeft, r.BottomRight, r.TopLeft };

    /// <summary>
    /// Top edge shifted right and bottom edge ending left by a quarter of the width, e.g. width 100
    /// gives top 25–100 and bottom 0–75.
    /// </summary>
    private static Point[] Parallelogram(Rect r)
    {
        double skew = r.Width * 0.25;
        return new[]
        {
            new Point(r.Left + skew, r.Top),
            new Point(r.Right, r.Top),
            new Point(r.Right - skew, r.Bottom),
            new Point(r.Left, r.Bottom),
            new Point(r.Left + skew, r.Top)
        };
    }

    /// <summary>
    /// Corners at the midpoints of the four frame edges.
    /// </summary>
    private static Point[] Diamond(Rect r)
    {
        double cx = r.Left + r.Width / 2;
        double cy = r.Top + r.Height / 2;
        return new[]
        {
            new Point(cx, r.Top),
            new Point(r.Right, cy),
            new Point(cx, r.Bottom),
            new Point(r.Left, cy),
            new Point(cx, r.Top)
        };
    }

    /// <summary>
    /// Top edge inset by 20% on both sides, e.g. width 100 gives a top edge from 20 to 80 over a
    /// full-width base.
    /// </summary>
    private static Point[] Trapezoid(Rect r)
    {
        double inset = r.Width * 0.2;
        return new[]
        {
            new Point(r.Left + inset, r.Top),
            new Point(r.Right - inset, r.Top),
            new Point(r.Right, r.Bottom),
            new Point(r.Left, r.Bottom),
            new Point(r.Left + inset, r.Top)
        };
    }

    /// <summary>
    /// Vertical left side; only the top-right corner is pulled in, by 25% of the width.
    /// </summary>
    private static Point[] RightTrapezoid(Rect r)
    {
        double inset = r.Width * 0.25;
        return new[]
        {
            new Point(r.Left, r.Top),
            new Point(r.Right - inset, r.Top),
            new Point(r.Right, r.Bottom),
            new Point(r.Left, r.Bottom),
            new Point(r.Left, r.Top)
        };
    }

    /// <summary>
    /// Vertices lie on the ellipse inscribed in r, so the polygon stretches with the frame. The
    /// extra point at angle start + 2π repeats the first; with −π/2 the first vertex is at the top.
    /// </summary>
    private static Point[] RegularPolygon(Rect r, int sides, double startAngle)
    {
        double cx = r.Left + r.Width / 2;
        double cy = r.Top + r.Height / 2;
        double rx = Math.Max(r.Width / 2, 0.5);
        double ry = Math.Max(r.Height / 2, 0.5);
        var pts = new Point[sides + 1];
        for (int i = 0; i <= sides; i++)
        {
            double t = startAngle + i * 2 * Math.PI / sides;
            pts[i] = new Point(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t));
        }

        return pts;
    }

    /// <summary>
    /// 2n+1 points alternate between outer and inner radii (inner is 0.42 of outer), π/n apart; the
    /// even last index is an outer point that repeats the first at the top.
    /// </summary>
    private static Point[] Star(Rect r, int points)
    {
        double cx = r.Left + r.Width / 2;
        double cy = r.Top + r.Height / 2;
        double rx = Math.Max(r.Width / 2, 0.5);
        double ry = Math.Max(r.Height / 2, 0.5);
        double innerRx = rx * 0.42;
        double innerRy = ry * 0.42;
        int count = points * 2 + 1;
        var pts = new Point[count];
        for (int i = 0; i < count; i++)
        {
            double t = -Math.PI / 2 + i * Math.PI / points;
            bool outer = i % 2 == 0;
            pts[i] = new Point(
                cx + (outer ? rx : innerRx) * Math.Cos(t),
                cy + (outer ? ry : innerRy) * Math.Sin(t));
        }

        return pts;
    }

    private static IReadOnlyList<Point> SampleClosedPolygon(IReadOnlyList<Point> corners)
        => SamplePolyline(corners, true);

    /// <summary>
    /// When closed, a final segment runs from the last vertex back to the first. With the corner
    /// lists here, which already end at their start, that segment is near zero length and just
    /// repeats the start point.
    /// </summary>
    private static IReadOnlyList<Point> SamplePolyline(IReadOnlyList<Point> vertices, bool closed)
    {
        if (vertices.Count < 2)
            return Array.Empty<Point>();

        var pts = new List<Point> { vertices[0] };
        int segmentCount = closed ? vertices.Count : vertices.Count - 1;
        for (int i = 0; i < segmentCount; i++)
        {
            Point a = vertices[i];
            Point b = vertices[(i + 1) % vertices.Count];
            SampleLineSegment(a, b, pts);
            pts.Add(b);
        }

        return pts;
    }

    /// <summary>
    /// Adds only the points strictly between a and b, at multiples of SampleStepDip from a; callers
    /// add b themselves. A 5-unit segment gains points at 2 and 4, and one shorter than 2 gains
    /// none.
    /// </summary>
    private static void SampleLineSegment(Point a, Point b, List<Point> pts)
    {
        Vector d = b - a;
        double len = d.Length;
        if (len < SampleStepDip)
            return;

        d.Normalize();
        for (double t = SampleStepDip; t < len; t += SampleStepDip)
            pts.Add(a + d * t);
    }
}
