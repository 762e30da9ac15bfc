using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace CalmeFen;

/// <summary>
/// Fits the smallest rotated rectangle (or a circle, when the hull is round) around an eraser
/// contact's hull in canvas DIP, holding the shown angle steady between frames. The device-normalized
/// hulls noted while a contact is down are written out by FlushOriginal for later inspection.
/// </summary>
internal static class HidHullRectangleFit
{
    /// <summary>Per-contact fit state carried from frame to frame.</summary>
    internal struct Track
    {
        public double CenterX;
        public double CenterY;
        public bool Circle;
        /// <summary>The angle last shown, in radians (0..π/2).</summary>
        public double ShownAngle;
        public bool HasAngle;
    }

    /// <summary>A new angle replaces the shown one only when it differs by more than this.</summary>
    internal const double AngleHysteresisRad = 6 * Math.PI / 180;
    /// <summary>Sides shorter than this (mm) are not an eraser.</summary>
    internal const double MinSideMm = 5;
    /// <summary>Radius spread (std / mean) under which a square-ish hull counts as a circle.</summary>
    internal const double CircleSpread = 0.06;
    internal const string OriginalFileName = "hid-eraser-hull-original.txt";

    private static readonly object s_lock = new();
    private static readonly List<(int ContactId, Point[] Points)> s_original = new();

    internal static void NoteOriginal(int contactId, Point[] normalized)
    {
        lock (s_lock)
            s_original.Add((contactId, (Point[])normalized.Clone()));
    }

    /// <summary>Appends the noted hulls to a file in <paramref name="folder"/> and forgets them.</summary>
    internal static void FlushOriginal(string? folder)
    {
        List<(int ContactId, Point[] Points)> items;
        lock (s_lock)
        {
            if (s_original.Count == 0)
                return;
            items = new(s_original);
            s_original.Clear();
        }
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;
        var sb = new StringBuilder();
        foreach (var (id, pts) in items)
        {
            sb.Append(id.ToString(CultureInfo.InvariantCulture));
            foreach (var p in pts)
                sb.Append(' ').Append(p.X.ToString("F5", CultureInfo.InvariantCulture))
                  .Append(',').Append(p.Y.ToString("F5", CultureInfo.InvariantCulture));
            sb.AppendLine();
        }
        try { File.AppendAllText(Path.Combine(folder, OriginalFileName), sb.ToString()); }
        catch (Exception ex) { CrashLogger.LogException("HidHullRectangleFit.FlushOriginal", ex); }
    }

    /// <summary>
    /// Returns the four corners of the fitted shape (for a circle, four points on it), or null when
    /// the hull is degenerate, too small, or centered outside <paramref name="writeClip"/>. The
    /// track is updated only when a fit is returned.
    /// </summary>
    internal static Point[]? TryFit(Point[] hull, ref Track track, double mmPerDip, Point? touchAnchor, Rect writeClip)
    {
        var pts = ConvexHull(hull);
        if (pts.Count < 3)
            return null;

        double bestArea = double.MaxValue, bestAngle = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            double angle = Normalize(Math.Atan2(b.Y - a.Y, b.X - a.X));
            var (w, h, _) = Extent(pts, angle);
            if (w * h < bestArea)
            {
                bestArea = w * h;
                bestAngle = angle;
            }
        }

        double angleUse = bestAngle;
        if (track.HasAngle && AngleDistance(bestAngle, track.ShownAngle) <= AngleHysteresisRad)
            angleUse = track.ShownAngle;
        var (width, height, center) = Extent(pts, angleUse);
        double mm = mmPerDip > 0 ? mmPerDip : 25.4 / 96;
        if (Math.Min(width, height) * mm < MinSideMm)
            return null;
        if (!writeClip.IsEmpty && !writeClip.Contains(center))
            return null;
        // A hull far away from the latest touch point is stale.
        if (touchAnchor is { } anchor
            && (anchor - center).Length > Math.Sqrt(width * width + height * height))
            return null;

        bool circle = IsRound(pts, width, height, out var centroid, out var radius);
        Point[] result;
        if (circle)
        {
            center = centroid;
            result = new Point[4];
            for (int k = 0; k < 4; k++)
            {
                double t = Math.PI / 4 + k * Math.PI / 2;
                result[k] = new Point(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t));
            }
        }
        else
        {
            var u = new Vector(Math.Cos(angleUse), Math.Sin(angleUse)) * (width / 2);
            var v = new Vector(-Math.Sin(angleUse), Math.Cos(angleUse)) * (height / 2);
            result = new[] { center - u - v, center + u - v, center + u + v, center - u + v };
        }

        track.CenterX = center.X;
        track.CenterY = center.Y;
        track.Circle = circle;
        track.ShownAngle = angleUse;
        track.HasAngle = true;
        return result;
    }

    private static double Normalize(double angle)
    {
        double q = Math.PI / 2;
        angle %= q;
        return angle < 0 ? angle + q : angle;
    }

    private static double AngleDistance(double a, double b)
    {
        double d = Math.Abs(a - b) % (Math.PI / 2);
        return Math.Min(d, Math.PI / 2 - d);
    }

    private static (double W, double H, Point Center) Extent(List<Point> pts, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (var p in pts)
        {
            double u = p.X * c + p.Y * s;
            double v = -p.X * s + p.Y * c;
            minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
            minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
        }
        double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
        return (maxU - minU, maxV - minV, new Point(cu * c - cv * s, cu * s + cv * c));
    }

    private static bool IsRound(List<Point> pts, double width, double height, out Point centroid, out double radius)
    {
        double cx = 0, cy = 0;
        foreach (var p in pts) { cx += p.X; cy += p.Y; }
        centroid = new Point(cx / pts.Count, cy / pts.Count);
        double sum = 0, sum2 = 0;
        foreach (var p in pts)
        {
            double d = (p - centroid).Length;
            sum += d;
            sum2 += d * d;
        }
        radius = sum / pts.Count;
        double spread = Math.Sqrt(Math.Max(0, sum2 / pts.Count - radius * radius)) / Math.Max(radius, 1e-9);
        return pts.Count >= 6 && Math.Min(width, height) / Math.Max(width, height) > 0.85 && spread < CircleSpread;
    }

    /// <summary>Andrew's monotone chain; returns the hull counter-clockwise without repeats.</summary>
    private static List<Point> ConvexHull(Point[] input)
    {
        var p = input.Where(q => double.IsFinite(q.X) && double.IsFinite(q.Y)).Distinct()
            .OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (p.Count < 3)
            return p;
        var h = new List<Point>();
        for (int pass = 0; pass < 2; pass++)
        {
            int start = h.Count;
            foreach (var q in p)
            {
                while (h.Count >= start + 2 && Cross(h[^2], h[^1], q) <= 0)
                    h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            h.RemoveAt(h.Count - 1);
            p.Reverse();
        }
        return h;
    }

    private static double Cross(Point o, Point a, Point b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
