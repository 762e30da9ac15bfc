using System.Windows;
using CalmeFen.Ruler;

namespace CalmeFen.Tests.Ink;

/// <summary>
/// The drawing tools' geometry: ink drawn near a ruler or set-square edge is laid on that edge
/// (RulerConstraintService, as the dry-ink session calls it for each point), the protractor reads
/// the angle under the pointer, and the compass arc is sampled along its circle.
/// </summary>
public class RulerToolTests
{
    private const int Session = 7001;

    private static double DistanceToLine(Point p, Point a, Point b)
    {
        var ab = b - a;
        return Math.Abs(Vector.CrossProduct(ab, p - a)) / ab.Length;
    }

    [Fact]
    public void InkNearTheStraightRulerFollowsItsEdgeAndIsMeasured()
    {
        var service = new RulerConstraintService();
        var ruler = new StraightRulerModel { CenterInk = new Point(500, 500) };
        service.AddRuler(ruler);
        var measures = new List<double>();
        service.StrokeMeasureChanged += (_, units) => measures.Add(units);
        // Angle 0: the snap edge is the top side, y = 500 - 96 / 2 = 452.

        Assert.True(service.TryProject(300, 440, Session, RulerInkPhase.Down, 2, out var x, out var y));
        Assert.Equal(300, x, 6);
        // The stroke's outer side, not its centre, lies on the edge.
        Assert.Equal(450, y, 6);

        // Once locked, the pen may drift past the snap distance and still follows the edge.
        Assert.True(service.TryProject(300 + StraightRulerModel.DipPerCm * 5, 380, Session, RulerInkPhase.Move, 2, out x, out y));
        Assert.Equal(450, y, 6);
        Assert.True(service.TryGetLockedStrokeSegment(Session, out var sx, out _, out var ex, out _));
        Assert.Equal(StraightRulerModel.DipPerCm * 5, ex - sx, 6);
        Assert.Equal(5, measures[^1], 6);

        Assert.True(service.TryProject(700, 300, Session, RulerInkPhase.Up, 2, out _, out y));
        Assert.Equal(450, y, 6);
        Assert.False(service.TryGetLockedStrokeSegment(Session, out _, out _, out _, out _));

        // Far from the ruler, or from a contact that is moving the ruler, ink is left alone.
        Assert.False(service.TryProject(300, 200, Session, RulerInkPhase.Down, 2, out x, out y));
        Assert.Equal((300.0, 200.0), (x, y));
        service.TrackManipContact(Session);
        try
        {
            Assert.False(service.TryProject(300, 440, Session, RulerInkPhase.Down, 2, out _, out y));
            Assert.Equal(440, y);
        }
        finally
        {
            service.UntrackManipContact(Session);
        }
    }

    [Fact]
    public void InkNearASetSquareHypotenuseIsLaidOnIt()
    {
        var service = new RulerConstraintService();
        var square = SetSquareModel.CreateDefault(RulerKind.SetSquare3060, new Point(400, 700));
        square.AngleDeg = 20;
        service.AddSetSquare(square);
        var (b, c) = SetSquareGeometry.GetEdgeInk(square, 2);
        var mid = new Point((b.X + c.X) / 2, (b.Y + c.Y) / 2);
        var outward = mid - square.RightAngleInk;
        var along = c - b;
        along.Normalize();
        var normal = new Vector(-along.Y, along.X);
        if (normal * outward < 0)
            normal = -normal;

        var pen = mid + normal * 6;
        Assert.True(service.TryProject(pen.X, pen.Y, Session, RulerInkPhase.Down, 0, out var x, out var y));
        Assert.Equal(0, DistanceToLine(new Point(x, y), b, c), 6);
        Assert.Equal(0, (new Point(x, y) - mid).Length, 6);

        var later = mid + along * 80 + normal * 30;
        Assert.True(service.TryProject(later.X, later.Y, Session, RulerInkPhase.Up, 0, out x, out y));
        Assert.Equal(0, DistanceToLine(new Point(x, y), b, c), 6);

        service.RemoveSetSquare(square.Id);
        Assert.False(service.TryProject(pen.X, pen.Y, Session, RulerInkPhase.Down, 0, out _, out _));
    }

    [Fact]
    public void TheProtractorReadsTheRayUnderThePointerAndTheAngleBetweenRays()
    {
        var model = new ProtractorModel { CenterInk = new Point(600, 500), AngleDeg = 30 };
        var onArc = ProtractorGeometry.GetRayEndpointInk(model, 60);

        Assert.Equal(60, ProtractorGeometry.RayAngleDegFromInk(model, onArc), 6);
        // Below the baseline only the position along it counts; past its ends it is 0 or 180.
        var belowLeft = ProtractorGeometry.LocalToInk(model, new Point(-model.DisplayRadiusDip * 2, 40));
        Assert.Equal(0, ProtractorGeometry.RayAngleDegFromInk(model, belowLeft), 6);

        model.Ray1AngleDeg = 30;
        model.Ray2AngleDeg = 200;
        Assert.Equal(150, ProtractorGeometry.GetMeasuredAngleDeg(model), 6);
    }

    [Fact]
    public void TheCompassArcFollowsItsCircleInSmallSteps()
    {
        var center = new Point(300, 300);
        const double r = 302.36;
        // The pencil crossing from 170° to -170° sweeps 20°, not -340°.
        var sweep = CompassGeometry.ShortestDeltaDeg(170, -170);
        Assert.Equal(20, sweep, 9);

        var arc = CompassGeometry.SampleArc(center, r, 170, 170 + sweep);
        Assert.Equal(170, CompassGeometry.AngleDegFromCenter(center, arc[0]), 6);
        Assert.Equal(-170, CompassGeometry.AngleDegFromCenter(center, arc[^1]), 6);
        for (var i = 0; i < arc.Count; i++)
        {
            Assert.Equal(r, (arc[i] - center).Length, 6);
            if (i > 0)
                Assert.True((arc[i] - arc[i - 1]).Length <= 4.0 + 1e-9);
        }

        // More than a turn is cut to one full circle, here in 2° steps (180 segments).
        var full = CompassGeometry.SampleArc(center, 50, 0, 720);
        Assert.Equal(full[0].X, full[^1].X, 6);
        Assert.Equal(181, full.Count);
    }
}
