/*
 * Maps each shape kind to a small outline drawing for the shape picker. GetIcon dispatches on the
 * kind to one private builder. Most builders write lines, arcs and Bézier curves into a
 * StreamGeometry through Geo, while the flame, crescent and cloud icons come from
 * ShapeGeometryBuilder, given a target box. Every figure drawn here is unfilled, so the icons
 * render as outlines, and y grows downward as usual in WPF. The star and polygon builders compute
 * their vertex arrays first and then replay them into a single figure.
 */
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Shapes;

/// <summary>
/// Vector path data for shape picker icons (24×24). Intentionally simpler than slide geometry
/// so buttons stay legible at small sizes. Each call returns a new frozen geometry.
/// </summary>
internal static class ShapeIconGeometry
{
    /// <summary>
    /// Kinds without a case fall through to Geometry.Empty, so a new ShapeKind shows a blank button
    /// until an entry is added here.
    /// </summary>
    public static Geometry GetIcon(ShapeKind kind)
    {
        var g = kind switch
        {
            ShapeKind.Line => IconLine(),
            ShapeKind.DashedLine => IconDashedLine(),
            ShapeKind.Arrow => IconArrow(doubleHead: false),
            ShapeKind.DoubleArrow => IconArrow(doubleHead: true),
            ShapeKind.Rectangle => IconRect(rounded: false),
            ShapeKind.RoundedRect => IconRect(rounded: true),
            ShapeKind.Ellipse => IconEllipse(),
            ShapeKind.Semicircle => IconSemicircle(),
            ShapeKind.Sector => IconPacMan(),
            ShapeKind.EquilateralTriangle => IconTriangle(up: true),
            ShapeKind.RightTriangle => IconRightTriangle(),
            ShapeKind.Parallelogram => IconParallelogram(),
            ShapeKind.Diamond => IconDiamond(),
            ShapeKind.Trapezoid => IconTrapezoid(),
            ShapeKind.RightTrapezoid => IconRightTrapezoid(),
            ShapeKind.Pentagon => IconPentagon(),
            ShapeKind.Star => IconStar5(),
            ShapeKind.Heart => IconHeart(),
            ShapeKind.Lightning => IconLightning(),
            ShapeKind.Flame => IconFlame(),
            ShapeKind.Crescent => IconCrescent(),
            ShapeKind.Sun => IconSun(),
            ShapeKind.Cloud => IconCloud(),
            ShapeKind.Medal => IconMedal(),
            _ => Geometry.Empty
        };
        // Freezing makes the geometry read-only and usable from other threads. It applies to
        // whichever branch produced the geometry, including the ShapeGeometryBuilder results.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Runs the drawing callback against the geometry's context. The using block closes the
    /// context, and the drawn content is committed to the StreamGeometry only at that point, so the
    /// callback must not keep the context.
    /// </summary>
    static StreamGeometry Geo(System.Action<StreamGeometryContext> draw)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
            draw(c);
        return g;
    }

