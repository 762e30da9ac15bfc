/*
 * Checks that a reported eraser hull is fitted to a rectangle or circle and that the fit drives an
 * erase session. RotatedRect builds an eight-point hull. TryFit returns the corners and updates
 * the Track passed by ref, so each call depends on the shown angle and center left by the previous
 * one. The test hands the track's angle, center and circle flag to
 * HidFittedRectSession.NoteFittedRect between two OnSample calls, and EndSession then yields the
 * spans that are checked.
 */
using System.Windows;

namespace CalmeFen.Tests.Devices;

public class HullEraserTests
{
    /// <summary>
    /// u is the half-width along the angle and v the half-height across it, so the points run round
    /// the outline as corner, edge midpoint, corner. At 0 degrees, center (300,200), 120 by 40:
    /// u=(60,0), v=(0,20), and the first point is (240,180).
    /// </summary>
    private static Point[] RotatedRect(Point c, double w, double h, double deg)
    {
        double a = deg * Math.PI / 180;
        var u = new Vector(Math.Cos(a), Math.Sin(a)) * (w / 2);
        var v = new Vector(-Math.Sin(a), Math.Cos(a)) * (h / 2);
        // Extra points on the edges, as a reported hull has them.
        return new[] { c - u - v, c - v, c + u - v, c + u, c + u + v, c + v, c - u + v, c - u };
    }

    private static double Dist(Point a, Point b) => (a - b).Length;

    [Fact]
    public void A_rotated_hull_fits_its_rectangle_and_the_session_erases_with_it()
    {
        var clip = new Rect(0, 0, 1000, 800);
        var track = default(HidHullRectangleFit.Track);
        var rect = HidHullRectangleFit.TryFit(RotatedRect(new Point(300, 200), 120, 40, 25), ref track, 0.5, null, clip);

        Assert.NotNull(rect);
        // rect[0] to rect[1] is the long side and rect[0] to rect[3] the short one, so this also
        // pins the order of the returned corners.
        Assert.Equal(120, Dist(rect![0], rect[1]), 3);
        Assert.Equal(40, Dist(rect[0], rect[3]), 3);
        Assert.Equal(25, track.ShownAngle * 180 / Math.PI, 3);
        Assert.False(track.Circle);

        // A two-degree wobble keeps the angle shown.
        var wobble = HidHullRectangleFit.TryFit(RotatedRect(new Point(310, 200), 120, 40, 27), ref track, 0.5, null, clip);
        Assert.NotNull(wobble);
        Assert.Equal(25, track.ShownAngle * 180 / Math.PI, 3);
        Assert.Equal(310, track.CenterX, 1);

        // Four delegates stand in for the session's surroundings: the first returns w/10 and h/10,
        // the second always 1.0, the third a 1000 by 800 size, and the fourth true.
        var session = new HidFittedRectSession((_, w, h, _, _) => (w / 10.0, h / 10.0), (_, _, _) => 1.0, () => (1000, 800), () => true);
        session.OnSample(0, 5, new Point(300, 190), 300, 100);
        // ShownAngle is in radians here, but the span below reports degrees.
        var pulse = session.NoteFittedRect(5, 120, 40, track.ShownAngle, track.CenterX, track.CenterY, track.Circle);
        Assert.True(pulse.NeedsFlush);
        // The offset is the fitted center minus the first touch: (310,200)-(300,190)=(10,10). The
        // second touch (340,190) plus that offset gives the expected path point (350,200).
        session.OnSample(0, 5, new Point(340, 190), 300, 100);

        var spans = session.EndSession();
        Assert.NotEmpty(spans);
        var span = spans[^1];
        Assert.Equal((120.0, 40.0, false), (span.Width, span.Height, span.Circle));
        Assert.Equal(25, span.RotationDeg, 3);
        // The fitted center's offset from the touch point follows later touches.
        Assert.Contains(span.Path, p => Math.Abs(p.X - 350) < 1e-6 && Math.Abs(p.Y - 200) < 1e-6);
    }

    [Fact]
    public void Round_small_or_outside_hulls_fit_accordingly()
    {
        var clip = new Rect(0, 0, 1000, 800);
        // Sixteen points at 22.5-degree steps on a radius of 50 around (500,400).
        var circle = Enumerable.Range(0, 16)
            .Select(i => new Point(500 + 50 * Math.Cos(i * Math.PI / 8), 400 + 50 * Math.Sin(i * Math.PI / 8))).ToArray();
        var track = default(HidHullRectangleFit.Track);
        var fit = HidHullRectangleFit.TryFit(circle, ref track, 0.5, null, clip);
        Assert.NotNull(fit);
        Assert.True(track.Circle);
        // Precision 0 only checks that the corner lies at about the radius from the tracked
        // center.
        Assert.Equal(50, Dist(fit![0], new Point(track.CenterX, track.CenterY)), 0);

        // The three refused hulls below must leave the track where the circle fit put it, which
        // the last assert checks through CenterX.
        var before = track;
        // 4 DIP at 0.5 mm/DIP is 2 mm: not an eraser.
        Assert.Null(HidHullRectangleFit.TryFit(RotatedRect(new Point(500, 400), 4, 4, 0), ref track, 0.5, null, clip));
        // The center at x=1200 lies outside the 1000-wide clip.
        Assert.Null(HidHullRectangleFit.TryFit(RotatedRect(new Point(1200, 400), 100, 40, 0), ref track, 0.5, null, clip));
        // Two points enclose no area, so no fit is possible.
        Assert.Null(HidHullRectangleFit.TryFit(new[] { new Point(1, 1), new Point(2, 2) }, ref track, 0.5, null, clip));
        Assert.Equal(before.CenterX, track.CenterX);
    }
}