    /// <summary>
    /// One diagonal from (4,20) to (20,4); with y pointing down, it rises to the right.
    /// </summary>
    static Geometry IconLine() => Geo(c =>
    {
        c.BeginFigure(new Point(4, 20), isFilled: false, isClosed: false);
        c.LineTo(new Point(20, 4), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconDashedLine() => Geo(c =>
    {
        // The dashes are three separate open figures along IconLine's diagonal, each 4 units wide
        // in x with 2-unit gaps (4–8, 10–14, 16–20). The dashing lives in the geometry itself, not
        // in a pen dash style.
        AddDash(c, 4, 20, 8, 16);
        AddDash(c, 10, 14, 14, 10);
        AddDash(c, 16, 8, 20, 4);
    });

    static void AddDash(StreamGeometryContext c, double x0, double y0, double x1, double y1)
    {
        c.BeginFigure(new Point(x0, y0), isFilled: false, isClosed: false);
        c.LineTo(new Point(x1, y1), isStroked: true, isSmoothJoin: false);
    }

    static Geometry IconArrow(bool doubleHead) => Geo(c =>
    {
        var from = new Point(4, 20);
        var to = new Point(20, 4);
        c.BeginFigure(from, isFilled: false, isClosed: false);
        c.LineTo(to, isStroked: true, isSmoothJoin: false);
        // The shaft and each head are separate open figures in one geometry; calling again with
        // the ends swapped puts the second tip at the start point.
        DrawIconArrowHead(c, from, to);
        if (doubleHead)
            DrawIconArrowHead(c, to, from);
    });

    static void DrawIconArrowHead(StreamGeometryContext c, Point from, Point to)
    {
        var dir = to - from;
        // Skips ends closer than 0.5 units, because normalizing a zero-length vector gives NaN
        // coordinates.
        if (dir.Length < 0.5)
            return;
        dir.Normalize();
        // dir is a unit vector along the shaft and perp is dir turned 90°. Each barb sits s back
        // along the shaft and 0.45·s to one side. For (4,20)→(20,4), dir ≈ (0.707,−0.707) and perp
        // ≈ (0.707,0.707), so the barbs land near (18.25,8.61) and (15.39,5.75) around the tip
        // (20,4).
        var perp = new Vector(-dir.Y, dir.X);
        const double s = 4.5;
        var p0 = to;
        var p1 = p0 - dir * s + perp * s * 0.45;
        var p2 = p0 - dir * s - perp * s * 0.45;
        // The head is an open V running barb, tip, barb, with no closing edge.
        c.BeginFigure(p1, isFilled: false, isClosed: false);
        c.LineTo(p0, isStroked: true, isSmoothJoin: false);
        c.LineTo(p2, isStroked: true, isSmoothJoin: false);
    }

    static Geometry IconRect(bool rounded) => Geo(c =>
    {
        // A 14×14 square from (5,5) to (19,19), leaving a 5-unit margin on every side of the
        // 24-unit box.
        const double w = 14, h = 14;
        const double x0 = 5, y0 = 5;
        var tl = new Point(x0, y0);
        var tr = new Point(x0 + w, y0);
        var br = new Point(x0 + w, y0 + h);
        var bl = new Point(x0, y0 + h);

        if (!rounded)
        {
            // isClosed draws the fourth side from bl back to tl, so only three LineTo calls are
            // needed.
            c.BeginFigure(tl, isFilled: false, isClosed: true);
            c.LineTo(tr, isStroked: true, isSmoothJoin: false);
            c.LineTo(br, isStroked: true, isSmoothJoin: false);
            c.LineTo(bl, isStroked: true, isSmoothJoin: false);
            return;
        }

        // Each side is cut short by 3 at both ends, and the corners are clockwise arcs of radius
        // 3. Their endpoints are 3 apart in both x and y, so each arc is an exact quarter circle;
        // the ±3 offsets must change together with sizeR to keep it so.
        var sizeR = new Size(3, 3);
        c.BeginFigure(new Point(x0 + 3, y0), isFilled: false, isClosed: true);
        c.LineTo(new Point(x0 + w - 3, y0), isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(x0 + w, y0 + 3), sizeR, 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(x0 + w, y0 + h - 3), isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(x0 + w - 3, y0 + h), sizeR, 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(x0 + 3, y0 + h), isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(x0, y0 + h - 3), sizeR, 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(x0, y0 + 3), isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(x0 + 3, y0), sizeR, 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconEllipse() => Geo(c =>
    {
        // The full circle of radius 7 is split into two half arcs, top to bottom and back, because
        // a single ArcTo that ends at its own start point draws nothing.
        const double cx = 12, cy = 12, rx = 7, ry = 7;
        c.BeginFigure(new Point(cx, cy - ry), isFilled: false, isClosed: true);
        c.ArcTo(new Point(cx, cy + ry), new Size(rx, ry), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(cx, cy - ry), new Size(rx, ry), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconSemicircle() => Geo(c =>
    {
        // The chord from (5,19) to (19,19) is 14 long, exactly the diameter for radius 7, so the
        // arc is a half circle centred at (12,19). Sweeping clockwise with y down carries it over
        // the top to y=12, and closing the figure adds the flat base.
        c.BeginFigure(new Point(5, 19), isFilled: false, isClosed: true);
        c.ArcTo(new Point(19, 19), new Size(7, 7), 0, true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconPacMan() => Geo(c =>
    {
        const double cx = 12, cy = 12, rx = 7, ry = 7;
        var center = new Point(cx, cy);
        // Traces a disc with its lower-right quarter removed. It runs a quarter arc from the top
        // to (19,12), goes straight in to the centre and out to (12,19), then takes a clockwise
        // half arc through the left side back to the top.
        c.BeginFigure(new Point(cx, cy - ry), isFilled: false, isClosed: true);
        c.ArcTo(new Point(cx + rx, cy), new Size(rx, ry), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.LineTo(center, isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(cx, cy + ry), isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(cx, cy - ry), new Size(rx, ry), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconTriangle(bool up) => Geo(c =>
    {
        if (!up) return;
        // Apex at (12,5) above a 14-wide base along y=19.
        c.BeginFigure(new Point(12, 5), isFilled: false, isClosed: true);
        c.LineTo(new Point(19, 19), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(5, 19), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconRightTriangle() => Geo(c =>
    {
        // The right angle sits at the bottom-left corner (5,19).
        c.BeginFigure(new Point(5, 5), isFilled: false, isClosed: true);
        c.LineTo(new Point(5, 19), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(19, 19), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconParallelogram() => Geo(c =>
    {
        // The top edge (8–19) and the bottom edge (5–16) are both 11 long, offset by 3, so
        // opposite sides stay parallel.
        c.BeginFigure(new Point(8, 5), isFilled: false, isClosed: true);
        c.LineTo(new Point(19, 5), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(16, 19), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(5, 19), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconDiamond() => Geo(c =>
    {
        // The vertices are the edge midpoints of the 4–20 box, giving a 16×16 diamond centred at
        // (12,12).
        c.BeginFigure(new Point(12, 4), isFilled: false, isClosed: true);
        c.LineTo(new Point(20, 12), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(12, 20), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(4, 12), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconTrapezoid() => Geo(c =>
    {
        // The top edge spans 10 units (7–17) and the bottom edge 16 (4–20), both centred on x=12.
        c.BeginFigure(new Point(7, 6), isFilled: false, isClosed: true);
        c.LineTo(new Point(17, 6), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(20, 19), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(4, 19), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconRightTrapezoid() => Geo(c =>
    {
        // The left side stays vertical at x=5, while the right side slants from (14,6) out to
        // (20,19).
        c.BeginFigure(new Point(5, 6), isFilled: false, isClosed: true);
        c.LineTo(new Point(14, 6), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(20, 19), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(5, 19), isStroked: true, isSmoothJoin: false);
    });

    /// <summary>
    /// A start angle of −π/2 puts the first vertex straight above the centre at (12,4.5), because y
    /// grows downward; the other vertices follow every 72°.
    /// </summary>
    static Geometry IconPentagon() => IconRegularPolygon(5, 12, 12, 7.5, -System.Math.PI / 2);

    static Geometry IconStar5()
    {
        // Ten vertices alternate between outer radius 8 and inner radius 3.5, starting from the
        // top point (12,4).
        var pts = StarPoints(12, 12, 8, 3.5, 5);
        return Geo(c =>
        {
            c.BeginFigure(pts[0], isFilled: false, isClosed: true);
            for (var i = 1; i < pts.Length; i++)
                c.LineTo(pts[i], isStroked: true, isSmoothJoin: false);
        });
    }

    static Geometry IconHeart() => Geo(c =>
    {
        // Four cubic Béziers run from the bottom tip (12,21.5) up the left lobe to the central dip
        // at (12,6.5), then down the right lobe back to the tip. Each right-hand control point
        // mirrors a left-hand one about x=12.
        c.BeginFigure(new Point(12, 21.5), isFilled: false, isClosed: true);
        c.BezierTo(new Point(6, 17.5), new Point(3.5, 13), new Point(3.5, 9.5),
            isStroked: true, isSmoothJoin: false);
        c.BezierTo(new Point(3.5, 6), new Point(7, 3.5), new Point(12, 6.5), isStroked: true, isSmoothJoin: false);
        c.BezierTo(new Point(17, 3.5), new Point(20.5, 6), new Point(20.5, 9.5), isStroked: true, isSmoothJoin: false);
        c.BezierTo(new Point(20.5, 13), new Point(18, 17.5), new Point(12, 21.5), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconLightning() => Geo(c =>
    {
        // The zig-zag returns explicitly to its start (14,3), so the closing segment has zero
        // length.
        c.BeginFigure(new Point(14, 3), isFilled: false, isClosed: true);
        c.LineTo(new Point(8, 13), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(12, 13), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(10, 21), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(16, 11), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(12, 11), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(14, 3), isStroked: true, isSmoothJoin: false);
    });

    /// <summary>
    /// The flame and crescent get an 18×18 box inset 3 units on every side, while the cloud below
    /// receives the full 24×24 box.
    /// </summary>
    static Geometry IconFlame() =>
        ShapeGeometryBuilder.BuildFlameIconGeometry(new Rect(3, 3, 18, 18));

    static Geometry IconCrescent() =>
        ShapeGeometryBuilder.BuildCrescentIconGeometry(new Rect(3, 3, 18, 18));

    static Geometry IconSun() => Geo(c =>
    {
        const double cx = 12, cy = 12, ro = 4.5, ri = 2.5;
        // The core is a radius-4.5 circle made of two half arcs, for the same reason as in
        // IconEllipse.
        c.BeginFigure(new Point(cx, cy - ro), isFilled: false, isClosed: true);
        c.ArcTo(new Point(cx, cy + ro), new Size(ro, ro), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(cx, cy - ro), new Size(ro, ro), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        for (var i = 0; i < 8; i++)
        {
            // Eight rays, 45° apart, starting straight up. Each ray is a closed triangle with its
            // tip at radius 9.5 and its base corners at radius 6.2, π/10 (18°) to either side. For
            // i=0 the tip is (12,2.5) and the base corners are about (10.08,6.10) and
            // (13.92,6.10).
            var a = i * System.Math.PI / 4 - System.Math.PI / 2;
            var p0 = new Point(cx + System.Math.Cos(a) * 9.5, cy + System.Math.Sin(a) * 9.5);
            var p1 = new Point(cx + System.Math.Cos(a - System.Math.PI / 10) * 6.2, cy + System.Math.Sin(a - System.Math.PI / 10) * 6.2);
            var p2 = new Point(cx + System.Math.Cos(a + System.Math.PI / 10) * 6.2, cy + System.Math.Sin(a + System.Math.PI / 10) * 6.2);
            c.BeginFigure(p1, isFilled: false, isClosed: true);
            c.LineTo(p0, isStroked: true, isSmoothJoin: false);
            c.LineTo(p2, isStroked: true, isSmoothJoin: false);
        }
    });

    static Geometry IconCloud() =>
        ShapeGeometryBuilder.BuildCloudIconGeometry(new Rect(0, 0, 24, 24));

    static Geometry IconMedal() => Geo(c =>
    {
        // Outer disc of radius 5.5 centred at (12,8). The two endpoints are exactly one diameter
        // apart, so each arc is a half circle either way.
        c.BeginFigure(new Point(12, 2.5), isFilled: false, isClosed: true);
        c.ArcTo(new Point(12, 13.5), new Size(5.5, 5.5), 0, true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(12, 2.5), new Size(5.5, 5.5), 0, true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        // An inner ring of radius 2.5 about the same centre, drawn as its own figure so it shows
        // as a second outline.
        c.BeginFigure(new Point(12, 5.5), isFilled: false, isClosed: true);
        c.ArcTo(new Point(12, 10.5), new Size(2.5, 2.5), 0, true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        c.ArcTo(new Point(12, 5.5), new Size(2.5, 2.5), 0, true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        // Two ribbon tails, each a closed five-point outline that starts at the bottom of the disc
        // and comes to a point at y=22.5 (x=8 on the left, x=16 on the right).
        c.BeginFigure(new Point(9.5, 13), isFilled: false, isClosed: true);
        c.LineTo(new Point(6, 20), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(8, 22.5), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(10.5, 20), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(11, 13.3), isStroked: true, isSmoothJoin: false);
        c.BeginFigure(new Point(13, 13.3), isFilled: false, isClosed: true);
        c.LineTo(new Point(14, 20), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(16, 22.5), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(18, 20), isStroked: true, isSmoothJoin: false);
        c.LineTo(new Point(14.5, 13), isStroked: true, isSmoothJoin: false);
    });

    static Geometry IconRegularPolygon(int sides, double cx, double cy, double r, double startAngle)
    {
        // The vertices are computed before Geo runs and captured by the callback; vertex i sits at
        // startAngle + i·2π/sides on a circle of radius r. pts[0] is read unconditionally, so
        // sides must be at least 1.
        var pts = new Point[sides];
        for (var i = 0; i < sides; i++)
        {
            var a = startAngle + i * 2 * System.Math.PI / sides;
            pts[i] = new Point(cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a));
        }

        return Geo(c =>
        {
            c.BeginFigure(pts[0], isFilled: false, isClosed: true);
            for (var i = 1; i < sides; i++)
                c.LineTo(pts[i], isStroked: true, isSmoothJoin: false);
        });
    }

    static Point[] StarPoints(double cx, double cy, double outerR, double innerR, int points)
    {
        // Returns 2·points vertices spaced π/points apart, starting straight up, with even indices
        // on the outer radius and odd ones on the inner. For 5 points the steps are 36°, and index
        // 1 lands at −54° on radius 3.5.
        var pts = new Point[points * 2];
        for (var i = 0; i < points * 2; i++)
        {
            var a = -System.Math.PI / 2 + i * System.Math.PI / points;
            var r = i % 2 == 0 ? outerR : innerR;
            pts[i] = new Point(cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a));
        }

        return pts;
    }
}
